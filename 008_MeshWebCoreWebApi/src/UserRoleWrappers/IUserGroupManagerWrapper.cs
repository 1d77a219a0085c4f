/*
 * Declares lookups of a Group, either by integer id or by name within a tenant Guid.
 */
using MeshServersCommon.UserRoleSystem.Models;
using System;

namespace MeshWebCore.WebApi.UserRoleWrappers
{
    public interface IUserGroupManagerWrapper
    {
        Group GetGroupById(int groupId);
        Group GetGroupByNameAndTenantId(string name, Guid tenantId);
    }
}
