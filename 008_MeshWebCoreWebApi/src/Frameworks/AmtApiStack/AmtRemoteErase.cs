/*
 * Prepares an AMT endpoint's boot settings for its next boot: secure erase with an RSE password,
 * platform erase with a TLV-encoded UEFI parameter block, CSME unconfigure, or a plain reset that
 * clears all of these. It also reads the BIOS last-status pair. Every write follows one sequence:
 * read the current AMT_BootSettingData, clear it with ResetBootSettingData, set only the fields of
 * the requested action, write the settings, then call SetBootConfigRole. Each public method wraps
 * a private attempt in a loop of at most three tries. Attempts log failures through the helper and
 * return false or null instead of throwing.
 */
using Intel.Manageability.WSManagement;
using MeshServersCommon;
using static MeshServersCommon.SoftwareManager;
using MeshWebCore.WebApi.Frameworks.AmtApiStack.DataModels;
using MeshWebCore.WebApi.Frameworks.AmtApiStack.Helpers;
using MeshWebCore.WebApi.Frameworks.AmtApiStack.Wrappers;
using System;
using System.Collections.Generic;

namespace MeshWebCore.WebApi.Frameworks.AmtApiStack
{
    public class AmtRemoteErase : IAmtRemoteErase
    {
        /// <summary>
        /// Every loop below runs its body at most three times, because the do-while checks
        /// ++retryNum &lt; 3 after each failed attempt.
        /// </summary>
        private const int NumOfRetries = 3;
        private const string DefaultCleanRsePassword = "";
        /// <summary>
        /// Index into BIOSLastStatus of the element cast to GeneralBiosStatus; the next constant
        /// indexes the element cast to DetailedBiosErrorStatus.
        /// </summary>
        private const UInt16 AmtBootLastStatusBootStatus = 0;
        private const UInt16 AmtBootLastStatusErrorValue = 1;

        private readonly IAmtPowerActionWsManWrapper _amtPowerActionWsManWrapper;
        private readonly IAmtHelper _amtHelper;
        private readonly IParameterTypeTlvSerializer _parameterTypeTlvSerializer;

        public AmtRemoteErase(IAmtPowerActionWsManWrapper amtPowerActionWsManWrapper, IAmtHelper amtHelper, IParameterTypeTlvSerializer parameterTypeTlvSerializer)
        {
            _amtPowerActionWsManWrapper = amtPowerActionWsManWrapper;
            _amtHelper = amtHelper;
            _parameterTypeTlvSerializer = parameterTypeTlvSerializer;
        }

        /// <summary>
        /// The try encloses the whole loop, so an exception from GetBootSettings ends every attempt
        /// at once and returns null. Only a reply whose BIOSLastStatusExist is false is retried.
        /// Elements 0 and 1 of BIOSLastStatus are cast directly to the two enums without any range
        /// check.
        /// </summary>
        public BiosBootStatus GetBiosBootStatus(string userName, Guid userId, string endpointId, IWSManClient wsManClient)
        {
            try
            {
                int retryNum = 0;
                BiosBootStatus biosBootStatus = null;

                // Loop here - if status is not match the expected status, retry by 3 attempts.
                do
                {
                    var bootSettingData = _amtPowerActionWsManWrapper.GetBootSettings(wsManClient);

                    // If BIOS status is available, build it
                    if (bootSettingData.BIOSLastStatusExist)
                    {
                        biosBootStatus = new BiosBootStatus
                        {
                            BiosStatus = (BiosBootStatus.GeneralBiosStatus)bootSettingData.BIOSLastStatus[AmtBootLastStatusBootStatus],
                            BiosErrorStatus = (BiosBootStatus.DetailedBiosErrorStatus)bootSettingData.BIOSLastStatus[AmtBootLastStatusErrorValue]
                        };
                    }

                    // Break if we got valid status - otherwise, retry
                    if (biosBootStatus != null)
                    {
                        break;
                    }
                } while (++retryNum < NumOfRetries);

                // Null here means all three replies lacked BIOSLastStatus.
                return biosBootStatus;
            }
            catch (Exception ex)
            {
                _amtHelper.LogError(userId, $"GetBiosBootStatus failed for endpoint {endpointId} with exception {ex}.");
                return null;
            }
        }

        /// <summary>
        /// Returns true at the first attempt that reads and writes the settings without throwing,
        /// and false after three failed attempts.
        /// </summary>
        public bool EnableSecureEraseSettings(string userName, Guid userId, string endpointId,
            string rsePassword, IWSManClient wsManClient)
        {
            int retryNum = 0;
            bool res;

            // Loop here - if was not successfull, retry several attempts.
            do
            {
                res = TryEnableSecureEraseSettings(userId, rsePassword, wsManClient);

                // Break if succeed - otherwise, retry
                if (res)
                {
                    break;
                }
            } while (++retryNum < NumOfRetries);

            return res;
        }

