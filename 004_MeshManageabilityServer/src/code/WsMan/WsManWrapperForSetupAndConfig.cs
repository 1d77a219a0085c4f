/*
 * Fetches the AMT setup-and-configuration service once, in the constructor, and answers the DHCP
 * DNS suffix queries from that snapshot. Values changed on the device later are not seen until a
 * new wrapper is built.
 */
using Intel.Manageability.Cim.Typed;
using Intel.Manageability.WSManagement;

namespace MeshManageabilityServer.code.WsMan
{
    public class WsManWrapperForSetupAndConfig : IWsManWrapperForSetupAndConfig
    {
        private readonly AMT_SetupAndConfigurationService _amtSetupAndConfigurationService;

        public WsManWrapperForSetupAndConfig(IWSManClient wsManClient)
        {
            _amtSetupAndConfigurationService = new AMT_SetupAndConfigurationService(wsManClient);
            _amtSetupAndConfigurationService.Get();
        }

        public bool DhcpDnsSuffixExist()
        {
            return _amtSetupAndConfigurationService.DhcpDNSSuffixExist;
        }

        public string GetDhcpDnsSuffix()
        {
            return _amtSetupAndConfigurationService.DhcpDNSSuffix;
        }

        /// <summary>
        /// Passes the password to the device and returns its numeric status unchanged.
        /// </summary>
        public uint SetMebxPassword(string password)
        {
            return _amtSetupAndConfigurationService.SetMEBxPassword(password);
        }
    }
}
