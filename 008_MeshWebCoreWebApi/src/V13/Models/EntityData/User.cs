/*
 * Maps a user in the security tables, identified by a Guid and optionally linked to one tenant
 * through TenantId and the Tenant navigation, which pairs with Tenant.Users.
 */
namespace MeshWebCore.WebApi.V13.Models.EntityData
{
    using System;
    using System.ComponentModel.DataAnnotations;
    using System.ComponentModel.DataAnnotations.Schema;

    [Table("Security.Users")]
    public class User
    {
        public System.Guid UserId { get; set; }

        /// <summary>
        /// The name is non-nullable and capped at 434 characters, the same as Group and Role.
        /// </summary>
        [Required]
        [StringLength(434)]
        public string Name { get; set; }

        public System.DateTime CreatedOn { get; set; }

        public Guid CreatedBy { get; set; }

        public Nullable<System.DateTime> ModifiedOn { get; set; }

        public Nullable<Guid> ModifiedBy { get; set; }

        public bool Valid { get; set; }

        public Nullable<Guid> TenantId { get; set; }

        /// <summary>
        /// The description is optional here, unlike Role and Tenant.
        /// </summary>
        public string Description { get; set; }

        public virtual Tenant Tenant { get; set; }
    }
}
