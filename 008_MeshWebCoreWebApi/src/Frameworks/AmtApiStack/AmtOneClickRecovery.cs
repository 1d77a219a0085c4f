/*
 * Configures an Intel AMT device over WS-Management for One Click Recovery boots. It can boot
 * either to a local RE/PBA boot source chosen by instance ID or to a UEFI HTTPS boot from a URL.
 * Each public entry point retries its Try method up to three times and returns the last result.
 * Both Try paths read the AMT boot settings, clear them with ResetBootSettingData, and fill in
 * TLV-encoded UEFI boot parameters. They then push the settings and boot order through the
 * power-action wrapper. The order differs: the HTTPS path changes the boot order before saving the
 * settings, while the RE/PBA path saves the settings and sets the boot configuration role first.
 */
using System;
using System.Collections.Generic;
using System.Security;
using Intel.Manageability.Cim.Typed;
using Intel.Manageability.WSManagement;
using ManageabilityStack.AmtRemoteControl;
using MeshInterface;
using MeshServersCommon;
using static MeshWebCore.WebApi.Frameworks.AmtApiStack.DataModels.ParameterTlv;
using MeshWebCore.WebApi.Frameworks.AmtApiStack.Helpers;
using MeshWebCore.WebApi.Frameworks.AmtApiStack.Wrappers;
using MeshWebCore.WebApi.Helpers;

namespace MeshWebCore.WebApi.Frameworks.AmtApiStack
{
    public class AmtOneClickRecovery : IAmtOneClickRecovery
    {
        private readonly IAmtPowerActionWsManWrapper _amtPowerActionWsManWrapper;
        private readonly IAmtHelper _amtHelper;
        private readonly IParameterTypeTlvSerializer _parameterTypeTlvSerializer;
        /// <summary>
        /// Upper bound on attempts per public call: the do-while runs with retryCount 0, 1 and 2,
        /// so there are three tries at most.
        /// </summary>
        private const int NumOfRetries = 3;
        private const string DefaultCleanRsePassword = ""; // Empty Password.
        /// <summary>
        /// Parameter count for the RE/PBA path, matching the two TLVs (device path and its length)
        /// that TryConfigurePlatformForReOrPbaBoot appends.
        /// </summary>
        private const uint UefiBootNumberOfParams = 2;
        public AmtOneClickRecovery(IAmtPowerActionWsManWrapper amtPowerActionWsManWrapper, IAmtHelper amtHelper, IParameterTypeTlvSerializer parameterTypeTlvSerializer)
        {
            _amtPowerActionWsManWrapper = amtPowerActionWsManWrapper;
            _amtHelper = amtHelper;
            _parameterTypeTlvSerializer = parameterTypeTlvSerializer;
        }

        /// <summary>
        /// Rejects a null caller before any device call, then retries the RE/PBA configuration
        /// until one attempt returns true; after three false attempts it returns false.
        /// </summary>
        public bool ConfigurePlatformForReOrPbaBoot(CallerUserInfo callerInfo, string endpointId, string instanceId, IWSManClient wsManClient)
        {
            if (callerInfo == null)
            {
                throw new ArgumentNullException(nameof(callerInfo));
            }
            var userId = callerInfo.userId;

            var retryCount = 0;
            bool result;

            do
            {
                result = TryConfigurePlatformForReOrPbaBoot(instanceId, wsManClient, userId, endpointId);

                if (result)
                {
                    break;
                }
            } while (++retryCount < NumOfRetries);

            return result;
        }

        /// <summary>
        /// Only SUCCESSFUL ends the loop early; any other code, including ERROR from a caught
        /// exception, triggers another attempt, and the code from the last attempt is returned.
        /// </summary>
        public AmtPowerStatesResultCode StartOcrHttpsRequest(string userName, Guid userId, string endpointId, string ocrUrl, bool enforceSecureBoot, IWSManClient wsManClient)
        {
            var retryCount = 0;
            AmtPowerStatesResultCode result;

            do
            {
                result = TryStartOcrHttpsRequest(userId, ocrUrl, wsManClient, enforceSecureBoot);

                if (result == AmtPowerStatesResultCode.SUCCESSFUL)
                {
                    break;
                }
            } while (++retryCount < NumOfRetries);

            return result;
        }

