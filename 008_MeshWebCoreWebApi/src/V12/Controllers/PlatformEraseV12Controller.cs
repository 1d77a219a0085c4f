/*
 * Serves per-endpoint platform erase operations for the v12 API: reading boot status, clearing
 * boot settings, starting an erase and unconfiguring CSME. Each action first checks the endpoint
 * id and returns 400 before touching anything else. It then resolves the caller from the request
 * principal and calls a repository that answers with a RemoteEraseStatus. Any status other than
 * Success is turned into an HTTP error by MapStatusCodeToHttpActionResult. The three POST actions
 * also write an audit entry with start and end UTC times. Unexpected exceptions are logged against
 * the caller's user id and answered with a bare 500.
 */
using System;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using System.Web.Http;
using System.Web.Http.Description;
using MeshServersCommon;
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
using static MeshServersCommon.UserRoleSystem.Repositories.RolesRepository;

namespace MeshWebCore.WebApi.V12.Controllers
{
    /// <summary>
    /// The endpointId route segment binds to each action's optional string parameter, so a null or
    /// malformed value reaches the action and is rejected there by IsValidEndpointId.
    /// </summary>
    [RouteMultiPrefix("api/v12/endpointOOBOperations/Single/PlatformErase")]
    public class PlatformEraseV12Controller : ApiController
    {
        private readonly IRemoteEraseRepository _remoteEraseRepo;
        private readonly IPlatformEraseRepository _platformEraseRepo;
        private readonly ICallerInfoHelper _callerInfoHelper;
        private readonly IEmaUtils _emaUtils;
        private readonly IEmaAuditLogger _emaAuditLogger;
        /// <summary>
        /// Built once per controller instance with secure-erase access switched on, and passed only
        /// to the boot-status query; the other repository calls take no access-rights argument.
        /// </summary>
        private readonly AccessRights _accessRightsWithSecureEraseAccess = new AccessRights(false) { HasSecureEraseAccess = true };

