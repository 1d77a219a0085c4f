/*
 * Drives the AMT user consent (opt-in) flow for an endpoint: starting a consent session, sending
 * the code the user reads off the screen, cancelling, reading the consent state and default
 * screen, and choosing the display for the consent sprite. Each public operation repeats an Ex
 * method up to three times while it returns its failure marker: FwNotReady, false, null or 0xFF.
 * The opt-in Ex methods first read the OptIn service and check whether consent is required and
 * what state it is in. Only then do they issue the command and map the OptInStatus result to an
 * AmtOptInState. A code is accepted only in the Requested or Displayed state, so StartOptIn has to
 * succeed before SendCodeOptIn can. Device errors are traced and turned into those markers instead
 * of being thrown.
 */
using static ManageabilityStack.AmtUserConsent;
using Intel.Manageability.WSManagement;
using MeshWebCore.WebApi.Frameworks.AmtApiStack.DataModels;
using MeshWebCore.WebApi.Frameworks.AmtApiStack.Wrappers;
using MeshWebCore.WebApi.Helpers;
using System;
using System.Globalization;
using MeshServersCommon;
using static MeshServersCommon.SoftwareManager;

namespace MeshWebCore.WebApi.Frameworks.AmtApiStack
{
    public class AmtUserConsent : IAmtUserConsent
    {
        /// <summary>
        /// Every retry loop here runs its body at most three times.
        /// </summary>
        private const int NumOfRetries = 3;
        /// <summary>
        /// These are the OptInRequired values for which the consent flow goes ahead. The three
        /// opt-in Ex methods report any other value as UserConsentNotRequired.
        /// </summary>
        private const uint OptInRequiredKvm = 1u;
        private const uint OptInRequiredAll = uint.MaxValue;
        /// <summary>
        /// These are the two OptInState values in which SendCodeOptInEx will send a consent code.
        /// </summary>
        private const uint OptInStateRequested = 1u;
        private const uint OptInStateDisplayed = 2u;
        private readonly IAmtUserConsentWsManWrapper _amtUserConsentWsManWrapper;

        public AmtUserConsent(IAmtUserConsentWsManWrapper amtUserConsentWsManWrapper)
        {
            _amtUserConsentWsManWrapper = amtUserConsentWsManWrapper;
        }

        /// <summary>
        /// Retries only while CancelOptInEx returns FwNotReady, which covers exceptions and any
        /// cancel status other than Success or AlreadyNotInProgess. Success and
        /// UserConsentNotRequired end the loop at once.
        /// </summary>
        public AmtOptInState CancelOptIn(string userName, Guid userId, string endpointId, IWSManClient wsManClient)
        {
            int retryNum = 0;
            AmtOptInState res;
            // We will retry for several attempts in case of error
            do
            {
                res = CancelOptInEx(endpointId, wsManClient);

                // If the read was success or not relevant, break in order to return from function
                if (res != AmtOptInState.FwNotReady)
                {
                    break;
                }
                // Otherwise, retry
            } while (++retryNum < NumOfRetries);

            return res;
        }

        /// <summary>
        /// Returns true at the first attempt that reads the SecIO service and sets the display
        /// without throwing, and false after three failures.
        /// </summary>
        public bool SetOptInSpriteDisplay(string userName, Guid userId, string endpointId,
            OptInAvailableDisplays display, IWSManClient wsManClient)
        {
            int retryNum = 0;
            bool res;
            // We will retry for several attempts in case of error
            do
            {
                res = SetOptInSpriteDisplayEx(endpointId, display, wsManClient);

                // If the read was success or not relevant, break in order to return from function
                if (res)
                {
                    break;
                }
                // Otherwise, retry
            } while (++retryNum < NumOfRetries);

            return res;
        }

        public AmtOptInState StartOptIn(string userName, Guid userId, string endpointId, IWSManClient wsManClient)
        {
            int retryNum = 0;
            AmtOptInState res;
            // We will retry for several attempts until got results for start optIn request
            do
            {
                res = StartOptInEx(endpointId, wsManClient);

                // If the start was success or failed for any reason other than FwNotReady (due to CSME network failure)
                if (res != AmtOptInState.FwNotReady)
                {
                    break;
                }
            } while (++retryNum < NumOfRetries);

            // StartOptInEx returns Blocked for NotInitiatedRequestedByBiosSecSetting. Blocked is
            // not retried because it is not FwNotReady, but it leaves this method as FwNotReady,
            // so callers never receive Blocked.
            return res != AmtOptInState.Blocked ? res : AmtOptInState.FwNotReady;
        }

