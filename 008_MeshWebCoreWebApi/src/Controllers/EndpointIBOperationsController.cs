/*
 * Exposes HTTP POST actions that send power commands (reboot, sleep, hibernate, shutdown) or an
 * alert message to a list of endpoints, and writes an audit entry for each endpoint the request
 * touched. Every action follows the same path: reject a null or empty input and invalid model
 * state, resolve the caller from the request principal, and hand the command, the ids and the
 * permissions validator to the operations repository. The repository returns an
 * EndpointOperationsList whose Accepted and Forbidden lists drive one LogLocalEvent call per
 * endpoint. All audit entries of one request share the start time set in the constructor and one
 * end time taken after the repository call.
 */
using static MeshServersCommon.code.Globals;
using MeshServersCommon.code.Logging;
using static MeshServersCommon.MeshDatabase;
using MeshServersCommon.UserRoleSystem.Repositories;
using MeshWebCore.WebApi.Filters;
using MeshWebCore.WebApi.Helpers;
using MeshWebCore.WebApi.Models;
using MeshWebCore.WebApi.Models.Repositories;
using MeshWebCore.WebApi.PermissionsValidators;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Web;
using System.Web.Http;
using System.Web.Http.Description;
using AlertRequest = MeshWebCore.WebApi.V12.Models.AlertRequest;
using EndpointIdDTO = MeshWebCore.WebApi.V12.Models.EndpointIdDTO;

namespace MeshWebCore.WebApi.Controllers
{
    [RouteMultiPrefix("api/v14/endpointIBOperations")]
    [RouteMultiPrefix("api/latest/endpointIBOperations")]
    public class EndpointIBOperationsController : ApiController
    {
        /// <summary>
        /// Not called directly here; each action passes it to ProcessIBOEndpointRequest, which uses
        /// it to decide whether an endpoint is accepted or forbidden.
        /// </summary>
        private readonly IEndpointOperationsPermissionsValidator permissionsValidator;
        private readonly IEndpointIBOperationsRepository operationsRepository;
        private readonly ICallerInfoHelper callerInfoHelper;

        /// <summary>
        /// Used twice per audited request: GetHttpCallerInfo reads URI, IP address and user agent
        /// from the request, and LogAuditAsync stores each finished entry.
        /// </summary>
        private readonly IEmaAuditLogger emaAuditLogger;
        /// <summary>
        /// Set once per controller instance, so every audit entry written by that instance gets
        /// this value as its ExecutionStartTimeUtc.
        /// </summary>
        private readonly DateTime execStartTime;

        public EndpointIBOperationsController(IEndpointOperationsPermissionsValidator endpointIBOperationRequestsPermissionsValidator,
                                              IEndpointIBOperationsRepository endpointIBOperationsRepository,
                                              ICallerInfoHelper callerInfoHelper,
                                              IEmaAuditLogger emaAuditLogger)
        {
            this.permissionsValidator = endpointIBOperationRequestsPermissionsValidator;
            this.operationsRepository = endpointIBOperationsRepository;
            this.callerInfoHelper = callerInfoHelper;
            this.emaAuditLogger = emaAuditLogger;
            // Taken before any action runs, so the logged execution span covers validation, the
            // repository call and the audit loop up to execEndTime.
            execStartTime = DateTime.UtcNow;
        }

