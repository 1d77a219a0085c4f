using System;
using System.ComponentModel.DataAnnotations;

namespace MeshWebCore.WebApi.V12.Models
{
    /// <summary>
    /// A tenant as the V12 API shows, creates and updates it. TenantsRepository.URModelToWebAPIModel
    /// fills it from the user-role system's tenant.
    /// </summary>
    public class Tenant
    {
        public Guid CreatedBy { get; set; }

        public DateTime CreatedOn { get; set; }

        public Guid TenantId { get; set; }

        public Guid? ModifiedBy { get; set; }

        public DateTime? ModifiedOn { get; set; }

        [Required]
        [MaxLength(1024)]
        public string Description { get; set; }

        [Required]
        [MaxLength(450)]
        public string Name { get; set; }
    }
}
