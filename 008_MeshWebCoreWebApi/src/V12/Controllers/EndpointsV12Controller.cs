/*
 * Implements the version 12 HTTP endpoints for reading, listing, counting and deleting managed
 * endpoints, and for querying their AMT hardware information and platform capabilities. Each
 * action resolves the caller from the request principal through the caller-info helper, then hands
 * the work to the endpoint repository. GetById and Delete check the caller's rights themselves;
 * when the check fails, an existence probe decides between 404 and 403. The two AMT actions
 * instead receive an EndpointOpStatus from the repository and turn it into an HTTP response
 * through one shared mapper. Delete also writes an audit entry that reuses the start time captured
 * when the controller is constructed.
 */
using TaldaVel.MeshAgent;
using MeshServersCommon.code;
using static MeshServersCommon.code.Globals;
using MeshServersCommon.code.Logging;
using static MeshServersCommon.MeshDatabase;
using MeshServersCommon.UserRoleSystem.Repositories;
using MeshWebCore.WebApi.Filters;
using MeshWebCore.WebApi.Frameworks.AmtApiStack.DataModels;
using MeshWebCore.WebApi.Helpers;
using MeshWebCore.WebApi.Loggers;
using MeshWebCore.WebApi.UserRoleWrappers;
using MeshWebCore.WebApi.V12.Models;
using MeshWebCore.WebApi.V12.Models.Repositories;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using System.Web.Http;
using System.Web.Http.Description;
using Endpoint = MeshWebCore.WebApi.V12.Models.Endpoint;
using EndpointOpStatus = MeshWebCore.WebApi.Frameworks.AmtApiStack.DataModels.Endpoint.EndpointOpStatus;
using EndpointSummary = MeshWebCore.WebApi.Models.EndpointSummary;
using EndpointSummaryCount = MeshWebCore.WebApi.Models.EndpointSummaryCount;

namespace MeshWebCore.WebApi.V12.Controllers
{
    [RouteMultiPrefix("api/v12/endpoints")]
    public class EndpointsV12Controller : ApiController
    {
        /// <summary>
        /// All endpoint reads, rights-independent existence checks, filtering helpers and the
        /// delete itself go through this repository.
        /// </summary>
        private readonly IEndpointRepository endpointRepository;
        private readonly ICallerInfoHelper callerInfoHelper;
        private readonly IUserManagerWrapper userManagerWrapper;
        private readonly IEndpointGroupRepository endpointGroupRepository;
        private readonly IEmaAuditLogger emaAuditLogger;
        /// <summary>
        /// Logged as ExecutionStartTimeUtc in Delete's audit entry, so the recorded duration runs
        /// from construction of the controller to the end of the delete.
        /// </summary>
        private readonly DateTime execStartTime;
        private readonly IEmaUtils _emaUtils;

        public EndpointsV12Controller(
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
            // Captured here rather than inside Delete, so the timestamp also covers the request's
            // earlier steps, such as the rights check and the name lookup.
            this.execStartTime = DateTime.UtcNow;
            this._emaUtils = emaUtils;
        }

        /// <summary>
        /// Assigns nothing, so every dependency field keeps its default null value when this
        /// constructor is used.
        /// </summary>
        public EndpointsV12Controller()
        {
            
        }

