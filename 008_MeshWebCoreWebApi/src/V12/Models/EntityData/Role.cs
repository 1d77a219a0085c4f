/*
 * Maps a role in Security.Roles with an optional Tenant and the Groups that require it; the
 * one-to-many link without cascade delete is set up in EmaEntityDataModel.
 */
namespace MeshWebCore.WebApi.V12.Models.EntityData
{
    using System;
    using System.Collections.Generic;
    using System.ComponentModel.DataAnnotations;
    using System.ComponentModel.DataAnnotations.Schema;

    [Table("Security.Roles")]
    public class Role
    {
        /// <summary>
        /// Starting Groups as an empty set means groups can be added to a new Role before it is
        /// saved, without a null check.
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
        /// Description is required, and with no length limit it maps to nvarchar(max).
        /// </summary>
        [Required]
        public string Description { get; set; }
        
        public DateTime CreatedOn { get; set; }
        
        public Guid CreatedBy { get; set; }
        
        public DateTime? ModifiedOn { get; set; }
        
        public Guid? ModifiedBy { get; set; }
        
        public bool Valid { get; set; }
        
        /// <summary>
        /// This nullable foreign key to Tenant.TenantId lets a role have no tenant. It is the
        /// inverse of Tenant.Roles.
        /// </summary>
        public Guid? TenantId { get; set; }
        
        public byte? Sys_role_id { get; set; }
        
        public bool ReadOnly { get; set; }
    
        /// <summary>
        /// Each Group here has a non-null Role, so a group can only change roles, never be left
        /// without one.
        /// </summary>
        public virtual ICollection<Group> Groups { get; set; }
        public virtual Tenant Tenant { get; set; }
    }
}