        /// <summary>
        /// Reboot sends PowerCycleOffSoftGraceful to each listed endpoint and audits the result as
        /// EndpointIBOperation_Reboot. The role and scope filters run before the body, so the body
        /// only handles input checks, dispatch and auditing.
        /// </summary>
        [Route("reboot")]
        [HttpPost]
        [ResponseType(typeof(EndpointOperationsList))]
        [BuiltInRoleAuthorizationFilter(RolesRepository.RoleEnum.TenantAdministrator, RolesRepository.RoleEnum.EndpointGroupsCreator, RolesRepository.RoleEnum.EndpointGroupsUser)]
        [ScopeAuthorizationFilter(CC_ScopeEnum.EndpointManager)]
        public async Task<IHttpActionResult> Reboot(List<EndpointIdDTO> endpointIdList)
        {
            // The null check comes before the Count check because reading Count on a null list
            // would throw instead of returning a 400.
            if (endpointIdList == null)
            {
                return BadRequest(ExtendedError.Create(ErrorCode.MODEL_CANNOT_BE_NULL_400).ToString());
            }

            if (endpointIdList.Count == 0)
            {
                return BadRequest(ExtendedError.Create(ErrorCode.ENDPOINTS_LIST_CANNOT_BE_EMPTY_400).ToString());
            }

            // Per-item validation errors from model binding are checked only after the list is
            // known to be non-null and non-empty, so those two cases get their own error codes.
            if (!ModelState.IsValid)
            {
                return BadRequest(WebTools.GetInvalidModelStateErrorMessage(ModelState));
            }

            // The caller is resolved once and reused for both the repository call and every audit
            // entry, so all entries carry the same tenant, user id and user name.
            CallerUserInfo callerInfo = callerInfoHelper.GetCallerUserInfo(RequestContext.Principal.Identity);

            // The repository splits the requested ids into result lists; this method reads only
            // Accepted and Forbidden from it.
            EndpointOperationsList endpointsList = await operationsRepository.ProcessIBOEndpointRequest(Request, callerInfo,
                                                                                                         MeshInterface.MeshPowerCommands.PowerCycleOffSoftGraceful, endpointIdList, permissionsValidator);
            // A null result yields a bare 500, and no audit entry is written for the request.
            if (endpointsList == null)
            {
                return InternalServerError();
            }

            // Auditing happens only if at least one endpoint was accepted or forbidden; ids that
            // land in neither list get no entry. For example, 3 accepted and 1 forbidden give 4
            // entries.
            if ((endpointsList.Accepted != null && endpointsList.Accepted.Count() > 0) ||
                (endpointsList.Forbidden != null && endpointsList.Forbidden.Count() > 0))
            {
                // One end time is captured before the loops, so all entries of this request share
                // it regardless of how long the individual log writes take.
                DateTime execEndTime = DateTime.UtcNow;
                HttpCallerInfo httpCallerInfo = emaAuditLogger.GetHttpCallerInfo(Request);

                // Log audit for each accepted request
                foreach (var endpoint in endpointsList.Accepted)
                {
                    // Each log call is awaited before the next starts, so entries are written one
                    // at a time: all accepted ones first, then all forbidden ones.
                    await LogLocalEvent(endpoint.EndpointId, LogEventAction.EndpointIBOperation_Reboot, httpCallerInfo, callerInfo, execEndTime, isAcceptedRequest: true);
                }

                // Log audit for each forbidden request
                foreach (var endpoint in endpointsList.Forbidden)
                {
                    await LogLocalEvent(endpoint.EndpointId, LogEventAction.EndpointIBOperation_Reboot, httpCallerInfo, callerInfo, execEndTime, isAcceptedRequest: false);
                }
            }

            // The response is 200 with the full list even when some or all endpoints were
            // forbidden; callers must inspect the lists to see per-endpoint outcomes.
            return Ok(endpointsList);
        }

        /// <summary>
        /// Sleep runs the same steps as Reboot, but sends SleepDeep and audits as
        /// EndpointIBOperation_Sleep.
        /// </summary>
        [Route("sleep")]
        [HttpPost]
        [ResponseType(typeof(EndpointOperationsList))]
        [BuiltInRoleAuthorizationFilter(RolesRepository.RoleEnum.TenantAdministrator, RolesRepository.RoleEnum.EndpointGroupsCreator, RolesRepository.RoleEnum.EndpointGroupsUser)]
        [ScopeAuthorizationFilter(CC_ScopeEnum.EndpointManager)]
        public async Task<IHttpActionResult> Sleep(List<EndpointIdDTO> endpointIdList)
        {
            if (endpointIdList == null)
            {
                return BadRequest(ExtendedError.Create(ErrorCode.MODEL_CANNOT_BE_NULL_400).ToString());
            }

            if (endpointIdList.Count == 0)
            {
                return BadRequest(ExtendedError.Create(ErrorCode.ENDPOINTS_LIST_CANNOT_BE_EMPTY_400).ToString());
            }

            if (!ModelState.IsValid)
            {
                return BadRequest(WebTools.GetInvalidModelStateErrorMessage(ModelState));
            }

            CallerUserInfo callerInfo = callerInfoHelper.GetCallerUserInfo(RequestContext.Principal.Identity);

            // SleepDeep is the command sent to the endpoints; the audit text still names it
            // "Sleep", taken from the action mapping in LogLocalEvent.
            EndpointOperationsList endpointsList = await operationsRepository.ProcessIBOEndpointRequest(Request, callerInfo,
                                                                                                        MeshInterface.MeshPowerCommands.SleepDeep, endpointIdList, permissionsValidator);
            if (endpointsList == null)
            {
                return InternalServerError();
            }

            if ((endpointsList.Accepted != null && endpointsList.Accepted.Count() > 0) ||
                (endpointsList.Forbidden != null && endpointsList.Forbidden.Count() > 0))
            {
                DateTime execEndTime = DateTime.UtcNow;
                HttpCallerInfo httpCallerInfo = emaAuditLogger.GetHttpCallerInfo(Request);

                // Log audit for each accepted request
                foreach (var endpoint in endpointsList.Accepted)
                {
                    await LogLocalEvent(endpoint.EndpointId, LogEventAction.EndpointIBOperation_Sleep, httpCallerInfo, callerInfo, execEndTime, isAcceptedRequest: true);
                }

                // Log audit for each forbidden request
                foreach (var endpoint in endpointsList.Forbidden)
                {
                    await LogLocalEvent(endpoint.EndpointId, LogEventAction.EndpointIBOperation_Sleep, httpCallerInfo, callerInfo, execEndTime, isAcceptedRequest: false);
                }
            }

            return Ok(endpointsList);
        }

