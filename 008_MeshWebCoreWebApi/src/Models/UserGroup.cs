using System;
using System.ComponentModel.DataAnnotations;
using MeshServersCommon.code.AccessRight.Model;
using MeshServersCommon.UserRoleSystem.Models;

namespace MeshWebCore.WebApi.Models
{
    /// <summary>
    /// A user group as the API shows it: the Group row of the user tables, with its packed access
    /// rights as an AccessRights object.
    /// </summary>
    public class UserGroup
    {
        public int UserGroupId { get; set; }
        [Required]
        [StringLength(434)]
        public string Name { get; set; }
        public string Description { get; set; }
        public Guid TenantId { get; set; }
        public AccessRights AccessRights { get; set; } = new AccessRights();
        public DateTime CreatedOn { get; set; }
        public Guid CreatedBy { get; set; }
        public DateTime? ModifiedOn { get; set; }
        public Guid? ModifiedBy { get; set; }

        public UserGroup()
        {
        }

        public UserGroup(Group group)
        {
            SetValues(group);
        }

        /// <summary>
        /// Takes every column of the group, the id included.
        /// </summary>
        public void SetValues(Group group)
        {
            UserGroupId = group.GroupId;
            Name = group.Name;
            Description = group.Description;
            TenantId = group.TenantId;
            AccessRights = group.AccessRights.ToObject();
            CreatedOn = group.CreatedOn;
            CreatedBy = group.CreatedBy;
            ModifiedOn = group.ModifiedOn;
            ModifiedBy = group.ModifiedBy;
        }
    }
}
