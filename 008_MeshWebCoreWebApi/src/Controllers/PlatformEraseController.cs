/*
 * Serves HTTP actions that let a caller read a single endpoint's boot status, clear its boot
 * settings, start a platform erase with chosen options, or unconfigure CSME on it. Each action
 * checks the endpoint id, resolves the caller from the request principal, and hands the work to a
 * repository that returns a RemoteEraseStatus. Any status other than Ok goes through one shared
 * mapping method that picks the HTTP error response. On success the GET action returns the status
 * payload, while each POST action writes an audit entry and returns 204. Unexpected exceptions are
 * logged under the caller's user id and become a 500.
 */
using System;
using System.Threading.Tasks;
using System.Web.Http;
using System.Web.Http.Description;
using static MeshServersCommon.code.Globals;
using MeshServersCommon.code.Logging;
using static MeshServersCommon.MeshDatabase;
using MeshServersCommon.UserRoleSystem.Repositories;
using MeshWebCore.WebApi.Filters;
using MeshWebCore.WebApi.Frameworks.AmtApiStack.DataModels;
using MeshWebCore.WebApi.Helpers;
using MeshWebCore.WebApi.Models;
using MeshWebCore.WebApi.Models.Repositories;
using MeshWebCore.WebApi.Loggers;
using System.Net;
using System.Net.Http;
using System.Security.Principal;
using MeshServersCommon.code;
using MeshServersCommon.code.AccessRight.Model;

namespace MeshWebCore.WebApi.Controllers
{
    /// <summary>
    /// Both prefixes reach the same actions, so the versioned and the latest URL forms behave
    /// identically.
    /// </summary>
    [RouteMultiPrefix("api/v14/endpointOOBOperations/Single/PlatformErase")]
    [RouteMultiPrefix("api/latest/endpointOOBOperations/Single/PlatformErase")]
    public class PlatformEraseController : ApiController
    {
        private readonly IRemoteEraseRepository _remoteEraseRepo;
        private readonly IPlatformEraseRepository _platformEraseRepo;
        private readonly ICallerInfoHelper _callerInfoHelper;
        private readonly IEmaUtils _emaUtils;
        private readonly IEmaAuditLogger _emaAuditLogger;
        /// <summary>
        /// Only the status query passes these rights to the repository. They are built with the
        /// false constructor argument, and then HasSecureEraseAccess alone is switched on.
        /// </summary>
        private readonly AccessRights _accessRightsWithSecureEraseAccess = new AccessRights(false)
        {
            HasSecureEraseAccess = true
        };

        /// <summary>
        /// The dependencies are stored as given, with no null checks, so a missing one fails only
        /// when an action first uses it.
        /// </summary>
        public PlatformEraseController(
            IRemoteEraseRepository remoteEraseRepository,
            ICallerInfoHelper callerInfoHelper,
            IEmaUtils emaUtils,
            IEmaAuditLogger emaAuditLogger,
            IPlatformEraseRepository platformEraseRepository
            )
        {
            _remoteEraseRepo = remoteEraseRepository;
            _callerInfoHelper = callerInfoHelper;
            _emaUtils = emaUtils;
            _emaAuditLogger = emaAuditLogger;
            _platformEraseRepo = platformEraseRepository;
        }

        /// <summary>
        /// The id segment is optional, so a request without an id still matches this route and the
        /// id check inside the action decides the response.
        /// </summary>
        [Route("{endpointId?}/status")]
        [HttpGet]
        [ResponseType(typeof(BiosBootStatus))]
        [BuiltInRoleAuthorizationFilter(RolesRepository.RoleEnum.TenantAdministrator,
         RolesRepository.RoleEnum.EndpointGroupsCreator, RolesRepository.RoleEnum.EndpointGroupsUser)]
        [ScopeAuthorizationFilter(CC_ScopeEnum.EndpointManager)]
        public async Task<IHttpActionResult> GetRemoteEraseStatus(string endpointId = null)
        {
            // Validation runs before the caller lookup, so a rejected id returns 400 without
            // touching the identity or the repository.
            if (!_emaUtils.IsValidEndpointId(endpointId))
            {
                return BadRequest(ExtendedError.Create(ErrorCode.ENDPOINTID_PARAMETER_INVALID_400).ToString());
            }

            IIdentity identity = RequestContext.Principal.Identity;
            // This lookup sits outside the try, so an exception here is not caught by this
            // action's handler, which itself needs callerInfo.userId to log.
            CallerUserInfo callerInfo = _callerInfoHelper.GetCallerUserInfo(identity);

            try
            {
                // The repository returns a status code together with the payload, and the code is
                // checked first because the payload only matters when the code is Ok.
                var (statusCode, status) = await _remoteEraseRepo.GetBootStatus(callerInfo, endpointId, _accessRightsWithSecureEraseAccess)
                    .ConfigureAwait(false);
                if (statusCode != RemoteEraseStatus.Ok)
                {
                    return MapStatusCodeToHttpActionResult(statusCode);
                }
                // An Ok status with no payload is answered the same way as FwNotReady: a 409
                // carrying FW_NOT_READY_409.
                if (status == null)
                {
                    return ResponseMessage(Request.CreateErrorResponse(System.Net.HttpStatusCode.Conflict, ExtendedError.Create(ErrorCode.FW_NOT_READY_409).ToString()));
                }
                return Ok(status);
            }
            catch (Exception ex)
            {
                // The logger is obtained per user id, so the failure is recorded against the
                // calling user before a bare 500 is returned.
                WebApiLogger.GetNLogger(callerInfo.userId).Error(ex, "Unexpected failure getting Platform Erase status of an endpoint " + endpointId);
                return InternalServerError();
            }
        }

