/*
 * Serves one click recovery for a single endpoint over four routes: read boot status, list boot
 * options, start a recovery boot, and clear boot settings. Each action first checks the endpoint
 * id and then resolves the caller from the request principal. It then calls a repository and turns
 * any non-Success RemoteEraseStatus into an HTTP result through MapStatusCodeToHttpActionResult.
 * Unexpected exceptions inside the try blocks are logged under the caller's user id and become a
 * bare 500. The start and clear actions write an audit entry only after the repository reports
 * Success, stamping it with the time captured when the controller was constructed.
 */
using MeshWebCore.WebApi.Filters;
using MeshWebCore.WebApi.Frameworks;
using MeshWebCore.WebApi.Frameworks.AmtApiStack.DataModels;
using MeshWebCore.WebApi.Helpers;
using MeshWebCore.WebApi.Loggers;
using MeshWebCore.WebApi.Models;
using MeshWebCore.WebApi.V13.Models;
using MeshWebCore.WebApi.V13.Models.Repositories;
using Newtonsoft.Json.Linq;
using MeshServersCommon.code;
using MeshServersCommon.code.Logging;
using static MeshServersCommon.MeshDatabase;
using MeshServersCommon.UserRoleSystem.Repositories;
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Security.Principal;
using System.Threading.Tasks;
using System.Web.Http;
using System.Web.Http.Description;
using CC_ScopeEnum = MeshServersCommon.code.Globals.CC_ScopeEnum;

namespace MeshWebCore.WebApi.V13.Controllers
{
    /// <summary>
    /// Every route template marks endpointId as optional, so a request without an id still reaches
    /// its action, where IsValidEndpointId decides whether it gets a 400.
    /// </summary>
    [RouteMultiPrefix("api/v13/endpointOOBOperations/Single/OCR")]
    public class OneClickRecoveryV13Controller : ApiController
    {
        private readonly ICallerInfoHelper _callerInfoHelper;
        private readonly IEmaUtils _emaUtils;
        private readonly IEmaAuditLogger _emaAuditLogger;
        /// <summary>
        /// Set once in the constructor and used as ExecutionStartTimeUtc in both audit entries. The
        /// audited span therefore runs from controller construction, not from the start of the
        /// audited repository call.
        /// </summary>
        private readonly DateTime _execStartTime;
        private readonly IRemoteEraseRepository _remoteEraseRepository;
        private readonly IOneClickRecoveryRepository _oneClickRecoveryRepository;
        /// <summary>
        /// Handed only to GetBootStatus in the status action. It is built once per controller
        /// instance and shared by reference, so any change to it affects every status call made
        /// through this instance.
        /// </summary>
        private readonly AccessRights _accessRightsWithBootRecoveryAccess = new(false) { HasBootRecoveryAccess = true };

        /// <summary>
        /// All collaborators are injected. The start-time capture in the constructor is the only
        /// work done besides storing them.
        /// </summary>
        public OneClickRecoveryV13Controller(
            ICallerInfoHelper callerInfoHelper,
            IEmaUtils emaUtils,
            IEmaAuditLogger emaAuditLogger,
            IRemoteEraseRepository remoteEraseRepository,
            IOneClickRecoveryRepository oneClickRecoveryRepository)
        {
            _callerInfoHelper = callerInfoHelper;
            _emaUtils = emaUtils;
            _emaAuditLogger = emaAuditLogger;
            _execStartTime = DateTime.UtcNow;
            _remoteEraseRepository = remoteEraseRepository;
            _oneClickRecoveryRepository = oneClickRecoveryRepository;
        }

