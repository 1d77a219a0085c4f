/*
 * Request to set up automatic AMT provisioning for an endpoint group, plus the AMT certificate
 * record it can reference by AmtCertificateId.
 */
using System.ComponentModel.DataAnnotations;
using System.Security;
using AdminCredential = MeshWebCore.WebApi.V12.Models.AdminCredential;
using AdminCredentialOptional = MeshWebCore.WebApi.V12.Models.AdminCredentialOptional;

namespace MeshWebCore.WebApi.Models
{
    public class AutoProvisioningRequest
    {
        /// <summary>
        /// Equal MinLength and MaxLength mean the id must be exactly 64 characters.
        /// </summary>
        [Required]
        [MinLength(64)]
        [MaxLength(64)]
        public string EndpointGroupId { get; set; }

        /// <summary>
        /// Required cannot catch a missing int, which defaults to 0, but the range starting at 1
        /// rejects 0 and negative ids.
        /// </summary>
        [Required]
        [Range(1, int.MaxValue)]
        public int AmtProfileId { get; set; }

        [Required]
        public bool UsesEmaAccount { get; set; }
        public bool SetsRandomMebxPassword { get; set; }
        public bool SetsRandomAdminPassword { get; set; }
        public int? AmtCertificateId { get; set; }
        /// <summary>
        /// Credential type comes from the V12 models namespace through the alias above.
        /// </summary>
        public AdminCredentialOptional AdminCredential { get; set; }
    }

    /// <summary>
    /// Certificate record with a NotBefore to NotAfter validity window, thumbprint, PEM text, flags
    /// for provisioning use and profile use, and tenant and audit fields whose modification pair is
    /// nullable.
    /// </summary>
    public class AmtCertificate
    {
        public int AmtCertificateId { get; set; }
        public string Name { get; set; }
        public string CommonName { get; set; }
        public System.DateTime NotBefore { get; set; }
        public System.DateTime NotAfter { get; set; }
        public bool HasPrivateKey { get; set; }
        public string Thumbprint { get; set; }
        public bool IsAmtProvisioningCert { get; set; }
        public bool InUseByAmtProfile { get; set; }
        public string Pem { get; set; }
        public bool Enabled { get; set; }
        public System.Guid TenantId { get; set; }
        public System.DateTime CreatedOn { get; set; }
        public System.Guid CreatedBy { get; set; }
        public System.DateTime? ModifiedOn { get; set; }
        public System.Guid? ModifiedBy { get; set; }
    }
}
