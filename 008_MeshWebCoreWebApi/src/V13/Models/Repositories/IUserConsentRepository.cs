/*
 * Declares the user-consent flow for an endpoint: starting opt-in, choosing the sprite display,
 * sending the consent code, cancelling, and querying state. Every method's result includes an
 * AmtOptInState.
 */
using MeshWebCore.WebApi.Frameworks.AmtApiStack.DataModels;
using MeshWebCore.WebApi.Helpers;
using System;
using System.Threading.Tasks;
using static ManageabilityStack.AmtUserConsent;

namespace MeshWebCore.WebApi.V13.Models.Repositories
{
    public interface IUserConsentRepository
    {
        Task<AmtOptInState> CancelOptInAsync(CallerUserInfo callerInfo, string endpointId);
        Task<AmtOptInState> SetOptInSpriteDisplayAsync(CallerUserInfo callerInfo, string endpointId, OptInAvailableDisplays display);
        Task<AmtOptInState> StartOptInAsync(CallerUserInfo callerInfo, string endpointId);
        /// <summary>
        /// The consent code is passed as an unsigned integer.
        /// </summary>
        Task<AmtOptInState> SendCodeOptInAsync(CallerUserInfo callerInfo, string endpointId, uint consentCode);
        Task<Tuple<AmtOptInState, UserConsentState>> ProcessAmtUserConsentStateRequestAsync(string endpointId, CallerUserInfo callerUserInfo);
    }
}
