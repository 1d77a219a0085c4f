using ManageabilityStack;
using static ManageabilityStack.AmtRemoteAccessAdmin;

namespace MeshManageabilityServer.code.WsMan
{
    /// <summary>
    /// Wrapper for CIRA Configuration software using WS-Man protocol.
    /// </summary>
    public interface IWsManWrapperForCira
    {
        /// <summary>
        /// Requests the device for its environment detection.
        /// </summary>
        /// <param name="environmentDetection">Will be filled with the environment detection</param>
        AmtCallStatus GetEnvironmentDetection(out EnvironmentDetectionType environmentDetection);

        /// <summary>
        /// Sets Environment Detection for device
        /// </summary>
        /// <param name="environmentDetection">Environment Detection</param>
        AmtCallStatus SetEnvironmentDetection(EnvironmentDetectionType environmentDetection);

        /// <summary>
        /// Requests CleanEnvironmentDetection for device
        /// </summary>
        AmtCallStatus CleanEnvironmentDetection();

        /// <summary>
        /// Retrieves all remote access policies from a device
        /// </summary>
        /// <param name="amtRemoteAccessPolicies">List with the retrieved policies</param>
        AmtCallStatus GetRemoteAccessPolicies(out AmtRemoteAccessPolicy[] amtRemoteAccessPolicies);

        /// <summary>
        /// Removes a remote access policy from the device
        /// </summary>
        /// <param name="amtRemoteAccessPolicy">The policy to remove</param>
        AmtCallStatus RemoveRemoteAccessPolicy(AmtRemoteAccessPolicy amtRemoteAccessPolicy);

        /// <summary>
        /// Get the remote access servers from the device
        /// </summary>
        /// <param name="amtRemoteAccessServers">Array of the servers should be written</param>
        AmtCallStatus GetRemoteAccessServers(out AmtRemoteAccessServer[] amtRemoteAccessServers);

        /// <summary>
        /// Removes a remote access server from the device
        /// </summary>
        /// <param name="amtRemoteAccessServer">The server to remove</param>
        AmtCallStatus RemoveRemoteAccessServer(AmtRemoteAccessServer amtRemoteAccessServer);

        /// <summary>
        /// Enables or disables Intel AMT initiating connection with a specified remote management server using the specified method
        /// </summary>
        /// <param name="source">The Intel AMT initiator of the remote connection, who started CIRA</param>
        /// <param name="enabled">Flag to enable or disable connection with a specified remote management server</param>
        AmtCallStatus EnableUserInitiatedInterface(uint source, bool enabled);
    }
}
