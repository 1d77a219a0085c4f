/*
 * Issues raw consent calls. The IPS_OptInService must be fetched first and is then passed in to
 * start, send a code or cancel, each returning a uint. Display changes need a separately fetched
 * IPS_SecIOService instead.
 */
using Intel.Manageability.Cim.Typed;
using Intel.Manageability.WSManagement;
using MeshWebCore.WebApi.Frameworks.AmtApiStack.DataModels;
using static ManageabilityStack.AmtUserConsent;

namespace MeshWebCore.WebApi.Frameworks.AmtApiStack.Wrappers
{
    public interface IAmtUserConsentWsManWrapper
    {
        IPS_OptInService GetOptInService (IWSManClient wsManClient);
        uint CancelOptIn(IPS_OptInService optInService);
        IPS_SecIOService GetSecIoService(IWSManClient wsManClient);
        void SetOptInSpriteDisplay(IPS_SecIOService secIoService, OptInAvailableDisplays display);
        uint StartOptIn(IPS_OptInService optInService);
        /// <summary>
        /// The consent code is a nullable uint, so a call may pass no code.
        /// </summary>
        uint SendCodeOptIn(IPS_OptInService optInService, uint? optInCode);
    }
}