        /// <summary>
        /// A failure code from any step is returned as is and stops the sequence; exceptions are
        /// logged under the user and reported as ERROR so the caller's retry loop can run again.
        /// </summary>
        private AmtPowerStatesResultCode TryStartOcrHttpsRequest(Guid userId, string ocrUrl, IWSManClient wsManClient, bool enforceSecureBoot)
        {
            try
            {
                var bootSettingData = _amtPowerActionWsManWrapper.GetBootSettings(wsManClient);

                // ResetBootSettingData returns early on null, so a null from GetBootSettings
                // reaches the next assignment, whose exception ends in ERROR through the catch.
                ResetBootSettingData(bootSettingData);

                // The count returned here is 3 (URL, SSD password, timeout), as traced in
                // GenerateParamsForOcrHttps.
                var (uefiBootNumberOfParams, uefiBootParametersArray) = GenerateParamsForOcrHttps(ocrUrl);
                bootSettingData.UefiBootParametersArray = uefiBootParametersArray;
                bootSettingData.UefiBootNumberOfParams = uefiBootNumberOfParams;
                bootSettingData.BootMediaIndex = 0;
                bootSettingData.EnforceSecureBoot = enforceSecureBoot;

                // The first boot order change passes no boot source; only when it succeeds does
                // the second change target the boot source looked up by its instance ID string.
                var result = TryChangeBootOrder(wsManClient);
                if (result != AmtPowerStatesResultCode.SUCCESSFUL)
                {
                    return result;
                }

                var bootSourceSetting = _amtPowerActionWsManWrapper.GetBootSource(wsManClient, "Intel(r) AMT: Force OCR UEFI HTTPS Boot");
                result = TryChangeBootOrder(wsManClient, bootSourceSetting);
                if (result != AmtPowerStatesResultCode.SUCCESSFUL)
                {
                    return result;
                }

                // Boot settings are written only after both boot order changes succeed, and the
                // code from the final SetBootConfigRole call is the method's result.
                _amtPowerActionWsManWrapper.SetBootSettings(bootSettingData);
                return _amtPowerActionWsManWrapper.SetBootConfigRole(wsManClient);
            }
            catch (Exception ex)
            {
                _amtHelper.LogError(userId, $"{nameof(TryStartOcrHttpsRequest)} failed with exception {ex}.");
                return AmtPowerStatesResultCode.ERROR;
            }
        }

        /// <summary>
        /// Changes the boot order, optionally to a given boot source, and only when that succeeds
        /// applies the boot configuration setting it got back through the out parameter. A failure
        /// code from the first call is returned without making the second call. Exceptions are
        /// traced as warnings to the shared logger, not the per-user log.
        /// </summary>
        private AmtPowerStatesResultCode TryChangeBootOrder(IWSManClient wsManClient, CIM_BootSourceSetting bootSourceSetting=null)
        {
            try
            {
                var result = _amtPowerActionWsManWrapper.ChangeBootOrder(wsManClient, out var bootConfigSetting, bootSourceSetting);
                return result != AmtPowerStatesResultCode.SUCCESSFUL ? result : _amtPowerActionWsManWrapper.SetBootConfigRole(wsManClient, bootConfigSetting);
            }
            catch (Exception ex)
            {
                MeshLogger.Trace($"{nameof(TryChangeBootOrder)} failed with exception {ex}.", MeshServersCommon.SoftwareManager.EventSeverity.Warning);
                return AmtPowerStatesResultCode.ERROR;
            }
        }

        /// <summary>
        /// At the first failing step it logs an error naming the instance and endpoint and returns
        /// false. It returns true only when both the role set and the boot order change succeed.
        /// </summary>
        private bool TryConfigurePlatformForReOrPbaBoot(string instanceId, IWSManClient wsManClient, Guid userId, string endpointId)
        {
            try
            {
                var bootSettingData = _amtPowerActionWsManWrapper.GetBootSettings(wsManClient);
                ResetBootSettingData(bootSettingData);
                bootSettingData.BootMediaIndex = 0;
                // Secure boot is forced on only when the device reports the property; otherwise it
                // stays false from the reset.
                if (bootSettingData.EnforceSecureBootExist)
                {
                    bootSettingData.EnforceSecureBoot = true;
                }

                var bootSourceSetting = _amtPowerActionWsManWrapper.GetBootSource(wsManClient, instanceId);
                _amtHelper.LogDebug(userId, "BootString: " + bootSourceSetting.BootString);
                _amtHelper.LogDebug(userId, $"BootMediaIndex: {bootSettingData.BootMediaIndex}");
                _amtHelper.LogDebug(userId, $"EnforceSecureBoot: {bootSettingData.EnforceSecureBoot}");
                _amtHelper.LogDebug(userId, "InstanceID: " + bootSettingData.InstanceID);

                bootSettingData.UefiBootNumberOfParams = UefiBootNumberOfParams;
                var uefiBootParametersArray = new List<byte>();
                // The boot string is used twice: once as the EFI file device path TLV and once,
                // through its length in characters cast to ushort, as a second TLV. For a
                // 20-character boot string the length TLV carries 20.
                uefiBootParametersArray.AddRange(_parameterTypeTlvSerializer.TlvParamArrayFromStringValue(bootSourceSetting.BootString, ParameterTypeIds.OcrEfiFileDevicePath)); // Path to EFI Module.
                uefiBootParametersArray.AddRange(_parameterTypeTlvSerializer.TlvParamArrayFromUshortValue((ushort)bootSourceSetting.BootString.Length, ParameterTypeIds.OcrEfiDevicePathLen)); // File device path length.
                bootSettingData.UefiBootParametersArray = uefiBootParametersArray.ToArray();

                _amtPowerActionWsManWrapper.SetBootSettings(bootSettingData);

                // Unlike the HTTPS path, the settings are saved and the role set here before the
                // boot order is changed to this boot source.
                var result = _amtPowerActionWsManWrapper.SetBootConfigRole(wsManClient);
                string resultString;
                string resultLog;
                if (result != AmtPowerStatesResultCode.SUCCESSFUL)
                {
                    // Enum.GetName gives the member name for the log, for example ERROR; for a
                    // value with no named member it returns null, which concatenates as empty
                    // text.
                    resultString = Enum.GetName(typeof(AmtPowerStatesResultCode), result);
                    resultLog = "OCR RE/PBA with instanceId " + instanceId + ": SetBootConfigRole failed for endpoint " + endpointId + ": " + resultString + ".";
                    _amtHelper.LogError(userId, resultLog);
                    return false;
                }

                result = TryChangeBootOrder(wsManClient, bootSourceSetting);
                if (result != AmtPowerStatesResultCode.SUCCESSFUL)
                {
                    resultString = Enum.GetName(typeof(AmtPowerStatesResultCode), result);
                    resultLog = "OCR RE/PBA with instanceId " + instanceId + ": TryChangeBootOrder failed for endpoint " + endpointId + ": " + resultString + ".";
                    _amtHelper.LogError(userId, resultLog);
                    return false;
                }

                resultLog = "Configuration of OCR RE/PBA boot with instanceId " + instanceId + " for endpoint " + endpointId + " succeeded!";
                _amtHelper.LogInfo(userId, resultLog);
                return true;
            }
            catch (Exception ex)
            {
                _amtHelper.LogError(userId, $"{nameof(TryConfigurePlatformForReOrPbaBoot)} for RE or PBA boot failed with exception {ex}.");
                return false;
            }
        }

