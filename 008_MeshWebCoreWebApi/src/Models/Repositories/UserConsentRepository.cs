using MeshWebCore.WebApi.Frameworks.AmtApiStack;
using MeshWebCore.WebApi.Frameworks.AmtApiStack.DataModels;
using static MeshWebCore.WebApi.Frameworks.AmtApiStack.DataModels.Endpoint;
using MeshWebCore.WebApi.Frameworks.AmtApiStack.Manager;
using MeshWebCore.WebApi.Helpers;
using System;
using System.Threading.Tasks;
using MeshServersCommon.code.AccessRight.Model;

namespace MeshWebCore.WebApi.Models.Repositories
{
    /// <summary>
    /// Repository class for managing user consent operations.
    /// Implements the IUserConsentRepository interface and provides methods to handle various consent-related requests.
    /// </summary>
    public class UserConsentRepository : IUserConsentRepository
    {
        private readonly IAmtHelper _amtHelper;
        private readonly IUserConsentManager _userConsentManager;
        /// <summary>
        /// Rights used only for the read-only consent state query, built without any of the target
        /// accesses set on the next field.
        /// </summary>
        private readonly AccessRights _accessRightsBasic = new AccessRights(false);
        /// <summary>
        /// Every call that changes consent state (cancel, sprite display, start, send code) passes
        /// these flags, as an integer, to the endpoint check.
        /// </summary>
        private readonly AccessRights _accessRightsWithTargetAccesses = new AccessRights(false) { HasTerminalAccess = true, HasHwManageabilityAccess = true, HasUsbrAccess = true, HasBootRecoveryAccess = true, HasSecureEraseAccess = true };

