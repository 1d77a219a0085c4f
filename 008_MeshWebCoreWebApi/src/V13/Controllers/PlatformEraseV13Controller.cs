/*
 * Serves HTTP actions for one endpoint's platform erase: reading boot and erase status, clearing
 * boot settings, starting an erase and unconfiguring CSME. Each action checks the endpoint id,
 * builds caller info from the request principal and calls a repository. Any RemoteEraseStatus
 * other than Success goes through MapStatusCodeToHttpActionResult to become an HTTP error. Clear
 * and start write an audit entry only after success, but unconfigure writes its entry before it
 * checks the status, so failed attempts are also audited. Unexpected exceptions are logged under
 * the caller's user id and answered with 500.
 */
using System;
using System.Data.Entity.Core.Objects;
using System.Net.Http;
using System.Threading.Tasks;
using System.Web.Http;
using System.Web.Http.Description;
using MeshServersCommon.code;
using static MeshServersCommon.code.Globals;
using MeshServersCommon.code.Logging;
using static MeshServersCommon.MeshDatabase;
using MeshWebCore.WebApi.Filters;
using MeshWebCore.WebApi.Frameworks.AmtApiStack.DataModels;
using MeshWebCore.WebApi.Helpers;
using MeshWebCore.WebApi.Loggers;
using MeshWebCore.WebApi.Models;
using MeshWebCore.WebApi.V13.Models;
using MeshWebCore.WebApi.V13.Models.Repositories;
using MeshServersCommon.UserRoleSystem.Repositories;

namespace MeshWebCore.WebApi.V13.Controllers
{
    /// <summary>
    /// The endpointId segment is optional in every route, so a request without an id still matches.
    /// The id then reaches IsValidEndpointId as null, and that check decides the 400 response.
    /// </summary>
    [RouteMultiPrefix("api/v13/endpointOOBOperations/Single/PlatformErase")]
    public class PlatformEraseV13Controller : ApiController
    {
        /// <summary>
        /// Only the status read uses this repository; clear, start and unconfigure all go through
        /// _platformEraseRepo.
        /// </summary>
        private readonly IRemoteEraseRepository _remoteEraseRepo;
        private readonly IPlatformEraseRepository _platformEraseRepo;
        private readonly ICallerInfoHelper _callerInfoHelper;
        /// <summary>
        /// Used here only to validate the endpointId before any repository call.
        /// </summary>
        private readonly IEmaUtils _emaUtils;
        /// <summary>
        /// Serves two roles: capturing the request's URI, IP address and user agent, and writing
        /// the audit entries built from them.
        /// </summary>
        private readonly IEmaAuditLogger _emaAuditLogger;

        /// <summary>
        /// One instance is kept per controller and passed to every GetBootStatus call. The access
        /// rights start from false and only HasSecureEraseAccess is set. The other actions pass no
        /// AccessRights to their repository.
        /// </summary>
        private readonly AccessRights _accessRightsWithSecureEraseAccess = new AccessRights (false) {HasSecureEraseAccess = true};

        /// <summary>
        /// Dependencies are stored without null checks, so a missing one only fails when an action
        /// first uses it.
        /// </summary>
        public PlatformEraseV13Controller (IRemoteEraseRepository remoteEraseRepository,
            ICallerInfoHelper callerInfoHelper,
            IEmaUtils emaUtils, IEmaAuditLogger emaAuditLogger, IPlatformEraseRepository platformEraseRepository)
        {
            _remoteEraseRepo = remoteEraseRepository;
            _callerInfoHelper = callerInfoHelper;
            _emaUtils = emaUtils;
            _emaAuditLogger = emaAuditLogger;
            _platformEraseRepo = platformEraseRepository;
        }