        public bool EnablePlatformEraseSettings(string userName, Guid userId, string endpointId,
            PlatformErase platformErase, IWSManClient wsManClient)
        {
            int retryNum = 0;
            bool res;

            // Loop here - if was not successfull, retry several attempts.
            do
            {
                res = TryEnablePlatformEraseSettings(userId, platformErase, wsManClient);

                // Break if succeed - otherwise, retry
                if (res)
                {
                    break;
                }
            } while (++retryNum < NumOfRetries);

            return res;
        }

        /// <summary>
        /// When platformErase.CsmeUnconfigure is false, each attempt still writes the freshly reset
        /// settings, so the endpoint ends up as after ResetEraseSettings.
        /// </summary>
        public bool UnconfigureCsme(string userName, Guid userId, string endpointId,
            PlatformErase platformErase, IWSManClient wsManClient)
        {
            int retryNum = 0;
            bool res;

            // Loop here - if was not successfull, retry several attempts.
            do
            {
                res = TryUnconfigureCsme(userId, platformErase, wsManClient);

                // Break if succeed - otherwise, retry
                if (res)
                {
                    break;
                }
            } while (++retryNum < NumOfRetries);

            return res;
        }

        /// <summary>
        /// Writes back the current boot settings with every field that ResetBootSettingData covers
        /// set to off or zero, retrying up to three times.
        /// </summary>
        public bool ResetEraseSettings(string userName, Guid userId, string endpointId, IWSManClient wsManClient)
        {
            int retryNum = 0;
            bool res;

            // Loop here - if was not successfull, retry several attempts.
            do
            {
                res = ClearRemoteErase(userId, endpointId, wsManClient);

                // Break if succeed - otherwise, retry
                if (res)
                {
                    break;
                }
            } while (++retryNum < NumOfRetries);

            return res;
        }

        private bool TryEnableSecureEraseSettings(Guid userId, string rsePassword, IWSManClient wsManClient)
        {
            try
            {
                var bootSettingData = _amtPowerActionWsManWrapper.GetBootSettings(wsManClient);
                // Clearing first means the settings sent carry only SecureErase and the password,
                // no matter which options the device had set before.
                ResetBootSettingData(bootSettingData);

                bootSettingData.SecureErase = true;
                bootSettingData.RSEPassword = rsePassword;

                // SetBootSettings receives only the data object; SetBootConfigRole is then called
                // on the client. Every write path in this class uses this same order.
                _amtPowerActionWsManWrapper.SetBootSettings(bootSettingData);
                _amtPowerActionWsManWrapper.SetBootConfigRole(wsManClient);

                return true;
            }
            catch (Exception e)
            {
                _amtHelper.LogError(userId, $"TrySetSecureEraseBootSettings failed with exception {e}.");
                return false;
            }
        }

        private bool TryEnablePlatformEraseSettings(Guid userId, PlatformErase platformErase, IWSManClient wsManClient)
        {
            try
            {
                var bootSettingData = _amtPowerActionWsManWrapper.GetBootSettings(wsManClient);
                ResetBootSettingData(bootSettingData);

                (uint parameterCount, byte[] paramsArr) = GenerateParamsForRpe(platformErase);

                // The count and the byte array come from one GenerateParamsForRpe call, so
                // UefiBootNumberOfParams always matches the number of TLVs in
                // UefiBootParametersArray.
                bootSettingData.PlatformErase = true;
                bootSettingData.UefiBootParametersArray = paramsArr;
                bootSettingData.UefiBootNumberOfParams = parameterCount;

                _amtPowerActionWsManWrapper.SetBootSettings(bootSettingData);
                _amtPowerActionWsManWrapper.SetBootConfigRole(wsManClient);

                return true;
            }
            catch (Exception e)
            {
                _amtHelper.LogError(userId, $"TryEnablePlatformEraseSettings failed with exception {e}.");
                return false;
            }
        }

