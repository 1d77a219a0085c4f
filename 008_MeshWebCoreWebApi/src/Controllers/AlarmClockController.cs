using MeshServersCommon.code;
using MeshServersCommon.code.Logging;
using static MeshServersCommon.MeshDatabase;
using MeshServersCommon.UserRoleSystem.Repositories;
using MeshWebCore.WebApi.Filters;
using MeshWebCore.WebApi.Frameworks.AmtApiStack.DataModels;
using MeshWebCore.WebApi.Helpers;
using MeshWebCore.WebApi.Loggers;
using MeshWebCore.WebApi.Models.Repositories;
using System;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using System.Web.Http;
using System.Web.Http.Description;
using MeshWebCore.WebApi.Models;
using static MeshServersCommon.code.Globals;
using static MeshServersCommon.UserRoleSystem.Repositories.RolesRepository;
using static MeshWebCore.WebApi.Frameworks.AmtApiStack.DataModels.Endpoint;
using Endpoint = MeshWebCore.WebApi.Frameworks.AmtApiStack.DataModels.Endpoint;

namespace MeshWebCore.WebApi.Controllers
{
    /// <summary>
    /// The same actions are served under a versioned prefix and a "latest" prefix, so both prefixes
    /// change together when a route changes.
    /// </summary>
    [RouteMultiPrefix("api/v14/endpointOOBOperations/Single/AlarmClock")]
    [RouteMultiPrefix("api/latest/endpointOOBOperations/Single/AlarmClock")]
    public class AlarmClockController : ApiController
    {
        private readonly IEmaAuditLogger _emaAuditLogger;
        private readonly DateTime _execStartTime;
        private readonly ICallerInfoHelper _callerInfoHelper;
        private readonly IEmaUtils _emaUtils;
        private readonly IAlarmClockRepository _alarmClockRepository;

        public AlarmClockController(
            ICallerInfoHelper callerInfoHelper,
            IEmaUtils emaUtils,
            IAlarmClockRepository alarmClockRepository,
            IEmaAuditLogger emaAuditLogger
            )
        {
            _callerInfoHelper = callerInfoHelper;
            _emaUtils = emaUtils;
            _alarmClockRepository = alarmClockRepository;
            _emaAuditLogger = emaAuditLogger;
            // Captured when the controller is built for the request, so audit entries measure from
            // controller creation rather than from the start of the action.
            _execStartTime = DateTime.UtcNow;
        }

        /// <summary>
        /// Gets Alarm Clocks of an endpoint
        /// </summary>
        /// <param name="endpointId">Id of the targeted endpoint (i.e.machign MPS uuid or MPS id for AMT device)</param>
        /// <returns>List of Alarm Clocks if successful.</returns>
        /// <respone code="200">OK. List of Alarm Clocks is returned.</respone>
        /// <respone code="400">Bad Request. Invalid endpointId passed in the path.</respone>
        /// <respone code="403">Forbidden. Authorized user does not have access to the endpoint.</respone>
        /// <respone code="404">Endpoint not found.</respone>
        /// <respone code="409">FW not ready.</respone>
        /// <respone code="500">Internal Server Error.</respone>
        [Route("{endpointId?}")]
        [HttpGet]
        [ResponseType(typeof(System.Collections.Generic.List<AmtAlarmClock>))]
        [BuiltInRoleAuthorizationFilter(RolesRepository.RoleEnum.TenantAdministrator, RolesRepository.RoleEnum.EndpointGroupsCreator, RolesRepository.RoleEnum.EndpointGroupsUser)]
        [ScopeAuthorizationFilter(CC_ScopeEnum.EndpointManager)]
        public async Task<IHttpActionResult> GetEndpointAlarmClocks(string endpointId)
        {
            if (!this._emaUtils.IsValidEndpointId(endpointId))
                return BadRequest(ExtendedError.Create(ErrorCode.ENDPOINTID_PARAMETER_INVALID_400).ToString());

            var principal = RequestContext.Principal;
            var callerInfo = _callerInfoHelper.GetCallerUserInfo(principal.Identity);

            try
            {
                (EndpointOpStatus statusCode, System.Collections.Generic.List<AmtAlarmClock> alarmClocks) = await this._alarmClockRepository.GetAlarmClocks(callerInfo, endpointId).ConfigureAwait(false);
                // Any non-success status goes through the shared mapping before the list is looked
                // at.
                if (statusCode != EndpointOpStatus.Success)
                    return MapStatusCodeToHttpActionResult(statusCode);

                // A Success status with a null list is also reported as firmware not ready (409),
                // the same as the FwNotReady mapping. An empty list is still returned as 200.
                if (alarmClocks == null)
                    return ResponseMessage(Request.CreateErrorResponse(HttpStatusCode.Conflict, ExtendedError.Create(ErrorCode.FW_NOT_READY_409).ToString()));
                else
                    return Ok(alarmClocks);
            }
            catch (Exception ex)
            {
                WebApiLogger.GetNLogger(callerInfo.userId).Error(ex, $"Unexpected failure getting Alarm Clocks of an endpoint {endpointId}");
                return InternalServerError();
            }
        }

