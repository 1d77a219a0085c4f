using System.ComponentModel.DataAnnotations;

namespace MeshWebCore.WebApi.Frameworks.AmtApiStack.DataModels
{
    /// <summary>
    /// Model class for setting display for user consent.
    /// </summary>
    public class AmtUserConsentSetDisplay
    {
        /// <summary>
        /// Optin display type.
        /// </summary>
        [Required]
        public ManageabilityStack.AmtUserConsent.OptInAvailableDisplays TargetDisplay { get; set; }
    }
}
