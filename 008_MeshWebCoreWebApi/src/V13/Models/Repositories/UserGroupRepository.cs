/*
 * Creates, reads, updates and deletes user groups in the role system for a calling user, through
 * the static GroupManager and UserManager. Each method that works on a single group looks it up
 * first, returns DbReturn.Nothing if it is missing, and applies the tenant rule before touching
 * data. Manager failures and caught exceptions are logged under the caller's user id and reported
 * as DbReturn.Error. When Update and Delete succeed for a GlobalAdministrator, they change the
 * CallerUserInfo that was passed in, so that object carries state back to the caller.
 */
using MeshInterface;
using MeshServersCommon.code;
using MeshServersCommon.code.AccessRight.Model;
using MeshServersCommon.UserRoleSystem.Managers;
using MeshServersCommon.UserRoleSystem.Repositories;
using MeshWebCore.WebApi.Frameworks.AmtApiStack;
using MeshWebCore.WebApi.Helpers;
using MeshWebCore.WebApi.Loggers;
using MeshWebCore.WebApi.Models;
using System;
using System.Collections.Generic;
using System.Net;

namespace MeshWebCore.WebApi.V13.Models.Repositories
{
    /// <summary>
    /// Tenant isolation rule: the GlobalAdministrator role may act on any tenant's group, while other
    /// roles act only on groups of their own tenant. Result holds a DbReturn code, an
    /// HttpStatusCode or the payload, so callers must inspect its type.
    /// </summary>
    public class UserGroupRepository : IUserGroupRepository
    {

        public UserGroupRepository()
        {
        }

        /// <summary>
        /// Lists only the groups of userInfo.tenantId, with no GlobalAdministrator exception here.
        /// A null list from the manager gives an empty list.
        /// </summary>
        public List<UserGroup> GetAll(CallerUserInfo userInfo)
        {
            var userGroups = new List<UserGroup>();

            var groups = MeshServersCommon.UserRoleSystem.Managers.GroupManager.GetTenantGroups(userInfo.tenantId);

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
        /// The possible outcomes are: a missing group gives DbReturn.Nothing; another tenant's
        /// group, for a caller who is not GlobalAdministrator, gives HttpStatusCode.Forbidden; a
        /// found group gives Success with a UserGroup built from it; and any exception is logged
        /// and gives DbReturn.Error.
        /// </summary>
        public OperationResult GetById(int userGroupId, CallerUserInfo userInfo)
        {
            try
            {
                var group = MeshServersCommon.UserRoleSystem.Managers.GroupManager.GetGroupById(userGroupId);
                if (group == null)
                {
                    return new OperationResult()
                    {
                        Success = false,
                        Result = DbReturn.Nothing
                    };
                }

                // GlobalAdministrator skips the tenant match. Every other role gets Forbidden for a
                // group outside its tenant.
                if (userInfo.role != RolesRepository.RoleEnum.GlobalAdministrator && group.TenantId != userInfo.tenantId)
                {
                    return new OperationResult()
                    {
                        Success = false,
                        Result = HttpStatusCode.Forbidden
                    };
                }
                return new OperationResult()
                {
                    Success = true,
                    Result = new UserGroup(group)
                };
            }
            catch (Exception e)
            {
                // The exception is swallowed after logging, and control falls through to the Error
                // result below.
                WebApiLogger.GetNLogger(userInfo.userId).Error(e, $"Error occurred trying to get the UserGroupId [{userGroupId}] of the TenantId [{userInfo.tenantId}].");
            }
            return new OperationResult()
            {
                Success = false,
                Result = DbReturn.Error
            };
        }

        /// <summary>
        /// The group is built before the try. A null tenantId makes the Guid cast throw, and a null
        /// Name or Description makes Trim throw; these exceptions reach the caller instead of
        /// becoming DbReturn.Error. The new group always goes into the caller's own tenant,
        /// whatever the role.
        /// </summary>
        public OperationResult Add(UserGroup userGroup, CallerUserInfo userInfo)
        {
            var groupToAdd = new MeshServersCommon.UserRoleSystem.Models.Group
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
                var operationResult = MeshServersCommon.UserRoleSystem.Managers.GroupManager.AddGroups(new List<MeshServersCommon.UserRoleSystem.Models.Group>() { groupToAdd });
                // The new id is parsed from operationResult.Result before Success is read. So a
                // Result that is null or not an integer string throws, and the catch below turns
                // it into DbReturn.Error.
                groupToAdd.GroupId = Int32.Parse(operationResult.Result.ToString());
                if (operationResult.Success)
                {
                    // userGroup.SetValues receives the stored group with its new GroupId, and that
                    // same userGroup object is returned as the payload.
                    userGroup.SetValues(groupToAdd);
                    return new OperationResult()
                    {
                        Success = true,
                        Result = userGroup
                    };
                }
                else
                {
                    WebApiLogger.GetNLogger(userInfo.userId).Error(new Exception("Unsuccessful call of GroupManager.AddGroups()"), $"Error occurred trying to add the User Group [{userGroup.Name}] to the TenantId [{userInfo.tenantId}].");
                    return new OperationResult()
                    {
                        Success = false,
                        Result = DbReturn.Error
                    };
                }
            }
            catch (Exception e)
            {
                WebApiLogger.GetNLogger(userInfo.userId).Error(e, $"Error occurred trying to add the User Group [{userGroup.Name}] to the TenantId [{userInfo.tenantId}].");
            }

            return new OperationResult()
            {
                Success = false,
                Result = DbReturn.Error
            };
        }