        /// <summary>
        /// SendCodeOptInEx produces FwNotReady only from an exception, so only those cases are
        /// retried. A wrong code, a conflicting state, a cancellation or success returns
        /// immediately, and a rejected code is never sent twice.
        /// </summary>
        public AmtOptInState SendCodeOptIn(string userName, Guid userId, string endpoint,
            uint consentCode, IWSManClient wsManClient)
        {
            int retryNum = 0;
            AmtOptInState res;
            // We will retry for several attempts until we got AmtOptInState or got error
            do
            {
                res = SendCodeOptInEx(endpoint, consentCode, wsManClient);

                // If got result, break from loop
                if (res != AmtOptInState.FwNotReady)
                {
                    break;
                }
            } while (++retryNum < NumOfRetries);

            return res != AmtOptInState.InvalidUserConsentCode ? res : AmtOptInState.InvalidUserConsentCode;
        }

        public AmtOptInState CancelOptInEx(string endpointId, IWSManClient wsManClient)
        {
            try
            {
                var optInService = _amtUserConsentWsManWrapper.GetOptInService(wsManClient);

                if (optInService.OptInRequired != OptInRequiredKvm
                    && optInService.OptInRequired != OptInRequiredAll)
                {
                    return AmtOptInState.UserConsentNotRequired;
                }

                // The wrapper's raw return value is cast to OptInStatus. AlreadyNotInProgess
                // counts as success, so cancelling when no session is running does not trigger
                // retries.
                OptInStatus hr = (OptInStatus)_amtUserConsentWsManWrapper.CancelOptIn(optInService);

                if (hr == OptInStatus.Success || hr == OptInStatus.AlreadyNotInProgess)
                {
                    return AmtOptInState.Success;
                }

                // Any other status becomes FwNotReady, which makes CancelOptIn try again.
                return AmtOptInState.FwNotReady;
            }
            catch (Exception e)
            {
                MeshLogger.Trace($"CancelOptInEx failed for endpoint {endpointId} with exception {e}.");
                return AmtOptInState.FwNotReady;
            }
        }

        private bool SetOptInSpriteDisplayEx(string endpointId, OptInAvailableDisplays display, IWSManClient wsManClient)
        {
            try
            {
                Intel.Manageability.Cim.Typed.IPS_SecIOService secIoService = _amtUserConsentWsManWrapper.GetSecIoService(wsManClient);
                _amtUserConsentWsManWrapper.SetOptInSpriteDisplay(secIoService, display);
                return true;
            }
            catch (Exception e)
            {
                MeshLogger.Trace($"SetOptInSpriteDisplayEx failed for endpoint {endpointId} with exception {e}.");
                // False is the only signal that makes SetOptInSpriteDisplay try again.
                return false;
            }
        }

        /// <summary>
        /// Rejects a null callerUserInfo before any device call, then retries GetUserConsentStateEx
        /// up to three times while it returns null.
        /// </summary>
        public UserConsentOnlyState GetUserConsentState(string endpointId,
            CallerUserInfo callerUserInfo, IWSManClient wsManClient)
        {
            if (callerUserInfo == null)
            {
                throw new ArgumentNullException(nameof(callerUserInfo));
            }

            int retryNum = 0;
            UserConsentOnlyState userConsentState;

            // Loop here - if was not successfull, retry several attempts.
            do
            {
                userConsentState = GetUserConsentStateEx(endpointId, wsManClient);

                // Break if userConsentState is not null - otherwise, retry
                if (userConsentState != null)
                {
                    break;
                }
            } while (++retryNum < NumOfRetries);

            return userConsentState != null ? userConsentState : null;
        }

        /// <summary>
        /// Returns null when the OptIn service is null or when any read or parse throws. The code
        /// timeout is taken from the first value of the raw OptInCodeTimeout property and parsed
        /// with the invariant culture, so a non-numeric value makes the attempt fail. The other
        /// fields are typed properties cast to the data model enums.
        /// </summary>
        private UserConsentOnlyState GetUserConsentStateEx(string endpointId, IWSManClient wsManClient)
        {
            UserConsentOnlyState retVal = null;
            try
            {
                var optInService = _amtUserConsentWsManWrapper.GetOptInService(wsManClient);

                if (optInService != null)
                {
                    retVal = new UserConsentOnlyState()
                    {
                        UserConsentDisplayTimeout = optInService.OptInDisplayTimeout,
                        UserConsentCodeTimeout = uint.Parse(optInService["OptInCodeTimeout"][0], CultureInfo.InvariantCulture),
                        UserConsentRequired = (OptInRequiredValues)optInService.OptInRequired,
                        State = (OptInStates)optInService.OptInState
                    };
                }
            }
            catch (Exception e)
            {
                MeshLogger.Trace($"GetUserConsentStateEx failed for endpoint {endpointId} with exception {e}.");
            }

            return retVal;
        }

