/*
 * Serves a versioned HTTP API that reads, lists, counts and deletes managed endpoints, and returns
 * hardware and platform-capability data read from AMT. Each action resolves the caller from the
 * request principal through the caller-info helper and passes the caller's user id to the rights
 * wrapper or the repositories. Actions on a single endpoint first check the hex identifier. Read
 * and delete then check rights themselves, while the AMT actions rely on a status code from the
 * repository that CheckAmtInfoResult turns into an HTTP response. Repository exceptions are logged
 * against the caller and returned as 500. Delete also writes an audit entry timed from controller
 * construction.
 */
using TaldaVel.MeshAgent;
using MeshServersCommon;
using MeshServersCommon.code;
using static MeshServersCommon.code.Globals;
using MeshServersCommon.code.Logging;
using static MeshServersCommon.MeshDatabase;
using MeshServersCommon.UserRoleSystem.Repositories;
using MeshWebCore.WebApi.Filters;
using MeshWebCore.WebApi.Frameworks.AmtApiStack.DataModels;
using MeshWebCore.WebApi.Helpers;
using MeshWebCore.WebApi.Loggers;
using MeshWebCore.WebApi.Models;
using ManagementInterfaces = MeshWebCore.WebApi.Models.ManagementInterfaces;
using EndpointSummary = MeshWebCore.WebApi.V13.Models.EndpointSummary;
using MeshWebCore.WebApi.UserRoleWrappers;
using MeshWebCore.WebApi.V13.Models;
using MeshWebCore.WebApi.V13.Models.Repositories;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using System.Web.Http;
using System.Web.Http.Description;
using static MeshServersCommon.UserRoleSystem.Repositories.RolesRepository;

namespace MeshWebCore.WebApi.V13.Controllers
{
    [RouteMultiPrefix("api/v13/endpoints")]
    public class EndpointsV13Controller : ApiController
    {
        private readonly IEndpointRepository endpointRepository;
        private readonly ICallerInfoHelper callerInfoHelper;
        private readonly IUserManagerWrapper userManagerWrapper;
        private readonly IEndpointGroupRepository endpointGroupRepository;
        private readonly IEmaAuditLogger emaAuditLogger;
        /// <summary>
        /// Set in the dependency-taking constructor and used only by Delete as the audit entry's
        /// execution start, so the recorded span begins when the controller was built rather than
        /// when the action started.
        /// </summary>
        private readonly DateTime execStartTime;
        private readonly IEmaUtils _emaUtils;

        /// <summary>
        /// Every dependency field is assigned only here, and this is also where execStartTime is
        /// captured.
        /// </summary>
        public EndpointsV13Controller(
            IEndpointRepository endpointRepository,
            ICallerInfoHelper callerInfoHelper,
            IUserManagerWrapper userManagerWrapper,
            IEndpointGroupRepository endpointGroupRepository,
            IEmaAuditLogger emaAuditLogger,
            IEmaUtils emaUtils)
        {
            this.endpointRepository = endpointRepository;
            this.callerInfoHelper = callerInfoHelper;
            this.userManagerWrapper = userManagerWrapper;
            this.endpointGroupRepository = endpointGroupRepository;
            this.emaAuditLogger = emaAuditLogger;
            this.execStartTime = DateTime.UtcNow;
            _emaUtils = emaUtils;
        }

        /// <summary>
        /// Leaves every dependency field null and execStartTime at its default value, while every
        /// action dereferences at least one of those fields.
        /// </summary>
        public EndpointsV13Controller() { }