        [Route("{endpointId?}/clear")]
        [HttpPost]
        [ResponseType(typeof(RemoteEraseStatus))]
        [BuiltInRoleAuthorizationFilter(RolesRepository.RoleEnum.TenantAdministrator,
         RolesRepository.RoleEnum.EndpointGroupsCreator, RolesRepository.RoleEnum.EndpointGroupsUser)]
        [ScopeAuthorizationFilter(CC_ScopeEnum.EndpointManager)]
        public async Task<IHttpActionResult> ClearSecureErase(string endpointId = null)
        {
            // The timestamp is taken before any validation, so the audit window spans the whole
            // action, including the repository call.
            DateTime execTimeStartUtc = DateTime.UtcNow;
            if (!_emaUtils.IsValidEndpointId(endpointId))
            {
                return BadRequest(ExtendedError.Create(ErrorCode.ENDPOINTID_PARAMETER_INVALID_400).ToString());
            }

            IIdentity identity = RequestContext.Principal.Identity;
            CallerUserInfo callerInfo = _callerInfoHelper.GetCallerUserInfo(identity);
            // The URI, IP address and user agent are collected before the try so the audit entry
            // can be filled after the repository call.
            HttpCallerInfo httpCallerInfo = _emaAuditLogger.GetHttpCallerInfo(Request);

            try
            {
                // A non-Ok result returns straight away through the mapper, so a failed clear
                // leaves no audit entry.
                RemoteEraseStatus statusCode = await _platformEraseRepo.ClearErase(callerInfo, endpointId);
                if (statusCode != RemoteEraseStatus.Ok)
                {
                    return MapStatusCodeToHttpActionResult(statusCode);
                }
                // log audit event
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
                // The 204 is sent only after the audit write finishes. If that write throws, the
                // catch turns the response into a 500 even though the clear already succeeded.
                return StatusCode(HttpStatusCode.NoContent);
            }
            catch (Exception ex)
            {
                WebApiLogger.GetNLogger(callerInfo.userId).Error(ex, "Unexpected failure getting Platform Erase status of an endpoint " + endpointId);
                return InternalServerError();
            }
        }

