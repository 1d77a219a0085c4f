// Stand-in for NetFwTypeLib.NET_FW_RULE_DIRECTION_ (Windows Firewall COM).
namespace NetFwTypeLib
{
    /// <summary>Whether a rule applies to inbound or outbound traffic.</summary>
    public enum NET_FW_RULE_DIRECTION_
    {
        NET_FW_RULE_DIR_IN = 1,
        NET_FW_RULE_DIR_OUT = 2,
        NET_FW_RULE_DIR_MAX = 3
    }
}
