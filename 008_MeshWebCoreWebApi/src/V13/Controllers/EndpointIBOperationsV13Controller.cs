/*
 * Exposes five POST routes that each send one in-band power or alert command to a list of
 * endpoints and return what the repository reports. Every action follows the same path. It rejects
 * a null body, an empty list or invalid model state with 400, then resolves the caller from the
 * request principal. It hands the command, ids and the injected permissions validator to the
 * repository and answers 500 if the repository returns null. Otherwise it writes one audit entry
 * per accepted or forbidden endpoint and returns 200 with the list. All entries of one request
 * share the controller's construction time as start and one end time taken after the repository
 * call.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web.Http;
using System.Web.Http.Description;
using System.Threading.Tasks;
using MeshInterface;
using MeshServersCommon;
using static MeshServersCommon.code.Globals;
using static MeshServersCommon.UserRoleSystem.Repositories.RolesRepository;
using MeshWebCore.WebApi.V13.Models;
using MeshWebCore.WebApi.V13.Models.Repositories;
using MeshWebCore.WebApi.V13.PermissionsValidators;
using MeshWebCore.WebApi.Filters;
using MeshWebCore.WebApi.Helpers;
using MeshWebCore.WebApi.Models;
using AlertRequest = MeshWebCore.WebApi.V13.Models.AlertRequest;
using MeshServersCommon.code.Logging;
using static MeshServersCommon.MeshDatabase;
using EndpointIdDTO = MeshWebCore.WebApi.V12.Models.EndpointIdDTO;


namespace MeshWebCore.WebApi.V13.Controllers
{
    /// <summary>
    /// All action routes are relative to this prefix. Each action also carries a built-in role
    /// filter for the three listed roles and a scope filter for EndpointManager, which are applied
    /// before the action body.
    /// </summary>
    [RouteMultiPrefix("api/v13/endpointIBOperations")]
    public class EndpointIBOperationsV13Controller : ApiController
    {

        /// <summary>
        /// Never called by this controller; it is only passed through to the repository on each
        /// request.
        /// </summary>
        private readonly IEndpointOperationsPermissionsValidator permissionsValidator;
        /// <summary>
        /// Does the actual dispatch, and its returned Accepted and Forbidden groups decide both the
        /// response body and which audit entries are written.
        /// </summary>
        private readonly IEndpointIBOperationsRepository operationsRepository;
        private readonly ICallerInfoHelper callerInfoHelper;
        /// <summary>
        /// Provides the HTTP caller details (URI, IP address, user agent) copied into each entry,
        /// and also receives the finished entries.
        /// </summary>
        private readonly IEmaAuditLogger emaAuditLogger;

        /// <summary>
        /// Web API creates a controller per request by default, so this marks when handling of the
        /// current request began. It becomes ExecutionStartTimeUtc of every audit entry the request
        /// writes.
        /// </summary>
        private readonly DateTime execStartTime;

        /// <summary>
        /// Stores the injected collaborators unchanged; the start timestamp is the only value
        /// computed here.
        /// </summary>
        public EndpointIBOperationsV13Controller(
            IEndpointOperationsPermissionsValidator endpointIBOperationRequestsPermissionsValidator,
            IEndpointIBOperationsRepository endpointIBOperationsRepository,
            ICallerInfoHelper callerInfoHelper,
            IEmaAuditLogger emaAuditLogger)
        {
            this.permissionsValidator = endpointIBOperationRequestsPermissionsValidator;
            this.operationsRepository = endpointIBOperationsRepository;
            this.callerInfoHelper = callerInfoHelper;
            this.emaAuditLogger = emaAuditLogger;

            this.execStartTime = DateTime.UtcNow;
        }

        /// <summary>
        /// Sends PowerCycleOffSoftGraceful to the listed endpoints. Accepted endpoints are audited as accepted
        /// and forbidden ones as forbidden, both under EndpointIBOperation_Reboot.
        /// </summary>
        [Route("reboot")]
        [HttpPost]
        [ResponseType(typeof(EndpointOperationsList))]
        [BuiltInRoleAuthorizationFilter(RoleEnum.TenantAdministrator, RoleEnum.EndpointGroupsCreator, RoleEnum.EndpointGroupsUser)]
        [ScopeAuthorizationFilter(CC_ScopeEnum.EndpointManager)]
        public async Task<IHttpActionResult> Reboot(List<EndpointIdDTO> endpointIdList)
        {
            // Assigned in exactly one of the two branches after the repository call; the early 400
            // returns bypass it.
            IHttpActionResult result = null;
            // Checks run in a fixed order: null body, then empty list, then model state. An empty
            // list therefore reports the empty-list error code even if binding also recorded
            // errors.
            if (endpointIdList == null)
            {
                return BadRequest(ExtendedError.Create(ErrorCode.MODEL_CANNOT_BE_NULL_400).ToString());
            }
            else if (endpointIdList.Count == 0)
            {
                return BadRequest(ExtendedError.Create(ErrorCode.ENDPOINTS_LIST_CANNOT_BE_EMPTY_400).ToString());
            }
            else if (this.ModelState.IsValid == false)
            {
                return BadRequest(WebTools.GetInvalidModelStateErrorMessage(this.ModelState));
            }

            // The caller comes from the authenticated principal, not from the body; its tenantId,
            // userId and userName later fill the audit entries.
            CallerUserInfo callerInfo = this.callerInfoHelper.GetCallerUserInfo(this.RequestContext.Principal.Identity);

            // The controller does no per-endpoint permission check itself; it relies on the
            // repository, given the validator, to split the ids into the Accepted and Forbidden
            // groups it reads below.
            var endpointsList = await operationsRepository.ProcessIBOEndpointRequest(
                this.Request,
                callerInfo,
                MeshPowerCommands.PowerCycleOffSoftGraceful,
                endpointIdList,
                this.permissionsValidator);

            // A null result produces 500 and skips auditing entirely, so nothing is logged for a
            // request the repository could not process.
            if (endpointsList == null)
            {
                result = this.InternalServerError();
            }
            else
            {
                // Auditing runs only if at least one endpoint landed in either group. For example,
                // 3 accepted and 1 forbidden yields four entries: three marked Accepted and one
                // Forbidden. Ids in neither group get no entry.
                if ((endpointsList.Accepted != null && endpointsList.Accepted.Count() > 0) || (endpointsList.Forbidden != null && endpointsList.Forbidden.Count() > 0))
                {
                    // Taken once, after the repository returned, so every entry of this request
                    // carries the same end time.
                    DateTime execEndTime = DateTime.UtcNow;
                    HttpCallerInfo httpCallerInfo = emaAuditLogger.GetHttpCallerInfo(Request);

                    // Each entry is awaited before the next is written, so entries are written one
                    // after another in list order.
                    foreach (var ep in endpointsList.Accepted)
                        await LogLocalEvent(ep.EndpointId, LogEventAction.EndpointIBOperation_Reboot, httpCallerInfo, callerInfo, execEndTime, true);

                    foreach (var ep in endpointsList.Forbidden)
                        await LogLocalEvent(ep.EndpointId, LogEventAction.EndpointIBOperation_Reboot, httpCallerInfo, callerInfo, execEndTime, false);
                }

                // The repository's list is returned with 200 whether or not any audit entry was
                // written.
                result = this.Ok(endpointsList);
            }

            return result;
        }

        /// <summary>
        /// Same flow as Reboot, but sends SleepDeep and audits under EndpointIBOperation_Sleep.
        /// </summary>
        [Route("sleep")]
        [HttpPost]
        [ResponseType(typeof(EndpointOperationsList))]
        [BuiltInRoleAuthorizationFilter(RoleEnum.TenantAdministrator, RoleEnum.EndpointGroupsCreator, RoleEnum.EndpointGroupsUser)]
        [ScopeAuthorizationFilter(CC_ScopeEnum.EndpointManager)]
        public async Task<IHttpActionResult> Sleep(List<EndpointIdDTO> endpointIdList)
        {
            IHttpActionResult result = null;
            if (endpointIdList == null)
            {
                return BadRequest(ExtendedError.Create(ErrorCode.MODEL_CANNOT_BE_NULL_400).ToString());
            }
            else if (endpointIdList.Count == 0)
            {
                return BadRequest(ExtendedError.Create(ErrorCode.ENDPOINTS_LIST_CANNOT_BE_EMPTY_400).ToString());
            }
            else if (this.ModelState.IsValid == false)
            {
                return BadRequest(WebTools.GetInvalidModelStateErrorMessage(this.ModelState));
            }

            // Resolved only after validation passes, so rejected requests never look up the
            // caller.
            CallerUserInfo callerInfo = this.callerInfoHelper.GetCallerUserInfo(this.RequestContext.Principal.Identity);

            var endpointsList = await operationsRepository.ProcessIBOEndpointRequest(
                this.Request,
                callerInfo,
                MeshPowerCommands.SleepDeep,
                endpointIdList,
                this.permissionsValidator);

            if (endpointsList == null)
            {
                result = this.InternalServerError();
            }
            else
            {
                // Same audit condition as Reboot; a response where both groups are empty returns
                // 200 with no entries.
                if ((endpointsList.Accepted != null && endpointsList.Accepted.Count() > 0) || (endpointsList.Forbidden != null && endpointsList.Forbidden.Count() > 0))
                {
                    DateTime execEndTime = DateTime.UtcNow;
                    HttpCallerInfo httpCallerInfo = emaAuditLogger.GetHttpCallerInfo(Request);

                    foreach (var ep in endpointsList.Accepted)
                        await LogLocalEvent(ep.EndpointId, LogEventAction.EndpointIBOperation_Sleep, httpCallerInfo, callerInfo, execEndTime, true);

                    // Forbidden endpoints are still audited; their Event text ends in Forbidden
                    // instead of Accepted.
                    foreach (var ep in endpointsList.Forbidden)
                        await LogLocalEvent(ep.EndpointId, LogEventAction.EndpointIBOperation_Sleep, httpCallerInfo, callerInfo, execEndTime, false);
                }

                result = this.Ok(endpointsList);
            }

            return result;
        }

        /// <summary>
        /// Same flow as Reboot, but sends Hibernate and audits under EndpointIBOperation_Hibernate.
        /// </summary>
        [Route("hibernate")]
        [HttpPost]
        [ResponseType(typeof(EndpointOperationsList))]
        [BuiltInRoleAuthorizationFilter(RoleEnum.TenantAdministrator, RoleEnum.EndpointGroupsCreator, RoleEnum.EndpointGroupsUser)]
        [ScopeAuthorizationFilter(CC_ScopeEnum.EndpointManager)]
        public async Task<IHttpActionResult> Hibernate(List<EndpointIdDTO> endpointIdList)
        {
            IHttpActionResult result = null;
            if (endpointIdList == null)
            {
                return BadRequest(ExtendedError.Create(ErrorCode.MODEL_CANNOT_BE_NULL_400).ToString());
            }
            else if (endpointIdList.Count == 0)
            {
                return BadRequest(ExtendedError.Create(ErrorCode.ENDPOINTS_LIST_CANNOT_BE_EMPTY_400).ToString());
            }
            else if (this.ModelState.IsValid == false)
            {
                return BadRequest(WebTools.GetInvalidModelStateErrorMessage(this.ModelState));
            }

            // Caller identity is resolved per request; the Hibernate flow differs from Reboot only
            // in the command and audit action passed below.
            CallerUserInfo callerInfo = this.callerInfoHelper.GetCallerUserInfo(this.RequestContext.Principal.Identity);

            var endpointsList = await operationsRepository.ProcessIBOEndpointRequest(
                this.Request,
                callerInfo,
                MeshPowerCommands.Hibernate,
                endpointIdList,
                this.permissionsValidator);

            if (endpointsList == null)
            {
                result = this.InternalServerError();
            }
            else
            {
                // Both groups are counted before logging; a single accepted or forbidden endpoint
                // is enough to trigger auditing.
                if ((endpointsList.Accepted != null && endpointsList.Accepted.Count() > 0) || (endpointsList.Forbidden != null && endpointsList.Forbidden.Count() > 0))
                {
                    DateTime execEndTime = DateTime.UtcNow;
                    HttpCallerInfo httpCallerInfo = emaAuditLogger.GetHttpCallerInfo(Request);

                    foreach (var ep in endpointsList.Accepted)
                        await LogLocalEvent(ep.EndpointId, LogEventAction.EndpointIBOperation_Hibernate, httpCallerInfo, callerInfo, execEndTime, true);

                    foreach (var ep in endpointsList.Forbidden)
                        await LogLocalEvent(ep.EndpointId, LogEventAction.EndpointIBOperation_Hibernate, httpCallerInfo, callerInfo, execEndTime, false);
                }

                result = this.Ok(endpointsList);
            }

            return result;
        }

        /// <summary>
        /// Same flow as Reboot, but sends PowerOffSoftGraceful and audits under EndpointIBOperation_Shutdown.
        /// </summary>
        [Route("shutdown")]
        [HttpPost]
        [ResponseType(typeof(EndpointOperationsList))]
        [BuiltInRoleAuthorizationFilter(RoleEnum.TenantAdministrator, RoleEnum.EndpointGroupsCreator, RoleEnum.EndpointGroupsUser)]
        [ScopeAuthorizationFilter(CC_ScopeEnum.EndpointManager)]
        public async Task<IHttpActionResult> Shutdown(List<EndpointIdDTO> endpointIdList)
        {
            IHttpActionResult result = null;
            if (endpointIdList == null)
            {
                return BadRequest(ExtendedError.Create(ErrorCode.MODEL_CANNOT_BE_NULL_400).ToString());
            }
            else if (endpointIdList.Count == 0)
            {
                return BadRequest(ExtendedError.Create(ErrorCode.ENDPOINTS_LIST_CANNOT_BE_EMPTY_400).ToString());
            }
            else if (this.ModelState.IsValid == false)
            {
                return BadRequest(WebTools.GetInvalidModelStateErrorMessage(this.ModelState));
            }

            // As in the other list actions, caller lookup happens only after validation passes.
            CallerUserInfo callerInfo = this.callerInfoHelper.GetCallerUserInfo(this.RequestContext.Principal.Identity);

            var endpointsList = await operationsRepository.ProcessIBOEndpointRequest(
                this.Request,
                callerInfo,
                MeshPowerCommands.PowerOffSoftGraceful,
                endpointIdList,
                this.permissionsValidator);

            if (endpointsList == null)
            {
                result = this.InternalServerError();
            }
            else
            {
                // Entries for this action are labelled Shutdown by LogLocalEvent, which
                // ResourceName and Event text both use.
                if ((endpointsList.Accepted != null && endpointsList.Accepted.Count() > 0) || (endpointsList.Forbidden != null && endpointsList.Forbidden.Count() > 0))
                {
                    DateTime execEndTime = DateTime.UtcNow;
                    HttpCallerInfo httpCallerInfo = emaAuditLogger.GetHttpCallerInfo(Request);

                    foreach (var ep in endpointsList.Accepted)
                        await LogLocalEvent(ep.EndpointId, LogEventAction.EndpointIBOperation_Shutdown, httpCallerInfo, callerInfo, execEndTime, true);

                    foreach (var ep in endpointsList.Forbidden)
                        await LogLocalEvent(ep.EndpointId, LogEventAction.EndpointIBOperation_Shutdown, httpCallerInfo, callerInfo, execEndTime, false);
                }

                result = this.Ok(endpointsList);
            }

            return result;
        }

        /// <summary>
        /// Sends an AlertMessage command, forwarding the alert's Message and Duration to the repository,
        /// and audits under EndpointIBOperation_Alert. The endpoint ids come from the request body rather than a
        /// bare list.
        /// </summary>
        [Route("alert")]
        [HttpPost]
        [ResponseType(typeof(EndpointOperationsList))]
        [BuiltInRoleAuthorizationFilter(RoleEnum.TenantAdministrator, RoleEnum.EndpointGroupsCreator, RoleEnum.EndpointGroupsUser)]
        [ScopeAuthorizationFilter(CC_ScopeEnum.EndpointManager)]
        public async Task<IHttpActionResult> Alert(AlertRequest alertRequest)
        {
            IHttpActionResult result = null;
            if (alertRequest == null)
            {
                return BadRequest(ExtendedError.Create(ErrorCode.MODEL_CANNOT_BE_NULL_400).ToString());
            }
            else if (this.ModelState.IsValidField("alertRequest.Message") == false
                || this.ModelState.IsValidField("alertRequest.Duration") == false
                || this.ModelState.IsValidField("alertRequest.EndpointIds") == false)
            {
                return BadRequest(WebTools.GetInvalidModelStateErrorMessage(this.ModelState));
            }

            CallerUserInfo callerInfo = this.callerInfoHelper.GetCallerUserInfo(this.RequestContext.Principal.Identity);

            // Unlike the list actions, the empty-list check comes after caller resolution, because
            // the ids live inside the request body.
            var endpointIdList = alertRequest.EndpointIds;
            if (endpointIdList.Count == 0)
            {
                return BadRequest(ExtendedError.Create(ErrorCode.ENDPOINTS_LIST_CANNOT_BE_EMPTY_400).ToString());
            }

            // Message and Duration are passed as extra arguments here; the four list actions call
            // the same method without them.
            var endpointsList = await operationsRepository.ProcessIBOEndpointRequest(
                this.Request,
                callerInfo,
                MeshPowerCommands.AlertMessage,
                endpointIdList,
                this.permissionsValidator,
                alertRequest.Message,
                alertRequest.Duration);

            if (endpointsList == null)
            {
                result = this.InternalServerError();
            }
            else
            {
                // Auditing and the response follow the same rules as Reboot, with entries recorded
                // under EndpointIBOperation_Alert.
                if ((endpointsList.Accepted != null && endpointsList.Accepted.Count() > 0) || (endpointsList.Forbidden != null && endpointsList.Forbidden.Count() > 0))
                {
                    DateTime execEndTime = DateTime.UtcNow;
                    HttpCallerInfo httpCallerInfo = emaAuditLogger.GetHttpCallerInfo(Request);

                    foreach (var ep in endpointsList.Accepted)
                        await LogLocalEvent(ep.EndpointId, LogEventAction.EndpointIBOperation_Alert, httpCallerInfo, callerInfo, execEndTime, true);

                    foreach (var ep in endpointsList.Forbidden)
                        await LogLocalEvent(ep.EndpointId, LogEventAction.EndpointIBOperation_Alert, httpCallerInfo, callerInfo, execEndTime, false);
                }

                result = this.Ok(endpointsList);
            }

            return result;
        }

        /// <summary>
        /// Builds and writes one audit entry for one endpoint. The action enum selects a label that
        /// appears in ResourceName and Event, and isAcceptedRequest picks the Accepted or Forbidden
        /// wording.
        /// </summary>
        private async Task LogLocalEvent(string endpointId, LogEventAction eventAction, HttpCallerInfo httpCallerInfo, CallerUserInfo callerInfo, DateTime execEndTime, bool isAcceptedRequest)
        {
            string actionStr = null;

            // Maps each of the five actions to its label; any other value falls to "Unknown" so an
            // entry is still written with a generic label.
            switch (eventAction)
            {
                case LogEventAction.EndpointIBOperation_Reboot: actionStr = "Reboot"; break;
                case LogEventAction.EndpointIBOperation_Sleep: actionStr = "Sleep"; break;
                case LogEventAction.EndpointIBOperation_Hibernate: actionStr = "Hibernate"; break;
                case LogEventAction.EndpointIBOperation_Shutdown: actionStr = "Shutdown"; break;
                case LogEventAction.EndpointIBOperation_Alert: actionStr = "Alert"; break;
                default: actionStr = "Unknown"; break;
            }

            // For a forbidden Sleep on endpoint E1, ResourceName becomes "InBand Sleep" and Event
            // becomes "IB Operation's request submitted and Forbidden: Sleep. EndpointID: E1".
            // Start time is the controller's construction time, and end time is the shared value
            // from the caller.
            await emaAuditLogger.LogAuditAsync(new EmaAuditLogEntry
            {
                Source = LogEventSource.WebApi,
                Action = eventAction,
                TenantId = callerInfo.tenantId,
                Uri = httpCallerInfo.Uri,
                ResourceId = endpointId,
                ResourceType = LogResourceType.ENDPOINT,
                ResourceName = "InBand " + actionStr,
                CallerId = callerInfo.userId,
                CallerName = callerInfo.userName,
                CallerIpAddress = httpCallerInfo.CallerIPAddress,
                CallerUserAgent = httpCallerInfo.CallerUserAgent,
                Event = "IB Operation's request submitted and " + (isAcceptedRequest ? "Accepted" : "Forbidden") + ": " + actionStr + ". EndpointID: " + endpointId,
                ExecutionStartTimeUtc = execStartTime,
                ExecutionEndTimeUtc = execEndTime,
            });
        }

    }
}
