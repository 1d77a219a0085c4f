using System.ComponentModel.DataAnnotations;
using MeshWebCore.WebApi.Filters;
using AdminCredential = MeshWebCore.WebApi.V12.Models.AdminCredential;

namespace MeshWebCore.WebApi.Models
{
    /// <summary>
    /// The body that provisions Intel AMT on one endpoint by hand. Without AmtCertificateId the
    /// endpoint is set up in client control mode; with it, the certificate is the provisioning
    /// certificate.
    /// </summary>
    public class ManualProvisioningRequest
    {
        [Required]
        [ValidEndpoint(ErrorMessage = "EndpointId {0} is not valid")]
        public string EndpointId { get; set; }

        [Required]
        public bool UsesTls { get; set; }

        [Required]
        public bool UsesCira { get; set; }

        [Required]
        public bool UsesEmaAccount { get; set; }

        public string CiraIntranetSuffix { get; set; }

        [Required]
        public AdminCredential AdminCredential { get; set; }

        public int? AmtCertificateId { get; set; }

        public bool SetsRandomMebxPassword { get; set; }
    }
}
