/*
 * Maps a security group row to an Entity Framework entity that belongs to a tenant and optionally
 * to one Role, whose Groups collection is the other end of that link.
 */
namespace MeshWebCore.WebApi.V13.Models.EntityData
{
    using System;
    using System.ComponentModel.DataAnnotations;
    using System.ComponentModel.DataAnnotations.Schema;

    [Table("Security.Groups")]
    public class Group
    {
        public int GroupId { get; set; }

        /// <summary>
        /// Required and StringLength make the column non-nullable and cap it at 434 characters, so
        /// saving a null or longer name fails validation.
        /// </summary>
        [Required]
        [StringLength(434)]
        public string Name { get; set; }

        public Guid TenantId { get; set; }

        public string Description { get; set; }

        public System.DateTime CreatedOn { get; set; }

        public Guid CreatedBy { get; set; }

        public Nullable<System.DateTime> ModifiedOn { get; set; }

        public Nullable<Guid> ModifiedBy { get; set; }

        /// <summary>
        /// Validity is nullable here, unlike Role, Tenant and User, so a group may have no value
        /// recorded.
        /// </summary>
        public Nullable<bool> Valid { get; set; }

        public int AccessRights { get; set; }

        public virtual Role Role { get; set; }
    }
}