        /// <summary>
        /// Returns one endpoint by its hex id. The id is first format-checked and then converted to
        /// bytes, and both failures give 400. A rights check that fails leads to 404 or 403, and
        /// any fault while reading rights or the endpoint gives 500.
        /// </summary>
        [Obsolete]
        [Route("{endpointId?}")]
        [HttpGet]
        [ResponseType(typeof(Endpoint))]
        [BuiltInRoleAuthorizationFilter(RolesRepository.RoleEnum.TenantAdministrator, RolesRepository.RoleEnum.EndpointGroupsCreator, RolesRepository.RoleEnum.EndpointGroupsUser)]
        [ScopeAuthorizationFilter(CC_ScopeEnum.TenantManager, CC_ScopeEnum.EndpointManager)]
        public async Task<IHttpActionResult> GetById(string endpointId = null)
        {
            // The format check comes before any caller lookup, so a malformed id is rejected
            // without touching user or repository data.
            if (!_emaUtils.IsValidEndpointId(endpointId))
            {
                return BadRequest(ExtendedError.Create(ErrorCode.ENDPOINTID_PARAMETER_INVALID_400).ToString());
            }

            var userIdentity = this.RequestContext.Principal.Identity;
            CallerUserInfo callerInfo = this.callerInfoHelper.GetCallerUserInfo(userIdentity);

            byte[] endpointIdByte;
            try
            {
                // Conversion still runs in its own try block: if the hex parse throws, the caller
                // gets the same 400 as a failed format check, and the exception is logged under
                // the caller's id.
                endpointIdByte = MeshUtils.HexToBytes(endpointId);
            }
            catch(Exception ex)
            {
                WebApiLogger.GetNLogger(callerInfo.userId).Error(ex, "Error occured due to invalid endpoint Id");
                return BadRequest(ExtendedError.Create(ErrorCode.ENDPOINTID_PARAMETER_INVALID_400).ToString());
            }

            try
            {
                // The caller's rights on this node come back as an integer. They are compared with
                // an AccessRights object that has no specific flag set, so here HasAnyAccess
                // decides whether the caller holds any right at all on the endpoint.
                int userAccessRights = this.userManagerWrapper.GetRightsByUserIdNodeId(callerInfo.userId, endpointIdByte);
                AccessRights requiredRights = new AccessRights(false);
                bool checkPass = AccessRights.HasAnyAccess(requiredRights, userAccessRights);

                if (!checkPass)
                {
                    // Existence is checked only after access is denied, and its result chooses the
                    // status. An unknown id gives 404, while a real endpoint the caller cannot
                    // reach gives 403.
                    bool endpointExists = await this.endpointRepository.Exists(endpointIdByte);
                    if (!endpointExists)
                    {
                        return this.NotFound();
                    }
                    else
                    {
                        return StatusCode(HttpStatusCode.Forbidden);
                    }
                }
            }
            catch (Exception ex)
            {
                WebApiLogger.GetNLogger(callerInfo.userId).Error(ex, $"Unexpected failure getting rights that user {callerInfo.userId} have for endpoint {endpointId}.");
                return this.InternalServerError();
            }

            Endpoint endpoint = null;
            try
            {
                // Reached only when the rights check passed; a repository exception here is logged
                // with the endpoint id and turned into 500.
                endpoint = await this.endpointRepository.GetEndpointByIdAsync(endpointIdByte);
            }
            catch (Exception ex)
            {
                WebApiLogger.GetNLogger(callerInfo.userId).Error(ex, $"Unexpected failure getting endpoint " + endpointId +" from repository.");
                return this.InternalServerError();
            }

            return this.Ok(endpoint);
        }

        [Obsolete]
        [Route("{endpointId?}/HardwareInfoFromAmt")]
        [HttpGet]
        [ResponseType(typeof(EndpointAmtHardwareInfo))]
        [BuiltInRoleAuthorizationFilter(RolesRepository.RoleEnum.TenantAdministrator, RolesRepository.RoleEnum.EndpointGroupsCreator, RolesRepository.RoleEnum.EndpointGroupsUser)]
        [ScopeAuthorizationFilter(CC_ScopeEnum.EndpointManager)]
        public async Task<IHttpActionResult> GetAmtHardwareInfoById(string endpointId = null)
        {
            // Unlike GetById, this action passes the hex string and the caller to the repository.
            // Access, existence and AMT state are all reported back through the returned status
            // instead of being checked here.
            if (!_emaUtils.IsValidEndpointId(endpointId))
            {
                return BadRequest(ExtendedError.Create(ErrorCode.ENDPOINTID_PARAMETER_INVALID_400).ToString());
            }

            var userIdentity = this.RequestContext.Principal.Identity;
            CallerUserInfo callerInfo = this.callerInfoHelper.GetCallerUserInfo(userIdentity);

            try
            {
                (EndpointOpStatus statusCode, EndpointAmtHardwareInfo endpointAmtHardwareInfo) = await this.endpointRepository.GetEndpointAmtHardwareInfoAsync(endpointId, callerInfo).ConfigureAwait(false);

                // Any status other than Success is turned into an HTTP result by
                // CheckAmtInfoResult. For example, UserWithoutAccess becomes 403 and FwNotReady
                // becomes 409.
                if (statusCode != EndpointOpStatus.Success)
                {
                    return this.CheckAmtInfoResult(statusCode);
                }

                // A Success status with no payload is answered like FwNotReady, with 409 and the
                // FW_NOT_READY_409 error, so callers see one consistent "not ready" response.
                if (endpointAmtHardwareInfo == null)
                {
                    return this.ResponseMessage(Request.CreateErrorResponse(HttpStatusCode.Conflict, ExtendedError.Create(ErrorCode.FW_NOT_READY_409).ToString()));
                }

                return this.Ok(endpointAmtHardwareInfo);
            }
            catch (Exception ex)
            {
                WebApiLogger.GetNLogger(callerInfo.userId).Error(ex, "Unexpected failure getting AMT Hardware information of an endpoint " + endpointId);
                return this.InternalServerError();
            }
        }

