/*
 * Runs remote erase operations on a managed endpoint: reading the BIOS boot status, starting a
 * platform erase or a secure erase, and clearing pending erase settings. Every public method
 * converts the hex endpoint id to bytes, Inits the router-and-client wrapper, opens a mini router
 * in a using block and builds a WS-Management client on its local port. The two start methods then
 * pass through gates in a fixed order: platform capabilities, user consent, writing the erase
 * settings, and finally a hard power cycle. Each gate returns its own RemoteEraseStatus and stops
 * the sequence. Private helpers do the capability checks, the consent checks and the settings
 * write, and log through the helper when firmware data or a call fails.
 */
using System;
using MeshWebCore.WebApi.Frameworks.AmtApiStack.DataModels;
using MeshWebCore.WebApi.Frameworks.AmtApiStack.Wrappers;
using MeshServersCommon.code;
using MeshWebCore.WebApi.Helpers;
using MeshWebCore.WebApi.UserRoleWrappers;
using MeshServersCommon.code.DB.Repositories;
using MeshWebCore.WebApi.Frameworks.AmtApiStack.Helpers;
using MeshInterface;
using ManageabilityStack.AmtRemoteControl;

namespace MeshWebCore.WebApi.Frameworks.AmtApiStack.Manager
{
    public class RemoteEraseManager : IRemoteEraseManager
    {
        private readonly IAmtHelper _amtHelper;
        private readonly IAmtPlatformCapabilities _amtPlatformCapabilities;
        private readonly IAmtPowerAction _amtPowerAction;
        private readonly IAmtRemoteErase _amtRemoteErase;
        private readonly IAmtRouterAndClientWrapper _amtRouterAndClientWrapper;
        private readonly IAmtUserConsent _amtUserConsent;
        /// <summary>
        /// Unlike the other dependencies, this one is always created here and cannot be supplied
        /// through the constructor.
        /// </summary>
        private readonly EmaUtils _emaUtils = new EmaUtils();

        /// <summary>
        /// Null arguments fall back to default instances. _amtHelper is resolved first because the
        /// default router wrapper, remote erase, capabilities and power action objects are all
        /// built on it, so an injected helper reaches each of them.
        /// </summary>
        public RemoteEraseManager(IAmtHelper amtHelper = null, IAmtRemoteErase amtRemoteErase = null, IAmtPlatformCapabilities amtPlatformCapabilities = null,
                                  IAmtUserConsent amtUserConsent = null, IAmtPowerAction amtPowerAction = null, IAmtRouterAndClientWrapper amtRouterAndClientWrapper = null)
        {
            _amtHelper = amtHelper ?? new AmtHelper(new UserManagerWrapper(), new EndpointRepository());
            _amtRouterAndClientWrapper = amtRouterAndClientWrapper ?? new AmtRouterAndClientWrapper(_amtHelper);
            _amtRemoteErase = amtRemoteErase ?? new AmtRemoteErase(new AmtPowerActionWsManWrapper(), _amtHelper, new ParameterTypeTlvSerializer());
            _amtPlatformCapabilities = amtPlatformCapabilities ?? new AmtPlatformCapabilities(new AmtPlatformCapabilitiesWsManWrapper(), _amtHelper);
            _amtUserConsent = amtUserConsent ?? new AmtUserConsent(new AmtUserConsentWsManWrapper());
            _amtPowerAction = amtPowerAction ?? new AmtPowerAction(new AmtPowerActionWsManWrapper(), _amtHelper);
        }

        /// <summary>
        /// When Init fails, the result is InternalServerError with a null second item. Otherwise
        /// the result is Success paired with whatever the remote erase call returns, and that value
        /// is not checked here.
        /// </summary>
        public Tuple<RemoteEraseStatus, BiosBootStatus> GetBiosBootStatus(Guid userId, string userName, string endpointId)
        {
            byte[] endpointIdBytes = _emaUtils.HexToByteArray(endpointId);
            if (!_amtRouterAndClientWrapper.Init(userId, endpointIdBytes))
                return new Tuple<RemoteEraseStatus, BiosBootStatus>(RemoteEraseStatus.InternalServerError, null);
            using (var miniRouter = _amtRouterAndClientWrapper.StartMiniRouter(userName, userId, endpointIdBytes))
            {
                var wsManClient = _amtRouterAndClientWrapper.GetDotNetWsManClient(endpointIdBytes, miniRouter.LocalPort);
                var biosLastBootStatus = _amtRemoteErase.GetBiosBootStatus(userName, userId, endpointId, wsManClient);
                return new Tuple<RemoteEraseStatus, BiosBootStatus>(RemoteEraseStatus.Success, biosLastBootStatus);
            }
        }

