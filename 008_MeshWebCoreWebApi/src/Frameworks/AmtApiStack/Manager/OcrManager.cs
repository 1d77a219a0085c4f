/*
 * Drives One Click Recovery on an endpoint: listing its recovery boot options, resetting recovery
 * settings, and starting a recovery boot followed by a hard power cycle. Each public method opens
 * its own router connection and WS-Man client for the user and endpoint, and disposes the mini
 * router on return. Starting a boot first checks user consent and platform capabilities, then
 * takes one of two paths. The HTTPS path sends a session-start message and a recovery request
 * carrying a server URL. The other path matches a BIOS boot string to a boot source instance and
 * configures the platform for it.
 */
using System;
using System.Collections.Generic;
using Intel.Manageability.Cim.Typed;
using MeshInterface;
using MeshServersCommon.code;
using MeshServersCommon.code.BlastMessage;
using MeshServersCommon.code.DB.Repositories;
using MeshServersCommon.code.MiniRouter;
using MeshServersCommon.code.TcpStack;
using MeshWebCore.WebApi.Frameworks.AmtApiStack.DataModels;
using MeshWebCore.WebApi.Frameworks.AmtApiStack.Helpers;
using MeshWebCore.WebApi.Frameworks.AmtApiStack.Wrappers;
using MeshWebCore.WebApi.Helpers;
using MeshWebCore.WebApi.UserRoleWrappers;

namespace MeshWebCore.WebApi.Frameworks.AmtApiStack.Manager
{
    /* 
    * This Manager class is used primarily to orchestrate the data flow between the controller and backend AMT modules
    */
    public class OcrManager : IOcrManager
    {
        private readonly IAmtHelper _amtHelper;
        private readonly IAmtOneClickRecovery _amtOneClickRecovery;
        private readonly IAmtPlatformCapabilities _amtPlatformCapabilities;
        private readonly IAmtPowerAction _amtPowerAction;
        private readonly IAmtRemoteErase _amtRemoteErase;
        private readonly IAmtRouterAndClientWrapper _amtRouterAndClientWrapper;
        private readonly IAmtUserConsent _amtUserConsent;
        private readonly IMessageManager _messageManager;

        /// <summary>
        /// Unlike the other dependencies, this utility is always created here and cannot be
        /// supplied through the constructor.
        /// </summary>
        private readonly EmaUtils _emaUtils = new EmaUtils();

        public OcrManager(IAmtHelper amtHelper = null,
                          IAmtPlatformCapabilities amtPlatformCapabilities = null,
                          IAmtRemoteErase amtRemoteErase = null,
                          IAmtUserConsent amtUserConsent = null,
                          IAmtOneClickRecovery amtOneClickRecovery = null,
                          IAmtPowerAction amtPowerAction = null,
                          IAmtRouterAndClientWrapper amtRouterAndClientWrapper = null,
                          IMessageManager messageManager = null) // optional arguments for "test support"
        {
            // The AmtHelper set here, injected or new, goes to every default helper built below
            // that takes one. It is also used for error logging.
            _amtHelper = amtHelper ?? new AmtHelper(new UserManagerWrapper(), new EndpointRepository());
            _amtRouterAndClientWrapper = amtRouterAndClientWrapper ??
                                         new AmtRouterAndClientWrapper(_amtHelper);
            _amtPlatformCapabilities = amtPlatformCapabilities ??
                                       new AmtPlatformCapabilities(new AmtPlatformCapabilitiesWsManWrapper(),
                                                                   _amtHelper);
            _amtRemoteErase = amtRemoteErase ??
                              new AmtRemoteErase(
                                  new AmtPowerActionWsManWrapper(), _amtHelper, new ParameterTypeTlvSerializer());
            _amtUserConsent = amtUserConsent ?? new AmtUserConsent(new AmtUserConsentWsManWrapper());
            _amtOneClickRecovery = amtOneClickRecovery ??
                                   new AmtOneClickRecovery(new AmtPowerActionWsManWrapper(),
                                                           _amtHelper,
                                                           new ParameterTypeTlvSerializer());
            _amtPowerAction = amtPowerAction ?? new AmtPowerAction(new AmtPowerActionWsManWrapper(), _amtHelper);
            _messageManager = messageManager ?? WebApiGlobalConfiguration.Singleton.MessageManager;
        }

