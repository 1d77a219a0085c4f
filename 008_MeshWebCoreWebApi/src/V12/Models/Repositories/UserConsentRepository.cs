using System;
using System.Threading.Tasks;
using static ManageabilityStack.AmtUserConsent;
using MeshWebCore.WebApi.Frameworks.AmtApiStack;
using MeshWebCore.WebApi.Frameworks.AmtApiStack.DataModels;
using static MeshWebCore.WebApi.Frameworks.AmtApiStack.DataModels.Endpoint;
using MeshWebCore.WebApi.Frameworks.AmtApiStack.Manager;
using MeshWebCore.WebApi.Helpers;

namespace MeshWebCore.WebApi.V12.Models.Repositories
{
    /// <summary>
    /// Each operation first checks the user and the endpoint. The consent manager is called only
    /// when that check returns Success; any other status is mapped to an AmtOptInState and returned
    /// without contacting the device.
    /// </summary>
    public class UserConsentRepository : IUserConsentRepository
    {
        private readonly IAmtHelper _amtHelper;
        private readonly IUserConsentManager _userConsentManager;

        /// <summary>
        /// Basic rights are used only for the status query. Start, send code, cancel and display
        /// also require terminal, hardware manageability, USBR, boot recovery and secure erase
        /// access.
        /// </summary>
        private readonly AccessRights _accessRightsBasic = new AccessRights(false);

        private readonly AccessRights _accessRightsWithTargetAccesses = new AccessRights(false)
        {
            HasTerminalAccess = true,
            HasHwManageabilityAccess = true,
            HasUsbrAccess = true,
            HasBootRecoveryAccess = true,
            HasSecureEraseAccess = true
        };

        public UserConsentRepository(IAmtHelper amtHelper, IUserConsentManager userConsentManager = null)
        {
            _amtHelper = amtHelper;
            // When no manager is injected, a default one is built with all three constructor
            // arguments null.
            _userConsentManager = userConsentManager ?? new UserConsentManager(null, null, null);
        }

        /// <summary>
        ///     Sends to AMT EndpointId the request to cancel the OptIn process.
        ///     It does not wait for completion nor validates the termination. The user can call the 'status' API to figure out
        ///     the current status of the process.
        /// </summary>
        /// <param name="callerInfo">Information about the user making this request.</param>
        /// <param name="endpointId">EndpointId of the affected endpoint. Ex:
        ///     0CD32BBC-8791-4e91-B054-7AA6FC2D3414-CIRA-172.16.1.184</param>
        /// <returns>Rigorous information about the User Consent Return Status of this operation.</returns>
        public async Task<AmtOptInState> CancelOptInAsync(CallerUserInfo callerInfo,
            string endpointId)
        {
            // Checked before the await because callerInfo.userId is read in the endpoint check.
            if (callerInfo == null)
            {
                throw new ArgumentNullException(nameof(callerInfo));
            }

            EndpointOpStatus endpointOpStatus = await _amtHelper
                .CheckUserAndEndpointAsync(callerInfo.userId, endpointId, _accessRightsWithTargetAccesses.ToInt())
                .ConfigureAwait(false);

            // The manager call is synchronous and runs only after the endpoint check has completed
            // with Success.
            return endpointOpStatus != EndpointOpStatus.Success
                ? MapEndpointOpStatusToAmtOptInState(endpointOpStatus)
                : _userConsentManager.CancelOptIn(callerInfo.userId, callerInfo.userName, endpointId);
        }

        /// <summary>
        ///     Sends to AMT EndpointId the request to control the display of sprite/tile on the endpoint systems. This value
        ///     controls what the LCD shows at 
        ///     boot time. The display bit into CIM_UserConsentService only allows two values corresponding to the OptIn State
        ///     requiring a user interaction on the endpoint sytem. It doe not wait for completion and the user can call the 'status' API
        ///     to find the
        ///     status of the process.
        /// </summary>
        /// <param name="callerInfo">Information about the user making this request.</param>
        /// <param name="endpointId">EndpointId of the affected endpoint. Ex:
        ///     0CD32BBC-8791-4e91-B054-7AA6FC2D3414-CIRA-172.16.1.184</param>
        /// <param name="display">An enum value to control the LCD display for user consent. See OptInDisplays values.</param>
        /// <returns>Rigorous information about the User Consent Return Status of this operation.</returns>
        public async Task<AmtOptInState> SetOptInSpriteDisplayAsync(CallerUserInfo callerInfo,
            string endpointId,
            OptInAvailableDisplays display)
        {
            if (callerInfo == null)
            {
                throw new ArgumentNullException(nameof(callerInfo));
            }

            EndpointOpStatus endpointOpStatus = await _amtHelper
                .CheckUserAndEndpointAsync(callerInfo.userId, endpointId, _accessRightsWithTargetAccesses.ToInt())
                .ConfigureAwait(false);

            return endpointOpStatus != EndpointOpStatus.Success
                ? MapEndpointOpStatusToAmtOptInState(endpointOpStatus)
                : _userConsentManager.SetOptInSpriteDisplay(callerInfo.userId, callerInfo.userName, endpointId, display);
        }

