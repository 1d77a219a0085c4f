/*
 * Role data-access contract. Most calls return an OperationResult, but GetTenantRolesBySysRoleId
 * and ParseQueryResultIntoRole return a Role directly, and the latter reads a single DataRow.
 */
using MeshServersCommon.code;
using MeshServersCommon.UserRoleSystem.Models;
using System;
using System.Collections.Generic;
using System.Data;

namespace MeshServersCommon.UserRoleSystem.Repositories
{
    public interface IRolesRepository
    {
        OperationResult GetRoles();
        OperationResult GetTenantRoles(Guid tenantId);
        Role GetTenantRolesBySysRoleId(Guid tenantId, int sysRoleId);
        OperationResult GetRoleById(int roleId);
        OperationResult AddRoles(List<Role> roles);
        Role ParseQueryResultIntoRole(DataRow dataRow);
    }
}
