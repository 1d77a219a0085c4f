/*
 * Serves three routes for single-endpoint secure erase: reading the endpoint's boot status,
 * starting an erase with a drive master password, and clearing the erase. Each action first checks
 * the endpoint id through `_emaUtils`, then resolves the caller from the request principal and
 * passes it to `IRemoteEraseRepository`. A repository result other than `RemoteEraseStatus.Ok` is
 * turned into an HTTP response by `MapStatusCodeToHttpActionResult`. Start and clear also write an
 * audit entry through `IEmaAuditLogger`, stamped with start and end times in UTC. Unexpected
 * exceptions are logged under the caller's user id and returned as a bare 500.
 */
using System;
using System.Net;
using System.Net.Http;
using System.Security.Principal;
using System.Threading.Tasks;
using System.Web.Http;
using System.Web.Http.Description;
using MeshServersCommon.code;
using MeshServersCommon.code.Logging;
using MeshServersCommon.UserRoleSystem.Repositories;
using static MeshServersCommon.MeshDatabase;
using MeshWebCore.WebApi.Filters;
using MeshWebCore.WebApi.Frameworks.AmtApiStack.DataModels;
using MeshWebCore.WebApi.Loggers;
using MeshWebCore.WebApi.V13.Models;
using MeshWebCore.WebApi.V13.Models.Repositories;
using MeshWebCore.WebApi.Helpers;
using MeshWebCore.WebApi.Models;

namespace MeshWebCore.WebApi.V13.Controllers
{

    /// <summary>
    /// Every action route makes `{endpointId?}` optional and defaults the parameter to null. A
    /// request without the segment therefore still reaches the action and gets the invalid-id 400,
    /// not a routing 404.
    /// </summary>
    [RouteMultiPrefix("api/v13/endpointOOBOperations/Single/SecureErase")]
    public class SecureEraseV13Controller : ApiController
    {
        private readonly IRemoteEraseRepository _remoteEraseRepository;
        private readonly ICallerInfoHelper _callerInfoHelper;
        private readonly IEmaUtils _emaUtils;
        private readonly IEmaAuditLogger _emaAuditLogger;
        /// <summary>
        /// One instance per controller with only `HasSecureEraseAccess` set after construction. It
        /// is handed to the status query as the rights to check; start and clear do not pass it.
        /// </summary>
        private readonly AccessRights _accessRightsWithSecureEraseAccess = new AccessRights(false) { HasSecureEraseAccess = true };

        /// <summary>
        /// Only stores the four collaborators; no request work happens at construction.
        /// </summary>
        public SecureEraseV13Controller(
            IRemoteEraseRepository remoteEraseRepository,
            ICallerInfoHelper callerInfoHelper,
            IEmaUtils emaUtils,
            IEmaAuditLogger emaAuditLogger)
        {
            _remoteEraseRepository = remoteEraseRepository;
            _callerInfoHelper = callerInfoHelper;
            _emaUtils = emaUtils;
            _emaAuditLogger = emaAuditLogger;
        }

        // GET api/v13/endpointOOBOperations/Single/SecureErase/{endpointId}/status
        [ResponseType(typeof(BiosBootStatus))]
        [Route("{endpointId?}/status")]
        [HttpGet]
        [BuiltInRoleAuthorizationFilter(RolesRepository.RoleEnum.TenantAdministrator, RolesRepository.RoleEnum.EndpointGroupsCreator, RolesRepository.RoleEnum.EndpointGroupsUser)]
        [ScopeAuthorizationFilter(MeshServersCommon.code.Globals.CC_ScopeEnum.EndpointManager)]
        public async Task<IHttpActionResult> GetSecureEraseStatus(string endpointId = null)
        {
            // Runs before the identity is read, so a missing or malformed id is rejected without
            // any caller lookup or repository call.
            if (!_emaUtils.IsValidEndpointId(endpointId))
            {
                return BadRequest(ExtendedError.Create(ErrorCode.ENDPOINTID_PARAMETER_INVALID_400).ToString());
            }

            IIdentity identity = RequestContext.Principal.Identity;

            // Resolved outside the `try`, so an exception here escapes this method's handler. The
            // catch block also depends on `callerInfo` for the logger's user id.
            CallerUserInfo callerInfo = _callerInfoHelper.GetCallerUserInfo(identity);

            try
            {
                // The repository returns a pair: a status code and a boot status that may be null.
                var result = await _remoteEraseRepository.GetBootStatus(callerInfo, endpointId, _accessRightsWithSecureEraseAccess).ConfigureAwait(false);

                (RemoteEraseStatus statusCode, BiosBootStatus bootStatus) = result;

                // For example, `FwNotReady` becomes a 409 and `UserWithoutAccess` becomes a 403.
                if (statusCode != RemoteEraseStatus.Ok)
                {
                    return MapStatusCodeToHttpActionResult(statusCode);
                }

                // An `Ok` status with no boot status gives the same 409 `FW_NOT_READY` body that
                // the mapper produces for `FwNotReady`.
                if (bootStatus == null)
                {
                    return ResponseMessage(Request.CreateErrorResponse(HttpStatusCode.Conflict, ExtendedError.Create(ErrorCode.FW_NOT_READY_409).ToString()));
                }

                return Ok(bootStatus);
            }
            catch (Exception ex)
            {
                // The exception goes only to the log; the client gets a 500 with no details.
                WebApiLogger.GetNLogger(callerInfo.userId).Error(ex, "Unexpected failure getting Secure Erase status of an endpoint " + endpointId);
                return InternalServerError();
            }
        }

