/*
 * Serves the obsolete v12 REST endpoints that list, read, create, update and delete user groups,
 * each gated by role and TenantManager scope filters before the action runs. Each action resolves
 * the caller from User.Identity through the caller-info helper, validates route and body input,
 * and hands persistence to the user-group repository. The repository reports back an
 * OperationResult whose Result is either the entity or a sentinel (a DbReturn value or an
 * HttpStatusCode), which the action maps to an HTTP status. Create and update also consult the
 * group manager wrapper to keep names unique within a tenant, and update reads the stored group to
 * check tenant ownership and keep its fixed fields. Successful create, update and delete write an
 * audit entry whose start time is the moment the controller was constructed.
 */
using MeshInterface;
using MeshServersCommon;
using MeshServersCommon.code;
using static MeshServersCommon.code.Globals;
using MeshServersCommon.code.Logging;
using static MeshServersCommon.MeshDatabase;
using MeshServersCommon.UserRoleSystem.Models;
using MeshServersCommon.UserRoleSystem.Repositories;
using MeshWebCore.WebApi.Filters;
using MeshWebCore.WebApi.Helpers;
using MeshWebCore.WebApi.Loggers;
using MeshWebCore.WebApi.UserRoleWrappers;
using MeshWebCore.WebApi.V12.Models;
using MeshWebCore.WebApi.V12.Models.Repositories;
using NLog;
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Web.Http;
using System.Web.Http.Description;
using static MeshServersCommon.UserRoleSystem.Repositories.RolesRepository;
using UserGroup = MeshWebCore.WebApi.Models.UserGroup;
using ITenantsRepository = MeshWebCore.WebApi.V12.Models.Repositories.ITenantsRepository;
using UserGroupIdentifier = MeshWebCore.WebApi.Models.UserGroupIdentifier;
using Tenant = MeshWebCore.WebApi.Models.Tenant;

namespace MeshWebCore.WebApi.V12.Controllers
{
    #region NOTES
    /// <summary>
    /// Quick notes about this controller and the routes:
    /// 
    ///     RouteMultiPrefix("api/v12/userGroups") adds two routes to the controller routes
    ///         api/v12/userGroups
    ///         api/v12/userGroups/{userGroupId}
    ///     
    ///     On an incoming Http request, it will only select one route corresponding this controller.
    /// </summary>

    #endregion NOTES

    [RouteMultiPrefix("api/v12/userGroups")]
    public class UserGroupsV12Controller : ApiController
    {
        /// <summary>
        /// Dependencies arrive by constructor injection and are stored as given; none are
        /// null-checked here.
        /// </summary>
        readonly ITenantsRepository tenantsRepository;
        readonly IUserGroupRepository userGroupRepository;
        readonly ICallerInfoHelper callerInfoHelper;
        readonly IUserGroupManagerWrapper userGroupManagerWrapper;
        readonly IEmaAuditLogger emaAuditLogger;
        /// <summary>
        /// Set once in the constructor and reused as ExecutionStartTimeUtc in every audit entry, so
        /// an entry's duration runs from controller construction to the moment the entry is built.
        /// </summary>
        readonly DateTime execStartTime;

        public UserGroupsV12Controller(IUserGroupRepository userGroupRepository,
                                        ICallerInfoHelper callerInfoHelper,
                                        IUserGroupManagerWrapper userGroupManagerWrapper,
                                        ITenantsRepository tenantsRepository,
                                        IEmaAuditLogger emaAuditLogger)
        {
            this.userGroupRepository = userGroupRepository;
            this.callerInfoHelper = callerInfoHelper;
            this.userGroupManagerWrapper = userGroupManagerWrapper;
            this.tenantsRepository = tenantsRepository;
            this.emaAuditLogger = emaAuditLogger;
            this.execStartTime = DateTime.UtcNow;
        }