        /// <summary>
        /// Retrieve a singe endpoint or empty endpoint if not found.
        /// </summary>
        /// <param name="endpointId">Endpoint Identifier in hex string format. If no endpointId is specified, returns all endpoints the user has visiblility to.</param>
        /// <returns>Returns the Endpoint JSON object for an endpoint with the specified Identifier, or a list of all endpoints this user has visibility to if no endpointId is specified</returns>
        [Route("{endpointId?}")]
        [HttpGet]
        [BuiltInRoleAuthorizationFilter(RoleEnum.TenantAdministrator, RoleEnum.EndpointGroupsCreator, RoleEnum.EndpointGroupsUser)]
        [ScopeAuthorizationFilter(CC_ScopeEnum.TenantManager, CC_ScopeEnum.EndpointManager)]
        [ResponseType(typeof(V13.Models.Endpoint))]
        public async Task<IHttpActionResult> GetById([FromUri] string endpointId = null)
        {
            // The route makes the id optional, so null can arrive here. The check runs before the
            // caller is resolved, so a rejected id returns 400 without any identity or repository
            // work.
            if (!_emaUtils.IsValidEndpointId(endpointId))
            {
                return BadRequest(ExtendedError.Create(ErrorCode.ENDPOINTID_PARAMETER_INVALID_400).ToString());
            }
            var callerIdentity = RequestContext.Principal.Identity;
            // The resolved caller's userId keys both the rights lookup and the per-caller logger
            // used in each failure branch below.
            var callerInfo = callerInfoHelper.GetCallerUserInfo(callerIdentity);

            byte[] endpointIdBytes;

            try
            {
                // Conversion is still guarded after validation. A conversion exception is logged
                // and answered with the same 400 as a failed validation, not a 500.
                endpointIdBytes = MeshUtils.HexToBytes(endpointId);
            }
            catch (Exception ex)
            {
                // Invalid endpoint ID, return error of 400.
                WebApiLogger.GetNLogger(callerInfo.userId).Error(ex, $"Error occured due to invalid endpoint Id");
                return BadRequest(ExtendedError.Create(ErrorCode.ENDPOINTID_PARAMETER_INVALID_400).ToString());
            }
            try
            {
                // The required set is a plain AccessRights(false) with no flag raised, unlike
                // Delete, which raises HasEndpointManagementAccess. Reading therefore asks for a
                // weaker set of rights than deleting.
                var rights = userManagerWrapper.GetRightsByUserIdNodeId(callerInfo.userId, endpointIdBytes);
                if (!AccessRights.HasAnyAccess(new AccessRights(false), rights))
                {
                    // Check if this endpoint exists or not.
                    if (!await endpointRepository.Exists(endpointIdBytes))
                    {
                        return NotFound();
                    }
                    return StatusCode(System.Net.HttpStatusCode.Forbidden);
                }
            }
            catch (Exception ex)
            {
                // Any exception from the rights lookup or from the existence check above ends in
                // this 500, because both run inside the same try.
                WebApiLogger.GetNLogger(callerInfo.userId).Error(ex, $"Unexpected failure getting rights that user {callerInfo.userId} have for endpoint {endpointId}.");
                return InternalServerError();
            }

            // If the repository returns null, the action still answers 200 carrying that null,
            // which is the empty endpoint promised in the summary.
            V13.Models.Endpoint result = null; // represents an empty endpoint
            try
            {
                result = await endpointRepository.GetEndpointByIdAsync(endpointIdBytes);
            }
            catch (Exception ex)
            {
                WebApiLogger.GetNLogger(callerInfo.userId).Error(ex, $"Unexpected failure getting endpoint {endpointId} from repository.");
                return InternalServerError();
            }

            return Ok(result);
        }

        /// <summary>
        /// Retrieve AMT information about an endpoint constructed from the values read from AMT.
        /// This operation may involve additional communication requests and may be long-running.
        /// See also the <see cref="GET /endpoints/{id}"/> operation.
        /// </summary>
        /// <param name="endpointId">Endpoint Identifier in hex string format.</param>
        /// <returns>Returns the Endpoint JSON.</returns>
        [Route("{endpointId?}/HardwareInfoFromAmt")]
        [HttpGet]
        [BuiltInRoleAuthorizationFilter(RoleEnum.TenantAdministrator, RoleEnum.EndpointGroupsCreator, RoleEnum.EndpointGroupsUser)]
        [ScopeAuthorizationFilter(CC_ScopeEnum.EndpointManager)]
        [ResponseType(typeof(EndpointAmtHardwareInfo))]
        public async Task<IHttpActionResult> GetAmtHardwareInfoById([FromUri] string endpointId = null)
        {
            // After this check the raw hex string, not bytes, goes to the repository. The
            // repository does the remaining id, rights and AMT checks and reports the outcome
            // through its status code.
            if (!_emaUtils.IsValidEndpointId(endpointId))
            {
                return BadRequest(ExtendedError.Create(ErrorCode.ENDPOINTID_PARAMETER_INVALID_400).ToString());
            }
            var callerIdentity = RequestContext.Principal.Identity;
            var callerInfo = callerInfoHelper.GetCallerUserInfo(callerIdentity);

            try
            {
                // The call yields a status and the hardware data together. Only a Success status
                // lets the data be used.
                var (statusCode, amtHardwareInfo) = await endpointRepository.GetEndpointAmtHardwareInfoAsync(endpointId, callerInfo)
                    .ConfigureAwait(false);

                // Every non-Success status goes to the shared mapper, so this action and
                // GetAmtPlatformCapabilitiesById answer the same status with the same HTTP
                // response.
                if (statusCode != Frameworks.AmtApiStack.DataModels.Endpoint.EndpointOpStatus.Success)
                {
                    return CheckAmtInfoResult(statusCode);
                }

                // A Success status with no data is answered exactly like the FwNotReady status:
                // 409 with FW_NOT_READY_409.
                if (amtHardwareInfo == null)
                {
                    return ResponseMessage(Request.CreateErrorResponse(HttpStatusCode.Conflict, ExtendedError.Create(ErrorCode.FW_NOT_READY_409).ToString()));
                }

                return Ok(amtHardwareInfo);
            }
            catch (Exception ex)
            {
                WebApiLogger.GetNLogger(callerInfo.userId).Error(ex, $"Unexpected failure getting AMT Hardware information of an endpoint {endpointId}");
                return InternalServerError();
            }
        }

