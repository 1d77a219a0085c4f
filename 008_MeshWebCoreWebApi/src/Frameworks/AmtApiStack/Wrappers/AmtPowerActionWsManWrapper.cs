using System.Collections.ObjectModel;
using Intel.Manageability.Cim;
using Intel.Manageability.Cim.Typed;
using Intel.Manageability.WSManagement;
using MeshInterface;
using MeshServersCommon;
using ManageabilityStack.AmtRemoteControl;

namespace MeshWebCore.WebApi.Frameworks.AmtApiStack.Wrappers
{
    /// <summary>
    /// AMT power state management stack wrapper
    /// Realizes and wraps operations such as get, put and operational actions.
    /// </summary>
    public class AmtPowerActionWsManWrapper : IAmtPowerActionWsManWrapper
    {
        /// <summary>
        /// Get the power management capabilities object from Cim classes.
        /// </summary>
        /// <param name="wsManClient"></param>
        /// <returns></returns>
        public Collection<CIM_PowerManagementCapabilities> EnumeratePowerManagementCapabilities(
            IWSManClient wsManClient)
        {
            return CIM_PowerManagementCapabilities.Enumerate(wsManClient);
        }

        /// <summary>
        /// Get the AMT boot setting data object from Cim classes.
        /// </summary>
        /// <param name="wsManClient"></param>
        /// <returns></returns>
        public AMT_BootSettingData GetBootSettings(IWSManClient wsManClient)
        {
            var settingData = new AMT_BootSettingData(wsManClient);
            settingData.Get();
            return settingData;
        }

        /// <summary>
        /// Set the desired boot setting data object and set the reference 
        /// </summary>
        /// <param name="data"></param>
        public void SetBootSettings(AMT_BootSettingData data)
        {
            // Null data is ignored, and no device call is made.
            data?.Put(true);
        }

        /// <summary>
        /// Get the reference for the CIM boot config setting object and set the boot config to a desired role index.
        /// </summary>
        /// <param name="wsManClient"></param>
        /// <param name="bootConfig"></param>
        /// <returns></returns>
        public AmtPowerStatesResultCode SetBootConfigRole(IWSManClient wsManClient,
                                                          CIM_BootConfigSetting bootConfig = null)
        {
            // Without a passed instance, the boot config setting is read first so that its
            // Reference is populated.
            if (bootConfig == null)
            {
                bootConfig = new CIM_BootConfigSetting(wsManClient);
                bootConfig.Get();
            }
            var reference = bootConfig.Reference;
            var cimBootService = new CIM_BootService(wsManClient);
            // ReSharper disable once RedundantAssignment - Use for SetBootConfigRole parameter, but not immediately used.
            CimReference bootSetting;
            // The role argument is fixed at 1, and the returned reference is discarded. The cast
            // lets codes not named in the enum pass through as plain numbers.
            return (AmtPowerStatesResultCode)cimBootService.SetBootConfigRole(reference, 1, out bootSetting);
        }

        /// <summary>
        /// Set the CIM Boot config setting reference to LPE and change the CIM boot source to PXE boot.
        /// </summary>
        /// <param name="wsManClient"></param>
        /// <returns></returns>
        public AmtPowerStatesResultCode SetPxeBootConfigRole(IWSManClient wsManClient)
        {
            var bootConfig = new CIM_BootConfigSetting(wsManClient);
            var source = new CIM_BootSourceSetting(wsManClient)
            {
                InstanceID = "Intel(r) AMT: Force PXE Boot"
            };
            // Get with InstanceID set fetches that specific source. Its Reference becomes the only
            // entry in the new boot order.
            source.Get();

            // ReSharper disable once RedundantAssignment - Use for ChangeBootOrder parameter but not immediately used.
            CimReference bootSettingData;
            return (AmtPowerStatesResultCode) bootConfig.ChangeBootOrder(new[] {source.Reference}, out bootSettingData);
        }

        /// <summary>
        /// Performs a change boot order on a CIM Boot Config Setting.
        /// </summary>
        /// <param name="wsManClient"></param>
        /// <param name="bootSourceSetting"></param>
        /// <param name="bootConfigSetting"></param>
        public AmtPowerStatesResultCode ChangeBootOrder(
            IWSManClient wsManClient,
            out CIM_BootConfigSetting bootConfigSetting,
            CIM_BootSourceSetting bootSourceSetting = null)
        {
            CimReference[] sourceList = null;
            // With no source, a null list is sent, not an empty array.
            if (bootSourceSetting != null)
            {
                sourceList = new[] { bootSourceSetting.Reference };
            }

            // The new instance is handed back through the out parameter. SetBootConfigRole accepts
            // it and can then skip its own read.
            bootConfigSetting = new CIM_BootConfigSetting(wsManClient);
            CimReference result;
            return (AmtPowerStatesResultCode)bootConfigSetting.ChangeBootOrder(sourceList, out result);
        }

