using System;
using System.IO;
using System.Linq;
using NetFwTypeLib;
using PlatformManagerServer;
using Xunit;

namespace Backend.Tests.PlatformManagerServer
{
    public class FirewallSetupTests
    {
        [Fact]
        public void OnlyTheCurrentPortStaysOpenUntilCleared()
        {
            string rules = Path.Combine(Path.GetTempPath(), "pm-" + Guid.NewGuid().ToString("N"), "rules.txt");
            Environment.SetEnvironmentVariable("NETFW_RULES", rules);
            try
            {
                Assert.Equal(0, FirewallSetup.SetupFirewall(8080));
                Assert.Equal(0, FirewallSetup.SetupFirewall(8443));
                INetFwRule rule = new NetFwPolicy2().Rules.Cast<INetFwRule>().Single();
                Assert.Equal("8443", rule.LocalPorts);
                Assert.Equal(NET_FW_RULE_DIRECTION_.NET_FW_RULE_DIR_IN, rule.Direction);
                Assert.Equal(NET_FW_ACTION_.NET_FW_ACTION_ALLOW, rule.Action);

                Assert.Equal(0, FirewallSetup.ClearFirewall());
                Assert.Empty(new NetFwPolicy2().Rules.Cast<INetFwRule>());
            }
            finally
            {
                Environment.SetEnvironmentVariable("NETFW_RULES", null);
                Directory.Delete(Path.GetDirectoryName(rules), true);
            }
        }
    }
}
