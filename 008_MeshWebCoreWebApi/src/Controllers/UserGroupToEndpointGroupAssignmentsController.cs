using MeshInterface;
using MeshServersCommon;
using MeshServersCommon.code;
using static MeshServersCommon.code.Globals;
using MeshServersCommon.code.Logging;
using static MeshServersCommon.MeshDatabase;
using MeshWebCore.WebApi.Filters;
using MeshWebCore.WebApi.Helpers;
using MeshWebCore.WebApi.Loggers;
using MeshWebCore.WebApi.Models;
using MeshWebCore.WebApi.Models.Repositories;
using MeshWebCore.WebApi.UserRoleWrappers;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using System.Web;
using System.Web.Http;
using System.Web.Http.Description;
using static MeshServersCommon.UserRoleSystem.Repositories.RolesRepository;

namespace MeshWebCore.WebApi.Controllers
{
    /// <summary>
    /// Controller to manage user group assignments to endpoint group.
    /// </summary>   
    [RouteMultiPrefix("api/v14/userGroupToEndpointGroupAssignments")]
    [RouteMultiPrefix("api/latest/userGroupToEndpointGroupAssignments")]
    public class UserGroupToEndpointGroupAssignmentsController : ApiController
    {
        private readonly IUserGroupToEndpointGroupAssignmentRepository userGroupToEndpointGroupAssignmentRepository;
        private readonly ICallerInfoHelper callerInfoHelper;
        private readonly IUserGroupManagerWrapper userGroupManagerWrapper;
        private readonly IEndpointGroupRepository endpointGroupRepository;
        private readonly IEmaAuditLogger emaAuditLogger;
        private readonly DateTime execStartTime;
        /// <summary>
        /// Constructor initializing essential objects.
        /// </summary>
        /// <param name="userGroupToEndpointGroupAssignmentRepository"></param>
        /// <param name="callerInfoHelper"></param>
        /// <param name="userGroupManagerWrapper"></param>
        /// <param name="endpointGroupRepository"></param>
        /// <param name="emaAuditLogger"></param>
        public UserGroupToEndpointGroupAssignmentsController(IUserGroupToEndpointGroupAssignmentRepository userGroupToEndpointGroupAssignmentRepository, 
            ICallerInfoHelper callerInfoHelper, IUserGroupManagerWrapper userGroupManagerWrapper, 
            IEndpointGroupRepository endpointGroupRepository, IEmaAuditLogger emaAuditLogger)
        {
            this.userGroupToEndpointGroupAssignmentRepository = userGroupToEndpointGroupAssignmentRepository;
            this.callerInfoHelper = callerInfoHelper;
            this.userGroupManagerWrapper = userGroupManagerWrapper;
            this.endpointGroupRepository = endpointGroupRepository;
            this.emaAuditLogger = emaAuditLogger;
            // Web API builds a controller for each request, so this time marks when the request
            // started. It becomes ExecutionStartTimeUtc in every audit entry.
            this.execStartTime = DateTime.UtcNow;
        }
        /// <summary>
        /// Retrieve user groups assigned to an endpoint group having the specified identifier.
        /// </summary>
        /// <param name="endpointGroupId">Identifier of the endpoint group.</param>
        /// <returns>List of user groups assigned for the endpoint group.</returns>
        /// <response code="200">Successfully retrieved the user groups assigned for the specified endpoint group.</response>
        /// <response code="400">Endpoint group identifier field cannot be null.</response>
        /// <response code="403">You do not have the necessary permissions.</response>
        /// <response code="404">Specified endpoint group id does not exist.</response>
        /// <response code="423">The specified endpoint group is not allowed to be iniated from Apis.</response>        
        [HttpGet]
        [Route("{endpointGroupId?}")]
        [BuiltInRoleAuthorizationFilter(RoleEnum.TenantAdministrator, RoleEnum.EndpointGroupsCreator)]
        [ScopeAuthorizationFilter(CC_ScopeEnum.TenantManager)]
        [ResponseType(typeof(IEnumerable<UserGroupIdentifier>))]
        public async Task<IHttpActionResult> GetUserGroups(string endpointGroupId = null)
        {
            // The id is optional in the route, so a request without it still reaches this action.
            // It then gets a 400 with a specific error code instead of a routing 404.
            if (string.IsNullOrEmpty(endpointGroupId))
            {
                return BadRequest(ExtendedError.Create(ErrorCode.ENDPOINTGROUPID_PARAMETER_INVALID_400).ToString());
            }

            CallerUserInfo userInfo = this.callerInfoHelper.GetCallerUserInfo(RequestContext.Principal.Identity);
            EndpointGroup endpointGroup = await this.endpointGroupRepository.GetById(endpointGroupId);
            if (endpointGroup == null)
            {
                return NotFound();
            }

            // The group exists but belongs to another tenant, so this returns 403 rather than 404.
            // The caller's tenant id is turned into a string here because the endpoint group
            // stores its tenant id as text.
            if (userInfo.tenantId.ToString() != endpointGroup.TenantId)
            {
                return StatusCode(System.Net.HttpStatusCode.Forbidden);
            }

            OperationResult rs = this.userGroupToEndpointGroupAssignmentRepository.GetAll(endpointGroupId, userInfo);
            if (rs.Success)
            {
                // This cast depends on the repository returning IEnumerable<UserGroupIdentifier>
                // in Result whenever Success is true.
                return Ok((IEnumerable<UserGroupIdentifier>)rs.Result);
            }

            // On failure, Result holds a status marker instead of data. A boxed enum only equals a
            // value of its own enum type, so these checks never overlap and their order does not
            // matter.
            if (rs.Result != null && rs.Result.Equals(DbReturn.Error))
            {
                return InternalServerError();
            }
            if (rs.Result != null && rs.Result.Equals(HttpStatusCode.Forbidden))
            {
                return StatusCode(System.Net.HttpStatusCode.Forbidden);
            }

            return BadRequest(rs.Message);
        }

