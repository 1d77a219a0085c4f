/*
 * Lists, assigns and removes links between user groups and an endpoint group whose id arrives as a
 * hex string. Each method converts that id to bytes with `MeshUtils.HexToBytes`, then asks the
 * endpoint group manager for the caller's rights on that endpoint group and returns Forbidden
 * unless `HasAnyAccess` passes. Links are added or removed through `AddRemoveAccess`, and the
 * first row of the `DataTable` it returns decides whether the change took effect. The manager can
 * be supplied through the constructor or defaults to `EndpointGroupManager`.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Net;
using TaldaVel.MeshAgent;
using MeshServersCommon.code;
using MeshServersCommon.code.AccessRight.Manager;
using static MeshServersCommon.code.DB.UDT.TableTypes;
using MeshServersCommon.UserRoleSystem.Managers;
using MeshServersCommon.UserRoleSystem.Models;
using MeshWebCore.WebApi.Helpers;
using MeshWebCore.WebApi.Loggers;
using Group = MeshServersCommon.UserRoleSystem.Models.Group;
using MeshServersCommon.code.AccessRight.Model;
using DbReturn = MeshInterface.DbReturn;

namespace MeshWebCore.WebApi.Models.Repositories
{
    class UserGroupToEndpointGroupAssignmentRepository : IUserGroupToEndpointGroupAssignmentRepository
    {
        /// <summary>
        /// Used for both the rights lookup and the add/remove calls; set once in the constructor.
        /// </summary>
        private readonly IEndpointGroupManager _endpointGroupManager;

        /// <summary>
        /// Passing null or nothing creates an `EndpointGroupManager`; a caller may supply any other
        /// `IEndpointGroupManager`.
        /// </summary>
        public UserGroupToEndpointGroupAssignmentRepository(IEndpointGroupManager endpointGroupManager = null)
        {
            _endpointGroupManager = endpointGroupManager ?? new EndpointGroupManager();
        }
        
        public OperationResult GetAll(string endpointGroupId, CallerUserInfo userInfo)
        {
            // The hex conversion and the access check sit before the try, so exceptions from
            // either reach the caller unlogged.
            byte[] endpointGroupIdInByteArr = MeshUtils.HexToBytes(endpointGroupId);

            //Check HasAnyAccess
            if (!AccessRights.HasAnyAccess(new AccessRights(false), _endpointGroupManager.GetRightByUserIdAndEndpointGroupId(userInfo.userId, endpointGroupIdInByteArr)))
            {
                return new OperationResult { Success = false, Result = HttpStatusCode.Forbidden };//403
            }
            try
            {
                var userGroups = new List<UserGroupIdentifier>();
                // Groups are mapped to identifiers, and their stored integer AccessRights are
                // turned back into an object with `ToObject`.
                GroupManager.GetGroupsPerMeshWithinASameTenant(endpointGroupIdInByteArr).ForEach(g =>
                {
                    userGroups.Add(new UserGroupIdentifier()
                    {
                        UserGroupId = g.GroupId,
                        Name = g.Name,
                        Description = g.Description,
                        AccessRights = g.AccessRights.ToObject()
                    });
                });

                return new OperationResult { Success = true, Result = userGroups };
            }
            catch (Exception exception)
            {
                WebApiLogger.GetNLogger(userInfo.userId).Error(exception, $"Error occurred trying to retrieve the User Groups associated to the EndpointGroupId [{endpointGroupId}].");
            }

            return new OperationResult { Success = false, Result = DbReturn.Error };
        }

        public OperationResult Assign(int userGroupId, string endpointGroupId, CallerUserInfo userInfo)
        {
            byte[] endpointGroupIdInByteArr = MeshUtils.HexToBytes(endpointGroupId);

            //Check HasAnyAccess
            if (!AccessRights.HasAnyAccess(new AccessRights(false), _endpointGroupManager.GetRightByUserIdAndEndpointGroupId(userInfo.userId, endpointGroupIdInByteArr)))
            {
                return new OperationResult { Success = false, Result = HttpStatusCode.Forbidden };//403
            }

            try
            {
                // Action true asks for an add; BinaryValue carries the endpoint group id and
                // IntValue the user group id.
                var addRemoveItems = new List<AddRemoveItem> { new AddRemoveItem() { Action = true, BinaryValue = endpointGroupIdInByteArr, IntValue = userGroupId } };
                OperationResult operationResult = _endpointGroupManager.AddRemoveAccess(addRemoveItems, userInfo.userId);

                if (operationResult.Success)
                {
                    DataTable dataTable = ((DataTable)operationResult.Result);
                    // Success requires the first row's InsertedGroupId to equal the requested id.
                    // For example, assigning group 7 succeeds when row 0 reports 7, while an empty
                    // table or another id returns Conflict with the 409 extended error.
                    if (dataTable.Rows.Count > 0 && (int)dataTable.Rows[0]["InsertedGroupId"] == userGroupId)
                    {
                        // Only the id is echoed back, in a DTO.
                        return new OperationResult { Success = true, Result = new UserGroupIdentifierDTO() { UserGroupId = userGroupId } };
                    }

                    return new OperationResult { Success = false, Result = HttpStatusCode.Conflict, Message = ExtendedError.Create(ErrorCode.USER_GROUP_TO_ENDPOINT_GROUP_CONFLICT_409).ToString() };
                }
                else
                {
                    WebApiLogger.GetNLogger(userInfo.userId).Error(new Exception("Unsuccessful call of MeshRightManager.AddRemoveAccess()"), $"Error occurred trying to assign the UserGroupId [{userGroupId}] to the EndpointGroupId [{endpointGroupId}].");
                }
            }
            catch (Exception exception)
            {
                WebApiLogger.GetNLogger(userInfo.userId).Error(exception, $"Error occurred trying to assign the UserGroupId [{userGroupId}] to the EndpointGroupId [{endpointGroupId}].");
            }

            return new OperationResult { Success = false, Result = DbReturn.Error };
        }

        /// <summary>
        /// Beyond the endpoint-group access check, the user group must exist and belong to the
        /// caller's own tenant; there is no GlobalAdministrator exception here.
        /// </summary>
        public OperationResult Disassociate(string endpointGroupId, int userGroupId, CallerUserInfo userInfo)
        {
            byte[] endpointGroupIdInByteArr = MeshUtils.HexToBytes(endpointGroupId);

            //Check HasAnyAccess
            if (!AccessRights.HasAnyAccess(new AccessRights(false), _endpointGroupManager.GetRightByUserIdAndEndpointGroupId(userInfo.userId, endpointGroupIdInByteArr)))
            {
                return new OperationResult { Success = false, Result = HttpStatusCode.Forbidden };//403
            }

            try
            {
                Group group = GroupManager.GetGroupById(userGroupId);
                if (group == null)
                {
                    return new OperationResult { Success = false, Result = DbReturn.Nothing };
                }

                // Check if the requested group belongs to the TenantId of the caller.
                if (group.TenantId != userInfo.tenantId)
                {
                    return new OperationResult { Success = false, Result = HttpStatusCode.Forbidden };
                }

                // Action false asks the same manager call to remove the link.
                var addRemoveItems = new List<AddRemoveItem> { new AddRemoveItem() { Action = false, BinaryValue = endpointGroupIdInByteArr, IntValue = userGroupId } };
                OperationResult operationResult = _endpointGroupManager.AddRemoveAccess(addRemoveItems, userInfo.userId);

                if (operationResult.Success)
                {
                    DataTable dataTable = ((DataTable)operationResult.Result);
                    // Only a first row whose DeletedGroupId equals the requested id counts as
                    // removed.
                    if (dataTable.Rows.Count > 0 && (int)dataTable.Rows[0]["DeletedGroupId"] == userGroupId)
                    {
                        return new OperationResult
                        { 
                            Success = true, 
                            Result = new UserGroupIdentifier() { UserGroupId = group.GroupId, Name = group.Name }
                        };
                    }

                    // Any other outcome is a failure that sets only Message to the 400
                    // dissociation error and leaves Result unset.
                    return new OperationResult { Success = false, Message = ExtendedError.Create(ErrorCode.USERGROUP_DISSOCIATION_INVALID_400).ToString() };
                }
                else
                {
                    // Manager failure is logged, and control falls through to the shared Error
                    // result.
                    WebApiLogger.GetNLogger(userInfo.userId).Error(new Exception("Unsuccessful call of MeshRightManager.AddRemoveAccess()"), $"Error occurred trying to disassociate the UserGroupId [{userGroupId}] from the EndpointGroupId [{endpointGroupId}].");
                }
            }
            catch (Exception exception)
            {
                WebApiLogger.GetNLogger(userInfo.userId).Error(exception, $"Error occurred trying to disassociate the UserGroupId [{userGroupId}] from the EndpointGroupId [{endpointGroupId}].");
            }

            return new OperationResult { Success = false, Result = DbReturn.Error };
        }
    }
}
