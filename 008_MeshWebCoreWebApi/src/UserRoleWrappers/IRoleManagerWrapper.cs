/*
 * Declares fetching one Role by integer id, or all Roles.
 */
using System.Collections.Generic;
using MeshServersCommon.UserRoleSystem.Models;

namespace MeshWebCore.WebApi.UserRoleWrappers
{
    public interface IRoleManagerWrapper
    {
        Role GetRoleById(int roleId);
        List<Role> GetRoles();
    }
}
