using System;
using MeshServersCommon.UserRoleSystem.Repositories;

namespace MeshWebCore.WebApi.V12.Models
{
    /// <summary>
    /// A user as the V12 API shows and updates it. Enabled is the Valid column of the user tables;
    /// RoleId is the user's role and SysRole its system role.
    /// </summary>
    public class User
    {
        public Guid UserId { get; set; }
        public string Username { get; set; }
        public string Description { get; set; }
        public bool Enabled { get; set; }
        public Guid? TenantId { get; set; }
        public int RoleId { get; set; }
        public RolesRepository.RoleEnum SysRole { get; set; }
        public DateTime CreatedOn { get; set; }
        public Guid CreatedBy { get; set; }
        public DateTime? ModifiedOn { get; set; }
        public Guid? ModifiedBy { get; set; }
    }
}
