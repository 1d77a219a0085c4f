/*
 * Declares consent operations on one endpoint: start, send a code, cancel, read the consent state,
 * pick the default consent screen and set the display. Every endpoint call takes a WS-Management
 * client from the caller, so a connection must already exist. IsUserConsentAllRequired is the
 * exception.
 */
using MeshWebCore.WebApi.Frameworks.AmtApiStack.DataModels;
using Intel.Manageability.WSManagement;
using System;
using MeshWebCore.WebApi.Helpers;

namespace MeshWebCore.WebApi.Frameworks.AmtApiStack
{
    public interface IAmtUserConsent
    {
        AmtOptInState CancelOptIn(string userName, Guid userId, string endpointId , IWSManClient wsManClient);

        bool SetOptInSpriteDisplay(string userName, Guid userId, string endpointId, ManageabilityStack.AmtUserConsent.OptInAvailableDisplays display, IWSManClient wsManClient);

        UserConsentOnlyState GetUserConsentState(string endpointId, CallerUserInfo callerUserInfo, IWSManClient wsManClient);

        byte GetDefaultScreenForUserConsent(string endpointId, CallerUserInfo callerUserInfo, IWSManClient wsManClient);
        /// <summary>
        /// Takes no client and works only on a state the caller has already read.
        /// </summary>
        bool IsUserConsentAllRequired( UserConsentOnlyState userConsentState);

        AmtOptInState StartOptIn(string userName, Guid userId, string endpointId, IWSManClient wsManClient);
        AmtOptInState SendCodeOptIn(string userName, Guid userId, string endpoint, uint consentCode, IWSManClient wsManClient);

    }


}
