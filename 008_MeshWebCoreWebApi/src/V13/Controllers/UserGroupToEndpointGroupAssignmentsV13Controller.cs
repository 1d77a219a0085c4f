/*
 * Lists, adds and removes links between user groups and endpoint groups for the caller's tenant
 * over HTTP. Each action checks its route and body input, resolves the caller through the
 * caller-info helper, and then calls the assignment repository. Listing and assigning first load
 * the target group so its tenant can be compared with the caller's. The repository returns an
 * OperationResult whose Result holds the payload on success or a status marker on failure, and
 * each action maps that marker to a 403, 404, 409, 500 or 400 response. Successful assign and
 * remove calls write an audit entry.
 */
using MeshInterface;
using MeshServersCommon;
using MeshServersCommon.code;
using static MeshServersCommon.code.Globals;
using MeshServersCommon.code.Logging;
using static MeshServersCommon.MeshDatabase;
using MeshServersCommon.UserRoleSystem;
using MeshServersCommon.UserRoleSystem.Models;
using MeshServersCommon.UserRoleSystem.Repositories;
using MeshWebCore.WebApi.Filters;
using MeshWebCore.WebApi.Helpers;
using MeshWebCore.WebApi.Loggers;
using MeshWebCore.WebApi.Models;
using MeshWebCore.WebApi.V13.Models.Repositories;
using MeshWebCore.WebApi.V13.Models;
using UserGroupIdentifier = MeshWebCore.WebApi.V13.Models.UserGroupIdentifier;
using MeshWebCore.WebApi.UserRoleWrappers;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using System.Web.Http;
using System.Web.Http.Description;

namespace MeshWebCore.WebApi.V13.Controllers
{
    /// <summary>
    /// All three actions share this prefix. The endpoint group id is an optional route segment, so
    /// a request without it still reaches the action and gets the explicit 400 below.
    /// </summary>
    [RouteMultiPrefix("api/v13/userGroupToEndpointGroupAssignments")]
    public class UserGroupToEndpointGroupAssignmentsV13Controller : ApiController
    {
        /// <summary>
        /// Does the list, assign and remove work and reports the outcome through OperationResult
        /// rather than through exceptions.
        /// </summary>
        private readonly IUserGroupToEndpointGroupAssignmentRepository userGroupToEndpointGroupAssignmentRepository;
        private readonly ICallerInfoHelper callerInfoHelper;
        private readonly IUserGroupManagerWrapper userGroupManagerWrapper;
        private readonly IEndpointGroupRepository endpointGroupRepository;
        private readonly IEmaAuditLogger emaAuditLogger;
        /// <summary>
        /// Captured when the controller is built and used as the audit entry's start time, so the
        /// logged duration also covers the validation and lookups before the repository call.
        /// </summary>
        private readonly DateTime execStartTime;

        public UserGroupToEndpointGroupAssignmentsV13Controller(IUserGroupToEndpointGroupAssignmentRepository userGroupToEndpointGroupAssignmentRepository,
            ICallerInfoHelper callerInfoHelper,
            IUserGroupManagerWrapper userGroupManagerWrapper,
            IEndpointGroupRepository endpointGroupRepository,
            IEmaAuditLogger emaAuditLogger)
        {
            this.userGroupToEndpointGroupAssignmentRepository = userGroupToEndpointGroupAssignmentRepository;
            this.callerInfoHelper = callerInfoHelper;
            this.userGroupManagerWrapper = userGroupManagerWrapper;
            this.endpointGroupRepository = endpointGroupRepository;
            this.emaAuditLogger = emaAuditLogger;
            execStartTime = DateTime.UtcNow;
        }