        /// <summary>
        /// Gets OneClickRecovery Status for an endpoint
        /// </summary>
        /// <param name="endpointId">(Required) Endpoint Id of the device</param>
        [Route("{endpointId?}/status")]
        [HttpGet]
        [BuiltInRoleAuthorizationFilter(
            RolesRepository.RoleEnum.TenantAdministrator,
            RolesRepository.RoleEnum.EndpointGroupsUser,
            RolesRepository.RoleEnum.EndpointGroupsCreator
        )]
        [ScopeAuthorizationFilter(CC_ScopeEnum.EndpointManager)]
        public async Task<IHttpActionResult> GetOneClickRecoveryStatusAsync(string endpointId)
        {
            // The id is rejected before the caller is resolved, so a malformed id never reaches
            // the repository.
            if (!_emaUtils.IsValidEndpointId(endpointId))
                return BadRequest(ExtendedError.Create(ErrorCode.ENDPOINTID_PARAMETER_INVALID_400).ToString());

            var e = RequestContext.Principal.Identity;
            // Caller resolution happens outside the try block, so an exception thrown here is not
            // logged or converted by this action's handler.
            var callerInfo = _callerInfoHelper.GetCallerUserInfo(e);

            try
            {
                var (status, bootStatus) =
                    await _remoteEraseRepository.GetBootStatus(callerInfo, endpointId, _accessRightsWithBootRecoveryAccess).ConfigureAwait(false);

                // The status is tested before bootStatus is read, because a non-Success tuple
                // carries no usable boot status.
                if (status != RemoteEraseStatus.Success)
                {
                    return MapStatusCodeToHttpActionResult(status);
                }

                // A Success status with no boot status returns the same 409 FW_NOT_READY response
                // that the mapping gives for RemoteEraseStatus.FwNotReady.
                if (bootStatus is null)
                {
                    return ResponseMessage(Request.CreateErrorResponse(HttpStatusCode.Conflict, ExtendedError.Create(ErrorCode.FW_NOT_READY_409).ToString()));
                }

                return Ok(bootStatus);
            }
            catch (Exception ex)
            {
                // The exception detail goes only to the log. The client receives an empty 500.
                WebApiLogger
                    .GetNLogger(callerInfo.userId)
                    .Error(ex, "Unexpected failure getting One click recovery status of an endpoint " + endpointId);

                return InternalServerError();
            }
        }

        /// <summary>
        /// Get all possible boot options.
        /// </summary>
        /// <param name="endpointId">(Required) Endpoint Id of the device</param>
        [Route("{endpointId?}/BootOptions")]
        [HttpGet]
        [ResponseType(typeof(List<OcrBootOption>))]
        [BuiltInRoleAuthorizationFilter(
            RolesRepository.RoleEnum.TenantAdministrator,
            RolesRepository.RoleEnum.EndpointGroupsUser,
            RolesRepository.RoleEnum.EndpointGroupsCreator
        )]
        [ScopeAuthorizationFilter(CC_ScopeEnum.EndpointManager)]
        public async Task<IHttpActionResult> GetOneClickRecoveryBootOptions(string endpointId)
        {
            if (!_emaUtils.IsValidEndpointId(endpointId))
                return BadRequest(ExtendedError.Create(ErrorCode.ENDPOINTID_PARAMETER_INVALID_400).ToString());

            var e = RequestContext.Principal.Identity;
            var callerInfo = _callerInfoHelper.GetCallerUserInfo(e);

            try
            {
                // The repository receives the caller's name, id and tenant separately rather than
                // the whole caller object. If reading tenantId.Value throws, the catch below turns
                // that into a 500.
                var (status, bootOptions) = await _oneClickRecoveryRepository.GetBootSourceSettingsAsync(callerInfo.userName, callerInfo.userId, endpointId, callerInfo.tenantId.Value).ConfigureAwait(false);
                if (status != RemoteEraseStatus.Success)
                {
                    return MapStatusCodeToHttpActionResult(status);
                }

                return Ok(bootOptions);
            }
            catch (Exception ex)
            {
                WebApiLogger
                    .GetNLogger(callerInfo.userId)
                    .Error(ex, "Unexpected failure getting One click recovery boot options of an endpoint " + endpointId);

                return InternalServerError();
            }
        }

