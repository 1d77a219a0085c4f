/*
 * Lets a caller list the user groups on an endpoint group, assign a user group to one, or remove
 * it. Each public method turns the hex endpoint group id into bytes, asks the endpoint group
 * manager for the caller's rights on it, and returns Forbidden when there are none. Assign and
 * Disassociate then load the user group, require it to be in the caller's tenant, and send a
 * single add or remove item to AddRemoveAccess. They judge the outcome from the first row of the
 * DataTable that call returns. Exceptions inside the try blocks, and failed manager calls, are
 * logged and end in a DbReturn.Error result.
 */
using TaldaVel.MeshAgent;
using MeshUtils = TaldaVel.MeshAgent.MeshUtils;
using MeshInterface;
using MeshServersCommon.code;
using MeshServersCommon.code.AccessRight.Manager;
using static MeshServersCommon.code.DB.UDT.TableTypes;
using MeshServersCommon.UserRoleSystem.Managers;
using MeshWebCore.WebApi.Helpers;
using MeshWebCore.WebApi.Loggers;
using MeshWebCore.WebApi.Models;
using System;
using System.Collections.Generic;
using System.Data;
using System.Net;

namespace MeshWebCore.WebApi.V13.Models.Repositories
{
    /// <summary>
    /// Provider of User Group to Endpoint Group Assignment.
    /// </summary>
    internal class UserGroupToEndpointGroupAssignmentRepository : IUserGroupToEndpointGroupAssignmentRepository
    {
        private readonly IEndpointGroupManager _endpointGroupManager;

        public UserGroupToEndpointGroupAssignmentRepository(IEndpointGroupManager endpointGroupManager = null)
        {
            // When no manager is passed in, a new EndpointGroupManager is built, so the field is
            // never null in the methods below.
            _endpointGroupManager = endpointGroupManager ?? new EndpointGroupManager();
        }

        /// <summary>
        /// Get all User Groups associated to an Endpoint Group.
        /// </summary>
        /// <param name="endpointGroupId">Endpoint Group Id</param>
        /// <param name="userInfo">Caller user info.</param>
        /// <returns><see cref="OperationResult"/></returns>
        public OperationResult GetAll(string endpointGroupId, CallerUserInfo userInfo)
        {
            // The hex conversion and the rights lookup sit outside the try block, so exceptions
            // they throw are not caught or logged here.
            var binaryEndpointGroupId = MeshUtils.HexToBytes(endpointGroupId);
            var accessRight = _endpointGroupManager.GetRightByUserIdAndEndpointGroupId(userInfo.userId, binaryEndpointGroupId);

            // Check if the caller has any sort of access rights on the endpoint group
            if (!AccessRights.HasAnyAccess(new AccessRights(), accessRight))
            {
                // The rights check comes before any user group lookup, so a caller without access
                // learns nothing about which groups exist.
                return new OperationResult() { Success = false, Result = HttpStatusCode.Forbidden };
            }

            try
            {
                var userGroups = new List<UserGroupIdentifier>();

                // Groups are found from the endpoint group's binary id. Each one is copied into a
                // UserGroupIdentifier, with its access rights turned into an object by ToObject.
                GroupManager.GetGroupsPerMeshWithinASameTenant(binaryEndpointGroupId).ForEach(g => userGroups.Add(new UserGroupIdentifier()
                {
                    UserGroupId = g.GroupId,
                    Name = g.Name,
                    Description = g.Description,
                    AccessRights = g.AccessRights.ToObject()
                }));
                // An endpoint group with no user groups still succeeds, with an empty list.
                return new OperationResult() { Success = true, Result = userGroups };
            }
            catch (Exception ex)
            {
                WebApiLogger.GetNLogger(userInfo.userId).Error(ex, $"Error occurred trying to retrieve the User Groups associated to " +
                    $"the EndpointGroupId [{endpointGroupId}].");
            }
            // Reached only after an exception was caught and logged.
            return new OperationResult() { Success = false, Result = DbReturn.Error };
        }

