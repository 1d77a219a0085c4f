/*
 * Declares the consent flow keyed by user and endpoint id: start, send the code, cancel, set the
 * display and read the state. Unlike IAmtUserConsent, none of these methods takes a WS-Management
 * client parameter.
 */
using MeshInterface;
using System;
using MeshWebCore.WebApi.Frameworks.AmtApiStack.DataModels;
using MeshWebCore.WebApi.Helpers;
using static ManageabilityStack.AmtUserConsent;

namespace MeshWebCore.WebApi.Frameworks.AmtApiStack.Manager
{
	public interface IUserConsentManager
    {
	    AmtOptInState StartOptIn(Guid userId, string userName, string endpointId);
	    AmtOptInState CancelOptIn(Guid userId, string userName, string endpointId);
	    AmtOptInState SendCodeOptIn(Guid userId, string userName, string endpointId, uint consentCode);
        AmtOptInState SetOptInSpriteDisplay(Guid userId, string userName, string endpointId, OptInAvailableDisplays display);

        /// <summary>
        /// Returns an AmtOptInState paired with the consent state, so check the first value before
        /// using the second.
        /// </summary>
        Tuple<AmtOptInState, UserConsentState> ProcessAmtUserConsentStateRequest(CallerUserInfo callerUserInfo, string endpointId);
    }
}
