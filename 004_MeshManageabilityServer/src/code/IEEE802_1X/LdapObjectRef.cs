using static MeshServersCommon.code.Globals;

namespace MeshManageabilityServer.code.IEEE802_1X
{
    /// <summary>
    /// Names used for the directory object of an Intel AMT device.
    /// </summary>
    public static class LdapObjectRef
    {
        /// <summary>
        /// Port suffixes of the service principal names Intel AMT answers to; a name is built as
        /// "HTTP/" + FQDN + suffix, one for each manageability port.
        /// </summary>
        public static class AmtServicePrincipalNames
        {
            public static readonly string Http = ":" + ManageabilityPorts.AMT_HTTP;
            public static readonly string Https = ":" + ManageabilityPorts.AMT_HTTPS;
            public static readonly string Rmcp = ":" + ManageabilityPorts.ASF_RMCP;
            public static readonly string SecureRmcp = ":" + ManageabilityPorts.ASF_RMCP_Secure;
            public static readonly string TcpRedirect = ":" + ManageabilityPorts.AMT_Redirection_Tcp;
            public static readonly string TlsRedirect = ":" + ManageabilityPorts.AMT_Redirection_Tls;
            public static readonly string VncKvm = ":" + ManageabilityPorts.VNC_KVM;
        }
    }
}
