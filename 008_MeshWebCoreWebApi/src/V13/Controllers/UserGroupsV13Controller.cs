/*
 * Serves REST endpoints under api/v13/userGroups that list, read, create, update and delete user
 * groups, each gated by role and scope attribute filters. Each action builds a CallerUserInfo from
 * the request principal and passes it to userGroupRepository, which does the reads and writes.
 * Before create and update, userGroupManagerWrapper looks up existing groups by id or by name
 * within a tenant. Repository calls return an OperationResult; on failure, its Result value (a
 * DbReturn member or an HttpStatusCode) selects the HTTP response. Successful writes record an
 * audit entry through emaAuditLogger.
 */
using MeshWebCore.WebApi.Filters;
using MeshWebCore.WebApi.Helpers;
using MeshWebCore.WebApi.Loggers;
using MeshWebCore.WebApi.Models;
using MeshWebCore.WebApi.UserRoleWrappers;
using MeshWebCore.WebApi.V13.Models;
using UserGroupIdentifier = MeshWebCore.WebApi.V13.Models.UserGroupIdentifier;
using MeshWebCore.WebApi.V13.Models.Repositories;
using ITenantsRepository = MeshWebCore.WebApi.V13.Models.Repositories.ITenantsRepository;
using MeshServersCommon.code;
using MeshServersCommon.code.Logging;
using static MeshServersCommon.MeshDatabase;
using NLog;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Web.Http;
using System.Web.Http.Description;
using System.Web.Http.Hosting;
using System;
using MeshServersCommon.UserRoleSystem.Repositories;

namespace MeshWebCore.WebApi.V13.Controllers
{
    [RouteMultiPrefix("api/v13/userGroups")]
    public class UserGroupsV13Controller : ApiController
    {
        /// <summary>
        /// Used only when a global administrator creates a group, to confirm that the tenant named
        /// in the body exists.
        /// </summary>
        private readonly ITenantsRepository tenantsRepository;
        /// <summary>
        /// Does the persistent work for every action and returns OperationResult objects whose
        /// Result field carries either the payload or a failure marker.
        /// </summary>
        private readonly IUserGroupRepository userGroupRepository;
        private readonly ICallerInfoHelper callerInfoHelper;
        /// <summary>
        /// Used for existence and name-uniqueness lookups before create and update. Its group
        /// objects expose GroupId, TenantId, CreatedBy and CreatedOn.
        /// </summary>
        private readonly IUserGroupManagerWrapper userGroupManagerWrapper;
        /// <summary>
        /// Builds caller HTTP details and writes audit entries after each successful create, update
        /// or delete.
        /// </summary>
        private readonly IEmaAuditLogger emaAuditLogger;
        /// <summary>
        /// Captured once in the constructor and reused as ExecutionStartTimeUtc in every audit
        /// entry. The matching end time is taken when the entry is built.
        /// </summary>
        private readonly DateTime execStartTime;

        /// <summary>
        /// All collaborators are supplied through constructor injection. Only the timestamp is
        /// computed here.
        /// </summary>
        public UserGroupsV13Controller(IUserGroupRepository userGroupRepository, 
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
            // UTC keeps the audit start time comparable with the UTC end time written later.
            this.execStartTime = DateTime.UtcNow;
        }

        /// <summary>
        /// Read access is also granted to EndpointGroupsCreator, a role that the POST, PUT and
        /// DELETE actions do not list.
        /// </summary>
        [Route("")]
        [HttpGet]
        [BuiltInRoleAuthorizationFilter(RolesRepository.RoleEnum.GlobalAdministrator, RolesRepository.RoleEnum.TenantAdministrator, RolesRepository.RoleEnum.AccountManager, RolesRepository.RoleEnum.EndpointGroupsCreator)]
        [ScopeAuthorizationFilter(MeshServersCommon.code.Globals.CC_ScopeEnum.TenantManager)]  
        [ResponseType(typeof(List<UserGroup>))]
        public IHttpActionResult GetAll()
        {
            // Caller info is resolved before the try block, so an exception raised here is not
            // handled by the catch below.
            CallerUserInfo callerInfo = this.callerInfoHelper.GetCallerUserInfo(RequestContext.Principal.Identity);
            // Starts as an empty list, but it is replaced by the repository result or the action
            // returns early from the catch.
            List<UserGroup> userGroups = new List<UserGroup>();

            try
            {
                // The caller info is handed to the repository together with the request.
                userGroups = userGroupRepository.GetAll(callerInfo);
            }
            catch (Exception exc)
            {
                // The exception is logged under the caller's user id, and the client receives a
                // bare 500 with no exception details.
                WebApiLogger.GetNLogger(callerInfo.userId).Error(exc, "Unexpected errror occured during getting all the User Group");
                return InternalServerError();
            }

            return Ok(userGroups);
        }

