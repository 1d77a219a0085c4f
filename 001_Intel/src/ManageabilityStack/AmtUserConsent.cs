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

        public AmtUserConsent(WsManCore wsman)
        {
            WsMan = wsman ?? throw new NullReferenceException("wsman");
        }
    }
}
