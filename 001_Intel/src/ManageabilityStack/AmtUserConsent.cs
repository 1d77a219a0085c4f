using System;

namespace ManageabilityStack
{
    /// <summary>
    /// User consent (opt-in) of one managed machine, and the values its opt-in and secure I/O
    /// services use.
    /// </summary>
    public class AmtUserConsent
    {
        private readonly WsManCore WsMan;

        /// <summary>
        /// Which operations need the user's consent (IPS_OptInService.OptInRequired).
        /// </summary>
        public enum OptInRequiredValues : uint
        {
            None = 0,
            KVM = 1,
            Required = 0xFFFFFFFF
        }

        /// <summary>
        /// Where the consent request stands (IPS_OptInService.OptInState).
        /// </summary>
        public enum OptInStates : uint
        {
            NotStarted = 0,
            Started = 1,
            Displayed = 2,
            Allowed = 3,
            InSession = 4
        }

        /// <summary>
        /// The screen the consent code is shown on (IPS_SecIOService.DefaultScreen).
        /// </summary>
        public enum OptInAvailableDisplays : byte
        {
            Primary = 0,
            Secondary = 1,
            Tertiary = 2
        }

        /// <summary>
        /// What the opt-in service answers to StartOptIn, CancelOptIn and SendOptInCode: firmware
        /// status codes, the same numbers as AmtCallStatus.
        /// </summary>
        public enum OptInStatus : uint
        {
            Success = (uint)AmtCallStatus.SUCCESS,
            // No opt-in session to cancel.
            AlreadyNotInProgess = (uint)AmtCallStatus.NOT_READY,
            // The firmware's BIOS settings block a remote opt-in request.
            NotInitiatedRequestedByBiosSecSetting = (uint)AmtCallStatus.BLOCKING_COMPONENT,
            InvalidOptInCode = (uint)AmtCallStatus.INVALID_PASSWORD
        }

        public AmtUserConsent(WsManCore wsman)
        {
            WsMan = wsman ?? throw new NullReferenceException("wsman");
        }
    }
}