        /// <summary>
        /// Both arguments are checked for null before any endpoint work. The failure codes are:
        /// InternalServerError when Init fails; FwNotReady when firmware data is missing or a
        /// settings write or power cycle fails; FeatureNotSupported for an unsupported flag; and
        /// UserConsentConflict when all-consent is required.
        /// </summary>
        public RemoteEraseStatus StartPlatformErase(CallerUserInfo callerInfo, string endpointId, PlatformErase platformErase)
        {
            if (callerInfo == null)
                throw new ArgumentNullException(nameof(callerInfo));
            if (platformErase == null)
                throw new ArgumentNullException(nameof(platformErase));
            byte[] endpointIdBytes = _emaUtils.HexToByteArray(endpointId);
            if (!_amtRouterAndClientWrapper.Init(callerInfo.userId, endpointIdBytes))
                return RemoteEraseStatus.InternalServerError;
            using (var miniRouter = _amtRouterAndClientWrapper.StartMiniRouter(callerInfo.userName, callerInfo.userId, endpointIdBytes))
            {
                var wsManClient = _amtRouterAndClientWrapper.GetDotNetWsManClient(endpointIdBytes, miniRouter.LocalPort);
                var amtPlatformCapabilities =
                    _amtPlatformCapabilities.GetPlatformCapabilities(callerInfo.userName, callerInfo.userId, endpointId, wsManClient);
                var capabilitiesCheckStatus = CheckPlatformEraseSupported(callerInfo.userId, endpointId, platformErase, amtPlatformCapabilities);
                if (capabilitiesCheckStatus != RemoteEraseStatus.Success)
                    return capabilitiesCheckStatus;

                var userConsentState = _amtUserConsent.GetUserConsentState(endpointId, callerInfo, wsManClient);
                // The tuple separates whether to go on from the status to return. A request with
                // no action flags set gives (false, Success), so the method returns Success
                // without writing any settings or cycling power.
                var (shouldPerformPlatformErase, userConsentStatus) =
                    CheckPlatformEraseUserConsent(callerInfo.userId, endpointId, platformErase, userConsentState);
                if (!shouldPerformPlatformErase)
                    return userConsentStatus;

                var setupPlatformEraseStatus = SetupPlatformErase(callerInfo.userId, callerInfo.userName, endpointId, platformErase, wsManClient);
                if (setupPlatformEraseStatus != RemoteEraseStatus.Success)
                    return setupPlatformEraseStatus;
                // The hard power cycle follows the settings write. If it fails, the result is
                // reported as FwNotReady rather than as the power action's result code.
                if (_amtPowerAction.PerformPowerCycle(callerInfo.userName, callerInfo.userId, endpointId, MeshPowerCommands.PowerCycleOffHard, wsManClient) != AmtPowerStatesResultCode.SUCCESSFUL)
                {
                    _amtHelper.LogError(callerInfo.userId, $"PerformPowerCycle failed on Endpoint {endpointId}.");
                    return RemoteEraseStatus.FwNotReady;
                }
            }
            // Success is returned outside the using block, after the mini router has been
            // disposed.
            return RemoteEraseStatus.Success;
        }

        /// <summary>
        /// Follows the same sequence as StartPlatformErase, with three differences. It is gated on
        /// the secure erase capability, it has no action-flag test, and it passes rsePassword
        /// directly to the settings write. Unlike StartPlatformErase, a null callerInfo is the only
        /// argument rejected up front.
        /// </summary>
        public RemoteEraseStatus StartSecureErase(CallerUserInfo callerInfo, string endpointId, string rsePassword)
        {
            if (callerInfo == null)
                throw new ArgumentNullException(nameof(callerInfo));
            byte[] endpointIdBytes = _emaUtils.HexToByteArray(endpointId);
            if (!_amtRouterAndClientWrapper.Init(callerInfo.userId, endpointIdBytes))
                return RemoteEraseStatus.InternalServerError;
            using (var miniRouter = _amtRouterAndClientWrapper.StartMiniRouter(callerInfo.userName, callerInfo.userId, endpointIdBytes))
            {
                var wsManClient = _amtRouterAndClientWrapper.GetDotNetWsManClient(endpointIdBytes, miniRouter.LocalPort);
                var amtPlatformCapabilities =
                    _amtPlatformCapabilities.GetPlatformCapabilities(callerInfo.userName, callerInfo.userId, endpointId, wsManClient);
                var capabilitiesCheckStatus = CheckSecureEraseSupported(callerInfo.userId, endpointId, amtPlatformCapabilities);
                if (capabilitiesCheckStatus != RemoteEraseStatus.Success)
                    return capabilitiesCheckStatus;

                var userConsentState = _amtUserConsent.GetUserConsentState(endpointId, callerInfo, wsManClient);
                var userConsentStatus =
                    CheckSecureEraseUserConsent(callerInfo.userId, endpointId, userConsentState);
                if (userConsentStatus != RemoteEraseStatus.Success)
                    return userConsentStatus;


                // A failed settings write returns FwNotReady before any power cycle is attempted,
                // so the endpoint is never restarted without the erase settings in place.
                if (!_amtRemoteErase.EnableSecureEraseSettings(callerInfo.userName, callerInfo.userId, endpointId, rsePassword, wsManClient))
                {
                    _amtHelper.LogError(callerInfo.userId, $"EnableSecureEraseSettings failed on Endpoint {endpointId}.");
                    return RemoteEraseStatus.FwNotReady;
                }
                if (_amtPowerAction.PerformPowerCycle(callerInfo.userName, callerInfo.userId, endpointId, MeshPowerCommands.PowerCycleOffHard, wsManClient) != AmtPowerStatesResultCode.SUCCESSFUL)
                {
                    _amtHelper.LogError(callerInfo.userId, $"PerformPowerCycle failed on Endpoint {endpointId}.");
                    return RemoteEraseStatus.FwNotReady;
                }
            }
            return RemoteEraseStatus.Success;
        }