        /// <summary>
        /// Retrieve a list of endpoints or empty list if no endpoints are found. The list returned is only what the user has visibility to.
        /// </summary>
        /// <returns>Returns a detailed list of endpoints this user has visibility to.</returns>
        [Route("")]
        [HttpGet]
        [BuiltInRoleAuthorizationFilter(RoleEnum.TenantAdministrator, RoleEnum.EndpointGroupsCreator, RoleEnum.EndpointGroupsUser)]
        [ScopeAuthorizationFilter(CC_ScopeEnum.TenantManager, CC_ScopeEnum.EndpointManager)]
        [ResponseType(typeof(List<EndpointSummary>))]
        public async Task<IHttpActionResult> GetSummariesCollection(string endpointGroupId = null, string computerName = null, string computerNameStartsWith = null, string computerNameContains = null)
        {
            var callerIdentity = RequestContext.Principal.Identity;
            var callerInfo = callerInfoHelper.GetCallerUserInfo(callerIdentity);

            // The group id is checked only for existence here. It is then passed unchanged to the
            // repository, so a whitespace-only id skips this check but still reaches
            // GetEndpointSummariesAsync.
            if (!string.IsNullOrWhiteSpace(endpointGroupId))
            {
                var endpointGroup = await endpointGroupRepository.GetById(endpointGroupId);
                if (endpointGroup == null)
                {
                    return this.NotFound();
                }
            }

            // Each non-empty name filter is validated separately before any data is read. The
            // exact-name filter is checked with true and the prefix and substring filters with
            // false, and any failure gives the same HOSTNAME 400.
            if (!string.IsNullOrWhiteSpace(computerName) || !string.IsNullOrWhiteSpace(computerNameStartsWith) || !string.IsNullOrWhiteSpace(computerNameContains))
            {
                if (endpointRepository.IsComputerNameInvalid(computerName, true))
                {
                    return BadRequest(ExtendedError.Create(ErrorCode.HOSTNAME_PARAMETER_INVALID_400).ToString());
                }
                if (endpointRepository.IsComputerNameInvalid(computerNameStartsWith, false))
                {
                    return BadRequest(ExtendedError.Create(ErrorCode.HOSTNAME_PARAMETER_INVALID_400).ToString());
                }
                if (endpointRepository.IsComputerNameInvalid(computerNameContains, false))
                {
                    return BadRequest(ExtendedError.Create(ErrorCode.HOSTNAME_PARAMETER_INVALID_400).ToString());
                }
            }

            // Collects the matches of every supplied name filter in turn. The filters are combined
            // as a union, not an intersection.
            List<EndpointSummary> finalresult = new List<EndpointSummary>();


            // The caller id is passed to the repository as a string, and an empty string is
            // swapped for the fixed GUID text before the call. GetSummaryCounts does the same.
            string userId = callerInfo.userId.ToString();
            if (string.IsNullOrEmpty(userId))
            {
                userId = "00000000-0000-0000-0000-000000000000";
            }

            List<EndpointSummary> result = null; // represents an empty endpoint
            try
            {
                // The repository returns the summaries visible to this user, optionally restricted
                // to the group id. The name filters below run in memory on that list.
                result = await endpointRepository.GetEndpointSummariesAsync(userId, endpointGroupId);
                // The filters are OR-ed. Example: computerName "pc1" with computerNameStartsWith
                // "pc" returns "PC1" through both filters and also "PC2" through the prefix
                // filter.
                if (!string.IsNullOrWhiteSpace(computerName) || !string.IsNullOrWhiteSpace(computerNameStartsWith) || !string.IsNullOrWhiteSpace(computerNameContains))
                {
                    if (!string.IsNullOrWhiteSpace(computerName))
                    {
                        // The exact filter is trimmed and compared ignoring case, so " Pc1 "
                        // matches a computer named "PC1".
                        var queryExactResult = result.Where(r => r.ComputerName.Equals(computerName.Trim(),
                            StringComparison.InvariantCultureIgnoreCase)).ToList();
                        finalresult.AddRange(queryExactResult);
                    }

                    if (!string.IsNullOrWhiteSpace(computerNameStartsWith))
                    {
                        // The prefix filter is also trimmed before a case-insensitive StartsWith,
                        // so "  pc" matches "PC-lab".
                        var queryStartResult = result.Where(r => r.ComputerName.StartsWith(computerNameStartsWith.Trim(),
                            StringComparison.InvariantCultureIgnoreCase)).ToList();
                        finalresult.AddRange(queryStartResult);
                    }

                    if (!string.IsNullOrWhiteSpace(computerNameContains))
                    {
                        // Unlike the other two filters, the substring filter is not trimmed.
                        // Example: " lab" matches "pc lab" but not "pclab".
                        var queryContainResult = result.Where(r => r.ComputerName.IndexOf(computerNameContains,
                             StringComparison.InvariantCultureIgnoreCase) != -1);
                        finalresult.AddRange(queryContainResult);
                    }
                }
                else
                {
                    // With no name filter set, every summary the repository returned is kept.
                    finalresult.AddRange(result);
                }
            }
            catch (Exception ex)
            {
                WebApiLogger.GetNLogger(callerInfo.userId).Error(ex, $"Unexpected failure getting endpoint collections from repository.");
                return InternalServerError();
            }
            // Items picked by several filters are the same objects from the one result list, so
            // Distinct drops the repeats. Example: "PC1" added by both the exact and the prefix
            // filter appears once.
            return Ok(finalresult.Distinct().ToList());
        }

