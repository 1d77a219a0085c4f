using System;
using MeshServersCommon.code;
using Intel.Manageability.WSManagement;

using MeshWebCore.WebApi.UserRoleWrappers;
using MeshWebCore.WebApi.Frameworks.AmtApiStack;
using MeshWebCore.WebApi.Frameworks.AmtApiStack.Wrappers;
using MeshWebCore.WebApi.Frameworks.AmtApiStack.DataModels;

namespace MeshWebCore.WebApi.Frameworks.AmtApiStack.Manager
{
    /// <summary>
    ///This is a manager class to process CRUD of user consent of AMT clients.
    /// </summary>
    public class UserConsentManager : IUserConsentManager
    {
        private readonly IAmtRouterAndClientWrapper _amtRouterAndClientWrapper;
        private readonly IAmtUserConsent _amtUserConsent;
        private readonly IEmaUtils _emaUtils;

        /// <summary>
        /// Every dependency is optional; a null argument is replaced by the default concrete
        /// implementation, so callers can supply only the parts they want to swap.
        /// </summary>
        public UserConsentManager(
            IAmtUserConsent amtUserConsent = null,
            IAmtRouterAndClientWrapper amtRouterAndClientWrapper = null,
            IEmaUtils emaUtils = null)
        {
            _amtRouterAndClientWrapper = amtRouterAndClientWrapper ?? new AmtRouterAndClientWrapper(new AmtHelper(new UserManagerWrapper(), new MeshServersCommon.code.DB.Repositories.EndpointRepository()));
            _amtUserConsent = amtUserConsent ?? new AmtUserConsent(new AmtUserConsentWsManWrapper());
            _emaUtils = emaUtils ?? new EmaUtils();
        }

        /// <summary>
        /// Start to opt-in the target AMT client with the specified endpoint.
        /// </summary>
        /// <param name="userId">The user ID.</param>
        /// <param name="userName">The user name.</param>
        /// <param name="endpointId">The endpoint ID.</param>
        /// <returns>The result of start opt-in.</returns>
        public AmtOptInState StartOptIn(Guid userId, string userName, string endpointId)
        {
            // Every method below follows these steps. It converts the hex endpoint ID, initialises
            // the router wrapper and, only if that succeeds, starts a mini router. When Init fails
            // no router is started and the caller gets InternalServerError.
            var endpointIdBytes = _emaUtils.HexToByteArray(endpointId);
            bool isInited = _amtRouterAndClientWrapper.Init(userId, endpointIdBytes);
            if (!isInited)
            {
                return AmtOptInState.InternalServerError;
            }

            // The WS-Man client connects through the mini router's local port, so it works only
            // inside this using block. The consent call returns before the router is disposed.
            using (var miniRouter = _amtRouterAndClientWrapper.StartMiniRouter(userName, userId, endpointIdBytes))
            {
                var wsManClient = _amtRouterAndClientWrapper.GetDotNetWsManClient(endpointIdBytes, miniRouter.LocalPort);

                return _amtUserConsent.StartOptIn(userName, userId, endpointId, wsManClient);
            }
        }

        /// <summary>
        /// Cancel to opt-in the target AMT client with the specified endpoint.
        /// </summary>
        /// <param name="userId">The user ID.</param>
        /// <param name="userName">The user name.</param>
        /// <param name="endpointId">The endpoint ID.</param>
        /// <returns>The result of cancel opt-in.</returns>
        public AmtOptInState CancelOptIn(Guid userId, string userName, string endpointId)
        {
            // Same steps as StartOptIn; only the final consent call differs.
            var endpointIdBytes = _emaUtils.HexToByteArray(endpointId);
            bool isInited = _amtRouterAndClientWrapper.Init(userId, endpointIdBytes);
            if (!isInited)
            {
                return AmtOptInState.InternalServerError;
            }

            using (var miniRouter = _amtRouterAndClientWrapper.StartMiniRouter(userName, userId, endpointIdBytes))
            {
                var wsManClient = _amtRouterAndClientWrapper.GetDotNetWsManClient(endpointIdBytes, miniRouter.LocalPort);

                return _amtUserConsent.CancelOptIn(userName, userId, endpointId, wsManClient);
            }
        }

