/*
 * Maps a security role that may belong to a tenant and holds a set of groups; Role.Groups pairs
 * with Group.Role, and Role.Tenant pairs with Tenant.Roles.
 */
namespace MeshWebCore.WebApi.V13.Models.EntityData
{
    using System;
    using System.Collections.Generic;
    using System.ComponentModel.DataAnnotations;
    using System.ComponentModel.DataAnnotations.Schema;

    [Table("Security.Roles")]
    public class Role
    {
        /// <summary>
        /// Starting with an empty set lets callers add groups to a new role at once, without a null
        /// check.
        /// </summary>
        public Role()
        {
            this.Groups = new HashSet<Group>();
        }

        public int RoleId { get; set; }

        [Required]
        [StringLength(434)]
        public string Name { get; set; }

        /// <summary>
        /// Unlike Group, a role must have a non-null description.
        /// </summary>
        [Required]
        public string Description { get; set; }

        public System.DateTime CreatedOn { get; set; }

        public Guid CreatedBy { get; set; }

        public Nullable<System.DateTime> ModifiedOn { get; set; }

        public Nullable<Guid> ModifiedBy { get; set; }

        public bool Valid { get; set; }

        public Nullable<Guid> TenantId { get; set; }

        public Nullable<byte> Sys_role_id { get; set; }

        public bool ReadOnly { get; set; }

        public virtual ICollection<Group> Groups { get; set; }

        public virtual Tenant Tenant { get; set; }
    }
}
