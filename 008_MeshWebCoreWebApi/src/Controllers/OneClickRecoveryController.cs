/*
 * Serves the One Click Recovery operations for a single endpoint over HTTP: reading its boot
 * status, listing its boot options, starting a recovery boot and clearing its boot settings. Each
 * action validates the endpoint id, resolves the caller from the request principal and calls a
 * repository, which returns a RemoteEraseStatus. Any non-Ok status is turned into an HTTP error by
 * MapStatusCodeToHttpActionResult. The start and clear actions write an audit entry only after the
 * repository reports success. Exceptions thrown inside an action's try block are logged against
 * the caller's user id and returned as a bare 500.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using System.Web.Http;
using System.Web.Http.Description;
using MeshServersCommon.code;
using MeshServersCommon.code.Logging;
using static MeshServersCommon.MeshDatabase;
using MeshServersCommon.UserRoleSystem.Repositories;
using MeshWebCore.WebApi.Filters;
using MeshWebCore.WebApi.Frameworks.AmtApiStack.DataModels;
using MeshWebCore.WebApi.Helpers;
using MeshWebCore.WebApi.Loggers;
using MeshWebCore.WebApi.Models;
using MeshWebCore.WebApi.Models.Repositories;
using static MeshServersCommon.code.Globals;
using MeshServersCommon.code.AccessRight.Model;

namespace MeshWebCore.WebApi.Controllers
{
    /// <summary>
    /// Two route prefixes are declared, one versioned and one "latest", and every action route
    /// below is relative to them.
    /// </summary>
    [RouteMultiPrefix("api/v14/endpointOOBOperations/Single/OCR")]
    [RouteMultiPrefix("api/latest/endpointOOBOperations/Single/OCR")]
    public class OneClickRecoveryController : ApiController
    {
        private readonly ICallerInfoHelper _callerInfoHelper;
        private readonly IEmaUtils _emaUtils;
        private readonly IEmaAuditLogger _emaAuditLogger;
        private readonly DateTime _execStartTime;
        private readonly IRemoteEraseRepository _remoteEraseRepository;
        private readonly IOneClickRecoveryRepository _oneClickRecoveryRepository;

        //This is needed for API calls that need acl for BootRecovery access
        private readonly AccessRights _accessRightsWithBootRecoveryAccess = new AccessRights(false) { HasBootRecoveryAccess = true };

        public OneClickRecoveryController(ICallerInfoHelper callerInfoHelper, IEmaUtils emaUtils, IEmaAuditLogger emaAuditLogger,
            IRemoteEraseRepository remoteEraseRepository, IOneClickRecoveryRepository oneClickRecoveryRepository)
        {
            _callerInfoHelper = callerInfoHelper;
            _emaUtils = emaUtils;
            _emaAuditLogger = emaAuditLogger;
            // Captured once when the controller is constructed. The audit entries use it as the
            // execution start time and DateTime.UtcNow as the end time, so the logged duration is
            // measured from construction.
            _execStartTime = DateTime.UtcNow;
            _remoteEraseRepository = remoteEraseRepository;
            _oneClickRecoveryRepository = oneClickRecoveryRepository;
        }

        // GET: api/v14/endpointOOBOperations/Single/OCR/{endpointId}/Status
        [Route("{endpointId?}/status")]
        [HttpGet]
        [BuiltInRoleAuthorizationFilter(RolesRepository.RoleEnum.TenantAdministrator, RolesRepository.RoleEnum.EndpointGroupsUser, RolesRepository.RoleEnum.EndpointGroupsCreator)]
        [ScopeAuthorizationFilter(CC_ScopeEnum.EndpointManager)]
        public async Task<IHttpActionResult> GetOneClickRecoveryStatusAsync(string endpointId)
        {
            // The route parameter is optional, so a request without an id still reaches this
            // check. Rejecting the id here means no repository is called for a malformed id.
            if (!_emaUtils.IsValidEndpointId(endpointId))
            {
                return BadRequest(ExtendedError.Create(ErrorCode.ENDPOINTID_PARAMETER_INVALID_400).ToString());
            }
            var identity = RequestContext.Principal.Identity;
            // This runs outside the try block because the catch handler logs with
            // callerInfo.userId. An exception thrown while resolving the caller is therefore not
            // turned into the logged 500.
            var callerInfo = _callerInfoHelper.GetCallerUserInfo(identity);
            try
            {
                // The status is checked first. bootStatus is only used once the repository has
                // reported Ok.
                var (status, bootStatus) = await _remoteEraseRepository.GetBootStatus(callerInfo, endpointId, _accessRightsWithBootRecoveryAccess).ConfigureAwait(false);

                if (status != RemoteEraseStatus.Ok)
                    return MapStatusCodeToHttpActionResult(status);

                // An Ok status with no boot status still gets the same 409 FW_NOT_READY response
                // that the mapper gives for RemoteEraseStatus.FwNotReady.
                if (bootStatus is null)
                    return ResponseMessage(Request.CreateErrorResponse(HttpStatusCode.Conflict, ExtendedError.Create(ErrorCode.FW_NOT_READY_409).ToString()));
                
                return Ok(bootStatus);
            }
            catch (Exception e)
            {
                WebApiLogger.GetNLogger(callerInfo.userId).Error(e, $"Unexpected failure getting One click recovery status of an endpoint {endpointId}");
                return InternalServerError();
            }
        }

        [Route("{endpointId?}/BootOptions")]
        [HttpGet]
        [ResponseType(typeof(List<OcrBootOption>))]
        [BuiltInRoleAuthorizationFilter(RolesRepository.RoleEnum.TenantAdministrator, RolesRepository.RoleEnum.EndpointGroupsUser, RolesRepository.RoleEnum.EndpointGroupsCreator)]
        [ScopeAuthorizationFilter(CC_ScopeEnum.EndpointManager)]
        public async Task<IHttpActionResult> GetOneClickRecoveryBootOptions(string endpointId)
        {
            if (!_emaUtils.IsValidEndpointId(endpointId))
            {
                return BadRequest(ExtendedError.Create(ErrorCode.ENDPOINTID_PARAMETER_INVALID_400).ToString());
            }
            var identity = RequestContext.Principal.Identity;
            var callerInfo = _callerInfoHelper.GetCallerUserInfo(identity);
            try
            {
                // tenantId is nullable, and .Value throws when it has no value. Because this is
                // inside the try block, that case ends in the logged 500.
                var (status, bootOptions) = await _oneClickRecoveryRepository.GetBootSourceSettingsAsync(callerInfo.userName, callerInfo.userId,
                    endpointId, callerInfo.tenantId.Value).ConfigureAwait(false);

                if (status != RemoteEraseStatus.Ok)
                    return MapStatusCodeToHttpActionResult(status);

                return Ok(bootOptions);
            }
            catch (Exception e)
            {
                WebApiLogger.GetNLogger(callerInfo.userId).Error(e, $"Unexpected failure getting One click recovery boot options of an endpoint {endpointId}");
                return InternalServerError();
            }
        }

        // POST: api/v14/endpointOOBOperations/Single/OCR/{endpointId}/start
        [Route("{endpointId?}/start")]
        [HttpPost]
        [BuiltInRoleAuthorizationFilter(RolesRepository.RoleEnum.TenantAdministrator, RolesRepository.RoleEnum.EndpointGroupsCreator, RolesRepository.RoleEnum.EndpointGroupsUser)]
        [ScopeAuthorizationFilter(CC_ScopeEnum.EndpointManager)]
        public async Task<IHttpActionResult> PostStartOneClickRecoveryBoot(string endpointId, OcrBootOption bootOption)
        {
            // Checks run in a fixed order: endpoint id, then a null body, then model-state errors.
            // Each failure returns its own 400 message before the caller is resolved.
            if (!_emaUtils.IsValidEndpointId(endpointId))
            {
                return BadRequest(ExtendedError.Create(ErrorCode.ENDPOINTID_PARAMETER_INVALID_400).ToString());
            }

            // A request with no body binds bootOption as null, so it needs its own error code.
            if (bootOption == null)
            {
                return BadRequest(ExtendedError.Create(ErrorCode.MODEL_CANNOT_BE_NULL_400).ToString());
            }

            if (!ModelState.IsValid)
            {
                return BadRequest(WebTools.GetInvalidModelStateErrorMessage(ModelState));
            }
            var identity = RequestContext.Principal.Identity;
            var callerInfo = _callerInfoHelper.GetCallerUserInfo(identity);
            try
            {
                var bootOptionString = bootOption.BootOption;
                var httpCallerInfo = _emaAuditLogger.GetHttpCallerInfo(Request);
                var tenantId = callerInfo.tenantId.Value;
                
                // The user and endpoint are checked before anything else. A failure stops the
                // request before the HTTPS and port logic runs and before StartAsync is called.
                var status = await _oneClickRecoveryRepository.CheckUserAndEndpointAsync(callerInfo.userId, endpointId);
                if (status != RemoteEraseStatus.Ok)
                    return MapStatusCodeToHttpActionResult(status);

                // The result is used twice: it gates the recovery-port check below, and it is
                // passed on to StartAsync.
                var isHttpsBootRequest = await _oneClickRecoveryRepository.IsHttpsBootRequestAsync(tenantId, bootOptionString, callerInfo);
                // if HTTP(S) Boot then CIRA Recovery port MUST be enabled.
                if (isHttpsBootRequest && !await _oneClickRecoveryRepository.ValidateRecoveryPortIsEnabledAsync().ConfigureAwait(false))
                {
                    // The log entry carries no exception. The caller gets a bare 500 and no audit
                    // entry is written.
                    WebApiLogger.GetNLogger(callerInfo.userId).Error("Cannot do HTTPS boot since Recovery Server Port is not enabled.");
                    return InternalServerError();
                }
                
                var operationStatus = await _oneClickRecoveryRepository
                    .StartAsync(callerInfo, endpointId, isHttpsBootRequest, bootOptionString);
                // StartAsync's NotFound means the boot option was not found and is answered with
                // 400 BOOTOPTION_NOT_FOUND. This test must come before the generic mapping, which
                // would turn NotFound into a 404.
                if (operationStatus == RemoteEraseStatus.NotFound)
                    return BadRequest(ExtendedError.Create(ErrorCode.BOOTOPTION_NOT_FOUND_400).ToString());
                if (operationStatus != RemoteEraseStatus.Ok)
                    return MapStatusCodeToHttpActionResult(operationStatus);

                // The audit entry is written only after StartAsync returns Ok. The requested boot
                // option string is recorded in the Event text.
                await _emaAuditLogger.LogAuditAsync(new EmaAuditLogEntry
                {
                    Source = LogEventSource.WebApi,
                    Action = LogEventAction.StartOcrBoot,
                    TenantId = callerInfo.tenantId,
                    Uri = httpCallerInfo.Uri,
                    ResourceId = endpointId,
                    ResourceName = LogEventAction.StartOcrBoot.ToString(),
                    ResourceType = LogResourceType.ENDPOINT,
                    CallerId = callerInfo.userId,
                    CallerName = callerInfo.userName,
                    CallerIpAddress = httpCallerInfo.CallerIPAddress,
                    CallerUserAgent = httpCallerInfo.CallerUserAgent,
                    Event = $"Started OCR Boot with '{bootOptionString}'",
                    ExecutionStartTimeUtc = _execStartTime,
                    ExecutionEndTimeUtc = DateTime.UtcNow
                }).ConfigureAwait(false);

                // Success returns 204 with no body.
                return StatusCode(HttpStatusCode.NoContent);
            }
            catch (Exception e)
            {
                WebApiLogger.GetNLogger(callerInfo.userId).Error(e ,$"Unexpected failure Starting One Click Recovery of an endpoint {endpointId}");
                return InternalServerError();
            }
        }

        // POST: api/v14/endpointOOBOperations/Single/OCR/{endpointId}/clear
        [Route("{endpointId?}/clear")]
        [HttpPost]
        [BuiltInRoleAuthorizationFilter(RolesRepository.RoleEnum.TenantAdministrator, RolesRepository.RoleEnum.EndpointGroupsCreator, RolesRepository.RoleEnum.EndpointGroupsUser)]
        [ScopeAuthorizationFilter(CC_ScopeEnum.EndpointManager)]
        public async Task<IHttpActionResult> ClearOneClickRecoveryAsync(string endpointId = null)
        {
            if (!_emaUtils.IsValidEndpointId(endpointId))
            {
                return BadRequest(ExtendedError.Create(ErrorCode.ENDPOINTID_PARAMETER_INVALID_400).ToString());
            }
            var identity = RequestContext.Principal.Identity;
            var callerInfo = _callerInfoHelper.GetCallerUserInfo(identity);
            // Unlike the start action, the HTTP caller info is read before the try block. An
            // exception here is not caught by the handler below.
            var httpCallerInfo = _emaAuditLogger.GetHttpCallerInfo(Request);
            try
            {
                // No separate CheckUserAndEndpointAsync call is made here. The whole callerInfo is
                // handed to ClearOcr, and its status is mapped directly.
                var status = await _oneClickRecoveryRepository.ClearOcr(callerInfo, endpointId);
                if (status != RemoteEraseStatus.Ok)
                    return MapStatusCodeToHttpActionResult(status);

                // Audited as ResetBootSettings with a fixed event text, and written only after
                // ClearOcr returns Ok.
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
                    ExecutionStartTimeUtc = _execStartTime,
                    ExecutionEndTimeUtc = DateTime.UtcNow
                });
                return StatusCode(HttpStatusCode.NoContent);
            }
            catch (Exception e)
            {
                WebApiLogger.GetNLogger(callerInfo.userId).Error(e,$"Unexpected failure getting One Click Recovery of an endpoint {endpointId}");
                return InternalServerError();
            }
        }
        
        /// <summary>
        /// Translates a repository status into an HTTP result. For example, UserWithoutAccess
        /// becomes a 403 with no body. FwNotReady and UserConsentConflict become 409 with an error
        /// string, NotFound becomes 404, and the other listed cases become 400 with a specific
        /// error code. Ok is not listed and falls to the default 500, so callers must test for Ok
        /// before calling this.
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
                    // ResponseMessage with Request.CreateErrorResponse is used so that the 409
                    // carries the extended error text as its body.
                    return ResponseMessage(Request.CreateErrorResponse(HttpStatusCode.Conflict,
                        ExtendedError.Create(ErrorCode.FW_NOT_READY_409).ToString()));
                case RemoteEraseStatus.BadProvisioningState:
                    return BadRequest(ExtendedError.Create(ErrorCode.BAD_PROVISIONING_STATE_400).ToString());
                case RemoteEraseStatus.NotRoutable:
                    return BadRequest(ExtendedError.Create(ErrorCode.ENDPOINT_NOT_ROUTABLE_400).ToString());
                case RemoteEraseStatus.RseFailed:
                    return BadRequest(ExtendedError.Create(ErrorCode.START_OPERATION_FAILED_400).ToString());
                case RemoteEraseStatus.UserConsentConflict:
                    return ResponseMessage(Request.CreateErrorResponse(HttpStatusCode.Conflict,
                        ExtendedError.Create(ErrorCode.USER_CONSENT_CONFLICT_409).ToString()));
                case RemoteEraseStatus.FeatureNotSupported:
                    return BadRequest(ExtendedError.Create(ErrorCode.FEATURE_NOT_SUPPORTED_ON_ENDPOINT_400).ToString());
                case RemoteEraseStatus.ServiceNotAllowed:
                    // ServiceNotAllowed is reported with the POWER_OP_NOT_SUPPORTED_400 error
                    // code.
                    return BadRequest(ExtendedError.Create(ErrorCode.POWER_OP_NOT_SUPPORTED_400).ToString());
                default:
                    // Any status without a case here, including Ok, gives a bare 500.
                    return InternalServerError();
            }
        }
    }
}