        /// <summary>
        /// Returns the OneClickRecovery capabilities and the matching boot source settings. When
        /// initialisation fails, or the capability data has no OneClickRecovery section, the first
        /// element is null and the list is the empty one created at the start.
        /// </summary>
        public Tuple<OneClickRecovery, List<CIM_BootSourceSetting>> GetBootSourceSettings(Guid userId,
            string userName,
            string endpointId)
        {
            var ocrBootOptions = new List<CIM_BootSourceSetting>();

            var endpointNodeId = _emaUtils.HexToByteArray(endpointId);
            if (!_amtRouterAndClientWrapper.Init(userId, endpointNodeId))
            {
                return new Tuple<OneClickRecovery, List<CIM_BootSourceSetting>>(null, ocrBootOptions);
            }

            using var miniRouter = _amtRouterAndClientWrapper.StartMiniRouter(userName, userId, endpointNodeId);
            var wsManClient = _amtRouterAndClientWrapper.GetDotNetWsManClient(endpointNodeId, miniRouter.LocalPort);
            var platformCapabilities =
                _amtPlatformCapabilities.GetPlatformCapabilities(userName, userId, endpointId, wsManClient);
            if (!IsAmtBootCapabilitiesOneClickRecoveryPopulated(platformCapabilities))
            {
                return new Tuple<OneClickRecovery, List<CIM_BootSourceSetting>>(null, ocrBootOptions);
            }

            var isLocalPbaCap = platformCapabilities.AmtBootCapabilities.OneClickRecovery.LocalPbaBoot;
            var isWinReCap = platformCapabilities.AmtBootCapabilities.OneClickRecovery.WinReBoot;

            // Boot source settings are fetched only when LocalPbaBoot or WinReBoot is supported.
            // An endpoint that supports only HTTPS boot still returns its OneClickRecovery data,
            // but with an empty list.
            if (isLocalPbaCap || isWinReCap)
            {
                ocrBootOptions = _amtPlatformCapabilities.GetOcrBootSourceSettings(userName,
                    userId,
                    endpointId,
                    wsManClient);
            }

            return new Tuple<OneClickRecovery, List<CIM_BootSourceSetting>>(
                platformCapabilities.AmtBootCapabilities.OneClickRecovery,
                ocrBootOptions);
        }

        /// <summary>
        /// Resets the endpoint's recovery settings through the remote erase helper. A null
        /// capability read logs and returns FwNotReady. A missing OneClickRecovery section returns
        /// FeatureNotSupported, and a failed reset logs and returns FwNotReady.
        /// </summary>
        public RemoteEraseStatus ClearOcr(Guid userId, string userName, string endpointId)
        {
            var endpointNodeId = _emaUtils.HexToByteArray(endpointId);
            if (!_amtRouterAndClientWrapper.Init(userId, endpointNodeId))
            {
                return RemoteEraseStatus.InternalServerError;
            }

            using var miniRouter = _amtRouterAndClientWrapper.StartMiniRouter(userName, userId, endpointNodeId);
            var wsManClient = _amtRouterAndClientWrapper.GetDotNetWsManClient(endpointNodeId, miniRouter.LocalPort);
            var platformCapabilities =
                _amtPlatformCapabilities.GetPlatformCapabilities(userName, userId, endpointId, wsManClient);

            if (platformCapabilities == null)
            {
                _amtHelper.LogError(userId, $"Failed to get user platform capabilities for OCR on Endpoint {endpointId}.");
                return RemoteEraseStatus.FwNotReady;
            }

            if (platformCapabilities.AmtBootCapabilities.OneClickRecovery == null)
            {
                return RemoteEraseStatus.FeatureNotSupported;
            }

            if (!_amtRemoteErase.ResetEraseSettings(userName, userId, endpointId, wsManClient))
            {
                _amtHelper.LogError(userId, $"OCR setting failed to reset on Endpoint {endpointId}.");
                return RemoteEraseStatus.FwNotReady;
            }
            
            return RemoteEraseStatus.Success;
        }