        /// <summary>
        /// Builds three TLVs in order: the trimmed URL as the network device path, the SSD master
        /// password with byte value 1, and the HTTPS request timeout 0. The count comes from
        /// parameterIndex: it starts at 1, the SSD step raises it to 2 and the timeout step to 3,
        /// so 3 is returned. A null ocrUrl throws on Trim, which TryStartOcrHttpsRequest turns into
        /// ERROR.
        /// </summary>
        private (uint uefiBootNumberOfParams, byte[] uefiBootParametersArray) GenerateParamsForOcrHttps(string ocrUrl)
        {
            uint parameterIndex = 1;
            var uefiBootParametersArray = new List<byte>();
            uefiBootParametersArray.AddRange(_parameterTypeTlvSerializer.TlvParamArrayFromStringValue(ocrUrl.Trim(), ParameterTypeIds.OcrEfiNetworkDevicePath)); // URL.
            var ssdPwdParameterIndex = ++parameterIndex;
            uefiBootParametersArray.AddRange(_parameterTypeTlvSerializer.TlvParamArrayFromByteValue(1, ParameterTypeIds.SsdMasterPassword)); // SSD master password.
            var httpsRequestTimeoutParameterIndex = ++parameterIndex;
            uefiBootParametersArray.AddRange(_parameterTypeTlvSerializer.TlvParamArrayFromUshortValue(0, ParameterTypeIds.OcrHttpsRequestTimeout)); // Disable HTTP timeout.
            return (uefiBootNumberOfParams: httpsRequestTimeoutParameterIndex, uefiBootParametersArray: uefiBootParametersArray.ToArray());
        }

        /// <summary>
        /// Clears the boot option flags, locks, erase requests, IDER use and UEFI parameters on the
        /// object in place, so that only what the caller sets afterwards is sent; a null object is
        /// left alone. Nothing reaches the device here; SetBootSettings writes it later.
        /// </summary>
        private static void ResetBootSettingData(AMT_BootSettingData bootSettingData)
        {
            if (bootSettingData == null)
            {
                return;
            }

            bootSettingData.SecureErase = false;
            bootSettingData.RSEPassword = DefaultCleanRsePassword;
            bootSettingData.BIOSPause = false;
            bootSettingData.BIOSSetup = false;
            bootSettingData.BootMediaIndex = 0;
            bootSettingData.ConfigurationDataReset = false;
            bootSettingData.FirmwareVerbosity = 0;
            bootSettingData.ForcedProgressEvents = false;
            bootSettingData.IDERBootDevice = 0;
            bootSettingData.LockKeyboard = false;
            bootSettingData.LockPowerButton = false;
            bootSettingData.LockResetButton = false;
            bootSettingData.LockSleepButton = false;
            bootSettingData.ReflashBIOS = false;
            bootSettingData.UseIDER = false;
            bootSettingData.UseSafeMode = false;
            bootSettingData.UserPasswordBypass = false;
            bootSettingData.PlatformErase = false;
            bootSettingData.UefiBootParametersArray = new byte[0];
            bootSettingData.UefiBootNumberOfParams = 0;
            bootSettingData.EnforceSecureBoot = false;
        }
    }
}
