using MeshUtils = TaldaVel.MeshAgent.MeshUtils;
using MeshServersCommon;
using MeshServersCommon.code.AccessRight.Manager;
using static MeshServersCommon.code.Globals;
using MeshServersCommon.code.Logging;
using static MeshServersCommon.MeshDatabase;
using MeshServersCommon.UserRoleSystem.Repositories;
using MeshWebCore.Identity.Models;
using MeshWebCore.Identity;
using MeshWebCore.WebApi.Filters;
using MeshWebCore.WebApi.V13.Models.Repositories;
using MeshWebCore.WebApi.V13.Models;
using MeshWebCore.WebApi.Helpers;
using MeshWebCore.WebApi.Loggers;
using MeshWebCore.WebApi.Models;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http.Headers;
using System.Net.Http;
using System.Net;
using System.Threading.Tasks;
using System.Web.Http.Description;
using System.Web.Http;
using System.Web;


namespace MeshWebCore.WebApi.V13.Controllers
{

    /// <summary>
    /// Read actions admit TenantAdministrator, EndpointGroupsCreator and EndpointGroupsUser. Create,
    /// update and delete admit only TenantAdministrator and EndpointGroupsCreator. Each action still checks the caller's rights on the
    /// specific group.
    /// </summary>
    [RouteMultiPrefix("api/v13/endpointGroups")]
    public class EndpointGroupsV13Controller : ApiController
    {
        private readonly IEndpointGroupRepository _endpointGroupRepository;
        private readonly ICallerInfoHelper _callerInfoHelper;
        private readonly IEndpointGroupManager _endpointGroupRights;
        private readonly IEmaAuditLogger _emaAuditLogger;
        // Web API creates a controller per request, so this is the start time of the current
        // request. Every audit entry below uses it as its execution start.
        private readonly DateTime execStartTime;

        public EndpointGroupsV13Controller(IEndpointGroupRepository endpointGroupRepository, ICallerInfoHelper callerInfoHelper, IEndpointGroupManager endpointGroupRights, IEmaAuditLogger emaAuditLogger)
        {
            _endpointGroupRepository = endpointGroupRepository;
            _callerInfoHelper = callerInfoHelper;
            _endpointGroupRights = endpointGroupRights;
            _emaAuditLogger = emaAuditLogger;
            this.execStartTime = DateTime.UtcNow;
        }

        /// <summary>
        /// Gets the endpoint group summaries for endpoint groups the caller has access to.
        /// </summary>
        /// <returns>Returns Endpoint Group Summaries of HTTP OK response.
        //  Returns (HTTP INTERNAL SERVER ERROR 500) response and an error message describing the error on failure.
        /// </returns>
        [Route("")]
        [HttpGet]
        [ResponseType(typeof(List<EndpointGroupSummary>))]
        [BuiltInRoleAuthorizationFilter(
            RolesRepository.RoleEnum.TenantAdministrator,
            RolesRepository.RoleEnum.EndpointGroupsCreator,
            RolesRepository.RoleEnum.EndpointGroupsUser)]
        [ScopeAuthorizationFilter(CC_ScopeEnum.TenantManager, CC_ScopeEnum.EndpointManager)]
        public IHttpActionResult GetSummariesCollection()
        {
            var endpointGroupSummaries = new List<EndpointGroupSummary>();
            // Caller info is read before the try so the catch can tag the log entry with the
            // caller's id and name.
            CallerUserInfo callerUserInfo = _callerInfoHelper.GetCallerUserInfo(this.RequestContext.Principal.Identity);
            try
            {
                MeshIdentityUser user = IdentityWebTools.GetUser();
                endpointGroupSummaries = _endpointGroupRepository.GetEndpointGroups(user);
            }
            catch (Exception e) 
            {
                WebApiLogger.GetNLogger(callerUserInfo.userId).Error(e, "the user " + callerUserInfo.userName
                    + " had Unexpected failure getting all the Amt Profiles from repository.");
                return InternalServerError();
            }
            return Ok(endpointGroupSummaries);
        }

