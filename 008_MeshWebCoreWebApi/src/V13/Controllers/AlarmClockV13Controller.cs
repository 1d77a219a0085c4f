/*
 * Handles listing, creating and deleting AMT alarm clocks on one endpoint through a single route,
 * with the endpoint id as an optional path segment. Each action checks its input first, then
 * resolves the caller from the request identity and passes both to the alarm clock repository. Any
 * repository status other than Success goes through MapStatusCodeToHttpActionResult. Successful
 * creates and deletes are written to the audit log, timed from the start time captured in the
 * constructor. Any exception inside the repository block is logged against the caller's user id
 * and returned as a 500.
 */
using MeshServersCommon.code.DB;
using static MeshServersCommon.code.Globals;
using MeshServersCommon.code.Logging;
using MeshServersCommon.UserRoleSystem.Repositories;
using MeshWebCore.WebApi.Filters;
using MeshWebCore.WebApi.Frameworks.AmtApiStack.DataModels;
using MeshWebCore.WebApi.Helpers;
using MeshWebCore.WebApi.Loggers;
using System;
using System.Net.Http;
using System.Threading.Tasks;
using System.Web.Http;
using System.Web.Http.Description;
using System.Collections.Generic;
using IEmaUtils = MeshServersCommon.code.IEmaUtils;
using MeshWebCore.WebApi.V13.Models;
using MeshWebCore.WebApi.V13.Models.Repositories;
using EndpointOpStatus = MeshWebCore.WebApi.Frameworks.AmtApiStack.DataModels.Endpoint.EndpointOpStatus;
using LogResourceType = MeshServersCommon.MeshDatabase.LogResourceType;
using LogEventSource = MeshServersCommon.MeshDatabase.LogEventSource;
using LogEventAction = MeshServersCommon.MeshDatabase.LogEventAction;

namespace MeshWebCore.WebApi.V13.Controllers
{
    /// <summary>
    /// Web API controller to handle a device's AMT Alarm Clocks:
    ///     list, create and delete.
    /// </summary>
    [RouteMultiPrefix("api/v13/endpointOOBOperations/Single/AlarmClock")]
    public class AlarmClockV13Controller : ApiController
    {
        /// <summary>
        /// Used only after a successful create or delete, to record an audit entry with the
        /// caller's IP address and user agent.
        /// </summary>
        private readonly IEmaAuditLogger _emaAuditLogger;

        /// <summary>
        /// Set once in the constructor, so audit entries measure execution from controller
        /// construction rather than from entry into the action method.
        /// </summary>
        private readonly DateTime _execStartTime;

        private readonly ICallerInfoHelper _callerInfoHelper;

        private readonly IEmaUtils _emaUtils;

        private readonly IAlarmClockRepository _alarmClockRepository;

        /// <summary>
        /// Stores the injected services and stamps the execution start time that the POST and
        /// DELETE audit entries use as ExecutionStartTimeUtc.
        /// </summary>
        public AlarmClockV13Controller(ICallerInfoHelper callerInfoHelper, IEmaUtils emaUtils, IAlarmClockRepository alarmClockRepository, IEmaAuditLogger emaAuditLogger)
        {
            _callerInfoHelper = callerInfoHelper;
            _emaUtils = emaUtils;
            _alarmClockRepository = alarmClockRepository;
            _emaAuditLogger = emaAuditLogger;

            _execStartTime = DateTime.UtcNow;
        }

        /// <summary>
        /// Returns the endpoint's alarm clocks as a list. The endpoint id is validated before any
        /// caller lookup, so a malformed id costs no identity or repository work.
        /// </summary>
        [HttpGet]
        [Route("{endpointId?}")]
        [ResponseType(typeof(List<AmtAlarmClock>))]
        [ScopeAuthorizationFilter(CC_ScopeEnum.EndpointManager)]
        [BuiltInRoleAuthorizationFilter(
            RolesRepository.RoleEnum.TenantAdministrator,
            RolesRepository.RoleEnum.EndpointGroupsCreator,
            RolesRepository.RoleEnum.EndpointGroupsUser)]
        public async Task<IHttpActionResult> GetEndpointAlarmClocks(string endpointId)
        {
            // The route makes endpointId optional, so a missing segment arrives here as null and
            // is left to IsValidEndpointId to reject.
            if (!_emaUtils.IsValidEndpointId(endpointId))
            {
                return BadRequest(ExtendedError.Create(ErrorCode.ENDPOINTID_PARAMETER_INVALID_400).ToString());
            }

            var identity = RequestContext.Principal.Identity;
            var callerInfo = _callerInfoHelper.GetCallerUserInfo(identity);

            try
            {
                // Make the request to the repository.
                EndpointOpStatus opStatus = EndpointOpStatus.Success;
                // Both initial values are overwritten by the tuple deconstruction on the next
                // line; they only give the locals a definite assignment.
                List<AmtAlarmClock> fetchedAmtAlarmClockResult = null;
                (opStatus, fetchedAmtAlarmClockResult) = await _alarmClockRepository.GetAlarmClocks(callerInfo, endpointId).ConfigureAwait(false);

                // Non-success statuses are turned into the matching HTTP error before the list is
                // looked at, so the list is only read when the repository reports Success.
                if (opStatus != EndpointOpStatus.Success)
                {
                    return MapStatusCodeToHttpActionResult(opStatus);
                }

                // A Success status with a null list is still treated as firmware not ready and
                // answered with 409, the same response as the FwNotReady status.
                if (fetchedAmtAlarmClockResult == null)
                {
                    return ResponseMessage(Request.CreateErrorResponse(System.Net.HttpStatusCode.Conflict, ExtendedError.Create(ErrorCode.FW_NOT_READY_409).ToString()));
                }

                return Ok(fetchedAmtAlarmClockResult);
            }
            catch (Exception ex)
            {
                WebApiLogger.GetNLogger(callerInfo.userId)
                            .Error(ex,
                                "Unexpected failure getting Alarm Clocks of an endpoint " +
                                endpointId);
                return InternalServerError();
            }
        }

