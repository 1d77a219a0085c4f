using System;
using System.Net;
using System.Net.Http;
using System.Security.Principal;
using System.Threading.Tasks;
using System.Web.Http;
using System.Web.Http.Description;
using MeshServersCommon.code;
using static MeshServersCommon.code.Globals;
using MeshServersCommon.code.Logging;
using static MeshServersCommon.MeshDatabase;
using MeshServersCommon.UserRoleSystem.Repositories;
using MeshWebCore.WebApi.Filters;
using MeshWebCore.WebApi.Frameworks.AmtApiStack.DataModels;
using MeshWebCore.WebApi.Helpers;
using MeshWebCore.WebApi.Loggers;
using MeshWebCore.WebApi.V12.Models;
using MeshWebCore.WebApi.V12.Models.Repositories;

namespace MeshWebCore.WebApi.V12.Controllers
{
    /// <summary>
    /// Single-endpoint Secure Erase actions. Every action needs Admin scope and one of the three
    /// scoped Secure Erase roles. The authorization filters run before the action body, so the body
    /// only checks input and maps repository results.
    /// </summary>
    [RouteMultiPrefix("api/v12/endpointOOBOperations/Single/SecureErase")]
    public class SecureEraseV12Controller : ApiController
    {
        private readonly IRemoteEraseRepository _remoteEraseRepository;
        private readonly ICallerInfoHelper _callerInfoHelper;
        private readonly IEmaUtils _emaUtils;
        private readonly IEmaAuditLogger _emaAuditLogger;
        /// <summary>
        /// Access requirement handed to the status lookup. It is built once per controller
        /// instance, and only the status read passes it; Start and Clear do not.
        /// </summary>
        private readonly AccessRights _accessRightsWithSecureEraseAccess = new AccessRights(false) { HasSecureEraseAccess = true };

        public SecureEraseV12Controller(IRemoteEraseRepository remoteEraseRepository, ICallerInfoHelper callerInfoHelper, IEmaUtils emaUtils, IEmaAuditLogger emaAuditLogger)
        {
            _remoteEraseRepository = remoteEraseRepository;
            _callerInfoHelper = callerInfoHelper;
            _emaUtils = emaUtils;
            _emaAuditLogger = emaAuditLogger;
        }

        /// <summary>
        /// Returns RE status for endpoint
        /// </summary>
        /// <param name="endpointId">ID of endpoint to check status for</param>
        /// <response code="200">Success. Returns Secure Erase status.</response>
        /// <response code="400">Bad request - invalid parameter format or invalid user AMT version (&lt;v14) or invalid AMT provisioning state (not Admin).</response>
        /// <response code="401">Unauthorized - No/invalid authorization header OR admin not authenticated by EMA.</response>
        /// <response code="403">Forbidden - User not allowed to execute given request because lack of access rights OR multi-level authentication process is not completed.</response>
        /// <response code="404">Not found. Endpoint not known to the system.</response>
        /// <response code="409">Firmware not ready (in process of being updated).</response>
        /// <response code="500">Internal Server Error - unexpected failure including intermittent database / EF issues.</response>
        [Obsolete]
        [RouteAttribute("{endpointId?}/status")]
        [HttpGet]
        [ResponseType(typeof(BiosBootStatus))]
        [ScopeAuthorizationFilter(CC_ScopeEnum.EndpointManager)]
        [BuiltInRoleAuthorizationFilter(RolesRepository.RoleEnum.TenantAdministrator, RolesRepository.RoleEnum.EndpointGroupsCreator, RolesRepository.RoleEnum.EndpointGroupsUser)]
        public async Task<IHttpActionResult> GetSecureEraseStatus(string endpointId = null)
        {
            // The endpoint id is optional in the route, so a request without an id reaches this
            // check and gets a 400 instead of a route miss.
            if (!_emaUtils.IsValidEndpointId(endpointId))
            {
                return BadRequest(ExtendedError.Create(ErrorCode.ENDPOINTID_PARAMETER_INVALID_400).ToString());
            }

            var identity = User.Identity;
            var callerInfo = _callerInfoHelper.GetCallerUserInfo(identity);

            try
            {
                // Code after this await may run without the ASP.NET request context. It must only
                // use controller members such as Request and local values, not
                // HttpContext.Current.
                var (status, bootStatus) = await _remoteEraseRepository.GetBootStatus(callerInfo, endpointId, _accessRightsWithSecureEraseAccess).ConfigureAwait(false);

                // Any non-success status is mapped before bootStatus is looked at, so bootStatus
                // is never read on failure.
                if (status != RemoteEraseStatus.Success)
                {
                    return MapStatusCodeToHttpActionResult(status);
                }

                // A successful lookup with no boot status gets the same 409 firmware-not-ready
                // response as the FwNotReady status.
                if (bootStatus == null)
                {
                    return ResponseMessage(Request.CreateErrorResponse(HttpStatusCode.Conflict, ExtendedError.Create(ErrorCode.FW_NOT_READY_409).ToString()));
                }

                return Ok(bootStatus);
            }
            catch (Exception e)
            {
                // Only unexpected exceptions reach this log. Known failures come back as status
                // values and are mapped above.
                WebApiLogger.GetNLogger(callerInfo.userId).Error(e, "Unexpected failure getting Secure Erase status of an endpoint " + endpointId);
                return InternalServerError();
            }
        }

