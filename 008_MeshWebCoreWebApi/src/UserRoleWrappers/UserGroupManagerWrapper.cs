/*
 * Wraps two static GroupManager lookups, one by group id and one by name together with a tenant
 * id, behind IUserGroupManagerWrapper, holding no state of its own.
 */
using MeshServersCommon.UserRoleSystem.Managers;
using MeshServersCommon.UserRoleSystem.Models;
using System;
using System.Web;
using static MeshServersCommon.UserRoleSystem.Repositories.AllowedActionsRepository;

namespace MeshWebCore.WebApi.UserRoleWrappers
{
    public class UserGroupManagerWrapper : IUserGroupManagerWrapper
    {
        public Group GetGroupById(int groupId)
        {
            return GroupManager.GetGroupById(groupId);
        }

        public Group GetGroupByNameAndTenantId(string name, Guid tenantId)
        {
            return GroupManager.GetGroupByNameAndTenantId(name, tenantId);
        }
    }
}
