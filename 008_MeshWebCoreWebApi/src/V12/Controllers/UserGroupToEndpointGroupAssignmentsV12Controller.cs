/*
 * Handles the V12 routes that list, assign and remove links between user groups and endpoint
 * groups. Each action checks its route and body inputs, gets the caller from the request
 * principal, and checks tenant ownership: GetUserGroups checks the endpoint group's tenant and
 * AssignUserGroup checks the user group's tenant. The action then calls the assignment repository,
 * which returns an OperationResult. On success the payload becomes a 200 or 204 response. On
 * failure, the Result marker (a DbReturn or HttpStatusCode value) chooses the error status.
 * Successful assign and disassociate calls also write an audit entry timed from controller
 * construction.
 */
using MeshInterface;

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

using System;
using System.Collections.Generic;
using System.Net;
using System.Threading.Tasks;
using System.Web.Http;
using System.Web.Http.Description;
using UserGroupIdentifier = MeshWebCore.WebApi.Models.UserGroupIdentifier;
using UserGroupIdentifierDTO = MeshWebCore.WebApi.Models.UserGroupIdentifierDTO;

namespace MeshWebCore.WebApi.V12.Controllers
{
    /// <summary>
    /// Controller for V12 User Group To Endpoint Group assignments/disassociation calls.
    /// </summary>
    [RouteMultiPrefix("api/v12/userGroupToEndpointGroupAssignments")]
    public class UserGroupToEndpointGroupAssignmentsV12Controller : ApiController
    {
        /// <summary>
        /// Repository for GetAll, Assign and Disassociate. Its OperationResult.Result holds the
        /// payload when Success is true, or a DbReturn or HttpStatusCode marker when it is false.
        /// </summary>
        private readonly IUserGroupToEndpointGroupAssignmentRepository userGroupToEndpointGroupAssignmentRepository;
        private readonly ICallerInfoHelper callerInfoHelper;
        private readonly IUserGroupManagerWrapper userGroupManagerWrapper;
        private readonly IEndpointGroupRepository endpointGroupRepository;
        private readonly IEmaAuditLogger emaAuditLogger;

        // Get the system time (UTC) as soon as the Controller constructor is being initialized.
        // This will be used in the audit logs to calculate the total execution time for each API call in the Controller.
        private readonly DateTime execStartTime;

        /// <summary>
        /// Constructor
        /// </summary>
        public UserGroupToEndpointGroupAssignmentsV12Controller(
            IUserGroupToEndpointGroupAssignmentRepository userGroupToEndpointGroupAssignmentRepository,
            ICallerInfoHelper callerInfoHelper,
            IUserGroupManagerWrapper userGroupManagerWrapper,
            IEndpointGroupRepository endpointGroupRepository,
            IEmaAuditLogger emaAuditLogger
        )
        {
            this.userGroupToEndpointGroupAssignmentRepository = userGroupToEndpointGroupAssignmentRepository;
            this.callerInfoHelper = callerInfoHelper;
            this.userGroupManagerWrapper = userGroupManagerWrapper;
            this.endpointGroupRepository = endpointGroupRepository;
            this.emaAuditLogger = emaAuditLogger;

            // Set once per controller instance, before the action body runs, so each audit entry's
            // duration covers construction up to the moment LogAudit is called.
            execStartTime = DateTime.UtcNow;
        }

