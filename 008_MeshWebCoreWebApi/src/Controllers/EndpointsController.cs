/*
 * Serves the endpoint HTTP API: single lookups, batch lookups by id list, filtered collections,
 * AMT hardware and platform capability queries, summary counts and deletion. Each action resolves
 * the caller from the request principal through the caller-info helper, validates any ids with the
 * shared endpoint-id check, and then hands the work to the endpoint repository, turning its
 * results or exceptions into HTTP responses. Single-endpoint reads and deletes first ask the user
 * manager for the caller's rights on that node; when those fall short, an existence check chooses
 * between 404 and 403. AMT queries get a status value back from the repository and map it through
 * one shared switch. A successful delete is followed by an audit record.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Security.Principal;
using System.Threading.Tasks;
using System.Web.Http;
using System.Web.Http.Description;
using TaldaVel.MeshAgent;
using MeshServersCommon;
using MeshServersCommon.code;
using static MeshServersCommon.code.Globals;
using MeshServersCommon.code.Logging;
using MeshServersCommon.UserRoleSystem.Repositories;
using MeshWebCore.WebApi.Filters;
using MeshWebCore.WebApi.Frameworks;
using MeshWebCore.WebApi.Helpers;
using MeshWebCore.WebApi.Loggers;
using MeshWebCore.WebApi.Models;
using MeshWebCore.WebApi.Models.Repositories;
using MeshWebCore.WebApi.UserRoleWrappers;
using Microsoft.AspNet.Identity;
using MeshWebCore.WebApi.Frameworks.AmtApiStack;
using MeshWebCore.WebApi.Frameworks.AmtApiStack.DataModels;
using Endpoint = MeshWebCore.WebApi.Models.Endpoint;
using AmtEndpoint = MeshWebCore.WebApi.Frameworks.AmtApiStack.DataModels.Endpoint;
using MeshServersCommon.code.AccessRight.Model;

namespace MeshWebCore.WebApi.Controllers
{
    /// <summary>
    /// The prefix attribute is applied twice, so every route template below answers under
    /// api/v14/endpoints and under api/latest/endpoints with the same behaviour.
    /// </summary>
    [RouteMultiPrefix("api/v14/endpoints")]
    [RouteMultiPrefix("api/latest/endpoints")]
    public class EndpointsController : ApiController
    {
        /// <summary>
        /// Every action calls this repository. It serves endpoint data, existence checks, AMT
        /// queries, USB redirection shutdown and deletion.
        /// </summary>
        private readonly IEndpointRepository endpointRepository;
        /// <summary>
        /// Turns the request principal's identity into the CallerUserInfo. Its userId, tenantId and
        /// userName go on to rights checks, repository queries, loggers and the audit entry.
        /// </summary>
        private readonly ICallerInfoHelper callerInfoHelper;
        /// <summary>
        /// Used in GetById and Delete to fetch the caller's integer rights on one node before
        /// anything else touches that node.
        /// </summary>
        private readonly IUserManagerWrapper userManagerWrapper;
        /// <summary>
        /// Used only to confirm that a requested endpoint group exists before either collection
        /// query runs.
        /// </summary>
        private readonly IEndpointGroupRepository endpointGroupRepository;
        /// <summary>
        /// Builds the HTTP caller details and writes the audit entry after a successful Delete.
        /// </summary>
        private readonly IEmaAuditLogger emaAuditLogger;
        /// <summary>
        /// Set once in the injecting constructor and reported as the execution start in Delete's
        /// audit entry. The end time is taken just before the entry is logged.
        /// </summary>
        private readonly DateTime execStartTime;

        /// <summary>
        /// Supplies IsValidEndpointId. Every action that takes endpoint ids runs this syntax check
        /// before converting hex text to bytes.
        /// </summary>
        private readonly IEmaUtils _emaUtils;

        public EndpointsController(
            IEndpointRepository endpointRepository,
            ICallerInfoHelper callerInfoHelper,
            IUserManagerWrapper userManagerWrapper,
            IEndpointGroupRepository endpointGroupRepository,
            IEmaAuditLogger emaAuditLogger,
            IEmaUtils emaUtils
        )
        {
            this.endpointRepository = endpointRepository;
            this.callerInfoHelper = callerInfoHelper;
            this.userManagerWrapper = userManagerWrapper;
            this.endpointGroupRepository = endpointGroupRepository;
            this.emaAuditLogger = emaAuditLogger;
            // Taken at construction rather than inside Delete. The audited duration therefore
            // includes the rights check, name lookup and repository work that run before the entry
            // is written.
            execStartTime = DateTime.UtcNow;
            _emaUtils = emaUtils;
        }

        /// <summary>
        /// Leaves every dependency field unassigned and execStartTime at DateTime's default value.
        /// </summary>
        public EndpointsController()
        { }

        /// <summary>
        /// Gets details about an endpoint
        /// </summary>
        /// <param name="endpointId">endpoint Id</param>
        /// <returns>Returns details about an endpoint</returns>
        [Route("{endpointId?}")]
        [HttpGet]
        [ResponseType(typeof(Endpoint))]
        [BuiltInRoleAuthorizationFilter(
            RolesRepository.RoleEnum.TenantAdministrator,
            RolesRepository.RoleEnum.EndpointGroupsCreator,
            RolesRepository.RoleEnum.EndpointGroupsUser
        )]
        [ScopeAuthorizationFilter(
            CC_ScopeEnum.TenantManager,
            CC_ScopeEnum.EndpointManager
        )]
        public async Task<IHttpActionResult> GetById(string endpointId = null, bool getPrecisePowerState = false)
        {
            // The syntax check comes first, so a malformed id never reaches the caller lookup or
            // the hex conversion.
            if (!_emaUtils.IsValidEndpointId(endpointId))
            {
                return this.BadRequest(ExtendedError.Create(ErrorCode.ENDPOINTID_PARAMETER_INVALID_400).ToString());
            }

            IIdentity identity = this.RequestContext.Principal.Identity;
            // The caller is resolved before the conversion because both the failure logs and the
            // rights lookup below use its userId.
            CallerUserInfo callerInfo = this.callerInfoHelper.GetCallerUserInfo(identity);

            byte[] endpointIdBytes;
            try
            {
                // The conversion stays guarded even after validation. Any exception from
                // HexToBytes is logged under the caller's id and answered with the same 400 as a
                // failed syntax check.
                endpointIdBytes = MeshUtils.HexToBytes(endpointId);
            }
            catch (Exception ex)
            {
                WebApiLogger.GetNLogger(callerInfo.userId).Error(ex, "Error occured due to invalid endpoint Id");
                return this.BadRequest(ExtendedError.Create(ErrorCode.ENDPOINTID_PARAMETER_INVALID_400).ToString());
            }

            try
            {
                // The rights value is an integer for this user and node. HasAnyAccess compares it
                // with a required set: here an AccessRights built with false and no flag set,
                // whereas Delete also sets HasEndpointManagementAccess.
                int rights = this.userManagerWrapper.GetRightsByUserIdNodeId(callerInfo.userId, endpointIdBytes);
                if (!AccessRights.HasAnyAccess(new AccessRights(false), rights))
                {
                    // The existence check runs only when rights fall short. An unknown id yields
                    // 404 and an existing one yields 403, so a caller without access to a real
                    // endpoint sees Forbidden rather than NotFound.
                    if (!await this.endpointRepository.Exists(endpointIdBytes))
                    {
                        return this.NotFound();
                    }
                    else
                    {
                        return this.StatusCode(HttpStatusCode.Forbidden);
                    }
                }
            }
            catch (Exception exc)
            {
                // A failure in the rights lookup or the existence check is logged with the user
                // and endpoint ids and reported as 500 instead of propagating.
                WebApiLogger.GetNLogger(callerInfo.userId).Error(exc,
                    $"Unexpected failure getting rights that user {callerInfo.userId} have for endpoint {endpointId}.");
                return this.InternalServerError();
            }

            try
            {
                // getPrecisePowerState comes straight from the query string, defaults to false,
                // and is passed to the repository unchanged.
                Endpoint endpoint = await this.endpointRepository.GetEndpointByIdAsync(endpointIdBytes, callerInfo, getPrecisePowerState);
                return this.Ok(endpoint);
            }
            catch (Exception exc)
            {
                WebApiLogger.GetNLogger(callerInfo.userId).Error(exc, "Unexpected failure getting endpoint " + endpointId + " from repository.");
                return this.InternalServerError();
            }
        }

        /// <summary>
        /// Gets details about Endpoints
        /// </summary>
        /// <param name="endpointIds">list of endpoint Ids</param>
        /// <returns>Returns  details about an endpoint</returns>
        [Route("")]
        [HttpPost]
        [ResponseType(typeof(EndpointListDto<EndpointSummary>))]
        [BuiltInRoleAuthorizationFilter(
            RolesRepository.RoleEnum.TenantAdministrator,
            RolesRepository.RoleEnum.EndpointGroupsCreator,
            RolesRepository.RoleEnum.EndpointGroupsUser
        )]
        [ScopeAuthorizationFilter(
            CC_ScopeEnum.TenantManager,
            CC_ScopeEnum.EndpointManager
        )]
        public async Task<IHttpActionResult> GetEndpointSummariesById([FromBody]string[] endpointIds)
        {
            // The body must hold between 1 and 100 ids. Null, an empty array or 101 ids all yield
            // 400 before the caller is resolved or the repository is called.
            if (endpointIds == null || !endpointIds.Any() || endpointIds.Length > 100)
            {
                return this.BadRequest(ExtendedError.Create(ErrorCode.ENDPOINTID_PARAMETER_INVALID_400).ToString());
            }

            IIdentity identity = this.RequestContext.Principal.Identity;
            CallerUserInfo callerInfo = this.callerInfoHelper.GetCallerUserInfo(identity);

            // This query is deferred. Validation and hex conversion run only when the repository
            // enumerates it, and the Where keeps malformed ids away from HexToBytes.
            IEnumerable<byte[]> endpointIdBytes = endpointIds.Where(x => _emaUtils.IsValidEndpointId(x)).Select(MeshUtils.HexToBytes);

            // The caller's user id goes to the repository as a string alongside the byte ids, and
            // the repository builds the result object returned here.
            EndpointListDto<EndpointSummary> result = await this.endpointRepository.GetEndpointSummariesAsync(callerInfo.userId.ToString(), endpointIdBytes);
            // Malformed ids are appended to the result's BadRequest list rather than failing the
            // whole call. For example, one valid and one malformed id give 200, with the malformed
            // id listed under BadRequest.
            result.BadRequest.AddRange(endpointIds.Where(x => !_emaUtils.IsValidEndpointId(x)));

            return this.Ok(result);
        }

        /// <summary>
        /// Gets details about endpoints
        /// </summary>
        /// <param name="endpointIds">list of endpoint Ids</param>
        /// <returns>Returns details about an endpoint</returns>
        [Route("details")]
        [HttpPost]
        [ResponseType(typeof(EndpointListDto<Endpoint>))]
        [BuiltInRoleAuthorizationFilter(
            RolesRepository.RoleEnum.TenantAdministrator,
            RolesRepository.RoleEnum.EndpointGroupsCreator,
            RolesRepository.RoleEnum.EndpointGroupsUser
        )]
        [ScopeAuthorizationFilter(
            CC_ScopeEnum.TenantManager,
            CC_ScopeEnum.EndpointManager
        )]
        public async Task<IHttpActionResult> GetEndpointsDetailsById([FromBody]string[] endpointIds)
        {
            // The same 1-to-100 rule as GetEndpointSummariesById, checked before any other work.
            if (endpointIds == null || !endpointIds.Any() || endpointIds.Length > 100)
            {
                return this.BadRequest(ExtendedError.Create(ErrorCode.ENDPOINTID_PARAMETER_INVALID_400).ToString());
            }

            IIdentity identity = this.RequestContext.Principal.Identity;
            CallerUserInfo callerInfo = this.callerInfoHelper.GetCallerUserInfo(identity);

            // Mirrors the summary batch action, but asks the repository for full Endpoint details.
            // Malformed ids are again filtered out here and reported in BadRequest afterwards.
            IEnumerable<byte[]> endpointIdBytes = endpointIds.Where(x => _emaUtils.IsValidEndpointId(x)).Select(MeshUtils.HexToBytes);

            EndpointListDto<Endpoint> result = await this.endpointRepository.GetEndpointDetailsAsync(callerInfo.userId.ToString(), endpointIdBytes);
            result.BadRequest.AddRange(endpointIds.Where(x => !_emaUtils.IsValidEndpointId(x)));

            return this.Ok(result);
        }

        /// <summary>
        /// Gets precise information about AMT hardware configured on an endpoint
        /// </summary>
        /// <param name="endpointId">endpoint Id</param>
        /// <returns>Precise information about AMT hardware configured on an endpoint.</returns>
        [Route("{endpointId?}/HardwareInfoFromAmt")]
        [HttpGet]
        [ResponseType(typeof(EndpointAmtHardwareInfo))]
        [BuiltInRoleAuthorizationFilter(
            RolesRepository.RoleEnum.TenantAdministrator,
            RolesRepository.RoleEnum.EndpointGroupsCreator,
            RolesRepository.RoleEnum.EndpointGroupsUser
        )]
        [ScopeAuthorizationFilter(CC_ScopeEnum.EndpointManager)]
        public async Task<IHttpActionResult> GetAmtHardwareInfoById(string endpointId = null)
        {
            // Only the syntax check happens here. Existence and access outcomes come back as the
            // status half of the repository's tuple; for example, UserWithoutAccess becomes 403
            // through CheckAmtInfoResult.
            if (!_emaUtils.IsValidEndpointId(endpointId))
            {
                return this.BadRequest(ExtendedError.Create(ErrorCode.ENDPOINTID_PARAMETER_INVALID_400).ToString());
            }

            IIdentity identity = this.RequestContext.Principal.Identity;
            CallerUserInfo callerInfo = this.callerInfoHelper.GetCallerUserInfo(identity);

            try
            {
                (AmtEndpoint.EndpointOpStatus errorCode, EndpointAmtHardwareInfo endpointAmtInfoDetails) =
                    await this.endpointRepository.GetEndpointAmtHardwareInfoAsync(endpointId, callerInfo).ConfigureAwait(false);

                // Any status other than Success is turned into an HTTP result by
                // CheckAmtInfoResult. For example, NotRoutable becomes 400 with
                // ENDPOINT_NOT_ROUTABLE_400.
                if (errorCode != AmtEndpoint.EndpointOpStatus.Success)
                {
                    return this.CheckAmtInfoResult(errorCode);
                }

                // Success with a null payload gets the same answer as a FwNotReady status: 409
                // carrying FW_NOT_READY_409.
                if (endpointAmtInfoDetails == null)
                {
                    return this.ResponseMessage(Request.CreateErrorResponse(HttpStatusCode.Conflict,
                        ExtendedError.Create(ErrorCode.FW_NOT_READY_409).ToString()));
                }

                return Ok(endpointAmtInfoDetails);

            }
            catch (Exception exc)
            {
                // Exceptions from the repository call are logged with the endpoint id and become
                // 500.
                WebApiLogger.GetNLogger(callerInfo.userId).Error(exc,
                    "Unexpected failure getting AMT Hardware information of an endpoint " + endpointId);
                return this.InternalServerError();
            }
        }

        /// <summary>
        /// Gets a collection of endpoints summaries
        /// </summary>
        /// <param name="endpointGroupId">endpoint group Id (optional)</param>
        /// <param name="computerName">case insensitive host / computer name</param>
        /// <param name="computerNameStartsWith">case insensitive host / computer name starts with</param>
        /// <param name="computerNameContains">case insensitive host / computer name contains</param>
        /// <returns>Returns a collection of endpoints summaries</returns>
        [Route("")]
        [HttpGet]
        [ResponseType(typeof(List<EndpointSummary>))]
        [BuiltInRoleAuthorizationFilter(
            RolesRepository.RoleEnum.TenantAdministrator,
            RolesRepository.RoleEnum.EndpointGroupsCreator,
            RolesRepository.RoleEnum.EndpointGroupsUser
        )]
        [ScopeAuthorizationFilter(
            CC_ScopeEnum.TenantManager,
            CC_ScopeEnum.EndpointManager
        )]
        public async Task<IHttpActionResult> GetSummariesCollection(string endpointGroupId = null,
            string computerName = null, string computerNameStartsWith = null, string computerNameContains = null)
        {
            IIdentity identity = this.RequestContext.Principal.Identity;
            CallerUserInfo callerInfo = this.callerInfoHelper.GetCallerUserInfo(identity);

            // The group filter is optional. When one is given and the group lookup returns null,
            // the request ends with 404 before the name filters are validated.
            if (!string.IsNullOrWhiteSpace(endpointGroupId))
            {
                if (await this.endpointGroupRepository.GetById(endpointGroupId) == null)
                {
                    return this.NotFound();
                }
            }

            // Name validation runs only when at least one of the three filters is non-blank, and
            // then all three are checked, blank ones included. The exact-name parameter is checked
            // with true and the two partial-match parameters with false.
            if (!string.IsNullOrWhiteSpace(computerName) || !string.IsNullOrWhiteSpace(computerNameStartsWith) ||
                !string.IsNullOrWhiteSpace(computerNameContains))
            {
                if (this.endpointRepository.IsComputerNameInvalid(computerName, true))
                {
                    return this.BadRequest(
                        ExtendedError.Create(ErrorCode.HOSTNAME_PARAMETER_INVALID_400).ToString());
                }

                if (this.endpointRepository.IsComputerNameInvalid(computerNameStartsWith, false))
                {
                    return this.BadRequest(
                        ExtendedError.Create(ErrorCode.HOSTNAME_PARAMETER_INVALID_400).ToString());
                }

                if (this.endpointRepository.IsComputerNameInvalid(computerNameContains, false))
                {
                    return this.BadRequest(
                        ExtendedError.Create(ErrorCode.HOSTNAME_PARAMETER_INVALID_400).ToString());
                }
            }

            // Collects matches from each name filter in turn, so the filters combine as a union:
            // an endpoint matching any one of them is returned.
            List<EndpointSummary> finalresult = new List<EndpointSummary>();
            // Convert.ToString gives an empty string for a null object. An empty or null result is
            // replaced with the fixed GUID-shaped string, so the repository always receives a
            // non-empty user id.
            string userIdroles = Convert.ToString(callerInfo.userId);
            if (string.IsNullOrEmpty(userIdroles))
            {
                userIdroles = "00000000-0000-0000-0000-000000000000";
            }

            List<EndpointSummary> endpointSummaries = null;
            try
            {
                // The group id is passed as given. Name filtering then happens in memory on the
                // list the repository returns.
                endpointSummaries = await this.endpointRepository.GetEndpointSummariesAsync(userIdroles, endpointGroupId);

                if (!string.IsNullOrWhiteSpace(computerName) || !string.IsNullOrWhiteSpace(computerNameStartsWith) ||
                    !string.IsNullOrWhiteSpace(computerNameContains))
                {
                    if (!string.IsNullOrWhiteSpace(computerName))
                    {
                        // Exact match against the trimmed filter, case-insensitive under the
                        // invariant culture.
                        var tempEndpointSummaries = endpointSummaries
                            .Where(r => r.ComputerName.Equals(computerName.Trim(), StringComparison.InvariantCultureIgnoreCase))
                            .ToList();
                        finalresult.AddRange(tempEndpointSummaries);
                    }

                    if (!string.IsNullOrWhiteSpace(computerNameStartsWith))
                    {
                        // Prefix match against the trimmed filter, also case-insensitive under the
                        // invariant culture.
                        var tempEndpointSummaries = endpointSummaries
                            .Where(r =>
                                r.ComputerName.StartsWith(computerNameStartsWith.Trim(),
                                    StringComparison.InvariantCultureIgnoreCase))
                            .ToList();
                            
                        finalresult.AddRange(tempEndpointSummaries);
                    }

                    if (!string.IsNullOrWhiteSpace(computerNameContains))
                    {
                        // Substring match through IndexOf, case-insensitive. The query is not
                        // materialised with ToList and is enumerated by AddRange.
                        var tempEndpointSummaries =
                            endpointSummaries.Where(r =>
                                r.ComputerName.IndexOf(computerNameContains, StringComparison.InvariantCultureIgnoreCase) != -1);
                        finalresult.AddRange(tempEndpointSummaries);
                    }
                }
                else
                {
                    // With no name filter, the whole repository list is returned unfiltered.
                    finalresult.AddRange(endpointSummaries);
                }
            }
            catch (Exception exc)
            {
                WebApiLogger.GetNLogger(callerInfo.userId).Error(exc,
                    "Unexpected failure getting endpoint collections from repository.");
                return this.InternalServerError();
            }

            // A summary that matches several filters is added once per match. For example,
            // computerName=pc1 and computerNameStartsWith=PC both hit an endpoint named PC1. Both
            // entries are the same instance from endpointSummaries, so Distinct with the default
            // comparer collapses them to one.
            return this.Ok(finalresult.Distinct().ToList());
        }

        /// <summary>
        /// Gets a collection of endpoints details
        /// </summary>
        /// <param name="endpointGroupId">endpoint group Id (optional)</param>
        /// <param name="computerName">case sensitive host / computer name</param>
        /// <param name="computerNameStartsWith">case insensitive host / computer name starts with</param>
        /// <param name="computerNameContains">case insensitive host / computer name contains</param>
        /// <returns>Returns a collection of endpoints details</returns>
        [Route("details")]
        [HttpGet]
        [ResponseType(typeof(List<Endpoint>))]
        [BuiltInRoleAuthorizationFilter(
            RolesRepository.RoleEnum.TenantAdministrator,
            RolesRepository.RoleEnum.EndpointGroupsCreator,
            RolesRepository.RoleEnum.EndpointGroupsUser
        )]
        [ScopeAuthorizationFilter(
            CC_ScopeEnum.TenantManager,
            CC_ScopeEnum.EndpointManager
        )]
        public async Task<IHttpActionResult> GetDetailsCollection(string endpointGroupId = null,
            string computerName = null, string computerNameStartsWith = null, string computerNameContains = null)
        {
            IIdentity identity = this.RequestContext.Principal.Identity;
            CallerUserInfo callerInfo = this.callerInfoHelper.GetCallerUserInfo(identity);
            // Runs the same group existence check and the same name validation as
            // GetSummariesCollection. Here, though, the name filtering is left to the repository.
            if (!string.IsNullOrWhiteSpace(endpointGroupId))
            {
                if (await this.endpointGroupRepository.GetById(endpointGroupId) == null)
                {
                    return this.NotFound();
                }
            }

            if (!string.IsNullOrWhiteSpace(computerName) || !string.IsNullOrWhiteSpace(computerNameStartsWith) ||
                !string.IsNullOrWhiteSpace(computerNameContains))
            {
                if (this.endpointRepository.IsComputerNameInvalid(computerName, true))
                {
                    return this.BadRequest(
                        ExtendedError.Create(ErrorCode.HOSTNAME_PARAMETER_INVALID_400).ToString());
                }

                if (this.endpointRepository.IsComputerNameInvalid(computerNameStartsWith, false))
                {
                    return this.BadRequest(
                        ExtendedError.Create(ErrorCode.HOSTNAME_PARAMETER_INVALID_400).ToString());
                }

                if (this.endpointRepository.IsComputerNameInvalid(computerNameContains, false))
                {
                    return this.BadRequest(
                        ExtendedError.Create(ErrorCode.HOSTNAME_PARAMETER_INVALID_400).ToString());
                }
            }

            // Uses the same non-empty fallback for the user id string as GetSummariesCollection.
            string userIdroles = Convert.ToString(callerInfo.userId);
            if (string.IsNullOrEmpty(userIdroles))
            {
                userIdroles = "00000000-0000-0000-0000-000000000000";
            }
            try
            {
                // The group id is converted inside the try, so an exception from this conversion
                // is logged and reported as 500, not 400.
                byte[] nodeGuid = MeshUtils.HexToBytes(endpointGroupId);

                // All three name filters go to the repository as received, with no trimming here,
                // together with the byte form of the group id.
                List<Endpoint> endpoints =
                    await this.endpointRepository.GetEndpointsDetailsAsync(userIdroles, nodeGuid, computerName,
                        computerNameStartsWith, computerNameContains);

                // Duplicates are removed with Endpoint's default equality comparer before the list
                // is returned.
                return this.Ok(endpoints.Distinct().ToList());
            }
            catch (Exception exc)
            {
                WebApiLogger.GetNLogger(callerInfo.userId).Error(exc,
                    "Unexpected failure getting endpoint collection from repository.");
                return this.InternalServerError();
            }
        }

        /// <summary>
        /// Deletes an endpoint
        /// </summary>
        /// <param name="endpointId">endpoint Id</param>
        [Route("{endpointId?}")]
        [HttpDelete]
        [ResponseType(typeof(void))]
        [BuiltInRoleAuthorizationFilter(
            RolesRepository.RoleEnum.TenantAdministrator,
            RolesRepository.RoleEnum.EndpointGroupsCreator,
            RolesRepository.RoleEnum.EndpointGroupsUser
        )]
        [ScopeAuthorizationFilter(CC_ScopeEnum.TenantManager)]
        public async Task<IHttpActionResult> Delete(string endpointId = null)
        {
            // The validated id is converted just below without a surrounding try, unlike in
            // GetById.
            if (!_emaUtils.IsValidEndpointId(endpointId))
            {
                return this.BadRequest(ExtendedError.Create(ErrorCode.ENDPOINTID_PARAMETER_INVALID_400).ToString());
            }

            byte[] endpointIdBytes = MeshUtils.HexToBytes(endpointId);

            IIdentity identity = this.RequestContext.Principal.Identity;
            CallerUserInfo callerInfo = this.callerInfoHelper.GetCallerUserInfo(identity);

            try
            {
                // Delete requires more than GetById: the required set also sets
                // HasEndpointManagementAccess. Missing rights still lead to 404 or 403, depending
                // on whether the endpoint exists.
                int rights = this.userManagerWrapper.GetRightsByUserIdNodeId(callerInfo.userId, endpointIdBytes);
                if (!AccessRights.HasAnyAccess(
                    new AccessRights(false) { HasEndpointManagementAccess = true },
                    rights))
                {
                    if (!await this.endpointRepository.Exists(endpointIdBytes))
                    {
                        return this.NotFound();
                    }
                    else
                    {
                        return this.StatusCode(HttpStatusCode.Forbidden);
                    }
                }
            }
            catch (Exception exc)
            {
                WebApiLogger.GetNLogger(callerInfo.userId).Error(exc,
                    $"Unexpected failure getting rights that user {callerInfo.userId} have for endpoint {endpointId}.");
                return this.InternalServerError();
            }

            // The name is fetched before deletion, while the node still exists, so the audit entry
            // and its event text can name it. SingleOrDefault gives null when no name comes back.
            string EndpointName =
                this.endpointRepository.GetNodeNameWrapper(new List<byte[]>() { endpointIdBytes })
                    .SingleOrDefault();
            try
            {
                // Any active USB redirection session is stopped before the node is removed. An
                // exception from either step is logged and returns 500, and no audit entry is
                // written.
                await this.endpointRepository.StopActiveUsbrSession(endpointIdBytes, callerInfo.userId);
                this.endpointRepository.DeleteEndpoint(endpointIdBytes);
            }
            catch (Exception exc)
            {
                WebApiLogger.GetNLogger(callerInfo.userId).Error(exc,
                    "Unexpected failure deleting endpoint with Id " + endpointId + ".");
                return this.InternalServerError();
            }

            // The audit entry is written only after a successful delete. It records source,
            // action, tenant, request Uri, resource id and name, caller identity and address, and
            // the time span from controller construction to now.
            HttpCallerInfo httpCallerInfo = this.emaAuditLogger.GetHttpCallerInfo(Request);
            await this.emaAuditLogger.LogAuditAsync(new EmaAuditLogEntry
            {
                Source = MeshDatabase.LogEventSource.WebApi,
                Action = MeshDatabase.LogEventAction.NodeDelete,
                TenantId = callerInfo.tenantId,
                Uri = httpCallerInfo.Uri,
                ResourceId = endpointId,
                ResourceType = MeshDatabase.LogResourceType.ENDPOINT,
                ResourceName = EndpointName,
                CallerId = callerInfo.userId,
                CallerName = callerInfo.userName,
                CallerIpAddress = httpCallerInfo.CallerIPAddress,
                CallerUserAgent = httpCallerInfo.CallerUserAgent,
                Event = $"Endpoint Deleted '{EndpointName}'",
                ExecutionStartTimeUtc = this.execStartTime,
                ExecutionEndTimeUtc = DateTime.UtcNow,
            });

            // A successful delete answers 204 with no body.
            return this.StatusCode(HttpStatusCode.NoContent);
        }

        /// <summary>
        /// Gets a the summary counts
        /// </summary>
        /// <returns>Returns a the summary counts</returns>
        [Route("summary")]
        [HttpGet]
        [ResponseType(typeof(EndpointSummaryCount))]
        [BuiltInRoleAuthorizationFilter(
            RolesRepository.RoleEnum.TenantAdministrator,
            RolesRepository.RoleEnum.EndpointGroupsCreator,
            RolesRepository.RoleEnum.EndpointGroupsUser
        )]
        [ScopeAuthorizationFilter(
            CC_ScopeEnum.EndpointManager
        )]
        [ApiExplorerSettings(IgnoreApi = true)]
        public async Task<IHttpActionResult> GetSummaryCounts()
        {
            // Counts are scoped only by the caller's user id; this action takes no group or name
            // filter.
            IIdentity identity = this.RequestContext.Principal.Identity;
            CallerUserInfo callerInfo = this.callerInfoHelper.GetCallerUserInfo(identity);

            // Uses the same non-empty fallback for the user id string as the collection actions.
            string userIdroles = Convert.ToString(callerInfo.userId);
            if (string.IsNullOrEmpty(userIdroles))
            {
                userIdroles = "00000000-0000-0000-0000-000000000000";
            }
            try
            {
                // Repository failures are logged and reported as 500. Otherwise the count object
                // is returned as-is.
                EndpointSummaryCount endpointSummaries =
                    await this.endpointRepository.GetEndpointSummaryCountsAsync(userIdroles);

                return this.Ok(endpointSummaries);
            }
            catch (Exception exc)
            {
                WebApiLogger.GetNLogger(callerInfo.userId).Error(exc,
                    "Unexpected failure getting endpoint counts from repository.");
                return this.InternalServerError();
            }
        }

        /// <summary>
        /// Gets AMT Platform BIOS capabilities of an endpoint
        /// </summary>
        /// <param name="endpointId">Endpoint Id</param>
        /// <returns>BIOS capabilities of an endpoint</returns>
        [Route("{endpointId?}/PlatformCapabilities")]
        [HttpGet]
        [ResponseType(typeof(EndpointAmtBootCapabilitiesResponse))]
        [BuiltInRoleAuthorizationFilter(
            RolesRepository.RoleEnum.TenantAdministrator,
            RolesRepository.RoleEnum.EndpointGroupsCreator,
            RolesRepository.RoleEnum.EndpointGroupsUser
        )]
        [ScopeAuthorizationFilter(CC_ScopeEnum.EndpointManager)]
        public async Task<IHttpActionResult> GetAmtPlatformCapabilitiesById(string endpointId = null)
        {
            // Follows the same flow as GetAmtHardwareInfoById: syntax check, repository tuple,
            // status mapping, then a null-payload check, but against the platform capabilities
            // query.
            if (!_emaUtils.IsValidEndpointId(endpointId))
            {
                return this.BadRequest(ExtendedError.Create(ErrorCode.ENDPOINTID_PARAMETER_INVALID_400).ToString());
            }

            IIdentity identity = this.RequestContext.Principal.Identity;
            CallerUserInfo callerInfo = this.callerInfoHelper.GetCallerUserInfo(identity);

            try
            {
                (AmtEndpoint.EndpointOpStatus errorCode, EndpointAmtBootCapabilitiesResponse amtBootCapabilitiesResponse) =
                    await this.endpointRepository.GetEndpointAmtPlatformCapabilitiesAsync(endpointId, callerInfo).ConfigureAwait(false);

                // Non-Success statuses go through the shared mapping, so both AMT actions answer
                // each status code identically.
                if (errorCode != AmtEndpoint.EndpointOpStatus.Success)
                {
                    return this.CheckAmtInfoResult(errorCode);
                }

                // As in the hardware query, Success with a null payload becomes 409
                // FW_NOT_READY_409.
                if (amtBootCapabilitiesResponse == null)
                {
                    return this.ResponseMessage(Request.CreateErrorResponse(HttpStatusCode.Conflict,
                        ExtendedError.Create(ErrorCode.FW_NOT_READY_409).ToString()));
                }

                return Ok(amtBootCapabilitiesResponse);
            }
            catch (Exception exc)
            {
                WebApiLogger.GetNLogger(callerInfo.userId).Error(exc,
                    "Unexpected failure getting AMT platform capabilities of an endpoint " + endpointId);
                return this.InternalServerError();
            }
        }

        /// <summary>
        /// Maps a non-Success AMT status to its HTTP result. InvalidEndpointId, AmtNotPresent,
        /// BadProvisioningState and NotRoutable give 400; NotFound gives 404; UserWithoutAccess
        /// gives 403; FwNotReady gives 409. DatabaseException, or any value not listed (including
        /// Success if it were passed), gives 500.
        /// </summary>
        private IHttpActionResult CheckAmtInfoResult(AmtEndpoint.EndpointOpStatus statusCode)
        {
            switch (statusCode)
            {
                // The two 400 forms differ in how the response is built: BadRequest here,
                // CreateErrorResponse in the later cases. Each carries its own ExtendedError code.
                case AmtEndpoint.EndpointOpStatus.InvalidEndpointId:
                    return this.BadRequest(
                        ExtendedError.Create(ErrorCode.ENDPOINTID_PARAMETER_INVALID_400).ToString());

                case AmtEndpoint.EndpointOpStatus.NotFound:
                    return this.NotFound();

                case AmtEndpoint.EndpointOpStatus.UserWithoutAccess:
                    return this.StatusCode(HttpStatusCode.Forbidden);

                case AmtEndpoint.EndpointOpStatus.AmtNotPresent:
                    return this.BadRequest(ExtendedError.Create(ErrorCode.AMT_NOT_SUPPORTED_400).ToString());

                // Uses the same response as the null-payload branches of both AMT actions, so
                // callers see one 409 shape for firmware that is not ready.
                case AmtEndpoint.EndpointOpStatus.FwNotReady:
                    return this.ResponseMessage(Request.CreateErrorResponse(HttpStatusCode.Conflict,
                        ExtendedError.Create(ErrorCode.FW_NOT_READY_409).ToString()));

                case AmtEndpoint.EndpointOpStatus.BadProvisioningState:
                    return this.ResponseMessage(Request.CreateErrorResponse(HttpStatusCode.BadRequest,
                        ExtendedError.Create(ErrorCode.BAD_PROVISIONING_STATE_400).ToString()));

                case AmtEndpoint.EndpointOpStatus.NotRoutable:
                    return this.ResponseMessage(Request.CreateErrorResponse(HttpStatusCode.BadRequest,
                        ExtendedError.Create(ErrorCode.ENDPOINT_NOT_ROUTABLE_400).ToString()));

                // DatabaseException shares the default branch, so any enum value without its own
                // case also falls through to 500.
                case AmtEndpoint.EndpointOpStatus.DatabaseException:
                default:
                    return this.InternalServerError();
            }
        }
    }
}