        /// <summary>
        /// Starts a recovery boot. isHttpsBoot picks both the capability flag that must be set and
        /// the start path that runs. randomOtp, recoveryServerUrlWithOtp and enforceSecureBoot are
        /// used only on the HTTPS path.
        /// </summary>
        public RemoteEraseStatus Start(CallerUserInfo callerInfo, string endpointId, bool isHttpsBoot, string bootOption,
            string randomOtp, string recoveryServerUrlWithOtp, bool enforceSecureBoot)
        {
            // Checked before any router work, because the user id and name on callerInfo drive
            // every call below.
            if (callerInfo == null)
            {
                throw new ArgumentNullException(nameof(callerInfo));
            }

            var endpointNodeId = _emaUtils.HexToByteArray(endpointId);
            if (!_amtRouterAndClientWrapper.Init(callerInfo.userId, endpointNodeId))
            {
                return RemoteEraseStatus.InternalServerError;
            }

            using var miniRouter = _amtRouterAndClientWrapper.StartMiniRouter(callerInfo.userName, callerInfo.userId,
                endpointNodeId);
            var wsManClient = _amtRouterAndClientWrapper.GetDotNetWsManClient(endpointNodeId, miniRouter.LocalPort);

            // Any non-Success status from the checks is returned unchanged, and no recovery start
            // or power action is issued.
            var capabilityCheckRespone = CheckCapabilitiesForStart(callerInfo, endpointId, isHttpsBoot, wsManClient);
            if (capabilityCheckRespone != RemoteEraseStatus.Success)
            {
                return capabilityCheckRespone;
            }

            // Kickoff the OCR and get the necessary data 
            return isHttpsBoot
                ? StartHttpsBoot(callerInfo, endpointId, bootOption, randomOtp, recoveryServerUrlWithOtp,
                    enforceSecureBoot, wsManClient)
                : StartNonHttpsBoot(callerInfo, endpointId, bootOption, wsManClient);
        }

        /// <summary>
        /// Runs the checks in a fixed order and returns at the first failure. A missing consent
        /// state gives FwNotReady, a consent-for-all setting gives UserConsentConflict, a missing
        /// OneClickRecovery section gives FwNotReady, and an unsupported boot kind gives
        /// FeatureNotSupported. For example, isHttpsBoot false with LocalPbaBoot false and
        /// WinReBoot true passes, while isHttpsBoot true with HttpsBoot false fails.
        /// </summary>
        private RemoteEraseStatus CheckCapabilitiesForStart(
            CallerUserInfo callerInfo,
            string endpointId,
            bool isHttpsBoot,
            Intel.Manageability.WSManagement.IWSManClient wsManClient)
        {
            var userConsentState = _amtUserConsent.GetUserConsentState(endpointId, callerInfo, wsManClient);
            if (userConsentState == null)
            {
                return RemoteEraseStatus.FwNotReady;
            }

            // The consent check comes before capabilities are read. An endpoint that needs consent
            // for everything reports UserConsentConflict even if its capabilities could not be
            // read.
            if (_amtUserConsent.IsUserConsentAllRequired(userConsentState))
            {
                return RemoteEraseStatus.UserConsentConflict;
            }

            var platformCapabilities = _amtPlatformCapabilities.GetPlatformCapabilities(callerInfo.userName,
                callerInfo.userId,
                endpointId,
                wsManClient);

            if (!IsAmtBootCapabilitiesOneClickRecoveryPopulated(platformCapabilities))
            {
                _amtHelper.LogError(callerInfo.userId, $"Failed to get user platform capabilities for OCR on Endpoint {endpointId}.");
                return RemoteEraseStatus.FwNotReady;
            }

            if (isHttpsBoot)
            {
                if (!platformCapabilities.AmtBootCapabilities.OneClickRecovery.HttpsBoot)
                {
                    return RemoteEraseStatus.FeatureNotSupported;
                }
            }
            else
            {
                if (!platformCapabilities.AmtBootCapabilities.OneClickRecovery.LocalPbaBoot &&
                    !platformCapabilities.AmtBootCapabilities.OneClickRecovery.WinReBoot)
                {
                    return RemoteEraseStatus.FeatureNotSupported;
                }
            }

            return RemoteEraseStatus.Success;
        }

        /// <summary>
        /// True only when the capability object, its AmtBootCapabilities and their OneClickRecovery
        /// are all non-null, so callers can read the recovery flags without further checks.
        /// </summary>
        private bool IsAmtBootCapabilitiesOneClickRecoveryPopulated(
            EndpointAmtBootCapabilities amtPlatformCapabilities)
        {
            return amtPlatformCapabilities != null 
                   && amtPlatformCapabilities.AmtBootCapabilities != null 
                   && amtPlatformCapabilities.AmtBootCapabilities.OneClickRecovery != null;
        }