        /// <summary>
        /// Send the code to the target AMT client with the specified endpoint to opt-in.
        /// </summary>
        /// <param name="userId">The user ID.</param>
        /// <param name="userName">The user name.</param>
        /// <param name="endpointId">The endpoint ID.</param>
        /// <param name="consentCode">The user consent code.</param>
        /// <returns>The result of sending the code.</returns>
        public AmtOptInState SendCodeOptIn(Guid userId, string userName, string endpointId, uint consentCode)
        {
            var endpointIdBytes = _emaUtils.HexToByteArray(endpointId);
            bool isInited = _amtRouterAndClientWrapper.Init(userId, endpointIdBytes);
            if (!isInited)
            {
                return AmtOptInState.InternalServerError;
            }

            using (var miniRouter = _amtRouterAndClientWrapper.StartMiniRouter(userName, userId, endpointIdBytes))
            {
                var wsManClient = _amtRouterAndClientWrapper.GetDotNetWsManClient(endpointIdBytes, miniRouter.LocalPort);

                return _amtUserConsent.SendCodeOptIn(userName, userId, endpointId, consentCode, wsManClient);
            }
        }

        /// <summary>
        /// Set the sprite display of the target AMT client.
        /// </summary>
        /// <param name="userId">The user ID.</param>
        /// <param name="userName">The user name.</param>
        /// <param name="endpointId">The endpoint ID.</param>
        /// <param name="display">Optin display type, default is Alert (see table below)
        /// 1- Consent Code Display
        /// 2- Notice of KVM Availability Display
        /// 3- KVM Active
        /// 4- User Display Timeout</param>
        /// <returns>The result of processing this request.</returns>
        public AmtOptInState SetOptInSpriteDisplay(Guid userId, string userName, string endpointId, ManageabilityStack.AmtUserConsent.OptInAvailableDisplays display)
        {
            var endpointIdBytes = _emaUtils.HexToByteArray(endpointId);
            bool isInited = _amtRouterAndClientWrapper.Init(userId, endpointIdBytes);
            if (!isInited)
            {
                return AmtOptInState.InternalServerError;
            }

            using (var miniRouter = _amtRouterAndClientWrapper.StartMiniRouter(userName, userId, endpointIdBytes))
            {
                var wsManClient = _amtRouterAndClientWrapper.GetDotNetWsManClient(endpointIdBytes, miniRouter.LocalPort);

                // The boolean result maps to Success or SetDisplayFail. Once Init has succeeded,
                // this method returns no other state.
                return _amtUserConsent.SetOptInSpriteDisplay(userName, userId, endpointId, display, wsManClient) ?
                    AmtOptInState.Success :
                    AmtOptInState.SetDisplayFail;
            }
        }

        /// <summary>
        /// Get the state of the current user consent.
        /// </summary>
        /// <param name="callerUserInfo"></param>
        /// <param name="endpointId"></param>
        /// <returns>Tuple of (AmtOptInState result, UserConsentState result). If initialization fails, the AmtOptInState result is "AmtOptInState.InternalServerError". Otherwise it's "AmtOptInState.Success", and the UserConsentState result is null if GetUserConsentState returned null. </returns>
        public Tuple<AmtOptInState, UserConsentState> ProcessAmtUserConsentStateRequest(MeshWebCore.WebApi.Helpers.CallerUserInfo callerUserInfo, string endpointId)
        {
            // Checked before any remote work, so a null caller never starts a router.
            if (null == callerUserInfo)
            {
                throw new ArgumentNullException(nameof(callerUserInfo));
            }

            var endpointIdBytes = _emaUtils.HexToByteArray(endpointId);
            bool isInited = _amtRouterAndClientWrapper.Init(callerUserInfo.userId, endpointIdBytes);
            if (!isInited)
            {
                return new Tuple<AmtOptInState, UserConsentState>(AmtOptInState.InternalServerError, null);
            }

            using (var miniRouter = _amtRouterAndClientWrapper.StartMiniRouter(callerUserInfo.userName, callerUserInfo.userId, endpointIdBytes))
            {
                var wsManClient = _amtRouterAndClientWrapper.GetDotNetWsManClient(endpointIdBytes, miniRouter.LocalPort);

                UserConsentState userConsentResult = null;

                // The default screen is fetched only when a state came back. A null state still
                // yields Success, paired with a null UserConsentState.
                var getUserConsentStateResult = _amtUserConsent.GetUserConsentState(endpointId, callerUserInfo, wsManClient);
                if (getUserConsentStateResult != null)
                {
                    var getDefaultScreenResult = _amtUserConsent.GetDefaultScreenForUserConsent(endpointId, callerUserInfo, wsManClient);
                    // Copies the four state fields and adds DefaultScreen from a separate call to
                    // the client.
                    userConsentResult = new UserConsentState() { UserConsentRequired = getUserConsentStateResult.UserConsentRequired, State = getUserConsentStateResult.State, UserConsentCodeTimeout = getUserConsentStateResult.UserConsentCodeTimeout, UserConsentDisplayTimeout = getUserConsentStateResult.UserConsentDisplayTimeout, DefaultScreen = getDefaultScreenResult };
                }

                return new Tuple<AmtOptInState, UserConsentState>(AmtOptInState.Success, userConsentResult);
            }
        }
    }
}