        /// <summary>
        /// Create an Alarm Clock on the endpoint.
        /// </summary>
        /// <param name="endpointId">Id of the targeted endpoint (i.e.machign MPS uuid or MPS id for AMT device).</param>
        /// <param name="amtAlarmClock">Alarm Clock input.</param>
        /// <returns>The create Alarm Clock, if successful.</returns>
        /// <respone code="200">OK. Alarm Clock successfully created.</respone>
        /// <respone code="400">Bad Request. Invalid input body in request or endpointId in the path.</respone>
        /// <respone code="403">Forbidden. Authorized user does not have access to the endpoint.</respone>
        /// <respone code="404">Endpoint not found.</respone>
        /// <respone code="409">Conflict. 1) FW not ready yet to be managed. 2) There is alarm presence on Intel AMT.</respone>
        /// <respone code="500">Internal Server Error.</respone>
        [Route("{endpointId?}")]
        [HttpPost]
        [ResponseType(typeof(AmtAlarmClock))]
        [BuiltInRoleAuthorizationFilter(RolesRepository.RoleEnum.TenantAdministrator, RolesRepository.RoleEnum.EndpointGroupsCreator, RolesRepository.RoleEnum.EndpointGroupsUser)]
        [ScopeAuthorizationFilter(CC_ScopeEnum.EndpointManager)]
        public async Task<IHttpActionResult> PostEndpointAlarmClocks([FromBody] AmtAlarmClock amtAlarmClock, string endpointId)
        {
            // A missing body binds to a null model, so this runs before the ModelState check and
            // returns its own error code.
            if (amtAlarmClock == null)
                return BadRequest(ExtendedError.Create(ErrorCode.MODEL_CANNOT_BE_NULL_400).ToString());

            if (!this._emaUtils.IsValidEndpointId(endpointId))
                return BadRequest(ExtendedError.Create(ErrorCode.ENDPOINTID_PARAMETER_INVALID_400).ToString());

            if (!ModelState.IsValid)
                return BadRequest(WebTools.GetInvalidModelStateErrorMessage(ModelState));

            // Only DateTimeKind.Utc is accepted. Local or Unspecified times are rejected, so the
            // comparison with UtcNow below compares like with like.
            if (amtAlarmClock.StartTime.Kind != DateTimeKind.Utc)
                return BadRequest(ExtendedError.Create(ErrorCode.DATETIME_UTC_FORMAT_INVALID_400).ToString());

            // The start time must be strictly later than the server's current UTC time. A value
            // equal to now is rejected.
            if (amtAlarmClock.StartTime <= System.DateTime.UtcNow)
                return BadRequest(ExtendedError.Create(ErrorCode.AMT_ALARM_CLOCK_STARTTIME_INVALID_400).ToString());

            var principal = RequestContext.Principal;
            var callerInfo = _callerInfoHelper.GetCallerUserInfo(principal.Identity);

            try
            {
                // The audit entry is written only after Success. Every failing status returns
                // before anything is logged.
                var statusCode = await this._alarmClockRepository.PostAlarmClocks(callerInfo, amtAlarmClock, endpointId).ConfigureAwait(false);
                if (statusCode != Endpoint.EndpointOpStatus.Success)
                    return MapStatusCodeToHttpActionResult(statusCode);

                var httpCallerInfo = _emaAuditLogger.GetHttpCallerInfo(Request);
                // If audit logging throws, the catch below returns 500 even though the repository
                // has already reported the alarm as set.
                await _emaAuditLogger.LogAuditAsync(new EmaAuditLogEntry
                {
                    Source = LogEventSource.WebApi,
                    Action = LogEventAction.SetAmtAlarmClock,
                    TenantId = callerInfo.tenantId,
                    Uri = httpCallerInfo.Uri,
                    ResourceId = endpointId,
                    ResourceName = LogEventAction.SetAmtAlarmClock.ToString(),
                    ResourceType = LogResourceType.ENDPOINT,
                    CallerId = callerInfo.userId,
                    CallerName = callerInfo.userName,
                    CallerIpAddress = httpCallerInfo.CallerIPAddress,
                    CallerUserAgent = httpCallerInfo.CallerUserAgent,
                    Event = $"'{amtAlarmClock.Name}' AMT Alarm set",
                    ExecutionStartTimeUtc = _execStartTime,
                    ExecutionEndTimeUtc = System.DateTime.UtcNow
                }).ConfigureAwait(false);

                // Returns the request model as received, not a value read back from the endpoint.
                return Ok(amtAlarmClock);
            }
            catch (Exception ex)
            {
                WebApiLogger.GetNLogger(callerInfo.userId).Error(ex, $"Unexpected failure setting Alarm Clocks of an endpoint {endpointId}");
                return InternalServerError();
            }
        }