        /// <summary>
        /// 0xFF marks a failed read. The loop stops at the first other value and, if all three
        /// attempts fail, returns 0xFF itself.
        /// </summary>
        public byte GetDefaultScreenForUserConsent(string endpointId, CallerUserInfo callerUserInfo, IWSManClient wsManClient)
        {
            int retryNum = 0;
            byte defaultScreenStaus;

            // Loop here - if were not successful, retry several attempts.
            do
            {
                defaultScreenStaus = GetDefaultScreenForUserConsentEx(endpointId, wsManClient);

                // Break if defaultScreenStaus is not 0xFF - otherwise, retry
                if (defaultScreenStaus != 0xFF)
                {
                    break;
                }
            } while (++retryNum < NumOfRetries);

            return defaultScreenStaus;
        }

        private byte GetDefaultScreenForUserConsentEx(string endpointId, IWSManClient wsManClient)
        {
            try
            {
                var secIoService = _amtUserConsentWsManWrapper.GetSecIoService(wsManClient);

                if (secIoService != null)
                {
                    return secIoService.DefaultScreen;
                }
            }
            catch (Exception e)
            {
                MeshLogger.Trace($"GetDefaultScreenForUserConsentEx failed for endpoint {endpointId} with exception {e}.");
            }

            // Both a null SecIO service and an exception end here, giving the 0xFF value the
            // caller's loop treats as failure.
            return 0xFF;
        }

        /// <summary>
        /// Returns true only when consent is Required and the state is neither Started nor Allowed.
        /// For example, Required with NotStarted gives true, Required with Allowed gives false, and
        /// any other UserConsentRequired value gives false.
        /// </summary>
        public bool IsUserConsentAllRequired(UserConsentOnlyState userConsentState)
        {
            if (userConsentState == null)
            {
                throw new ArgumentNullException(nameof(userConsentState));
            }

            // Consent code is required for each session and the user consent is always required
            bool isOptInServiceRequired = (userConsentState.UserConsentRequired == OptInRequiredValues.Required)
                                          && (userConsentState.State != OptInStates.Started && userConsentState.State != OptInStates.Allowed);
            return isOptInServiceRequired;
        }

        public AmtOptInState StartOptInEx(string endpointId, IWSManClient wsManClient)
        {
            try
            {
                var optInService = _amtUserConsentWsManWrapper.GetOptInService(wsManClient);
                if (optInService.OptInRequired != OptInRequiredKvm &&
                    optInService.OptInRequired != OptInRequiredAll)
                {
                    return AmtOptInState.UserConsentNotRequired;
                }

                // A session in any state other than NotStarted is not restarted; the caller gets
                // UserConsentAlreadyStarted and no start request is sent.
                if (optInService.OptInState != (uint)OptInStates.NotStarted)
                {
                    return AmtOptInState.UserConsentAlreadyStarted;
                }

                OptInStatus hr = (OptInStatus)_amtUserConsentWsManWrapper.StartOptIn(optInService);
                if (hr == OptInStatus.Success)
                {
                    return AmtOptInState.Success;
                }

                // This status maps to Blocked. Every other non-success status and any exception
                // map to FwNotReady, the value StartOptIn retries.
                if (hr == OptInStatus.NotInitiatedRequestedByBiosSecSetting)
                {
                    return AmtOptInState.Blocked;
                }

                return AmtOptInState.FwNotReady;
            }
            catch (Exception e)
            {
                MeshLogger.Trace($"StartOptInEx failed for endpoint {endpointId} with exception {e}.");
                return AmtOptInState.FwNotReady;
            }
        }

        public AmtOptInState SendCodeOptInEx(string endpointId, uint consentCode, IWSManClient wsManClient)
        {
            try
            {
                var optInService = _amtUserConsentWsManWrapper.GetOptInService(wsManClient);

                // Check if consent required
                if (optInService.OptInRequired != OptInRequiredKvm &&
                    optInService.OptInRequired != OptInRequiredAll)
                {
                    return AmtOptInState.UserConsentNotRequired;
                }

                // A consent code is expected only while the opt-in is requested or displayed
                if (optInService.OptInState != OptInStateDisplayed &&
                    optInService.OptInState != OptInStateRequested)
                {
                    // Outside the Requested or Displayed states no code is sent, so the device is
                    // never asked to check a code it cannot accept.
                    return AmtOptInState.UserConsentConflict;
                }

                OptInStatus hr = (OptInStatus)_amtUserConsentWsManWrapper.SendCodeOptIn(optInService, consentCode);

                if (hr == OptInStatus.Success)
                {
                    return AmtOptInState.Success;
                }

                // Every non-success status other than InvalidOptInCode is reported as
                // CancelledByUser.
                return (hr == OptInStatus.InvalidOptInCode) ? AmtOptInState.InvalidUserConsentCode : AmtOptInState.CancelledByUser;
            }
            catch (Exception e)
            {
                MeshLogger.Trace($"SendOptInEx failed for endpoint {endpointId} with exception {e}.");
                // Only an exception produces FwNotReady here, and that is the one result
                // SendCodeOptIn retries.
                return AmtOptInState.FwNotReady;
            }
        }
    }
}