        /// <summary>
        /// Passing a manager replaces the default one, which is built with three null arguments.
        /// </summary>
        public UserConsentRepository(IAmtHelper amtHelper, IUserConsentManager userConsentManager = null)
        {
            _amtHelper = amtHelper;
            _userConsentManager = userConsentManager ?? new UserConsentManager(null, null, null);
        }
        /// <summary>
        /// Asynchronously cancels the opt-in request for a specified endpoint.
        /// </summary>
        /// <param name="callerInfo">The information about the caller, including the user ID and user name.</param>
        /// <param name="endpointId">The unique identifier of the endpoint for which the opt-in should be canceled.</param>
        /// <returns>
        /// A task that represents the asynchronous operation. The task result contains an <see cref="AmtOptInState"/> indicating the result of the cancel operation.
        /// If the endpoint or user validation fails, it returns an appropriate error state.
        /// </returns>
        /// <exception cref="ArgumentNullException">Thrown when <paramref name="callerInfo"/> is <c>null</c>.</exception>
        public async Task<AmtOptInState> CancelOptInAsync(CallerUserInfo callerInfo, string endpointId)
        {
            if (callerInfo == null)
            {
                throw new ArgumentNullException(nameof(callerInfo));
            }
            // The rights check runs before the manager is reached. Any status other than Success
            // ends the call here, so the manager is never called for an endpoint that failed the
            // check.
            EndpointOpStatus endpointOpStatus = await _amtHelper.CheckUserAndEndpointAsync(callerInfo.userId, endpointId, _accessRightsWithTargetAccesses.ToInt()).ConfigureAwait(false);
            if (endpointOpStatus != EndpointOpStatus.Success)
            {
                return MapEndpointOpStatusToAmtOptInState(endpointOpStatus);
            }
            return _userConsentManager.CancelOptIn(callerInfo.userId, callerInfo.userName, endpointId);
        }
        /// <summary>
        /// Asynchronously sets the opt-in sprite display for a specified endpoint.
        /// </summary>
        /// <param name="callerInfo">The information about the caller, including the user ID and user name.</param>
        /// <param name="endpointId">The unique identifier of the endpoint for which the opt-in sprite display should be set.</param>
        /// <param name="display">The display options to set for the opt-in sprite.</param>
        /// <returns>
        /// A task that represents the asynchronous operation. The task result contains an <see cref="AmtOptInState"/> indicating the result of the set opt-in sprite display operation.
        /// If the endpoint or user validation fails, it returns an appropriate error state.
        /// </returns>
        /// <exception cref="ArgumentNullException">Thrown when <paramref name="callerInfo"/> is <c>null</c>.</exception>
        public async Task<AmtOptInState> SetOptInSpriteDisplayAsync(CallerUserInfo callerInfo, string endpointId, ManageabilityStack.AmtUserConsent.OptInAvailableDisplays display)
        {
            if (callerInfo == null)
            {
                throw new ArgumentNullException(nameof(callerInfo));
            }
            // Same check as the other consent changes; it must stay ahead of the manager call.
            EndpointOpStatus endpointOpStatus = await _amtHelper.CheckUserAndEndpointAsync(callerInfo.userId, endpointId, _accessRightsWithTargetAccesses.ToInt()).ConfigureAwait(false);
            if (endpointOpStatus != EndpointOpStatus.Success)
            {
                return MapEndpointOpStatusToAmtOptInState(endpointOpStatus);
            }
            return _userConsentManager.SetOptInSpriteDisplay(callerInfo.userId, callerInfo.userName, endpointId, display);
        }
        /// <summary>
        /// Asynchronously starts the opt-in request for a specified endpoint.
        /// </summary>
        /// <param name="callerInfo">The information about the caller, including the user ID and user name.</param>
        /// <param name="endpointId">The unique identifier of the endpoint for which the opt-in should be started.</param>
        /// <returns>
        /// A task that represents the asynchronous operation. The task result contains an <see cref="AmtOptInState"/> indicating the result of the start opt-in operation.
        /// If the endpoint or user validation fails, it returns an appropriate error state.
        /// </returns>
        /// <exception cref="ArgumentNullException">Thrown when <paramref name="callerInfo"/> is <c>null</c>.</exception>
        public async Task<AmtOptInState> StartOptInAsync(CallerUserInfo callerInfo, string endpointId)
        {
            if (callerInfo == null)
            {
                throw new ArgumentNullException(nameof(callerInfo));
            }
            // Same check as the other consent changes; it must stay ahead of the manager call.
            EndpointOpStatus endpointOpStatus = await _amtHelper.CheckUserAndEndpointAsync(callerInfo.userId, endpointId, _accessRightsWithTargetAccesses.ToInt()).ConfigureAwait(false);
            if (endpointOpStatus != EndpointOpStatus.Success)
            {
                return MapEndpointOpStatusToAmtOptInState(endpointOpStatus);
            }
            return _userConsentManager.StartOptIn(callerInfo.userId, callerInfo.userName, endpointId);
        }
        /// <summary>
        /// Asynchronously sends the opt-in code for a specified endpoint.
        /// </summary>
        /// <param name="callerInfo">The information about the caller, including the user ID and user name.</param>
        /// <param name="endpointId">The unique identifier of the endpoint to which the opt-in code should be sent.</param>
        /// <param name="consentCode">The consent code to be sent for the opt-in.</param>
        /// <returns>
        /// A task that represents the asynchronous operation. The task result contains an <see cref="AmtOptInState"/> indicating the result of the send code opt-in operation.
        /// If the endpoint or user validation fails, it returns an appropriate error state.
        /// </returns>
        /// <exception cref="ArgumentNullException">Thrown when <paramref name="callerInfo"/> is <c>null</c>.</exception>
        public async Task<AmtOptInState> SendCodeOptInAsync(CallerUserInfo callerInfo, string endpointId, uint consentCode)
        {
            if (callerInfo == null)
            {
                throw new ArgumentNullException(nameof(callerInfo));
            }
            // Same check as the other consent changes. consentCode is passed on unchanged, with no
            // range check at this level.
            EndpointOpStatus endpointOpStatus = await _amtHelper.CheckUserAndEndpointAsync(callerInfo.userId, endpointId, _accessRightsWithTargetAccesses.ToInt()).ConfigureAwait(false);
            if (endpointOpStatus != EndpointOpStatus.Success)
            {
                return MapEndpointOpStatusToAmtOptInState(endpointOpStatus);
            }
            return _userConsentManager.SendCodeOptIn(callerInfo.userId, callerInfo.userName, endpointId, consentCode);
        }
        /// <summary>
        /// Maps the endpoint operation status to the appropriate AMT opt-in state.
        /// </summary>
        /// <param name="endpointOpStatus">The endpoint operation status to be mapped.</param>
        /// <returns>
        /// An <see cref="AmtOptInState"/> corresponding to the provided endpoint operation status.
        /// If the status does not match any known value, it returns <see cref="AmtOptInState.InternalServerError"/>.
        /// </returns>
        private AmtOptInState MapEndpointOpStatusToAmtOptInState(EndpointOpStatus endpointOpStatus)
        {
            // Statuses without a case here, including any added to the enum later, fall to
            // InternalServerError. AmtNotPresent becomes AmtNotSupported and NotRoutable becomes
            // EndpointNotRoutable; the other names match.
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
                // The callers in this class only map a status after Success has been ruled out, so
                // they never reach this case.
                case EndpointOpStatus.Success:
                    return AmtOptInState.Success;
                case EndpointOpStatus.NotRoutable:
                    return AmtOptInState.EndpointNotRoutable;
                default:
                    return AmtOptInState.InternalServerError;
            }
        }

        /// <summary>
        /// A read-only query, so it checks only the basic rights and not the target accesses the
        /// consent-changing calls require.
        /// </summary>
        public async Task<Tuple<AmtOptInState, UserConsentState>> ProcessAmtUserConsentStateRequestAsync(string endpointId, CallerUserInfo callerUserInfo)
        {
            EndpointOpStatus endpointValidationResult = await _amtHelper.CheckUserAndEndpointAsync(callerUserInfo.userId, endpointId, _accessRightsBasic.ToInt()).ConfigureAwait(false);
            if (endpointValidationResult != EndpointOpStatus.Success)
            {
                // On a failed check the second item is null, so callers must test the first item
                // before reading the state.
                return Tuple.Create<AmtOptInState, UserConsentState>(MapEndpointOpStatusToAmtOptInState(endpointValidationResult), null);
            }
            return _userConsentManager.ProcessAmtUserConsentStateRequest(callerUserInfo, endpointId);
        }
    }
}