        /// <summary>
        /// Delete an Alarm Clock from the endpoint.
        /// </summary>
        /// <param name="endpointId">Id of the targeted endpoint (i.e.machign MPS uuid or MPS id for AMT device).</param>
        /// <param name="alarm">Alarm Clock name to be deleted.</param>
        /// <returns>No content if successful.</returns>
        /// <respone code="204">No content. Alarm is successfully deleted.</respone>
        /// <respone code="400">Bad Request. Invalid input body in request or endpointId in the path. Name may not be found as well.</respone>
        /// <respone code="403">Forbidden. Authorized user does not have access to the endpoint.</respone>
        /// <respone code="404">Endpoint not found.</respone>
        /// <respone code="500">Internal Server Error.</respone>
        [Route("{endpointId?}")]
        [HttpDelete]
        [ResponseType(typeof(void))]
        [BuiltInRoleAuthorizationFilter(RolesRepository.RoleEnum.TenantAdministrator, RolesRepository.RoleEnum.EndpointGroupsCreator, RolesRepository.RoleEnum.EndpointGroupsUser)]
        [ScopeAuthorizationFilter(CC_ScopeEnum.EndpointManager)]
        public async Task<IHttpActionResult> DeleteEndpointAlarmClock(string endpointId, [FromBody] AmtAlarmClockName alarm)
        {
            // Delete checks run in this order: a null body, then model state, then the endpoint
            // id, then a blank name. Each one returns 400.
            if (alarm == null)
                return BadRequest(ExtendedError.Create(ErrorCode.MODEL_CANNOT_BE_NULL_400).ToString());

            if (!ModelState.IsValid)
                return BadRequest(WebTools.GetInvalidModelStateErrorMessage(ModelState));

            var name = alarm.Name;

            if (!this._emaUtils.IsValidEndpointId(endpointId))
                return BadRequest(ExtendedError.Create(ErrorCode.ENDPOINTID_PARAMETER_INVALID_400).ToString());

            // A name that is empty or only whitespace gets the same error code as a missing body.
            if (string.IsNullOrWhiteSpace(name))
                return BadRequest(ExtendedError.Create(ErrorCode.MODEL_CANNOT_BE_NULL_400).ToString());

            var principal = RequestContext.Principal;
            var callerInfo = _callerInfoHelper.GetCallerUserInfo(principal.Identity);
            try
            {
                var statusCode = await this._alarmClockRepository.DeleteAlarmClocks(callerInfo, endpointId, name).ConfigureAwait(false);
                // The repository returns a nullable status, and null means no alarm has that name.
                // This is reported as 400, which leaves 404 for an endpoint that was not found.
                if (statusCode == null)
                    return BadRequest(ExtendedError.Create(ErrorCode.ALARM_NOT_FOUND_400).ToString());
                if (statusCode != Endpoint.EndpointOpStatus.Success)
                    return MapStatusCodeToHttpActionResult(statusCode.Value);

                var httpCallerInfo = _emaAuditLogger.GetHttpCallerInfo(Request);
                // As with create, an audit failure leads to a 500 after the delete has already
                // succeeded.
                await _emaAuditLogger.LogAuditAsync(new EmaAuditLogEntry
                {
                    Source = LogEventSource.WebApi,
                    Action = LogEventAction.DeleteAmtAlarm,
                    TenantId = callerInfo.tenantId,
                    Uri = httpCallerInfo.Uri,
                    ResourceId = endpointId,
                    ResourceName = LogEventAction.DeleteAmtAlarm.ToString(),
                    ResourceType = LogResourceType.ENDPOINT,
                    CallerId = callerInfo.userId,
                    CallerName = callerInfo.userName,
                    CallerIpAddress = httpCallerInfo.CallerIPAddress,
                    CallerUserAgent = httpCallerInfo.CallerUserAgent,
                    Event = $"'{name}' AMT Alarm deleted",
                    ExecutionStartTimeUtc = _execStartTime,
                    ExecutionEndTimeUtc = System.DateTime.UtcNow
                }).ConfigureAwait(false);

                // 204 carries no body.
                return StatusCode(HttpStatusCode.NoContent);
            }
            catch (Exception ex)
            {
                WebApiLogger.GetNLogger(callerInfo.userId).Error(ex, $"Unexpected failure getting Alarm Clocks of an endpoint {endpointId}");
                return InternalServerError();
            }
        }

