/*
 * Provides read, create, update and delete of user groups for the caller's tenant, turning stored
 * `Group` records from `GroupManager` into `UserGroup` API models and back. Each method takes a
 * `CallerUserInfo`; callers other than GlobalAdministrator may only touch groups whose TenantId
 * matches their own. Outcomes come back as an `OperationResult` whose Result is the model on
 * success, or `DbReturn.Nothing`, `DbReturn.Error` or `HttpStatusCode.Forbidden` on failure. On
 * success, Update and Delete overwrite a GlobalAdministrator caller's tenantId with the group's
 * tenant.
 */
using System;
using System.Collections.Generic;
using System.Net;
using MeshInterface;
using MeshServersCommon.code;
using MeshServersCommon.UserRoleSystem.Managers;
using MeshServersCommon.UserRoleSystem.Models;
using MeshServersCommon.UserRoleSystem.Repositories;
using MeshWebCore.WebApi.Helpers;
using MeshWebCore.WebApi.Loggers;
using MeshServersCommon.code.AccessRight.Model;

namespace MeshWebCore.WebApi.Models.Repositories
{
    /// <summary>
    /// Tenant-scoped access to user groups; the class holds no state of its own, so every call goes
    /// straight to the static managers.
    /// </summary>
    public class UserGroupRepository : IUserGroupRepository
    {
        /// <summary>
        /// Gets user groups.
        /// </summary>
        /// <param name="userInfo">Authenticated user data</param>
        public List<UserGroup> GetAll(CallerUserInfo userInfo)
        {
            // Starting with an empty list means a null from the manager yields an empty list
            // rather than null; GetAll has no try, so manager exceptions reach the caller.
            var resultList = new List<UserGroup>();
            var list = GroupManager.GetTenantGroups(userInfo.tenantId);
            if (list == null)
            {
                return resultList;
            }
            // Each stored group is wrapped by the `UserGroup` constructor in the order
            // `GetTenantGroups` returned them.
            list.ForEach(group =>
            {
                resultList.Add(new UserGroup(group));
            });
            return resultList;
        }

        /// <summary>
        /// The lookup runs before the tenant check, so an unknown id gives Nothing and an id from
        /// another tenant gives Forbidden; other exceptions are logged and become Error.
        /// </summary>
        public OperationResult GetById(int userGroupId, CallerUserInfo userInfo)
        {
            try
            {
                Group group = GroupManager.GetGroupById(userGroupId);
                if (group == null)
                {
                    return new OperationResult { Success = false, Result = DbReturn.Nothing };
                }

                // GlobalAdministrator skips the tenant match. Because tenantId is nullable (Add
                // reads `.Value`), a caller with a null tenantId never matches and gets Forbidden.
                if (userInfo.role != RolesRepository.RoleEnum.GlobalAdministrator && group.TenantId != userInfo.tenantId)
                {
                    return new OperationResult { Success = false, Result = HttpStatusCode.Forbidden };
                }

                return new OperationResult { Success = true, Result = new UserGroup(group) };
            }
            catch (Exception exception)
            {
                WebApiLogger.GetNLogger(userInfo.userId).Error(exception, $"Error occurred trying to get the UserGroupId [{userGroupId}] of the TenantId [{userInfo.tenantId}].");
                return new OperationResult { Success = false, Result = DbReturn.Error };
            }
        }

        /// <summary>
        /// The new group always takes the caller's tenant and is marked Valid. `tenantId.Value`,
        /// `Trim()` and `ToInt()` run before the try, so a null tenantId, Name, Description or
        /// AccessRights throws straight to the caller.
        /// </summary>
        public OperationResult Add(UserGroup userGroup, CallerUserInfo userInfo)
        {
            var group = new Group
            {
                Name = userGroup.Name.Trim(),
                TenantId = userInfo.tenantId.Value,
                Description = userGroup.Description.Trim(),
                CreatedOn = DateTime.UtcNow,
                CreatedBy = userInfo.userId,
                ModifiedOn = null,
                ModifiedBy = null,
                Valid = true,
                AccessRights = userGroup.AccessRights.ToInt(),
            };
            
            try
            {
                // Result is parsed as the new GroupId before Success is checked; a Result that is
                // not an integer string throws, is logged by the catch below, and ends in
                // `DbReturn.Error`.
                OperationResult operationResult = GroupManager.AddGroups(new List<Group> { group });
                group.GroupId = Int32.Parse(operationResult.Result.ToString());

                if (operationResult.Success)
                {
                    // Copies the stored values, including the new GroupId and audit fields, back
                    // onto the request model so the response reflects what was saved.
                    userGroup.SetValues(group);
                    return new OperationResult { Success = true, Result = userGroup };
                }
                else
                {
                    // A failed add only logs; control falls through to the shared Error result at
                    // the end.
                    WebApiLogger.GetNLogger(userInfo.userId).Error(new Exception("Unsuccessful call of GroupManager.AddGroups()"), $"Error occurred trying to add the User Group [{userGroup.Name}] to the TenantId [{userInfo.tenantId}].");
                }
            }
            catch (Exception exception)
            {
                WebApiLogger.GetNLogger(userInfo.userId).Error(exception, $"Error occurred trying to add the User Group [{userGroup.Name}] to the TenantId [{userInfo.tenantId}].");
            }
            
            return new OperationResult { Success = false, Result = DbReturn.Error };
        }

