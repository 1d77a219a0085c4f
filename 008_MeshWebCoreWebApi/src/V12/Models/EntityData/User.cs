/*
 * Maps a user in Security.Users, identified by a Guid, with audit fields and an optional Tenant.
 */
namespace MeshWebCore.WebApi.V12.Models.EntityData
{
    using System;
    using System.ComponentModel.DataAnnotations;
    using System.ComponentModel.DataAnnotations.Schema;
    
    [Table("Security.Users")]
    public class User
    {
        /// <summary>
        /// Property named class name plus Id, so EF's convention makes it the primary key.
        /// </summary>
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
        /// This nullable foreign key to Tenant.TenantId allows users without a tenant. It is the
        /// inverse of Tenant.Users.
        /// </summary>
        public Guid? TenantId { get; set; }
        
        public string Description { get; set; }
    
        public virtual Tenant Tenant { get; set; }
    }
}
