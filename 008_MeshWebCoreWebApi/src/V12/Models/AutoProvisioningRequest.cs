/*
 * Request to auto-provision an endpoint group with an AMT profile. The group id must be exactly 64
 * characters.
 */
using System.ComponentModel.DataAnnotations;

namespace MeshWebCore.WebApi.V12.Models
{
    public class AutoProvisioningRequest
    {
        [Required]
        [MinLength(64)] // EMA-18137 Increase EndpointGroupId requirements
        [MaxLength(64)] // EMA-18137 Increase EndpointGroupId requirements
        public string EndpointGroupId { get; set; }

        /// <summary>
        /// Range rejects zero and negative ids: 0 fails and 1 passes.
        /// </summary>
        [Required]
        [Range(1, int.MaxValue)]
        public int AmtProfileId { get; set; }

        public bool SetsRandomMebxPassword { get; set; }

        public AdminCredentialOptional AdminCredential { get; set; }

        [Required]
        public bool UsesEmaAccount { get; set; }

        /// <summary>
        /// Nullable and unchecked, so it may be left out.
        /// </summary>
        public int? AmtCertificateId { get; set; }
        public bool SetsRandomAdminPassword { get; set; }
    }
}
