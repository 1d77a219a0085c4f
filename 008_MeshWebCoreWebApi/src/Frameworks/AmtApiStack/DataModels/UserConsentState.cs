namespace MeshWebCore.WebApi.Frameworks.AmtApiStack.DataModels
{
    /// <summary>
    /// This class is a class of only user consent state.
    /// </summary>
    public class UserConsentOnlyState
    {
        /// <summary>
        /// The required values.
        /// </summary>
        public ManageabilityStack.AmtUserConsent.OptInRequiredValues UserConsentRequired;

        /// <summary>
        /// The OptIn States.
        /// </summary>
        public ManageabilityStack.AmtUserConsent.OptInStates State;

        /// <summary>
        /// User consent code timeout in seconds. This value determines how long the BMC will permit code entry on the target endpoint.
        /// </summary>
        public uint UserConsentCodeTimeout;

        /// <summary>
        /// User display timeout in seconds. This field determines how long (in seconds) the BMC will wait for user consent code to be changed before automatically cancelling User Consent state.
        /// </summary>
        public int UserConsentDisplayTimeout;
    }

    /// <summary>
    /// This class is a class of user consent state with default screen.
    /// </summary>
    public class UserConsentState: UserConsentOnlyState
    {
        /// <summary>
        /// The default screen for the current user consent.
        /// </summary>
        public int DefaultScreen;

        /// <summary>
        /// The message of the status "UserConsentRequired".
        /// </summary>
        public string UserConsentRequiredMessage => System.Enum.GetName(typeof(ManageabilityStack.AmtUserConsent.OptInRequiredValues), UserConsentRequired);

        /// <summary>
        /// The message of the status "State".
        /// </summary>
        public string StateMessage => System.Enum.GetName(typeof(ManageabilityStack.AmtUserConsent.OptInStates), State);

        /// <summary>
        /// The message of the status "DefaultScreen".
        /// </summary>
        public string DefaultScreenMessage => System.Enum.GetName(typeof(ManageabilityStack.AmtUserConsent.OptInAvailableDisplays), DefaultScreen);
    }
}