        /// <summary>
        /// isPlatformErase chooses which capability must be present before the erase settings are
        /// reset. The same reset call is used for both kinds of erase.
        /// </summary>
        public RemoteEraseStatus ClearErase(Guid userId, string userName, string endpointId, bool isPlatformErase)
        {
            byte[] endpointIdBytes = _emaUtils.HexToByteArray(endpointId);
            if (!_amtRouterAndClientWrapper.Init(userId, endpointIdBytes))
                return RemoteEraseStatus.InternalServerError;
            using (var miniRouter = _amtRouterAndClientWrapper.StartMiniRouter(userName, userId, endpointIdBytes))
            {
                var wsManClient = _amtRouterAndClientWrapper.GetDotNetWsManClient(endpointIdBytes, miniRouter.LocalPort);
                var amtPlatformCapabilities =
                    _amtPlatformCapabilities.GetPlatformCapabilities(userName, userId, endpointId, wsManClient);
                if (amtPlatformCapabilities == null)
                {
                    _amtHelper.LogError(userId, $"Failed to get user platform capabilities on Endpoint {endpointId}.");
                    return RemoteEraseStatus.FwNotReady;
                }
                // && binds tighter than ||, so this reads as (platform erase requested and
                // unsupported) or (secure erase requested and unsupported). For example,
                // isPlatformErase false with SecureErase true passes, whatever the platform erase
                // flags say.
                if (isPlatformErase && !amtPlatformCapabilities.AmtBootCapabilities.PlatformErase.PlatformEraseSupported ||
                    !isPlatformErase && !amtPlatformCapabilities.AmtBootCapabilities.SecureErase)
                    return RemoteEraseStatus.FeatureNotSupported;

                if (!_amtRemoteErase.ResetEraseSettings(userName, userId, endpointId, wsManClient))
                {
                    _amtHelper.LogError(userId, $"Failed to reset erase settings on Endpoint {endpointId}.");
                    return RemoteEraseStatus.FwNotReady;
                }
            }
            return RemoteEraseStatus.Success;
        }

        /// <summary>
        /// A null capabilities object means the read failed, so the method logs and returns
        /// FwNotReady. Otherwise, each flag set in the request must also be reported by the
        /// endpoint. Example: SsdErase true in the request while the endpoint reports SsdErase
        /// false returns FeatureNotSupported. Flags that are false in the request are never
        /// compared.
        /// </summary>
        private RemoteEraseStatus CheckPlatformEraseSupported(Guid userId, string endpointId, PlatformErase platformErase,
                                                         EndpointAmtBootCapabilities amtPlatformCapabilities)
        {
            if (amtPlatformCapabilities == null)
            {
                _amtHelper.LogError(userId, $"Failed to get user platform capabilities on Endpoint {endpointId}.");
                return RemoteEraseStatus.FwNotReady;
            }

            // The endpoint's general support flag is checked first, regardless of which action
            // flags the request sets.
            if (!amtPlatformCapabilities.AmtBootCapabilities.PlatformErase.PlatformEraseSupported)
                return RemoteEraseStatus.FeatureNotSupported;

            if (platformErase.SsdErase && !amtPlatformCapabilities.AmtBootCapabilities.PlatformErase.SsdErase)
                return RemoteEraseStatus.FeatureNotSupported;

            if (platformErase.TpmClear && !amtPlatformCapabilities.AmtBootCapabilities.PlatformErase.TpmClear)
                return RemoteEraseStatus.FeatureNotSupported;

            if (platformErase.ClearBiosNvmVars && !amtPlatformCapabilities.AmtBootCapabilities.PlatformErase.ClearBiosNvmVars)
                return RemoteEraseStatus.FeatureNotSupported;

            if (platformErase.BiosReloadConfig && !amtPlatformCapabilities.AmtBootCapabilities.PlatformErase.BiosReloadConfig)
                return RemoteEraseStatus.FeatureNotSupported;

            if (platformErase.CsmeUnconfigure && !amtPlatformCapabilities.AmtBootCapabilities.PlatformErase.CsmeUnconfigure)
                return RemoteEraseStatus.FeatureNotSupported;

            return RemoteEraseStatus.Success;
        }