        /// <summary>
        /// Return a collection of endpoint summaries associated with a user, taking accessrights into consideration
        /// </summary>
        [Obsolete]
        [Route("")]
        [HttpGet]
        [ResponseType(typeof(List<EndpointSummary>))]
        [BuiltInRoleAuthorizationFilter(RolesRepository.RoleEnum.TenantAdministrator, RolesRepository.RoleEnum.EndpointGroupsCreator, RolesRepository.RoleEnum.EndpointGroupsUser)]
        [ScopeAuthorizationFilter(CC_ScopeEnum.TenantManager, CC_ScopeEnum.EndpointManager)]
        public async Task<IHttpActionResult> GetSummariesCollection(string endpointGroupId = null, string computerName = null, string computerNameStartsWith = null, string computerNameContains = null)
        {
            // Lists endpoint summaries the caller can reach. The list can be narrowed to one
            // endpoint group and filtered by exact name, name prefix or name substring. Any
            // filters given are combined as a union, not an intersection.
            CallerUserInfo callerInfo = this.callerInfoHelper.GetCallerUserInfo(this.RequestContext.Principal.Identity);
            IEnumerable<EndpointSummary> endpointsList;

            // A group id that was supplied but does not resolve gives 404 before any name
            // validation or summary query runs; a blank group id skips this lookup.
            if (!string.IsNullOrWhiteSpace(endpointGroupId))
            {
                EndpointGroup endpointGroup = await endpointGroupRepository.GetById(endpointGroupId);
                if (endpointGroup == null)
                {
                    return NotFound();
                }
            }

            // Validation runs only when at least one name filter is present. The second argument
            // is true only for the exact-name check, and each invalid value gives its own early
            // 400.
            if ((!string.IsNullOrWhiteSpace(computerName)) || (!string.IsNullOrWhiteSpace(computerNameStartsWith)) || (!string.IsNullOrWhiteSpace(computerNameContains)))
            {
                //computerName, computerNameStartsWith, or computerNameContains can be null as it searches for nodes. Hence in the following conditions sending null as true;
                if (this.endpointRepository.IsComputerNameInvalid(computerName, true))
                {
                    return BadRequest(ExtendedError.Create(ErrorCode.HOSTNAME_PARAMETER_INVALID_400).ToString());
                }
                if (this.endpointRepository.IsComputerNameInvalid(computerNameStartsWith, false))
                {
                    return BadRequest(ExtendedError.Create(ErrorCode.HOSTNAME_PARAMETER_INVALID_400).ToString());
                }
                if (this.endpointRepository.IsComputerNameInvalid(computerNameContains, false))
                {
                    return BadRequest(ExtendedError.Create(ErrorCode.HOSTNAME_PARAMETER_INVALID_400).ToString());
                }
            }

            // Accumulates the matches from every active filter in order: exact, then prefix, then
            // substring.
            List<EndpointSummary> finalresult = new List<EndpointSummary>();

            // The caller id is passed to the repository as a string, not as the original value.
            string userId = callerInfo.userId.ToString();
            if (string.IsNullOrEmpty(userId))
            {
                userId = "00000000-0000-0000-0000-000000000000";
            }
            try
            {
                // Get all the endpoints accessible by this user or user group configured for given endpointGroupId
                endpointsList = await this.endpointRepository.GetEndpointSummariesAsync(userId, endpointGroupId);
                // This repeats the condition from the validation block: when no name filter is
                // given, every summary from the repository passes through unchanged.
                if ((!string.IsNullOrWhiteSpace(computerName)) || (!string.IsNullOrWhiteSpace(computerNameStartsWith)) || (!string.IsNullOrWhiteSpace(computerNameContains)))
                {
                    if (!string.IsNullOrWhiteSpace(computerName))
                    {
                        // Matches the whole name against the trimmed filter, ignoring case with
                        // invariant culture. For example, computerName "pc-01 " matches an
                        // endpoint named "PC-01".
                        List<EndpointSummary> tempresult1 = endpointsList.Where(r => r.ComputerName.Equals(computerName.Trim(), StringComparison.InvariantCultureIgnoreCase)).ToList();
                        finalresult.AddRange(tempresult1);
                    }
                    if (!string.IsNullOrWhiteSpace(computerNameStartsWith))
                    {
                        // Prefix match on the trimmed value, ignoring case. For example, "PC"
                        // matches both "PC-01" and "pc-02", so combined with computerName "pc-01",
                        // PC-01 is appended twice.
                        List<EndpointSummary> tempresult2 = endpointsList.Where(r => r.ComputerName.StartsWith(computerNameStartsWith.Trim(), StringComparison.InvariantCultureIgnoreCase)).ToList();
                        finalresult.AddRange(tempresult2);
                    }
                    if (!string.IsNullOrWhiteSpace(computerNameContains))
                    {
                        // Substring match through IndexOf, ignoring case; the lazy query is
                        // enumerated at once by the AddRange that follows.
                        IEnumerable<EndpointSummary> tempresult3 = endpointsList.Where(r => r.ComputerName.IndexOf(computerNameContains, StringComparison.InvariantCultureIgnoreCase) != -1);
                        finalresult.AddRange(tempresult3);
                    }
                }
                else
                {
                    // No filters: the whole repository result, already limited by group and
                    // caller, becomes the response.
                    finalresult.AddRange(endpointsList);
                }
        }
            catch (Exception ex)
            {
                WebApiLogger.GetNLogger(callerInfo.userId).Error(ex, "Unexpected failure getting endpoint collections from repository.");
                return this.InternalServerError();
            }

            // Because the filters are joined by appending, one summary can appear more than once.
            // Distinct collapses entries that EndpointSummary's equality treats as the same,
            // keeping the first occurrence in order.
            return this.Ok(finalresult.Distinct().ToList());
        }

