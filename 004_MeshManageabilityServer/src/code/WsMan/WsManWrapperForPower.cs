/*
 * Asks an AMT device to change power state over a WS-Man client passed in by the caller, and
 * returns the status code of the power method that was called. The ManagedSystem computer-system
 * reference is fetched first and passed as the managed element to whichever power method runs.
 */
using Intel.Manageability.Cim;
using Intel.Manageability.Cim.Typed;
using Intel.Manageability.WSManagement;
using MeshInterface;
using MeshServersCommon;

namespace MeshManageabilityServer.code.WsMan
{
    public class WsManWrapperForPower : IWsManWrapperForPower
    {
        public uint RequestPowerStateChange(DotNetWSManClient wsManClient, AmtPowerStates targetPowerState, string endpointId)
        {
            uint ret;
            CIM_ComputerSystem computerSystem = new CIM_ComputerSystem(wsManClient);
            computerSystem.Get(new CIM_ComputerSystem.CimKeys
            {
                Name = "ManagedSystem"
            });
            CimReference r = computerSystem.Reference;
            CimReference r2;

            //
            // Connected Standby -Only one possible change, to PowerOn (2)
            // Use IPS_PowerManagementService.RequestOSPowerSavingStateChange for connected standby systems.
            //
            if (targetPowerState == AmtPowerStates.PowerOn)
            {
                CIM_AssociatedPowerManagementService assocSvc = new CIM_AssociatedPowerManagementService(wsManClient);
                assocSvc.Get();
                // The OS power-saving path is taken only when the target is PowerOn, the
                // associated power service already reports PowerOn, and the OS state is
                // Connected_Standby. In every other case control falls through to the standard
                // request below.
                if (assocSvc.PowerState == (ushort)AmtPowerStates.PowerOn)
                {
                    IPS_PowerManagementService powerService = new IPS_PowerManagementService(wsManClient);
                    powerService.Get();

                    if (powerService.OSPowerSavingState == (ushort)IPS_PowerManagementService.OSPowerSavingStateValues.Connected_Standby)
                    {
                        // make the power service call
                        MeshLogger.Trace($"Perform power state change to {targetPowerState} from connected standby using RequestOSPowerSavingStateChange : {endpointId}.");
                        ret = powerService.RequestOSPowerSavingStateChange(2, r, null, null, out r2);
                        return ret;
                    }
                }
            }

            //
            // Not connected standby..
            // Use CIM_PowerManagementService.RequestPowerStateChange 
            //
            MeshLogger.Trace($"Perform power state change to {targetPowerState} using RequestPowerStateChange : {endpointId}.");
            CIM_PowerManagementService service = new CIM_PowerManagementService(wsManClient);
            // The target enum is cast to its numeric value and sent as the requested state; the
            // out reference r2 is not used afterwards.
            ret = service.RequestPowerStateChange((ushort)targetPowerState, r, null, null, out r2);
            return ret;
        }
    }
}
