/*
 * Exposes POST actions under the v12 endpointIBOperations route that send an in-band command
 * (reboot, sleep, hibernate, shutdown or alert message) to a list of endpoints. Each action first
 * checks the request body. It then resolves the caller from the request principal and passes the
 * command, the id list and the permissions validator to the operations repository. The repository
 * returns the endpoints split into Accepted and Forbidden groups. One audit entry per accepted or
 * forbidden endpoint is then written through LogLocalEvent. All entries from a request share the
 * start time taken in the constructor and one end time taken after the repository call.
 */
using MeshInterface;
using MeshServersCommon;
using static MeshServersCommon.code.Globals;
using MeshServersCommon.code.Logging;
using static MeshServersCommon.MeshDatabase;
using MeshServersCommon.UserRoleSystem.Repositories;
using MeshWebCore.WebApi.Filters;
using MeshWebCore.WebApi.Helpers;
using MeshWebCore.WebApi.V12.Models;
using MeshWebCore.WebApi.V12.Models.Repositories;
using MeshWebCore.WebApi.V12.PermissionsValidators;
using Microsoft.Owin.Security.OAuth;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Data.Entity.Core.EntityClient;
using System.Data.SqlClient;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;
using System.Web.Http;
using System.Web.Http.Description;

namespace MeshWebCore.WebApi.V12.Controllers
{
    /// <summary>
    /// Every action below adds its own segment to this prefix, for example
    /// api/v12/endpointIBOperations/reboot. Each action carries the same role and scope filters.
    /// </summary>
    [RouteMultiPrefix("api/v12/endpointIBOperations")]
    public class EndpointIBOperationsV12Controller : ApiController
    {
        /// <summary>
        /// Handed to the repository with every request; the controller never calls it directly.
        /// </summary>
        private readonly IEndpointOperationsPermissionsValidator permissionsValidator;
        /// <summary>
        /// Does the per-endpoint work and decides which ids land in Accepted and which in
        /// Forbidden.
        /// </summary>
        private readonly IEndpointIBOperationsRepository operationsRepository;
        /// <summary>
        /// Turns the request principal's identity into the tenant id, user id and user name that
        /// the audit entries record.
        /// </summary>
        private readonly ICallerInfoHelper callerInfoHelper;
        /// <summary>
        /// Used twice per audited request: once to read URI, IP address and user agent from the
        /// request, and once per endpoint to write the entry.
        /// </summary>
        private readonly IEmaAuditLogger emaAuditLogger;
        /// <summary>
        /// Shared by every audit entry this controller instance writes, so it marks when the
        /// controller was built, not when each endpoint was processed.
        /// </summary>
        private readonly DateTime execStartTime;