        [Route("{endpointId?}/start")]
        [HttpPost]
        [BuiltInRoleAuthorizationFilter(RolesRepository.RoleEnum.TenantAdministrator,
         RolesRepository.RoleEnum.EndpointGroupsCreator, RolesRepository.RoleEnum.EndpointGroupsUser)]
        [ScopeAuthorizationFilter(CC_ScopeEnum.EndpointManager)]
        [ResponseType(typeof(void))]
        public async Task<IHttpActionResult> StartSecureErase(PlatformEraseStart newPlatformErase, string endpointId = null)
        {
            // The start time is captured before the checks, just as in ClearSecureErase.
            DateTime execTimeStartUtc = DateTime.UtcNow;
            // A missing body is checked before the endpoint id, so a request lacking both gets
            // MODEL_CANNOT_BE_NULL_400.
            if (newPlatformErase == null)
            {
                return BadRequest(ExtendedError.Create(ErrorCode.MODEL_CANNOT_BE_NULL_400).ToString());
            }

            if (!_emaUtils.IsValidEndpointId(endpointId))
            {
                return BadRequest(ExtendedError.Create(ErrorCode.ENDPOINTID_PARAMETER_INVALID_400).ToString());
            }

            // Model validation comes last among the checks. Its message is built from every error
            // that ModelState holds.
            if (!ModelState.IsValid)
            {
                return BadRequest(WebTools.GetInvalidModelStateErrorMessage(ModelState));
            }

            IIdentity identity = RequestContext.Principal.Identity;
            CallerUserInfo callerInfo = _callerInfoHelper.GetCallerUserInfo(identity);
            HttpCallerInfo httpCallerInfo = _emaAuditLogger.GetHttpCallerInfo(Request);

            try
            {
                // Only these five request fields are copied into the repository entity. Every
                // other PlatformErase member, CsmeUnconfigure included, keeps its default.
                PlatformErase pleEntry = new PlatformErase()
                {
                    BiosReloadConfig = newPlatformErase.BiosReloadConfig,
                    ClearBiosNvmVars = newPlatformErase.ClearBiosNvmVars,
                    SsdErase = newPlatformErase.SsdErase,
                    SsdMasterPassword = newPlatformErase.SsdMasterPassword,
                    TpmClear = newPlatformErase.TpmClear
                };

                // A non-Ok status is mapped and returned before the audit step, so only erases
                // that started are audited.
                var statusCode = await _platformEraseRepo.StartPlatformErase(
                    callerInfo,
                    endpointId,
                    pleEntry
                    );
                if (statusCode != RemoteEraseStatus.Ok)
                {
                    return MapStatusCodeToHttpActionResult(statusCode);
                }
                // log audit event
                await _emaAuditLogger.LogAuditAsync(new EmaAuditLogEntry
                {
                    Source = LogEventSource.WebApi,
                    Action = LogEventAction.StartPlatformErase,
                    TenantId = callerInfo.tenantId,
                    Uri = httpCallerInfo.Uri,
                    ResourceId = endpointId,
                    ResourceName = LogEventAction.StartPlatformErase.ToString(),
                    ResourceType = LogResourceType.ENDPOINT,
                    CallerId = callerInfo.userId,
                    CallerName = callerInfo.userName,
                    CallerIpAddress = httpCallerInfo.CallerIPAddress,
                    CallerUserAgent = httpCallerInfo.CallerUserAgent,
                    Event = "Start Platform Erase",
                    ExecutionStartTimeUtc = execTimeStartUtc,
                    ExecutionEndTimeUtc = DateTime.UtcNow
                });
                // A successful start has no body to return, so the action sends 204.
                return StatusCode(HttpStatusCode.NoContent);
            }
            catch (Exception ex)
            {
                // The caller's logger records the exception with the endpoint id, and the client
                // gets only a 500.
                WebApiLogger.GetNLogger(callerInfo.userId).Error(ex, "Unexpected failure starting platform erase " + endpointId);
                return InternalServerError();
            }
        }

        [Route("{endpointId?}/unconfigure")]
        [HttpPost]
        [BuiltInRoleAuthorizationFilter(RolesRepository.RoleEnum.TenantAdministrator,
         RolesRepository.RoleEnum.EndpointGroupsCreator, RolesRepository.RoleEnum.EndpointGroupsUser)]
        [ScopeAuthorizationFilter(CC_ScopeEnum.EndpointManager)]
        [ResponseType(typeof(void))]
        public async Task<IHttpActionResult> UnconfigureCsme(string endpointId = null)
        {
            if (!_emaUtils.IsValidEndpointId(endpointId))
            {
                return BadRequest(ExtendedError.Create(ErrorCode.ENDPOINTID_PARAMETER_INVALID_400).ToString());
            }
            // Unlike the other POST actions, the timestamp is taken after the id check, so the
            // recorded window excludes validation.
            DateTime execTimeStartUtc = DateTime.UtcNow;

            IIdentity identity = RequestContext.Principal.Identity;
            CallerUserInfo callerInfo = _callerInfoHelper.GetCallerUserInfo(identity);
            HttpCallerInfo httpCallerInfo = _emaAuditLogger.GetHttpCallerInfo(Request);

            try
            {
                // The entity sets only CsmeUnconfigure, so every erase option stays at its default
                // for this request.
                PlatformErase pleEntry = new PlatformErase()
                {
                    CsmeUnconfigure = true
                };
                // The status is not checked here. The audit entry below is written before the
                // result is inspected.
                var status = await _platformEraseRepo.UnconfigureCsme(
                    callerInfo,
                    endpointId,
                    pleEntry);
                // log audit event
                await _emaAuditLogger.LogAuditAsync(new EmaAuditLogEntry
                {
                    Source = LogEventSource.WebApi,
                    Action = LogEventAction.UnConfigureCsme,
                    TenantId = callerInfo.tenantId,
                    Uri = httpCallerInfo.Uri,
                    ResourceId = endpointId,
                    ResourceName = LogEventAction.UnConfigureCsme.ToString(),
                    ResourceType = LogResourceType.ENDPOINT,
                    CallerId = callerInfo.userId,
                    CallerName = callerInfo.userName,
                    CallerIpAddress = httpCallerInfo.CallerIPAddress,
                    CallerUserAgent = httpCallerInfo.CallerUserAgent,
                    Event = "UnConfigure CSME",
                    ExecutionStartTimeUtc = execTimeStartUtc,
                    ExecutionEndTimeUtc = DateTime.UtcNow
                });
                // The outcome is chosen after the audit write, so both success and failure are
                // audited. For example, NotRoutable still logs UnConfigureCsme and then returns
                // 400 with ENDPOINT_NOT_ROUTABLE_400.
                return status != RemoteEraseStatus.Ok ? MapStatusCodeToHttpActionResult(status) : StatusCode(HttpStatusCode.NoContent);
            }
            catch (Exception ex)
            {
                WebApiLogger.GetNLogger(callerInfo.userId).Error(ex, "Unexpected failure starting platform erase " + endpointId);
                return InternalServerError();
            }
        }

