/*
 * Data-annotation mapping for one row of the Security.Users table, with creation and modification
 * audit fields, a validity flag and an optional link to its Tenant.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace MeshWebCore.WebApi.Models.EntityData
{
    [Table("Security.Users")]
    public class User
    {
        public Guid UserId { get; set; }
        [Required]
        [StringLength(434)]
        public string Name { get; set; }
        public DateTime CreatedOn { get; set; }
        public Guid CreatedBy { get; set; }
        public DateTime? ModifiedOn { get; set; }
        public Guid? ModifiedBy { get; set; }
        public bool Valid { get; set; }
        /// <summary>
        /// Nullable, so a user can exist without a tenant; the Tenant property is the matching
        /// navigation reference.
        /// </summary>
        public Guid? TenantId { get; set; }
        public string Description { get; set; }

        public virtual Tenant Tenant { get; set; }
    }
}
