/*
 * Reads and changes which users belong to a user group, working through the static GroupManager
 * and UserManager of the role system and the identity store. Each method takes the group id as a
 * string. If the id isn't an integer or the group doesn't exist, the method returns an empty list
 * or a null name instead of failing. Adding and removing resolve each requested user name to an
 * identity user and then to a role-system user. They skip users holding protected administrator
 * roles and users of another tenant, and call the manager one user at a time, so the returned list
 * holds just the users that went through.
 */
using MeshServersCommon.UserRoleSystem.Managers;
using MeshServersCommon.UserRoleSystem.Repositories;
using MeshWebCore.Identity;
using MeshWebCore.Identity.Models;
using MeshWebCore.WebApi.Models;
using MeshWebCore.WebApi.V13.Models.EntityData;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;

namespace MeshWebCore.WebApi.V13.Models.Repositories
{
    public class UserGroupMembershipRepository : IUserGroupMembershipRepository
    {

        private readonly EmaEntityDataModel _dbcontext;
        
        public UserGroupMembershipRepository()
        {
            _dbcontext = new EmaEntityDataModel();
        }

        /// <summary>
        /// A null tenantId skips the tenant match. A non-null tenantId that differs from the
        /// group's gives an empty list, the same as an unknown group, so callers cannot tell the
        /// two cases apart.
        /// </summary>
        public List<UserGroupMember> GetUserNamesByGroupId(string groupId, Guid? tenantId)
        {
            var users = new List<UserGroupMember>();

            if (Int32.TryParse(groupId, out int iGroupId))
            {
                var group = MeshServersCommon.UserRoleSystem.Managers.GroupManager.GetGroupById(iGroupId);
                if (group == null)
                {
                    return users;
                }

                if (tenantId != null && group.TenantId != tenantId)
                {
                    return users;
                }

                MeshServersCommon.code.OperationResult result = MeshServersCommon.UserRoleSystem.Managers.UserManager.GetUsersInGroup(iGroupId);
                // The "no users found" message marks an empty group, not an error. The
                // case-insensitive match depends on the manager's wording. Any other failure is
                // thrown for the caller to report.
                if(result.Success == false && result.Message != null && result.Message.ToLower().Contains("no users found"))
                {
                    return users;
                }
                if (result.Success == false)
                {
                    // This is a plain Exception carrying the manager's message, and nothing in
                    // this method catches it.
                    throw new Exception(result.Message);
                }

                ((List<MeshServersCommon.UserRoleSystem.Models.User>)result.Result).ForEach(item =>
                {
                    users.Add(new UserGroupMember
                    {
                        UserName = item.Name,
                        UserId = item.UserId
                    });
                });
            }
            return users;
        }

        /// <summary>
        /// Failures for single users are silent. A user is left out of the returned list if the
        /// name is unknown, the role-system record is missing, a protected role is held, the tenant
        /// is null or differs from the group's, or the manager returns false. A null users list
        /// throws in the foreach.
        /// </summary>
        public List<UserGroupMember> AddUserToUserGroup(List<UserGroupMember> users, string groupId)
        {
            var addedUsers = new List<UserGroupMember>();
            var usersByGroup = new Dictionary<int, List<Guid>>();
            int iGroupId;
            if (!Int32.TryParse(groupId, out iGroupId))
            {
                return addedUsers;
            }

            var group = MeshServersCommon.UserRoleSystem.Managers.GroupManager.GetGroupById(iGroupId);
            if (group == null)
            {
                return addedUsers;
            }

            foreach (var user in users)
            {
                MeshIdentityUser identityUser = IdentityWebTools.GetUser(user.UserName);
                if (identityUser != null)
                {
                    MeshServersCommon.UserRoleSystem.Models.User emaUser = MeshServersCommon.UserRoleSystem.Managers.UserManager.GetUserById(identityUser.Id);
                    // Global administrator, tenant administrator and account manager accounts are
                    // never put into or taken out of groups here.
                    if (emaUser != null && !(MeshServersCommon.UserRoleSystem.Managers.UserManager.IsUserInRole(emaUser.UserId, null, new[] { RolesRepository.RoleEnum.GlobalAdministrator, RolesRepository.RoleEnum.TenantAdministrator, RolesRepository.RoleEnum.AccountManager })))
                    {
                        // A user with no tenant is never added.
                        if (emaUser.TenantId != null && emaUser.TenantId == group.TenantId)
                        {
                            // Only one key and one user are involved here. The key is overwritten
                            // on each pass, and the dictionary is replaced after each success, so
                            // every manager call carries only the current user.
                            usersByGroup[iGroupId] = new List<Guid>() { emaUser.UserId };
                            if (MeshServersCommon.UserRoleSystem.Managers.UserManager.AddUsersToGroups(usersByGroup))
                            {
                                // The caller's UserGroupMember object is changed in place to hold
                                // the resolved id, and that same object goes into the returned
                                // list.
                                user.UserId = emaUser.UserId;
                                addedUsers.Add(user);
                                usersByGroup = new Dictionary<int, List<Guid>>();
                            }
                        }
                    }
                }
            }
            return addedUsers;
        }

        /// <summary>
        /// Follows AddUserToUserGroup step for step but calls RemoveUsersFromGroups. The same
        /// protected-role and tenant rules apply, so such users are skipped here as well.
        /// </summary>
        public List<UserGroupMember> RemoveUserFromUserGroup(List<UserGroupMember> users, string groupId)
        {
            var usersRemoved = new List<UserGroupMember>();
            var usersByGroup = new Dictionary<int, List<Guid>>();
            int iGroupId;
            if (!Int32.TryParse(groupId, out iGroupId))
            {
                return usersRemoved;
            }

            var group = MeshServersCommon.UserRoleSystem.Managers.GroupManager.GetGroupById(iGroupId);
            if (group == null)
            {
                return usersRemoved;
            }

            foreach (var user in users)
            {
                MeshIdentityUser identityUser = IdentityWebTools.GetUser(user.UserName);
                if (identityUser != null)
                {
                    MeshServersCommon.UserRoleSystem.Models.User emaUser = MeshServersCommon.UserRoleSystem.Managers.UserManager.GetUserById(identityUser.Id);
                    if (emaUser != null && !(MeshServersCommon.UserRoleSystem.Managers.UserManager.IsUserInRole(emaUser.UserId, null, new[] { RolesRepository.RoleEnum.GlobalAdministrator, RolesRepository.RoleEnum.TenantAdministrator, RolesRepository.RoleEnum.AccountManager })))
                    {
                        if (emaUser.TenantId != null && emaUser.TenantId == group.TenantId)
                        {
                            usersByGroup[iGroupId] = new List<Guid>() { emaUser.UserId };
                            if (MeshServersCommon.UserRoleSystem.Managers.UserManager.RemoveUsersFromGroups(usersByGroup))
                            {
                                user.UserId = emaUser.UserId;
                                usersRemoved.Add(user);
                                usersByGroup = new Dictionary<int, List<Guid>>();
                            }
                        }
                    }
                }
            }
            return usersRemoved;
        }

        /// <summary>
        /// Returns null for an id that isn't an integer or for an unknown group; otherwise it
        /// returns the group's Name. There is no tenant check.
        /// </summary>
        public string GetGroupNameByGroupId(string groupId)
        {
            string name = null;
            if (Int32.TryParse(groupId, out int igroupId))
            {
                var group = MeshServersCommon.UserRoleSystem.Managers.GroupManager.GetGroupById(igroupId);
                if (group == null)
                {
                    return name;
                }
                name = group.Name;
            }

            return name;
        }

    }
}
