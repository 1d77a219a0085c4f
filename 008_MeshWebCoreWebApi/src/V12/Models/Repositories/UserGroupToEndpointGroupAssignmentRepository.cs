/*
 * Links user groups to endpoint groups. The endpoint group id arrives as a hex string and is
 * converted to bytes. Every method first asks the endpoint group manager for the caller's rights
 * on that endpoint group and returns Forbidden when HasAnyAccess fails against an AccessRights
 * built with false. Assign and Disassociate each send a single AddRemoveItem to AddRemoveAccess,
 * with Action true to add and false to remove. They then confirm the change by reading the first
 * row of the returned DataTable for the user group id. The endpoint group manager can be supplied
 * through the constructor and otherwise defaults to a new EndpointGroupManager.
 */
using MeshServersCommon.code;
using MeshServersCommon.code.AccessRight.Manager;
using MeshServersCommon.code.DB;
using static MeshServersCommon.code.DB.UDT.TableTypes;
using MeshServersCommon.UserRoleSystem.Managers;
using MeshWebCore.WebApi.Loggers;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Web;
using TaldaVel.MeshAgent;
using MeshWebCore.WebApi.Helpers;
using System.Net;
using Group = MeshServersCommon.UserRoleSystem.Models.Group;
using DbReturn = MeshInterface.DbReturn;
using UserGroupIdentifier = MeshWebCore.WebApi.Models.UserGroupIdentifier;
using UserGroupIdentifierDTO = MeshWebCore.WebApi.Models.UserGroupIdentifierDTO;

namespace MeshWebCore.WebApi.V12.Models.Repositories
{
    internal class UserGroupToEndpointGroupAssignmentRepository : IUserGroupToEndpointGroupAssignmentRepository
    {
        private readonly IEndpointGroupManager _endpointGroupManager;

        public UserGroupToEndpointGroupAssignmentRepository(IEndpointGroupManager endpointGroupManager = null)
        {
            // A null argument, which is the default, falls back to a new EndpointGroupManager, so
            // the parameterless form still works.
            _endpointGroupManager = endpointGroupManager ?? new EndpointGroupManager();
        }

        /// <summary>
        /// GetAll method [Get api/endpointgroups/{endpointgroupid}/usergroups]
        /// </summary>        
        /// <param name="endpointGroupId">The endpoint group Id to get its associated user groups</param>
        /// <param name="userInfo">The user information retrieved from http context</param>
        /// <returns>OperationResult</returns>
        public OperationResult GetAll(string endpointGroupId, CallerUserInfo userInfo)
        {
            // The hex conversion and the rights lookup run before the try block, so exceptions
            // from them are neither logged here nor turned into DbReturn.Error.
            var endpointGroupIdByteArray = MeshUtils.HexToBytes(endpointGroupId);
            var userAccessRights = _endpointGroupManager.GetRightByUserIdAndEndpointGroupId(userInfo.userId, endpointGroupIdByteArray);
            AccessRights requiredRights = new AccessRights(false);

            // The same rights gate opens Assign and Disassociate; only its outcome decides between
            // Forbidden and continuing.
            if (!AccessRights.HasAnyAccess(requiredRights, userAccessRights))
            {
                return new OperationResult() { Success = false, Result = HttpStatusCode.Forbidden };
            }
            
            try
            {
                List<UserGroupIdentifier> userGroups = new List<UserGroupIdentifier>();
                // Loads the groups in the same tenant that are associated with this endpoint
                // group. Each group's integer AccessRights is converted back into the model object
                // with ToObject.
                var groups = GroupManager.GetGroupsPerMeshWithinASameTenant(endpointGroupIdByteArray);

                groups.ForEach(g => 
                {
                    userGroups.Add(new UserGroupIdentifier() 
                    {
                        UserGroupId = g.GroupId,
                        Name = g.Name,
                        Description = g.Description,
                        AccessRights = MeshServersCommon.code.AccessRight.Model.AccessRightsExtension.ToObject(g.AccessRights)
                    });
                });
                return new OperationResult() { Success = true, Result = userGroups };
            }
            catch (Exception ex)
            {
                WebApiLogger.GetNLogger(userInfo.userId).Error(ex, $"Error occurred trying to retrieve the User Groups associated to the EndpointGroupId [{endpointGroupId}].");
                return new OperationResult() { Success = false, Result = DbReturn.Error };
            }
        }

