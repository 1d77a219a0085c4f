/*
 * Validates Wi-Fi setup input in two layers. First come attribute checks on each property:
 * required values, length limits and a printable ASCII passphrase. Then Validate adds rules that
 * depend on the chosen key management protocol. PSK protocols need a passphrase of 8 to 63
 * characters, and 802.1x protocols need a positive setup lookup key.
 */
namespace MeshWebCore.WebApi.V12.Models {
    using MeshServersCommon.Manageability.AMT.Profiles.ConfigurationItems;
    using System.Collections.Generic;
    using System.ComponentModel.DataAnnotations;
    using System.Linq;
    using System;
    using System.Collections;

    /// <summary>
    /// Checks that every character falls inside an inclusive range given to the constructor.
    /// </summary>
    [AttributeUsage(validOn: AttributeTargets.Property, AllowMultiple = true)]
    public sealed class PrintableASCII : ValidationAttribute
    {
        int _printableASCIIRangeStart;
        int _printableASCIIRangeEnd;

        public PrintableASCII(int printableASCIIRangeStart, int printableASCIIRangeEnd)
        {
            _printableASCIIRangeStart = printableASCIIRangeStart;
            _printableASCIIRangeEnd = printableASCIIRangeEnd;
        }

        public override bool IsValid(object value)
        {
            var isValid = true;

            // Convert.ToString turns null into an empty string, so a missing passphrase passes
            // here and is left to Validate. Example: space (32) and '~' (126) pass, but tab (9)
            // fails.
            if (Convert.ToString(value).Any(c => c < _printableASCIIRangeStart || c > _printableASCIIRangeEnd))
            {
                isValid = false;
            }

            return isValid;
        }
    }
    public class WifiSetupNew: IValidatableObject
    {
        [Required]
        [MaxLength(434)]
        public string SetupName { get; set; }
        /// <summary>
        /// A byte, so any priority from 0 to 255 is accepted by type alone.
        /// </summary>
        [Required]
        public byte Priority { get; set; }
        [Required]
        [MaxLength(32)]
        public string SSID { get; set; }
        [Required]
        public WiFiSetup.EncryptionMethod EncryptionAlgorithm { get; set; }
        [Required]
        public WiFiSetup.AuthenticationMethod KeyManagementProtocol { get; set; }
        [PrintableASCII(32, 126, ErrorMessage = "Passphrase value must contain only printable ASCII characters [32 to 126] decimal]")]
        public string Passphrase { get; set; }

        public string TenantId { get; set; }  // this is just for storing value to db on JSON input
        /// <summary>
        /// Only Validate reads this, and only for the 802.1x protocols.
        /// </summary>
        public int? _802_1_SetupLookupKey { get; set; }


        /// <summary>
        /// Yields every rule violation rather than stopping at the first. An 802.1x error can be
        /// reported along with other results.
        /// </summary>
        public IEnumerable<ValidationResult> Validate(ValidationContext validationContext)
        {
            // Checked first so that the else branch never reads Length on a null or blank
            // passphrase when PSK is chosen. For non-PSK protocols, the protocol test
            // short-circuits before Passphrase is touched.
            if ((this.KeyManagementProtocol == WiFiSetup.AuthenticationMethod.WPAPSK ||      // WPA-PSK
                this.KeyManagementProtocol == WiFiSetup.AuthenticationMethod.WPA2PSK) &&
                string.IsNullOrWhiteSpace(this.Passphrase))
            {
                yield return new ValidationResult("Passphrase cannot be empty");               
            }
            else
            {
                // Example: a 7-character passphrase gives this error, 8 through 63 characters pass
                // both checks, and 64 characters gives the next error.
                if ((this.KeyManagementProtocol == WiFiSetup.AuthenticationMethod.WPAPSK ||      // WPA-PSK
                this.KeyManagementProtocol == WiFiSetup.AuthenticationMethod.WPA2PSK) &&
                this.Passphrase.Length < 8)
                {
                    yield return new ValidationResult("Passphrase minimum length is 8 characters");
                }

                if ((this.KeyManagementProtocol == WiFiSetup.AuthenticationMethod.WPAPSK ||      // WPA-PSK
                this.KeyManagementProtocol == WiFiSetup.AuthenticationMethod.WPA2PSK) &&
                this.Passphrase.Length > 63)
                {
                    yield return new ValidationResult("Passphrase maximum length is 63 characters");
                }
            }

            // Checked independently of the PSK rules. A lookup key of null, 0 or a negative number
            // is rejected for both WPA and WPA2 802.1x.
            if ((this.KeyManagementProtocol == WiFiSetup.AuthenticationMethod.WPAIEEE802_1 ||     // WPA-Enterprise 802.1x
                this.KeyManagementProtocol == WiFiSetup.AuthenticationMethod.WPA2IEEE802_1) &&
               (this._802_1_SetupLookupKey == null || this._802_1_SetupLookupKey <= 0))
            {
                yield return new ValidationResult("Must specify an 802.1x setup for the selected Key Management Protocol");
                yield break;
            }
        }
    }
}
