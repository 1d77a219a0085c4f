using MeshInterface;
using MeshServersCommon.code;
using MeshServersCommon.Manageability.AMT.Profiles;
using MeshServersCommon.Manageability.AMT.Profiles.ConfigurationItems;
using System;
using System.ComponentModel.DataAnnotations;
using System.Net;

namespace MeshWebCore.WebApi.Models
{
    public class IPSettings
    {
        public bool SharedStaticIp;
        public bool DHCPEnabled = true;
        public IPAddressSource Source;

        [Required]
        [ValidateIP(ErrorMessage = "Invalid IP address")]
        public string IP { get; set; }

        [Required]
        [ValidateMask(ErrorMessage = "Invalid Subnet Mask")]
        public string SubnetMask { get; set; }

        [Required]
        [ValidateIP(ErrorMessage = "Invalid gateway address")]
        public string DefaultGateway { get; set; }

        [Required]
        [ValidateIP(ErrorMessage = "Invalid primary DNS address")]
        public string PrimaryDNS { get; set; }

        [Required]
        [ValidateIP(ErrorMessage = "Invalid secondary DNS address")]
        public string SecondaryDNS { get; set; }
    }

    /// <summary>
    /// Null becomes an empty string, so it fails rather than being skipped.
    /// </summary>
    [AttributeUsage(validOn: AttributeTargets.Property, AllowMultiple = true)]
    public sealed class ValidateMask: ValidationAttribute
    {        
     
        public ValidateMask()
        {
                     
        }

        public override bool IsValid(object value)
        {
            IPAddress subnetMask;

            // Accepts IPv6 text as well, which gives 16 address bytes instead of 4.
            if (!IPAddress.TryParse(Convert.ToString(value), out subnetMask))
            {
                return false;
            }

            // The address bytes become a bit string, and the shared helper decides whether it
            // forms a valid mask.
            var binMask = MeshServersCommon.code.CommonUtils.GetBinaryStringFromByteArray(subnetMask.GetAddressBytes());

            if (CommonUtils.IsValidSubnetMask(binMask))
            {
                return true;
            }

            return false;
        }
    }

    public sealed class ValidateIP: ValidationAttribute
    {
        /// <summary>
        /// Any text IPAddress.TryParse accepts passes, IPv4 or IPv6. Null becomes an empty string
        /// and fails.
        /// </summary>
        public override bool IsValid(object value)
        {
            IPAddress ipAddress;

            if (!IPAddress.TryParse(Convert.ToString(value), out ipAddress))
            {
                return false;
            }
            return true;
        }

    }
}
