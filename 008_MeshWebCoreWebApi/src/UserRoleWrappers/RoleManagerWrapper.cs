/*
 * Wraps static RoleManager role lookups behind the IRoleManagerWrapper instance interface.
 */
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

        /// <summary>
        /// The explicit cast throws if the payload is not a List&lt;Role&gt;, while a null payload
        /// passes through as null.
        /// </summary>
        public List<Role> GetRoles()
        {
            // Result holds the list of roles.
            return (List<Role>)RoleManager.GetRoles().Result;
        }
    }
}