        /// <summary>
        /// Returns the user groups linked to one endpoint group, after confirming that the group
        /// exists and belongs to the caller's tenant.
        /// </summary>
        [Route("{endpointGroupId?}")]
        [HttpGet]
        [ResponseType(typeof(IEnumerable<UserGroupIdentifier>))]
        [BuiltInRoleAuthorizationFilter(RolesRepository.RoleEnum.TenantAdministrator, RolesRepository.RoleEnum.EndpointGroupsCreator)]
        [ScopeAuthorizationFilter(CC_ScopeEnum.TenantManager)]
        public async Task<IHttpActionResult> GetUserGroups(string endpointGroupId = null)
        {
            // An empty or missing id is rejected before any lookup is made.
            if (string.IsNullOrEmpty(endpointGroupId))
            {
                return BadRequest(ExtendedError.Create(ErrorCode.ENDPOINTGROUPID_PARAMETER_INVALID_400).ToString());
            }

            //Get caller and endpoint group tenant details
            var userInfo = callerInfoHelper.GetCallerUserInfo(RequestContext.Principal.Identity);
            // A missing endpoint group gives 404 before the tenant comparison, so the tenant check
            // always has a group to read.
            var endpointGroup = await endpointGroupRepository.GetById(endpointGroupId);
            if (endpointGroup == null)
            {
                return NotFound();
            }
            
            // The tenant ids are compared as strings. For example, a caller tenant of 42 becomes
            // "42", and an endpoint group with TenantId "42" passes while "042" would get 403.
            if (userInfo.tenantId.ToString() != endpointGroup.TenantId)
            {
                return StatusCode(HttpStatusCode.Forbidden);
            }
            
            // The caller's info is passed on as well, so the repository can refuse on its own.
            // That refusal comes back as the Forbidden marker handled below.
            OperationResult opResult = userGroupToEndpointGroupAssignmentRepository.GetAll(endpointGroupId, userInfo);

            if (opResult.Success)
            {
                // On success Result holds the group list, so it is cast to the declared response
                // type.
                return Ok((IEnumerable<UserGroupIdentifier>)opResult.Result);
            }
            else if (opResult.Result != null && opResult.Result.Equals(DbReturn.Error))
            {
                // DbReturn.Error marks a data-layer failure. Equals on a boxed enum matches only
                // the same enum type and value, so an HttpStatusCode with the same number would
                // not land here.
                return InternalServerError();
            }
            //Invalid attempts to get userGroups handled here
            else if (opResult.Result != null && opResult.Result.Equals(HttpStatusCode.Forbidden))
            {
                return StatusCode(HttpStatusCode.Forbidden);
            }
            else
            {
                // Any other failure is reported as 400 with the repository's message.
                return BadRequest(opResult.Message);
            }
        }