        /// <summary>
        /// Saves changes by passing a `Group` that carries the existing GroupId to
        /// `GroupManager.AddGroups`. Unlike Add, Name and Description are stored without trimming.
        /// </summary>
        public OperationResult Update(int userGroupId, UserGroup userGroup, CallerUserInfo userInfo)
        {
            try
            {
                Group existingGroup = GroupManager.GetGroupById(userGroupId);
                if (existingGroup == null)
                {
                    return new OperationResult { Success = false, Result = DbReturn.Nothing };
                }

                // If user is not an ADMIN_MESH_AUTHENTICATION, check if the requested group
                // belongs to the specified TenantId by the caller.
                if (userInfo.role != RolesRepository.RoleEnum.GlobalAdministrator && existingGroup.TenantId != userInfo.tenantId)
                {
                    return new OperationResult { Success = false, Result = HttpStatusCode.Forbidden };
                }

                // The audit stamp is written onto the incoming model so that it is copied into the
                // `Group` built next.
                userGroup.ModifiedOn = DateTime.UtcNow;
                userGroup.ModifiedBy = userInfo.userId;

                // GroupId and TenantId come from the stored record, so the request body cannot
                // move the group to another tenant; CreatedOn and CreatedBy are taken from the
                // request as sent, and Valid is forced to true.
                var group = new Group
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
                    AccessRights = userGroup.AccessRights.ToInt(),
                };
                
                if (GroupManager.AddGroups(new List<Group> { group }).Success)
                {
                    // For ADMIN users, the caller's TenantId is set to the TenantId of the group.
                    if (userInfo.role == RolesRepository.RoleEnum.GlobalAdministrator)
                    {
                        // After a successful save, a GlobalAdministrator's tenantId becomes the
                        // group's tenant.
                        userInfo.tenantId = group.TenantId;
                    }

                    // Returns the stored-form `Group`, not a `UserGroup` as Add does.
                    return new OperationResult { Success = true, Result = group };
                }
                else
                {
                    WebApiLogger.GetNLogger(userInfo.userId).Error(new Exception("Unsuccessful call of GroupManager.AddGroups()"), $"Error occurred trying to update a User Group. Id [{userGroupId}], TenantId [{userInfo.tenantId}].");
                }
            }
            catch (Exception exception)
            {
                WebApiLogger.GetNLogger(userInfo.userId).Error(exception, $"Error occurred trying to update a User Group. Id [{userGroupId}], TenantId [{userInfo.tenantId}].");
            }

            return new OperationResult { Success = false, Result = DbReturn.Error };
        }

        /// <summary>
        /// Three checks run in order before the try: the role must be GlobalAdministrator,
        /// TenantAdministrator or AccountManager; the group must exist; and
        /// non-GlobalAdministrators must share its tenant. Exceptions from `GetGroupById` are
        /// therefore not caught here.
        /// </summary>
        public OperationResult Delete(int userGroupId, CallerUserInfo userInfo)
        {
            if (userInfo.role != RolesRepository.RoleEnum.GlobalAdministrator
                && userInfo.role != RolesRepository.RoleEnum.TenantAdministrator && userInfo.role != RolesRepository.RoleEnum.AccountManager)
            {
                return new OperationResult { Success = false, Result = HttpStatusCode.Forbidden };
            }

            Group group = GroupManager.GetGroupById(userGroupId);
            if (group == null)
            {
                return new OperationResult { Success = false, Result = DbReturn.Nothing };
            }

            // If user is not an ADMIN_MESH_AUTHENTICATION, check if the requested group
            // belongs to the specified TenantId by the caller.
            if (userInfo.role != RolesRepository.RoleEnum.GlobalAdministrator && group.TenantId != userInfo.tenantId)
            {
                return new OperationResult { Success = false, Result = HttpStatusCode.Forbidden };
            }

            try
            {
                // Get users who belong to a User group.
                OperationResult operationResult = UserManager.GetUsersInGroup(group.GroupId);
                // If listing members fails, removal is skipped and deletion is still attempted.
                if (operationResult.Success)
                {
                    // On success the manager's Result is cast to a list of users; a different type
                    // would throw and be logged by the catch.
                    List<MeshServersCommon.UserRoleSystem.Models.User> usersInTheGroup = (List<MeshServersCommon.UserRoleSystem.Models.User>)operationResult.Result;
                    var usersIdList = new List<Guid>();

                    foreach (MeshServersCommon.UserRoleSystem.Models.User user in usersInTheGroup)
                    {
                        usersIdList.Add(user.UserId);
                    }
                    
                    // Remove the users from the User Group.
                    if (usersIdList.Count > 0)
                    {
                        // If members cannot be removed, the group is left in place and Error is
                        // returned without a log entry.
                        if (!UserManager.RemoveUsersFromGroups(new Dictionary<int, List<Guid>> { { group.GroupId, usersIdList } }))
                        {
                            return new OperationResult { Success = false, Result = DbReturn.Error };
                        }
                    }
                }

                if (GroupManager.DeleteGroups(new List<Group> { group }).Success)
                {
                    // For ADMIN users, the caller's TenantId is set to the TenantId of the group.
                    if (userInfo.role == RolesRepository.RoleEnum.GlobalAdministrator)
                    {
                        userInfo.tenantId = group.TenantId;
                    }

                    // The identifier uses the id and name read before deletion, since the record
                    // no longer exists afterwards.
                    return new OperationResult
                    {
                        Success = true,
                        Result = new UserGroupIdentifier() { UserGroupId = group.GroupId, Name = group.Name }
                    };
                }
                else
                {
                    WebApiLogger.GetNLogger(userInfo.userId).Error(new Exception("Unsuccessful call of GroupManager.DeleteGroups()"), $"Error occurred trying to delete a User Group. Id [{userGroupId}], TenantId [{userInfo.tenantId}].");
                }
            }
            catch (Exception exception)
            {
                WebApiLogger.GetNLogger(userInfo.userId).Error(exception, $"Error occurred trying to delete a User Group. Id [{userGroupId}], TenantId [{userInfo.tenantId}].");
            }

            return new OperationResult { Success = false, Result = DbReturn.Error };
        }

    }
}
