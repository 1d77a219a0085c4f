/*
 * Puts AMT user-consent (opt-in) operations on an endpoint behind a permission check for each
 * caller. Every public method first asks _amtHelper.CheckUserAndEndpointAsync whether the caller
 * may use the endpoint with a given access mask. Only on EndpointOpStatus.Success does it hand the
 * call to _userConsentManager; any other status is turned into an AmtOptInState by
 * MapEndpointOpStatusToAmtOptInState, so callers always get a state value instead of an exception
 * for a refused endpoint. The four actions that change consent state send the wider target-access
 * mask, while the state query sends only the basic one.
 */
using MeshInterface;
using MeshWebCore.WebApi.Frameworks.AmtApiStack;
using MeshWebCore.WebApi.Frameworks.AmtApiStack.DataModels;
using static MeshWebCore.WebApi.Frameworks.AmtApiStack.DataModels.Endpoint;
using MeshWebCore.WebApi.Frameworks.AmtApiStack.Manager;
using MeshWebCore.WebApi.Helpers;
using System;
using System.Threading.Tasks;

namespace MeshWebCore.WebApi.V13.Models.Repositories
{
    public class UserConsentRepository : IUserConsentRepository
    {
        /// <summary>
        /// _amtHelper is stored exactly as passed, with no fallback. _userConsentManager is never
        /// null after construction.
        /// </summary>
        private readonly IAmtHelper _amtHelper;
        private readonly IUserConsentManager _userConsentManager;

        /// <summary>
        /// Both masks start from AccessRights(false) and reach the helper through ToInt(). This one
        /// sets no further flag, which is why only the read-only state query uses it.
        /// </summary>
        private readonly AccessRights _accessRightsBasic = new AccessRights(false); // Permissions for any web-service related to AMT user consent
        /// <summary>
        /// Adding or dropping a flag here changes the mask sent by all four state-changing methods
        /// at once.
        /// </summary>
        private readonly AccessRights _accessRightsWithTargetAccesses = new AccessRights(false)
        { 
            HasTerminalAccess = true, HasHwManageabilityAccess = true, HasUsbrAccess = true, HasBootRecoveryAccess = true, HasSecureEraseAccess = true 
        }; // Permissions for setting the AMT user consent state (Start OptIn, Send OptIn code and Cancel OptIn)

        /// <summary>
        /// A null or omitted userConsentManager falls back to a new UserConsentManager for each
        /// repository instance.
        /// </summary>
        public UserConsentRepository(IAmtHelper amtHelper, IUserConsentManager userConsentManager = null)
        {
            _amtHelper = amtHelper;
            _userConsentManager = userConsentManager ?? new UserConsentManager();
        }

        /// <summary>
        /// A null caller throws ArgumentNullException before any endpoint check. The endpointId
        /// itself is not checked here; any problem with it comes back as the helper's status and is
        /// mapped.
        /// </summary>
        public async Task<AmtOptInState> CancelOptInAsync(CallerUserInfo callerInfo, string endpointId)
        {
            if (callerInfo == null)
            {
                throw new ArgumentNullException("callerInfo");
            }
            EndpointOpStatus endpointStatus = await _amtHelper.CheckUserAndEndpointAsync(
                                                callerInfo.userId,
                                                endpointId,
                                                _accessRightsWithTargetAccesses.ToInt())
                                                .ConfigureAwait(false);
            // Example: if the helper returns UserWithoutAccess, the result is
            // AmtOptInState.UserWithoutAccess and the manager is never called.
            return (endpointStatus == EndpointOpStatus.Success) 
               ? _userConsentManager.CancelOptIn(callerInfo.userId, callerInfo.userName, endpointId)
               : MapEndpointOpStatusToAmtOptInState(endpointStatus);
        }