        /// <summary>
        /// Converts a repository status into an HTTP result. Ok has no case of its own, so Ok or
        /// any unlisted value falls to the default 500, which is why callers invoke this only after
        /// a non-Ok check.
        /// </summary>
        protected IHttpActionResult MapStatusCodeToHttpActionResult(RemoteEraseStatus statusCode)
        {
            switch (statusCode)
            {
                case RemoteEraseStatus.InvalidEndpointId:
                    return BadRequest(ExtendedError.Create(ErrorCode.ENDPOINTID_PARAMETER_INVALID_400).ToString());
                case RemoteEraseStatus.UserWithoutAccess:
                    // Lack of access is answered with a bare 403 that carries no error body.
                    return StatusCode(HttpStatusCode.Forbidden);
                case RemoteEraseStatus.AmtNotPresent:
                    return BadRequest(ExtendedError.Create(ErrorCode.AMT_NOT_SUPPORTED_400).ToString());
                case RemoteEraseStatus.NotFound:
                    return NotFound();
                case RemoteEraseStatus.FwNotReady:
                    // CreateErrorResponse is used here because the plain helpers offer no 409, so
                    // this wraps the FW_NOT_READY_409 error text in a Conflict response.
                    return ResponseMessage(Request.CreateErrorResponse(System.Net.HttpStatusCode.Conflict, ExtendedError.Create(ErrorCode.FW_NOT_READY_409).ToString()));
                case RemoteEraseStatus.BadProvisioningState:
                    return BadRequest(ExtendedError.Create(ErrorCode.BAD_PROVISIONING_STATE_400).ToString());
                case RemoteEraseStatus.NotRoutable:
                    return BadRequest(ExtendedError.Create(ErrorCode.ENDPOINT_NOT_ROUTABLE_400).ToString());
                case RemoteEraseStatus.RpeFailed:
                    return BadRequest(ExtendedError.Create(ErrorCode.RPE_FAILED_400).ToString());
                case RemoteEraseStatus.RseFailed:
                    // RseFailed is reported with the generic START_OPERATION_FAILED_400 code
                    // rather than a code of its own.
                    return BadRequest(ExtendedError.Create(ErrorCode.START_OPERATION_FAILED_400).ToString());
                case RemoteEraseStatus.UserConsentConflict:
                    // A consent conflict is a 409, not a 400, and is built the same way as the
                    // FwNotReady case.
                    return ResponseMessage(Request.CreateErrorResponse(System.Net.HttpStatusCode.Conflict, ExtendedError.Create(ErrorCode.USER_CONSENT_CONFLICT_409).ToString()));
                case RemoteEraseStatus.FeatureNotSupported:
                    return BadRequest(ExtendedError.Create(ErrorCode.FEATURE_NOT_SUPPORTED_ON_ENDPOINT_400).ToString());
                case RemoteEraseStatus.ServiceNotAllowed:
                    // ServiceNotAllowed is reported to the client with the
                    // POWER_OP_NOT_SUPPORTED_400 code.
                    return BadRequest(ExtendedError.Create(ErrorCode.POWER_OP_NOT_SUPPORTED_400).ToString());
                default:
                    // Any status value without a case above ends here as a 500 with no body.
                    return InternalServerError();
            }
        }
    }
}