        /// <summary>
        /// Get a list of User Groups based on Endpoint Group given.
        /// </summary>
        /// <param name="endpointGroupId">Endpoint Group ID of matched User Groups.</param>
        /// <returns>A JSON containing a list of User Group's ID numbers and names.</returns>
        [Obsolete]
        [Route("{endpointGroupId?}")]
        [ResponseType(typeof(IEnumerable<UserGroupIdentifier>))]
        [HttpGet]
        [BuiltInRoleAuthorizationFilter((RolesRepository.RoleEnum.TenantAdministrator), (RolesRepository.RoleEnum.EndpointGroupsCreator))]
        [ScopeAuthorizationFilter(CC_ScopeEnum.TenantManager)]
        public async Task<IHttpActionResult> GetUserGroups(string endpointGroupId = null)
        {
            // Validates the input endpoint group id
            if (string.IsNullOrEmpty(endpointGroupId))
            {
                // Null or empty ids are rejected before any repository work, so no lookup or
                // caller resolution happens for them.
                return BadRequest(ExtendedError.Create(ErrorCode.ENDPOINTGROUPID_PARAMETER_INVALID_400).ToString());
            }

            // The caller's tenantId and userId come from the authenticated identity; tenantId is
            // used for the ownership check below and passed on to the repository.
            CallerUserInfo userInfo = callerInfoHelper.GetCallerUserInfo(RequestContext.Principal.Identity);

            EndpointGroup endpointGroup = await endpointGroupRepository.GetById(endpointGroupId);

            if (endpointGroup == null)
            {
                return NotFound();
            }

            // The comparison is made on strings. For example, a caller tenantId of 42 becomes "42"
            // and matches only an endpoint group whose TenantId is exactly "42".
            if (userInfo.tenantId.ToString() != endpointGroup.TenantId)
            {
                return StatusCode(HttpStatusCode.Forbidden);
            }

            // The call is synchronous even though this action is async; only the endpoint group
            // lookup above is awaited.
            OperationResult retOperationResult = userGroupToEndpointGroupAssignmentRepository.GetAll(endpointGroupId, userInfo);

            if (retOperationResult.Success)
            {
                // On success, Result must be an IEnumerable<UserGroupIdentifier>, or this cast
                // throws.
                return Ok((IEnumerable<UserGroupIdentifier>)retOperationResult.Result);
            }
            else
            {
                // Equals on a boxed enum is true only when the type and the value both match. So
                // DbReturn.Error gives 500, HttpStatusCode.Forbidden gives 403, and any other
                // marker, including null, falls through to 400 with the repository's message.
                if (retOperationResult.Result != null && retOperationResult.Result.Equals(DbReturn.Error))
                {
                    return InternalServerError();
                }
                else if (retOperationResult.Result != null && retOperationResult.Result.Equals(HttpStatusCode.Forbidden))
                {
                    return StatusCode(HttpStatusCode.Forbidden);
                }
                else
                {
                    return BadRequest(retOperationResult.Message);
                }
            }
        }