        /// <summary>
        /// Associate a User Group to an Endpoint Group.
        /// </summary>
        /// <param name="userGroupId">User Group Id.</param>
        /// <param name="endpointGroupId">Endpoint Group Id.</param>
        /// <param name="userInfo">Caller user info.</param>
        /// <returns><see cref="OperationResult"/></returns>
        public OperationResult Assign(int userGroupId, string endpointGroupId, CallerUserInfo userInfo)
        {
            var binaryEndpointGroupId = MeshUtils.HexToBytes(endpointGroupId);
            var accessRight = _endpointGroupManager.GetRightByUserIdAndEndpointGroupId(userInfo.userId, binaryEndpointGroupId);

            // Check if the caller has any sort of access rights on the endpoint group
            if (!AccessRights.HasAnyAccess(new AccessRights(), accessRight))
            {
                return new OperationResult() { Success = false, Result = HttpStatusCode.Forbidden };
            }

            try
            {
                var group = GroupManager.GetGroupById(userGroupId);
                if (group == null)
                {
                    // An unknown user group id gives DbReturn.Nothing rather than an HTTP status.
                    return new OperationResult() { Success = false, Result = DbReturn.Nothing };
                }

                // A user group from another tenant is refused with Forbidden, as missing rights
                // are, even though the caller may reach the endpoint group.
                if (group.TenantId != userInfo.tenantId)
                {
                    return new OperationResult() { Success = false, Result = HttpStatusCode.Forbidden };
                }

                // Action true asks for the pair to be added. BinaryValue holds the endpoint group
                // and IntValue the user group.
                var items = new List<AddRemoveItem>() { new AddRemoveItem() { Action = true, BinaryValue = binaryEndpointGroupId, IntValue = userGroupId } };
                var accessRightOperationResult = _endpointGroupManager.AddRemoveAccess(items, userInfo.userId);
                if (accessRightOperationResult.Success)
                {
                    var table = (DataTable)accessRightOperationResult.Result;
                    // Success needs the first returned row's InsertedGroupId to equal the
                    // requested id. For example, with a request for 7, a row holding 7 succeeds,
                    // while no rows or another id gives Conflict. A value in that column that
                    // cannot be cast to int throws, and the catch below turns that into
                    // DbReturn.Error.
                    if(table.Rows.Count > 0 && (int)table.Rows[0]["InsertedGroupId"] == userGroupId)
                    {
                        return new OperationResult() { Success = true, Result = new UserGroupIdentifierDTO() { UserGroupId = userGroupId } };
                    }

                    return new OperationResult() { Success = false, Result = HttpStatusCode.Conflict, Message = ExtendedError.Create(ErrorCode.USER_GROUP_TO_ENDPOINT_GROUP_CONFLICT_409).ToString() };
                }
                // A failed AddRemoveAccess result has no exception of its own, so one is created
                // only to carry the log entry. Control then falls through to the DbReturn.Error
                // result.
                WebApiLogger.GetNLogger(userInfo.userId).Error(
                    new Exception($"Unsuccessful call of MeshRightManager.AddRemoveAccess()"),
                    $"Error occurred trying to assign the UserGroupId [{userGroupId}] to the EndpointGroupId [{endpointGroupId}].");
            }
            catch (Exception ex)
            {
                WebApiLogger.GetNLogger(userInfo.userId).Error(ex, $"Error occurred trying to assign the UserGroupId [{userGroupId}] to " +
                    $"the EndpointGroupId [{endpointGroupId}].");
            }
            return new OperationResult() { Success = false, Result = DbReturn.Error };
        }

        /// <summary>
        /// Disassociate a User group to an Endpoint Group.
        /// </summary>
        /// <param name="endpointGroupId">Endpoint Group Id.</param>
        /// <param name="userGroupId">User Group Id.</param>
        /// <param name="userInfo">Caller user info.</param>
        /// <returns><see cref="OperationResult"/></returns>
        public OperationResult Disassociate(string endpointGroupId, int userGroupId, CallerUserInfo userInfo)
        {
            var binaryEndpointGroupId = MeshUtils.HexToBytes(endpointGroupId);
            var accessRight = _endpointGroupManager.GetRightByUserIdAndEndpointGroupId(userInfo.userId, binaryEndpointGroupId);

            // Check if the caller has any sort of access rights on the endpoint group
            if (!AccessRights.HasAnyAccess(new AccessRights(), accessRight))
            {
                return new OperationResult() { Success = false, Result = HttpStatusCode.Forbidden };
            }

            try
            {
                var group = GroupManager.GetGroupById(userGroupId);
                if (group == null)
                {
                    return new OperationResult() { Success = false, Result = DbReturn.Nothing };
                }

                if (group.TenantId != userInfo.tenantId)
                {
                    return new OperationResult() { Success = false, Result = HttpStatusCode.Forbidden };
                }

                var items = new List<AddRemoveItem>()
                {
                    new AddRemoveItem() {
                            // Action false asks AddRemoveAccess to remove the pair rather than add
                            // it.
                            Action = false,
                            BinaryValue = binaryEndpointGroupId,
                            IntValue = userGroupId
                        }
                };

                var accessRightOperationResult = _endpointGroupManager.AddRemoveAccess(items, userInfo.userId);
                if (accessRightOperationResult.Success)
                {
                    var table = (DataTable)accessRightOperationResult.Result;
                    // Removal counts only when the first row's DeletedGroupId matches the
                    // requested user group id. No rows, or a different id, means nothing matching
                    // was removed.
                    if (table.Rows.Count > 0 && (int)table.Rows[0]["DeletedGroupId"] == userGroupId)
                    {
                        // The returned name comes from the group loaded before removal, not from
                        // the AddRemoveAccess result.
                        return new OperationResult() { Success = true, Result = new UserGroupIdentifier() { UserGroupId = group.GroupId, Name = group.Name } };
                    }

                    // An unmatched removal result fails with the dissociation-invalid error code
                    // in Message.
                    return new OperationResult() { Success = false, Message = ExtendedError.Create(ErrorCode.USERGROUP_DISSOCIATION_INVALID_400).ToString() };
                }

                WebApiLogger.GetNLogger(userInfo.userId).Error(
                    new Exception($"Unsuccessful call of MeshRightManager.AddRemoveAccess()"),
                    $"Error occurred trying to disassociate the UserGroupId [{userGroupId}] from the EndpointGroupId [{endpointGroupId}].");
            }
            catch(Exception ex)
            {
                WebApiLogger.GetNLogger(userInfo.userId).Error(ex, $"Error occurred trying to disassociate the UserGroupId [{userGroupId}] from " +
                    $"the EndpointGroupId [{endpointGroupId}].");
            }

            // Reached after a logged exception or a failed AddRemoveAccess call.
            return new OperationResult() { Success = false, Result = DbReturn.Error };
        }
    }
}
