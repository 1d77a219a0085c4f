using System;
using NetFwTypeLib;

namespace PlatformManagerServer
{
    /// <summary>
    /// Keeps one inbound TCP allow rule for the Platform Manager port in the machine firewall. Both
    /// calls return 0 on success and -1 when the firewall could not be changed.
    /// </summary>
    public static class FirewallSetup
    {
        private const string RuleName = "Platform Manager";

        /// <summary>
        /// Any rule left from an earlier port is removed first, so only the current port stays open.
        /// </summary>
        public static int SetupFirewall(int port)
        {
            try
            {
                INetFwPolicy2 policy = new NetFwPolicy2();
                policy.Rules.Remove(RuleName);
                INetFwRule rule = new NetFwRule();
                rule.Name = RuleName;
                rule.Description = "Remote management of server software and web sites";
                rule.Protocol = 6; // TCP
                rule.LocalPorts = port.ToString();
                rule.Direction = NET_FW_RULE_DIRECTION_.NET_FW_RULE_DIR_IN;
                rule.InterfaceTypes = "All";
                rule.Action = NET_FW_ACTION_.NET_FW_ACTION_ALLOW;
                rule.Enabled = true;
                policy.Rules.Add(rule);
                return 0;
            }
            catch (Exception ex)
            {
                PlatformControllerServer.LogToFile("Firewall setup failed: " + ex.Message);
                return -1;
            }
        }

        public static int ClearFirewall()
        {
            try
            {
                INetFwPolicy2 policy = new NetFwPolicy2();
                policy.Rules.Remove(RuleName);
                return 0;
            }
            catch (Exception ex)
            {
                PlatformControllerServer.LogToFile("Firewall clear failed: " + ex.Message);
                return -1;
            }
        }
    }
}