        /// <summary>
        /// Hibernate runs the same steps as Reboot, but sends the Hibernate command and audits as
        /// EndpointIBOperation_Hibernate.
        /// </summary>
        [Route("hibernate")]
        [HttpPost]
        [ResponseType(typeof(EndpointOperationsList))]
        [BuiltInRoleAuthorizationFilter(RolesRepository.RoleEnum.TenantAdministrator, RolesRepository.RoleEnum.EndpointGroupsCreator, RolesRepository.RoleEnum.EndpointGroupsUser)]
        [ScopeAuthorizationFilter(CC_ScopeEnum.EndpointManager)]
        public async Task<IHttpActionResult> Hibernate(List<EndpointIdDTO> endpointIdList)
        {
            if (endpointIdList == null)
            {
                return BadRequest(ExtendedError.Create(ErrorCode.MODEL_CANNOT_BE_NULL_400).ToString());
            }

            if (endpointIdList.Count == 0)
            {
                return BadRequest(ExtendedError.Create(ErrorCode.ENDPOINTS_LIST_CANNOT_BE_EMPTY_400).ToString());
            }

            if (!ModelState.IsValid)
            {
                return BadRequest(WebTools.GetInvalidModelStateErrorMessage(ModelState));
            }

            CallerUserInfo callerInfo = callerInfoHelper.GetCallerUserInfo(RequestContext.Principal.Identity);

            EndpointOperationsList endpointsList = await operationsRepository.ProcessIBOEndpointRequest(Request, callerInfo,
                                                                                                         MeshInterface.MeshPowerCommands.Hibernate, endpointIdList, permissionsValidator);
            if (endpointsList == null)
            {
                return InternalServerError();
            }

            if ((endpointsList.Accepted != null && endpointsList.Accepted.Count() > 0) ||
                (endpointsList.Forbidden != null && endpointsList.Forbidden.Count() > 0))
            {
                DateTime execEndTime = DateTime.UtcNow;
                HttpCallerInfo httpCallerInfo = emaAuditLogger.GetHttpCallerInfo(Request);

                // Log audit for each accepted request
                foreach (var endpoint in endpointsList.Accepted)
                {
                    await LogLocalEvent(endpoint.EndpointId, LogEventAction.EndpointIBOperation_Hibernate, httpCallerInfo, callerInfo, execEndTime, isAcceptedRequest: true);
                }

                // Log audit for each forbidden request
                foreach (var endpoint in endpointsList.Forbidden)
                {
                    await LogLocalEvent(endpoint.EndpointId, LogEventAction.EndpointIBOperation_Hibernate, httpCallerInfo, callerInfo, execEndTime, isAcceptedRequest: false);
                }
            }

            return Ok(endpointsList);
        }