        /// <summary>
        /// The endpoint gate is the same as for the other changing actions. display is passed to
        /// the manager unchecked.
        /// </summary>
        public async Task<AmtOptInState> SetOptInSpriteDisplayAsync(CallerUserInfo callerInfo, string endpointId, ManageabilityStack.AmtUserConsent.OptInAvailableDisplays display)
        {
            if (callerInfo == null)
            {
                throw new ArgumentNullException("callerInfo");
            }
            var endpointStatus = await _amtHelper.CheckUserAndEndpointAsync(
                                                callerInfo.userId,
                                                endpointId,
                                                _accessRightsWithTargetAccesses.ToInt())
                                                .ConfigureAwait(false);
            return (endpointStatus == EndpointOpStatus.Success)
               ? _userConsentManager.SetOptInSpriteDisplay(callerInfo.userId, callerInfo.userName, endpointId, display)
               : MapEndpointOpStatusToAmtOptInState(endpointStatus);
        }

        public async Task<AmtOptInState> StartOptInAsync(CallerUserInfo callerInfo, string endpointId)
        {
            if (callerInfo == null)
            {
                throw new ArgumentNullException("callerInfo");
            }
            EndpointOpStatus endpointStatus = await _amtHelper.CheckUserAndEndpointAsync(
                                                callerInfo.userId,
                                                endpointId,
                                                _accessRightsWithTargetAccesses.ToInt())
                                                .ConfigureAwait(false);
            return (endpointStatus == EndpointOpStatus.Success)
               ? _userConsentManager.StartOptIn(callerInfo.userId, callerInfo.userName, endpointId)
               : MapEndpointOpStatusToAmtOptInState(endpointStatus);
        }

        /// <summary>
        /// consentCode is forwarded as given; this layer does not check its range or number of
        /// digits.
        /// </summary>
        public async Task<AmtOptInState> SendCodeOptInAsync(CallerUserInfo callerInfo, string endpointId, uint consentCode)
        {
            if (callerInfo == null)
            {
                throw new ArgumentNullException("callerInfo");
            }
            EndpointOpStatus endpointStatus = await _amtHelper.CheckUserAndEndpointAsync(
                                                callerInfo.userId,
                                                endpointId,
                                                _accessRightsWithTargetAccesses.ToInt())
                                                .ConfigureAwait(false);
            return (endpointStatus == EndpointOpStatus.Success)
               ? _userConsentManager.SendCodeOptIn(callerInfo.userId, callerInfo.userName, endpointId, consentCode)
               : MapEndpointOpStatusToAmtOptInState(endpointStatus);
        }

        /// <summary>
        /// Most statuses keep their name, but some change on the way: AmtNotPresent becomes
        /// AmtNotSupported, InvalidEndpointId becomes EndpointIdParameterInvalid, and NotRoutable
        /// becomes EndpointNotRoutable. Any status not listed, including enum members added later,
        /// yields InternalServerError.
        /// </summary>
        private AmtOptInState MapEndpointOpStatusToAmtOptInState(EndpointOpStatus endpointOpStatus)
        {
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
                case EndpointOpStatus.Success:
                    return AmtOptInState.Success;
                case EndpointOpStatus.NotRoutable:
                    return AmtOptInState.EndpointNotRoutable;
                default:
                    return AmtOptInState.InternalServerError;
            }
        }

        /// <summary>
        /// The parameters come in the order (endpointId, caller), the reverse of the other methods.
        /// When the check fails, Item2 of the tuple is null, so callers must read Item1 before
        /// using the consent state.
        /// </summary>
        public async Task<Tuple<AmtOptInState, UserConsentState>> ProcessAmtUserConsentStateRequestAsync(string endpointId, CallerUserInfo callerUserInfo)
        {
            EndpointOpStatus endpointStatus = await _amtHelper.CheckUserAndEndpointAsync(
                                                callerUserInfo.userId,
                                                endpointId,
                                                _accessRightsBasic.ToInt())
                                                .ConfigureAwait(false);
            return endpointStatus != EndpointOpStatus.Success
                ? new Tuple<AmtOptInState, UserConsentState>(MapEndpointOpStatusToAmtOptInState(endpointStatus), null)
                : _userConsentManager.ProcessAmtUserConsentStateRequest(callerUserInfo, endpointId);
        }
    }
}
