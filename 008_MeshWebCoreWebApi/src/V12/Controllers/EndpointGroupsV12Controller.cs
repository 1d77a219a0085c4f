/*
 * Serves versioned HTTP endpoints that list endpoint groups, read, create, update and delete one,
 * download its .msh file, and report the caller's rights on it. Most single-group actions run the
 * same sequence: reject a missing id or body, resolve the caller through _callerInfoHelper, check
 * that the group exists through the repository, then check the caller's highest right through
 * _endpointGroupRights. Route ids arrive as hex strings; repository reads and deletes take that
 * string, while rights lookups and ExistsAsync take the bytes from HexToBytes. Create, update and
 * delete each write an audit entry and return 200 or 204. Exceptions caught in try blocks are
 * logged under the caller's user id and become 500.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;
using System.Web.Http;
using System.Web.Http.Description;
using MeshAgent = TaldaVel.MeshAgent;
using MeshInterface;
using MeshServersCommon.code.AccessRight.Manager;
using static MeshServersCommon.code.Globals;
using MeshServersCommon.code.Logging;
using static MeshServersCommon.MeshDatabase;
using MeshServersCommon.UserRoleSystem.Repositories;
using MeshWebCore.WebApi.Filters;
using MeshWebCore.WebApi.Helpers;
using MeshWebCore.WebApi.Loggers;
using MeshWebCore.WebApi.V12.Models;
using MeshWebCore.WebApi.V12.Models.Repositories;

namespace MeshWebCore.WebApi.V12.Controllers
{
    /// <summary>
    /// Controller for Version 12 of the EMA Web API. Handles endpointgroups.
    /// </summary>
    [RouteMultiPrefix("api/v12/endpointGroups")]
    public class EndpointGroupsV12Controller : ApiController
    {
        /// <summary>
        /// Reads groups, checks existence and name uniqueness, creates, updates and deletes groups,
        /// and supplies .msh file bytes. Ids are passed as hex strings except to ExistsAsync, which
        /// takes bytes.
        /// </summary>
        private readonly IEndpointGroupRepository _endpointGroupRepository;
        /// <summary>
        /// Turns the request principal into the caller's user id, user name and nullable tenant id.
        /// These feed rights lookups, audit entries and error logs.
        /// </summary>
        private readonly ICallerInfoHelper _callerInfoHelper;
        /// <summary>
        /// Returns the caller's highest right on a group, given a user id and raw id bytes. The
        /// result goes either to AccessRights.HasAnyAccess or, in GetMaxUserRightsByEndpointGroup,
        /// is compared with -1.
        /// </summary>
        private readonly IEndpointGroupManager _endpointGroupRights;
        /// <summary>
        /// Builds HTTP caller details (URI, IP address, user agent) from the request and writes the
        /// audit entries for create, update and delete.
        /// </summary>
        private readonly IEmaAuditLogger _emaAuditLogger;
        /// <summary>
        /// Set once in the constructor and used as ExecutionStartTimeUtc in every audit entry. The
        /// logged duration therefore runs from controller construction until just before the audit
        /// write.
        /// </summary>
        private readonly DateTime execStartTime;

        public EndpointGroupsV12Controller(IEndpointGroupRepository endpointGroupRepository, ICallerInfoHelper callerInfoHelper,
            IEndpointGroupManager endpointGroupRights, IEmaAuditLogger emaAuditLogger)
        {
            _endpointGroupRepository = endpointGroupRepository;
            _callerInfoHelper = callerInfoHelper;
            _endpointGroupRights = endpointGroupRights;
            _emaAuditLogger = emaAuditLogger;
            // UtcNow keeps this start time in the same clock as the DateTime.UtcNow end times set
            // in the audit entries.
            execStartTime = DateTime.UtcNow;
        }



        /// <summary>
        /// Gets endpoint group summaries if the caller allows access.
        /// Requires ScopeType.Admin or ScopeType.Telemetry access.
        /// </summary>
        /// <response code="200">Returns the list of endpoint group summaries</response>
        /// <response code="401">The user is unauthorized.</response>
        /// <returns>List of EndpointGroupSummary</returns>
        [Obsolete]
        [Route("")]
        [BuiltInRoleAuthorizationFilter(RolesRepository.RoleEnum.TenantAdministrator, RolesRepository.RoleEnum.EndpointGroupsCreator, RolesRepository.RoleEnum.EndpointGroupsUser)]
        [ScopeAuthorizationFilter(CC_ScopeEnum.TenantManager, CC_ScopeEnum.EndpointManager)]
        [HttpGet]
        [ResponseType(typeof(List<EndpointGroupSummary>))]
        public IHttpActionResult GetSummariesCollection()
        {
            var retVal = new List<EndpointGroupSummary>();
            // This caller info is used only in the error log below. The list itself comes from the
            // user returned by IdentityWebTools.
            var callerUserInfo = _callerInfoHelper.GetCallerUserInfo(RequestContext.Principal.Identity);

            try
            {
                var caller = Identity.IdentityWebTools.GetUser();
                // The repository receives the user from IdentityWebTools, not callerUserInfo. This
                // method makes no per-group rights check of its own, so whatever the repository
                // returns is sent as the 200 body.
                retVal = _endpointGroupRepository.GetEndpointGroups(caller);
            }
            catch (Exception ex)
            {
                WebApiLogger.GetNLogger(callerUserInfo!.userId).Error(ex, $"the user {callerUserInfo!.userName} had Unexpected failure getting all the Amt Profiles from repository.");
                return InternalServerError();
            }
            return Ok(retVal);
        }



        /// <summary>
        /// Gets endpoint group if the caller allows access.
        /// Requires ScopeType.Admin or ScopeType.Telemetry access.
        /// </summary>
        /// <response code="200">Returns the endpoint group</response>
        /// <response code="400">The endpoint group id supplied is null or empty.</response>
        /// <response code="401">The user is unauthorized.</response>
        /// <response code="403">The caller does not have access to that endpoint group.</response>
        /// <response code="404">No endpoint group with the provided Id.</response>
        /// <returns>Endpoint group matching the Id</returns>
        [Obsolete]
        [Route("{endpointGroupId?}")]
        [BuiltInRoleAuthorizationFilter(RolesRepository.RoleEnum.TenantAdministrator, RolesRepository.RoleEnum.EndpointGroupsCreator, RolesRepository.RoleEnum.EndpointGroupsUser)]
        [ScopeAuthorizationFilter(CC_ScopeEnum.TenantManager, CC_ScopeEnum.EndpointManager)]
        [HttpGet]
        [ResponseType(typeof(EndpointGroup))]
        public async Task<IHttpActionResult> GetEndpointGroupById(string endpointGroupId = null)
        {
            // A null or empty id gives 400 before any lookup. A whitespace-only id is not caught
            // here and goes on to HexToBytes.
            if (string.IsNullOrEmpty(endpointGroupId))
            {
                return BadRequest(ExtendedError.Create(ErrorCode.ENDPOINTGROUPID_PARAMETER_INVALID_400).ToString());
            }
            // This conversion runs before the try block. Any exception it raises on malformed hex
            // is therefore not logged or turned into 500 by this method.
            var endpointGroupIdBytes = MeshAgent.MeshUtils.HexToBytes(endpointGroupId);

            var callerUserInfo = _callerInfoHelper.GetCallerUserInfo(RequestContext.Principal.Identity);
            EndpointGroup endpointGroup = null;

            try
            {
                // The group is found by its hex string. Existence is checked before rights, so an
                // unknown id gives 404 even to a caller who would have no rights on it.
                endpointGroup = await _endpointGroupRepository.GetById(endpointGroupId);

                if (endpointGroup == null)
                {
                    return NotFound();
                }

                // The rights lookup takes the byte form of the same id that GetById received as a
                // string.
                var maxRights = _endpointGroupRights.GetRightByUserIdAndEndpointGroupId(callerUserInfo!.userId, 
                    endpointGroupIdBytes);

                // The caller passes only when HasAnyAccess finds that maxRights grants some access
                // against a default AccessRights built with policyEnabled false. Otherwise the
                // caller gets 403.
                if (!AccessRights.HasAnyAccess(new AccessRights(policyEnabled: false), maxRights))
                {
                    return StatusCode(HttpStatusCode.Forbidden);
                }
            }
            catch (Exception ex)
            {
                WebApiLogger.GetNLogger(callerUserInfo!.userId).Error(ex, $"Unexpected error occurred getting endpoint group with ID {endpointGroupId}");

                return InternalServerError();
            }
            return Ok(endpointGroup);
        }



        /// <summary>
        /// Gets the .msh file which represents the requested endpoint group.
        /// Requires ScopeType.Telemetry access.
        /// </summary>
        /// <response code="200">Returns the .msh file</response>
        /// <response code="400">The endpoint group id supplied is null or empty.</response>
        /// <response code="401">The user is unauthorized.</response>
        /// <response code="403">The caller does not have access to that endpoint group.</response>
        /// <response code="404">Could not find that endpoint group.</response>
        /// <returns>The .msh file as an attachment.</returns>
        [Obsolete]
        [Route("{endpointGroupId?}/getMshFile")]
        [BuiltInRoleAuthorizationFilter(RolesRepository.RoleEnum.TenantAdministrator, RolesRepository.RoleEnum.EndpointGroupsCreator, RolesRepository.RoleEnum.EndpointGroupsUser)]
        [ScopeAuthorizationFilter(CC_ScopeEnum.EndpointManager)]
        [HttpGet]
        public async Task<IHttpActionResult> GetMshFile(string endpointGroupId = null)
        {
            if(string.IsNullOrEmpty(endpointGroupId))
            {
                return BadRequest(ExtendedError.Create(ErrorCode.ENDPOINTGROUPID_PARAMETER_INVALID_400).ToString());
            }
            var endpointGroupIdBytes = MeshAgent.MeshUtils.HexToBytes(endpointGroupId);

            // Unlike GetEndpointGroupById, this action has no try block. Exceptions from the
            // rights lookup, the existence check or the file read are not caught or logged here.
            var callerUserInfo = _callerInfoHelper.GetCallerUserInfo(RequestContext.Principal.Identity);

            // Rights are checked before existence here, the reverse of the other single-group
            // actions. A caller without rights gets 403 for an id that does not exist, not 404.
            var maxRights = _endpointGroupRights.GetRightByUserIdAndEndpointGroupId(callerUserInfo!.userId, 
                endpointGroupIdBytes);
            if (!AccessRights.HasAnyAccess(new AccessRights(policyEnabled: false), maxRights))
            {
                return StatusCode(HttpStatusCode.Forbidden);
            }

            // Existence is checked by the byte form of the id, while the file is then fetched by
            // the string form.
            if (!await _endpointGroupRepository.ExistsAsync(endpointGroupIdBytes))
            {
                return NotFound();
            }

            var fileContents = _endpointGroupRepository.GetMshFile(endpointGroupId);
            // The group exists at this point, so a null file is logged as an error but still
            // reported as 404.
            if (fileContents == null)
            {
                WebApiLogger.GetNLogger(callerUserInfo!.userId).Error($"Unexpected error occurred getting .msh file for endpoint group with ID {endpointGroupId}");
                return NotFound();
            }

            // The response is built by hand so the attachment and content-type headers can be set.
            // The download name is always EmaAgent.msh, whatever the group.
            var responseMessage = new HttpResponseMessage(HttpStatusCode.OK);
            responseMessage.Content = new ByteArrayContent(fileContents);
            responseMessage.Content.Headers.ContentDisposition =
                new ContentDispositionHeaderValue("attachment")
                {
                    FileName = "EmaAgent.msh"
                };
            // The octet-stream type, together with the attachment disposition, makes clients save
            // the bytes rather than display them.
            responseMessage.Content.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");

            return ResponseMessage(responseMessage);
        }



        /// <summary>
        /// Creates an endpoint group.
        /// </summary>
        /// <remarks>
        /// Requires ScopeType.Admin access.
        /// </remarks>
        /// <param name="newEndpointGroup">The new endpoint group.</param>
        /// <response code="200">The endpoint group was created.</response>
        /// <response code="400">The endpointgroup is null.</response>
        /// <response code="401">The caller is unauthorized.</response>
        /// <response code="409">An endpoint group with that name already exists.</response>
        [Obsolete]
        [Route("")]
        [BuiltInRoleAuthorizationFilter(RolesRepository.RoleEnum.TenantAdministrator, RolesRepository.RoleEnum.EndpointGroupsCreator)]
        [ScopeAuthorizationFilter(CC_ScopeEnum.TenantManager)]
        [HttpPost]
        [ResponseType(typeof(EndpointGroup))]
        public async Task<IHttpActionResult> Post(NewEndpointGroup newEndpointGroup)
        {
            // The null body is checked before ModelState, so a missing body gets the specific
            // MODEL_CANNOT_BE_NULL_400 code rather than model-state errors.
            if (newEndpointGroup == null)
            {
                return BadRequest(ExtendedError.Create(ErrorCode.MODEL_CANNOT_BE_NULL_400).ToString());
            }

            if (!ModelState.IsValid)
            {
                return BadRequest(ModelState);
            }

            // Trimming happens before the uniqueness check and creation. For example, " Lab " is
            // both checked and stored as "Lab", so it collides with an existing "Lab".
            newEndpointGroup.Name = newEndpointGroup.Name.Trim();
            newEndpointGroup.Description = newEndpointGroup.Description.Trim();

            var callerUserInfo = _callerInfoHelper.GetCallerUserInfo(RequestContext.Principal.Identity);

            try
            {
                // Uniqueness is checked within the caller's tenant. tenantId.Value throws
                // InvalidOperationException when the tenant id is null, and the catch below turns
                // that into a logged 500.
                var endpointGroupNameIsUnique = _endpointGroupRepository.IsNameUnique(newEndpointGroup.Name, callerUserInfo!.tenantId!.Value, null);
                if (!endpointGroupNameIsUnique)
                {
                    return ResponseMessage(Request.CreateErrorResponse(HttpStatusCode.Conflict, 
                        ExtendedError.Create(ErrorCode.ENDPOINT_GROUP_NAME_CONFLICT_409).ToString()));
                }

                // The group is created under the caller's user id. A null result gives 500 with no
                // log line and no audit entry.
                var createdEndpointGroup = await _endpointGroupRepository.CreateEndpointGroup(newEndpointGroup, callerUserInfo.userId);
                if (createdEndpointGroup == null)
                {
                    return InternalServerError();
                }

                // The audit entry is written only after creation succeeds. Because it sits in the
                // same try block, an exception here gives 500 even though the group already
                // exists.
                var callerInfo = _emaAuditLogger.GetHttpCallerInfo(Request);
                await _emaAuditLogger.LogAuditAsync(new EmaAuditLogEntry
                {
                    Source = LogEventSource.WebApi,
                    Action = LogEventAction.NewMesh,
                    TenantId = callerUserInfo!.tenantId!.Value,
                    Uri = callerInfo.Uri,
                    ResourceId = createdEndpointGroup.PolicyIdHex,
                    ResourceType = LogResourceType.ENDPOINT_GROUP,
                    ResourceName = createdEndpointGroup.Name,
                    CallerId = callerUserInfo.userId,
                    CallerName = callerUserInfo.userName,
                    CallerIpAddress = callerInfo.CallerIPAddress,
                    CallerUserAgent = callerInfo.CallerUserAgent,
                    Event = $"Created Endpoint Group '{createdEndpointGroup.Name}'",
                    ExecutionStartTimeUtc = execStartTime,
                    ExecutionEndTimeUtc = DateTime.UtcNow,
                });

                // The group is read back by its PolicyIdHex, so the 200 body has the same shape as
                // GET by id rather than the object returned by CreateEndpointGroup.
                var endpointGroup = await _endpointGroupRepository.GetById(createdEndpointGroup.PolicyIdHex);
                return Ok(endpointGroup);
            }
            catch (Exception ex)
            {
                WebApiLogger.GetNLogger(callerUserInfo!.userId).Error(ex, "Unexpected error occurred creating new endpoint group");

                return InternalServerError();
            }
        }



        /// <summary>
        /// Update an endpoint group.
        /// Requires ScopeType.Admin access.
        /// </summary>
        /// <param name="endpointgroup">The endpoint group update request.</param>
        /// <param name="endpointGroupId">The id of the endpointgroup to update.</param>
        /// <response code="200">The endpoint group was updated.</response>
        /// <response code="401">The user is unauthorized.</response>
        /// <response code="403">The caller does not have rights to alter that endpoint group.</response>
        /// <response code="404">Endpoint group not found.</response>
        [Obsolete]
        [Route("{endpointGroupId?}")]
        [BuiltInRoleAuthorizationFilter(RolesRepository.RoleEnum.TenantAdministrator, RolesRepository.RoleEnum.EndpointGroupsCreator)]
        [ScopeAuthorizationFilter(CC_ScopeEnum.TenantManager)]
        [HttpPut]
        [ResponseType(typeof(EndpointGroup))]
        public async Task<IHttpActionResult> Put([FromBody] EndpointGroupUpdate endpointgroup, string endpointGroupId = null)
        {
            // Checks run in a fixed order: route id, body, model state, then route and body id
            // agreement. Each failure gives 400.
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
            // Only Description is trimmed, because it is the only field this action applies.
            endpointgroup.Description = endpointgroup.Description.Trim();

            // The ids are compared as exact strings. A route id "0a1b" with a body id "0A1B" gives
            // 400 even if both would convert to the same bytes.
            if (endpointgroup.EndpointGroupId != endpointGroupId)
            {
                return BadRequest(ExtendedError.Create(ErrorCode.ENDPOINTGROUPID_PARAMETER_INVALID_400).ToString());
            }
            var endpointGroupIdBytes = MeshAgent.MeshUtils.HexToBytes(endpointGroupId);

            var callerUserInfo = _callerInfoHelper.GetCallerUserInfo(RequestContext.Principal.Identity);

            try
            {
                // Existence is checked before rights, as in GET by id. An unknown id gives 404
                // before any rights check.
                var existingEndpointGroup = await _endpointGroupRepository.GetById(endpointGroupId);
                if (existingEndpointGroup == null)
                {
                    return NotFound();
                }

                var maxRights = _endpointGroupRights.GetRightByUserIdAndEndpointGroupId(callerUserInfo!.userId, endpointGroupIdBytes);
                if (!AccessRights.HasAnyAccess(new AccessRights(policyEnabled: false), maxRights))
                {
                    return StatusCode(HttpStatusCode.Forbidden);
                }

                // Only the description is copied onto the stored group. The name and every other
                // field of the request body are ignored.
                existingEndpointGroup.Description = endpointgroup.Description;

                // A false result from UpdateEndpointGroup gives 500 without an audit entry.
                if (!await _endpointGroupRepository.UpdateEndpointGroup(existingEndpointGroup, callerUserInfo.userId))
                {
                    return InternalServerError();
                }

                var callerInfo = _emaAuditLogger.GetHttpCallerInfo(Request);
                await _emaAuditLogger.LogAuditAsync(new EmaAuditLogEntry
                {
                    Source = LogEventSource.WebApi,
                    Action = LogEventAction.MeshUpdate,
                    TenantId = callerUserInfo.tenantId!.Value,
                    Uri = callerInfo.Uri,
                    ResourceId = endpointgroup.EndpointGroupId,
                    ResourceType = LogResourceType.ENDPOINT_GROUP,
                    ResourceName = existingEndpointGroup.Name,
                    CallerId = callerUserInfo.userId,
                    CallerName = callerUserInfo.userName,
                    CallerIpAddress = callerInfo.CallerIPAddress,
                    CallerUserAgent = callerInfo.CallerUserAgent,
                    Event = $"Updated Endpoint Group '{existingEndpointGroup.Name}'",
                    ExecutionStartTimeUtc = execStartTime,
                    ExecutionEndTimeUtc = DateTime.UtcNow,
                });

                // The group is read back so the response reflects the stored state after the
                // update.
                var endpointGroup = await _endpointGroupRepository.GetById(endpointGroupId);
                return Ok(endpointGroup);
            }
            catch (Exception ex)
            {
                WebApiLogger.GetNLogger(callerUserInfo!.userId).Error(ex, $"Unexpected occurred trying to update endpoint group {endpointgroup.EndpointGroupId}");
                // Unlike the other actions, this one passes the caught exception to
                // InternalServerError.
                return InternalServerError(ex);
            }

        }



        /// <summary>
        /// Delete an endpoint group.
        /// Requires ScopeType.Admin access.
        /// </summary>
        /// <param name="endpointGroupId">The id of the endpoint group to delete.</param>
        /// <response code="204">The endpoint group was deleted if it existed.</response>
        /// <response code="401">The caller is not authorized.</response>
        /// <response code="403">The caller does not have rights to delete that endpoint group.</response>
        /// <response code="404">Endpoint group not found.</response>
        [Obsolete]
        [Route("{endpointGroupId?}")]
        [BuiltInRoleAuthorizationFilter(RolesRepository.RoleEnum.TenantAdministrator, RolesRepository.RoleEnum.EndpointGroupsCreator)]
        [ScopeAuthorizationFilter(CC_ScopeEnum.TenantManager)]
        [HttpDelete]
        [ResponseType(typeof(void))]
        public async Task<IHttpActionResult> Delete(string endpointGroupId = null)
        {
            if (string.IsNullOrEmpty(endpointGroupId))
            {
                return BadRequest(ExtendedError.Create(ErrorCode.ENDPOINTGROUPID_PARAMETER_INVALID_400).ToString());
            }
            var endpointGroupIdBytes = MeshAgent.MeshUtils.HexToBytes(endpointGroupId);

            var callerUserInfo = _callerInfoHelper.GetCallerUserInfo(RequestContext.Principal.Identity);

            // The lookup and the rights check run outside the try block below. Their exceptions
            // are not logged here. As with GET, a missing group gives 404 before any rights check.
            var endpointGroup = await _endpointGroupRepository.GetById(endpointGroupId);
            if (endpointGroup == null)
            {
                return NotFound();
            }

            var maxRights = _endpointGroupRights.GetRightByUserIdAndEndpointGroupId(callerUserInfo!.userId, endpointGroupIdBytes);
            if (!AccessRights.HasAnyAccess(new AccessRights(policyEnabled: false), maxRights))
            {
                return StatusCode(HttpStatusCode.Forbidden);
            }

            try
            {
                // Only a successful delete is audited. A false result returns 500.
                var wasDeleted = await _endpointGroupRepository.DeleteEndpointGroup(endpointGroupId, callerUserInfo.userId);
                if (wasDeleted)
                {
                    var callerInfo = _emaAuditLogger.GetHttpCallerInfo(Request);
                    await _emaAuditLogger.LogAuditAsync(new EmaAuditLogEntry
                    {
                        Source = LogEventSource.WebApi,
                        Action = LogEventAction.MeshDelete,
                        TenantId = callerUserInfo.tenantId!.Value,
                        Uri = callerInfo.Uri,
                        ResourceId = endpointGroupId,
                        ResourceType = LogResourceType.ENDPOINT_GROUP,
                        ResourceName = endpointGroup.Name,
                        CallerId = callerUserInfo.userId,
                        CallerName = callerUserInfo.userName,
                        CallerIpAddress = callerInfo.CallerIPAddress,
                        CallerUserAgent = callerInfo.CallerUserAgent,
                        Event = $"Deleted Endpoint Group '{endpointGroup.Name}'",
                        ExecutionStartTimeUtc = execStartTime,
                        ExecutionEndTimeUtc = DateTime.UtcNow,
                    });
                }
                else
                {
                    return InternalServerError();
                }
            }
            catch (Exception ex)
            {
                WebApiLogger.GetNLogger(callerUserInfo!.userId).Error(ex, $"Unexpected occurred trying to delete endpoint group with Id {endpointGroupId}");
                return InternalServerError();
            }
            // A successful delete returns 204 with no body, after the audit entry has been
            // written.
            return StatusCode(HttpStatusCode.NoContent);
        }


        /// <summary>
        /// Gets the rights a user has for the endpoint group.
        /// </summary>
        /// <remarks>
        /// Requires ScopeType.None access.
        /// </remarks>
        /// <param name="endpointGroupId">The id of the endpoint group to get the rights for.</param>
        /// <response code="200">Returns the users rights for the endpoint group.</response>
        /// <response code="401">Caller is not authorized.</response>
        /// <response code="403">Caller does not have access to that endpoint group.</response>
        /// <response code="404">Endpoint group not found.</response>
        /// <returns>AccessRights</returns>
        [Obsolete]
        [Route("{endpointGroupId?}/getUserAccessRights")]
        [HttpGet]
        [BuiltInRoleAuthorizationFilter(RolesRepository.RoleEnum.TenantAdministrator, RolesRepository.RoleEnum.EndpointGroupsCreator, RolesRepository.RoleEnum.EndpointGroupsUser)]
        [ScopeAuthorizationFilter(CC_ScopeEnum.None)]
        [ResponseType(typeof(AccessRights))]
        public async Task<IHttpActionResult> GetMaxUserRightsByEndpointGroup(string endpointGroupId = null)
        {
            if (string.IsNullOrEmpty(endpointGroupId))
            {
                return BadRequest(ExtendedError.Create(ErrorCode.ENDPOINTGROUPID_PARAMETER_INVALID_400).ToString());
            }
            var endpointGroupIdBytes = MeshAgent.MeshUtils.HexToBytes(endpointGroupId);

            var callerUserInfo = _callerInfoHelper.GetCallerUserInfo(RequestContext.Principal.Identity);

            try
            {
                // Existence is checked first, so an unknown id gives 404 before the tenant or
                // rights checks.
                var endpointGroup = await _endpointGroupRepository.GetById(endpointGroupId);
                if (endpointGroup == null)
                {
                    return NotFound();
                }

                // Unlike the other actions, this one also compares tenants. The caller's tenant
                // id, as a string, must equal the group's TenantId string exactly, or the result
                // is 403. This check also throws InvalidOperationException for a null tenant id,
                // which becomes a logged 500.
                if(callerUserInfo!.tenantId!.Value.ToString() != endpointGroup.TenantId)
                {
                    return StatusCode(HttpStatusCode.Forbidden);
                }

                // The same rights lookup as elsewhere, but its value is tested against -1 here
                // instead of through HasAnyAccess.
                var highestRightAsInt = _endpointGroupRights.GetRightByUserIdAndEndpointGroupId(callerUserInfo.userId, 
                    endpointGroupIdBytes);
                // A value of -1 or lower means the caller holds no right. For example, -1 gives
                // 403 while 0 passes and is converted below.
                if (highestRightAsInt <= -1)
                {
                    return StatusCode(HttpStatusCode.Forbidden);
                }

                // ToObject turns the numeric right into the object returned as the 200 body.
                var highestUserRights = highestRightAsInt.ToObject();

                return Ok(highestUserRights);
            }
            catch (Exception ex)
            {
                WebApiLogger.GetNLogger(callerUserInfo!.userId).Error(ex, $"Unexpected error occurred getting endpoint group with ID {endpointGroupId}");
                return InternalServerError();
            }

        }
    }
}