        /// <summary>
        /// Gets all userGroups the the caller has access to.
        /// </summary>
        /// <returns></returns>
        // GET: api/v12/usergroups
        [Route("")]
        [Obsolete]
        [HttpGet]
        [BuiltInRoleAuthorizationFilter(RoleEnum.GlobalAdministrator, RoleEnum.TenantAdministrator, RoleEnum.AccountManager, RoleEnum.EndpointGroupsCreator)]
        [ScopeAuthorizationFilter(CC_ScopeEnum.TenantManager)]
        [ResponseType(typeof(List<UserGroup>))]
        public IHttpActionResult GetAll()
        {
            // Listing and reading also require the TenantManager scope, and the EndpointGroupsCreator role may
            // call them. Which groups come back is decided by the repository from the caller's
            // info.
            CallerUserInfo callerUserInfo = callerInfoHelper.GetCallerUserInfo(User.Identity);
            // Starts empty but is replaced by the repository's list on success; on an exception
            // the method returns 500 before the list is used.
            List<UserGroup> userGroups = new List<UserGroup>();
            try
            {
                userGroups = userGroupRepository.GetAll(callerUserInfo);
            }
            catch (Exception error)
            {
                // The logger is keyed by the caller's user id. Only this action catches
                // exceptions; the other actions let repository exceptions propagate out of the
                // action.
                WebApiLogger.GetNLogger(callerUserInfo.userId).Error(error, "Unexpected errror occured during getting all the User Group");
                return InternalServerError();
            }
            return Ok(userGroups);
        }

        /// <summary>
        /// Method to get a User Group
        /// </summary>
        /// <param name="userGroupId"></param>
        /// <returns></returns>
        // GET: api/v12/usergroups/{userGroupId}
        [Route("{userGroupId?}")]
        [Obsolete]
        [HttpGet]
        [BuiltInRoleAuthorizationFilter(RoleEnum.GlobalAdministrator, RoleEnum.TenantAdministrator, RoleEnum.AccountManager, RoleEnum.EndpointGroupsCreator)]
        [ScopeAuthorizationFilter(CC_ScopeEnum.TenantManager)]
        [ResponseType(typeof(UserGroup))]
        public IHttpActionResult GetUserGroup(int userGroupId)
        {
            // Zero and negative ids are rejected before any caller lookup or database call. For
            // example, GET api/v12/userGroups/0 returns 400 with the USERGROUPID code.
            if (userGroupId <= 0)
            {
                return BadRequest(ExtendedError.Create(ErrorCode.USERGROUPID_PARAMETER_INVALID_400).ToString());
            }

            CallerUserInfo callerUserInfo = callerInfoHelper.GetCallerUserInfo(User.Identity);

            // Result carries the group on success or, on failure, a sentinel that the branches
            // below compare with Equals.
            OperationResult userGroupResult = userGroupRepository.GetById(userGroupId, callerUserInfo);

            if (userGroupResult.Success)
            {
                UserGroup userGroup = (userGroupResult.Result as UserGroup);
                return Ok(userGroup);
            }
            else
            {
                // Failure sentinels map as follows: DbReturn.Nothing gives 404, DbReturn.Error
                // gives 500, HttpStatusCode.Forbidden gives 403, and a null Result or any other
                // value falls through to a bare 400.
                if ((userGroupResult.Result != null) && userGroupResult.Result.Equals(DbReturn.Nothing))
                {
                    return NotFound();
                }
                else if ((userGroupResult.Result != null) && userGroupResult.Result.Equals(DbReturn.Error))
                {
                    // Internal Server Error
                    return InternalServerError();
                }
                else if ((userGroupResult.Result != null) && userGroupResult.Result.Equals(System.Net.HttpStatusCode.Forbidden))
                {
                    return StatusCode(System.Net.HttpStatusCode.Forbidden);
                }
                else
                {
                    return BadRequest();
                }
            }
        }