        /// <summary>
        /// The route marks the id as optional, while the action binds it to a non-nullable int.
        /// </summary>
        [Route("{userGroupId?}")]
        [HttpGet]
        [BuiltInRoleAuthorizationFilter(RolesRepository.RoleEnum.GlobalAdministrator, RolesRepository.RoleEnum.TenantAdministrator, RolesRepository.RoleEnum.AccountManager, RolesRepository.RoleEnum.EndpointGroupsCreator)]
        [ScopeAuthorizationFilter(MeshServersCommon.code.Globals.CC_ScopeEnum.TenantManager)]  
        [ResponseType(typeof(UserGroup))]

        public IHttpActionResult GetUserGroup(int userGroupId)
        {
            // Zero and negative ids, for example -3, are rejected with status 400 and the
            // invalid-id error text before any lookup runs.
            if (userGroupId <= 0)
            {
                return BadRequest(ExtendedError.Create(ErrorCode.USERGROUPID_PARAMETER_INVALID_400).ToString());
            }

            CallerUserInfo CallerInfo = this.callerInfoHelper.GetCallerUserInfo(RequestContext.Principal.Identity);
            // On success, Result holds the UserGroup. On failure, Result holds a marker that is
            // mapped below.
            OperationResult result = userGroupRepository.GetById(userGroupId, CallerInfo);
            if (result.Success)
            {
                UserGroup userGroup = (UserGroup)result.Result;
                return Ok(userGroup);
            }
            else
            {
                // Failure markers map to responses: DbReturn.Nothing gives 404, DbReturn.Error
                // gives 500, HttpStatusCode.Forbidden gives 403. Anything else, including a null
                // Result, gives 400. The null checks keep Equals from being called on a null
                // Result.
                if (result.Result != null && result.Result.Equals(MeshInterface.DbReturn.Nothing))
                {
                    return NotFound();
                }
                else if (result.Result != null && result.Result.Equals(MeshInterface.DbReturn.Error))
                {
                    return InternalServerError();
                }
                else if (result.Result != null && result.Result.Equals(HttpStatusCode.Forbidden))
                {
                    return StatusCode(HttpStatusCode.Forbidden);
                }
                else
                {
                    return BadRequest();
                }
            }
        }