        /// <summary>
        /// Gets the Remote Erase status.
        /// </summary>
        /// <param name="endpointId">The endpoint ID.</param>
        [Route("{endpointId?}/status")]
        [HttpGet]
        [ResponseType(typeof(BiosBootStatus))]
        [BuiltInRoleAuthorizationFilter(RolesRepository.RoleEnum.TenantAdministrator,
            RolesRepository.RoleEnum.EndpointGroupsCreator,
            RolesRepository.RoleEnum.EndpointGroupsUser)]
        [ScopeAuthorizationFilter(CC_ScopeEnum.EndpointManager)]
        public async Task<IHttpActionResult> GetRemoteEraseStatus(string endpointId = null)
        {
                        
            // Validating the endpointId GUID
            if (!_emaUtils.IsValidEndpointId(endpointId))
            {
                // The id is validated before the principal is read, so a bad id gets a 400 without
                // resolving caller info.
                return BadRequest(ExtendedError.Create(ErrorCode.ENDPOINTID_PARAMETER_INVALID_400).ToString());
            }

            var identity = RequestContext.Principal.Identity;
            // Caller info is resolved outside the try block. The catch handler needs
            // callerInfo.userId for its logger, and a failure here is not handled by this action.
            var callerInfo = _callerInfoHelper.GetCallerUserInfo(identity);

            try
            {
                // The tuple's boot status is only read after endpointStatus is Success. This is
                // the only await in the controller that uses ConfigureAwait(false).
                var (endpointStatus, biosBootStatus) = await _remoteEraseRepo.GetBootStatus(callerInfo, endpointId, _accessRightsWithSecureEraseAccess).ConfigureAwait(false);

                if (endpointStatus != RemoteEraseStatus.Success)
                {
                    // Every non-success status goes through the shared mapping, for example
                    // NotFound becomes 404 and UserWithoutAccess becomes 403.
                    return MapStatusCodeToHttpActionResult(endpointStatus);
                }

                // A successful call with no boot status gets the same 409 FW_NOT_READY response
                // that the mapping gives for RemoteEraseStatus.FwNotReady.
                if (biosBootStatus == null)
                {
                    return ResponseMessage(Request.CreateErrorResponse(System.Net.HttpStatusCode.Conflict,
                        ExtendedError.Create(ErrorCode.FW_NOT_READY_409).ToString()));
                }

                // Only this path returns a body: 200 with the BiosBootStatus.
                return Ok(biosBootStatus);
            }
            catch (Exception ex)
            {
                WebApiLogger.GetNLogger(callerInfo.userId)
                    .Error(ex, "Unexpected failure getting Platform Erase status of an endpoint " + endpointId);

                return InternalServerError();
            }
        }

        /// <summary>
        /// Calls the CLEAR_BOOT_SETTINGS operation, which resets the Platform Erase to the default values.
        /// </summary>
        /// <param name="endpointId">The endpoint ID.</param>
        [Route("{endpointId?}/clear")]
        [HttpPost]
        [ResponseType(typeof(RemoteEraseStatus))]
        [BuiltInRoleAuthorizationFilter(RolesRepository.RoleEnum.TenantAdministrator,
            RolesRepository.RoleEnum.EndpointGroupsCreator,
            RolesRepository.RoleEnum.EndpointGroupsUser)]
        [ScopeAuthorizationFilter(CC_ScopeEnum.EndpointManager)]
        public async Task<IHttpActionResult> ClearSecureErase(string endpointId = null)
        {
            // The start time is taken before validation, so the audit's ExecutionStartTimeUtc
            // covers validation and the repository call.
            var execTimeStartUtc = DateTime.UtcNow;

            // Validating the endpointId GUID
            if (!_emaUtils.IsValidEndpointId(endpointId))
            {
                return BadRequest(ExtendedError.Create(ErrorCode.ENDPOINTID_PARAMETER_INVALID_400).ToString());
            }

            var identity = RequestContext.Principal.Identity;
            var callerInfo = _callerInfoHelper.GetCallerUserInfo(identity);
            // Taken outside the try block so the audit entry can use its Uri, CallerIPAddress and
            // CallerUserAgent.
            var httpCallerInfo = _emaAuditLogger.GetHttpCallerInfo(Request);

            try
            {
                // ClearErase gets only the caller info and the id, with no AccessRights object.
                var status = await _platformEraseRepo.ClearErase(callerInfo, endpointId);

                if (status != RemoteEraseStatus.Success)
                {
                    // Returning here skips the audit entry, so a failed clear leaves no audit
                    // record.
                    return MapStatusCodeToHttpActionResult(status);
                }

                // Log audit event
                var auditLog = new EmaAuditLogEntry
                {
                    Source = LogEventSource.WebApi,
                    Action = LogEventAction.ResetBootSettings,
                    TenantId = callerInfo.tenantId,
                    Uri = httpCallerInfo.Uri,
                    ResourceId = endpointId,
                    ResourceName = LogEventAction.ResetBootSettings.ToString(),
                    ResourceType = LogResourceType.ENDPOINT,
                    CallerId = callerInfo.userId,
                    CallerName = callerInfo.userName, //person's name or API KEY Id
                    CallerIpAddress = httpCallerInfo.CallerIPAddress,
                    CallerUserAgent = httpCallerInfo.CallerUserAgent,
                    Event = "Clear BootSettings",
                    ExecutionStartTimeUtc = execTimeStartUtc,
                    ExecutionEndTimeUtc = DateTime.UtcNow,
                };
                // The audit write is awaited inside the try. If it throws, the catch returns 500
                // even though the clear already succeeded in the repository.
                await _emaAuditLogger.LogAuditAsync(auditLog);

                // On success the response is 204 with no body.
                return StatusCode(System.Net.HttpStatusCode.NoContent);
            }
            catch (Exception ex)
            {
                WebApiLogger.GetNLogger(callerInfo.userId)
                    .Error(ex, "Unexpected failure getting Platform Erase status of an endpoint " + endpointId);

                return InternalServerError();
            }
        }