        /// <summary>
        /// All four collaborators are injected; the constructor only stores them and stamps the
        /// start time.
        /// </summary>
        public EndpointIBOperationsV12Controller(
            IEndpointOperationsPermissionsValidator endpointIBOperationRequestsPermissionsValidator,
            IEndpointIBOperationsRepository endpointIBOperationsRepository, 
            ICallerInfoHelper callerInfoHelper, IEmaAuditLogger emaAuditLogger)
        {
            this.permissionsValidator = endpointIBOperationRequestsPermissionsValidator;
            this.operationsRepository = endpointIBOperationsRepository;
            this.callerInfoHelper = callerInfoHelper;
            this.emaAuditLogger = emaAuditLogger;
            // UTC so that it matches the UTC end time taken in each action.
            this.execStartTime = DateTime.UtcNow;
        }
        #region // -------------------------- InBand Operations -----------------------------------------------------
        /// <summary>
        /// Reboot endpoints command. 
        /// </summary>
        /// <param name="endpointIdList">List of endpoint IDs</param>
        [Obsolete()]
        [Route("reboot")]
        [HttpPost]
        [ResponseType(typeof(EndpointOperationsList))]
        [BuiltInRoleAuthorizationFilter(RolesRepository.RoleEnum.TenantAdministrator, RolesRepository.RoleEnum.EndpointGroupsCreator, RolesRepository.RoleEnum.EndpointGroupsUser)]
        [ScopeAuthorizationFilter(CC_ScopeEnum.EndpointManager)]
        public async Task<IHttpActionResult> Reboot(List<EndpointIdDTO> endpointIdList)
        {
            // The null check runs before the empty check and before model state, so a missing body
            // yields the model-cannot-be-null error rather than a model-state message.
            if (endpointIdList == null)
            {
                return BadRequest(ExtendedError.Create(ErrorCode.MODEL_CANNOT_BE_NULL_400).ToString());
            }
            else if (endpointIdList.Count == 0)
            {
                // An empty array is rejected here, so the repository always receives at least one
                // id.
                return BadRequest(ExtendedError.Create(ErrorCode.ENDPOINTS_LIST_CANNOT_BE_EMPTY_400).ToString());
            }
            // Check Validation of model state
            if (!ModelState.IsValid)
            {
                // Reached only for a non-empty list whose items failed binding or validation; the
                // message is built from the whole ModelState.
                return BadRequest(WebTools.GetInvalidModelStateErrorMessage(ModelState));
            }

            // Get Caller Info 
            var callerInfo = callerInfoHelper.GetCallerUserInfo(RequestContext.Principal.Identity);
            // This power command is the only thing that differs between Reboot, Sleep, Hibernate
            // and Shutdown besides the audit action.
            var reboot = MeshPowerCommands.PowerCycleOffSoftGraceful;

            // Fills the repository's last argument; Alert passes the caller's Duration in this
            // position instead.
            var defaultMessageTimeout = 10;
            // The null argument takes the message slot that only Alert fills. The result groups
            // the requested endpoints into Accepted and Forbidden.
            var endpointsList = await this.operationsRepository.ProcessIBOEndpointRequest(Request, callerInfo, reboot, 
                endpointIdList, this.permissionsValidator, null, defaultMessageTimeout);

            // A null result from the repository becomes a bare 500 with no error body.
            if (endpointsList == null)
            {
                return InternalServerError();
            }
            // Audit entries are written only when at least one endpoint was accepted or forbidden;
            // otherwise the list is returned unaudited.
            if ((endpointsList.Accepted != null && endpointsList.Accepted.Count() > 0)  || 
                (endpointsList.Forbidden != null && endpointsList.Forbidden.Count() > 0))
            {
                // Taken once so every entry from this request carries the same end time.
                var execEndTime = DateTime.UtcNow;
                // Read once and reused for every entry, since the URI, IP address and user agent
                // do not change per endpoint.
                HttpCallerInfo httpCallerInfo = emaAuditLogger.GetHttpCallerInfo(Request);
                // Entries are written one at a time, each awaited before the next, accepted
                // endpoints first.
                foreach (var endpoint in endpointsList.Accepted)
                {
                    await LogLocalEvent(endpoint.EndpointId,  LogEventAction.EndpointIBOperation_Reboot, httpCallerInfo, callerInfo, execEndTime, true);
                }
                // Forbidden endpoints get the same entry with isAcceptedRequest false, so their
                // Event text reads Forbidden.
                foreach (var endpoint in endpointsList.Forbidden)
                {
                    await LogLocalEvent(endpoint.EndpointId, LogEventAction.EndpointIBOperation_Reboot, httpCallerInfo, callerInfo, execEndTime, false);
                }
            }
            // The full grouped list is returned with 200 even when some or all endpoints were
            // forbidden; callers must inspect the groups.
            return Ok(endpointsList);
        }

        /// <summary>
        /// Sleep endpoints command. 
        /// </summary>
        /// <param name="endpointIdList">List of endpoint IDs</param>
        [Obsolete()]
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
            else if (endpointIdList.Count == 0)
            {
                return BadRequest(ExtendedError.Create(ErrorCode.ENDPOINTS_LIST_CANNOT_BE_EMPTY_400).ToString());
            }
            // Check Validation of model state
            if (!ModelState.IsValid)
            {
                return BadRequest(WebTools.GetInvalidModelStateErrorMessage(ModelState));
            }