        /// <summary>
        /// Creation is limited to global administrators, tenant administrators and account
        /// managers.
        /// </summary>
        [Route("")]
        [HttpPost]
        [ResponseType(typeof(UserGroup))]
        [BuiltInRoleAuthorizationFilter(RolesRepository.RoleEnum.GlobalAdministrator, RolesRepository.RoleEnum.TenantAdministrator, RolesRepository.RoleEnum.AccountManager)]
        [ScopeAuthorizationFilter(MeshServersCommon.code.Globals.CC_ScopeEnum.TenantManager)]
        public IHttpActionResult InsertUserGroup([FromBody] UserGroup userGroup)
        {
            // A missing or unparseable body binds to null and is rejected before model validation
            // is consulted.
            if (userGroup == null)
            {
                return BadRequest(ExtendedError.Create(ErrorCode.MODEL_CANNOT_BE_NULL_400).ToString());
            }
            else if (!ModelState.IsValid)
            {
                // Returns the model-binding and validation errors themselves as the 400 payload.
                return BadRequest(ModelState);
            }
            else
            {
                CallerUserInfo callerInfo = this.callerInfoHelper.GetCallerUserInfo(RequestContext.Principal.Identity);
                // A global administrator must name the target tenant in the body. Other roles
                // create the group in the tenant already set in their caller info.
                if (callerInfo.role == RolesRepository.RoleEnum.GlobalAdministrator)
                {
                    // Guid.Empty counts as an absent tenant for a global administrator.
                    if (userGroup.TenantId == Guid.Empty)
                    {
                        return BadRequest(ExtendedError.Create(ErrorCode.TENANTID_PARAMETER_INVALID_400).ToString());
                    }
                    else
                    {
                        // The tenant must exist. An unknown id yields the same 400 error as an
                        // empty one.
                        Tenant tenant = this.tenantsRepository.GetTenantById(userGroup.TenantId);
                        if (tenant == null)
                        {
                            return BadRequest(ExtendedError.Create(ErrorCode.TENANTID_PARAMETER_INVALID_400).ToString());
                        }
                        // Overwrites the caller's tenant so that the duplicate check and the Add
                        // call below both target the chosen tenant.
                        callerInfo.tenantId = tenant.TenantId;
                    }
                }
                // Trimming happens before the duplicate lookup, so "  Sales " is compared as
                // "Sales" against existing names in that tenant.
                userGroup.Name = userGroup.Name.Trim();

                // check if User Group already exists
                var existingGroup = this.userGroupManagerWrapper.GetGroupByNameAndTenantId(userGroup.Name, callerInfo.tenantId.Value);
                // A same-named group in the tenant stops creation with status 400 carrying the
                // name-conflict error text.
                if (existingGroup != null)
                {
                    return BadRequest(ExtendedError.Create(ErrorCode.USER_GROUP_NAME_CONFLICT_409).ToString());
                }

                userGroup.Name = userGroup.Name;
                // The stored description is saved without leading or trailing whitespace.
                userGroup.Description = userGroup.Description.Trim();

                // The repository receives the caller info with the tenant resolved above.
                OperationResult result = this.userGroupRepository.Add(userGroup, callerInfo);
                if (result.Success)
                {
                    // Caller URI, IP address and user agent are taken from the current request for
                    // the audit entry.
                    HttpCallerInfo httpCallerInfo = emaAuditLogger.GetHttpCallerInfo(this.Request);
                    emaAuditLogger.LogAudit(new EmaAuditLogEntry
                    {
                        Source = LogEventSource.WebApi,
                        Action = LogEventAction.NewGroup,
                        TenantId = userGroup.TenantId,
                        Uri = httpCallerInfo.Uri,
                        ResourceId = userGroup.UserGroupId.ToString(),
                        ResourceType = LogResourceType.USER_GROUP,
                        ResourceName = userGroup.Name,
                        CallerId = callerInfo.userId,
                        CallerName = callerInfo.userName,
                        CallerIpAddress = httpCallerInfo.CallerIPAddress,
                        CallerUserAgent = httpCallerInfo.CallerUserAgent,
                        Event = $"Created User Group '{userGroup.Name}'",
                        ExecutionStartTimeUtc = this.execStartTime,
                        ExecutionEndTimeUtc = DateTime.UtcNow,
                    });

                    // Returns the object the repository produced, cast to UserGroup, rather than
                    // the submitted body.
                    return Ok((UserGroup)result.Result);
                }
                else
                {
                    // A DbReturn.Error marker gives 500. Any other failure gives 400 with the
                    // repository's message as the body.
                    if (result.Result != null && result.Result.Equals(MeshInterface.DbReturn.Error))
                    {
                        return InternalServerError();
                    }
                    return BadRequest(result.Message);
                }
            }
        }