        /// <summary>
        /// Get the CIM boot source settings object
        /// </summary>
        /// <param name="wsManClient"></param>
        /// <param name="instanceId"></param>
        /// <returns></returns>
        public CIM_BootSourceSetting GetBootSource(IWSManClient wsManClient, string instanceId = null)
        {
            var bootSetting = new CIM_BootSourceSetting(wsManClient);
            // Without instanceId, Get runs with no InstanceID set.
            if (instanceId != null)
            {
                bootSetting.InstanceID = instanceId;
            }
            bootSetting.Get();
            return bootSetting;
        }

        /// <summary>
        /// Performs power state change(s).
        /// </summary>
        /// <param name="wsManClient"></param>
        /// <param name="powerState"></param>
        /// <param name="endpointId"></param>
        /// <returns></returns>
        public AmtPowerStatesResultCode RequestPowerStateChange(IWSManClient wsManClient, AmtPowerStates powerState, string endpointId = "")
        {
            var managedSystem = new CIM_ComputerSystem(wsManClient);
            // The managed system is selected by its Name key. Its reference is the target of both
            // power calls below.
            managedSystem.Get(new CIM_ComputerSystem.CimKeys{Name = "ManagedSystem"});
            var reference = managedSystem.Reference;

            //Placing this code until WSMAN supports entering power state 7 - connected standby
            if (powerState == AmtPowerStates.PowerOn)
            {
                var associatedPowerManagementService = new CIM_AssociatedPowerManagementService(wsManClient);
                associatedPowerManagementService.Get();
                // The OS power-saving path is used only for an On request while the device already
                // reports On. An On request from any other state takes the standard path.
                if (associatedPowerManagementService.PowerState == (ushort)AmtPowerStates.PowerOn)
                {
                    var powerManagementService = new IPS_PowerManagementService(wsManClient);
                    powerManagementService.Get();
                    // BIOS OSPowerSavingState == 3 (Modern Standby supported: If supported and O/S Power Saving is requested, Connected Standby is invoked.: There is no BIOS option for this in AMT at this time.
                    if (powerManagementService.OSPowerSavingState == 3)
                    {
                        MeshLogger.Trace($"Perform power state change to {powerState} from connected standby using RequestOSPowerSavingStateChange : {endpointId}.",
                                         MeshServersCommon.SoftwareManager.EventSeverity.Information, "", "");
                        CimReference powerStateChangeResult;
                        // Returning here ensures the standard request below is not also sent.
                        return (AmtPowerStatesResultCode)powerManagementService
                            .RequestOSPowerSavingStateChange((ushort)AmtPowerStates.PowerOn, reference, null, null, out powerStateChangeResult);
                    }
                }
            }

            MeshLogger.Trace($"Perform power state change to {powerState} using RequestPowerStateChange : {endpointId}.",
                MeshServersCommon.SoftwareManager.EventSeverity.Information, "", "");
            // Reached for every state other than On, and for On when the OS power-saving check
            // does not match.
            var powerService = new CIM_PowerManagementService(wsManClient);
            CimReference result;
            return (AmtPowerStatesResultCode)powerService.RequestPowerStateChange((ushort)powerState, reference, null, null, out result);
        }

        /// <summary>
        /// Gets the enum for Amt power state value from Cim AssociatedPowerManagementService class.
        /// </summary>
        /// <param name="wsManClient"></param>
        /// <returns></returns>
        public AmtPowerStates GetAmtSystemPowerState(IWSManClient wsManClient)
        {
            var powerService = new CIM_AssociatedPowerManagementService(wsManClient);
            powerService.Get();

            // A missing PowerState is reported as Off, not as an error.
            if (!powerService.PowerStateExist)
            {
                return AmtPowerStates.PowerOffSoft;
            }

            // The raw value is cast without a range check, so undefined values pass through as
            // numbers.
            return (AmtPowerStates)powerService.PowerState;
        }
    }
}