        /// <summary>
        /// Starts a platform erase operation.
        /// </summary>
        /// <param name="newPlatformErase">The platform erase settings.</param>
        /// <param name="endpointId">The endpoint ID.</param>
        [HttpPost]
        [Route("{endpointId?}/start")]
        [BuiltInRoleAuthorizationFilter(RolesRepository.RoleEnum.TenantAdministrator,
            RolesRepository.RoleEnum.EndpointGroupsCreator,
            RolesRepository.RoleEnum.EndpointGroupsUser)]
        [ScopeAuthorizationFilter(CC_ScopeEnum.EndpointManager)]
        [ResponseType(typeof(void))]
        public async Task<IHttpActionResult> StartSecureErase(PlatformEraseStart newPlatformErase, string endpointId = null)
        {
            // The start time is taken before the switch, so rejected requests also spend time here
            // before returning.
            var execTimeStartUtc = DateTime.UtcNow;

            // The order of the cases matters. For example, a null body with an invalid id returns
            // MODEL_CANNOT_BE_NULL, because case null is tested first. The `{ }` pattern matches
            // any non-null body, so the second case only tests the id. `var _` matches anything,
            // so ModelState is checked last, and only for a non-null body with a valid id.
            switch (newPlatformErase) 
            {
                case null:
                    return BadRequest(ExtendedError.Create(ErrorCode.MODEL_CANNOT_BE_NULL_400).ToString());
                               
                // Validating the endpointId GUID
                case { } when !_emaUtils.IsValidEndpointId(endpointId):
                    return BadRequest(ExtendedError.Create(ErrorCode.ENDPOINTID_PARAMETER_INVALID_400).ToString());
                // ModelState holds the binding and validation results for PlatformEraseStart,
                // which WebTools turns into the error text.
                case var _ when !ModelState.IsValid:
                    return BadRequest(WebTools.GetInvalidModelStateErrorMessage(ModelState));
            }

            var identity = RequestContext.Principal.Identity;
            var callerInfo = _callerInfoHelper.GetCallerUserInfo(identity);
            var httpCallerInfo = _emaAuditLogger.GetHttpCallerInfo(Request);

            try
            {
                // Only the five start settings are copied, and CsmeUnconfigure stays at its
                // default, so this action never requests CSME unconfigure. SsdMasterPassword
                // reaches the repository but is not placed in the audit entry.
                var platformErase = new PlatformErase
                {
                    BiosReloadConfig = newPlatformErase.BiosReloadConfig,
                    ClearBiosNvmVars = newPlatformErase.ClearBiosNvmVars,
                    SsdErase = newPlatformErase.SsdErase,
                    SsdMasterPassword = newPlatformErase.SsdMasterPassword,
                    TpmClear = newPlatformErase.TpmClear,
                };

                var status = await _platformEraseRepo.StartPlatformErase(callerInfo, endpointId, platformErase);

                if (status != RemoteEraseStatus.Success)
                {
                    // As with clear, a failed start returns before any audit entry is written.
                    return MapStatusCodeToHttpActionResult(status);
                }

                // Log audit event
                var auditLog = new EmaAuditLogEntry
                {
                    Source = LogEventSource.WebApi,
                    Action = LogEventAction.StartPlatformErase,
                    TenantId = callerInfo.tenantId,
                    Uri = httpCallerInfo.Uri,
                    ResourceId = endpointId,
                    ResourceName = LogEventAction.StartPlatformErase.ToString(),
                    ResourceType = LogResourceType.ENDPOINT,
                    CallerId = callerInfo.userId,
                    CallerName = callerInfo.userName, //person's name or API KEY Id
                    CallerIpAddress = httpCallerInfo.CallerIPAddress,
                    CallerUserAgent = httpCallerInfo.CallerUserAgent,
                    Event = "Start Platform Erase",
                    ExecutionStartTimeUtc = execTimeStartUtc,
                    ExecutionEndTimeUtc = DateTime.UtcNow,
                };

                // The audit entry is written only after StartPlatformErase reports Success. An
                // exception here turns a started erase into a 500 response.
                await _emaAuditLogger.LogAuditAsync(auditLog);
                
                // On success the response is 204 with no body.
                return StatusCode(System.Net.HttpStatusCode.NoContent);
            }
            catch (Exception ex)
            {
                WebApiLogger.GetNLogger(callerInfo.userId)
                    .Error(ex, "Unexpected failure starting platform erase " + endpointId);

                return InternalServerError();
            }
        }