        /// <summary>
        /// Only the name and description of an existing group can change through this action.
        /// </summary>
        [Route("{userGroupId?}")]
        [HttpPut]
        [ResponseType(typeof(UserGroup))]
        [BuiltInRoleAuthorizationFilter(RolesRepository.RoleEnum.GlobalAdministrator, RolesRepository.RoleEnum.TenantAdministrator, RolesRepository.RoleEnum.AccountManager)]
        [ScopeAuthorizationFilter(MeshServersCommon.code.Globals.CC_ScopeEnum.TenantManager)]
        public IHttpActionResult UpdateUserGroup(int userGroupId, [FromBody] UserGroup userGroup)
        {
            // Ids of zero or below are rejected before the body is examined.
            if (userGroupId <= 0)
            {
                return BadRequest(ExtendedError.Create(ErrorCode.USERGROUPID_PARAMETER_INVALID_400).ToString());
            }
            if (userGroup == null)
            {
                return BadRequest(ExtendedError.Create(ErrorCode.MODEL_CANNOT_BE_NULL_400).ToString());
            }
            else if (!ModelState.IsValid)
            {
                // Validation errors are returned as the 400 payload, as in creation.
                return BadRequest(ModelState);
            }

            // check if group to be updated exists
            var existingGroup = this.userGroupManagerWrapper.GetGroupById(userGroupId);

            // A missing group returns 404 before any tenant check, so the caller's tenant does not
            // affect this outcome.
            if(existingGroup == null)
            {
                return StatusCode(HttpStatusCode.NotFound);
            }
            
            // get caller info
            CallerUserInfo callerInfo = this.callerInfoHelper.GetCallerUserInfo(RequestContext.Principal.Identity);

            //If role is not Root Admin ,tenant is a required field
            if (callerInfo.role != RolesRepository.RoleEnum.GlobalAdministrator)
            {
                // For callers who are not global administrators, ownership is decided below by the
                // stored group's tenant.
                Guid? tenantId = userGroup.TenantId;

                if (!string.IsNullOrEmpty(tenantId.ToString()))
                {                    
                    if (callerInfo.role != RolesRepository.RoleEnum.GlobalAdministrator)
                    {
                        // The body's TenantId is replaced by the stored group's tenant, so a body
                        // naming another tenant cannot pass the comparison that follows.
                        tenantId = existingGroup.TenantId;

                        //Root admin can update the user group for any tenant, **CURRENTLY NOT SUPPORTED ON THE WEBUI**
                        //Other roles only the group which they belong to.
                        if (tenantId != callerInfo.tenantId)
                        {
                            // A caller whose tenant differs from the group's tenant receives 403
                            // and nothing is changed.
                            return StatusCode(HttpStatusCode.Forbidden);
                        }
                    }
                }
            }

            // Name and description are trimmed before the uniqueness lookup, matching the creation
            // path.
            userGroup.Name = userGroup.Name.Trim();
            userGroup.Description = userGroup.Description.Trim();

            // Uniqueness is checked inside the existing group's tenant. A hit carrying this same
            // id is the group itself, so saving group 7 with its unchanged name "Ops" finds group
            // 7 and raises no conflict.
            var groupWithSameNameExists = this.userGroupManagerWrapper.GetGroupByNameAndTenantId(userGroup.Name, existingGroup.TenantId);
            if (groupWithSameNameExists != null && groupWithSameNameExists.GroupId != userGroupId)
            {
                // Unlike creation, a rename conflict here returns a true 409 status.
                HttpResponseMessage conflictResponse;
                using (HttpRequestMessage conflictRequest = new HttpRequestMessage())
                {
                    // CreateErrorResponse needs an HttpConfiguration on the request's properties.
                    // A fresh one is attached to this standalone request for that reason.
                    conflictRequest.Properties.Add(HttpPropertyKeys.HttpConfigurationKey, new HttpConfiguration());
                    conflictResponse = conflictRequest.CreateErrorResponse(HttpStatusCode.Conflict, ExtendedError.Create(ErrorCode.USER_GROUP_NAME_CONFLICT_409).ToString());
                }
                // The response is built inside the using block, and only the request is disposed
                // before it is returned.
                return ResponseMessage(conflictResponse);
            }

            // only update name and description
            userGroup.UserGroupId = existingGroup.GroupId;
            // Creator, creation time and tenant are copied from the stored group, so values for
            // these fields in the body are discarded.
            userGroup.CreatedBy = existingGroup.CreatedBy;
            userGroup.CreatedOn = existingGroup.CreatedOn;
            userGroup.TenantId = existingGroup.TenantId;

            // The id from the route is passed together with the body, which now carries the stored
            // group's id.
            OperationResult updateResult = userGroupRepository.Update(userGroupId, userGroup, callerInfo);
            if (updateResult.Success)
            {
                // On success, Result holds a user-role-system Group, which is converted to the v13
                // UserGroup for both the audit entry and the response.
                var userGroupV13Object = new UserGroup((MeshServersCommon.UserRoleSystem.Models.Group)updateResult.Result);

                // Audit fields are taken from the converted object, so they reflect what the
                // repository returned.
                HttpCallerInfo httpCallerInfo = emaAuditLogger.GetHttpCallerInfo(this.Request);
                emaAuditLogger.LogAudit(new EmaAuditLogEntry
                {
                    Source = LogEventSource.WebApi,
                    Action = LogEventAction.EditGroup,
                    TenantId = userGroupV13Object.TenantId,
                    Uri = httpCallerInfo.Uri,
                    ResourceId = userGroupV13Object.UserGroupId.ToString(),
                    ResourceType = LogResourceType.USER_GROUP,
                    ResourceName = userGroupV13Object.Name,
                    CallerId = callerInfo.userId,
                    CallerName = callerInfo.userName,
                    CallerIpAddress = httpCallerInfo.CallerIPAddress,
                    CallerUserAgent = httpCallerInfo.CallerUserAgent,
                    Event = $"Updated User Group '{userGroupV13Object.Name}'",
                    ExecutionStartTimeUtc = this.execStartTime,
                    ExecutionEndTimeUtc = DateTime.UtcNow,
                });

                // The response body is the converted group as stored, not the submitted body.
                return Ok(userGroupV13Object);
            }

            // A DbReturn.Error marker gives 500.
            if (updateResult.Result != null && updateResult.Result.Equals(MeshInterface.DbReturn.Error))
            {
                return InternalServerError();
            }

            // Every other update failure also returns 500.
            return InternalServerError();
        }