        /// <summary>
        /// Links the user group named in the body to the endpoint group in the route and, on
        /// success, returns the stored identifier and writes an audit entry.
        /// </summary>
        [Route("{endpointGroupId?}")]
        [HttpPost]
        [ResponseType(typeof(UserGroupIdentifierDTO))]
        [BuiltInRoleAuthorizationFilter(RolesRepository.RoleEnum.TenantAdministrator, RolesRepository.RoleEnum.EndpointGroupsCreator)]
        [ScopeAuthorizationFilter(CC_ScopeEnum.TenantManager)]
        public IHttpActionResult AssignUserGroup(string endpointGroupId, [FromBody] UserGroupIdentifierDTO userGroupIdentifierDTO)
        {
            // The body is checked for null before ModelState, so an empty body gets its own error
            // code.
            if (userGroupIdentifierDTO == null)
            {
                return BadRequest(ExtendedError.Create(ErrorCode.MODEL_CANNOT_BE_NULL_400).ToString());
            }

            if (string.IsNullOrEmpty(endpointGroupId))
            {
                return BadRequest(ExtendedError.Create(ErrorCode.ENDPOINTGROUPID_PARAMETER_INVALID_400).ToString());
            }

            // Validation attributes on the DTO are checked only after the null body and the id
            // have passed.
            if (!ModelState.IsValid)
            {
                return BadRequest(ModelState);
            }
            
            // Get the User Group Id and Tenant Id of the user group we are trying to associate
            var userInfo = callerInfoHelper.GetCallerUserInfo(RequestContext.Principal.Identity);
            // The user group is loaded here so its tenant can be checked and its name used in the
            // audit text.
            var userGroup = userGroupManagerWrapper.GetGroupById(userGroupIdentifierDTO.UserGroupId);

            if (userGroup == null)
            {
                return NotFound();
            }

            // A group from another tenant is refused with 403 before the repository is called.
            if (userGroup.TenantId != userInfo.tenantId)
            {
                return StatusCode(HttpStatusCode.Forbidden);
            }

            OperationResult opResult;
            if (string.IsNullOrWhiteSpace(endpointGroupId))
            {
                // Log the error
                WebApiLogger.GetNLogger(userInfo.userId).Error("Error occured due to null Endpoint Group Id input");
                return BadRequest(ExtendedError.Create(ErrorCode.ENDPOINTGROUPID_PARAMETER_INVALID_400).ToString());
            }
            // The repository may still refuse with Conflict, Forbidden or Error markers, which are
            // mapped in the else branch.
            opResult = userGroupToEndpointGroupAssignmentRepository.Assign(userGroupIdentifierDTO.UserGroupId, endpointGroupId, userInfo);


            // return 200 status code when user group is assigned to endpoint group
            if (opResult.Success)
            {
                // The audit entry takes the id from the returned DTO but the name from the group
                // loaded earlier.
                UserGroupIdentifierDTO resultUserGroupIdentifierDTO = (UserGroupIdentifierDTO)opResult.Result;
                HttpCallerInfo info = emaAuditLogger.GetHttpCallerInfo(Request);
                // The entry is written only after a successful assignment, so failed attempts
                // leave no audit record here.
                emaAuditLogger.LogAudit(new EmaAuditLogEntry
                {
                    Source = LogEventSource.WebApi,
                    Action = LogEventAction.UserGroupAssignedToEndpointGroup,
                    TenantId = userInfo.tenantId,
                    Uri = info.Uri,
                    ResourceId = resultUserGroupIdentifierDTO.UserGroupId.ToString(),
                    ResourceType = LogResourceType.USER_GROUP,
                    ResourceName = userGroup.Name,
                    CallerId = userInfo.userId,
                    CallerName = userInfo.userName,
                    CallerIpAddress = info.CallerIPAddress,
                    CallerUserAgent = info.CallerUserAgent,
                    Event = $"User Group '{userGroup.Name}' assigned to Endpoint Group ID '{endpointGroupId}'",
                    ExecutionStartTimeUtc = execStartTime,
                    ExecutionEndTimeUtc = DateTime.UtcNow
                });

                return Ok(resultUserGroupIdentifierDTO);
            }
            else
            {
                if (opResult.Message == null)
                {
                    // A null message is replaced with an empty string, so every result built below
                    // gets a string message.
                    opResult.Message = String.Empty;
                }
                
                // User group having access to endpoint is found. Return 409 status code
                if (opResult.Result != null && opResult.Result.Equals(HttpStatusCode.Conflict))
                {
                    // A Conflict marker means the group already has this access, and the caller
                    // gets 409 with the repository's message.
                    return new ExtendedHttpActionResult(Request, HttpStatusCode.Conflict, opResult.Message);
                }

                // User tries to modify a user group resource of another Tenant. Return 403 status code
                if (opResult.Result != null && opResult.Result.Equals(HttpStatusCode.Forbidden))
                {
                    // A Forbidden marker from the repository gives 403 with its message, unlike
                    // the plain 403 from the tenant check above.
                    return new ExtendedHttpActionResult(Request, HttpStatusCode.Forbidden, opResult.Message);
                }
                if (opResult.Result != null && opResult.Result.Equals(DbReturn.Error))
                {
                    // A data-layer error gives 500 without the repository message.
                    return InternalServerError();
                }
                // Any other failure gives 400 with the message, which is empty if none was set.
                return BadRequest(opResult.Message);
            }
        }