        /// <summary>
        /// Shutdown runs the same steps as Reboot, but sends PowerOffSoftGraceful and audits as
        /// EndpointIBOperation_Shutdown.
        /// </summary>
        [Route("shutdown")]
        [HttpPost]
        [ResponseType(typeof(EndpointOperationsList))]
        [BuiltInRoleAuthorizationFilter(RolesRepository.RoleEnum.TenantAdministrator, RolesRepository.RoleEnum.EndpointGroupsCreator, RolesRepository.RoleEnum.EndpointGroupsUser)]
        [ScopeAuthorizationFilter(CC_ScopeEnum.EndpointManager)]
        public async Task<IHttpActionResult> Shutdown(List<EndpointIdDTO> endpointIdList)
        {
            if (endpointIdList == null)
            {
                return BadRequest(ExtendedError.Create(ErrorCode.MODEL_CANNOT_BE_NULL_400).ToString());
            }

            if (endpointIdList.Count == 0)
            {
                return BadRequest(ExtendedError.Create(ErrorCode.ENDPOINTS_LIST_CANNOT_BE_EMPTY_400).ToString());
            }

            if (!ModelState.IsValid)
            {
                return BadRequest(WebTools.GetInvalidModelStateErrorMessage(ModelState));
            }

            CallerUserInfo callerInfo = callerInfoHelper.GetCallerUserInfo(RequestContext.Principal.Identity);

            EndpointOperationsList endpointsList = await operationsRepository.ProcessIBOEndpointRequest(Request, callerInfo,
                                                                                                        MeshInterface.MeshPowerCommands.PowerOffSoftGraceful, endpointIdList, permissionsValidator);
            if (endpointsList == null)
            {
                return InternalServerError();
            }

            if ((endpointsList.Accepted != null && endpointsList.Accepted.Count() > 0) ||
                (endpointsList.Forbidden != null && endpointsList.Forbidden.Count() > 0))
            {
                DateTime execEndTime = DateTime.UtcNow;
                HttpCallerInfo httpCallerInfo = emaAuditLogger.GetHttpCallerInfo(Request);

                // Log audit for each accepted request
                foreach (var endpoint in endpointsList.Accepted)
                {
                    await LogLocalEvent(endpoint.EndpointId, LogEventAction.EndpointIBOperation_Shutdown, httpCallerInfo, callerInfo, execEndTime, isAcceptedRequest: true);
                }

                // Log audit for each forbidden request
                foreach (var endpoint in endpointsList.Forbidden)
                {
                    await LogLocalEvent(endpoint.EndpointId, LogEventAction.EndpointIBOperation_Shutdown, httpCallerInfo, callerInfo, execEndTime, isAcceptedRequest: false);
                }
            }

            return Ok(endpointsList);
        }

        /// <summary>
        /// Alert takes a request object instead of a bare list: the endpoint ids come from
        /// alertRequest.EndpointIds, and Message and Duration travel with the AlertMessage command.
        /// </summary>
        [Route("alert")]
        [HttpPost]
        [ResponseType(typeof(EndpointOperationsList))]
        [BuiltInRoleAuthorizationFilter(RolesRepository.RoleEnum.TenantAdministrator, RolesRepository.RoleEnum.EndpointGroupsCreator, RolesRepository.RoleEnum.EndpointGroupsUser)]
        [ScopeAuthorizationFilter(CC_ScopeEnum.EndpointManager)]
        public async Task<IHttpActionResult> Alert(AlertRequest alertRequest)
        {
            if (alertRequest == null)
            {
                return BadRequest(ExtendedError.Create(ErrorCode.MODEL_CANNOT_BE_NULL_400).ToString());
            }

            // Only these three model-state keys are checked, so binding errors on any other
            // property of AlertRequest do not reject the request.
            if (!ModelState.IsValidField("alertRequest.Message") ||
                !ModelState.IsValidField("alertRequest.Duration") ||
                !ModelState.IsValidField("alertRequest.EndpointIds"))
            {
                return BadRequest(WebTools.GetInvalidModelStateErrorMessage(ModelState));
            }

            CallerUserInfo callerInfo = callerInfoHelper.GetCallerUserInfo(RequestContext.Principal.Identity);

            // The empty-list check happens here, after model state and caller resolution, because
            // the list is reachable only through the request object.
            List<EndpointIdDTO> endpointIdList = alertRequest.EndpointIds;

            if (endpointIdList.Count == 0)
            {
                return BadRequest(ExtendedError.Create(ErrorCode.ENDPOINTS_LIST_CANNOT_BE_EMPTY_400).ToString());
            }

            // Unlike the power actions, this call passes two extra arguments, the alert text and
            // duration, after the permissions validator.
            EndpointOperationsList endpointsList = await operationsRepository.ProcessIBOEndpointRequest(Request, callerInfo, MeshInterface.MeshPowerCommands.AlertMessage, endpointIdList, permissionsValidator, alertRequest.Message, alertRequest.Duration);
            if (endpointsList == null)
            {
                return InternalServerError();
            }

            if ((endpointsList.Accepted != null && endpointsList.Accepted.Count() > 0) ||
                (endpointsList.Forbidden != null && endpointsList.Forbidden.Count() > 0))
            {
                DateTime execEndTime = DateTime.UtcNow;
                HttpCallerInfo httpCallerInfo = emaAuditLogger.GetHttpCallerInfo(Request);

                // Log audit for each accepted request
                foreach (var endpoint in endpointsList.Accepted)
                {
                    await LogLocalEvent(endpoint.EndpointId, LogEventAction.EndpointIBOperation_Alert, httpCallerInfo, callerInfo, execEndTime, isAcceptedRequest: true);
                }

                // Log audit for each forbidden request
                foreach (var endpoint in endpointsList.Forbidden)
                {
                    await LogLocalEvent(endpoint.EndpointId, LogEventAction.EndpointIBOperation_Alert, httpCallerInfo, callerInfo, execEndTime, isAcceptedRequest: false);
                }
            }

            return Ok(endpointsList);
        }