        /// <summary>
        /// Invokes RE-Start action on AMT.
        /// </summary>
        /// <param name="driveMasterPassword">Drive Master Password</param>
        /// <param name="endpointId">ID of endpoint to start Secure Erase on</param>
        /// <response code="204">Success. Returns status indicating Secure Erase action was successfully completed in AMT FW.</response>
        /// <response code="400">Bad request - invalid parameter format, invalid user AMT version (&lt;v14), invalid AMT provisioning state (not Admin), AMT operation failed by FW.</response>
        /// <response code="401">Unauthorized - No/invalid authorization header OR admin not authenticated by EMA.</response>
        /// <response code="403">Forbidden - User not allowed to execute given request because lack of access rights OR multi-level authentication process is not completed.</response>
        /// <response code="404">Not found. Endpoint not known to the system.</response>
        /// <response code="409">Firmware not ready (in process of being updated). The client should retry after a while.</response>
        /// <response code="500">Internal Server Error - unexpected failure including intermittent database / EF issues.</response>
        [Obsolete]
        [RouteAttribute("{endpointId?}/start")]
        [ScopeAuthorizationFilter(CC_ScopeEnum.EndpointManager)]
        [BuiltInRoleAuthorizationFilter(RolesRepository.RoleEnum.TenantAdministrator, RolesRepository.RoleEnum.EndpointGroupsCreator, RolesRepository.RoleEnum.EndpointGroupsUser)]
        [HttpPost]
        [ResponseType(typeof(void))]
        public async Task<IHttpActionResult> StartSecureErase(DriveMasterPassword driveMasterPassword, string endpointId = null)
        {
            // Checks run in this order: endpoint id, missing body, then model attributes. Each
            // returns 400 with its own error.
            if (!_emaUtils.IsValidEndpointId(endpointId))
            {
                return BadRequest(ExtendedError.Create(ErrorCode.ENDPOINTID_PARAMETER_INVALID_400).ToString());
            }

            // The body is null when it is absent or cannot be bound. It is checked on its own
            // because ModelState can still be valid without a body.
            if (driveMasterPassword == null)
            {
                return BadRequest(ExtendedError.Create(ErrorCode.MODEL_CANNOT_BE_NULL_400).ToString());
            }

            if (!ModelState.IsValid)
            {
                return BadRequest(WebTools.GetInvalidModelStateErrorMessage(ModelState));
            }

            // Taken after validation, so rejected requests never produce a timing or an audit
            // record.
            var execTimeStartUtc = DateTime.UtcNow;

            var identity = User.Identity;
            var callerInfo = _callerInfoHelper.GetCallerUserInfo(identity);
            var httpCallerInfo = _emaAuditLogger.GetHttpCallerInfo(Request);

            try
            {
                // The password is passed on as given and is not copied into the audit entry or any
                // log message in this action.
                var status = await _remoteEraseRepository.StartSecureErase(callerInfo, endpointId, driveMasterPassword.Password);

                // Built whatever status came back, so failed start attempts are audited as well as
                // successful ones.
                var auditLogEntry = new EmaAuditLogEntry
                {
                    Source = LogEventSource.WebApi,
                    Action = LogEventAction.StartSecureErase,
                    TenantId = callerInfo.tenantId,
                    Uri = httpCallerInfo.Uri,

                    ResourceId = endpointId,
                    ResourceName = LogEventAction.StartSecureErase.ToString(),
                    ResourceType = LogResourceType.ENDPOINT,

                    CallerId = callerInfo.userId,
                    CallerName = callerInfo.userName,
                    CallerIpAddress = httpCallerInfo.CallerIPAddress,
                    CallerUserAgent = httpCallerInfo.CallerUserAgent,
                    Event = "Start Secure Erase",

                    ExecutionStartTimeUtc = execTimeStartUtc,
                    ExecutionEndTimeUtc = DateTime.UtcNow
                };

                // Inside the try: if writing the audit entry throws, the caller gets 500 even when
                // the repository already reported success.
                await _emaAuditLogger.LogAuditAsync(auditLogEntry);

                // The status is checked only after auditing. Success is 204 with no body.
                return status != RemoteEraseStatus.Success ? MapStatusCodeToHttpActionResult(status) : StatusCode(HttpStatusCode.NoContent);
            }
            catch (Exception e)
            {
                WebApiLogger.GetNLogger(callerInfo.userId).Error(e, "Unexpected failure starting secure erase " + endpointId);
                return InternalServerError();
            }
        }

