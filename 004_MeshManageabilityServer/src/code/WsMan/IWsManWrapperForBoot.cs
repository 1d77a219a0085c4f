using Intel.Manageability.Cim.Typed;

namespace MeshManageabilityServer.code.WsMan
{
    /// <summary>
    /// WS-MAN wrapper interface for retrieve boot settings parameters from device
    /// </summary>
    public interface IWsManWrapperForBoot
    {
        /// <summary>
        /// Gets the boot capabilities from the device.
        /// </summary>
        /// <returns> Boot capabilities object</returns>
        AMT_BootCapabilities GetAmtBootCapabilities();

        /// <summary>
        /// Gets the CIM boot service from the device.
        /// </summary>
        /// <returns> Cim Boot service object</returns>
        CIM_BootService GetCimBootService();
    }
}