        /// <summary>
        /// Creates one alarm clock. The checks run in a fixed order: body present, endpoint id
        /// valid, model state valid, start time in UTC, start time in the future. The first failing
        /// check decides the 400 error code.
        /// </summary>
        [HttpPost]
        [Route("{endpointId?}")]
        [ResponseType(typeof(AmtAlarmClock))]
        [ScopeAuthorizationFilter(CC_ScopeEnum.EndpointManager)]
        [BuiltInRoleAuthorizationFilter(
            RolesRepository.RoleEnum.TenantAdministrator,
            RolesRepository.RoleEnum.EndpointGroupsCreator,
            RolesRepository.RoleEnum.EndpointGroupsUser)]
        public async Task<IHttpActionResult> PostEndpointAlarmClocks([FromBody]AmtAlarmClock amtAlarmClock, string endpointId)
        {
            if (amtAlarmClock == null)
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
            // The Kind is checked separately from the time itself, so a future moment sent with
            // Kind Local or Unspecified is rejected with the UTC format error before the time
            // comparison runs.
            if(amtAlarmClock.StartTime.Kind != DateTimeKind.Utc)
            {
                return BadRequest(ExtendedError.Create(ErrorCode.DATETIME_UTC_FORMAT_INVALID_400).ToString());
            }
            // The comparison is inclusive: a start time equal to the current UTC time is rejected
            // as well as one in the past.
            if(amtAlarmClock.StartTime <= DateTime.UtcNow)
            {
                return BadRequest(ExtendedError.Create(ErrorCode.AMT_ALARM_CLOCK_STARTTIME_INVALID_400).ToString());
            }

            var identity = RequestContext.Principal.Identity;
            var callerInfo = _callerInfoHelper.GetCallerUserInfo(identity);

            try
            {
                // Make the request to the repository.
                var opStatus = await _alarmClockRepository.PostAlarmClocks(callerInfo, amtAlarmClock, endpointId).ConfigureAwait(false);

                // The repository may report a reached alarm limit or a duplicate name. The mapper
                // turns those two statuses into distinct 409 responses.
                if (opStatus != EndpointOpStatus.Success)
                {
                    return MapStatusCodeToHttpActionResult(opStatus);
                }

                // Log the successful creation of an alarm clock.
                var httpCallerInfo = _emaAuditLogger.GetHttpCallerInfo(Request);
                // The audit entry is awaited inside the try block. If logging throws after the
                // alarm was set, the caller receives a 500 even though the repository call
                // succeeded.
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
                    ExecutionEndTimeUtc = DateTime.UtcNow
                }).ConfigureAwait(false);

