/*
 * ASP.NET Web API controller for creating, reading, updating and deleting user groups, with each
 * action limited by built-in role and scope filters. Each action first resolves the caller's role,
 * user and tenant through ICallerInfoHelper, then calls the user group repository with that caller
 * info. Inserts and updates also look up existing groups through IUserGroupManagerWrapper to check
 * names and ownership. The repository's result object is turned into an HTTP status, and each
 * successful write is recorded with the audit logger. Inserts and updates have an ordering rule:
 * names are trimmed before the duplicate check, so that stored names and compared names match.
 */
using MeshWebCore.WebApi.Filters;
using MeshWebCore.WebApi.Helpers;
using MeshWebCore.WebApi.Loggers;
using MeshWebCore.WebApi.Models;
using MeshWebCore.WebApi.Models.Repositories;
using MeshWebCore.WebApi.UserRoleWrappers;
using Microsoft.AspNet.Identity;
using Microsoft.IdentityModel.Tokens;
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Web.Http;
using System.Web.Http.Description;
using System.Web.UI.WebControls;
using static MeshServersCommon.UserRoleSystem.Repositories.RolesRepository;
using static MeshServersCommon.UserRoleSystem.Repositories.UserGroupsRepository;
using static MeshServersCommon.code.Globals;
using MeshInterface;
using static MeshServersCommon.MeshDatabase;
using MeshServersCommon.code.Logging;

namespace MeshWebCore.WebApi.Controllers
{
    /// <summary>
    /// The class carries two route prefixes, and its actions use the same relative routes under
    /// each of them.
    /// </summary>
    [RouteMultiPrefix("api/v14/userGroups")]
    [RouteMultiPrefix("api/latest/userGroups")]
    public class UserGroupsController : ApiController
    {
        private readonly ITenantsRepository tenantsRepository;
        private readonly IUserGroupRepository userGroupRepository;
        private readonly ICallerInfoHelper callerInfoHelper;
        private readonly IUserGroupManagerWrapper userGroupManagerWrapper;
        private readonly IEmaAuditLogger emaAuditLogger;
        /// <summary>
        /// Set in the constructor and used as ExecutionStartTimeUtc in every audit entry this
        /// controller writes, so the logged duration runs from construction to the moment the entry
        /// is built.
        /// </summary>
        private readonly DateTime execStartTime;

        public UserGroupsController(IUserGroupRepository userGroupRepository, ICallerInfoHelper callerInfoHelper, IUserGroupManagerWrapper userGroupManagerWrapper, ITenantsRepository tenantsRepository, IEmaAuditLogger emaAuditLogger)
        {
            this.userGroupRepository = userGroupRepository;
            this.callerInfoHelper = callerInfoHelper;
            this.userGroupManagerWrapper = userGroupManagerWrapper;
            this.tenantsRepository = tenantsRepository;
            this.emaAuditLogger = emaAuditLogger;
            execStartTime = DateTime.UtcNow;
        }

        /// <summary>
        /// Read actions also admit EndpointGroupsCreator, while the insert, update and delete
        /// actions allow only the three administrative roles.
        /// </summary>
        [BuiltInRoleAuthorizationFilter(RoleEnum.GlobalAdministrator, RoleEnum.TenantAdministrator, RoleEnum.AccountManager, RoleEnum.EndpointGroupsCreator)]
        [ScopeAuthorizationFilter(CC_ScopeEnum.TenantManager)]
        [Route]
        [HttpGet]
        [ResponseType(typeof(List<UserGroup>))]
        public IHttpActionResult GetAll()
        {
            // Which groups come back is left to the repository, which is given the caller's
            // identity and tenant.
            CallerUserInfo callerUserInfo = callerInfoHelper.GetCallerUserInfo(RequestContext.Principal.Identity);

            List<UserGroup> allUserGroups = new List<UserGroup>();

            try
            {
                allUserGroups = userGroupRepository.GetAll(callerUserInfo); 
            }
            catch (Exception e)
            {
                // Any exception is logged under the caller's user id and becomes a bare 500, so no
                // exception detail reaches the client.
                WebApiLogger.GetNLogger(callerUserInfo.userId).Error(e, "Unexpected errror occured during getting all the User Group");
                return InternalServerError();
            }
            
            return Ok(allUserGroups);
        }

