/*
 * Data-annotation mapping for one row of the Security.Tenants table, holding a required name of up
 * to 450 characters, a required description, creation and modification audit fields, a validity
 * flag and collections of the meshes, roles and users that belong to the tenant.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace MeshWebCore.WebApi.Models.EntityData
{
    [Table("Security.Tenants")]
    public class Tenant
    {
        public Tenant()
        {
            // The collections start empty so that code can add related items to a new tenant
            // without checking for null first.
            Meshs = new HashSet<Mesh>();
            Roles = new HashSet<Role>();
            Users = new HashSet<User>();
        }

        public Guid TenantId { get; set; }
        [Required]
        [StringLength(450)]
        public string Name { get; set; }
        [Required]
        public string Description { get; set; }
        public DateTime CreatedOn { get; set; }
        public Guid CreatedBy { get; set; }
        public DateTime? ModifiedOn { get; set; }
        public Guid? ModifiedBy { get; set; }
        public bool Valid { get; set; }

        public virtual ICollection<Mesh> Meshs { get; set; }
        public virtual ICollection<Role> Roles { get; set; }
        public virtual ICollection<User> Users { get; set; }
    }
}
