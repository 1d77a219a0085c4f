/*
 * Maps a tenant, the parent of meshes, roles and users; each child points back through its own
 * Tenant navigation and nullable TenantId.
 */
namespace MeshWebCore.WebApi.V13.Models.EntityData
{
    using System;
    using System.Collections.Generic;
    using System.ComponentModel.DataAnnotations;
    using System.ComponentModel.DataAnnotations.Schema;

    [Table("Security.Tenants")]
    public class Tenant
    {
        /// <summary>
        /// Each collection starts empty so that a new tenant can take children before it is saved;
        /// because these are hash sets, adding the same object twice leaves only one entry.
        /// </summary>
        public Tenant()
        {
            this.Meshs = new HashSet<Mesh>();
            this.Roles = new HashSet<Role>();
            this.Users = new HashSet<User>();
        }

        public Guid TenantId { get; set; }

        /// <summary>
        /// Tenant names may hold up to 450 characters, while group, role and user names are capped
        /// at 434.
        /// </summary>
        [Required]
        [StringLength(450)]
        public string Name { get; set; }

        [Required]
        public string Description { get; set; }

        public System.DateTime CreatedOn { get; set; }

        public Guid CreatedBy { get; set; }

        public Nullable<System.DateTime> ModifiedOn { get; set; }

        public Nullable<Guid> ModifiedBy { get; set; }

        public bool Valid { get; set; }

        public virtual ICollection<Mesh> Meshs { get; set; }

        public virtual ICollection<Role> Roles { get; set; }

        public virtual ICollection<User> Users { get; set; }

    }
}