        /// <summary>
        /// Map status codes returned from repository to Http action result
        /// </summary>
        /// <param name="statusCode">Operation status code from the repository.</param>
        /// <returns>Http action result based on the status code returned form repository.</returns>
        protected IHttpActionResult MapStatusCodeToHttpActionResult(EndpointOpStatus statusCode)
        {
            // Callers pass only non-success statuses. Success or any unlisted status falls through
            // to 500.
            switch (statusCode)
            {
                case EndpointOpStatus.UserWithoutAccess: return StatusCode(HttpStatusCode.Forbidden);
                case EndpointOpStatus.NotFound: return NotFound();
                case EndpointOpStatus.InvalidEndpointId: return BadRequest(ExtendedError.Create(ErrorCode.ENDPOINTID_PARAMETER_INVALID_400).ToString());
                case EndpointOpStatus.AmtNotPresent: return BadRequest(ExtendedError.Create(ErrorCode.AMT_NOT_SUPPORTED_400).ToString());
                // The 409 cases use CreateErrorResponse so the response can carry an ExtendedError
                // body.
                case EndpointOpStatus.FwNotReady: return ResponseMessage(Request.CreateErrorResponse(HttpStatusCode.Conflict, ExtendedError.Create(ErrorCode.FW_NOT_READY_409).ToString()));
                case EndpointOpStatus.BadProvisioningState: return BadRequest(ExtendedError.Create(ErrorCode.BAD_PROVISIONING_STATE_400).ToString());
                case EndpointOpStatus.NotRoutable: return BadRequest(ExtendedError.Create(ErrorCode.ENDPOINT_NOT_ROUTABLE_400).ToString());
                case EndpointOpStatus.AlarmClockNumberLimitReached: return ResponseMessage(Request.CreateErrorResponse(HttpStatusCode.Conflict, ExtendedError.Create(ErrorCode.NUMBER_OF_AMT_ALARM_CLOCK_LIMIT_REACHED_409).ToString()));
                case EndpointOpStatus.DuplicateAlarmClockName: return ResponseMessage(Request.CreateErrorResponse(HttpStatusCode.Conflict, ExtendedError.Create(ErrorCode.AMT_ALARM_CLOCK_NAME_NOT_UNIQUE_409).ToString()));
                default: return InternalServerError();
            }
        }
    }
}