        /// <summary>
        /// Gets the specified endpoint group.
        /// </summary>
        /// <param name="endpointGroupId">The id of the endpoint group.</param>
        /// <returns>Returns HTTP OK response and the endpoint group if successful or a error message describing the error on failure.
        ///          Returns HTTP STATUS_NOT_FOUND (404) if the requested endpoint group doesn't exist.
        /// </returns>
        [Route("{endpointGroupId?}")]
        [HttpGet]
        [ResponseType(typeof(EndpointGroup))]
        [BuiltInRoleAuthorizationFilter(
            RolesRepository.RoleEnum.TenantAdministrator,
            RolesRepository.RoleEnum.EndpointGroupsCreator,
            RolesRepository.RoleEnum.EndpointGroupsUser)]
        [ScopeAuthorizationFilter(CC_ScopeEnum.TenantManager, CC_ScopeEnum.EndpointManager)]
        public async Task<IHttpActionResult> GetEndpointGroupById(string endpointGroupId = null)
        {
            // The id is optional in the route so that a call without it reaches this action and
            // returns the specific 400 error code rather than failing to route.
            if (string.IsNullOrEmpty(endpointGroupId))
            {
                return BadRequest(ExtendedError.Create(ErrorCode.ENDPOINTGROUPID_PARAMETER_INVALID_400).ToString());
            }
            // The string id is used for repository lookups by id. The byte form is used for the
            // rights lookup.
            byte[] endpointGroupIdBytes = MeshUtils.HexToBytes(endpointGroupId);
            CallerUserInfo callerInfo = _callerInfoHelper.GetCallerUserInfo(this.RequestContext.Principal.Identity);
            EndpointGroup endpointGroupInfo = null;
            try
            {
                endpointGroupInfo = await _endpointGroupRepository.GetById(endpointGroupId);
                if (endpointGroupInfo == null) return NotFound();

                // The rights check runs only after the group is found, so a missing group gives
                // 404, not 403.
                if (!AccessRights.HasAnyAccess(new AccessRights(false),
                                        _endpointGroupRights.GetRightByUserIdAndEndpointGroupId(callerInfo.userId, endpointGroupIdBytes)))
                    return StatusCode(HttpStatusCode.Forbidden);
            }
            catch (Exception e)
            {
                WebApiLogger.GetNLogger(callerInfo.userId).Error(e, "Unexpected error occurred getting endpoint group with ID " + endpointGroupId);
                return InternalServerError();
            }

            return Ok(endpointGroupInfo);
        }

        /// <summary>
        /// Gets the .msh file for the specified endpoint group.
        /// </summary>
        /// <param name="endpointGroupId">The id of the endpoint group.</param>
        /// <returns>Returns HTTP OK response and the file if successful or a error message describing the error on failure.
        ///          Returns HTTP STATUS_NOT_FOUND (404) if the endpoint group doesn't exist.
        /// </returns>
        [Route("{endpointGroupId?}/getMshFile")]
        [BuiltInRoleAuthorizationFilter(
            RolesRepository.RoleEnum.TenantAdministrator,
            RolesRepository.RoleEnum.EndpointGroupsCreator,
            RolesRepository.RoleEnum.EndpointGroupsUser)]
        [ScopeAuthorizationFilter(CC_ScopeEnum.EndpointManager)]
        [HttpGet]
        public async Task<IHttpActionResult> GetMshFile(string endpointGroupId = null)
        {
            if (string.IsNullOrEmpty(endpointGroupId))
            {
                return BadRequest(ExtendedError.Create(ErrorCode.ENDPOINTGROUPID_PARAMETER_INVALID_400).ToString());
            }
            byte[] endpointGroupIdBytes = MeshUtils.HexToBytes(endpointGroupId);
            CallerUserInfo callerInfo = _callerInfoHelper.GetCallerUserInfo(this.RequestContext.Principal.Identity);
            // Rights are checked here before existence, the reverse of the other actions, so a
            // caller without access gets 403 whether or not the group exists, and only callers
            // with access can tell a missing group (404).
            if (!AccessRights.HasAnyAccess(new AccessRights(false),
                                            _endpointGroupRights.GetRightByUserIdAndEndpointGroupId(callerInfo.userId, endpointGroupIdBytes)))
                return StatusCode(HttpStatusCode.Forbidden);

            if (!await _endpointGroupRepository.ExistsAsync(endpointGroupIdBytes)) return NotFound();
            
            // A group that exists but yields no file contents is logged as an error and reported
            // as 404, the same status as a missing group.
            byte[] fileContents = _endpointGroupRepository.GetMshFile(endpointGroupId);
            if (fileContents == null)
            {
                WebApiLogger.GetNLogger(callerInfo.userId).Error("Unexpected error occurred getting .msh file for endpoint group with ID " + endpointGroupId);
                return NotFound();
            }

            HttpResponseMessage response = new HttpResponseMessage(HttpStatusCode.OK);
            response.Content = new ByteArrayContent(fileContents);
            // The download is always named EmaAgent.msh, whatever group it belongs to.
            response.Content.Headers.ContentDisposition = new ContentDispositionHeaderValue("attachment") { FileName = "EmaAgent.msh" };
            response.Content.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");

            return ResponseMessage(response);
        }

