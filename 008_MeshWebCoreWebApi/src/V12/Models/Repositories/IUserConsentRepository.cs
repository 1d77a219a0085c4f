/*
 * Declares the Amt user-consent operations on an endpoint addressed by a string id. Every
 * operation takes the caller's CallerUserInfo and reports the resulting AmtOptInState, covering
 * start, cancel, display selection and code submission.
 */
using static ManageabilityStack.AmtUserConsent;
using MeshWebCore.WebApi.Frameworks.AmtApiStack.DataModels;
using MeshWebCore.WebApi.Helpers;
using System;
using System.Threading.Tasks;

namespace MeshWebCore.WebApi.V12.Models.Repositories
{
    public interface IUserConsentRepository
    {
        Task<AmtOptInState> CancelOptInAsync(CallerUserInfo callerInfo, string endpointId);

        Task<AmtOptInState> SetOptInSpriteDisplayAsync(CallerUserInfo callerInfo, string endpointId, OptInAvailableDisplays display);

        Task<AmtOptInState> StartOptInAsync(CallerUserInfo callerInfo, string endpointId);

        /// <summary>
        /// The consent code is an unsigned integer, so negative values cannot be passed.
        /// </summary>
        Task<AmtOptInState> SendCodeOptInAsync(CallerUserInfo callerInfo, string endpointId, uint consentCode);

        /// <summary>
        /// Takes endpointId before the caller info, the reverse of the other members. Returns the
        /// opt-in state paired with a UserConsentState.
        /// </summary>
        Task<Tuple<AmtOptInState, UserConsentState>> ProcessAmtUserConsentStateRequestAsync(string endpointId, CallerUserInfo callerUserInfo);
    }
}