        /// <summary>
        /// Invokes RE-Clear action on AMT.
        /// </summary>
        /// <param name="endpointId">Endpoint ID to clear Secure Erase on</param>
        /// <response code="204">Success. Returns status indicating Secure Erase was successfully stopped in AMT FW.</response>
        /// <response code="400">Bad request - invalid parameter format, invalid user AMT version (&lt;v14), invalid AMT provisioning state (not Admin), AMT operation failed by FW.</response>
        /// <response code="401">Unauthorized - No/invalid authorization header OR admin not authenticated by EMA.</response>
        /// <response code="403">Forbidden - User not allowed to execute given request because lack of access rights OR multi-level authentication process is not completed.</response>
        /// <response code="404">Not found. Endpoint not known to the system.</response>
        /// <response code="409">The operation failed and is being retried.</response>
        /// <response code="500">Internal Server Error - unexpected failure including intermittent database / EF issues.</response>
        [Obsolete]
        [RouteAttribute("{endpointId?}/clear")]
        [ResponseType(typeof(RemoteEraseStatus))]
        [ScopeAuthorizationFilter(CC_ScopeEnum.EndpointManager)]
        [BuiltInRoleAuthorizationFilter(RolesRepository.RoleEnum.TenantAdministrator, RolesRepository.RoleEnum.EndpointGroupsCreator, RolesRepository.RoleEnum.EndpointGroupsUser)]
        [HttpPost]
        public async Task<IHttpActionResult> ClearSecureErase(string endpointId = null)
        {
            // Unlike Start, the start time is taken before the id check.
            var execTimeStartUtc = DateTime.UtcNow;

            if (!_emaUtils.IsValidEndpointId(endpointId))
            {
                return BadRequest(ExtendedError.Create(ErrorCode.ENDPOINTID_PARAMETER_INVALID_400).ToString());
            }

            var identity = User.Identity;
            var callerInfo = _callerInfoHelper.GetCallerUserInfo(identity);
            var httpCallerInfo = _emaAuditLogger.GetHttpCallerInfo(Request);

            try
            {
                var status = await _remoteEraseRepository.ClearErase(callerInfo, endpointId);

                // Failed clears return here before the audit entry is built, so only successful
                // clears are audited. Start audits every attempt.
                if (status != RemoteEraseStatus.Success)
                {
                    return MapStatusCodeToHttpActionResult(status);
                }

                var auditLogEntry = new EmaAuditLogEntry
                {
                    Source = LogEventSource.WebApi,
                    Action = LogEventAction.ResetBootSettings,
                    TenantId = callerInfo.tenantId,
                    Uri = httpCallerInfo.Uri,

                    ResourceId = endpointId,
                    ResourceName = LogEventAction.ResetBootSettings.ToString(),
                    ResourceType = LogResourceType.ENDPOINT,

                    CallerId = callerInfo.userId,
                    CallerName = callerInfo.userName,
                    CallerIpAddress = httpCallerInfo.CallerIPAddress,
                    CallerUserAgent = httpCallerInfo.CallerUserAgent,
                    Event = "Clear BootSettings",

                    ExecutionStartTimeUtc = execTimeStartUtc,
                    ExecutionEndTimeUtc = DateTime.UtcNow
                };

                await _emaAuditLogger.LogAuditAsync(auditLogEntry);

                return StatusCode(HttpStatusCode.NoContent);
            }
            catch (Exception e)
            {
                WebApiLogger.GetNLogger(callerInfo.userId).Error(e, "Unexpected failure getting Secure Erase status of an endpoint " + endpointId);
                return InternalServerError();
            }
        }

