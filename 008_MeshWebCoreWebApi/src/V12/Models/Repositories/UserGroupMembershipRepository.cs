/*
 * Maps the user role system's group membership onto the API's UserGroupMember model. Listing
 * members parses the group id, loads the group, checks the optional tenant, then converts each
 * returned user to a name and id pair. Adding and removing walk the requested members one at a
 * time. Each name is resolved through the identity layer and then to a role system user, skipped
 * if it holds an administrative role or belongs to another tenant, and otherwise sent to
 * UserManager on its own. A non-numeric or unknown group id yields an empty list (or null for the
 * name lookup) instead of an error.
 */
using MeshServersCommon.code;
using MeshServersCommon.code.AccessRight.Repository;
using MeshServersCommon.code.DB;
using MeshServersCommon.UserRoleSystem.Managers;
using MeshServersCommon.UserRoleSystem.Repositories;
using MeshWebCore.Identity;
using MeshWebCore.Identity.Managers;
using MeshWebCore.WebApi.Helpers;
using MeshWebCore.WebApi.Loggers;
using MeshWebCore.WebApi.V12.Models.EntityData;
using NLog;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using User = MeshServersCommon.UserRoleSystem.Models.User;
using MeshWebCore.WebApi.Models;

namespace MeshWebCore.WebApi.V12.Models.Repositories
{
    #region Users
    public class UserGroupMembershipRepository : IUserGroupMembershipRepository
    {
        #region Properties
        /// <summary>
        /// Entity context created once per repository instance by the constructor.
        /// </summary>
        private readonly EmaEntityDataModel _dbcontext;
        #endregion

        #region Constructor
        public UserGroupMembershipRepository()
        {
            _dbcontext = new EmaEntityDataModel();

        }
        #endregion


        /// <summary>
        /// GetUserNamesByGroupId method [Get api/usergroups/5/users]
        /// </summary>        
        /// <param name="groupId">The user group Id</param>
        /// <param name="tenantId">The tenant Id</param>
        /// <returns>List<UserGroupMember></returns>
        public List<UserGroupMember> GetUserNamesByGroupId(string groupId, Guid? tenantId)
        {
            // Accumulates the result and is returned empty for a non-numeric id, an unknown group,
            // a tenant mismatch or a group with no users.
            List<UserGroupMember> card = new List<UserGroupMember>();
            if (Int32.TryParse(groupId, out var groupIdInt))
            {
                var groups = GroupManager.GetGroupById(groupIdInt);
                if (groups == null)
                {
                    return card;
                }

                // A null tenantId skips the tenant check, so any existing group can be listed; a
                // non-null tenantId must equal the group's tenant.
                if (tenantId != null && groups.TenantId != tenantId)
                {
                    return card;
                }
                var result = UserManager.GetUsersInGroup(groupIdInt);
                // A failure whose message contains "no users found", in any letter case, means an
                // empty group and returns the empty list. Any other failure throws with the
                // manager's message.
                if (!result.Success && result.Message != null && result.Message.ToLower().Contains("no users found"))
                { 
                    return card;
                }
                if (!result.Success)
                {
                    throw new Exception(result.Message);
                }

                ((List<User>)result.Result).ForEach(item =>
                {
                    // result.Result is cast to a List of role system users, and each user is
                    // copied into a name and id pair.
                    card.Add(new UserGroupMember()
                    {
                        UserName = item.Name,
                        UserId = item.UserId
                    });
                });
            }

            return card;
        }