        /// <summary>
        /// Delete an endpoint or empty endpoint if not found.
        /// </summary>
        /// <param name="endpointId">Endpoint Identifier in hex string format</param>
        [Route("{endpointId?}")]
        [HttpDelete]
        [BuiltInRoleAuthorizationFilter(RoleEnum.TenantAdministrator, RoleEnum.EndpointGroupsCreator, RoleEnum.EndpointGroupsUser)]
        [ScopeAuthorizationFilter(CC_ScopeEnum.TenantManager)]
        [ResponseType(typeof(void))]

        public async Task<IHttpActionResult> Delete([FromUri] string endpointId = null)
        {
            if (!_emaUtils.IsValidEndpointId(endpointId))
            {
                return BadRequest(ExtendedError.Create(ErrorCode.ENDPOINTID_PARAMETER_INVALID_400).ToString());
            }

            // The bytes feed both the rights lookup and the delete calls. The hex string itself is
            // kept as the audit ResourceId.
            byte[] endpointIdBytes = MeshUtils.HexToBytes(endpointId);
            var callerIdentity = RequestContext.Principal.Identity;
            var callerInfo = callerInfoHelper.GetCallerUserInfo(callerIdentity);

            try
            {
                var rights = userManagerWrapper.GetRightsByUserIdNodeId(callerInfo.userId, endpointIdBytes);
                // Deleting needs HasEndpointManagementAccess in the rights. Otherwise, as in
                // GetById, an unknown id gets 404 and a known one gets 403.
                if (!AccessRights.HasAnyAccess(new AccessRights(false) { HasEndpointManagementAccess = true }, rights))
                {
                    // Check if this endpoint exists or not.
                    if (!await endpointRepository.Exists(endpointIdBytes))
                    {
                        return NotFound();
                    }
                    return StatusCode(System.Net.HttpStatusCode.Forbidden);
                }
            }
            catch (Exception ex)
            {
                // Exceptions from the rights lookup and the existence check both end here, before
                // the name is read or anything is deleted.
                WebApiLogger.GetNLogger(callerInfo.userId).Error(ex, $"Unexpected failure getting rights that user {callerInfo.userId} have for endpoint {endpointId}.");
                return InternalServerError();
            }

            //Taking endpoint name before deleting it.
            string endpointName = endpointRepository.GetNodeNameWrapper(new List<byte[]> { endpointIdBytes }).SingleOrDefault();

            try
            {
                // The active USBR session is stopped before the endpoint record is deleted. An
                // exception from either call returns 500 and skips the audit entry, even if the
                // session was already stopped.
                await this.endpointRepository.StopActiveUsbrSession(endpointIdBytes, callerInfo.userId);
                this.endpointRepository.DeleteEndpoint(endpointIdBytes);
            }
            catch (Exception ex)
            {
                WebApiLogger.GetNLogger(callerInfo.userId).Error(ex, "Unexpected failure deleting endpoint with Id " + endpointId + ".");
                return InternalServerError();
            }

            // The audit entry is written only after a successful delete. It sits outside the try,
            // so an exception from the audit logger is not turned into the 500 used above.
            var httpCallerInfo = this.emaAuditLogger.GetHttpCallerInfo(this.Request);
            // ResourceName and the Event text use the name read before deletion, because the
            // record no longer exists at this point.
            await this.emaAuditLogger.LogAuditAsync(new EmaAuditLogEntry
            {
                Source = LogEventSource.WebApi,
                Action = LogEventAction.NodeDelete,
                TenantId = callerInfo.tenantId,
                Uri = httpCallerInfo.Uri,
                ResourceId = endpointId,
                ResourceType = LogResourceType.ENDPOINT,
                ResourceName = endpointName,
                CallerId = callerInfo.userId,
                CallerName = callerInfo.userName,
                CallerIpAddress = httpCallerInfo.CallerIPAddress,
                CallerUserAgent = httpCallerInfo.CallerUserAgent,
                Event = $"Endpoint Deleted '{endpointName}'",
                ExecutionStartTimeUtc = this.execStartTime,
                ExecutionEndTimeUtc = DateTime.UtcNow
            });

            // A successful delete answers 204 with no body.
            return StatusCode(System.Net.HttpStatusCode.NoContent);
        }