        /// <summary>
        /// Creates a new endpoint group.
        /// </summary>
        /// <param name="newEndpointGroup">The endpoint group to create.</param>
        /// <returns>Returns HTTP OK (200) response and the newly created endpoint group if successful or a error message describing the error on failure.
        //           Returns HTTP STATUS_CONFLICT response (409) if group name already exists.
        //           Returns HTTP STATUS_BAD_REQUEST response (400) if the request doesn't meet the minimum requirements
        //           Returns HTTP STATUS_FORBIDDEN Forbidden response (403) if the caller doesn't have access to do the operation.
        ///          Returns HTTP STATUS_INTERNAL_SERVER_ERROR (500) response and an error message describing the error on failure.
        /// </returns>
        [Route("")]
        [HttpPost]
        [ResponseType(typeof(EndpointGroup))]
        [BuiltInRoleAuthorizationFilter(
            RolesRepository.RoleEnum.TenantAdministrator,
            RolesRepository.RoleEnum.EndpointGroupsCreator)]
        [ScopeAuthorizationFilter(CC_ScopeEnum.TenantManager)]
        public async Task<IHttpActionResult> Post(NewEndpointGroup newEndpointGroup)
        {

            if (newEndpointGroup == null)
            {
                return BadRequest(ExtendedError.Create(ErrorCode.MODEL_CANNOT_BE_NULL_400).ToString());
            }

            if (!ModelState.IsValid)
            {
                return BadRequest(ModelState);
            }

            // The name is trimmed before the uniqueness check, so names that differ only in
            // leading or trailing whitespace count as the same name.
            newEndpointGroup.Name = newEndpointGroup.Name.Trim();
            newEndpointGroup.Description = newEndpointGroup.Description.Trim();

            CallerUserInfo callerInfo = _callerInfoHelper.GetCallerUserInfo(this.RequestContext.Principal.Identity);
            try
            {
                // Name uniqueness is checked within the caller's tenant only. The same name may
                // exist in another tenant.
                if (!_endpointGroupRepository.IsNameUnique(newEndpointGroup.Name, callerInfo.tenantId.Value, null))
                {
                    return ResponseMessage(Request.CreateErrorResponse(HttpStatusCode.Conflict, ExtendedError.Create(ErrorCode.ENDPOINT_GROUP_NAME_CONFLICT_409).ToString()));
                }
                var createdEndpointGroup = await _endpointGroupRepository.CreateEndpointGroup(newEndpointGroup, callerInfo.userId);
                // A null result from the repository gives 500 with no audit entry and no log line.
                if (createdEndpointGroup == null) return InternalServerError();

                HttpCallerInfo httpCallerInfo = _emaAuditLogger.GetHttpCallerInfo(this.Request);

                // The audit entry is written only after the repository reports success. An
                // exception from this call reaches the catch below and yields 500 even though the
                // group has already been created.
                await _emaAuditLogger.LogAuditAsync(new EmaAuditLogEntry
                {
                    Source = LogEventSource.WebApi,
                    Action = LogEventAction.Login,
                    TenantId = callerInfo.tenantId.Value,
                    Uri = httpCallerInfo.Uri,
                    ResourceId = createdEndpointGroup.PolicyIdHex,
                    ResourceType = LogResourceType.ENDPOINT_GROUP,
                    ResourceName = createdEndpointGroup.Name,
                    CallerId = callerInfo.userId,
                    CallerName = callerInfo.userName,
                    CallerIpAddress = httpCallerInfo.CallerIPAddress,
                    CallerUserAgent = httpCallerInfo.CallerUserAgent,
                    Event = $"Created Endpoint Group '{createdEndpointGroup.Name}'",
                    ExecutionStartTimeUtc = execStartTime,
                    ExecutionEndTimeUtc = DateTime.UtcNow,
                });

                // The group is read back by its new id so the response reflects what was stored
                // rather than the request body.
                EndpointGroup addedEndpointGroup = await _endpointGroupRepository.GetById(createdEndpointGroup.PolicyIdHex);
                return Ok(addedEndpointGroup);
            }
            catch (Exception e)
            {
                WebApiLogger.GetNLogger(callerInfo.userId).Error(e, "Unexpected error occurred creating new endpoint group");
                return InternalServerError();
            }
        }