        /// <summary>
        /// Maps non-success repository outcomes to HTTP results. Success has no case and would fall
        /// through to 500, so callers must handle Success first. Any status without a case,
        /// including values added to the enum later, also gives 500.
        /// </summary>
        protected IHttpActionResult MapStatusCodeToHttpActionResult(RemoteEraseStatus statusCode)
        {
            switch (statusCode)
            {
                case RemoteEraseStatus.InvalidEndpointId:
                {
                    return BadRequest(ExtendedError.Create(ErrorCode.ENDPOINTID_PARAMETER_INVALID_400).ToString());
                }
                case RemoteEraseStatus.UserWithoutAccess:
                {
                    // A bare 403 with no error body, unlike the other cases.
                    return StatusCode(HttpStatusCode.Forbidden);
                }
                case RemoteEraseStatus.AmtNotPresent:
                {
                    return BadRequest(ExtendedError.Create(ErrorCode.AMT_NOT_SUPPORTED_400).ToString());
                }
                case RemoteEraseStatus.NotFound:
                {
                    return NotFound();
                }
                case RemoteEraseStatus.FwNotReady:
                {
                    // Same 409 body as a successful status read that returned no boot status.
                    return ResponseMessage(Request.CreateErrorResponse(HttpStatusCode.Conflict, ExtendedError.Create(ErrorCode.FW_NOT_READY_409).ToString()));
                }
                case RemoteEraseStatus.BadProvisioningState:
                {
                    return BadRequest(ExtendedError.Create(ErrorCode.BAD_PROVISIONING_STATE_400).ToString());
                }
                case RemoteEraseStatus.NotRoutable:
                {
                    return BadRequest(ExtendedError.Create(ErrorCode.ENDPOINT_NOT_ROUTABLE_400).ToString());
                }
                case RemoteEraseStatus.RseFailed:
                {
                    return BadRequest(ExtendedError.Create(ErrorCode.START_OPERATION_FAILED_400).ToString());
                }
                case RemoteEraseStatus.UserConsentConflict:
                {
                    return ResponseMessage(Request.CreateErrorResponse(HttpStatusCode.Conflict, ExtendedError.Create(ErrorCode.USER_CONSENT_CONFLICT_409).ToString()));
                }
                case RemoteEraseStatus.FeatureNotSupported:
                {
                    return BadRequest(ExtendedError.Create(ErrorCode.FEATURE_NOT_SUPPORTED_ON_ENDPOINT_400).ToString());
                }
                case RemoteEraseStatus.ServiceNotAllowed:
                {
                    return BadRequest(ExtendedError.Create(ErrorCode.POWER_OP_NOT_SUPPORTED_400).ToString());
                }
                default:
                {
                    return InternalServerError();
                }
            }
        }
    }
}