        /// <summary>
        /// Deletes one endpoint. It needs the endpoint-management right from AccessRights, and only
        /// the TenantManager scope is admitted. A successful delete gives 204 and is followed by an
        /// audit entry. Denied access gives 404 or 403, depending on whether the endpoint exists.
        /// </summary>
        [Obsolete]
        [Route("{endpointId?}")]
        [HttpDelete]
        [ResponseType(typeof(void))]
        [BuiltInRoleAuthorizationFilter(RolesRepository.RoleEnum.TenantAdministrator, RolesRepository.RoleEnum.EndpointGroupsCreator, RolesRepository.RoleEnum.EndpointGroupsUser)]
        [ScopeAuthorizationFilter(CC_ScopeEnum.TenantManager)]
        public async Task<IHttpActionResult> Delete(string endpointId = null)
        {
            if (!_emaUtils.IsValidEndpointId(endpointId))
            {
                return BadRequest(ExtendedError.Create(ErrorCode.ENDPOINTID_PARAMETER_INVALID_400).ToString());
            }

            // The id has already passed IsValidEndpointId. Unlike in GetById, this conversion is
            // not wrapped in its own try block.
            byte[] endpointIdBytes = MeshUtils.HexToBytes(endpointId);

            CallerUserInfo callerInfo = this.callerInfoHelper.GetCallerUserInfo(this.RequestContext.Principal.Identity);
            try
            {
                int userAccessRights = this.userManagerWrapper.GetRightsByUserIdNodeId(callerInfo.userId, endpointIdBytes);
                // Unlike the empty requirement in GetById, this one sets
                // HasEndpointManagementAccess. A caller who can view the endpoint but cannot
                // manage it therefore reaches the existence probe and gets 403.
                AccessRights requiredRights = new AccessRights(false) { HasEndpointManagementAccess = true };
                bool checkPass = AccessRights.HasAnyAccess(requiredRights, userAccessRights);

                if (!checkPass)
                {
                    bool endpointExists = await this.endpointRepository.Exists(endpointIdBytes);
                    if (!endpointExists)
                    {
                        return this.NotFound();
                    }
                    else
                    {
                        return StatusCode(HttpStatusCode.Forbidden);
                    }
                }
            }
            catch (Exception ex)
            {
                WebApiLogger.GetNLogger(callerInfo.userId).Error(ex, $"Unexpected failure getting rights that user {callerInfo.userId} have for endpoint {endpointId}.");
                return this.InternalServerError();
            }

            // The display name is fetched before the delete runs so the audit entry and its Event
            // text can include it. SingleOrDefault yields null when the wrapper returns no name
            // and throws when it returns more than one.
            string endpointName = endpointRepository.GetNodeNameWrapper(new List<byte[]>() { endpointIdBytes }).SingleOrDefault();
            try
            {
				// The active USB-R session is stopped first. If that call throws, DeleteEndpoint
				// never runs and the caller gets 500 with the endpoint left in place.
				await this.endpointRepository.StopActiveUsbrSession(endpointIdBytes, callerInfo.userId);
                this.endpointRepository.DeleteEndpoint(endpointIdBytes);
            }
            catch (Exception ex)
            {
                WebApiLogger.GetNLogger(callerInfo.userId).Error(ex, "Unexpected failure deleting endpoint with Id " + endpointId + ".");
                return this.InternalServerError();
            }

            // Auditing happens only after a successful delete and sits outside any try block. It
            // records the request URI, the caller's IP address and user agent, and both the
            // resource id and its name.
            HttpCallerInfo httpCallerInfo = emaAuditLogger.GetHttpCallerInfo(this.Request);
            await emaAuditLogger.LogAuditAsync(new EmaAuditLogEntry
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
                ExecutionEndTimeUtc = DateTime.UtcNow,
            });

