/*
 * Forwards user, role and group operations to the static UserManager, and access-right queries to
 * an EndpointGroupManager instance, behind IUserManagerWrapper. Manager calls that return a result
 * object are unwrapped: on success the payload is cast to the expected list, and on failure the
 * manager's message is thrown as a plain Exception, so callers get either data or an exception.
 * IsUserAllowedToGetTargetUser is the only method that decides anything locally, by comparing the
 * tenants and role ranks of the two users.
 */
using MeshServersCommon.code.AccessRight.Manager;
using MeshServersCommon.UserRoleSystem.Managers;
using MeshServersCommon.UserRoleSystem.Models;
using System;
using System.Collections.Generic;
using System.Web;
using static MeshServersCommon.UserRoleSystem.Repositories.AllowedActionsRepository;

namespace MeshWebCore.WebApi.UserRoleWrappers
{
    public class UserManagerWrapper : IUserManagerWrapper
    {
        /// <summary>
        /// Built once per wrapper with a null argument and shared by both rights queries below.
        /// </summary>
        private readonly IEndpointGroupManager _endpointGroupManager = new EndpointGroupManager(null);
        public Role GetRoleByUserId(Guid userId)
        {
            return MeshServersCommon.UserRoleSystem.Managers.UserManager.GetTenantRolesForUser(userId);
        }

        public User GetUserById(Guid userId)
        {
            return MeshServersCommon.UserRoleSystem.Managers.UserManager.GetUserById(userId);
        }

        public List<User> AddUsers(List<User> users)
        {
            var result = MeshServersCommon.UserRoleSystem.Managers.UserManager.AddUsers(users);
            // On success, the as cast yields null rather than throwing if the payload is not a
            // List<User>.
            if (result.Success)
            {
                return result.Result as List<User>;
            }
            throw new Exception(result.Message);
        }

        public List<User> UpdateUsers(List<User> users)
        {
            // Unwrapped the same way as AddUsers, with the same null-on-wrong-type cast.
            var result = MeshServersCommon.UserRoleSystem.Managers.UserManager.UpdateUsers(users);
            if (result.Success)
            {
                return result.Result as List<User>;
            }
            throw new Exception(result.Message);
        }

        /// <summary>
        /// The int keys and their Guid lists are passed unchanged to the manager; nothing is
        /// returned, and a failed result throws with its message.
        /// </summary>
        public void UpdateUsersInRoles(Dictionary<int, List<Guid>> usersInRoles)
        {
            var result = MeshServersCommon.UserRoleSystem.Managers.UserManager.UpdateUsersInRoles(usersInRoles);
            if (!result.Success)
            {
                throw new Exception(result.Message);
            }
        }

        /// <summary>
        /// Unlike the other mutating calls, failure here is reported through the returned bool
        /// rather than an exception.
        /// </summary>
        public bool RemoveUsersFromGroups(Dictionary<int, List<Guid>> usersInGroups)
        {
            return MeshServersCommon.UserRoleSystem.Managers.UserManager.RemoveUsersFromGroups(usersInGroups);
        }

        public List<Group> GetUserGroups(Guid userId)
        {
            return MeshServersCommon.UserRoleSystem.Managers.UserManager.GetUserGroups(userId);
        }

        public void DeleteUsers(List<User> users)
        {
            var result = MeshServersCommon.UserRoleSystem.Managers.UserManager.DeleteUsers(users);
            if (!result.Success)
            {
                throw new Exception(result.Message);
            }
        }

        public bool CheckUserManagementPermissions(User callingUser, Role callingUserRole, User targetUser, Role targetUserRole, AllowedActionsEnum requestedAction)
        {
            return MeshServersCommon.UserRoleSystem.Managers.UserManager.CheckUserManagementPermissions(callingUser, callingUserRole, targetUser, targetUserRole, requestedAction);
        }

        /// <summary>
        /// Queries by endpoint id with the third argument fixed to false; the mesh variant below
        /// uses the endpoint-group lookup instead.
        /// </summary>
        public int GetRightsByUserIdNodeId (Guid userId, byte[] nodeId)
        {
            return  _endpointGroupManager.GetRightByUserIdAndEndpointId(userId, nodeId, false);
        }

        public int GetRightsByUserIdMeshId(Guid userId, byte[] meshId)
        {
            return _endpointGroupManager.GetRightByUserIdAndEndpointGroupId(userId, meshId);
        }

        /// <summary>
        /// All four arguments are required, and a null one throws ArgumentNullException naming it
        /// before any rule runs. Within one tenant a lower SysRoleId ranks higher and equal ranks
        /// pass: a caller with rank 1 may get targets with rank 1 or 2 but not 0.
        /// </summary>
        public bool IsUserAllowedToGetTargetUser(User callingUser, Role callingUserRole, User targetUser, Role targetUserRole)
        {
            if (callingUser == null)
            {
                throw new ArgumentNullException(nameof(callingUser));
            }
            if (callingUserRole == null)
            {
                throw new ArgumentNullException(nameof(callingUserRole));
            }
            if (targetUser == null)
            {
                throw new ArgumentNullException(nameof(targetUser));
            }
            if (targetUserRole == null)
            {
                throw new ArgumentNullException(nameof(targetUserRole));
            }

            // Administrators can review all users
            if (callingUserRole.SysRoleId == 0)
            {
                // This is checked before tenants are compared, so SysRoleId 0 reaches users of any
                // tenant.
                return true;
            }
            else // callingUser is not an Administrator
            {
                // Target user must be in the same tenant as the calling user
                if (callingUser.TenantId == targetUser.TenantId)
                {
                    // Calling user is higher role, so can check target user
                    return callingUserRole.SysRoleId <= targetUserRole.SysRoleId;

                }
                else 
                {
                    // A non-administrator never gets a user of another tenant, whatever the two
                    // ranks are.
                    return false;
                }
                
            }
        }
    }
}
