using Intel.Manageability.Cim.Typed;
using Intel.Manageability.WSManagement;

namespace MeshWebCore.WebApi.Frameworks.AmtApiStack.Wrappers
{
    /// <summary>
    /// AMT power state management stack wrapper
    /// Realizes and wraps operations such as get, put and operational actions.
    /// </summary>
    public class PowerStateWsManWrapper : IAmtPowerStateWsManWrapper
    {
        /// <summary>
        /// Get the CIM power state service
        /// </summary>
        /// <param name="wsManClient"></param>
        /// <returns></returns>
        public CIM_AssociatedPowerManagementService GetCimAssociatedPowerManagementService(IWSManClient wsManClient)
        {
            // Each call builds a new instance and reads it from the device. Nothing is cached, so
            // every call costs a round trip.
            var cimAssociatedPowerManagementService = new CIM_AssociatedPowerManagementService(wsManClient);

            cimAssociatedPowerManagementService.Get();

            return cimAssociatedPowerManagementService;
        }

        /// <summary>
        /// Get the IPS power service
        /// </summary>
        /// <param name="wsManClient"></param>
        /// <returns></returns>
        public IPS_PowerManagementService GetIpsPowerManagementService(IWSManClient wsManClient)
        {
            // This reading reflects only the moment of the call.
            var ipsPowerManagementService = new IPS_PowerManagementService(wsManClient);

            ipsPowerManagementService.Get();

            return ipsPowerManagementService;
        }
    }
}
