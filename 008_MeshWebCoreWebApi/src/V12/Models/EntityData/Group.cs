/*
 * Maps a row of Security.Groups, a named group in a tenant with an access-rights value and a
 * required Role; the required link and its no-cascade rule are set in EmaEntityDataModel.
 */
namespace MeshWebCore.WebApi.V12.Models.EntityData
{
    using System;
    using System.ComponentModel.DataAnnotations;
    using System.ComponentModel.DataAnnotations.Schema;
    
    [Table("Security.Groups")]
    public class Group
    {
        public int GroupId { get; set; }
        
        /// <summary>
        /// Name must be present and at most 434 characters long; it maps to nvarchar(434).
        /// </summary>
        [Required]
        [StringLength(434)]
        public string Name { get; set; }
        
        public Guid TenantId { get; set; }
        
        public string Description { get; set; }
        
        public DateTime CreatedOn { get; set; }
        
        public Guid CreatedBy { get; set; }
        
        public DateTime? ModifiedOn { get; set; }
        
        public Guid? ModifiedBy { get; set; }
        
        /// <summary>
        /// Valid is nullable here, while Role, Tenant and User use a plain bool.
        /// </summary>
        public Boolean? Valid { get; set; }
        
        public int AccessRights { get; set; }
    
        /// <summary>
        /// This navigation is virtual, so the context can load it lazily. Its foreign key column
        /// follows EF's naming convention because no key property is declared.
        /// </summary>
        public virtual Role Role { get; set; }
    }
}