        /// <summary>
        /// Method to add a User Group
        /// </summary>
        /// <param name="userGroup"></param>
        /// <returns></returns>
        // POST: api/v12/usergroups
        [Route("")]
        [Obsolete]
        [HttpPost]
        [BuiltInRoleAuthorizationFilter(RoleEnum.GlobalAdministrator, RoleEnum.TenantAdministrator, RoleEnum.AccountManager)]
        [ScopeAuthorizationFilter(CC_ScopeEnum.TenantManager)]
        [ResponseType(typeof(UserGroup))]
        public IHttpActionResult InsertUserGroup([FromBody] UserGroup userGroup)
        {
            // A missing body binds to null, so this check comes before the ModelState check.
            if (userGroup == null)
            {
                return BadRequest(ExtendedError.Create(ErrorCode.MODEL_CANNOT_BE_NULL_400).ToString());
            }

            if (!ModelState.IsValid)
            {
                return BadRequest(ModelState);
            }
            // Authorization of Caller
            CallerUserInfo callerUserInfo = callerInfoHelper.GetCallerUserInfo(User.Identity);
            // GlobalAdministrator is not bound to one tenant, so it must name the target tenant in
            // the body. Other roles work in their own tenant.
            if (callerUserInfo.role == RoleEnum.GlobalAdministrator)
            {
                // Guid.Empty means the body left TenantId unset. For example, a
                // GlobalAdministrator posting without TenantId gets 400 with the TENANTID code.
                if (userGroup.TenantId == Guid.Empty)
                {
                    return BadRequest(ExtendedError.Create(ErrorCode.TENANTID_PARAMETER_INVALID_400).ToString());
                }
            }

            if (callerUserInfo.role == RoleEnum.GlobalAdministrator)
            {
                // The tenant must exist. Its id then replaces the caller's tenantId, so both the
                // uniqueness check and the repository Add work in the target tenant rather than
                // the administrator's own.
                Tenant tenant = tenantsRepository.GetTenantById(userGroup.TenantId);
                if (tenant == null)
                {
                    return BadRequest(ExtendedError.Create(ErrorCode.TENANTID_PARAMETER_INVALID_400).ToString());
                }
                callerUserInfo.tenantId = tenant.TenantId;
            }

            // Trim remove any extra space
            userGroup.Name = userGroup.Name.Trim();
            // User group name can only be unique within the Tenant scope
            Group groupWithSameName = this.userGroupManagerWrapper.GetGroupByNameAndTenantId(userGroup.Name, callerUserInfo.tenantId.Value);
            // Any existing group with the same trimmed name in the tenant blocks creation, with no
            // exclusion for the caller's own group. The status is 400 even though the error code
            // names 409.
            if (groupWithSameName != null)
            {
                return BadRequest(ExtendedError.Create(ErrorCode.USER_GROUP_NAME_CONFLICT_409).ToString());
            }

            userGroup.Name = userGroup.Name;
            // Description is trimmed after the name check; only the name takes part in uniqueness.
            userGroup.Description = userGroup.Description.Trim();

            // The repository gets the caller info, whose tenant may have been replaced above for
            // GlobalAdministrator.
            OperationResult userGroupResult = userGroupRepository.Add(userGroup, callerUserInfo);
            // On success, Result is read as the created UserGroup and returned as the response
            // body.
            if (userGroupResult.Success)
            {
                // Log
                HttpCallerInfo httpCallerInfo = emaAuditLogger.GetHttpCallerInfo(Request);
                // The audit entry takes TenantId, UserGroupId and Name from the request's object
                // after Add, not from the returned result.
                emaAuditLogger.LogAudit(new EmaAuditLogEntry()
                {
                    Source = LogEventSource.WebApi,
                    Action = LogEventAction.NewGroup,
                    TenantId = userGroup.TenantId,
                    Uri = httpCallerInfo.Uri,
                    ResourceId = userGroup.UserGroupId.ToString(),
                    ResourceType = LogResourceType.USER_GROUP,
                    ResourceName = userGroup.Name,
                    CallerId = callerUserInfo.userId,
                    CallerName = callerUserInfo.userName,
                    CallerIpAddress = httpCallerInfo.CallerIPAddress,
                    CallerUserAgent = httpCallerInfo.CallerUserAgent,
                    Event = $"Created User Group '{userGroup.Name}'",
                    ExecutionStartTimeUtc = execStartTime,
                    ExecutionEndTimeUtc = DateTime.UtcNow,
                });

                return Ok((userGroupResult.Result as UserGroup));
            }
            else
            {
                // Only DbReturn.Error maps to 500. Any other failure, including a null Result,
                // returns 400 with the repository's message.
                if ((userGroupResult.Result != null) && userGroupResult.Result.Equals(DbReturn.Error))
                {
                    // Internal Server Error
                    return InternalServerError();
                }
                else
                {
                    return BadRequest(userGroupResult.Message);
                }
            }
        }

