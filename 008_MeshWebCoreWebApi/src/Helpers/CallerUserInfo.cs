using System;
using MeshServersCommon.UserRoleSystem.Repositories;

namespace MeshWebCore.WebApi.Helpers
{
    /// <summary>
    /// The caller of an API request as the user tables know it: id, name, tenant and the system
    /// role of the user's role. A null tenant is the root tenant.
    /// </summary>
    public class CallerUserInfo
    {
        public Guid userId;
        public string userName;
        public Guid? tenantId;
        public RolesRepository.RoleEnum role = RolesRepository.RoleEnum.None;
    }
}
