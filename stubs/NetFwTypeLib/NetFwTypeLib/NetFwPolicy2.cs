// Stand-in for NetFwTypeLib.NetFwPolicy2 (Windows Firewall COM). The rules live in a text file, by
// default under the common application data folder, or at the path in the NETFW_RULES environment
// variable.
using System;
using System.IO;

namespace NetFwTypeLib
{
    /// <summary>The firewall policy of this machine; each instance reads the stored rules afresh.</summary>
    public class NetFwPolicy2 : INetFwPolicy2
    {
        public NetFwPolicy2()
        {
            Rules = new NetFwRules(RulesPath());
        }

        public INetFwRules Rules { get; }

        private static string RulesPath()
        {
            string path = Environment.GetEnvironmentVariable("NETFW_RULES");
            if (!string.IsNullOrEmpty(path)) return path;
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "NetFw", "rules.txt");
        }
    }
}