        /// <summary>
        /// Updates the endpoint group.
        /// </summary>
        /// <param name="endpointgroup">The endpoint group to update.</param>
        /// <param name="endpointGroupId">The id of the endpoint group to update.</param>
        /// <returns>Returns Endpoint Group of HTTP OK response and the endpoint group if successful or a error message describing the error on failure.
        //           Returns HTTP STATUS_BAD_REQUEST response (400) if the request doesn't meet the minimum requirements
        ///          Returns HTTP NotFound (404) if the endpoint group doesn't exist.
        //           Returns HTTP STATUS_FORBIDDEN Forbidden response (403) if the caller doesn't have access to do the operation.
        //           Returns HTTP STATUS_INTERNAL_SERVER_ERROR (500) response and an error message describing the error on failure.
        /// </returns>
        [Route("{endpointGroupId?}")]
        [HttpPut]
        [ResponseType(typeof(EndpointGroup))]
        [BuiltInRoleAuthorizationFilter(
            RolesRepository.RoleEnum.TenantAdministrator,
            RolesRepository.RoleEnum.EndpointGroupsCreator)]
        [ScopeAuthorizationFilter(CC_ScopeEnum.TenantManager)]
        public async Task<IHttpActionResult> Put([FromBody]EndpointGroupUpdate endpointgroup, string endpointGroupId = null)
        {
            if (string.IsNullOrEmpty(endpointGroupId))
            {
                return BadRequest(ExtendedError.Create(ErrorCode.ENDPOINTGROUPID_PARAMETER_INVALID_400).ToString());
            }
            if (endpointgroup == null)
            {
                return BadRequest(ExtendedError.Create(ErrorCode.MODEL_CANNOT_BE_NULL_400).ToString());
            }
            if (!ModelState.IsValid)
            {
                return BadRequest(ModelState);
            }
            endpointgroup.Description = endpointgroup.Description.Trim();
            // The id in the body must equal the route id exactly. This is an ordinal,
            // case-sensitive string comparison, so the same hex in different letter case is
            // rejected with 400.
            if(endpointgroup.EndpointGroupId != endpointGroupId)
            {
                return BadRequest(ExtendedError.Create(ErrorCode.ENDPOINTGROUPID_PARAMETER_INVALID_400).ToString());
            }
            byte[] endpointGroupIdBytes = MeshUtils.HexToBytes(endpointGroupId);
            CallerUserInfo callerInfo = _callerInfoHelper.GetCallerUserInfo(this.RequestContext.Principal.Identity);

            try
            {
                EndpointGroup existingEndpointGroup = await _endpointGroupRepository.GetById(endpointGroupId);
                if (existingEndpointGroup == null)
                {
                    return NotFound();
                }
                // As in the other actions, existence is checked first, so a missing group gives
                // 404 before rights are considered.
                if (!AccessRights.HasAnyAccess(new AccessRights(false),
                                        _endpointGroupRights.GetRightByUserIdAndEndpointGroupId(callerInfo.userId, endpointGroupIdBytes)))
                    return StatusCode(HttpStatusCode.Forbidden);
                // Only the description is copied onto the stored group. The name and any other
                // field in the body are ignored, so the name logged in the audit entry is always
                // the stored one.
                existingEndpointGroup.Description = endpointgroup.Description;
                bool updateResult = await _endpointGroupRepository.UpdateEndpointGroup(existingEndpointGroup, callerInfo.userId);
                if (!updateResult)
                {
                    // A failed update gives 500 and writes no audit entry.
                    return InternalServerError();
                }

                HttpCallerInfo httpCallerInfo = _emaAuditLogger.GetHttpCallerInfo(this.Request);

                // ResourceId comes from the body id, which the check above has already made equal
                // to the route id.
                await _emaAuditLogger.LogAuditAsync(new EmaAuditLogEntry
                {
                    Source = LogEventSource.WebApi,
                    Action = LogEventAction.Logout,
                    TenantId = callerInfo.tenantId.Value,
                    Uri = httpCallerInfo.Uri,
                    ResourceId = endpointgroup.EndpointGroupId,
                    ResourceType = LogResourceType.ENDPOINT_GROUP,
                    ResourceName = existingEndpointGroup.Name,
                    CallerId = callerInfo.userId,
                    CallerName = callerInfo.userName,
                    CallerIpAddress = httpCallerInfo.CallerIPAddress,
                    CallerUserAgent = httpCallerInfo.CallerUserAgent,
                    Event = $"Updated Endpoint Group '{existingEndpointGroup.Name}'",
                    ExecutionStartTimeUtc = execStartTime,
                    ExecutionEndTimeUtc = DateTime.UtcNow,
                });

                // The group is read back after the update so the response shows the stored state.
                EndpointGroup updatedEndpointGroup = await _endpointGroupRepository.GetById(endpointGroupId);
                return Ok(updatedEndpointGroup);
            }
            catch (Exception e)
            {
                WebApiLogger.GetNLogger(callerInfo.userId).Error(e, "Unexpected occurred trying to update endpoint group " + endpointgroup.EndpointGroupId);
                // Unlike the other actions, this 500 passes the exception itself to the response.
                return InternalServerError(e);
            }
        }