        /// <summary>
        /// HTTPS recovery path: send the session-start message, ask the firmware to boot from the
        /// recovery server URL, then hard power cycle the endpoint. The tenant id is needed for the
        /// message and is checked before anything is sent.
        /// </summary>
        private RemoteEraseStatus StartHttpsBoot(CallerUserInfo callerInfo,
            string endpointId,
            string bootOption,
            string randomOtp,
            string recoveryServerUrlWithOtp,
            bool enforceSecureBoot,
            Intel.Manageability.WSManagement.IWSManClient wsManClient)
        {
            if (callerInfo.tenantId == null)
            {
                throw new ArgumentNullException(nameof(callerInfo), "tenantId");
            }

            // The message goes out before the firmware request, so it has already been sent if the
            // request or the power cycle later fails.
            SendOcrStartSessionSignal(callerInfo.tenantId.Value, bootOption, randomOtp);

            // A return of zero means success. Any other value logs and stops before the power
            // cycle.
            if (_amtOneClickRecovery.StartOcrHttpsRequest(callerInfo.userName,
                    callerInfo.userId,
                    endpointId,
                    recoveryServerUrlWithOtp,
                    enforceSecureBoot,
                    wsManClient) != 0)
            {
                _amtHelper.LogError(callerInfo.userId, $"Start OCR HTTPS boot {bootOption} failed for Endpoint {endpointId}.");
                return RemoteEraseStatus.FwNotReady;
            }

            // Issued only after the recovery request has succeeded. A non-zero result logs and
            // returns FwNotReady.
            if (_amtPowerAction.PerformPowerCycle(callerInfo.userName,
                    callerInfo.userId,
                    endpointId,
                    MeshPowerCommands.PowerCycleOffHard,
                    wsManClient) != 0)
            {
                _amtHelper.LogError(callerInfo.userId, $"Power cycle for OCR failed on Endpoint {endpointId}.");
                return RemoteEraseStatus.FwNotReady;
            }

            return RemoteEraseStatus.Success;
        }

        /// <summary>
        /// Non-HTTPS path: find the boot source whose BIOSBootString equals bootOption, configure
        /// the platform to boot that instance, then hard power cycle.
        /// </summary>
        private RemoteEraseStatus StartNonHttpsBoot(CallerUserInfo callerInfo, string endpointId, string bootOption,
            Intel.Manageability.WSManagement.IWSManClient wsManClient)
        {
            string ocrInstanceId = null;
            var ocrBootOptions = _amtPlatformCapabilities.GetOcrBootSourceSettings(callerInfo.userName,
                callerInfo.userId,
                endpointId,
                wsManClient);

            // The comparison is an exact, case-sensitive match, and blank boot strings are
            // skipped. The loop does not stop at the first hit, so if several options match, the
            // last one's InstanceID is kept. For example, options with strings "A", "B" and "B"
            // and bootOption "B" select the third option's InstanceID.
            foreach (var option in ocrBootOptions)
            {
                if (!string.IsNullOrWhiteSpace(option.BIOSBootString) && option.BIOSBootString == bootOption)
                {
                    ocrInstanceId = option.InstanceID;
                }
            }

            // No match, or a match whose InstanceID is blank, returns NotFound without touching
            // the platform configuration.
            if (string.IsNullOrWhiteSpace(ocrInstanceId))
            {
                return RemoteEraseStatus.NotFound;
            }

            // A false result logs and returns FwNotReady before any power action is tried.
            if (!_amtOneClickRecovery.ConfigurePlatformForReOrPbaBoot(callerInfo,
                    endpointId,
                    ocrInstanceId,
                    wsManClient))
            {
                _amtHelper.LogError(callerInfo.userId, $"ConfigurePlatformForReOrPbaBoot for OCR {ocrInstanceId} failed for Endpoint {endpointId}.");
                return RemoteEraseStatus.FwNotReady;
            }

            if (_amtPowerAction.PerformPowerCycle(callerInfo.userName,
                    callerInfo.userId,
                    endpointId,
                    MeshPowerCommands.PowerCycleOffHard,
                    wsManClient) != 0)
            {
                _amtHelper.LogError(callerInfo.userId, $"Power cycle for OCR failed for Endpoint {endpointId}.");
                return RemoteEraseStatus.FwNotReady;
            }

            return RemoteEraseStatus.Success;
        }

        /// <summary>
        /// Serialises the boot option, randomOtp and tenant id into binary and sends them under the
        /// "OcrStart" message name. No result of the send is read here.
        /// </summary>
        private void SendOcrStartSessionSignal(Guid tenantId, string bootOption, string randomOtp)
        {
            var ocrData = new OcrStartData { BootOption = bootOption, Otp = randomOtp, TenantId = tenantId };
            var oBuffer = _emaUtils.CreateBinaryData(ocrData);
            _messageManager.SendMessage("OcrStart", oBuffer);
        }
    }
}