        /// <summary>
        /// This method logs events that happened locally in the local EMA appliance.
        /// </summary>
        private async Task LogLocalEvent(string endpointId, LogEventAction eventAction, HttpCallerInfo httpCallerInfo,
                                         CallerUserInfo callerInfo, DateTime execEndTime, bool isAcceptedRequest)
        {
            // Maps the audit action to the short word used in ResourceName and Event; the enum
            // value itself is stored separately in Action.
            string action = null;
            switch (eventAction)
            {
                case LogEventAction.EndpointIBOperation_Reboot:
                    action = "Reboot";
                    break;

                case LogEventAction.EndpointIBOperation_Sleep:
                    action = "Sleep";
                    break;

                case LogEventAction.EndpointIBOperation_Hibernate:
                    action = "Hibernate";
                    break;

                case LogEventAction.EndpointIBOperation_Shutdown:
                    action = "Shutdown";
                    break;

                case LogEventAction.EndpointIBOperation_Alert:
                    action = "Alert";
                    break;

                // Any action not listed above still produces an entry, with "Unknown" in place of
                // the action word.
                default:
                    action = "Unknown";
                    break;
            }

            // Each call builds and writes exactly one entry, for one endpoint and one outcome.
            EmaAuditLogEntry newLog = new EmaAuditLogEntry();
            newLog.Source = LogEventSource.WebApi;       // Since this method is used for logging calls from the Web Dashboard
            newLog.Action = eventAction;
            newLog.TenantId = callerInfo.tenantId;
            newLog.Uri = httpCallerInfo.Uri;
            newLog.ResourceId = endpointId;
            newLog.ResourceType = LogResourceType.ENDPOINT;
            // For a reboot, ResourceName becomes "InBand Reboot".
            newLog.ResourceName = "InBand " + action;
            newLog.CallerId = callerInfo.userId;
            newLog.CallerName = callerInfo.userName;
            newLog.CallerIpAddress = httpCallerInfo.CallerIPAddress;
            newLog.CallerUserAgent = httpCallerInfo.CallerUserAgent;
            // Example: an accepted Sleep for endpoint "abc" gives "IB Operation's request
            // submitted and Accepted: Sleep. EndpointID: abc"; the same endpoint refused gives
            // "...Forbidden: Sleep. EndpointID: abc".
            newLog.Event = "IB Operation's request submitted and " + (isAcceptedRequest ? "Accepted" : "Forbidden") + ": " + action + ". EndpointID: " + endpointId;
            // The start time is the controller's construction time, not the moment this entry is
            // built, so it is identical for every entry of the request.
            newLog.ExecutionStartTimeUtc = execStartTime;
            newLog.ExecutionEndTimeUtc = execEndTime;

            // Awaited so the action finishes its audit writes before it returns its HTTP result;
            // an exception thrown here propagates out of the action.
            await emaAuditLogger.LogAuditAsync(newLog);
        }
    }
}
