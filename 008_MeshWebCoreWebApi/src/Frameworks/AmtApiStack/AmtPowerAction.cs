/*
 * Drives Intel AMT power state changes and one-shot boot redirections over WS-Management.
 * PerformAction and PerformPowerCycle retry PerformActionEx up to three times and stop on
 * SUCCESSFUL or UNSUPPORTED. Before that, PerformPowerCycle works out from the current power state
 * whether to hard-cycle or to power on. PerformActionEx checks the requested state against the
 * device's supported power states, except for PowerOn and PowerOffHard. It rethrows
 * VerificationException and turns every other exception into ERROR.
 * SetBootToUsbrBootToBiosOrBootToPxeSettings edits the device's boot settings for BIOS setup, PXE
 * or IDER boot, with its own retry loop.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security;
using Intel.Manageability.WSManagement;
using ManageabilityStack.AmtRemoteControl;
using MeshInterface;
using MeshServersCommon;
using static MeshServersCommon.SoftwareManager;
using MeshWebCore.WebApi.Frameworks.AmtApiStack.Wrappers;

namespace MeshWebCore.WebApi.Frameworks.AmtApiStack
{
    public class AmtPowerAction : IAmtPowerAction
    {
        private readonly IAmtPowerActionWsManWrapper _amtPowerActionWsManWrapper;
        private readonly IAmtHelper _amtHelper;
        private const int NumOfRetries = 3;

        public AmtPowerAction(IAmtPowerActionWsManWrapper amtPowerActionWsManWrapper, IAmtHelper amtHelper)
        {
            _amtPowerActionWsManWrapper = amtPowerActionWsManWrapper;
            _amtHelper = amtHelper;
        }

        /// <summary>
        /// UNSUPPORTED ends the loop like SUCCESSFUL, since PerformActionEx returns it from the
        /// capability check rather than from a failure. A VerificationException from
        /// PerformActionEx is not caught here and reaches the caller.
        /// </summary>
        public AmtPowerStatesResultCode PerformAction(string userName, Guid userId, string endpointId, AmtPowerStates amtPowerState, IWSManClient wsManClient)
        {
            var retryCount = 0;
            AmtPowerStatesResultCode result;

            do
            {
                result = PerformActionEx(userId, endpointId, amtPowerState, wsManClient);

                if (result == AmtPowerStatesResultCode.SUCCESSFUL || result == AmtPowerStatesResultCode.UNSUPPORTED)
                {
                    break;
                }

            } while (++retryCount < NumOfRetries);

            return result;
        }

        public AmtPowerStatesResultCode PerformPowerCycle(string userName, Guid userId, string endpointId, MeshPowerCommands powerCommand, IWSManClient wsManClient)
        {
            try
            {
                var retryCount = 0;
                AmtPowerStatesResultCode result;
                AmtPowerStates amtPowerState;

                do
                {
                    // Retries only while the current state maps to Unknown. If all three reads
                    // give Unknown, Unknown is passed on to PerformActionEx, which runs it through
                    // the supported-states check. An exception while reading the power state is
                    // not retried and goes straight to the outer catch.
                    amtPowerState = GetPowerStateNeededToCompletePowerCycle(wsManClient);

                    if (amtPowerState != AmtPowerStates.Unknown)
                    {
                        break;
                    }

                } while (++retryCount < NumOfRetries);

                // The counter is reset so the power action gets its own three attempts.
                retryCount = 0;
                do
                {
                    result = PerformActionEx(userId, endpointId, amtPowerState, wsManClient);

                    if (result == AmtPowerStatesResultCode.SUCCESSFUL || result == AmtPowerStatesResultCode.UNSUPPORTED)
                    {
                        break;
                    }

                } while (++retryCount < NumOfRetries);

                return result;
            }
            catch (Exception ex)
            {
                _amtHelper.LogError(userId, $"{nameof(PerformPowerCycle)} failed for endpoint {endpointId} with exception {ex}.");
                // VerificationException is logged here and rethrown, after PerformActionEx has
                // already logged it once; every other exception becomes ERROR.
                if (ex is VerificationException)
                {
                    throw;
                }
                return AmtPowerStatesResultCode.ERROR;
            }
        }

        public AmtPowerStatesResultCode PerformActionEx(Guid userId, string endpointId, AmtPowerStates amtPowerState, IWSManClient wsManClient)
        {
            try
            {
                // PowerOn and PowerOffHard are sent without the capability lookup; every other
                // state must appear in PowerStatesSupported of the first capabilities instance.
                // For example, a SleepDeep request gets UNSUPPORTED if that list lacks its ushort
                // value.
                if (amtPowerState != AmtPowerStates.PowerOn && amtPowerState != AmtPowerStates.PowerOffHard)
                {
                    var powerCap = _amtPowerActionWsManWrapper.EnumeratePowerManagementCapabilities(wsManClient);
                    // Only index 0 is read; an empty result throws, and the catch turns that into
                    // ERROR.
                    var powerStates = powerCap[0].PowerStatesSupported;

                    if (!((IEnumerable<ushort>)powerStates).Contains((ushort)amtPowerState))
                    {
                        _amtHelper.LogWarning(userId, $"Does not support power state {amtPowerState} for endpoint {endpointId}.");
                        return AmtPowerStatesResultCode.UNSUPPORTED;
                    }
                }

                return _amtPowerActionWsManWrapper.RequestPowerStateChange(wsManClient, amtPowerState, endpointId);
            }
            catch (Exception ex)
            {
                _amtHelper.LogError(userId, $"{nameof(PerformActionEx)} failed for endpoint {endpointId} with exception {ex}.");
                if (ex is VerificationException)
                {
                    throw;
                }
                return AmtPowerStatesResultCode.ERROR;
            }
        }

        public bool SetBootToUsbrBootToBiosOrBootToPxeSettings(string userName, Guid userId, string endpointId, MeshPowerCommands powerCommand, IWSManClient wsManClient)
        {
            var retryCount = 0;
            bool result;

            do
            {
                result = TrySetUsbrBootBiosBootOrPxeBootSettings(powerCommand, wsManClient, userId);

                if (result)
                {
                    break;
                }

            } while (++retryCount < NumOfRetries);

            return result;
        }

        /// <summary>
        /// Success here means only that no call threw; the codes returned by the role calls do not
        /// affect the result. Fields not touched here, such as the UEFI parameters or erase flags,
        /// keep the values read from the device.
        /// </summary>
        private bool TrySetUsbrBootBiosBootOrPxeBootSettings(MeshPowerCommands powerCommand, IWSManClient wsManClient, Guid userId)
        {
            try
            {
                var bootSettingData = _amtPowerActionWsManWrapper.GetBootSettings(wsManClient);

                bootSettingData.BIOSPause = false;
                bootSettingData.BootMediaIndex = 0;
                bootSettingData.ConfigurationDataReset = false;
                bootSettingData.FirmwareVerbosity = 0;
                bootSettingData.ForcedProgressEvents = false;
                bootSettingData.LockKeyboard = false;
                bootSettingData.LockPowerButton = false;
                bootSettingData.LockResetButton = false;
                bootSettingData.LockSleepButton = false;
                bootSettingData.ReflashBIOS = false;
                bootSettingData.UseSafeMode = false;
                bootSettingData.UserPasswordBypass = false;

                // BIOS target: enter setup with serial-over-LAN on and IDER off.
                if (powerCommand == MeshPowerCommands.PowerCycleToBios)
                {
                    bootSettingData.BIOSSetup = true;
                    bootSettingData.IDERBootDevice = 0;
                    bootSettingData.UseIDER = false;
                    bootSettingData.UseSOL = true;
                }
                else if (powerCommand == MeshPowerCommands.PowerCycleToPxe)
                {
                    // PXE target: setup, IDER and SOL are off, and IDERBootDevice keeps its value
                    // from the device. After the normal role is set, a PXE boot role is set as
                    // well.
                    bootSettingData.BIOSSetup = false;
                    bootSettingData.UseIDER = false;
                    bootSettingData.UseSOL = false;
                }
                else
                {
                    bootSettingData.BIOSSetup = false;
                    // Any other command is treated as an IDER boot, using device 1 for
                    // PowerCycleToIderIsoSol and 0 otherwise.
                    bootSettingData.IDERBootDevice = (byte)(powerCommand == MeshPowerCommands.PowerCycleToIderIsoSol
                        ? 1
                        : 0);
                    bootSettingData.UseIDER = true;
                    bootSettingData.UseSOL = false;
                }

                _amtPowerActionWsManWrapper.SetBootSettings(bootSettingData);
                _amtPowerActionWsManWrapper.SetBootConfigRole(wsManClient);

                if (powerCommand == MeshPowerCommands.PowerCycleToPxe)
                {
                    _amtPowerActionWsManWrapper.SetPxeBootConfigRole(wsManClient);
                }

                return true;
            }
            catch (Exception ex)
            {
                _amtHelper.LogError(userId, $"{nameof(TrySetUsbrBootBiosBootOrPxeBootSettings)}: {ex}");
                MeshLogger.Trace($"Trying to set boot to Usbr or boot to Bios settings failed with exception {ex}.", EventSeverity.Warning);
                return false;
            }
        }

        /// <summary>
        /// Maps the current state to the single action that completes a cycle. PowerOn, the sleep
        /// states and the graceful soft-off states get PowerCycleOffHard, while PowerOffSoft,
        /// PowerOffHard and Hibernate get PowerOn. For example, Hibernate yields PowerOn; any state
        /// not listed yields Unknown.
        /// </summary>
        private AmtPowerStates GetPowerStateNeededToCompletePowerCycle(IWSManClient wsManClient)
        {
            var amtPowerStateCurrent = _amtPowerActionWsManWrapper.GetAmtSystemPowerState(wsManClient);
            switch (amtPowerStateCurrent)
            {
                case AmtPowerStates.PowerOn:
                case AmtPowerStates.SleepLight:
                case AmtPowerStates.SleepDeep:
                case AmtPowerStates.PowerOffSoftGraceful:
                case AmtPowerStates.PowerCycleOffSoftGraceful:
                    return AmtPowerStates.PowerCycleOffHard;
                case AmtPowerStates.PowerOffSoft:
                case AmtPowerStates.PowerOffHard:
                case AmtPowerStates.Hibernate:
                    return AmtPowerStates.PowerOn;
            }
            return AmtPowerStates.Unknown;
        }
    }
}