        /// <summary>
        /// Assigns a User Group to an Endpoint Group. Requires authorization.
        /// </summary>
        /// <param name="userGroupIdentifierDTO">A JSON object containing the UserGroupId of the User Group to be assigned.</param>
        /// <param name="endpointGroupId">The ID number of the Endpoint Group.</param>
        /// <returns>HTTP response with success or error message.</returns>
        [Obsolete]
        [Route("{endpointGroupId?}")]
        [ResponseType(typeof(UserGroupIdentifierDTO))]
        [HttpPost]
        [BuiltInRoleAuthorizationFilter((RolesRepository.RoleEnum.TenantAdministrator), (RolesRepository.RoleEnum.EndpointGroupsCreator))]
        [ScopeAuthorizationFilter(CC_ScopeEnum.TenantManager)]
        public IHttpActionResult AssignUserGroup(string endpointGroupId, [FromBody] UserGroupIdentifierDTO userGroupIdentifierDTO)
        {
            // The null-body check runs first, so a request missing both the body and the endpoint
            // group id gets the model-null error.
            if (userGroupIdentifierDTO == null)
            {
                return BadRequest(ExtendedError.Create(ErrorCode.MODEL_CANNOT_BE_NULL_400).ToString());
            }

            if (String.IsNullOrEmpty(endpointGroupId))
            {
                return BadRequest(ExtendedError.Create(ErrorCode.ENDPOINTGROUPID_PARAMETER_INVALID_400).ToString());
            }

            // Model validation runs only after the two presence checks, so a null body never
            // reaches ModelState.
            if (!ModelState.IsValid)
            {
                return BadRequest(ModelState);
            }

            CallerUserInfo userInfo = callerInfoHelper.GetCallerUserInfo(RequestContext.Principal.Identity);

            // The user group is looked up before the repository call so that the tenant check and
            // the audit entry's ResourceName can use it; an unknown id gives 404.
            Group group = userGroupManagerWrapper.GetGroupById(userGroupIdentifierDTO.UserGroupId);

            if (group == null)
            {
                return NotFound();
            }

            // Tenant ids are compared directly here, unlike the string comparison in
            // GetUserGroups.
            if (group.TenantId != userInfo.tenantId)
            {
                return StatusCode(HttpStatusCode.Forbidden);
            }

            // Empty ids were already rejected above, so only whitespace-only ids such as "  "
            // reach here. Because this check comes after the group lookup, a whitespace id sent
            // with an unknown user group gets 404 rather than 400.
            if (string.IsNullOrWhiteSpace(endpointGroupId))
            {
                WebApiLogger.GetNLogger(userInfo.userId).Error("Error occured due to null Endpoint Group Id input");
                return BadRequest(ExtendedError.Create(ErrorCode.ENDPOINTGROUPID_PARAMETER_INVALID_400).ToString());
            }

            // The repository performs the actual assignment. Its failure markers are mapped below.
            OperationResult retOperationResult = this.userGroupToEndpointGroupAssignmentRepository.Assign(userGroupIdentifierDTO.UserGroupId, endpointGroupId, userInfo);

            if (retOperationResult.Success)
            {
                // On success, Result must be a UserGroupIdentifierDTO. Its UserGroupId, not the
                // request's, is what gets audited and returned.
                UserGroupIdentifierDTO UGIdentifier = (UserGroupIdentifierDTO)retOperationResult.Result;

                // Audit log - user group associated to endpoint group success
                HttpCallerInfo callerInfo = emaAuditLogger.GetHttpCallerInfo(this.Request);
                // The audit entry is written only on success. The Event text combines the name of
                // the group fetched earlier with the raw endpoint group id.
                emaAuditLogger.LogAudit(new EmaAuditLogEntry
                {
                    Source = LogEventSource.WebApi,
                    Action = LogEventAction.UserGroupAssignedToEndpointGroup,
                    TenantId = userInfo.tenantId,
                    Uri = callerInfo.Uri,
                    ResourceId = UGIdentifier.UserGroupId.ToString(),
                    ResourceType = LogResourceType.USER_GROUP,
                    ResourceName = group.Name,
                    CallerId = userInfo.userId,
                    CallerName = userInfo.userName,
                    CallerIpAddress = callerInfo.CallerIPAddress,
                    CallerUserAgent = callerInfo.CallerUserAgent,
                    Event = String.Format("User Group '{0}' assigned to Endpoint Group ID '{1}'", group.Name, endpointGroupId),
                    ExecutionStartTimeUtc = execStartTime,
                    ExecutionEndTimeUtc = DateTime.UtcNow
                });

                // The response body is the DTO returned by the repository.
                return Ok(UGIdentifier);
            }
            else
            {
                // A null message is replaced with an empty string so the ExtendedHttpActionResult
                // responses below always get a string.
                if (retOperationResult.Message == null)
                {
                    retOperationResult.Message = string.Empty;
                }

                // Conflict and Forbidden are returned with the repository's message.
                // DbReturn.Error gives a bare 500, and any other marker gives 400.
                if (retOperationResult.Result != null && retOperationResult.Result.Equals(HttpStatusCode.Conflict))
                {
                    return new ExtendedHttpActionResult(Request, HttpStatusCode.Conflict, retOperationResult.Message);
                }
                else if (retOperationResult.Result != null && retOperationResult.Result.Equals(HttpStatusCode.Forbidden))
                {
                    return new ExtendedHttpActionResult(Request, HttpStatusCode.Forbidden, retOperationResult.Message);
                }
                else if (retOperationResult.Result != null && retOperationResult.Result.Equals(DbReturn.Error))
                {
                    return InternalServerError();
                }
                else
                {
                    return BadRequest(retOperationResult.Message);
                }
            }
        }


