// Stand-in for NetFwTypeLib.NetFwRule (Windows Firewall COM).
namespace NetFwTypeLib
{
    /// <summary>One firewall rule; it takes effect once added to the policy's rule collection.</summary>
    public class NetFwRule : INetFwRule
    {
        public string Name { get; set; }

        public string Description { get; set; }

        public int Protocol { get; set; } = 256;

        public string LocalPorts { get; set; }

        public NET_FW_RULE_DIRECTION_ Direction { get; set; } = NET_FW_RULE_DIRECTION_.NET_FW_RULE_DIR_IN;

        public string InterfaceTypes { get; set; } = "All";

        public bool Enabled { get; set; }

        public NET_FW_ACTION_ Action { get; set; } = NET_FW_ACTION_.NET_FW_ACTION_ALLOW;
    }
}