        /// <summary>
        /// Start One Click Recovery
        /// </summary>
        /// <param name="endpointId">(Required) Endpoint Id of the device</param>
        /// <param name="bootOption">
        /// Ex:"{"BootOption":"FromHTTPSUrlWindowsPE"}"
        /// </param>
        [Route("{endpointId?}/start")]
        [HttpPost]
        [BuiltInRoleAuthorizationFilter(
            RolesRepository.RoleEnum.TenantAdministrator,
            RolesRepository.RoleEnum.EndpointGroupsCreator,
            RolesRepository.RoleEnum.EndpointGroupsUser
        )]
        [ScopeAuthorizationFilter(CC_ScopeEnum.EndpointManager)]
        public async Task<IHttpActionResult> PostStartOneClickRecoveryBoot(string endpointId, OcrBootOption bootOption)
        {
            if (!_emaUtils.IsValidEndpointId(endpointId))
                return BadRequest(ExtendedError.Create(ErrorCode.ENDPOINTID_PARAMETER_INVALID_400).ToString());

            // A missing request body is rejected with its own error code before model validation
            // runs. A null model would not exercise the validation attributes.
            if (bootOption is null)
                return BadRequest(ExtendedError.Create(ErrorCode.MODEL_CANNOT_BE_NULL_400).ToString());

            if (!ModelState.IsValid)
                return BadRequest(WebTools.GetInvalidModelStateErrorMessage(ModelState));

            var e = RequestContext.Principal.Identity;
            var callerInfo = _callerInfoHelper.GetCallerUserInfo(e);

            try
            {
                var bootOptionString = bootOption.BootOption;

                HttpCallerInfo httpCallerInfo = _emaAuditLogger.GetHttpCallerInfo(Request);
                // The null-forgiving operator only silences the compiler warning. A missing tenant
                // still throws here and ends in the catch's 500.
                var tenantId = callerInfo.tenantId!.Value;

                //Validating user access and endpoint
                RemoteEraseStatus userAndEndpointStatus = await _oneClickRecoveryRepository.CheckUserAndEndpointAsync(callerInfo.userId, endpointId);
                if (userAndEndpointStatus != RemoteEraseStatus.Success)
                {
                    return MapStatusCodeToHttpActionResult(userAndEndpointStatus);
                }

                //Validate boot source Settings for HTTPS requests
                var isHttpsBootRequest = await _oneClickRecoveryRepository.IsHttpsBootRequestAsync(tenantId, bootOptionString, callerInfo);
                // The && short-circuits, so the recovery port check runs only for HTTPS boot
                // requests. When that port is not enabled, the client gets a 500 with no body and
                // the reason is only logged.
                if (isHttpsBootRequest && !await _oneClickRecoveryRepository.ValidateRecoveryPortIsEnabledAsync().ConfigureAwait(false))
                {
                    WebApiLogger.GetNLogger(callerInfo.userId).Error("Cannot do HTTPS boot since Recovery Server Port is not enabled.");
                    return InternalServerError();
                }

                //Start OCR
                var status = await _oneClickRecoveryRepository.StartAsync(callerInfo, endpointId, isHttpsBootRequest, bootOptionString);
                // NotFound is handled here before the shared mapping, which would otherwise return
                // a plain 404. Here it becomes a 400 with BOOTOPTION_NOT_FOUND.
                if (status == RemoteEraseStatus.NotFound)
                {
                    return BadRequest(ExtendedError.Create(ErrorCode.BOOTOPTION_NOT_FOUND_400).ToString());
                }

                if (status != RemoteEraseStatus.Success)
                {
                    return MapStatusCodeToHttpActionResult(status);
                }

                //Auditlogs
                await _emaAuditLogger.LogAuditAsync(new EmaAuditLogEntry
                {
                    Source = LogEventSource.WebApi,
                    Action = LogEventAction.StartOcrBoot,
                    TenantId = callerInfo.tenantId,
                    Uri = httpCallerInfo.Uri,
                    ResourceId = endpointId,
                    ResourceName = nameof(LogEventAction.StartOcrBoot),
                    ResourceType = LogResourceType.ENDPOINT,

                    CallerId = callerInfo.userId,
                    CallerName = callerInfo.userName,
                    CallerIpAddress = httpCallerInfo.CallerIPAddress,
                    CallerUserAgent = httpCallerInfo.CallerUserAgent,

                    Event = "Started OCR Boot with '" + bootOptionString + "'",
                    ExecutionStartTimeUtc = _execStartTime,
                    ExecutionEndTimeUtc = DateTime.UtcNow
                }).ConfigureAwait(false);

                // Success returns 204 with no body. Callers must query the status route to see the
                // effect.
                return StatusCode(HttpStatusCode.NoContent);
            }
            catch (Exception ex)
            {
                WebApiLogger
                    .GetNLogger(callerInfo.userId)
                    .Error(ex, "Unexpected failure Starting One Click Recovery of an endpoint " + endpointId);

                return InternalServerError();
            }
        }