            // Get Caller Info 
            var callerInfo = callerInfoHelper.GetCallerUserInfo(RequestContext.Principal.Identity);
            // Same flow as Reboot; only this command and the Sleep audit action change.
            var sleep = MeshPowerCommands.SleepDeep;

            var defaultMessageTimeout = 10;
            var endpointsList = await this.operationsRepository.ProcessIBOEndpointRequest(Request, callerInfo, sleep, 
                endpointIdList, this.permissionsValidator, null, defaultMessageTimeout);

            if (endpointsList == null)
            {
                return InternalServerError();
            }
            // Same audit condition as Reboot: skipped when both groups are null or empty.
            if ((endpointsList.Accepted != null && endpointsList.Accepted.Count() > 0) ||
                (endpointsList.Forbidden != null && endpointsList.Forbidden.Count() > 0))
            {
                var execEndTime = DateTime.UtcNow;
                HttpCallerInfo httpCallerInfo = emaAuditLogger.GetHttpCallerInfo(Request);
                foreach (var endpoint in endpointsList.Accepted)
                {
                    await LogLocalEvent(endpoint.EndpointId, LogEventAction.EndpointIBOperation_Sleep, httpCallerInfo, callerInfo, execEndTime, true);
                }
                foreach (var endpoint in endpointsList.Forbidden)
                {
                    await LogLocalEvent(endpoint.EndpointId, LogEventAction.EndpointIBOperation_Sleep, httpCallerInfo, callerInfo, execEndTime, false);
                }
            }
            return Ok(endpointsList);
        }

        /// <summary>
        /// Hibernate endpoints command. 
        /// </summary>
        /// <param name="endpointIdList">List of endpoint IDs</param>
        [Obsolete()]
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
            else if (endpointIdList.Count == 0)
            {
                return BadRequest(ExtendedError.Create(ErrorCode.ENDPOINTS_LIST_CANNOT_BE_EMPTY_400).ToString());
            }
            // Check Validation of model state
            if (!ModelState.IsValid)
            {
                return BadRequest(WebTools.GetInvalidModelStateErrorMessage(ModelState));
            }

            // Get Caller Info 
            var callerInfo = callerInfoHelper.GetCallerUserInfo(RequestContext.Principal.Identity);
            // Same flow as Reboot; only this command and the Hibernate audit action change.
            var hibernate = MeshPowerCommands.Hibernate;

            var defaultMessageTimeout = 10;
            var endpointsList = await this.operationsRepository.ProcessIBOEndpointRequest(Request, callerInfo, hibernate, 
                endpointIdList, this.permissionsValidator, null, defaultMessageTimeout);

