using Intel.Manageability.Cim;
using Intel.Manageability.Cim.Typed;
using Intel.Manageability.WSManagement;
using System;
using static ManageabilityStack.AmtUserConsent;

namespace MeshWebCore.WebApi.Frameworks.AmtApiStack.Wrappers
{
    /// <summary>
    /// Wraps the user-consent (opt-in) calls. Methods return the firmware result codes as raw uint
    /// values, without interpreting them.
    /// </summary>
    public class AmtUserConsentWsManWrapper : IAmtUserConsentWsManWrapper
    {
        /// <summary>
        /// Gets the Ips_OptInService class object from the Cim model
        /// </summary>
        /// <param name="wsManClient">Client that has a connection to the target device</param>
        /// <returns></returns>
        public IPS_OptInService GetOptInService(IWSManClient wsManClient)
        {
            var optInService = new IPS_OptInService(wsManClient);
            // Get reads the current opt-in state from the device.
            optInService.Get();
            return optInService;
        }

        /// <summary>
        /// Cancel optIn with the given optIn service
        /// </summary>
        /// <param name="optInService"></param>
        public uint CancelOptIn(IPS_OptInService optInService)
        {
            if (optInService == null)
            {
                throw new ArgumentNullException(nameof(optInService));
            }
            return optInService.CancelOptIn();
        }

        /// <summary>
        /// Gets the ips sec io service class from the cim model.
        /// </summary>
        /// <param name="wsManClient"></param>
        /// <returns></returns>
        public IPS_SecIOService GetSecIoService(IWSManClient wsManClient)
        {
            var ipsSecIoService = new IPS_SecIOService(wsManClient);
            ipsSecIoService.Get();
            return ipsSecIoService;
        }

        /// <summary>
        /// Set the screen that the optIn sprite is displayed on on the end point.
        /// </summary>
        /// <param name="secIoService"></param>
        /// <param name="display"></param>
        public void SetOptInSpriteDisplay(IPS_SecIOService secIoService, OptInAvailableDisplays display)
        {
            if (secIoService == null)
            {
                throw new ArgumentNullException(nameof(secIoService));
            }

            // The enum is sent as one byte. Unlike the KVM default screen, this writes even when
            // the value is unchanged.
            secIoService.DefaultScreen = (byte)display;
            secIoService.Put(true);
        }

        /// <summary>
        /// Start an optIn sprite on the device.
        /// </summary>
        /// <param name="optInService"></param>
        /// <returns></returns>
        public uint StartOptIn(IPS_OptInService optInService)
        {
            return optInService.StartOptIn();
        }

        /// <summary>
        /// Send the OptIn code to the device.
        /// </summary>
        /// <param name="optInService">The service to start optIn</param>
        /// <param name="optInCode">The string of 6 digit number for the code as uint</param>
        /// <returns></returns>
        public uint SendCodeOptIn(IPS_OptInService optInService, uint? optInCode)
        {
            // The nullable code is forwarded unchanged, with no digit-count or range check here.
            return optInService.SendOptInCode(optInCode);
        }
    }
}
