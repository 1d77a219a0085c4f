/*
 * Declares membership management for user groups addressed by string id. It covers listing members
 * with an optional tenant scope, adding or removing lists of members, and reading the group name.
 */
using System;
using System.Collections.Generic;

namespace MeshWebCore.WebApi.Models.Repositories
{
    public interface IUserGroupMembershipRepository
    {
        List<UserGroupMember> GetUserNamesByGroupId(string groupId, Guid? tenantId);

        List<UserGroupMember> AddUserToUserGroup(List<UserGroupMember> users, string groupId);

        List<UserGroupMember> RemoveUserFromUserGroup(List<UserGroupMember> users, string groupId);

        string GetGroupNameByGroupId(string groupId);
    }
}