        /// <summary>
        /// Applies the same null rule as the platform check, then needs only the single SecureErase
        /// capability flag.
        /// </summary>
        private RemoteEraseStatus CheckSecureEraseSupported(Guid userId, string endpointId,
                                                            EndpointAmtBootCapabilities amtPlatformCapabilities)
        {
            if (amtPlatformCapabilities == null)
            {
                _amtHelper.LogError(userId, $"Failed to get user platform capabilities on Endpoint {endpointId}.");
                return RemoteEraseStatus.FwNotReady;
            }

            if (!amtPlatformCapabilities.AmtBootCapabilities.SecureErase)
                return RemoteEraseStatus.FeatureNotSupported;
            return RemoteEraseStatus.Success;
        }

        /// <summary>
        /// The first item tells the caller whether to go on, and the second is the status to return
        /// when it does not. Null consent gives (false, FwNotReady) with a log entry, and required
        /// all-consent gives (false, UserConsentConflict) without one.
        /// </summary>
        private (bool, RemoteEraseStatus) CheckPlatformEraseUserConsent(Guid userId, string endpointId, PlatformErase platformErase,
                                                          UserConsentOnlyState userConsentState)
        {
            if (userConsentState == null)
            {
                _amtHelper.LogError(userId, $"Failed to get user consent settings on Endpoint {endpointId}.");
                return (false, RemoteEraseStatus.FwNotReady);
            }
            if (_amtUserConsent.IsUserConsentAllRequired(userConsentState))
                return (false, RemoteEraseStatus.UserConsentConflict);

            if (IsPlatformEraseWithAnyAction(platformErase))
                return (true, RemoteEraseStatus.Success);
            return (false, RemoteEraseStatus.Success);
        }

        /// <summary>
        /// The request's own PlatformEraseSupported flag also counts as an action, so a request
        /// with only that flag set still goes on to the settings write and the power cycle.
        /// </summary>
        private bool IsPlatformEraseWithAnyAction(PlatformErase platformErase)
        {
            return platformErase.CsmeUnconfigure || platformErase.BiosReloadConfig ||
                   platformErase.ClearBiosNvmVars || platformErase.PlatformEraseSupported ||
                   platformErase.SsdErase || platformErase.TpmClear;
        }

        /// <summary>
        /// Applies the same null and consent rules as the platform check, but returns a single
        /// status because secure erase has no action flags to test.
        /// </summary>
        private RemoteEraseStatus CheckSecureEraseUserConsent(Guid userId, string endpointId,
                                                              UserConsentOnlyState userConsentState)
        {
            if (userConsentState == null)
            {
                _amtHelper.LogError(userId, $"Failed to get user consent settings on Endpoint {endpointId}.");
                return RemoteEraseStatus.FwNotReady;
            }
            if (_amtUserConsent.IsUserConsentAllRequired(userConsentState))
                return RemoteEraseStatus.UserConsentConflict;

            return RemoteEraseStatus.Success;
        }

        /// <summary>
        /// CsmeUnconfigure takes priority. When it is set, only UnconfigureCsme is called and
        /// EnablePlatformEraseSettings is skipped, even if other flags are set. The whole request
        /// is passed in either case, and either failure logs and gives FwNotReady.
        /// </summary>
        private RemoteEraseStatus SetupPlatformErase(Guid userId, string userName,
                                                     string endpointId, PlatformErase platformErase,
                                                     Intel.Manageability.WSManagement.IWSManClient wsManClient)
        {
            if (platformErase.CsmeUnconfigure)
            {
                if (!_amtRemoteErase.UnconfigureCsme(userName, userId, endpointId, platformErase, wsManClient))
                {
                    _amtHelper.LogError(userId, $"UnconfigureCsme failed on Endpoint {endpointId}.");
                    return RemoteEraseStatus.FwNotReady;
                }
            }
            else
            {
                if (!_amtRemoteErase.EnablePlatformEraseSettings(userName, userId, endpointId, platformErase, wsManClient))
                {
                    _amtHelper.LogError(userId, $"EnablePlatformEraseSettings failed on Endpoint {endpointId}.");
                    return RemoteEraseStatus.FwNotReady;
                }
            }

            return RemoteEraseStatus.Success;
        }
    }
}
