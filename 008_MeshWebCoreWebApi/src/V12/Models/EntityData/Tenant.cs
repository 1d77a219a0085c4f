/*
 * Maps a tenant in Security.Tenants. The tenant owns Meshs, Roles and Users, and each of those
 * refers back to it through a nullable TenantId.
 */
namespace MeshWebCore.WebApi.V12.Models.EntityData
{
    using System;
    using System.Collections.Generic;
    using System.ComponentModel.DataAnnotations;
    using System.ComponentModel.DataAnnotations.Schema;

    [Table("Security.Tenants")]
    public class Tenant
    {
        /// <summary>
        /// All three collections start empty, so a new tenant can be given meshes, roles and users
        /// before it is saved.
        /// </summary>
        public Tenant()
        {
            this.Meshs = new HashSet<Mesh>();
            this.Roles = new HashSet<Role>();
            this.Users = new HashSet<User>();
        }
    
        /// <summary>
        /// Primary key. Mesh, Role and User each point to it through their own TenantId.
        /// </summary>
        public Guid TenantId { get; set; }
        
        /// <summary>
        /// Required, and at most 450 characters long, where Group, Role and User names allow 434.
        /// </summary>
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
    
        /// <summary>
        /// These collections are the inverses of Mesh.Tenant, Role.Tenant and User.Tenant. EF
        /// matches each pair through the TenantId foreign key on the child side.
        /// </summary>
        public virtual ICollection<Mesh> Meshs { get; set; }
        public virtual ICollection<Role> Roles { get; set; }
        public virtual ICollection<User> Users { get; set; }
    }
}