        /// <summary>
        /// Deletes the specified endpoint group.
        /// </summary>
        /// <param name="endpointGroupId">The id of the endpoint group to delete.</param>
        /// <returns>Returns HTTP NOCONTENT response on success.
        ///          Returns HTTP BadRequest (400) if the endpoint group Id wasn't supplied.
        ///          Returns HTTP NotFound (404) if the endpoint group doesn't exist.
        //           Returns HTTP STATUS_FORBIDDEN Forbidden response (403) if the caller doesn't have access to do the operation.
        //           Returns HTTP STATUS_INTERNAL_SERVER_ERROR (500) response and an error message describing the error on failure.
        /// </returns>
        [Route("{endpointGroupId?}")]
        [HttpDelete]
        [ResponseType(typeof(void))]
        [BuiltInRoleAuthorizationFilter(
            RolesRepository.RoleEnum.TenantAdministrator,
            RolesRepository.RoleEnum.EndpointGroupsCreator)]
        [ScopeAuthorizationFilter(CC_ScopeEnum.TenantManager)]
        public async Task<IHttpActionResult> Delete(string endpointGroupId = null)
        {
            if (string.IsNullOrEmpty(endpointGroupId))
            {
                return BadRequest(ExtendedError.Create(ErrorCode.ENDPOINTGROUPID_PARAMETER_INVALID_400).ToString());
            }
            byte[] endpointGroupIdBytes = MeshUtils.HexToBytes(endpointGroupId);
            CallerUserInfo callerInfo = _callerInfoHelper.GetCallerUserInfo(this.RequestContext.Principal.Identity);
            // The lookup and the rights check sit outside the try, so their exceptions are not
            // logged by the handler below and do not take the 500 path it returns.
            EndpointGroup endpointGroup = await _endpointGroupRepository.GetById(endpointGroupId);
            if (endpointGroup == null)
            {
                return NotFound();
            }

            if (!AccessRights.HasAnyAccess(new AccessRights(false),
                                        _endpointGroupRights.GetRightByUserIdAndEndpointGroupId(callerInfo.userId, endpointGroupIdBytes)))
                return StatusCode(HttpStatusCode.Forbidden);

            try
            {
                bool deleteResult = await _endpointGroupRepository.DeleteEndpointGroup(endpointGroupId, callerInfo.userId);
                // When the repository returns false, no audit entry is written and the method
                // returns 500.
                if (!deleteResult)
                {
                    return InternalServerError();
                }
                if (deleteResult)
                {
                    HttpCallerInfo httpCallerInfo = _emaAuditLogger.GetHttpCallerInfo(this.Request);

                    await _emaAuditLogger.LogAuditAsync(new EmaAuditLogEntry
                    {
                        Source = LogEventSource.WebApi,
                        Action = LogEventAction.MeshDelete,
                        TenantId = callerInfo.tenantId.Value,
                        Uri = httpCallerInfo.Uri,
                        ResourceId = endpointGroupId,
                        ResourceType = LogResourceType.ENDPOINT_GROUP,
                        ResourceName = endpointGroup.Name,
                        CallerId = callerInfo.userId,
                        CallerName = callerInfo.userName,
                        CallerIpAddress = httpCallerInfo.CallerIPAddress,
                        CallerUserAgent = httpCallerInfo.CallerUserAgent,
                        Event = $"Deleted Endpoint Group '{endpointGroup.Name}'",
                        ExecutionStartTimeUtc = execStartTime,
                        ExecutionEndTimeUtc = DateTime.UtcNow,
                    });
                }
            }
            catch (Exception e) 
            {
                WebApiLogger.GetNLogger(callerInfo.userId).Error(e, "Unexpected occurred trying to delete endpoint group with Id " + endpointGroupId);
                return InternalServerError();
            }

            return StatusCode(HttpStatusCode.NoContent);
        }

