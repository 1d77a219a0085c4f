using MeshServersCommon.UserRoleSystem.Managers;
using MeshServersCommon.UserRoleSystem.Models;
using System.Collections.Generic;
using System.Web;

namespace MeshWebCore.WebApi.UserRoleWrappers
{
    public class RoleManagerWrapper : IRoleManagerWrapper
    {
        public Role GetRoleById(int roleId)
        {
            return RoleManager.GetRoleById(roleId);
        }

        public List<Role> GetRoles()
        {
            // GetRoles is asynchronous; reading Result blocks the calling thread until the roles
            // are loaded.
            return RoleManager.GetRoles().Result;
        }
    }
}