        /// <summary>
        /// Assign a user group to an endpoint group having the specified identifier.
        /// </summary>
        /// <param name="endpointGroupId">Identifier of the endpoint group.</param>
        /// <param name="userGroupIdentifierDTO">Posted data containing user group Id.</param>
        /// <returns>Assigned user group</returns>
        /// <response code="200">Successfully assigned a user group.</response>
        /// <response code="400">Validation error occurred posting necessary information.</response>
        /// <response code="403">You do not have the necessary permissions.</response>
        /// <response code="409">Unable to save changes due to concurrency updates conflict.</response> 
        /// <response code="423">The specified endpoint group is not allowed to be iniated from Apis.</response>
        /// <response code="500">Unable to save changes due to unsupported caller.</response>       
        [ResponseType(typeof(UserGroupIdentifierDTO))]
        [HttpPost]
        [Route("{endpointGroupId?}")]
        [BuiltInRoleAuthorizationFilter(RoleEnum.TenantAdministrator, RoleEnum.EndpointGroupsCreator)]
        [ScopeAuthorizationFilter(CC_ScopeEnum.TenantManager)]
        public IHttpActionResult AssignUserGroup(string endpointGroupId, [FromBody] UserGroupIdentifierDTO userGroupIdentifierDTO)
        {
            // The null-body check comes before ModelState so a missing body gets its own error
            // code and not a generic model error.
            if (userGroupIdentifierDTO == null)
            {
                return BadRequest(ExtendedError.Create(ErrorCode.MODEL_CANNOT_BE_NULL_400).ToString());
            }

            if (string.IsNullOrEmpty(endpointGroupId))
            {
                return BadRequest(ExtendedError.Create(ErrorCode.ENDPOINTGROUPID_PARAMETER_INVALID_400).ToString());
            }

            if (!ModelState.IsValid)
            {
                return BadRequest(ModelState);
            }

            // Caller info is read only after the input checks. It supplies the tenant compared
            // below and the user id used by the logger.
            CallerUserInfo userInfo = this.callerInfoHelper.GetCallerUserInfo(RequestContext.Principal.Identity);
            var userGroup = userGroupManagerWrapper.GetGroupById(userGroupIdentifierDTO.UserGroupId);

            if (userGroup == null)
            {
                return NotFound();
            }

            // A user group from another tenant is rejected even if the endpoint group belongs to
            // the caller's tenant.
            if (userGroup.TenantId != userInfo.tenantId)
            {
                return StatusCode(System.Net.HttpStatusCode.Forbidden);
            }

            // The earlier IsNullOrEmpty check lets a whitespace-only id through. Such an id only
            // reaches this point after the user group lookup, so it can still get 404 or 403
            // first.
            if (string.IsNullOrWhiteSpace(endpointGroupId))
            {
                WebApiLogger.GetNLogger(userInfo.userId).Error("Error occured due to null Endpoint Group Id input");
                return BadRequest(ExtendedError.Create(ErrorCode.ENDPOINTGROUPID_PARAMETER_INVALID_400).ToString());
            }

            OperationResult rs = this.userGroupToEndpointGroupAssignmentRepository.Assign(userGroupIdentifierDTO.UserGroupId, endpointGroupId, userInfo);
            if (rs.Success)
            {
                // On success, Result is expected to be the saved DTO. Its UserGroupId becomes the
                // audit ResourceId.
                var addedEntry = (UserGroupIdentifierDTO)rs.Result;

                var callerInfo = emaAuditLogger.GetHttpCallerInfo(Request);

                // The audit entry is written only after the repository reports success, so failed
                // or rejected requests leave no audit record. The end time is taken when the entry
                // is built.
                emaAuditLogger.LogAudit(new EmaAuditLogEntry
                {
                    Source = LogEventSource.WebApi,
                    Action = LogEventAction.UserGroupAssignedToEndpointGroup,
                    TenantId = userInfo.tenantId,
                    Uri = callerInfo.Uri,
                    ResourceId = addedEntry.UserGroupId.ToString(),
                    ResourceType = LogResourceType.USER_GROUP,
                    ResourceName = userGroup.Name,
                    CallerId = userInfo.userId,
                    CallerName = userInfo.userName,
                    CallerIpAddress = callerInfo.CallerIPAddress,
                    CallerUserAgent = callerInfo.CallerUserAgent,
                    Event = $"User Group '{userGroup.Name}' assigned to Endpoint Group ID '{endpointGroupId}'",
                    ExecutionStartTimeUtc = execStartTime,
                    ExecutionEndTimeUtc = DateTime.UtcNow
                });

                return Ok(addedEntry);
            }

            // The message is set to empty so the Conflict and Forbidden responses below never
            // receive a null message.
            if (rs.Message == null)
            {
                rs.Message = string.Empty;
            }

            if (rs.Result != null && rs.Result.Equals(HttpStatusCode.Conflict))
            {
                return new ExtendedHttpActionResult(Request, HttpStatusCode.Conflict, rs.Message);
            }
            if (rs.Result != null && rs.Result.Equals(HttpStatusCode.Forbidden))
            {
                return new ExtendedHttpActionResult(Request, HttpStatusCode.Forbidden, rs.Message);
            }
            if (rs.Result != null && rs.Result.Equals(DbReturn.Error))
            {
                return InternalServerError();
            }

            // Any failure not matched above becomes a 400 carrying the repository's message.
            return BadRequest(rs.Message);
        }