        private bool TryUnconfigureCsme(Guid userId, PlatformErase platformErase, IWSManClient wsManClient)
        {
            try
            {
                var bootSettingData = _amtPowerActionWsManWrapper.GetBootSettings(wsManClient);
                ResetBootSettingData(bootSettingData);

                // If the flag is false, no field is set here and the reset settings are written
                // unchanged.
                if (platformErase.CsmeUnconfigure)
                {
                    bootSettingData.ConfigurationDataReset = true;
                }

                _amtPowerActionWsManWrapper.SetBootSettings(bootSettingData);
                _amtPowerActionWsManWrapper.SetBootConfigRole(wsManClient);

                return true;
            }
            catch (Exception e)
            {
                _amtHelper.LogError(userId, $"TryUnconfigureCsme failed with exception {e}.");
                return false;
            }
        }

        /// <summary>
        /// Builds the UEFI parameter block as concatenated TLVs and counts them. The
        /// PlatformOptions TLV always comes first and is covered by the starting count of 1. When
        /// SsdErase is set, two more TLVs holding the same password string are appended, PyritePsid
        /// then SsdMasterPassword, which brings the count to 3. For example, setting only TpmClear
        /// gives one TLV holding 0x00000040 and a count of 1.
        /// </summary>
        private (UInt32 parameterCount, byte[] paramsArr) GenerateParamsForRpe(PlatformErase platformErase)
        {
            UInt32 parameterCount = 1; // A sum of all tlvs including access tlv if exists
            List<byte> result = new List<byte>();
            UInt32 platformOptionsValue = SetPlatformEraseFlags(platformErase);
            result.AddRange(_parameterTypeTlvSerializer.TlvParamArrayFromUintValue(
                platformOptionsValue, ParameterTlv.ParameterTypeIds.PlatformOptions));

            if (platformErase.SsdErase)
            {
                // A null password is replaced, so both serializer calls always receive a non-null
                // string.
                string ssdMasterPassword = platformErase.SsdMasterPassword ?? string.Empty;

                parameterCount++;
                result.AddRange(_parameterTypeTlvSerializer.TlvParamArrayFromStringValue(
                    ssdMasterPassword, ParameterTlv.ParameterTypeIds.PyritePsid));

                parameterCount++;
                result.AddRange(_parameterTypeTlvSerializer.TlvParamArrayFromStringValue(
                    ssdMasterPassword, ParameterTlv.ParameterTypeIds.SsdMasterPassword));
            }

            return (parameterCount, result.ToArray());
        }

        private bool ClearRemoteErase(Guid userId, string endpointId, IWSManClient wsManClient)
        {
            try
            {
                var bootSettingData = _amtPowerActionWsManWrapper.GetBootSettings(wsManClient);

                ResetBootSettingData(bootSettingData);

                _amtPowerActionWsManWrapper.SetBootSettings(bootSettingData);
                _amtPowerActionWsManWrapper.SetBootConfigRole(wsManClient);

                return true;
            }
            catch (Exception ex)
            {
                _amtHelper.LogError(userId, $"ClearRemoteErase failed for endpoint {endpointId} with exception {ex}.");
                return false;
            }
        }

        /// <summary>
        /// Puts every boot option this class touches back to its off or zero value, including the
        /// platform erase block, so flags from an earlier request are not sent again. A null
        /// argument returns without changes. In the secure erase and platform erase attempts, the
        /// next property assignment on that null then throws, and the attempt returns false.
        /// </summary>
        private static void ResetBootSettingData(Intel.Manageability.Cim.Typed.AMT_BootSettingData bootSettingData)
        {
            if (bootSettingData == null)
            {
                return;
            }

            bootSettingData.SecureErase = false;
            // RSEPassword is overwritten with the class constant instead of keeping the value read
            // from the device.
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
            // PlatformErase settings
            bootSettingData.PlatformErase = false;
            // An empty array paired with a zero count keeps the parameter block and its count
            // consistent.
            bootSettingData.UefiBootParametersArray = new byte[] { };
            bootSettingData.UefiBootNumberOfParams = 0;
        }

        /// <summary>
        /// Maps each PlatformErase boolean to one bit of the PlatformOptions value and ORs them
        /// together; with no flag set the result is 0. For example, BiosReloadConfig plus TpmClear
        /// gives 0x04000000 | 0x00000040 = 0x04000040, and adding SsdErase makes it 0x04000044.
        /// </summary>
        private static UInt32 SetPlatformEraseFlags(PlatformErase platformErase)
        {
            UInt32 res = 0; // flags value
            if (platformErase.BiosReloadConfig)
            {
                res |= 0x04000000;
            }

            if (platformErase.ClearBiosNvmVars)
            {
                res |= 0x02000000;
            }

            if (platformErase.SsdErase)
            {
                res |= 0x00000004;
            }

            if (platformErase.TpmClear)
            {
                res |= 0x00000040;
            }

            return res;
        }
    }
}