        [BuiltInRoleAuthorizationFilter(RoleEnum.GlobalAdministrator, RoleEnum.TenantAdministrator, RoleEnum.AccountManager, RoleEnum.EndpointGroupsCreator)]
        [ScopeAuthorizationFilter(CC_ScopeEnum.TenantManager)]
        [Route("{userGroupId?}")]
        [HttpGet]
        [ResponseType(typeof(UserGroup))]
        public IHttpActionResult GetUserGroup(int userGroupId)
        {
            // Ids of zero or below are rejected before any caller lookup or database call.
            if (userGroupId <= 0)
            {
                return BadRequest(ExtendedError.Create(ErrorCode.USERGROUPID_PARAMETER_INVALID_400).ToString());
            }

            CallerUserInfo callerUserInfo = callerInfoHelper.GetCallerUserInfo(RequestContext.Principal.Identity);

            var result = userGroupRepository.GetById(userGroupId, callerUserInfo);
            // On success Result holds the group; on failure the same field holds a marker value,
            // and the branches below map it to a status.
            if (result.Success)
            {
                var group = (UserGroup)result.Result;
                return Ok(group);
            }
            else if (result.Result != null && result.Result.Equals(DbReturn.Nothing))
            {
                return NotFound();
            }
            else if (result.Result != null && result.Result.Equals(DbReturn.Error))
            {
                return InternalServerError();
            }
            else if (result.Result != null && result.Result.Equals(HttpStatusCode.Forbidden))
            {
                return StatusCode(HttpStatusCode.Forbidden);
            }

            // Reached when the failure carries a null Result or a marker not handled above.
            return BadRequest(); 
        }

        [BuiltInRoleAuthorizationFilter(RoleEnum.GlobalAdministrator, RoleEnum.TenantAdministrator, RoleEnum.AccountManager)]
        [ScopeAuthorizationFilter(CC_ScopeEnum.TenantManager)]
        [Route]
        [HttpPost]
        [ResponseType(typeof(UserGroup))]
        public IHttpActionResult InsertUserGroup([FromBody] UserGroup userGroup)
        {
            if (userGroup == null)
            {
                return BadRequest(ExtendedError.Create(ErrorCode.MODEL_CANNOT_BE_NULL_400).ToString());
            }

            // Model validation runs only after the null check, because a missing body gives a null
            // model and would otherwise be reported as an empty ModelState error.
            if (!ModelState.IsValid)
            {
                return BadRequest(ModelState);
            }

            CallerUserInfo callerUserInfo = callerInfoHelper.GetCallerUserInfo(RequestContext.Principal.Identity);

            // A global administrator has no fixed tenant, so the body must name one; other roles
            // have their tenant taken from the caller info.
            if (callerUserInfo.role == RoleEnum.GlobalAdministrator && userGroup.TenantId == Guid.Empty)
            {
                return BadRequest(ExtendedError.Create(ErrorCode.TENANTID_PARAMETER_INVALID_400).ToString());
            }

            if (callerUserInfo.role == RoleEnum.GlobalAdministrator)
            {
                // verify - if superadmin sent the creation request, then tenantId is sent together, 
                // so we need to check the provided tenantId corresponds to a valid tenant in db
                // if caller is not superadmin, then this check is not necessary because tenantId is tied to caller's one
                var tenant = tenantsRepository.GetTenantById(userGroup.TenantId);
                if (tenant == null)
                {
                    return BadRequest(ExtendedError.Create(ErrorCode.TENANTID_PARAMETER_INVALID_400).ToString());

                }
                // The caller info is overwritten with the target tenant, so the name check and the
                // repository Add below both work on the tenant named in the body.
                callerUserInfo.tenantId = tenant.TenantId;
            }

            // trim the names
            userGroup.Name = userGroup.Name.Trim();
            // Names must be unique within a tenant, and the check uses the trimmed name, so "
            // Sales " collides with an existing "Sales". Here the conflict code is sent with
            // status 400, while UpdateUserGroup answers a name clash with a real 409. If tenantId
            // has no value, .Value throws InvalidOperationException.
            if (userGroupManagerWrapper.GetGroupByNameAndTenantId(userGroup.Name, callerUserInfo.tenantId.Value) != null)
            {
                return BadRequest(ExtendedError.Create(ErrorCode.USER_GROUP_NAME_CONFLICT_409).ToString());
            }

            userGroup.Name = userGroup.Name;
            // Trim throws on a null Description, so the body must carry one.
            userGroup.Description = userGroup.Description.Trim();

            // The group is passed in already trimmed; the audit entry below reads its name and id
            // after Add returns.
            var result = userGroupRepository.Add(userGroup, callerUserInfo);
            if (result.Success)
            {
                // audit log
                var callerInfo = emaAuditLogger.GetHttpCallerInfo(Request);

                // The entry is written only after the repository reports success, so a failed
                // insert leaves no audit record.
                emaAuditLogger.LogAudit(new EmaAuditLogEntry { Source = LogEventSource.WebApi,
                                                               Action = LogEventAction.NewGroup,
                                                               TenantId = userGroup.TenantId,
                                                               Uri = callerInfo.Uri, 
                                                               ResourceId = userGroup.UserGroupId.ToString(),
                                                               ResourceType = LogResourceType.USER_GROUP,
                                                               ResourceName= userGroup.Name,
                                                               CallerId = callerUserInfo.userId,
                                                               CallerName = callerUserInfo.userName,
                                                               CallerIpAddress = callerInfo.CallerIPAddress,
                                                               CallerUserAgent = callerInfo.CallerUserAgent,
                                                               Event = "Created User Group '" + userGroup.Name + "'",
                                                               ExecutionStartTimeUtc = execStartTime,
                                                               ExecutionEndTimeUtc = DateTime.UtcNow
                                                             });

                return Ok((UserGroup)result.Result);
            }
            else if (result.Result != null && result.Result.Equals(DbReturn.Error))
            {
                return InternalServerError();
            }
            // Any failure other than a database error is reported as 400 with the repository's
            // message.
            return BadRequest(result.Message);
        }

