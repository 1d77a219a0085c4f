/*
 * Serves create, read, update and delete for user groups by wrapping GroupManager and UserManager.
 * Most methods return an OperationResult whose Result holds either the payload or a status marker:
 * DbReturn.Nothing, DbReturn.Error or HttpStatusCode.Forbidden. Callers therefore branch on
 * Success and on the type of Result. A caller who is not a GlobalAdministrator may only touch
 * groups of their own tenant. After a successful update or delete by a global administrator, the
 * shared CallerUserInfo's tenantId is overwritten with the group's tenant. Updates go through
 * AddGroups with the existing GroupId, and delete first detaches every member before deleting the
 * group.
 */
using MeshServersCommon.code;
using MeshServersCommon.UserRoleSystem.Managers;
using MeshServersCommon.UserRoleSystem.Models;
using MeshServersCommon.UserRoleSystem.Repositories;
using MeshWebCore.WebApi.Helpers;
using MeshWebCore.WebApi.Loggers;
using MeshWebCore.WebApi.V12.Models.EntityData;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Web;
using System.Data.Entity;
using Group = MeshServersCommon.UserRoleSystem.Models.Group;
using User = MeshServersCommon.UserRoleSystem.Models.User;
using MeshInterface;
using MeshWebCore.WebApi.Models;
using MeshServersCommon.code.AccessRight.Model;

namespace MeshWebCore.WebApi.V12.Models.Repositories
{
    #region UserGroups
    /// <inheritdoc />
    public class UserGroupRepository : IUserGroupRepository
    {
        /// <inheritdoc />
        public UserGroupRepository()
        {
        }

        /// <summary>
        /// GetAll method [GET api/usergroups]
        /// </summary>        
        /// <param name="userInfo">The user information retrieved from http context</param>
        /// <returns>List<UserGroup></returns>
        public List<UserGroup> GetAll(CallerUserInfo userInfo)
        {
            List<UserGroup> userGroups = new List<UserGroup>();
            // Lists only the groups of the caller's tenant, with no role check. A null list from
            // the manager becomes an empty list.
            var groups = GroupManager.GetTenantGroups(userInfo.tenantId);

            if (groups == null)
            {
                return userGroups;
            }

            groups.ForEach(group =>
            {
                userGroups.Add(new UserGroup(group));
            });

            return userGroups;
        }

        /// <summary>
        /// GetById method [GET api/usergroups/{id}]
        /// </summary>        
        /// <param name="userGroupId">The user group to retrieve</param>
        /// <param name="userInfo">The user information retrieved from http context</param>
        /// <returns>OperationResult</returns>
        public OperationResult GetById(int userGroupId, CallerUserInfo userInfo)
        {            
            try
            {
                // Any exception from the lookup or mapping is logged and returned as
                // DbReturn.Error instead of propagating.
                var group = GroupManager.GetGroupById(userGroupId);
                if (group == null)
                {
                    return new OperationResult() { Success = false, Result = DbReturn.Nothing };
                }

                // Global administrators may read any tenant's group. Everyone else gets Forbidden
                // for a group outside their tenant.
                if (userInfo.role != RolesRepository.RoleEnum.GlobalAdministrator && group.TenantId != userInfo.tenantId)
                {
                    return new OperationResult() { Success = false, Result = System.Net.HttpStatusCode.Forbidden };
                }

                return new OperationResult()
                { 
                    Success = true,
                    Result = new UserGroup(group)
                };
            }
            catch (Exception ex)
            {
                WebApiLogger.GetNLogger(userInfo.userId).Error(ex, $"Error occurred trying to get the UserGroupId [{userGroupId}] of the TenantId [{userInfo.tenantId}].");
                return new OperationResult() { Success = false, Result = DbReturn.Error };
            }
        }