        /// <summary>
        ///  Disassociate a user group from an endpoint group having the specified identifiers.
        /// </summary>
        /// <param name="endpointGroupId">Identifier of the endpoint group.</param>
        /// <param name="userGroupId">Identifier of the user group.</param>
        /// <returns></returns>
        /// <response code="204">Successfully disassociated user group from endpoint group.</response>
        /// <response code="400">Endpoint group or user group id cannot be null or invalid.</response>
        /// <response code="403">You do not have the necessary permissions.</response>
        /// <response code="404">There is no user group for the specified endpoint group to disassociate.</response>  
        /// <response code="500">Cannot remove the users associated with this group at this time.</response>      
        [HttpDelete]
        [Route("{endpointGroupId?}/userGroup/{userGroupId?}")]
        [ResponseType(typeof(void))]
        [BuiltInRoleAuthorizationFilter(RoleEnum.TenantAdministrator, RoleEnum.EndpointGroupsCreator)]
        [ScopeAuthorizationFilter(CC_ScopeEnum.TenantManager)]
        public IHttpActionResult DisassociateUserGroup(string endpointGroupId = null, int userGroupId = 0)
        {
            // Caller info is resolved before validation so the log line below can be tagged with
            // the caller's user id.
            CallerUserInfo websiteUser = this.callerInfoHelper.GetCallerUserInfo(RequestContext.Principal.Identity);
            if (string.IsNullOrWhiteSpace(endpointGroupId))
            {
                WebApiLogger.GetNLogger(websiteUser.userId).Error("Error occured due to null Endpoint Group Id input");
                return BadRequest(ExtendedError.Create(ErrorCode.ENDPOINTGROUPID_PARAMETER_INVALID_400).ToString());
            }
            // When the route omits userGroupId it defaults to 0. Only positive ids are accepted.
            if (userGroupId <= 0)
            {
                return BadRequest(ExtendedError.Create(ErrorCode.USERGROUPID_PARAMETER_INVALID_400).ToString());
            }
            OperationResult rs = this.userGroupToEndpointGroupAssignmentRepository.Disassociate(endpointGroupId, userGroupId, websiteUser);

            if (rs.Success)
            {
                // The delete path never looks up the user group, so the name in the audit entry
                // comes from the removed entry the repository returns.
                var removedEntry = (UserGroupIdentifier)rs.Result;

                var callerInfo = emaAuditLogger.GetHttpCallerInfo(Request);

                emaAuditLogger.LogAudit(new EmaAuditLogEntry
                {
                    Source = LogEventSource.WebApi,
                    Action = LogEventAction.UserGroupDisassociatedFromEndpointGroup,
                    TenantId = websiteUser.tenantId,
                    Uri = callerInfo.Uri,
                    ResourceId = removedEntry.UserGroupId.ToString(),
                    ResourceType = LogResourceType.USER_GROUP,
                    ResourceName = removedEntry.Name,
                    CallerId = websiteUser.userId,
                    CallerName = websiteUser.userName,
                    CallerIpAddress = callerInfo.CallerIPAddress,
                    CallerUserAgent = callerInfo.CallerUserAgent,
                    Event = $"User Group '{removedEntry.Name}' disassociated from Endpoint Group ID '{endpointGroupId}'",
                    ExecutionStartTimeUtc = execStartTime,
                    ExecutionEndTimeUtc = DateTime.UtcNow
                });

                return StatusCode(HttpStatusCode.NoContent);
            }
            // A failed result carrying SUCCESS0 means there was no matching assignment to remove,
            // so this returns 404 instead of an error.
            if (rs.Result != null && rs.Result.Equals(DbReturn.Nothing))
            {
                return NotFound();
            } 
            if (rs.Result != null && rs.Result.Equals(HttpStatusCode.Forbidden))
            {
                return StatusCode(System.Net.HttpStatusCode.Forbidden);
            }
            if (rs.Result != null && rs.Result.Equals(DbReturn.Error))
            {
                return InternalServerError();
            }
            // Any failure not matched above becomes a 400 carrying the repository's message.
            return BadRequest(rs.Message);
        }
    }
}
