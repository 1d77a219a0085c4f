using System;
using System.Collections.Generic;
using MeshWebCore.WebApi.Models.EntityData;
using MeshServersCommon.code;
using MeshServersCommon.UserRoleSystem.Models;
using MeshServersCommon.UserRoleSystem.Managers;
using MeshWebCore.Identity.Models;
using MeshServersCommon.UserRoleSystem.Repositories;
using MeshWebCore.Identity;
using Group = MeshServersCommon.UserRoleSystem.Models.Group;

namespace MeshWebCore.WebApi.Models.Repositories
{
    /// <summary>
    /// Group ids arrive as strings. An id that does not parse as an int gives an empty result or
    /// null, not an error.
    /// </summary>
    public class UserGroupMembershipRepository : IUserGroupMembershipRepository
    {
        private readonly EmaEntityDataModel _dbcontext;

        public UserGroupMembershipRepository()
        {
            _dbcontext = new EmaEntityDataModel();
        }

        /// <summary>
        /// Gets the user names by group identifier.
        /// </summary>
        /// <param name="groupId">The group identifier.</param>
        /// <param name="tenantId">The tenant the group must belong to, if given.</param>
        /// <returns>returns list of user names in a group</returns>
        public List<UserGroupMember> GetUserNamesByGroupId(string groupId, Guid? tenantId)
        {
            var groupMembers = new List<UserGroupMember>();

            // A non-numeric id, an unknown group and a tenant mismatch all return an empty list,
            // so a caller cannot tell them apart.
            if (int.TryParse(groupId, out int result))
            {
                Group group = GroupManager.GetGroupById(result);
                if (group == null)
                {
                    return groupMembers;
                }

                // A null tenantId skips the tenant check, so members of any tenant's group are
                // returned.
                if (tenantId != null && group.TenantId != tenantId)
                {
                    return groupMembers;
                }

                OperationResult usersInGroupResult = UserManager.GetUsersInGroup(result);
                // Only a failure whose message contains "no users found", in any letter case, is
                // treated as an empty group. Any other failure is thrown for the caller to report.
                if (!usersInGroupResult.Success && usersInGroupResult.Message != null && usersInGroupResult.Message.ToLower().Contains("no users found"))
                {
                    return groupMembers;
                }
                if (!usersInGroupResult.Success)
                {
                    throw new Exception(usersInGroupResult.Message);
                }

                ((List<MeshServersCommon.UserRoleSystem.Models.User>)usersInGroupResult.Result).ForEach(
                        item => groupMembers.Add(
                            new UserGroupMember
                            {
                                UserName = item.Name,
                                UserId = item.UserId
                            }));
            }

            return groupMembers;
        }

        /// <summary>
        /// Add user from group
        /// </summary>
        /// <param name="users">Users data</param>
        /// <param name="groupId">The group identifier.</param>
        /// <returns>Returns Entity of UserGroupMember</returns>
        public List<UserGroupMember> AddUserToUserGroup(List<UserGroupMember> users, string groupId)
        {
            var addUsersToGroupResults = new List<UserGroupMember>();

            // Keyed by group id. Each user goes into its own call, so one failed user does not
            // stop the rest.
            var usersToGroups = new Dictionary<int, List<Guid>>();

            if (!int.TryParse(groupId, out int result))
            {
                return addUsersToGroupResults;
            }

            Group group = GroupManager.GetGroupById(result);
            if (group == null)
            {
                return addUsersToGroupResults;
            }
            // A user is skipped without any error if unknown to identity or to the user store, if
            // they hold a listed role, or if they belong to another tenant. Only users actually
            // added are returned.
            foreach (UserGroupMember user in users)
            {
                MeshIdentityUser identityUser = IdentityWebTools.GetUser(user.UserName);

                if (identityUser == null)
                {
                    continue;
                }

                MeshServersCommon.UserRoleSystem.Models.User haggUser = UserManager.GetUserById(identityUser.Id);

                if (haggUser == null)
                {
                    continue;
                }

                // Do not add to group if user holds any of these roles
                if (UserManager.IsUserInRole(haggUser.UserId, null, new[] { RolesRepository.RoleEnum.GlobalAdministrator, RolesRepository.RoleEnum.TenantAdministrator, RolesRepository.RoleEnum.AccountManager }))
                {
                    continue;
                }

                // Check if new user is from same tenant
                if (haggUser.TenantId != group.TenantId)
                {
                    continue;
                }

                // Overwriting the key means a user whose add failed is not sent again with the
                // next one, even though the dictionary is only renewed after a success.
                usersToGroups[result] = new List<Guid> { haggUser.UserId };

                if (UserManager.AddUsersToGroups(usersToGroups))
                {
                    // The caller's own UserGroupMember object is changed in place and also placed
                    // in the result.
                    user.UserId = haggUser.UserId;
                    addUsersToGroupResults.Add(user);

                    usersToGroups = new Dictionary<int, List<Guid>>();
                }
            }

            return addUsersToGroupResults;
        }

        /// <summary>
        /// Remove user from user group
        /// </summary>
        /// <param name="users">Users data</param>
        /// <param name="groupId">The group identifier.</param>
        /// <returns>Returns Entity of UserGroupMember</returns>
        public List<UserGroupMember> RemoveUserFromUserGroup(List<UserGroupMember> users, string groupId)
        {
            var removeUsersFromGroupResults = new List<UserGroupMember>();
            var usersToGroups = new Dictionary<int, List<Guid>>();

            if (!int.TryParse(groupId, out int result))
            {
                return removeUsersFromGroupResults;
            }

            Group group = GroupManager.GetGroupById(result);
            if (group == null)
            {
                return removeUsersFromGroupResults;
            }

            // The same skip rules as adding apply. Only users actually removed are returned, with
            // UserId filled in.
            foreach (UserGroupMember user in users)
            {
                MeshIdentityUser identityUser = IdentityWebTools.GetUser(user.UserName);

                if (identityUser == null)
                {
                    continue;
                }

                MeshServersCommon.UserRoleSystem.Models.User haggUser = UserManager.GetUserById(identityUser.Id);

                if (haggUser == null)
                {
                    continue;
                }

                // Do not remove from group if user holds any of these roles
                if (UserManager.IsUserInRole(haggUser.UserId, null, new[] { RolesRepository.RoleEnum.GlobalAdministrator, RolesRepository.RoleEnum.TenantAdministrator, RolesRepository.RoleEnum.AccountManager }))
                {
                    continue;
                }

                // Check if new user is from same tenant
                if (haggUser.TenantId != group.TenantId)
                {
                    continue;
                }

                // Overwriting the key keeps a failed removal from being repeated with the next
                // user.
                usersToGroups[result] = new List<Guid> { haggUser.UserId };

                if (UserManager.RemoveUsersFromGroups(usersToGroups))
                {
                    user.UserId = haggUser.UserId;
                    removeUsersFromGroupResults.Add(user);
                    usersToGroups = new Dictionary<int, List<Guid>>();
                }
            }

            return removeUsersFromGroupResults;
        }

        /// <summary>
        /// Gets the group name by group identifier.
        /// </summary>
        /// <param name="groupId">The group identifier.</param>
        /// <returns>returns the group name</returns>
        public string GetGroupNameByGroupId(string groupId)
        {
            // Stays null for a non-numeric id; an unknown group also returns null.
            var groupName = default(string);

            if (int.TryParse(groupId, out int result))
            {
                Group group = GroupManager.GetGroupById(result);
                if (group == null)
                {
                    return null;
                }
                groupName = group.Name;
            }

            return groupName;
        }
    }
}
