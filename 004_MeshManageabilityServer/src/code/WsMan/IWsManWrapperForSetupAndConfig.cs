using ManageabilityStack;

namespace MeshManageabilityServer.code.WsMan
{
    /// <summary>
    /// Wrapper for Setup and configuration software using WS-Man protocol.
    /// </summary>
    public interface IWsManWrapperForSetupAndConfig
    {
        /// <summary>
        /// Does the DhcpDnsSuffix property exists?
        /// </summary>
        bool DhcpDnsSuffixExist();

        /// <summary>
        /// Gets the Dhcp DNS suffix property from AMT
        /// </summary>
        string GetDhcpDnsSuffix();

        /// <summary>
        /// Sets the MEBx password; returns the call's status, 0 on success.
        /// </summary>
        uint SetMebxPassword(string password);
    }
}