        /// <summary>
        /// Unconfigures CSME on the endpoint.
        /// </summary>
        /// <param name="endpointId">The endpoint ID.</param>
        [HttpPost]
        [Route("{endpointId?}/unconfigure")]
        [BuiltInRoleAuthorizationFilter(RolesRepository.RoleEnum.TenantAdministrator,
            RolesRepository.RoleEnum.EndpointGroupsCreator,
            RolesRepository.RoleEnum.EndpointGroupsUser)]
        [ScopeAuthorizationFilter(CC_ScopeEnum.EndpointManager)]
        [ResponseType(typeof(void))]
        public async Task<IHttpActionResult> UnconfigureCsme(string endpointId = null)
        {
             // Validating the endpointId GUID
            if (!_emaUtils.IsValidEndpointId(endpointId))
            {
                return BadRequest(ExtendedError.Create(ErrorCode.ENDPOINTID_PARAMETER_INVALID_400).ToString());
            }

            // Here the start time is taken after id validation, unlike clear and start.
            var execTimeStartUtc = DateTime.UtcNow;
            var identity = RequestContext.Principal.Identity;
            var callerInfo = _callerInfoHelper.GetCallerUserInfo(identity);
            var httpCallerInfo = _emaAuditLogger.GetHttpCallerInfo(Request);

            try
            {
                // Only CsmeUnconfigure is set, so this request carries none of the erase settings
                // used by start.
                var platformErase = new PlatformErase
                {
                    CsmeUnconfigure = true
                };

                // The status is not checked here. It is held until after the audit entry is
                // written.
                var status = await _platformEraseRepo.UnconfigureCsme(callerInfo, endpointId, platformErase);

                // Log audit event
                var auditLog = new EmaAuditLogEntry
                {
                    Source = LogEventSource.WebApi,
                    Action = LogEventAction.UnConfigureCsme,
                    TenantId = callerInfo.tenantId,
                    Uri = httpCallerInfo.Uri,
                    ResourceId = endpointId,
                    ResourceName = LogEventAction.UnConfigureCsme.ToString(),
                    ResourceType = LogResourceType.ENDPOINT,
                    CallerId = callerInfo.userId,
                    CallerName = callerInfo.userName, //person's name or API KEY Id
                    CallerIpAddress = httpCallerInfo.CallerIPAddress,
                    CallerUserAgent = httpCallerInfo.CallerUserAgent,
                    Event = "UnConfigure CSME",
                    ExecutionStartTimeUtc = execTimeStartUtc,
                    ExecutionEndTimeUtc = DateTime.UtcNow,
                };
                // This entry is written for both success and failure, and its Action and Event do
                // not record which one happened.
                await _emaAuditLogger.LogAuditAsync(auditLog);

                // The mapping is applied only after auditing. Success gives 204, and any other
                // status gives the mapped error.
                return status != RemoteEraseStatus.Success ? MapStatusCodeToHttpActionResult(status) : StatusCode(System.Net.HttpStatusCode.NoContent);
            }
            catch (Exception ex)
            {
                WebApiLogger.GetNLogger(callerInfo.userId)
                    .Error(ex, "Unexpected failure starting platform erase " + endpointId);

                return InternalServerError();
            }
        }