        /// <summary>
        /// The lookup and tenant check run outside the try, so an exception from the manager there
        /// reaches the caller. Unlike Add, Name and Description are stored untrimmed, and the
        /// success payload is the role-system Group, not a UserGroup.
        /// </summary>
        public OperationResult Update(int userGroupId, UserGroup userGroup, CallerUserInfo userInfo)
        {
            var existingGroup = MeshServersCommon.UserRoleSystem.Managers.GroupManager.GetGroupById(userGroupId);
            if (existingGroup == null)
            {
                return new OperationResult()
                {
                    Success = false,
                    Result = DbReturn.Nothing
                };
            }

            if (userInfo.role != RolesRepository.RoleEnum.GlobalAdministrator && existingGroup.TenantId != userInfo.tenantId)
            {
                return new OperationResult()
                {
                    Success = false,
                    Result = HttpStatusCode.Forbidden
                };
            }

            try
            {
                // The modification stamps are written onto the incoming userGroup and copied from
                // it. CreatedOn and CreatedBy also come from the request object rather than from
                // existingGroup. TenantId, however, is taken from existingGroup, so an update
                // cannot move a group to another tenant.
                userGroup.ModifiedOn = DateTime.UtcNow;
                userGroup.ModifiedBy = userInfo.userId;
                var groupToUpdate = new MeshServersCommon.UserRoleSystem.Models.Group()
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

                // The changed group is written through AddGroups with the existing GroupId, and
                // only the Success flag of the result is checked.
                if (MeshServersCommon.UserRoleSystem.Managers.GroupManager.AddGroups(new List<MeshServersCommon.UserRoleSystem.Models.Group>() { groupToUpdate }).Success)
                {
                    // For GlobalAdministrator, userInfo is changed in place to the group's tenant. Later
                    // reads of the caller object see that tenant, not the caller's.
                    if (userInfo.role == RolesRepository.RoleEnum.GlobalAdministrator)
                    {
                        userInfo.tenantId = groupToUpdate.TenantId;
                    }
                    return new OperationResult()
                    {
                        Success = true,
                        Result = groupToUpdate
                    };
                }
                else
                {
                    WebApiLogger.GetNLogger(userInfo.userId).Error(new Exception("Unsuccessful call of GroupManager.AddGroups()"), $"Error occurred trying to update a User Group. Id [{userGroupId}], TenantId [{userInfo.tenantId}].");
                    return new OperationResult()
                    {
                        Success = false,
                        Result = DbReturn.Error
                    };
                }
            }
            catch (Exception e)
            {
                WebApiLogger.GetNLogger(userInfo.userId).Error(e, $"Error occurred trying to update a User Group. Id [{userGroupId}], TenantId [{userInfo.tenantId}].");
            }

            return new OperationResult()
            {
                Success = false,
                Result = DbReturn.Error
            };
        }