        /// <summary>
        /// Gets the Max Access Rights of Current User
        /// </summary>
        /// <param name="endpointGroupId"></param>
        /// <returns></returns>
        [Route("{endpointGroupId?}/getUserAccessRights")]
        [HttpGet]
        [BuiltInRoleAuthorizationFilter(
            RolesRepository.RoleEnum.TenantAdministrator,
            RolesRepository.RoleEnum.EndpointGroupsCreator,
            RolesRepository.RoleEnum.EndpointGroupsUser)]
        [ScopeAuthorizationFilter(CC_ScopeEnum.None)]
        [ResponseType(typeof(AccessRights))]
        public async Task<IHttpActionResult> GetMaxUserRightsByEndpointGroup(string endpointGroupId = null)
        {
            if (string.IsNullOrEmpty(endpointGroupId))
            {
                return BadRequest(ExtendedError.Create(ErrorCode.ENDPOINTGROUPID_PARAMETER_INVALID_400).ToString());
            }
            byte[] endpointGroupIdBytes = MeshUtils.HexToBytes(endpointGroupId);

            CallerUserInfo callerInfo = _callerInfoHelper.GetCallerUserInfo(this.RequestContext.Principal.Identity);
            try
            {
                EndpointGroup endpointGroupInfo = await _endpointGroupRepository.GetById(endpointGroupId);
                if (endpointGroupInfo == null) return NotFound();
                // The tenant check compares the caller's tenant id, turned into a string, with the
                // group's stored TenantId string. Any difference in formatting counts as a
                // different tenant and gives 403.
                if (callerInfo.tenantId.Value.ToString() != endpointGroupInfo.TenantId) return StatusCode(HttpStatusCode.Forbidden);
                var accessRights = _endpointGroupRights.GetRightByUserIdAndEndpointGroupId(callerInfo.userId, endpointGroupIdBytes);
                // A right value of -1 or below means no access and gives 403. Values of 0 and
                // above are converted and returned.
                if (accessRights <= -1) return StatusCode(HttpStatusCode.Forbidden);

                // The raw right value is converted to an AccessRights object, which is returned as
                // the response body.
                AccessRights accessRight =  accessRights.ToObject();
                
                return Ok(accessRight);
            }
            catch (Exception e) 
            {
                WebApiLogger.GetNLogger(callerInfo.userId).Error(e, "Unexpected error occurred getting endpoint group with ID " + endpointGroupId);
                return InternalServerError();
            }
        }

    }
}