        /// <summary>
        /// Assign method [POST api/usergroups/{groupname}/endpointgroups/{endpointgroupId}]
        /// </summary>        
        /// <param name="userGroupId">The user group to be assigned</param>
        /// <param name="endpointGroupId">The endpoint group Id to be assigned with the user group</param>
        /// <param name="userInfo">The user information retrieved from http context</param>
        /// <returns>OperationResult</returns>
        public OperationResult Assign(int userGroupId, string endpointGroupId, CallerUserInfo userInfo)
        {
            var endpointGroupIdByteArray = MeshUtils.HexToBytes(endpointGroupId);
            var userAccessRights = _endpointGroupManager.GetRightByUserIdAndEndpointGroupId(userInfo.userId, endpointGroupIdByteArray);
            AccessRights requiredRights = new AccessRights(false);

            if (!AccessRights.HasAnyAccess(requiredRights, userAccessRights))
            {
                return new OperationResult() { Success = false, Result = HttpStatusCode.Forbidden };
            }

            try
            {
                List<AddRemoveItem> updatedUserGroups = new List<AddRemoveItem>();

                // Action true marks an addition. BinaryValue carries the endpoint group bytes and
                // IntValue the user group id.
                var newUserGroup = new AddRemoveItem()
                {
                    Action = true,
                    BinaryValue = endpointGroupIdByteArray,
                    IntValue = userGroupId
                };
                updatedUserGroups.Add(newUserGroup);
                // The caller's userId is passed along with the change list.
                var result = _endpointGroupManager.AddRemoveAccess(updatedUserGroups, userInfo.userId);
               
                if (result.Success)
                {
                    DataTable table = (DataTable)result.Result;
                    // Success needs at least one row and the first row's InsertedGroupId equal to
                    // userGroupId. An empty table or a different id returns 409 Conflict. A DBNull
                    // in that column fails the int cast and lands in the catch as DbReturn.Error.
                    if(table.Rows.Count > 0 && (int)table.Rows[0]["InsertedGroupId"] == userGroupId)
                    {
                        return new OperationResult()
                        {
                            Success = true,
                            Result = new UserGroupIdentifierDTO()
                            {
                                UserGroupId = userGroupId
                            }
                        };
                    } 
                    else
                    {
                        return new OperationResult() 
                        { 
                            Success = false, 
                            Result = HttpStatusCode.Conflict, 
                            Message = ExtendedError.Create(ErrorCode.USER_GROUP_TO_ENDPOINT_GROUP_CONFLICT_409).ToString()
                        };
                    }

                }
                else
                {
                    // The manager reporting failure is logged with a synthetic exception and
                    // returned as DbReturn.Error, which is distinct from the Conflict case above.
                    WebApiLogger.GetNLogger(userInfo.userId).Error(new Exception("Unsuccessful call of MeshRightManager.AddRemoveAccess()"), $"Error occurred trying to assign the UserGroupId [{userGroupId}] to the EndpointGroupId [{endpointGroupId}].");
                    return new OperationResult() { Success = false, Result = DbReturn.Error };
                }
            }
            catch (Exception ex)
            {
                WebApiLogger.GetNLogger(userInfo.userId).Error(ex, $"Error occurred trying to assign the UserGroupId [{userGroupId}] to the EndpointGroupId [{endpointGroupId}].");
                return new OperationResult() { Success = false, Result = DbReturn.Error };
            }
        }

        /// <summary>
        /// Disassociate method [DELETE api/usergroups/{groupname}/endpointgroups/{endpointgroupId}]
        /// </summary>        
        /// <param name="userGroupId">The user group to be disassociated</param>
        /// <param name="endpointGroupId">The endpoint group Id to be disassociated with the user group</param>
        /// <param name="userInfo">The user information retrieved from http context</param>
        /// <returns>OperationResult</returns>
        public OperationResult Disassociate(string endpointGroupId, int userGroupId, CallerUserInfo userInfo)
        {
            // Same conversion and rights gate as Assign; note the parameter order here is endpoint
            // group first, then user group.
            var endpointGroupIdByteArray = MeshUtils.HexToBytes(endpointGroupId);
            var userAccessRights = _endpointGroupManager.GetRightByUserIdAndEndpointGroupId(userInfo.userId, endpointGroupIdByteArray);
            AccessRights requiredRights = new AccessRights(false);

            if (!AccessRights.HasAnyAccess(requiredRights, userAccessRights))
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

                // The user group must belong to the caller's tenant exactly. Unlike
                // UserGroupRepository, there is no exception for global administrators.
                if(group.TenantId != userInfo.tenantId)
                {
                    return new OperationResult() { Success = false, Result = System.Net.HttpStatusCode.Forbidden };
                }

                List<AddRemoveItem> updatedUserGroups = new List<AddRemoveItem>();

                // Action false marks a removal of this user group from the endpoint group.
                var userGroupItem = new AddRemoveItem()
                {
                    Action = false,
                    BinaryValue = endpointGroupIdByteArray,
                    IntValue = userGroupId
                };
                updatedUserGroups.Add(userGroupItem);
                var result = _endpointGroupManager.AddRemoveAccess(updatedUserGroups, userInfo.userId);

                //Make sure we deleted the userGroup-meshright association
                if (result.Success)
                {
                    DataTable table = (DataTable)result.Result;
                    // Confirms removal by requiring the first row's DeletedGroupId to equal
                    // userGroupId. On success the name loaded earlier is returned with the id.
                    if (table.Rows.Count > 0 && (int)table.Rows[0]["DeletedGroupId"] == userGroupId)
                    {
                        return new OperationResult() 
                        { 
                            Success = true, 
                            Result = new UserGroupIdentifier()
                            {
                                UserGroupId = group.GroupId,
                                Name = group.Name
                            } 
                        };
                            
                    }
                    else
                    {
                        // When nothing matching was deleted, only Message is set with the 400
                        // error and Result stays unset.
                        return new OperationResult()
                        {
                            Success = false,
                            Message = ExtendedError.Create(ErrorCode.USERGROUP_DISSOCIATION_INVALID_400).ToString()
                        };
                    }

                }
                else
                {
                    WebApiLogger.GetNLogger(userInfo.userId).Error(new Exception("Unsuccessful call of MeshRightManager.AddRemoveAccess()"), $"Error occurred trying to disassociate the UserGroupId [{userGroupId}] from the EndpointGroupId [{endpointGroupId}].");
                    return new OperationResult() { Success = false, Result = DbReturn.Error };
                }
            }
            catch (Exception ex)
            {
                WebApiLogger.GetNLogger(userInfo.userId).Error(ex, $"Error occurred trying to disassociate the UserGroupId [{userGroupId}] from the EndpointGroupId [{endpointGroupId}].");
                return new OperationResult() { Success = false, Result = DbReturn.Error };
            }
        }
    }
}