        /// <summary>
        /// Removes one user group from an endpoint group, with both ids taken from the route, and
        /// returns 204 on success.
        /// </summary>
        [Route("{endpointGroupId?}/userGroup/{userGroupId?}")]
        [HttpDelete]
        [ResponseType(typeof(void))]
        [BuiltInRoleAuthorizationFilter(RolesRepository.RoleEnum.TenantAdministrator, RolesRepository.RoleEnum.EndpointGroupsCreator)]
        [ScopeAuthorizationFilter(CC_ScopeEnum.TenantManager)]
        public IHttpActionResult DisassociateUserGroup(string endpointGroupId = null, int userGroupId = 0)
        {
            // The caller is resolved first because the error log below is keyed by the caller's
            // user id.
            var userInfo = callerInfoHelper.GetCallerUserInfo(RequestContext.Principal.Identity);

            if (string.IsNullOrWhiteSpace(endpointGroupId))
            {
                // Log the error
                WebApiLogger.GetNLogger(userInfo.userId).Error("Error occured due to null Endpoint Group Id input");
                return BadRequest(ExtendedError.Create(ErrorCode.ENDPOINTGROUPID_PARAMETER_INVALID_400).ToString());
            }

            // userGroupId defaults to 0 when the segment is missing, so both a missing id and a
            // negative id get 400.
            if (userGroupId <= 0)
            {
                return BadRequest(ExtendedError.Create(ErrorCode.USERGROUPID_PARAMETER_INVALID_400).ToString());
            }

            // No group is loaded beforehand, so tenant checks for removal rest on the repository's
            // Forbidden marker.
            var opResult = userGroupToEndpointGroupAssignmentRepository.Disassociate(endpointGroupId, userGroupId, userInfo);

            if (opResult.Success)
            {
                // The returned identifier supplies the name for the audit entry, because this
                // action never looked up the group.
                UserGroupIdentifier userGroupIdentifier = (UserGroupIdentifier)opResult.Result;
                HttpCallerInfo info = emaAuditLogger.GetHttpCallerInfo(Request);
                emaAuditLogger.LogAudit(new EmaAuditLogEntry
                {
                    Source = LogEventSource.WebApi,
                    Action = LogEventAction.UserGroupDisassociatedFromEndpointGroup,
                    TenantId = userInfo.tenantId,
                    Uri = info.Uri,
                    ResourceId = userGroupIdentifier.UserGroupId.ToString(),
                    ResourceType = LogResourceType.USER_GROUP,
                    ResourceName = userGroupIdentifier.Name,
                    CallerId = userInfo.userId,
                    CallerName = userInfo.userName,
                    CallerIpAddress = info.CallerIPAddress,
                    CallerUserAgent = info.CallerUserAgent,
                    Event = $"User Group '{userGroupIdentifier.Name}' disassociated from Endpoint Group ID '{endpointGroupId}'",
                    ExecutionStartTimeUtc = execStartTime,
                    ExecutionEndTimeUtc = DateTime.UtcNow
                });

                // A successful removal returns 204 with no body.
                return StatusCode(HttpStatusCode.NoContent);
            }

            // DbReturn.Nothing means the repository found nothing to remove, so the caller gets 404.
            if (opResult.Result != null && opResult.Result.Equals(DbReturn.Nothing))
            {
                return NotFound();
            }

            if (opResult.Result != null && opResult.Result.Equals(HttpStatusCode.Forbidden))
            {
                // Forbidden is checked after Nothing, so a link that is not found gives 404 rather
                // than 403.
                return StatusCode(HttpStatusCode.Forbidden);
            }
            if(opResult.Result != null && opResult.Result.Equals(DbReturn.Error))
            {
                // A data-layer error gives 500.
                return InternalServerError();
            }
            // Any other failure gives 400 with the repository's message.
            return BadRequest(opResult.Message);
        }
    }
}