        [BuiltInRoleAuthorizationFilter(RoleEnum.GlobalAdministrator, RoleEnum.TenantAdministrator, RoleEnum.AccountManager)]
        [ScopeAuthorizationFilter(CC_ScopeEnum.TenantManager)]
        [Route("{userGroupId?}")]
        [HttpPut]
        [ResponseType(typeof(UserGroup))]
        public IHttpActionResult UpdateUserGroup(int userGroupId, [FromBody] UserGroup userGroup)
        {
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

            // The group is looked up before the caller is resolved, so an unknown id gives 404
            // even when that id would belong to another tenant.
            var existingGroup = userGroupManagerWrapper.GetGroupById(userGroupId);
            if (existingGroup == null)
            {
                return StatusCode(HttpStatusCode.NotFound);
            }

            // Only the caller's role, user id and tenant are used from here on.
            CallerUserInfo callerUserInfo = callerInfoHelper.GetCallerUserInfo(RequestContext.Principal.Identity);

            // ensure a caller other than the superadmin is not trying to update a group belonging to a different tenant
            if ((callerUserInfo.role != RoleEnum.GlobalAdministrator))
            {
                var tenantId = userGroup.TenantId;
                if (!string.IsNullOrEmpty(tenantId.ToString()) && callerUserInfo.role != RoleEnum.GlobalAdministrator)
                {
                    // The tenant is taken from the stored group, not from the body, so a caller
                    // cannot pass this check by sending their own tenant id with another tenant's
                    // group.
                    tenantId = existingGroup.TenantId;
                    if (tenantId != callerUserInfo.tenantId)
                    {
                        return StatusCode(HttpStatusCode.Forbidden);
                    }
                }
            }

            // trim the names
            userGroup.Name = userGroup.Name.Trim();
            // As in InsertUserGroup, a null Description in the body makes Trim throw.
            userGroup.Description = userGroup.Description.Trim();

            // The name check runs in the stored group's tenant. Finding the group under its own id
            // is allowed, so a group can keep its current name.
            var groupWithName = userGroupManagerWrapper.GetGroupByNameAndTenantId(userGroup.Name, existingGroup.TenantId);
            if (groupWithName != null && groupWithName.GroupId != userGroupId)
            {
                using (var httpRequestMessage = new HttpRequestMessage())
                {
                    // CreateErrorResponse needs an HttpConfiguration in the request properties, so
                    // a bare request message is given a new configuration in order to build a 409
                    // response with the error code.
                    httpRequestMessage.Properties.Add(System.Web.Http.Hosting.HttpPropertyKeys.HttpConfigurationKey, new System.Web.Http.HttpConfiguration());
                    var response = httpRequestMessage.CreateErrorResponse(HttpStatusCode.Conflict, ExtendedError.Create(ErrorCode.USER_GROUP_NAME_CONFLICT_409).ToString());

                    return ResponseMessage(response);
                }
            }

            //ReadOnly properties of User
            userGroup.UserGroupId = existingGroup.GroupId;
            // Id, creator, creation time and tenant are copied from the stored group, so any
            // values for them in the body are ignored.
            userGroup.CreatedBy = existingGroup.CreatedBy;
            userGroup.CreatedOn = existingGroup.CreatedOn;
            userGroup.TenantId = existingGroup.TenantId;

            var result = userGroupRepository.Update(userGroupId, userGroup, callerUserInfo);
            if (result.Success)
            {
                // The repository returns the stored Group model, which is wrapped as a UserGroup
                // for the response and the audit entry.
                var updatedGroup = new UserGroup((MeshServersCommon.UserRoleSystem.Models.Group)result.Result);
                // audit log
                var callerInfo = emaAuditLogger.GetHttpCallerInfo(Request);

                emaAuditLogger.LogAudit(new EmaAuditLogEntry
                {
                    Source = LogEventSource.WebApi,
                    Action = LogEventAction.EditGroup,
                    TenantId = updatedGroup.TenantId,
                    Uri = callerInfo.Uri,
                    ResourceId = updatedGroup.UserGroupId.ToString(),
                    ResourceType = LogResourceType.USER_GROUP,
                    ResourceName = updatedGroup.Name,
                    CallerId = callerUserInfo.userId,
                    CallerName = callerUserInfo.userName,
                    CallerIpAddress = callerInfo.CallerIPAddress,
                    CallerUserAgent = callerInfo.CallerUserAgent,
                    Event = "Updated User Group '" + updatedGroup.Name + "'",
                    ExecutionStartTimeUtc = execStartTime,
                    ExecutionEndTimeUtc = DateTime.UtcNow
                });
                
                return Ok(updatedGroup);
            }
            else if (result.Result != null && result.Result.Equals(DbReturn.Error))
            {
               return InternalServerError();
            }
            // Every failure, whether marked as a database error or not, is reported as 500.
            return InternalServerError();
        }