        /// <summary>
        ///  Sends to AMT EndpointId the request to start the OptIn process on that endpoint system. This process
        ///  requires the endpoint user to perceive a visual sprite (displayed on the endpoint system LCD) and to react
        ///  accordingly. This way, the
        ///  endpoint user can elect to enter a short code and the console user can use MeshWebCore to deliver that code to the
        ///  endpoint system.
        ///  It does not wait for completion and the user can call the 'status' API to find the status of the process.
        ///  Valid codes can be found in EnumeratedUserConsentReturnCodes enum at ManageabilityStack.
        /// </summary>
        /// <param name="callerInfo">Information about the user making this request.</param>
        /// <param name="endpointId">EndpointId of the affected endpoint. Ex:
        ///     0CD32BBC-8791-4e91-B054-7AA6FC2D3414-CIRA-172.16.1.184</param>
        /// <returns>Rigorous information about the User Consent Return Status of this operation.</returns>
        public async Task<AmtOptInState> StartOptInAsync(CallerUserInfo callerInfo, string endpointId)
        {
            if (callerInfo == null)
            {
                throw new ArgumentNullException(nameof(callerInfo));
            }

            EndpointOpStatus endpointOpStatus = await _amtHelper
                .CheckUserAndEndpointAsync(callerInfo.userId, endpointId, _accessRightsWithTargetAccesses.ToInt())
                .ConfigureAwait(false);

            return endpointOpStatus != EndpointOpStatus.Success
                ? MapEndpointOpStatusToAmtOptInState(endpointOpStatus)
                : _userConsentManager.StartOptIn(callerInfo.userId, callerInfo.userName, endpointId);
        }

        /// <summary>
        /// Continuing the OptIn process, this function that inputs a Consent Code (short form version) elicited by
        /// The endpoint user when the endpoint user is shown a sprite/tile by the StartOptIn method.
        /// This process delivers the consent code to AMT EndpointId. It does not wait for completion and the user can call
        /// the 'status' API to find
        /// the status of the process.
        /// Valid codes can be found in EnumeratedUserConsentReturnCodes enum at ManageabilityStack.
        /// </summary>
        /// <param name="callerInfo">Information about the user making this request.</param>
        /// <param name="endpointId">EndpointId of the affected endpoint. Ex:
        ///     0CD32BBC-8791-4e91-B054-7AA6FC2D3414-CIRA-172.16.1.184</param>
        /// <param name="consentCode">The short form code the endpoint user elected to view on the endpoint system LCD.</param>
        /// <returns>Rigorous information about the User Consent Return Status of this operation.</returns>
        public async Task<AmtOptInState> SendCodeOptInAsync(CallerUserInfo callerInfo, string endpointId,
            uint consentCode)
        {
            if (callerInfo == null)
            {
                throw new ArgumentNullException(nameof(callerInfo));
            }

            // The consent code is passed through unchanged; no range check is done here.
            EndpointOpStatus endpointOpStatus = await _amtHelper
                .CheckUserAndEndpointAsync(callerInfo.userId, endpointId, _accessRightsWithTargetAccesses.ToInt())
                .ConfigureAwait(false);

            return endpointOpStatus != EndpointOpStatus.Success
                ? MapEndpointOpStatusToAmtOptInState(endpointOpStatus)
                : _userConsentManager.SendCodeOptIn(callerInfo.userId, callerInfo.userName, endpointId,
                    consentCode);
        }

        /// <summary>
        /// Maps EndpointOpStatus to AmtOptInState
        /// </summary>
        private AmtOptInState MapEndpointOpStatusToAmtOptInState(EndpointOpStatus endpointOpStatus)
        {
            // Any status not listed falls through to InternalServerError. Some names differ
            // between the enums: AmtNotPresent maps to AmtNotSupported, NotRoutable to
            // EndpointNotRoutable, InvalidEndpointId to EndpointIdParameterInvalid.
            switch (endpointOpStatus)
            {
                case EndpointOpStatus.InvalidEndpointId:
                    return AmtOptInState.EndpointIdParameterInvalid;
                case EndpointOpStatus.NotFound:
                    return AmtOptInState.NotFound;
                case EndpointOpStatus.UserWithoutAccess:
                    return AmtOptInState.UserWithoutAccess;
                case EndpointOpStatus.ServiceNotAllowed:
                    return AmtOptInState.ServiceNotAllowed;
                case EndpointOpStatus.AmtNotPresent:
                    return AmtOptInState.AmtNotSupported;
                case EndpointOpStatus.FwNotReady:
                    return AmtOptInState.FwNotReady;
                case EndpointOpStatus.BadProvisioningState:
                    return AmtOptInState.BadProvisioningState;
                // Success is mapped for completeness. The callers in this class call the map only
                // when the status is not Success.
                case EndpointOpStatus.Success:
                    return AmtOptInState.Success;
                case EndpointOpStatus.NotRoutable:
                    return AmtOptInState.EndpointNotRoutable;
                default:
                    return AmtOptInState.InternalServerError;
            }
        }

        /// <summary>
        /// Gets the consent state of the endpoint if not, it returns the endpoint error status.
        /// </summary>
        public async Task<Tuple<AmtOptInState, UserConsentState>> ProcessAmtUserConsentStateRequestAsync(string endpointId,
            CallerUserInfo callerUserInfo)
        {
            EndpointOpStatus endpointOpStatus = await _amtHelper
                .CheckUserAndEndpointAsync(callerUserInfo.userId, endpointId, _accessRightsBasic.ToInt())
                .ConfigureAwait(false);

            // On a failed check, the tuple carries the mapped state with a null UserConsentState,
            // so callers must check Item1 before reading Item2.
            return endpointOpStatus != EndpointOpStatus.Success
                ? new Tuple<AmtOptInState, UserConsentState>(MapEndpointOpStatusToAmtOptInState(endpointOpStatus), null)
                : _userConsentManager.ProcessAmtUserConsentStateRequest(callerUserInfo, endpointId);
        }
    }
}