        /// <summary>
        /// Add method [PUT api/usergroups/{groupname}]
        /// </summary>        
        /// <param name="userGroup">The user group to add</param>
        /// <param name="userInfo">The user information retrieved from http context</param>
        public OperationResult Add(UserGroup userGroup, CallerUserInfo userInfo)
        {
            // Built before the try block, so a null Name, Description or AccessRights, or a caller
            // without a tenant (the Guid? cast), throws to the caller instead of returning
            // DbReturn.Error. Name and Description are trimmed.
            Group group = new Group()
            {
                Name = userGroup.Name.Trim(),
                TenantId = (Guid)userInfo.tenantId,
                Description = userGroup.Description.Trim(),
                CreatedOn = DateTime.UtcNow,
                CreatedBy = userInfo.userId,
                ModifiedOn = null,
                ModifiedBy = null,
                Valid = true,
                AccessRights = userGroup.AccessRights.ToInt()
            };
            try
            {
                var result = GroupManager.AddGroups(new List<Group>() { group });
                // result.Result is parsed as the new group id before Success is checked. A value
                // that does not parse throws and ends up as DbReturn.Error through the catch.
                group.GroupId = Int32.Parse(result.Result.ToString());

                if (result.Success)
                {
                    // Copies the stored group's values back onto the request model, which is then
                    // returned as the result.
                    userGroup.SetValues(group);
                    return new OperationResult()
                    {
                        Success = true,
                        Result = userGroup
                    };
                }
                else
                {
                    WebApiLogger.GetNLogger(userInfo.userId).Error(new Exception("Unsuccessful call of GroupManager.AddGroups()"), $"Error occurred trying to add the User Group [{userGroup.Name}] to the TenantId [{userInfo.tenantId}].");
                    return new OperationResult() { Success = false, Result = DbReturn.Error };
                }
            }
            catch (Exception ex)
            {
                WebApiLogger.GetNLogger(userInfo.userId).Error(ex, $"Error occurred trying to add the User Group [{userGroup.Name}] to the TenantId [{userInfo.tenantId}].");
                return new OperationResult() { Success = false, Result = DbReturn.Error };
            }
        }

        /// <summary>
        /// Update method [POST api/usergroups/{id}]
        /// </summary>        
        /// <param name="userGroupId">The user group to update</param>
        /// <param name="userGroup">The new user group information</param>
        /// <param name="userInfo">The user information retrieved from http context</param>
        public OperationResult Update(int userGroupId, UserGroup userGroup, CallerUserInfo userInfo)
        {
            try
            {
                var existingGroup = GroupManager.GetGroupById(userGroupId);
                if (existingGroup == null)
                {
                    return new OperationResult() { Success = false, Result = DbReturn.Nothing };
                }

                if (userInfo.role != RolesRepository.RoleEnum.GlobalAdministrator && existingGroup.TenantId != userInfo.tenantId)
                {
                    return new OperationResult() { Success = false, Result = System.Net.HttpStatusCode.Forbidden };
                }

                // Modification stamps are written onto the caller's model first and then copied
                // into the group. CreatedOn and CreatedBy come from the request model, not the
                // stored group.
                userGroup.ModifiedOn = DateTime.UtcNow;
                userGroup.ModifiedBy = userInfo.userId;

                // TenantId and GroupId come from the stored group, so an update can never move a
                // group to another tenant. Name and Description are not trimmed here, unlike in
                // Add.
                var group = new Group()
                {
                    GroupId = existingGroup.GroupId,
                    Name = userGroup.Name,
                    TenantId = existingGroup.TenantId,
                    Description = userGroup.Description,
                    CreatedOn = userGroup.CreatedOn,
                    CreatedBy = userGroup.CreatedBy,
                    ModifiedOn = userGroup.ModifiedOn,
                    ModifiedBy = userGroup.ModifiedBy,
                    Valid = true,
                    AccessRights = userGroup.AccessRights.ToInt()
                };

                // The update is carried out by handing AddGroups a group that already has the
                // existing GroupId.
                var result = GroupManager.AddGroups(new List<Group>() { group });

                if(result.Success)
                {
                    if (userInfo.role == RolesRepository.RoleEnum.GlobalAdministrator)
                    {
                        // The caller's shared userInfo is changed: for a global administrator its
                        // tenantId becomes the group's tenant, and any later reader of the same
                        // object sees that value.
                        userInfo.tenantId = group.TenantId;
                    }
                    return new OperationResult() { Success = true, Result = group };
                }
                else
                {
                    WebApiLogger.GetNLogger(userInfo.userId).Error(new Exception("Unsuccessful call of GroupManager.AddGroups()"), $"Error occurred trying to update a User Group. Id [{userGroupId}], TenantId [{userInfo.tenantId}].");
                    return new OperationResult() { Success = false, Result = DbReturn.Error };
                }
            }
            catch (Exception ex)
            {
                WebApiLogger.GetNLogger(userInfo.userId).Error(ex, $"Error occurred trying to update a User Group. Id [{userGroupId}], TenantId [{userInfo.tenantId}].");
                return new OperationResult() { Success = false, Result = DbReturn.Error };
            }
        }