            if (endpointsList == null)
            {
                return InternalServerError();
            }
            // Same audit condition as Reboot, with the Hibernate action.
            if ((endpointsList.Accepted != null && endpointsList.Accepted.Count() > 0) ||
                (endpointsList.Forbidden != null && endpointsList.Forbidden.Count() > 0))
            {
                var execEndTime = DateTime.UtcNow;
                HttpCallerInfo httpCallerInfo = emaAuditLogger.GetHttpCallerInfo(Request);
                foreach (var endpoint in endpointsList.Accepted)
                {
                    await LogLocalEvent(endpoint.EndpointId, LogEventAction.EndpointIBOperation_Hibernate, httpCallerInfo, callerInfo, execEndTime, true);
                }
                foreach (var endpoint in endpointsList.Forbidden)
                {
                    await LogLocalEvent(endpoint.EndpointId, LogEventAction.EndpointIBOperation_Hibernate, httpCallerInfo, callerInfo, execEndTime, false);
                }
            }
            return Ok(endpointsList);
        }

        /// <summary>
        /// Shutdown endpoints command. 
        /// </summary>
        /// <param name="endpointIdList">List of endpoint IDs</param>
        [Obsolete()]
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
            else if (endpointIdList.Count == 0)
            {
                return BadRequest(ExtendedError.Create(ErrorCode.ENDPOINTS_LIST_CANNOT_BE_EMPTY_400).ToString());
            }
            // Check Validation of model state
            if (!ModelState.IsValid)
            {
                return BadRequest(WebTools.GetInvalidModelStateErrorMessage(ModelState));
            }

            // Get Caller Info 
            var callerInfo = callerInfoHelper.GetCallerUserInfo(RequestContext.Principal.Identity);
            // Same flow as Reboot; only this command and the Shutdown audit action change.
            var shutdown = MeshPowerCommands.PowerOffSoftGraceful;

            var defaultMessageTimeout = 10;
            var endpointsList = await this.operationsRepository.ProcessIBOEndpointRequest(Request, callerInfo, shutdown, 
                endpointIdList, this.permissionsValidator, null, defaultMessageTimeout);

            if (endpointsList == null)
            {
                return InternalServerError();
            }
            // Same audit condition as Reboot, with the Shutdown action.
            if ((endpointsList.Accepted != null && endpointsList.Accepted.Count() > 0) ||
                (endpointsList.Forbidden != null && endpointsList.Forbidden.Count() > 0))
            {
                var execEndTime = DateTime.UtcNow;
                HttpCallerInfo httpCallerInfo = emaAuditLogger.GetHttpCallerInfo(Request);
                foreach (var endpoint in endpointsList.Accepted)
                {
                    await LogLocalEvent(endpoint.EndpointId, LogEventAction.EndpointIBOperation_Shutdown, httpCallerInfo, callerInfo, execEndTime, true);
                }
                foreach (var endpoint in endpointsList.Forbidden)
                {
                    await LogLocalEvent(endpoint.EndpointId, LogEventAction.EndpointIBOperation_Shutdown, httpCallerInfo, callerInfo, execEndTime, false);
                }
            }
            return Ok(endpointsList);
        }

        /// <summary>
        /// Alert endpoints command. 
        /// </summary>
        /// <param name="alertRequest">Alert message, duration and list of endpoint IDs</param>
        [Obsolete()]
        [Route("alert")]
        [HttpPost]
        [ResponseType(typeof(EndpointOperationsList))]
        [BuiltInRoleAuthorizationFilter(RolesRepository.RoleEnum.TenantAdministrator, RolesRepository.RoleEnum.EndpointGroupsCreator, RolesRepository.RoleEnum.EndpointGroupsUser)]
        [ScopeAuthorizationFilter(CC_ScopeEnum.EndpointManager)]
        public async Task<IHttpActionResult> Alert(AlertRequest alertRequest)
        {
            // Alert takes one body object holding the message, the duration and the id list,
            // instead of a bare list.
            if (alertRequest == null)
            {
                return BadRequest(ExtendedError.Create(ErrorCode.MODEL_CANNOT_BE_NULL_400).ToString());
            }
            else
            {
                // Only these three keys are checked, so model errors recorded under any other key
                // do not reject the request.
                if (!ModelState.IsValidField("alertRequest.Message") 
                    || !ModelState.IsValidField("alertRequest.Duration")
                    || !ModelState.IsValidField("alertRequest.EndpointIds"))
                {
                    return BadRequest(WebTools.GetInvalidModelStateErrorMessage(ModelState));
                }
            }

            // Get Caller Info 
            var callerInfo = callerInfoHelper.GetCallerUserInfo(RequestContext.Principal.Identity);
            // The alert command carries the caller's text and duration, which are passed to the
            // repository below.
            var alertMessage = MeshPowerCommands.AlertMessage;
            // The id list is unwrapped here; its emptiness is checked only after the caller info
            // has been resolved.
            List<EndpointIdDTO> endpointIdList = alertRequest.EndpointIds;
            // Same empty-list rule and error code as the other actions.
            if (endpointIdList.Count == 0)
            {
                return BadRequest(ExtendedError.Create(ErrorCode.ENDPOINTS_LIST_CANNOT_BE_EMPTY_400).ToString());
            }

            // Message and Duration go where the power actions pass null and 10.
            var endpointsList = await this.operationsRepository.ProcessIBOEndpointRequest(
                Request, callerInfo, alertMessage, 
                endpointIdList, this.permissionsValidator, alertRequest.Message, alertRequest.Duration);

            if (endpointsList == null)
            {
                return InternalServerError();
            }
            // Audit and response handling match the power actions, using the Alert audit action.
            if ((endpointsList.Accepted != null && endpointsList.Accepted.Count() > 0) ||
                (endpointsList.Forbidden != null && endpointsList.Forbidden.Count() > 0))
            {
                var execEndTime = DateTime.UtcNow;
                HttpCallerInfo httpCallerInfo = emaAuditLogger.GetHttpCallerInfo(Request);
                foreach (var endpoint in endpointsList.Accepted)
                {
                    await LogLocalEvent(endpoint.EndpointId, LogEventAction.EndpointIBOperation_Alert, httpCallerInfo, callerInfo, execEndTime, true);
                }
                foreach (var endpoint in endpointsList.Forbidden)
                {
                    await LogLocalEvent(endpoint.EndpointId, LogEventAction.EndpointIBOperation_Alert, httpCallerInfo, callerInfo, execEndTime, false);
                }
            }
            return Ok(endpointsList);
        }


        /// <summary>
        /// Simplify code for logging local operation event (Reboot, Sleep, Hibernate, Shutdown, Alert)
        /// </summary>
        /// <param name="isAcceptedRequest">true - accepted, false - forbidden</param>
        private async Task LogLocalEvent(string endpointId, LogEventAction eventAction, HttpCallerInfo httpCallerInfo, CallerUserInfo callerInfo, DateTime execEndTime, bool isAcceptedRequest)
        {
            // Only the label chosen here changes between operations; every other field comes from
            // the arguments or the controller.
            string operationType = null;
            // Maps each of the five operation actions to a label, for example
            // EndpointIBOperation_Sleep to "Sleep".
            switch(eventAction)
            {
                case LogEventAction.EndpointIBOperation_Reboot:
                    operationType = "Reboot";
                    break;
                case LogEventAction.EndpointIBOperation_Sleep:
                    operationType = "Sleep";
                    break;
                case LogEventAction.EndpointIBOperation_Hibernate:
                    operationType = "Hibernate";
                    break;
                case LogEventAction.EndpointIBOperation_Shutdown:
                    operationType = "Shutdown";
                    break;
                case LogEventAction.EndpointIBOperation_Alert:
                    operationType = "Alert";
                    break;
                // Any other action still gets logged, with the label "Unknown".
                default:
                    operationType = "Unknown";
                    break;
            }
            // For a forbidden reboot of endpoint E this produces ResourceName "InBand Reboot" and
            // Event "IB Operation's request submitted and Forbidden: Reboot. EndpointID: E".
            // Tenant and caller come from callerInfo, and the request details come from
            // httpCallerInfo.
            await emaAuditLogger.LogAuditAsync(new EmaAuditLogEntry()
            {
                Source = LogEventSource.WebApi,
                Action = eventAction,
                TenantId = callerInfo.tenantId,
                Uri = httpCallerInfo.Uri,
                ResourceId = endpointId,
                ResourceType = LogResourceType.ENDPOINT,
                ResourceName = "InBand " + operationType,
                CallerId = callerInfo.userId,
                CallerName = callerInfo.userName,
                CallerIpAddress = httpCallerInfo.CallerIPAddress,
                CallerUserAgent = httpCallerInfo.CallerUserAgent,
                Event = "IB Operation's request submitted and " + (isAcceptedRequest ? "Accepted" : "Forbidden") + ": " + operationType + ". EndpointID: " + endpointId,
                ExecutionStartTimeUtc = this.execStartTime,
                ExecutionEndTimeUtc = execEndTime
            });
        }

        #endregion
    }
}