            // 204 with no body signals success; the deleted resource is not returned.
            return this.StatusCode(HttpStatusCode.NoContent);
        }

        /// <summary>
        /// Get summary counts, example
        /// </summary>
        [Obsolete]
        [Route("summary")]
        [HttpGet]
        [ApiExplorerSettings(IgnoreApi = true)]
        [ResponseType(typeof(EndpointSummaryCount))]
        [BuiltInRoleAuthorizationFilter(RolesRepository.RoleEnum.TenantAdministrator, RolesRepository.RoleEnum.EndpointGroupsCreator, RolesRepository.RoleEnum.EndpointGroupsUser)]
        [ScopeAuthorizationFilter(CC_ScopeEnum.EndpointManager)]
        public async Task<IHttpActionResult> GetSummaryCounts()
        {
            // Counts are scoped by the caller id alone; this route has no group or name filters
            // and is hidden from API description output.
            CallerUserInfo callerInfo = this.callerInfoHelper.GetCallerUserInfo(this.RequestContext.Principal.Identity);
            string userId = callerInfo.userId.ToString();
            if (string.IsNullOrEmpty(userId))
            {
                userId = "00000000-0000-0000-0000-000000000000";
            }
            try
            {
                // The repository result is returned as is; any exception becomes a logged 500.
                var result = await this.endpointRepository.GetEndpointSummaryCountsAsync(userId);
                return this.Ok(result);
            }
            catch (Exception ex)
            {
                WebApiLogger.GetNLogger(callerInfo.userId).Error(ex, "Unexpected failure getting endpoint counts from repository.");
                return this.InternalServerError();
            }
        }