        /// <summary>
        /// Gets the count of agents, by Group, but returns only the total count of endpoints where the 
        /// User has access and the Status of the endpoint (all, online, offline)
        /// </summary>
        [Route("summary")]
        [HttpGet]
        [BuiltInRoleAuthorizationFilter(RoleEnum.TenantAdministrator, RoleEnum.EndpointGroupsCreator, RoleEnum.EndpointGroupsUser)]
        [ScopeAuthorizationFilter(CC_ScopeEnum.EndpointManager)]
        [ResponseType(typeof(EndpointSummaryCount))]
        [ApiExplorerSettings (IgnoreApi = true)]
        public async Task<IHttpActionResult> GetSummaryCounts()
        {
            // Hidden from the API description by ApiExplorerSettings. Like GetSummariesCollection
            // it queries by the caller's user id string and returns whatever counts the repository
            // gives.
            var callerIdentity = RequestContext.Principal.Identity;
            var callerInfo = callerInfoHelper.GetCallerUserInfo(callerIdentity);
            string userId = callerInfo.userId.ToString();
            if (string.IsNullOrEmpty(userId))
            {
                userId = "00000000-0000-0000-0000-000000000000";
            }

            try
            {
                // Any exception from the count query becomes a logged 500. No filter parameters
                // are accepted.
                var result = await endpointRepository.GetEndpointSummaryCountsAsync(userId);
                return Ok(result);
            }
            catch (Exception ex)
            {
                WebApiLogger.GetNLogger(callerInfo.userId).Error(ex, $"Unexpected failure getting endpoint counts from repository.");
                return InternalServerError();
            }
        }

