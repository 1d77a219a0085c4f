/*
 * Defines a Wi-Fi setup request, its stored form that adds an id, and an attribute that limits
 * characters to a numeric range. WifiSetupNew relies on attributes for the name, SSID and
 * passphrase characters. Its Validate adds checks that depend on KeyManagementProtocol: pre-shared
 * key protocols need a passphrase of 8 to 63 characters, and 802.1X protocols need a positive
 * setup lookup key.
 */
using MeshServersCommon.code;
using MeshServersCommon.Manageability.AMT.Profiles.ConfigurationItems;
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Linq;

namespace MeshWebCore.WebApi.Models
{
    using static Globals;
    public class WifiSetup : WifiSetupNew
    {
        [Required]
        public Int32 WifiSetupId { get; set; }
    }

    /// <summary>
    /// AllowMultiple lets one property carry several ranges, each of which must be met.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property, AllowMultiple = true)]
    public sealed class PrintableASCII : ValidationAttribute
    {
        private int _printableASCIIRangeStart;
        private int _printableASCIIRangeEnd;
        
        public PrintableASCII(int printableASCIIRangeStart, int printableASCIIRangeEnd)
        {
            _printableASCIIRangeStart = printableASCIIRangeStart;
            _printableASCIIRangeEnd = printableASCIIRangeEnd;
        }

        /// <summary>
        /// A null value converts to an empty string and passes. Otherwise every character's code
        /// must lie within the inclusive range, so with 32 to 126 "Pass word" passes and a tab or
        /// "é" (233) fails.
        /// </summary>
        public override bool IsValid(object value)
        {
            bool result = true;
            var valueStr = Convert.ToString(value);
            
            if (valueStr.Any( c => c < _printableASCIIRangeStart || c > _printableASCIIRangeEnd))
            {
                result = false;
            }
            return result;
        }
    }

    public class WifiSetupNew : IValidatableObject
    {
        [Required]
        [MaxLength(434)]
        public string SetupName { get; set; }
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
        public string TenantId { get; set; }
        public Int32? _802_1_SetupLookupKey { get; set; }

        /// <summary>
        /// Results are yielded lazily, so nothing runs until the caller enumerates them. A
        /// whitespace-only passphrase counts as empty, and a 70-character one yields only the
        /// maximum-length message. Other protocols get no passphrase or lookup-key check here.
        /// </summary>
        public IEnumerable<ValidationResult> Validate(ValidationContext validationContext)
        {
            if (KeyManagementProtocol == WiFiSetup.AuthenticationMethod.WPAPSK || KeyManagementProtocol == WiFiSetup.AuthenticationMethod.WPA2PSK)
            {
                if (string.IsNullOrWhiteSpace(Passphrase))
                {
                    yield return new ValidationResult("Passphrase cannot be empty");
                }
                else
                {
                    if (Passphrase.Length < 8)
                    {
                        yield return new ValidationResult("Passphrase minimum length is 8 characters");
                    }

                    if (Passphrase.Length > 63)
                    {
                        yield return new ValidationResult("Passphrase maximum length is 63 characters");
                    }
                }
            }

            if (KeyManagementProtocol == WiFiSetup.AuthenticationMethod.WPAIEEE802_1 || KeyManagementProtocol == WiFiSetup.AuthenticationMethod.WPA2IEEE802_1)
            {
                if (_802_1_SetupLookupKey == null || _802_1_SetupLookupKey <= 0)
                {
                    yield return new ValidationResult("Must specify an 802.1x setup for the selected Key Management Protocol");
                }
            }
        }
    }
}