        /// <summary>
        /// This action follows the same status-driven flow as GetAmtHardwareInfoById. In addition,
        /// it copies the AMT web UI flag from the repository result into the response before
        /// returning it.
        /// </summary>
        [Obsolete]
        [Route("{endpointId?}/PlatformCapabilities")]
        [HttpGet]
        [ResponseType(typeof(EndpointAmtBootCapabilitiesResponse))]
        [BuiltInRoleAuthorizationFilter(RolesRepository.RoleEnum.TenantAdministrator, RolesRepository.RoleEnum.EndpointGroupsCreator, RolesRepository.RoleEnum.EndpointGroupsUser)]
        [ScopeAuthorizationFilter(CC_ScopeEnum.EndpointManager)]
        public async Task<IHttpActionResult> GetAmtPlatformCapabilitiesById(string endpointId = null)
        {
            if (!_emaUtils.IsValidEndpointId(endpointId))
            {
                return BadRequest(ExtendedError.Create(ErrorCode.ENDPOINTID_PARAMETER_INVALID_400).ToString());
            }

            var userIdentity = this.RequestContext.Principal.Identity;
            CallerUserInfo callerInfo = this.callerInfoHelper.GetCallerUserInfo(userIdentity);

            try
            {
                (EndpointOpStatus statusCode, EndpointAmtBootCapabilitiesResponse endpointAmtBootCapabilitiesResponse, bool amtWebUiEnabled) = await this.endpointRepository.GetEndpointAmtPlatformCapabilitiesAsync(endpointId, callerInfo).ConfigureAwait(false);

                // The same mapping from non-success statuses to responses as in the hardware-info
                // action, so both routes report errors identically.
                if (statusCode != EndpointOpStatus.Success)
                {
                    return this.CheckAmtInfoResult(statusCode);
                }

                // As in the hardware route, a Success status without a capabilities object is
                // treated as firmware not ready and answered with 409.
                if (endpointAmtBootCapabilitiesResponse == null)
                {
                    return this.ResponseMessage(Request.CreateErrorResponse(HttpStatusCode.Conflict, ExtendedError.Create(ErrorCode.FW_NOT_READY_409).ToString()));
                }

                // The web UI flag comes back as a separate tuple element. Setting it on
                // AmtManagementInterfaces overwrites whatever that property held in the
                // repository's response object.
                ManagementInterfaces amtManagementInterfaces = new ManagementInterfaces() { AmtWebUiEnabled = amtWebUiEnabled };
                endpointAmtBootCapabilitiesResponse.AmtManagementInterfaces = amtManagementInterfaces;

                return this.Ok(endpointAmtBootCapabilitiesResponse);
            }
            catch (Exception ex)
            {
                WebApiLogger.GetNLogger(callerInfo.userId).Error(ex, "Unexpected failure getting AMT platform capabilities of an endpoint " + endpointId);
                return this.InternalServerError();
            }
        }
        /// <summary>
        /// Turns a repository EndpointOpStatus into an HTTP result for the two AMT actions. Both
        /// call it only after ruling out Success, so Success is never mapped here.
        /// </summary>
        private System.Web.Http.IHttpActionResult CheckAmtInfoResult(EndpointOpStatus statusCode)
        {
            // InvalidEndpointId, AmtNotPresent, BadProvisioningState and NotRoutable all give 400,
            // each with its own error code. NotFound gives 404, UserWithoutAccess gives 403, and
            // FwNotReady gives 409.
            switch (statusCode)
            {
                case EndpointOpStatus.InvalidEndpointId:
                    return this.BadRequest(ExtendedError.Create(ErrorCode.ENDPOINTID_PARAMETER_INVALID_400).ToString());
                case EndpointOpStatus.NotFound:
                    return this.NotFound();
                case EndpointOpStatus.UserWithoutAccess:
                    return this.StatusCode(HttpStatusCode.Forbidden);
                case EndpointOpStatus.AmtNotPresent:
                    return this.BadRequest(ExtendedError.Create(ErrorCode.AMT_NOT_SUPPORTED_400).ToString());
                case EndpointOpStatus.FwNotReady:
                    return this.ResponseMessage(Request.CreateErrorResponse(HttpStatusCode.Conflict, ExtendedError.Create(ErrorCode.FW_NOT_READY_409).ToString()));
                case EndpointOpStatus.BadProvisioningState:
                    return this.ResponseMessage(Request.CreateErrorResponse(HttpStatusCode.BadRequest, ExtendedError.Create(ErrorCode.BAD_PROVISIONING_STATE_400).ToString()));
                case EndpointOpStatus.NotRoutable:
                    return this.ResponseMessage(Request.CreateErrorResponse(HttpStatusCode.BadRequest, ExtendedError.Create(ErrorCode.ENDPOINT_NOT_ROUTABLE_400).ToString()));
                // Any status not listed above, including values that may be added later, gives a
                // plain 500 with no extended error body.
                default:
                    return this.InternalServerError();
            }
        }
    }
}