        /// <summary>
        /// Get AMT platform capabilities constructed from the values read from AMT.
        /// </summary>
        /// <param name="endpointId">Endpoint Identifier in hex string format.</param>
        /// <returns>Returns the Endpoint JSON.</returns>
        [Route("{endpointId?}/PlatformCapabilities")]
        [HttpGet]
        [BuiltInRoleAuthorizationFilter(RoleEnum.TenantAdministrator, RoleEnum.EndpointGroupsCreator, RoleEnum.EndpointGroupsUser)]
        [ScopeAuthorizationFilter(CC_ScopeEnum.EndpointManager)]
        [ResponseType(typeof(EndpointAmtBootCapabilitiesResponse))]
        public async Task<IHttpActionResult> GetAmtPlatformCapabilitiesById([FromUri] string endpointId = null)
        {
            // Same id validation as the other single-endpoint actions. The repository then handles
            // parsing, rights and AMT access and reports the outcome as a status.
            if (!_emaUtils.IsValidEndpointId(endpointId))
            {
                return BadRequest(ExtendedError.Create(ErrorCode.ENDPOINTID_PARAMETER_INVALID_400).ToString());
            }

            var callerIdentity = RequestContext.Principal.Identity;
            var callerInfo = callerInfoHelper.GetCallerUserInfo(callerIdentity);

            try
            {
                // The third tuple item is the flag copied into AmtWebUiEnabled below.
                var (statusCode, amtBootCapabilities, ish) = await endpointRepository
                    .GetEndpointAmtPlatformCapabilitiesAsync(endpointId, callerInfo).ConfigureAwait(false);

                if (statusCode != Frameworks.AmtApiStack.DataModels.Endpoint.EndpointOpStatus.Success)
                {
                    return CheckAmtInfoResult(statusCode);
                }

                // Success with null capabilities is answered as firmware not ready (409), the same
                // as the hardware-info action.
                if (amtBootCapabilities == null)
                {
                    return ResponseMessage(Request.CreateErrorResponse(HttpStatusCode.Conflict, ExtendedError.Create(ErrorCode.FW_NOT_READY_409).ToString()));
                }

                // Replaces any AmtManagementInterfaces already on the result with a new object in
                // which only AmtWebUiEnabled is set. Its other properties keep their default
                // values.
                amtBootCapabilities.AmtManagementInterfaces = new ManagementInterfaces
                {
                    AmtWebUiEnabled = ish
                };

                return Ok(amtBootCapabilities);
            }
            catch (Exception ex)
            {
                WebApiLogger.GetNLogger(callerInfo.userId).Error(ex, $"Unexpected failure getting AMT platform capabilities of an endpoint {endpointId}");
                return InternalServerError();
            }
        }

        /// <summary>
        /// Turns a non-Success AMT status into an HTTP result. Example: NotRoutable becomes 400
        /// with ENDPOINT_NOT_ROUTABLE_400, and UserWithoutAccess becomes 403. Both callers call it
        /// only when the status is not Success.
        /// </summary>
        private IHttpActionResult CheckAmtInfoResult(Frameworks.AmtApiStack.DataModels.Endpoint.EndpointOpStatus statusCode)
        {
            switch (statusCode)
            {
                case Frameworks.AmtApiStack.DataModels.Endpoint.EndpointOpStatus.InvalidEndpointId:
                    return BadRequest(ExtendedError.Create(ErrorCode.ENDPOINTID_PARAMETER_INVALID_400).ToString());

                case Frameworks.AmtApiStack.DataModels.Endpoint.EndpointOpStatus.NotFound:
                    return NotFound();

                case Frameworks.AmtApiStack.DataModels.Endpoint.EndpointOpStatus.UserWithoutAccess:
                    return StatusCode(HttpStatusCode.Forbidden);

                case Frameworks.AmtApiStack.DataModels.Endpoint.EndpointOpStatus.AmtNotPresent:
                    return BadRequest(ExtendedError.Create(ErrorCode.AMT_NOT_SUPPORTED_400).ToString());

                case Frameworks.AmtApiStack.DataModels.Endpoint.EndpointOpStatus.FwNotReady:
                    // Produces the same 409 body that both AMT actions build when Success comes
                    // back with null data.
                    return ResponseMessage(Request.CreateErrorResponse(HttpStatusCode.Conflict, ExtendedError.Create(ErrorCode.FW_NOT_READY_409).ToString()));

                case Frameworks.AmtApiStack.DataModels.Endpoint.EndpointOpStatus.BadProvisioningState:
                    return ResponseMessage(Request.CreateErrorResponse(HttpStatusCode.BadRequest, ExtendedError.Create(ErrorCode.BAD_PROVISIONING_STATE_400).ToString()));

                case Frameworks.AmtApiStack.DataModels.Endpoint.EndpointOpStatus.NotRoutable:
                    return ResponseMessage(Request.CreateErrorResponse(HttpStatusCode.BadRequest, ExtendedError.Create(ErrorCode.ENDPOINT_NOT_ROUTABLE_400).ToString()));

                default:
                    // Any status not listed above, Success included, becomes a bare 500 with no
                    // error code.
                    return InternalServerError();
            }
        }
    }
}