        [BuiltInRoleAuthorizationFilter(RoleEnum.GlobalAdministrator, RoleEnum.TenantAdministrator, RoleEnum.AccountManager)]
        [ScopeAuthorizationFilter(CC_ScopeEnum.TenantManager)]
        [Route("{userGroupId?}")]
        [HttpDelete]
        [ResponseType(typeof(void))]
        public IHttpActionResult DeleteUserGroup(int userGroupId)
        {
            if (userGroupId <= 0)
            {
                return BadRequest(ExtendedError.Create(ErrorCode.USERGROUPID_PARAMETER_INVALID_400).ToString());
            }

            CallerUserInfo callerUserInfo = callerInfoHelper.GetCallerUserInfo(RequestContext.Principal.Identity);

            // The repository checks ownership and existence itself; its result's markers are
            // mapped to 404 and 403 below.
            var result = userGroupRepository.Delete(userGroupId, callerUserInfo);
            if (result.Success)
            {
                // On success Result holds the deleted group's id and name, because the group no
                // longer exists to be read back for the audit entry.
                var groupIdentifierResult = (UserGroupIdentifier) result.Result;

                // audit log
                var callerInfo = emaAuditLogger.GetHttpCallerInfo(Request);

                // The audit tenant is the caller's tenant, since the deleted group's tenant is not
                // part of the identifier returned.
                emaAuditLogger.LogAudit(new EmaAuditLogEntry
                {
                    Source = LogEventSource.WebApi,
                    Action = LogEventAction.RemoveGroup,
                    TenantId = callerUserInfo.tenantId,
                    Uri = callerInfo.Uri,
                    ResourceId = groupIdentifierResult.UserGroupId.ToString(),
                    ResourceType = LogResourceType.USER_GROUP,
                    ResourceName = groupIdentifierResult.Name,
                    CallerId = callerUserInfo.userId,
                    CallerName = callerUserInfo.userName,
                    CallerIpAddress = callerInfo.CallerIPAddress,
                    CallerUserAgent = callerInfo.CallerUserAgent,
                    Event = "Deleted User Group '" + groupIdentifierResult.Name + "'",
                    ExecutionStartTimeUtc = execStartTime,
                    ExecutionEndTimeUtc = DateTime.UtcNow
                });
                // A successful delete returns 204 with no body.
                return StatusCode(HttpStatusCode.NoContent);
            }
            if (result.Result != null && result.Result.Equals(DbReturn.Nothing))
            {
                 return NotFound();
            }
            else if (result.Result != null && result.Result.Equals(HttpStatusCode.Forbidden))
            {
                return StatusCode(HttpStatusCode.Forbidden);
            }
            // Any other failure, including a null Result, becomes 500.
            return InternalServerError();
        }

    }
}