        /// <summary>
        /// Method to update a user group
        /// </summary>
        /// <param name="userGroupId"></param>
        /// <param name="userGroup"></param>
        /// <returns></returns>
        // PUT: api/v12/usergroups/{userGroupId}
        [Route("{userGroupId?}")]
        [Obsolete]
        [HttpPut]
        [BuiltInRoleAuthorizationFilter(RoleEnum.GlobalAdministrator, RoleEnum.TenantAdministrator, RoleEnum.AccountManager)]
        [ScopeAuthorizationFilter(CC_ScopeEnum.TenantManager)]
        [ResponseType(typeof(UserGroup))]
        public IHttpActionResult UpdateUserGroup(int userGroupId, [FromBody] UserGroup userGroup)
        {
            // Checks run in order: id, null body, model validation, then existence. A bad id is
            // therefore reported before a missing body.
            if (userGroupId <= 0)
            {
                return BadRequest(ExtendedError.Create(ErrorCode.USERGROUPID_PARAMETER_INVALID_400).ToString());
            }

            if (userGroup == null)
            {
                return BadRequest(ExtendedError.Create(ErrorCode.MODEL_CANNOT_BE_NULL_400).ToString());
            }

            if (!ModelState.IsValid)
            {
                return BadRequest(ModelState);
            }

            // The stored group is read before the caller is resolved. An unknown id gives 404 to
            // any caller, while an existing group in another tenant gives 403 below.
            Group groupToBeUpdated = this.userGroupManagerWrapper.GetGroupById(userGroupId);
            if (groupToBeUpdated == null)
            {
                return StatusCode(System.Net.HttpStatusCode.NotFound);
            }
            // Authorization of Caller
            CallerUserInfo callerUserInfo = callerInfoHelper.GetCallerUserInfo(User.Identity);
            // GlobalAdministrator skips the ownership check and may update groups in any tenant.
            if (callerUserInfo.role != RoleEnum.GlobalAdministrator)
            {
                if ((!String.IsNullOrEmpty(userGroup.TenantId.ToString())) && (callerUserInfo.role != RoleEnum.GlobalAdministrator))
                {
                    // Non-GlobalAdministrator callers may change only groups in their own tenant.
                    // Ownership is judged from the stored group, not from the TenantId in the
                    // body.
                    if (groupToBeUpdated.TenantId != callerUserInfo.tenantId)
                    {
                        return StatusCode(System.Net.HttpStatusCode.Forbidden);
                    }
                }
            }

            // Trim remove any extra space
            userGroup.Name = userGroup.Name.Trim();
            userGroup.Description = userGroup.Description.Trim();
            // User group name can only be unique within the Tenant scope
            Group groupWithSameName = this.userGroupManagerWrapper.GetGroupByNameAndTenantId(userGroup.Name, groupToBeUpdated.TenantId);
            if (groupWithSameName != null)
            {
                // A match on the group being updated is not a conflict. For example, group 7 is
                // named Sales and a PUT to 7 sends ' Sales '. The name trims to Sales, the lookup
                // finds group 7 itself, and the update proceeds.
                if (groupWithSameName.GroupId != userGroupId)
                {
                    HttpResponseMessage response = null;
                    // CreateErrorResponse reads an HttpConfiguration from the request's properties
                    // to negotiate content, so a standalone request is built with a fresh one.
                    // Unlike insert, this path returns a real 409 status.
                    using (var requestMessage = new HttpRequestMessage())
                    {
                        requestMessage.Properties.Add(System.Web.Http.Hosting.HttpPropertyKeys.HttpConfigurationKey, new HttpConfiguration());
                        response = requestMessage.CreateErrorResponse(System.Net.HttpStatusCode.Conflict, ExtendedError.Create(ErrorCode.USER_GROUP_NAME_CONFLICT_409).ToString());
                    }
                    return ResponseMessage(response);
                }
            }
            // Id, creator, creation time and tenant are copied from the stored group, so the body
            // cannot change them. Name and description still come from the caller.
            userGroup.UserGroupId = groupToBeUpdated.GroupId;
            userGroup.CreatedBy = groupToBeUpdated.CreatedBy;
            userGroup.CreatedOn = groupToBeUpdated.CreatedOn;
            userGroup.TenantId = groupToBeUpdated.TenantId;
            OperationResult userGroupResult = userGroupRepository.Update(userGroupId, userGroup, callerUserInfo);
            if (userGroupResult.Success)
            {
                // Update's Result is cast to Group and wrapped in a new UserGroup, which feeds
                // both the audit entry and the response.
                UserGroup updatedUserGroup = new UserGroup((Group)userGroupResult.Result);
                // Log
                HttpCallerInfo httpCallerInfo = emaAuditLogger.GetHttpCallerInfo(Request);
                emaAuditLogger.LogAudit(new EmaAuditLogEntry()
                {
                    Source = LogEventSource.WebApi,
                    Action = LogEventAction.EditGroup,
                    TenantId = updatedUserGroup.TenantId,
                    Uri = httpCallerInfo.Uri,
                    ResourceId = updatedUserGroup.UserGroupId.ToString(),
                    ResourceType = LogResourceType.USER_GROUP,
                    ResourceName = updatedUserGroup.Name,
                    CallerId = callerUserInfo.userId,
                    CallerName = callerUserInfo.userName,
                    CallerIpAddress = httpCallerInfo.CallerIPAddress,
                    CallerUserAgent = httpCallerInfo.CallerUserAgent,
                    Event = $"Updated User Group '{updatedUserGroup.Name}'",
                    ExecutionStartTimeUtc = execStartTime,
                    ExecutionEndTimeUtc = DateTime.UtcNow,
                });
                return Ok(updatedUserGroup);
            }
            else
            {
                // Every failure result, whatever its value, ends as 500.
                if ((userGroupResult.Result != null) && userGroupResult.Result.Equals(DbReturn.Error))
                {
                    // Internal Server Error
                    return InternalServerError();
                }
                else
                {
                    return InternalServerError();
                }
            }
        }

