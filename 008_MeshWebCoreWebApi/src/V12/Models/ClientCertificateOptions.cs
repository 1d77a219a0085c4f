/*
 * Client certificate settings. Source is required. Thumbprint must be exactly 40 characters when
 * present, and null passes. CAName and Template may be at most 255 characters.
 */
namespace MeshWebCore.WebApi.V12.Models
{
    using MeshServersCommon.code.Manageability.AMT.Profiles;
    using static MeshServersCommon.code.Manageability.AMT.Profiles.ConfigurationItems.IEEE8021xSettings;
    using System.ComponentModel.DataAnnotations;
    using System.Net.NetworkInformation;

    public class ClientCertificateOptions
    {
        [Required]
        public CertificateSource Source { get; set; }

        [MinLength(40)]
        [MaxLength(40)]
        public string Thumbprint { get; set; }

        [MaxLength(255)]
        public string CAName { get; set; }

        [MaxLength(255)]
        public string Template { get; set; }
    }
}