                // Echoes the request body as received; no values come back from the repository on
                // create.
                return Ok(amtAlarmClock);
            }
            catch (Exception ex)
            {
                WebApiLogger.GetNLogger(callerInfo.userId)
                            .Error(ex,
                                "Unexpected failure setting Alarm Clocks of an endpoint " +
                                endpointId);
                return InternalServerError();
            }
        }

        /// <summary>
        /// Deletes one alarm clock, identified by the name in the request body. Here the body and
        /// model state are checked before the endpoint id, unlike the POST order.
        /// </summary>
        [HttpDelete]
        [Route("{endpointId?}")]
        [ResponseType(typeof(void))]
        [ScopeAuthorizationFilter(CC_ScopeEnum.EndpointManager)]
        [BuiltInRoleAuthorizationFilter(
            RolesRepository.RoleEnum.TenantAdministrator,
            RolesRepository.RoleEnum.EndpointGroupsCreator,
            RolesRepository.RoleEnum.EndpointGroupsUser
        )]
        public async Task<IHttpActionResult> DeleteEndpointAlarmClock(string endpointId, [FromBody] AmtAlarmClockName alarm)
        {
            if (alarm == null)
            {
                return BadRequest(ExtendedError.Create(ErrorCode.MODEL_CANNOT_BE_NULL_400).ToString());
            }
            if (!ModelState.IsValid)
            {
                return BadRequest(WebTools.GetInvalidModelStateErrorMessage(ModelState));
            }

            var alarmName = alarm.Name;

            if (!_emaUtils.IsValidEndpointId(endpointId))
            {
                return BadRequest(ExtendedError.Create(ErrorCode.ENDPOINTID_PARAMETER_INVALID_400).ToString());
            }
            // A name that is only whitespace passes model validation but is rejected here with the
            // same null-model error code as a missing body.
            if (string.IsNullOrWhiteSpace(alarmName))
            {
                return BadRequest(ExtendedError.Create(ErrorCode.MODEL_CANNOT_BE_NULL_400).ToString());
            }

            var identity = RequestContext.Principal.Identity;
            var callerInfo = _callerInfoHelper.GetCallerUserInfo(identity);

            try
            {
                // Make the request to the repository.
                var opStatus = await _alarmClockRepository.DeleteAlarmClocks(callerInfo, endpointId, alarmName).ConfigureAwait(false);
                // A null status from the repository is treated as "no alarm with that name" and
                // answered with ALARM_NOT_FOUND.
                if(!opStatus.HasValue)
                {
                    return BadRequest(ExtendedError.Create(ErrorCode.ALARM_NOT_FOUND_400).ToString());
                }
                // The nullable comparison is safe after the HasValue check, and .Value below
                // cannot throw for the same reason.
                if (opStatus != EndpointOpStatus.Success)
                {
                    return MapStatusCodeToHttpActionResult(opStatus.Value);
                }

                // Log the successful delete of an alarm clock.
                var httpCallerInfo = _emaAuditLogger.GetHttpCallerInfo(Request);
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
                    Event = $"'{alarmName}' AMT Alarm deleted",
                    ExecutionStartTimeUtc = _execStartTime,
                    ExecutionEndTimeUtc = DateTime.UtcNow
                }).ConfigureAwait(false);
                

                // A successful delete returns 204 with no body, matching the void response type.
                return StatusCode(System.Net.HttpStatusCode.NoContent);
            }
            catch (Exception ex)
            {
                WebApiLogger.GetNLogger(callerInfo.userId)
                            .Error(ex,
                                "Unexpected failure getting Alarm Clocks of an endpoint " +
                                endpointId);
                return InternalServerError();
            }
        }

        /// <summary>
        /// Map enum EndpointOpStatus to Http result
        /// </summary>
        /// <param name="statusCode">Enum to convert.</param>
        /// <returns>Http result converted from enum EndpointOpStatus</returns>
        protected IHttpActionResult MapStatusCodeToHttpActionResult(EndpointOpStatus statusCode)
        {
            // Translates each failure status into an HTTP result. Success and any status not
            // listed fall to the default 500, so callers pass only non-success values. Example:
            // AlarmClockNumberLimitReached becomes 409 with the limit error code, while
            // AmtNotPresent becomes 400.
            switch (statusCode)
            {
                case EndpointOpStatus.UserWithoutAccess:
                    return StatusCode(System.Net.HttpStatusCode.Forbidden);
                case EndpointOpStatus.NotFound:
                    return NotFound();
                case EndpointOpStatus.InvalidEndpointId:
                    return BadRequest(ExtendedError.Create(ErrorCode.ENDPOINTID_PARAMETER_INVALID_400).ToString());
                case EndpointOpStatus.AmtNotPresent:
                    return BadRequest(ExtendedError.Create(ErrorCode.AMT_NOT_SUPPORTED_400).ToString());
                case EndpointOpStatus.FwNotReady:
                    // The 409 cases build the response from Request.CreateErrorResponse, so this
                    // mapper depends on the controller's current Request being set.
                    return ResponseMessage(Request.CreateErrorResponse(System.Net.HttpStatusCode.Conflict, ExtendedError.Create(ErrorCode.FW_NOT_READY_409).ToString()));
                case EndpointOpStatus.BadProvisioningState:
                    return BadRequest(ExtendedError.Create(ErrorCode.BAD_PROVISIONING_STATE_400).ToString());
                case EndpointOpStatus.NotRoutable:
                    return BadRequest(ExtendedError.Create(ErrorCode.ENDPOINT_NOT_ROUTABLE_400).ToString());
                case EndpointOpStatus.AlarmClockNumberLimitReached:
                    return ResponseMessage(Request.CreateErrorResponse(System.Net.HttpStatusCode.Conflict, ExtendedError.Create(ErrorCode.NUMBER_OF_AMT_ALARM_CLOCK_LIMIT_REACHED_409).ToString()));
                case EndpointOpStatus.DuplicateAlarmClockName:
                    return ResponseMessage(Request.CreateErrorResponse(System.Net.HttpStatusCode.Conflict, ExtendedError.Create(ErrorCode.AMT_ALARM_CLOCK_NAME_NOT_UNIQUE_409).ToString()));
                default:
                    return InternalServerError();
            }
        }
    }
}