        //DELETE: api/v12/userGroups/{userGroupId}
        /// <summary>
        /// Method for deleting a userGroup from DB
        /// </summary>
        /// <param name="userGroupId"></param>
        /// <returns></returns>
        [Route("{userGroupId?}")]
        [HttpDelete]
        [Obsolete]
        [BuiltInRoleAuthorizationFilter(RoleEnum.GlobalAdministrator, RoleEnum.TenantAdministrator, RoleEnum.AccountManager)]
        [ScopeAuthorizationFilter(CC_ScopeEnum.TenantManager)]
        [ResponseType(typeof(void))]
        public IHttpActionResult DeleteUserGroup(int userGroupId)
        {
            // Same id guard as the single-group read; no body is involved.
            if (userGroupId <= 0)
            {
                return BadRequest(ExtendedError.Create(ErrorCode.USERGROUPID_PARAMETER_INVALID_400).ToString());
            }

            CallerUserInfo callerUserInfo = callerInfoHelper.GetCallerUserInfo(User.Identity);

            // No tenant ownership check happens in this action. The repository receives the caller
            // info and signals refusal through a Forbidden Result.
            OperationResult userGroupResult = userGroupRepository.Delete(userGroupId, callerUserInfo);

            if (userGroupResult.Success)
            {
                // On success, Result carries the deleted group's id and name, which feed the audit
                // entry.
                UserGroupIdentifier userGroup = (userGroupResult.Result as UserGroupIdentifier);

                // Log
                HttpCallerInfo httpCallerInfo = emaAuditLogger.GetHttpCallerInfo(Request);
                // TenantId comes from the caller's info, not from the deleted group, so it
                // reflects the caller rather than the group.
                emaAuditLogger.LogAudit(new EmaAuditLogEntry()
                {
                    Source = LogEventSource.WebApi,
                    Action = LogEventAction.RemoveGroup,
                    TenantId = callerUserInfo.tenantId,
                    Uri = httpCallerInfo.Uri,
                    ResourceId = userGroup.UserGroupId.ToString(),
                    ResourceType = LogResourceType.USER_GROUP,
                    ResourceName = userGroup.Name,
                    CallerId = callerUserInfo.userId,
                    CallerName = callerUserInfo.userName,
                    CallerIpAddress = httpCallerInfo.CallerIPAddress,
                    CallerUserAgent = httpCallerInfo.CallerUserAgent,
                    Event = $"Deleted User Group '{userGroup.Name}'",
                    ExecutionStartTimeUtc = execStartTime,
                    ExecutionEndTimeUtc = DateTime.UtcNow,
                });

                // Success returns 204 with no body.
                return StatusCode(System.Net.HttpStatusCode.NoContent);
            }
            else
            {
                // Nothing gives 404, Forbidden gives 403, and any other failure, including a null
                // Result, gives 500. This fallback differs from the single-group read, which falls
                // back to 400.
                if ((userGroupResult.Result != null) && userGroupResult.Result.Equals(DbReturn.Nothing))
                {
                    return NotFound();
                }
                else if ((userGroupResult.Result != null) && userGroupResult.Result.Equals(System.Net.HttpStatusCode.Forbidden))
                {
                    return StatusCode(System.Net.HttpStatusCode.Forbidden);
                }
                else
                {
                    return InternalServerError();
                }
            }
        }
    }
}