        /// <summary>
        /// Deletion is limited to the same three roles as create and update.
        /// </summary>
        [Route("{userGroupId?}")]
        [HttpDelete]
        [ResponseType(typeof(void))]
        [BuiltInRoleAuthorizationFilter(RolesRepository.RoleEnum.GlobalAdministrator, RolesRepository.RoleEnum.TenantAdministrator, RolesRepository.RoleEnum.AccountManager)]
        [ScopeAuthorizationFilter(MeshServersCommon.code.Globals.CC_ScopeEnum.TenantManager)]
        public IHttpActionResult DeleteUserGroup(int userGroupId)
        {
            // Ids of zero or below return 400 before the repository is called.
            if (userGroupId <= 0)
            {
                return BadRequest(ExtendedError.Create(ErrorCode.USERGROUPID_PARAMETER_INVALID_400).ToString());
            }

            CallerUserInfo callerInfo = this.callerInfoHelper.GetCallerUserInfo(RequestContext.Principal.Identity);
            // No existence or tenant check runs here. Missing-group and forbidden outcomes come
            // back from the repository in the result.
            OperationResult result = userGroupRepository.Delete(userGroupId, callerInfo);
            if (result.Success)
            {
                // On success, Result is a UserGroupIdentifier whose id and name are used for the
                // audit entry.
                var deletedUserGroup = (UserGroupIdentifier)result.Result;

                HttpCallerInfo httpCallerInfo = emaAuditLogger.GetHttpCallerInfo(this.Request);
                // The audit tenant comes from the caller info, while create and update use the
                // group's own tenant.
                emaAuditLogger.LogAudit(new EmaAuditLogEntry
                {
                    Source = LogEventSource.WebApi,
                    Action = LogEventAction.RemoveGroup,
                    TenantId = callerInfo.tenantId,
                    Uri = httpCallerInfo.Uri,
                    ResourceId = deletedUserGroup.UserGroupId.ToString(),
                    ResourceType = LogResourceType.USER_GROUP,
                    ResourceName = deletedUserGroup.Name,
                    CallerId = callerInfo.userId,
                    CallerName = callerInfo.userName,
                    CallerIpAddress = httpCallerInfo.CallerIPAddress,
                    CallerUserAgent = httpCallerInfo.CallerUserAgent,
                    Event = $"Deleted User Group '{deletedUserGroup.Name}'",
                    ExecutionStartTimeUtc = this.execStartTime,
                    ExecutionEndTimeUtc = DateTime.UtcNow,
                });

                // Returns 204 with no body after the audit entry is written.
                return StatusCode(HttpStatusCode.NoContent);
            }
            else
            {
                // DbReturn.Nothing gives 404 and HttpStatusCode.Forbidden gives 403. Any other
                // failure, including a null Result, falls through to 500.
                if (result.Result != null && result.Result.Equals(MeshInterface.DbReturn.Nothing))
                {
                    return NotFound();
                }
                else if (result.Result != null && result.Result.Equals(HttpStatusCode.Forbidden))
                {
                    return StatusCode(HttpStatusCode.Forbidden);
                }
                return InternalServerError();
            }
        }
            
    }
}
