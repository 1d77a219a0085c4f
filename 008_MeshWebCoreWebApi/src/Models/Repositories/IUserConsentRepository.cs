/*
 * Declares the asynchronous user-consent flow on an endpoint for a caller: start, send a uint
 * consent code, choose the sprite display, cancel, and query state. Each call returns the
 * resulting AmtOptInState.
 */
using System;
using System.Security;
using MeshServersCommon.code.TcpStack;
using System.Threading.Tasks;
using MeshServersCommon.UserRoleSystem.Models;
using MeshWebCore.WebApi.Frameworks.AmtApiStack.DataModels;
using MeshWebCore.WebApi.Helpers;
using static ManageabilityStack.AmtUserConsent;

namespace MeshWebCore.WebApi.Models.Repositories
{
    public interface IUserConsentRepository
    {
        Task<AmtOptInState> CancelOptInAsync(CallerUserInfo callerInfo, string endpointId);

        Task<AmtOptInState> SetOptInSpriteDisplayAsync(CallerUserInfo callerInfo,
            string endpointId,
            OptInAvailableDisplays display);

        Task<AmtOptInState> StartOptInAsync(CallerUserInfo callerInfo, string endpointId);

        Task<AmtOptInState> SendCodeOptInAsync(CallerUserInfo callerInfo, string endpointId, uint consentCode);

        /// <summary>
        /// Also returns a UserConsentState, and takes endpointId before the caller, the reverse of
        /// the other methods.
        /// </summary>
        Task<Tuple<AmtOptInState, UserConsentState>> ProcessAmtUserConsentStateRequestAsync(string endpointId, CallerUserInfo callerUserInfo);

    }
}