        // POST api/v13/endpointOOBOperations/Single/SecureErase/{endpointId}/start
        [Route("{endpointId?}/start")]
        [HttpPost]
        [BuiltInRoleAuthorizationFilter(RolesRepository.RoleEnum.TenantAdministrator, RolesRepository.RoleEnum.EndpointGroupsCreator, RolesRepository.RoleEnum.EndpointGroupsUser)]
        [ScopeAuthorizationFilter(MeshServersCommon.code.Globals.CC_ScopeEnum.EndpointManager)]
        [ResponseType(typeof(void))]
        public async Task<IHttpActionResult> StartSecureErase(DriveMasterPassword driveMasterPassword, string endpointId = null)
        {
            // The checks run in order: endpoint id, then a null body, then model validation. An
            // absent body therefore reports `MODEL_CANNOT_BE_NULL` rather than a model-state
            // message.
            if (!_emaUtils.IsValidEndpointId(endpointId))
            {
                return BadRequest(ExtendedError.Create(ErrorCode.ENDPOINTID_PARAMETER_INVALID_400).ToString());
            }
            if (driveMasterPassword == null)
            {
                return BadRequest(ExtendedError.Create(ErrorCode.MODEL_CANNOT_BE_NULL_400).ToString());
            }
            if (!ModelState.IsValid)
            {
                return BadRequest(WebTools.GetInvalidModelStateErrorMessage(ModelState));
            }

            // Taken after validation, so rejected requests are neither timed nor audited.
            var execTimeStartUtc = DateTime.UtcNow;

            IIdentity identity = RequestContext.Principal.Identity;
            CallerUserInfo callerInfo = _callerInfoHelper.GetCallerUserInfo(identity);
            // Supplies the request URI, caller IP and user agent recorded in the audit entry.
            var httpCallerInfo = _emaAuditLogger.GetHttpCallerInfo(Request);

            try
            {
                // The password travels only to the repository and is not written to the audit
                // entry.
                var status = await _remoteEraseRepository.StartSecureErase(callerInfo, endpointId, driveMasterPassword.Password);
                // Written before the status is inspected, so failed start attempts are audited
                // too. If auditing throws, the catch returns 500 even though the repository call
                // already finished.
                await _emaAuditLogger.LogAuditAsync(new EmaAuditLogEntry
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
                });
                // The cast gives both branches of the conditional the common `IHttpActionResult`
                // type. Success is 204 with no body.
                return status == RemoteEraseStatus.Ok ? (IHttpActionResult)StatusCode(HttpStatusCode.NoContent) : MapStatusCodeToHttpActionResult(status);
            }
            catch (Exception ex)
            {
                WebApiLogger.GetNLogger(callerInfo.userId).Error(ex, "Unexpected failure starting secure erase " + endpointId);
                return InternalServerError();
            }
        }