        /// <summary>
        /// Disassociates a User Group from an Endpoint Group. Requires authorization.
        /// </summary>
        /// <param name="endpointGroupId">The id number of the specific Endpoint Group.</param>
        /// <param name="userGroupId">The id number of the specific User Group.</param>
        /// <returns>HTTP response with success or error message.</returns>
        [Obsolete]
        [Route("{endpointGroupId?}/userGroup/{userGroupId?}")]
        [ResponseType(typeof(void))]
        [HttpDelete]
        [BuiltInRoleAuthorizationFilter((RolesRepository.RoleEnum.TenantAdministrator), (RolesRepository.RoleEnum.EndpointGroupsCreator))]
        [ScopeAuthorizationFilter(CC_ScopeEnum.TenantManager)]
        public IHttpActionResult DisassociateUserGroup(string endpointGroupId = null, int userGroupId = 0)
        {
            // The caller is resolved before validation because the whitespace-id log below needs
            // userId.
            CallerUserInfo userInfo = callerInfoHelper.GetCallerUserInfo(RequestContext.Principal.Identity);

            // The route segment is optional, so a missing id arrives as null; null, empty and
            // whitespace-only ids are all rejected here.
            if (string.IsNullOrWhiteSpace(endpointGroupId))
            {
                WebApiLogger.GetNLogger(userInfo.userId).Error("Error occured due to null Endpoint Group Id input");
                return BadRequest(ExtendedError.Create(ErrorCode.ENDPOINTGROUPID_PARAMETER_INVALID_400).ToString());
            }

            // A missing userGroup segment leaves the default of 0, so a request ending in
            // "/userGroup/" gets 400, and so does any negative id.
            if (userGroupId <= 0)
            {
                return BadRequest(ExtendedError.Create(ErrorCode.USERGROUPID_PARAMETER_INVALID_400).ToString());
            }

            // The caller info is passed on, so any permission decision for this removal is made
            // inside the repository and reported back as a Forbidden marker.
            OperationResult retOperationResult = this.userGroupToEndpointGroupAssignmentRepository.Disassociate(
                endpointGroupId, userGroupId, userInfo
            );

            if (retOperationResult.Success)
            {
                // Here Result is cast to UserGroupIdentifier rather than to the DTO type; the
                // audit entry takes its name from it.
                UserGroupIdentifier UGIdentifier = (UserGroupIdentifier)retOperationResult.Result;

                // Audit log - user group disassociated to endpoint group success
                HttpCallerInfo callerInfo = emaAuditLogger.GetHttpCallerInfo(this.Request);
                emaAuditLogger.LogAudit(new EmaAuditLogEntry
                {
                    Source = LogEventSource.WebApi,
                    Action = LogEventAction.UserGroupDisassociatedFromEndpointGroup,
                    TenantId = userInfo.tenantId,
                    Uri = callerInfo.Uri,
                    ResourceId = UGIdentifier.UserGroupId.ToString(),
                    ResourceType = LogResourceType.USER_GROUP,
                    ResourceName = UGIdentifier.Name,
                    CallerId = userInfo.userId,
                    CallerName = userInfo.userName,
                    CallerIpAddress = callerInfo.CallerIPAddress,
                    CallerUserAgent = callerInfo.CallerUserAgent,
                    Event = String.Format("User Group '{0}' disassociated from Endpoint Group ID '{1}'", UGIdentifier.Name, endpointGroupId),
                    ExecutionStartTimeUtc = execStartTime,
                    ExecutionEndTimeUtc = DateTime.UtcNow
                });
                // Success returns 204 with no body, so the identifier is used only for the audit
                // entry.
                return StatusCode(HttpStatusCode.NoContent);
            }
            else
            {
                // Unlike Assign, this action maps DbReturn.Nothing to 404.
                if (retOperationResult.Result != null && retOperationResult.Result.Equals(DbReturn.Nothing))
                {
                    // DbReturn.Nothing means the link was not found. DbReturn values other than
                    // Nothing and Error fall through to the final 400.
                    return NotFound();
                }
                else if (retOperationResult.Result != null && retOperationResult.Result.Equals(HttpStatusCode.Forbidden))
                {
                    return StatusCode(HttpStatusCode.Forbidden);
                }
                else if (retOperationResult.Result != null && retOperationResult.Result.Equals(DbReturn.Error))
                {
                    // Database errors return a bare 500 and do not expose the repository message.
                    return InternalServerError();
                }
                else
                {
                    // Any other failure, including a null Result, returns 400 carrying the
                    // repository message, which may be null here because this action does not
                    // replace it.
                    return BadRequest(retOperationResult.Message);
                }
            }
        }
    }
}