        /// <summary>
        /// Stores the injected services without null checks; every action depends on all of them
        /// except the remote-erase repository, which only the status action uses.
        /// </summary>
        public PlatformEraseV12Controller(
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

        [Obsolete]
        [Route("{endpointId?}/status")]
        [HttpGet]
        [ResponseType(typeof(BiosBootStatus))]
        [BuiltInRoleAuthorizationFilter(RoleEnum.TenantAdministrator, RoleEnum.EndpointGroupsCreator, RoleEnum.EndpointGroupsUser)]
        [ScopeAuthorizationFilter(CC_ScopeEnum.EndpointManager)]
        public async Task<IHttpActionResult> GetRemoteEraseStatus(string endpointId = null)
        {
            // Check if the endpoint Id is valid(not null and valid guid format)
            if (!_emaUtils.IsValidEndpointId(endpointId))
            {
                // Returned before caller info is resolved, so an invalid id never reaches the
                // repository or the logger.
                return BadRequest(ExtendedError.Create(ErrorCode.ENDPOINTID_PARAMETER_INVALID_400).ToString());
            }
            var identity = RequestContext.Principal.Identity;
            var callerInfo = _callerInfoHelper.GetCallerUserInfo(identity);

            try
            {
                // The repository returns a status plus an optional boot status, deconstructed
                // here; the status is checked first and the payload is only trusted when it is
                // Success.
                var (status, biosBootStatus) = await _remoteEraseRepo.GetBootStatus(callerInfo, endpointId, _accessRightsWithSecureEraseAccess).ConfigureAwait(false);

                if (status != RemoteEraseStatus.Success)
                    return MapStatusCodeToHttpActionResult(status);

                // A Success status with no boot status is answered with 409 FW_NOT_READY, the same
                // response the mapper gives for RemoteEraseStatus.FwNotReady.
                if (biosBootStatus == null)
                {
                    return ResponseMessage(Request.CreateErrorResponse(HttpStatusCode.Conflict, ExtendedError.Create(ErrorCode.FW_NOT_READY_409).ToString()));
                }

                return Ok(biosBootStatus);
            }
            catch (Exception ex)
            {
                // The logger is keyed by the caller's user id; only the log receives the
                // exception, the client gets an empty 500.
                var nLogger = WebApiLogger.GetNLogger(callerInfo.userId);
                nLogger.Error(ex, "Unexpected failure getting Platform Erase status of an endpoint " + endpointId);
                return InternalServerError();
            }
        }

        [Obsolete]
        [Route("{endpointId?}/clear")]
        [HttpPost]
        [ResponseType(typeof(RemoteEraseStatus))]
        [BuiltInRoleAuthorizationFilter(RoleEnum.TenantAdministrator, RoleEnum.EndpointGroupsCreator, RoleEnum.EndpointGroupsUser)]
        [ScopeAuthorizationFilter(CC_ScopeEnum.EndpointManager)]
        public async Task<IHttpActionResult> ClearSecureErase(string endpointId = null)
        {
            // Captured before validation, so the audited execution time covers validation, caller
            // lookup and the repository call.
            DateTime execTimeStartUtc = DateTime.UtcNow;

            // Check if the endpoint Id is valid(not null and valid guid format)
            if (!_emaUtils.IsValidEndpointId(endpointId))
            {
                return BadRequest(ExtendedError.Create(ErrorCode.ENDPOINTID_PARAMETER_INVALID_400).ToString());
            }
            var identity = RequestContext.Principal.Identity;
            var callerInfo = _callerInfoHelper.GetCallerUserInfo(identity);
            // Supplies the request URI, caller IP address and user agent that go into the audit
            // entry.
            var httpCallerInfo = _emaAuditLogger.GetHttpCallerInfo(Request);

            try
            {
                // No access rights are passed here, unlike the status query.
                var status = await _platformEraseRepo.ClearErase(callerInfo, endpointId);

                if (status != RemoteEraseStatus.Success)
                    return MapStatusCodeToHttpActionResult(status);

                // Reached only after a Success status, so rejected clears leave no audit entry. If
                // writing the entry throws, the catch below returns 500 even though the repository
                // already reported success.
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

                // 204 with no body; the response carries nothing about the endpoint's new state.
                return StatusCode(HttpStatusCode.NoContent);
            }
            catch (Exception ex)
            {
                var nLogger = WebApiLogger.GetNLogger(callerInfo.userId);
                nLogger.Error(ex, "Unexpected failure getting Platform Erase status of an endpoint " + endpointId);
                return InternalServerError();
            }
        }

        [Obsolete]
        [Route("{endpointId?}/start")]
        [HttpPost]
        [BuiltInRoleAuthorizationFilter(RoleEnum.TenantAdministrator, RoleEnum.EndpointGroupsCreator, RoleEnum.EndpointGroupsUser)]
        [ScopeAuthorizationFilter(CC_ScopeEnum.EndpointManager)]
        [ResponseType(typeof(void))]
        public async Task<IHttpActionResult> StartSecureErase(PlatformEraseStart newPlatformErase, string endpointId = null)
        {
            // Start time for the audit entry, taken before any validation as in ClearSecureErase.
            DateTime execTimeStartUtc = DateTime.UtcNow;

            // Check if the endpoint Id is valid(not null and valid guid format)
            if (!_emaUtils.IsValidEndpointId(endpointId))
            {
                return BadRequest(ExtendedError.Create(ErrorCode.ENDPOINTID_PARAMETER_INVALID_400).ToString());
            }

            // ModelState holds the binding and validation result for newPlatformErase.
            if (!ModelState.IsValid)
            {
                return BadRequest(WebTools.GetInvalidModelStateErrorMessage(ModelState));
            }

            // A revert request needs a PSID; null, empty and whitespace-only values all count as
            // missing, so PyriteRevert=true with PyritePsid="  " gives 400
            // MODEL_PYRITEPSID_CANNOT_BE_EMPTY.
            if (newPlatformErase.PyriteRevert && string.IsNullOrWhiteSpace(newPlatformErase.PyritePsid))
            {
                return BadRequest(ExtendedError.Create(ErrorCode.MODEL_PYRITEPSID_CANNOT_BE_EMPTY_400).ToString());
            }

            // Same rule for SSD erase: SsdErase=true needs a non-blank master password or the
            // request is rejected with 400.
            if (newPlatformErase.SsdErase && string.IsNullOrWhiteSpace(newPlatformErase.SsdMasterPassword))
            {
                return BadRequest(ExtendedError.Create(ErrorCode.MODEL_SSDMASTERPASSWORD_CANNOT_BE_EMPTY_400).ToString());
            }

            var identity = RequestContext.Principal.Identity;
            var callerInfo = _callerInfoHelper.GetCallerUserInfo(identity);
            var httpCallerInfo = _emaAuditLogger.GetHttpCallerInfo(Request);

            try
            {
                // Translates the API request model into the framework's PlatformErase data model,
                // which is what the repository accepts.
                var remoteErase = new Frameworks.AmtApiStack.DataModels.PlatformErase()
                {
                    BiosReloadConfig = newPlatformErase.BiosReloadConfig,
                    ClearBiosNvmVars = newPlatformErase.ClearBiosNvmVars,
                    SsdErase = newPlatformErase.SsdErase,
                    SsdMasterPassword = newPlatformErase.SsdMasterPassword,
                    TpmClear = newPlatformErase.TpmClear
                };
                // Unlike the status query, this await has no ConfigureAwait(false), so the
                // continuation resumes on the request context.
                var status = await _platformEraseRepo.StartPlatformErase(callerInfo, endpointId, remoteErase);

                if (status != RemoteEraseStatus.Success)
                    return MapStatusCodeToHttpActionResult(status);

                // Written only after a Success status; a failure while writing it is caught below
                // and turned into 500 although the erase was already started.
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

                return StatusCode(HttpStatusCode.NoContent);
            }
            catch (Exception ex)
            {
                var nLogger = WebApiLogger.GetNLogger(callerInfo.userId);
                nLogger.Error(ex, "Unexpected failure starting platform erase " + endpointId);
                return InternalServerError();
            }
        }

        [Obsolete]
        [Route("{endpointId?}/unconfigure")]
        [HttpPost]
        [BuiltInRoleAuthorizationFilter(RoleEnum.TenantAdministrator, RoleEnum.EndpointGroupsCreator, RoleEnum.EndpointGroupsUser)]
        [ScopeAuthorizationFilter(CC_ScopeEnum.EndpointManager)]
        [ResponseType(typeof(void))]
        public async Task<IHttpActionResult> UnconfigureCsme(string endpointId = null)
        {
            // Check if the endpoint Id is valid(not null and valid guid format)
            if (!_emaUtils.IsValidEndpointId(endpointId))
            {
                return BadRequest(ExtendedError.Create(ErrorCode.ENDPOINTID_PARAMETER_INVALID_400).ToString());
            }

            // Unlike the other POST actions, the start time is taken after the id check, so the
            // audited duration excludes validation.
            DateTime execTimeStartUtc = DateTime.UtcNow;
            var identity = RequestContext.Principal.Identity;
            var callerInfo = _callerInfoHelper.GetCallerUserInfo(identity);
            var httpCallerInfo = _emaAuditLogger.GetHttpCallerInfo(Request);

            try
            {
                // Only CsmeUnconfigure is set; every other flag keeps the data model's default
                // value.
                var remoteErase = new Frameworks.AmtApiStack.DataModels.PlatformErase()
                {
                    CsmeUnconfigure = true,
                };
                // The status is held and checked only after the audit entry is written.
                var status = await _platformEraseRepo.UnconfigureCsme(callerInfo, endpointId, remoteErase);

                // Written whatever the repository returned, so failed unconfigure attempts are
                // audited too, unlike clear and start.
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

                // A non-success status is mapped to its error response; Success gives 204.
                return status != RemoteEraseStatus.Success ? MapStatusCodeToHttpActionResult(status) : StatusCode(HttpStatusCode.NoContent);
            }
            catch (Exception ex)
            {
                var nLogger = WebApiLogger.GetNLogger(callerInfo.userId);
                nLogger.Error(ex, "Unexpected failure starting platform erase " + endpointId);
                return InternalServerError();
            }
        }

        /// <summary>
        /// Turns a non-success RemoteEraseStatus into an HTTP result. Most statuses become 400 with
        /// their own ExtendedError code; UserWithoutAccess becomes 403, NotFound 404, and
        /// FwNotReady and UserConsentConflict 409 with an error body. Success has no case and falls
        /// to the default 500, so every caller checks for Success before calling this. Example:
        /// RseFailed gives 400 START_OPERATION_FAILED_400.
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
                    // Request.CreateErrorResponse is used so the 409 carries the extended error
                    // text in its body.
                    return ResponseMessage(Request.CreateErrorResponse(HttpStatusCode.Conflict, ExtendedError.Create(ErrorCode.FW_NOT_READY_409).ToString()));
                case RemoteEraseStatus.BadProvisioningState:
                    return BadRequest(ExtendedError.Create(ErrorCode.BAD_PROVISIONING_STATE_400).ToString());
                case RemoteEraseStatus.NotRoutable:
                    return BadRequest(ExtendedError.Create(ErrorCode.ENDPOINT_NOT_ROUTABLE_400).ToString());
                case RemoteEraseStatus.RpeFailed:
                    return BadRequest(ExtendedError.Create(ErrorCode.RPE_FAILED_400).ToString());
                case RemoteEraseStatus.RseFailed:
                    return BadRequest(ExtendedError.Create(ErrorCode.START_OPERATION_FAILED_400).ToString());
                case RemoteEraseStatus.UserConsentConflict:
                    return ResponseMessage(Request.CreateErrorResponse(HttpStatusCode.Conflict, ExtendedError.Create(ErrorCode.USER_CONSENT_CONFLICT_409).ToString()));
                case RemoteEraseStatus.FeatureNotSupported:
                    return BadRequest(ExtendedError.Create(ErrorCode.FEATURE_NOT_SUPPORTED_ON_ENDPOINT_400).ToString());
                case RemoteEraseStatus.ServiceNotAllowed:
                    return BadRequest(ExtendedError.Create(ErrorCode.POWER_OP_NOT_SUPPORTED_400).ToString());
                default:
                    // Should be unreachable code. Used as a "just in case".
                    return InternalServerError();
            }
        }
    }
}
