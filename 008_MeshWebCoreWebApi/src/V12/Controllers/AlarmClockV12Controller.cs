/*
 * Exposes reading, setting and deleting AMT alarm clocks on a single endpoint over HTTP, and hands
 * the device work to the alarm clock repository. Each action first validates its input: body
 * present, endpoint id format, model state, and for posts a UTC start time in the future. It then
 * resolves the caller and calls the repository, which reports an EndpointOpStatus.
 * MapStatusCodeToHttpActionResult turns each non-success status into a 403, 404, 400, 409 or 500.
 * Successful writes are audited with the constructor's timestamp as start time. Unexpected
 * exceptions are logged per user and return 500.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Security.Principal;
using System.Threading.Tasks;
using System.Web.Http;
using System.Web.Http.Description;
using MeshServersCommon.code;
using static MeshServersCommon.code.Globals;
using MeshServersCommon.code.Logging;
using MeshServersCommon.UserRoleSystem.Repositories;
using MeshWebCore.WebApi.Frameworks.AmtApiStack.DataModels;
using static MeshWebCore.WebApi.Frameworks.AmtApiStack.DataModels.Endpoint;
using MeshWebCore.WebApi.Filters;
using MeshWebCore.WebApi.Helpers;
using MeshWebCore.WebApi.Loggers;
using MeshWebCore.WebApi.V12.Models.Repositories;
using static MeshServersCommon.MeshDatabase;

namespace MeshWebCore.WebApi.V12.Controllers
{
    [RouteMultiPrefix("api/v12/endpointOOBOperations/Single/AlarmClock")]
    public class AlarmClockV12Controller : ApiController
    {
        private readonly IEmaAuditLogger _emaAuditLogger;
        /// <summary>
        /// Captured once in the constructor, so audit entries measure duration from controller
        /// creation, which includes the input validation done before the repository call.
        /// </summary>
        private readonly DateTime _execStartTime;
        private readonly ICallerInfoHelper _callerInfoHelper;
        private readonly IEmaUtils _emaUtils;
        private readonly IAlarmClockRepository _alarmClockRepository;

        /// <summary>
        /// AlarmClockV12Controller constructor
        /// </summary>
        /// <param name="callerInfoHelper">ICallerInfoHelper object instance, resolved by DI container</param>
        /// <param name="emaUtils">IEmaUtils object instance, resolved by DI container</param>
        /// <param name="alarmClockRepository">IAlarmClockRepository object instance, resolved by DI container</param>
        /// <param name="emaAuditLogger">IEmaAuditLogger object instance, resolved by DI container</param>
        public AlarmClockV12Controller(ICallerInfoHelper callerInfoHelper, IEmaUtils emaUtils, IAlarmClockRepository alarmClockRepository, IEmaAuditLogger emaAuditLogger)
        {
            _callerInfoHelper = callerInfoHelper;
            _emaUtils = emaUtils;
            _alarmClockRepository = alarmClockRepository;
            _emaAuditLogger = emaAuditLogger;
            // Execution start is fixed here rather than in each action, so every audit entry from
            // this instance shares it.
            _execStartTime = DateTime.UtcNow;
        }

        /// <summary>
        /// Retrieves the Alarm Clocks from an AMT platform.
        /// </summary>
        /// <param name="endpointId" example="fc719bea-23d0-4b87-8060-475b9edce8e3">The UUID of the AMT platform.</param>
        /// <response code="200">Type: <see cref="List{T}"/> of <see cref="AmtAlarmClock"/></response>
        [Route("{endpointId?}")]
        [HttpGet]
        [ResponseType(typeof(List<AmtAlarmClock>))]
        [BuiltInRoleAuthorizationFilter(RolesRepository.RoleEnum.TenantAdministrator, RolesRepository.RoleEnum.EndpointGroupsCreator, RolesRepository.RoleEnum.EndpointGroupsUser)]
        [ScopeAuthorizationFilter(CC_ScopeEnum.EndpointManager)]
        [Obsolete]
        public async Task<IHttpActionResult> GetEndpointAlarmClocks(string endpointId)
        {
            // The endpoint id is optional in the route; a missing or malformed id is rejected here
            // with 400 before any caller lookup or repository call.
            if (!_emaUtils.IsValidEndpointId(endpointId))
            {
                return BadRequest(ExtendedError.Create(ErrorCode.ENDPOINTID_PARAMETER_INVALID_400).ToString());
            }

            IIdentity callerIdentity = RequestContext.Principal.Identity;
            CallerUserInfo callerInfo = this._callerInfoHelper.GetCallerUserInfo(callerIdentity);

            try
            {
                // The repository returns both a status and the list; the status is checked first
                // because the list is only meaningful on Success.
                var (status, alarmList) = await _alarmClockRepository.GetAlarmClocks(callerInfo, endpointId).ConfigureAwait(false);

                if (status != EndpointOpStatus.Success)
                {
                    return MapStatusCodeToHttpActionResult(status);
                }

                // A Success status with no list gets the same 409 firmware-not-ready answer that
                // FwNotReady gets from the mapper; an empty but non-null list is still returned as
                // 200.
                if (alarmList == null)
                {
                    return ResponseMessage(Request.CreateErrorResponse(HttpStatusCode.Conflict, ExtendedError.Create(ErrorCode.FW_NOT_READY_409).ToString()));
                }

                return Ok(alarmList);
            }
            catch (Exception ex)
            {
                WebApiLogger.GetNLogger(callerInfo.userId).Error(ex, "Unexpected failure getting Alarm Clocks of an endpoint " + endpointId);
                return InternalServerError();
            }
        }

        /// <summary>
        /// Pushes an Alarm Clock to an AMT platform.
        /// </summary>
        /// <param name="endpointId" example="fc719bea-23d0-4b87-8060-475b9edce8e3">The UUID of the AMT platform.</param>
        /// <param name="amtAlarmClock" example='{"Name":"alarm_clock_name", "Literal": {"Seconds":0,"Minutes":36,"Hours":19,"DayOfMonth":6,"Month":12,"Year":2021}, "SuppressPreShutdown": false, "StartTime": "2021-12-06T18:36:00", "PreferredHardwareAlarmNoticeInterval": "P0Y0M0DT0H0M0S" }'>The Alarm Clock data.</param>
        /// <response code="200">Type: <see cref="AmtAlarmClock"/></response>
        [Route("{endpointId?}")]
        [HttpPost]
        [ResponseType(typeof(AmtAlarmClock))]
        [BuiltInRoleAuthorizationFilter(RolesRepository.RoleEnum.TenantAdministrator, RolesRepository.RoleEnum.EndpointGroupsCreator, RolesRepository.RoleEnum.EndpointGroupsUser)]
        [ScopeAuthorizationFilter(CC_ScopeEnum.EndpointManager)]
        [Obsolete]
        public async Task<IHttpActionResult> PostEndpointAlarmClocks([FromBody] AmtAlarmClock amtAlarmClock, string endpointId)
        {
            // Validation order decides which error a bad request sees: a missing body is reported
            // before a bad endpoint id, and both before model-state errors.
            if (amtAlarmClock is null)
            {
                return BadRequest(ExtendedError.Create(ErrorCode.MODEL_CANNOT_BE_NULL_400).ToString());
            }

            if (!_emaUtils.IsValidEndpointId(endpointId))
            {
                return BadRequest(ExtendedError.Create(ErrorCode.ENDPOINTID_PARAMETER_INVALID_400).ToString());
            }

            if (!ModelState.IsValid)
            {
                return BadRequest(WebTools.GetInvalidModelStateErrorMessage(ModelState));
            }

            // StartTime must carry DateTimeKind.Utc; a value whose Kind is Local or Unspecified is
            // rejected here even when its clock time lies in the future.
            if (amtAlarmClock.StartTime.Kind != DateTimeKind.Utc)
            {
                return BadRequest(ExtendedError.Create(ErrorCode.DATETIME_UTC_FORMAT_INVALID_400).ToString());
            }
            // Compared with the current UTC time, so a start equal to now or earlier fails; for
            // example a start one second in the past returns 400.
            if (amtAlarmClock.StartTime <= DateTime.UtcNow)
            {
                return BadRequest(ExtendedError.Create(ErrorCode.AMT_ALARM_CLOCK_STARTTIME_INVALID_400).ToString());
            }

            IIdentity callerIdentity = RequestContext.Principal.Identity;
            CallerUserInfo callerInfo = _callerInfoHelper.GetCallerUserInfo(callerIdentity);

            try
            {
                // On a non-success status the mapper's answer is returned and nothing is audited.
                EndpointOpStatus status = await _alarmClockRepository.PostAlarmClocks(callerInfo, amtAlarmClock, endpointId).ConfigureAwait(false);

                if (status != EndpointOpStatus.Success)
                {
                    return MapStatusCodeToHttpActionResult(status);
                }

                // Request details are gathered only after the repository reports success, so
                // failed posts leave no audit entry.
                HttpCallerInfo httpCallerInfo = _emaAuditLogger.GetHttpCallerInfo(Request);

                //Log the audit action:
                await _emaAuditLogger.LogAuditAsync(new EmaAuditLogEntry()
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
                    ExecutionEndTimeUtc = DateTime.UtcNow
                })
                .ConfigureAwait(false);

                // Echoes the request body back; nothing from the repository is added to the
                // response.
                return Ok(amtAlarmClock);
            }
            catch (Exception ex)
            {
                WebApiLogger.GetNLogger(callerInfo.userId).Error(ex, "Unexpected failure setting Alarm Clocks of an endpoint " + endpointId);
                return InternalServerError();
            }
        }

        /// <summary>
        /// Deletes an Alarm Clock from an AMT platform.
        /// </summary>
        /// <param name="endpointId" example="fc719bea-23d0-4b87-8060-475b9edce8e3">The UUID of the AMT platform.</param>
        /// <param name="alarm" example='{"Name":"alarm_clock_name"}'>The Alarm Clock name.</param>
        /// <response code="204"></response>
        [Route("{endpointId?}")]
        [HttpDelete]
        [ResponseType(typeof(void))]
        [BuiltInRoleAuthorizationFilter(RolesRepository.RoleEnum.TenantAdministrator, RolesRepository.RoleEnum.EndpointGroupsCreator, RolesRepository.RoleEnum.EndpointGroupsUser)]
        [ScopeAuthorizationFilter(CC_ScopeEnum.EndpointManager)]
        [Obsolete]
        public async Task<IHttpActionResult> DeleteEndpointAlarmClock(string endpointId, [FromBody] AmtAlarmClockName alarm)
        {
            // The null-body check runs before ModelState so a missing body gets the null-model
            // error instead of a model-state message.
            if (alarm is null)
            {
                return BadRequest(ExtendedError.Create(ErrorCode.MODEL_CANNOT_BE_NULL_400).ToString());
            }

            if (!ModelState.IsValid)
            {
                return BadRequest(WebTools.GetInvalidModelStateErrorMessage(ModelState));
            }

            string name = alarm.Name;

            if (!_emaUtils.IsValidEndpointId(endpointId))
            {
                return BadRequest(ExtendedError.Create(ErrorCode.ENDPOINTID_PARAMETER_INVALID_400).ToString());
            }

            // An empty or whitespace-only name gives the same null-model error as a missing body.
            if (string.IsNullOrWhiteSpace(name))
            {
                return BadRequest(ExtendedError.Create(ErrorCode.MODEL_CANNOT_BE_NULL_400).ToString());
            }

            IIdentity callerIdentity = RequestContext.Principal.Identity;
            CallerUserInfo callerInfo = _callerInfoHelper.GetCallerUserInfo(callerIdentity);

            try
            {
                // The nullable status carries one extra outcome: null means no alarm with this
                // name was found.
                EndpointOpStatus? status = await _alarmClockRepository.DeleteAlarmClocks(callerInfo, endpointId, name).ConfigureAwait(false);

                // A missing alarm answers 400 with its own error code, not the 404 that the mapper
                // gives for NotFound.
                if (status == null)
                {
                    return BadRequest(ExtendedError.Create(ErrorCode.ALARM_NOT_FOUND_400).ToString());
                }

                // status is known to be non-null here, so reading Value cannot throw.
                if (status != EndpointOpStatus.Success)
                {
                    return MapStatusCodeToHttpActionResult(status.Value);
                }

                HttpCallerInfo httpCallerInfo = _emaAuditLogger.GetHttpCallerInfo(Request);

                //Log the audit action:
                await _emaAuditLogger.LogAuditAsync(new EmaAuditLogEntry()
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
                    ExecutionEndTimeUtc = DateTime.UtcNow
                })
                .ConfigureAwait(false);

                // Success answers 204 with no body, matching the void response type declared on
                // the action.
                return StatusCode(HttpStatusCode.NoContent);
            }
            catch (Exception ex)
            {
                WebApiLogger.GetNLogger(callerInfo.userId).Error(ex, "Unexpected failure getting Alarm Clocks of an endpoint " + endpointId);
                return InternalServerError();
            }
        }

        /// <summary>
        /// Maps disparate status code into appropriated HTTP action result.
        /// </summary>
        /// <param name="statusCode"><see cref="EndpointOpStatus"/> from inner layers.</param>
        /// <returns>An <see cref="IHttpActionResult"/> that maps to the specific <see cref="EndpointOpStatus"/> input code.</returns>
        protected IHttpActionResult MapStatusCodeToHttpActionResult(EndpointOpStatus statusCode)
        {
            // Statuses without a case here, Success included, fall through to 500. The three 409
            // answers are built with CreateErrorResponse because ApiController's Conflict helper
            // takes no content. For example, DuplicateAlarmClockName gives 409 carrying the
            // name-not-unique error.
            switch (statusCode)
            {
                case EndpointOpStatus.UserWithoutAccess:
                    return StatusCode(HttpStatusCode.Forbidden);
                case EndpointOpStatus.NotFound:
                    return NotFound();
                case EndpointOpStatus.InvalidEndpointId:
                    return BadRequest(ExtendedError.Create(ErrorCode.ENDPOINTID_PARAMETER_INVALID_400).ToString());
                case EndpointOpStatus.AmtNotPresent:
                    return BadRequest(ExtendedError.Create(ErrorCode.AMT_NOT_SUPPORTED_400).ToString());
                case EndpointOpStatus.FwNotReady:
                    return ResponseMessage(Request.CreateErrorResponse(HttpStatusCode.Conflict, ExtendedError.Create(ErrorCode.FW_NOT_READY_409).ToString()));
                case EndpointOpStatus.BadProvisioningState:
                    return BadRequest(ExtendedError.Create(ErrorCode.BAD_PROVISIONING_STATE_400).ToString());
                case EndpointOpStatus.NotRoutable:
                    return BadRequest(ExtendedError.Create(ErrorCode.ENDPOINT_NOT_ROUTABLE_400).ToString());
                case EndpointOpStatus.AlarmClockNumberLimitReached:
                    return ResponseMessage(Request.CreateErrorResponse(HttpStatusCode.Conflict, ExtendedError.Create(ErrorCode.NUMBER_OF_AMT_ALARM_CLOCK_LIMIT_REACHED_409).ToString()));
                case EndpointOpStatus.DuplicateAlarmClockName:
                    return ResponseMessage(Request.CreateErrorResponse(HttpStatusCode.Conflict, ExtendedError.Create(ErrorCode.AMT_ALARM_CLOCK_NAME_NOT_UNIQUE_409).ToString()));
                default:
                    return InternalServerError();
            }
        }
    }
}
