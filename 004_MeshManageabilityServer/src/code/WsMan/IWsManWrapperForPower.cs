namespace MeshManageabilityServer.code.WsMan
{
    /// <summary>
    /// Wrapper for power state changes using WS-Man protocol.
    /// </summary>
    public interface IWsManWrapperForPower
    {
        /// <summary>
        /// This initiates a wakeup/sleep/restart request to the target AMT device.
        /// </summary>
        /// <param name="wsManClient">WS-MAN client that has already been initialized</param>
        /// <param name="targetPowerState">Target power state Power State</param>
        /// <param name="endpointId">Key used to identify the management target</param>
        /// <returns>That returns PowerState Change answer, which means the result received from AMT device.</returns>
        uint RequestPowerStateChange(Intel.Manageability.WSManagement.DotNetWSManClient wsManClient, MeshInterface.AmtPowerStates targetPowerState, string endpointId);
    }
}
