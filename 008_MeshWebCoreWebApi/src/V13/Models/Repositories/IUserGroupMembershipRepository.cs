/*
 * Declares user-group membership handling by string group id: listing members for an optional
 * tenant, adding or removing a list of users, and resolving the group name.
 */
using System.Collections.Generic;
using MeshWebCore.WebApi.Models;

namespace MeshWebCore.WebApi.V13.Models.Repositories
{
    public interface IUserGroupMembershipRepository
    {
        List<UserGroupMember> GetUserNamesByGroupId(string groupId, System.Guid? tenantId);
        List<UserGroupMember> AddUserToUserGroup(List<UserGroupMember> users,string groupId);
        List<UserGroupMember> RemoveUserFromUserGroup(List<UserGroupMember> users, string groupId);
        string GetGroupNameByGroupId(string groupId);
    }
}