        /// <summary>
        /// Clear One Click Recovery Boot settings.
        /// </summary>
        /// <param name="endpointId">(Required) Endpoint Id of the device</param>
        [Route("{endpointId?}/clear")]
        [HttpPost]
        [BuiltInRoleAuthorizationFilter(
            RolesRepository.RoleEnum.TenantAdministrator,
            RolesRepository.RoleEnum.EndpointGroupsCreator,
            RolesRepository.RoleEnum.EndpointGroupsUser
        )]
        [ScopeAuthorizationFilter(CC_ScopeEnum.EndpointManager)]
        public async Task<IHttpActionResult> ClearOneClickRecoveryAsync(string endpointId = null)
        {
            // The null default lets the route bind without an id segment. IsValidEndpointId then
            // decides whether that request is rejected.
            if (!_emaUtils.IsValidEndpointId(endpointId))
                return BadRequest(ExtendedError.Create(ErrorCode.ENDPOINTID_PARAMETER_INVALID_400).ToString());

            // Both caller lookups sit outside the try block. Unlike the other actions, the HTTP
            // caller info is gathered before the repository call even runs.
            var callerInfo = _callerInfoHelper.GetCallerUserInfo(RequestContext.Principal.Identity);
            var httpCallerInfo = _emaAuditLogger.GetHttpCallerInfo(Request);

            try
            {
                // ClearOcr receives the whole caller object. Its status flows through the shared
                // mapping, which has no special handling for NotFound here, unlike the start
                // action.
                var status = await _oneClickRecoveryRepository.ClearOcr(callerInfo, endpointId);
                if (status != RemoteEraseStatus.Success)
                {
                    return MapStatusCodeToHttpActionResult(status);
                }

                //Audit logs
                await _emaAuditLogger.LogAuditAsync(new EmaAuditLogEntry
                {
                    Source = LogEventSource.WebApi,
                    Action = LogEventAction.ResetBootSettings,
                    TenantId = callerInfo.tenantId,
                    Uri = httpCallerInfo.Uri,
                    ResourceId = endpointId!,
                    ResourceName = nameof(LogEventAction.ResetBootSettings),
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
            catch (Exception ex)
            {
                WebApiLogger
                    .GetNLogger(callerInfo.userId)
                    .Error(ex, "Unexpected failure getting One Click Recovery of an endpoint " + endpointId);

                return InternalServerError();
            }
        }

        /// <summary>
        /// Maps Remote Erase status code to an appropriate IHttpActionResult.
        /// </summary>
        protected IHttpActionResult MapStatusCodeToHttpActionResult(RemoteEraseStatus statusCode) =>
            statusCode switch
            {
                RemoteEraseStatus.InvalidEndpointId =>
                    BadRequest(ExtendedError.Create(ErrorCode.ENDPOINTID_PARAMETER_INVALID_400).ToString()),

                RemoteEraseStatus.UserWithoutAccess =>
                    StatusCode(HttpStatusCode.Forbidden),

                RemoteEraseStatus.AmtNotPresent =>
                    BadRequest(ExtendedError.Create(ErrorCode.AMT_NOT_SUPPORTED_400).ToString()),

                RemoteEraseStatus.NotFound =>
                    NotFound(),

                RemoteEraseStatus.FwNotReady =>
                    ResponseMessage(Request.CreateErrorResponse(HttpStatusCode.Conflict, ExtendedError.Create(ErrorCode.FW_NOT_READY_409).ToString())),

                RemoteEraseStatus.BadProvisioningState =>
                    BadRequest(ExtendedError.Create(ErrorCode.BAD_PROVISIONING_STATE_400).ToString()),

                RemoteEraseStatus.NotRoutable =>
                    BadRequest(ExtendedError.Create(ErrorCode.ENDPOINT_NOT_ROUTABLE_400).ToString()),

                RemoteEraseStatus.RseFailed =>
                    BadRequest(ExtendedError.Create(ErrorCode.START_OPERATION_FAILED_400).ToString()),

                RemoteEraseStatus.UserConsentConflict =>
                    ResponseMessage(Request.CreateErrorResponse(HttpStatusCode.Conflict, ExtendedError.Create(ErrorCode.USER_CONSENT_CONFLICT_409).ToString())),

                RemoteEraseStatus.FeatureNotSupported =>
                    BadRequest(ExtendedError.Create(ErrorCode.FEATURE_NOT_SUPPORTED_ON_ENDPOINT_400).ToString()),

                RemoteEraseStatus.ServiceNotAllowed =>
                    BadRequest(ExtendedError.Create(ErrorCode.POWER_OP_NOT_SUPPORTED_400).ToString()),

                _ =>
                    InternalServerError()
            };
    }
}
