/*
 * Reads a user's roles, with an optional tenant, and updates memberships from a
 * role-id-to-user-Guids map.
 */
using MeshServersCommon.code;
using System;
using System.Collections.Generic;

namespace MeshServersCommon.UserRoleSystem.Repositories
{
    public interface IUserRolesRepository
    {
        OperationResult GetTenantRolesForUser(Guid userId, Guid? tenantId);
        OperationResult UpdateUsersInRoles(Dictionary<int, List<Guid>> usersInRoles);
    }
}