        /// <summary>
        /// Turns a repository status into an HTTP result. Callers only pass non-success values, but
        /// Success or any unlisted value would fall to the default 500. Most statuses become a 400
        /// with a specific ErrorCode, while the 403, 404 and 409 cases use their own helpers.
        /// </summary>
        protected IHttpActionResult MapStatusCodeToHttpActionResult(RemoteEraseStatus statusCode)
        {
            switch (statusCode)
            {
                case RemoteEraseStatus.InvalidEndpointId:
                    return BadRequest(ExtendedError.Create(ErrorCode.ENDPOINTID_PARAMETER_INVALID_400).ToString());
                case RemoteEraseStatus.UserWithoutAccess:
                    // The 403 is returned without an ExtendedError body.
                    return StatusCode(System.Net.HttpStatusCode.Forbidden);
                case RemoteEraseStatus.AmtNotPresent:
                    return BadRequest(ExtendedError.Create(ErrorCode.AMT_NOT_SUPPORTED_400).ToString());
                case RemoteEraseStatus.NotFound:
                    // The 404 likewise has no error body.
                    return NotFound();
                case RemoteEraseStatus.FwNotReady:
                    // ApiController's Conflict() carries no content, so this 409 is built on
                    // Request to include the ExtendedError text.
                    return ResponseMessage(Request.CreateErrorResponse(System.Net.HttpStatusCode.Conflict,
                        ExtendedError.Create(ErrorCode.FW_NOT_READY_409).ToString()));
                case RemoteEraseStatus.BadProvisioningState:
                    return BadRequest(ExtendedError.Create(ErrorCode.BAD_PROVISIONING_STATE_400).ToString());
                case RemoteEraseStatus.NotRoutable:
                    return BadRequest(ExtendedError.Create(ErrorCode.ENDPOINT_NOT_ROUTABLE_400).ToString());
                case RemoteEraseStatus.RpeFailed:
                    return BadRequest(ExtendedError.Create(ErrorCode.RPE_FAILED_400).ToString());
                case RemoteEraseStatus.RseFailed:
                    // RseFailed is reported with the generic START_OPERATION_FAILED code rather
                    // than a code of its own.
                    return BadRequest(ExtendedError.Create(ErrorCode.START_OPERATION_FAILED_400).ToString());
                case RemoteEraseStatus.UserConsentConflict:
                    // A consent conflict is a 409 like FwNotReady, but with USER_CONSENT_CONFLICT
                    // as its code.
                    return ResponseMessage(Request.CreateErrorResponse(System.Net.HttpStatusCode.Conflict,
                        ExtendedError.Create(ErrorCode.USER_CONSENT_CONFLICT_409).ToString()));
                case RemoteEraseStatus.FeatureNotSupported:
                    return BadRequest(
                        ExtendedError.Create(ErrorCode.FEATURE_NOT_SUPPORTED_ON_ENDPOINT_400).ToString());
                case RemoteEraseStatus.ServiceNotAllowed:
                    // ServiceNotAllowed is reported with the POWER_OP_NOT_SUPPORTED code.
                    return BadRequest(ExtendedError.Create(ErrorCode.POWER_OP_NOT_SUPPORTED_400).ToString());
                default:
                    // Any status not listed above, including Success, ends here as a bare 500.
                    return InternalServerError();
            }
        }
    }
}