        /// <summary>
        /// Three checks run in order: the caller must be GlobalAdministrator or
        /// TenantAdministrator, the group must exist, and the tenants must match unless the caller
        /// is GlobalAdministrator. Example: a TenantAdministrator deleting another tenant's group
        /// passes the first check and gets Forbidden at the third.
        /// </summary>
        public OperationResult Delete(int userGroupId, CallerUserInfo userInfo)
        {
            if (userInfo.role != RolesRepository.RoleEnum.GlobalAdministrator &&
                userInfo.role != RolesRepository.RoleEnum.GlobalAdministrator &&
                userInfo.role != RolesRepository.RoleEnum.TenantAdministrator)
            {
                return new OperationResult()
                {
                    Success = false,
                    Result = HttpStatusCode.Forbidden
                };
            }

            var group = MeshServersCommon.UserRoleSystem.Managers.GroupManager.GetGroupById(userGroupId);
            if (group == null)
            {
                return new OperationResult()
                {
                    Success = false,
                    Result = DbReturn.Nothing
                };
            }

            if (userInfo.role != RolesRepository.RoleEnum.GlobalAdministrator && group.TenantId != userInfo.tenantId)
            {
                return new OperationResult()
                {
                    Success = false,
                    Result = HttpStatusCode.Forbidden
                };
            }

            try
            {
                // Members are detached before the group is deleted. If GetUsersInGroup reports
                // failure, detaching is skipped and the delete still runs.
                var userGroupResult = MeshServersCommon.UserRoleSystem.Managers.UserManager.GetUsersInGroup(group.GroupId);
                if (userGroupResult.Success)
                {

                    var usersInGroup = (List<MeshServersCommon.UserRoleSystem.Models.User>)userGroupResult.Result;
                    var userIds = new List<Guid>();
                    foreach (var user in usersInGroup)
                    {
                        userIds.Add(user.UserId);
                    }

                    if (userIds.Count > 0)
                    {
                        // All members go in one call keyed by the group id. A false return stops
                        // before the delete and returns DbReturn.Error without logging.
                        if (!MeshServersCommon.UserRoleSystem.Managers.UserManager.RemoveUsersFromGroups(new Dictionary<int, List<Guid>>() { { group.GroupId, userIds } }))
                        {
                            return new OperationResult()
                            {
                                Success = false,
                                Result = DbReturn.Error
                            };
                        }
                    }
                }
                if (MeshServersCommon.UserRoleSystem.Managers.GroupManager.DeleteGroups(new List<MeshServersCommon.UserRoleSystem.Models.Group>() { group }).Success)
                {
                    // As in Update, a GlobalAdministrator caller's tenantId is overwritten with the
                    // deleted group's tenant.
                    if (userInfo.role == RolesRepository.RoleEnum.GlobalAdministrator)
                    {
                        userInfo.tenantId = group.TenantId;
                    }
                    // The payload holds only the deleted group's id and name, read from the group
                    // fetched earlier.
                    return new OperationResult()
                    {
                        Success = true,
                        Result = new UserGroupIdentifier() { UserGroupId = group.GroupId, Name = group.Name }
                    };
                }
                else
                {
                    WebApiLogger.GetNLogger(userInfo.userId).Error(new Exception("Unsuccessful call of GroupManager.DeleteGroups()"), $"Error occurred trying to delete a User Group. Id [{userGroupId}], TenantId [{userInfo.tenantId}].");
                    return new OperationResult()
                    {
                        Success = false,
                        Result = DbReturn.Error
                    };
                }
            }
            catch (Exception e)
            {
                // The exception is logged and swallowed, and the method returns DbReturn.Error
                // below.
                WebApiLogger.GetNLogger(userInfo.userId).Error(e, $"Error occurred trying to delete a User Group. Id [{userGroupId}], TenantId [{userInfo.tenantId}].");
            }

            return new OperationResult()
            {
                Success = false,
                Result = DbReturn.Error
            };
        }

    }
}