        /// <summary>
        /// Delete method [DELETE api/usergroups/{id}]
        /// </summary>        
        /// <param name="userGroupId">The user group to delete</param>
        /// <param name="userInfo">The user information retrieved from http context</param>
        public OperationResult Delete(int userGroupId, CallerUserInfo userInfo)
        {
            // Only GlobalAdministrator, TenantAdministrator and AccountManager may delete. This
            // role gate runs before the group lookup, so other roles get Forbidden even for ids
            // that do not exist.
            if (userInfo.role != RolesRepository.RoleEnum.GlobalAdministrator && userInfo.role != RolesRepository.RoleEnum.TenantAdministrator && userInfo.role != RolesRepository.RoleEnum.AccountManager)
            {
                return new OperationResult() { Success = false, Result = System.Net.HttpStatusCode.Forbidden };
            }

            var userGroup = GroupManager.GetGroupById(userGroupId);
            if (userGroup == null)
            {
                return new OperationResult() { Success = false, Result = DbReturn.Nothing };
            }

            // Outside the global administrator role, the group must belong to the caller's tenant.
            if (userInfo.role != RolesRepository.RoleEnum.GlobalAdministrator && userGroup.TenantId != userInfo.tenantId)
            {
                return new OperationResult() { Success = false, Result = System.Net.HttpStatusCode.Forbidden };
            }

            try
            {
                // When GetUsersInGroup reports failure (for example an empty group), membership
                // removal is skipped and deletion goes ahead.
                var result = UserManager.GetUsersInGroup(userGroup.GroupId);
                if (result.Success)
                {
                    var users = (List<User>)result.Result;
                    List<Guid> userIds = new List<Guid>();
                    foreach (var user in users)
                    {
                        userIds.Add(user.UserId);
                    }
                    if (userIds.Count > 0)
                    {
                        // All member ids are removed in one call under the group's key. If it
                        // fails, the group is kept and DbReturn.Error is returned without logging.
                        if (!UserManager.RemoveUsersFromGroups(new Dictionary<int, List<Guid>>() { { userGroup.GroupId, userIds } }))
                        {
                            return new OperationResult() { Success = false, Result = DbReturn.Error };
                        }
                    }
                }

                // The group object loaded above is passed to DeleteGroups, and its id and name are
                // echoed back in the success result.
                if (GroupManager.DeleteGroups(new List<Group>() { userGroup }).Success)
                {
                    if (userInfo.role == RolesRepository.RoleEnum.GlobalAdministrator)
                    {
                        userInfo.tenantId = userGroup.TenantId;
                    }
                    return new OperationResult()
                    {
                        Success = true,
                        Result = new UserGroupIdentifier()
                        {
                            UserGroupId = userGroup.GroupId,
                            Name = userGroup.Name
                        }
                    };
                }
                else
                {
                    WebApiLogger.GetNLogger(userInfo.userId).Error(new Exception("Unsuccessful call of GroupManager.DeleteGroups()"), $"Error occurred trying to delete a User Group. Id [{userGroupId}], TenantId [{userInfo.tenantId}].");
                    return new OperationResult() { Success = false, Result = DbReturn.Error };
                }
            }
            catch (Exception ex)
            {
                WebApiLogger.GetNLogger(userInfo.userId).Error(ex, $"Error occurred trying to delete a User Group. Id [{userGroupId}], TenantId [{userInfo.tenantId}].");
                return new OperationResult() { Success = false, Result = DbReturn.Error };
            }
        }
    }
    #endregion
}