        // POST api/v13/endpointOOBOperations/Single/SecureErase/{endpointId}/clear
        [ResponseType(typeof(RemoteEraseStatus))]
        [Route("{endpointId?}/clear")]
        [HttpPost]
        [BuiltInRoleAuthorizationFilter(RolesRepository.RoleEnum.TenantAdministrator, RolesRepository.RoleEnum.EndpointGroupsCreator, RolesRepository.RoleEnum.EndpointGroupsUser)]
        [ScopeAuthorizationFilter(MeshServersCommon.code.Globals.CC_ScopeEnum.EndpointManager)]
        public async Task<IHttpActionResult> ClearSecureErase(string endpointId = null)
        {
            // the code below adds lines for auditing
            var execTimeStartUtc = DateTime.UtcNow;
            // Unlike start, the start time here is taken before validation.
            if (!_emaUtils.IsValidEndpointId(endpointId))
            {
                return BadRequest(ExtendedError.Create(ErrorCode.ENDPOINTID_PARAMETER_INVALID_400).ToString());
            }

            IIdentity identity = RequestContext.Principal.Identity;

            CallerUserInfo callerInfo = _callerInfoHelper.GetCallerUserInfo(identity);
            var httpCallerInfo = _emaAuditLogger.GetHttpCallerInfo(Request);

            try
            {
                var status = await _remoteEraseRepository.ClearErase(callerInfo, endpointId);

                // A non-`Ok` status returns before the audit entry, so only successful clears are
                // audited.
                if (status != RemoteEraseStatus.Ok)
                {
                    return MapStatusCodeToHttpActionResult(status);
                }

                // Recorded as a boot-settings reset, not under a secure-erase action.
                await _emaAuditLogger.LogAuditAsync(new EmaAuditLogEntry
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
                });
                // end of logging code
                return StatusCode(HttpStatusCode.NoContent);
            }
            catch (Exception ex)
            {
                // Covers failures from both the repository call and audit logging.
                WebApiLogger.GetNLogger(callerInfo.userId).Error(ex, "Unexpected failure getting Secure Erase status of an endpoint " + endpointId);
                return InternalServerError();
            }
        }

        /// <summary>
        /// Maps each listed failure status to a response. For example, `UserWithoutAccess` gives
        /// 403 with no body, `NotFound` gives 404, and `NotRoutable` gives 400 with
        /// `ENDPOINT_NOT_ROUTABLE`. Callers pass only non-`Ok` values; `Ok` itself and any unlisted
        /// value fall to the default 500.
        /// </summary>
        protected IHttpActionResult MapStatusCodeToHttpActionResult(RemoteEraseStatus statusCode)
        {

            switch (statusCode)
            {
                case RemoteEraseStatus.InvalidEndpointId:
                    return BadRequest(ExtendedError.Create(ErrorCode.ENDPOINTID_PARAMETER_INVALID_400).ToString());
                case RemoteEraseStatus.UserWithoutAccess:
                    return StatusCode(HttpStatusCode.Forbidden);
                case RemoteEraseStatus.AmtNotPresent:
                    return BadRequest(ExtendedError.Create(ErrorCode.AMT_NOT_SUPPORTED_400).ToString());
                case RemoteEraseStatus.NotFound:
                    return NotFound();
                case RemoteEraseStatus.FwNotReady:
                    // The 409 responses are built with `Request.CreateErrorResponse` so they carry
                    // the error-code body.
                    return ResponseMessage(Request.CreateErrorResponse(HttpStatusCode.Conflict, ExtendedError.Create(ErrorCode.FW_NOT_READY_409).ToString()));
                case RemoteEraseStatus.BadProvisioningState:
                    return BadRequest(ExtendedError.Create(ErrorCode.BAD_PROVISIONING_STATE_400).ToString());
                case RemoteEraseStatus.NotRoutable:
                    return BadRequest(ExtendedError.Create(ErrorCode.ENDPOINT_NOT_ROUTABLE_400).ToString());
                case RemoteEraseStatus.RseFailed:
                    return BadRequest(ExtendedError.Create(ErrorCode.START_OPERATION_FAILED_400).ToString());
                case RemoteEraseStatus.UserConsentConflict:
                    return ResponseMessage(Request.CreateErrorResponse(HttpStatusCode.Conflict, ExtendedError.Create(ErrorCode.USER_CONSENT_CONFLICT_409).ToString()));
                case RemoteEraseStatus.FeatureNotSupported:
                    return BadRequest(ExtendedError.Create(ErrorCode.FEATURE_NOT_SUPPORTED_ON_ENDPOINT_400).ToString());
                case RemoteEraseStatus.ServiceNotAllowed:
                    return BadRequest(ExtendedError.Create(ErrorCode.POWER_OP_NOT_SUPPORTED_400).ToString());
                default:
                    return InternalServerError();
            }
        }
    }
}