        /// <summary>
        /// AddUserToUserGroup method [POST api/usergroups/5/users]
        /// </summary>        
        /// <param name="users">The list of mesh users to be added to the group</param>
        /// <param name="groupId">The group Id</param>
        /// <returns>List<UserGroupMember></returns>
        public List<UserGroupMember> AddUserToUserGroup(List<UserGroupMember> users, string groupId)
        {
            List<UserGroupMember> successfulUsers = new List<UserGroupMember>();
            var addUsersToGroupIds = new Dictionary<int, List<Guid>>();
            // Non-numeric or unknown group ids return an empty list, so callers cannot tell a bad
            // id from members that were all rejected.
            if (!Int32.TryParse(groupId, out var groupIdInt))
            {
                return successfulUsers;
            }
         var targetGroup = GroupManager.GetGroupById(groupIdInt);
            if (targetGroup == null)
            {
                return successfulUsers;
            }
            // Rejected or failed members are simply absent from the returned list. The caller
            // finds them by comparing the input with the output.
            foreach (var userModel in users)
            {

                // Two lookups are needed: the identity user by name supplies the Id, which is then
                // used to load the role system user that carries tenant and role data.
                var user = IdentityWebTools.GetUser(userModel.UserName);
                if (user == null)
                    continue;

                var userManagement = UserManager.GetUserById(user.Id);
                if (userManagement == null)
                    continue;

                // Users holding GlobalAdministrator, TenantAdministrator or AccountManager are
                // never added. The null second argument is passed as it is.
                if (UserManager.IsUserInRole(userManagement.UserId, null, new[] {
                    RolesRepository.RoleEnum.GlobalAdministrator, RolesRepository.RoleEnum.TenantAdministrator,
                    RolesRepository.RoleEnum.AccountManager }))
                    continue;

                //Make sure the user belongs to the same tenant as the target group
                if (userManagement.TenantId == null || userManagement.TenantId != targetGroup.TenantId)
                    continue;
                
                // The dictionary holds one key, the group id, mapped to a one-user list, so each
                // eligible user costs a separate AddUsersToGroups call; three eligible users mean
                // three calls.
                addUsersToGroupIds[groupIdInt] = new List<Guid> { userManagement.UserId };
                if (UserManager.AddUsersToGroups(addUsersToGroupIds))
                {
                    // The caller's model object is changed in place: its UserId is filled from the
                    // role system user before it is returned.
                    userModel.UserId = userManagement.UserId;
                    successfulUsers.Add(userModel);
                    // A fresh dictionary is used after a success. After a failure the indexer at
                    // the top of the next iteration overwrites the same key anyway.
                    addUsersToGroupIds = new Dictionary<int, List<Guid>>();
                }

            }

            return successfulUsers;
        }

        /// <summary>
        /// RemoveUserFromUserGroup method [DELETE api/usergroups/5/users/3]
        /// </summary>   
        /// <param name="users">The list of mesh users to be removed from the group</param>
        /// <param name="groupId">The group Id</param>
        /// <returns>List<UserGroupMember></returns>
        public List<UserGroupMember> RemoveUserFromUserGroup(List<UserGroupMember> users, string groupId)
        {
            List<UserGroupMember> successfulUsers = new List<UserGroupMember>();
            var removeUsersFromGroupsIds = new Dictionary<int, List<Guid>>();
            // Same early exits as AddUserToUserGroup: a non-numeric id or an unknown group returns
            // an empty list.
            if (!Int32.TryParse(groupId, out var groupIdInt))
            {
                return successfulUsers;
            }
            var targetGroup = GroupManager.GetGroupById(groupIdInt);
            if (targetGroup == null)
            {
                return successfulUsers;
            }
            foreach (var userModel in users)
            {
                var user = IdentityWebTools.GetUser(userModel.UserName);
                if (user == null)
                    continue;


                //Make sure the user belongs to the same tenant as the target group
                var userManagement = UserManager.GetUserById(user.Id);
                if (userManagement == null)
                    continue;

                // Administrative users are never removed, mirroring the rule used when adding.
                if (UserManager.IsUserInRole(userManagement.UserId, null, new[] { RolesRepository.RoleEnum.GlobalAdministrator,
                        RolesRepository.RoleEnum.TenantAdministrator, RolesRepository.RoleEnum.AccountManager }))
                    continue;

                if (userManagement.TenantId == null || userManagement.TenantId != targetGroup.TenantId)
                    continue;

                // One user per RemoveUsersFromGroups call, keyed by the group id, as in
                // AddUserToUserGroup.
                removeUsersFromGroupsIds[groupIdInt] = new List<Guid> { userManagement.UserId };

                if (UserManager.RemoveUsersFromGroups(removeUsersFromGroupsIds))
                {
                    // Only users the manager reports as removed are returned, each with UserId
                    // filled in on the caller's object.
                    userModel.UserId = userManagement.UserId;
                    successfulUsers.Add(userModel);
                    removeUsersFromGroupsIds = new Dictionary<int, List<Guid>>();
                }
            }

            return successfulUsers;
        }

        /// <summary>
        /// GetGroupNameByGroupId method 
        /// </summary>   
        ///
        /// <param name="groupId">The group Id</param>
        /// <returns>string</returns>
        public string GetGroupNameByGroupId(string groupId)
        {
            string card = null;
            // Returns null when the id is not numeric or no group has that id; otherwise it
            // returns the group's Name.
            if (Int32.TryParse(groupId, out var groupIdInt))
            {
                var groups = GroupManager.GetGroupById(groupIdInt);
                if(groups == null)
                {
                    return null;
                }
                card= groups.Name;
            }
            return card;
        }
    }
    #endregion
}
