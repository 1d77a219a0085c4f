/*
 * Declares membership management for a user group addressed by a string id. Members are added or
 * removed in batches, and each batch call returns a list of UserGroupMember.
 */
using System;
using System.Collections.Generic;
using MeshWebCore.WebApi.Models;

namespace MeshWebCore.WebApi.V12.Models.Repositories
{
    public interface IUserGroupMembershipRepository
    {
        /// <summary>
        /// The tenant id is nullable, so null may be passed.
        /// </summary>
        List<UserGroupMember> GetUserNamesByGroupId(string groupId, Guid? tenantId);
        List<UserGroupMember> AddUserToUserGroup(List<UserGroupMember> users, string groupId);
        List<UserGroupMember> RemoveUserFromUserGroup(List<UserGroupMember> users, string groupId);
        string GetGroupNameByGroupId(string groupId);
    }
}
