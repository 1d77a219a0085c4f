/*
 * ASP.NET Web API controller for one-click recovery on a single endpoint: it reads boot status,
 * lists boot options, starts a recovery boot with a chosen option, and clears boot settings. Each
 * action first validates the endpoint id and then resolves the caller from the request principal.
 * It then calls a repository that reports a RemoteEraseStatus, and any status other than Ok is
 * turned into an HTTP response by MapStatusCodeToHttpActionResult. The start and clear actions
 * write an audit entry only after the repository reports Ok. Exceptions raised inside the try
 * blocks are logged under the caller's user id and returned as 500.
 */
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
using Microsoft.AspNet.Identity;
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Security.Principal;
using System.Threading.Tasks;
using System.Web.Http;
using System.Web.Http.Description;
using static MeshServersCommon.UserRoleSystem.Repositories.RolesRepository;
using MeshWebCore.WebApi.Models;

namespace MeshWebCore.WebApi.V12.Controllers
{
    /// <summary>
    /// The endpointId segment is optional in every route below, so a request without it still
    /// reaches the action, and the IsValidEndpointId check decides whether it goes on.
    /// </summary>
    [RouteMultiPrefix("api/v12/endpointOOBOperations/Single/OCR")]
    public class OneClickRecoveryV12Controller : ApiController
    {
        private readonly ICallerInfoHelper _callerInfoHelper;
        private readonly IEmaUtils _emaUtils;
        private readonly IEmaAuditLogger _emaAuditLogger;
        /// <summary>
        /// Captured once in the constructor and written as ExecutionStartTimeUtc in audit entries,
        /// so the logged duration runs from controller creation to the moment the entry is built.
        /// </summary>
        private readonly DateTime _execStartTime;
        /// <summary>
        /// Passed to GetBootStatus as the access rights for the status read; only
        /// HasBootRecoveryAccess is set on top of what the false constructor argument gives.
        /// </summary>
        private readonly AccessRights _accessRightsWithBootRecoveryAccess = new AccessRights(false) { HasBootRecoveryAccess = true };
        private readonly IRemoteEraseRepository _remoteEraseRepository;
        private readonly IOneClickRecoveryRepository _oneClickRecoveryRepository;

        /// <summary>
        /// Dependencies are stored as given, with no null checks, so a missing one only fails when
        /// an action first uses it.
        /// </summary>
        public OneClickRecoveryV12Controller(ICallerInfoHelper callerInfoHelper, IEmaUtils emaUtils, IEmaAuditLogger emaAuditLogger,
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

        [Obsolete]
        [Route("{endpointId?}/status")]
        [HttpGet]
        [BuiltInRoleAuthorizationFilter(RoleEnum.TenantAdministrator, RoleEnum.EndpointGroupsUser, RoleEnum.EndpointGroupsCreator)]
        [ScopeAuthorizationFilter(CC_ScopeEnum.EndpointManager)]
        public async Task<IHttpActionResult> GetOneClickRecoveryStatusAsync(string endpointId)
        {
            // The id is checked before the caller is resolved, so a malformed id returns 400
            // without any repository work.
            if (!_emaUtils.IsValidEndpointId(endpointId))
            {
                return BadRequest(ExtendedError.Create(ErrorCode.ENDPOINTID_PARAMETER_INVALID_400).ToString());
            }
            IIdentity e = RequestContext.Principal.Identity;
            // The caller is resolved outside the try block, so an exception here is not logged by
            // the handler below.
            CallerUserInfo callerInfo = _callerInfoHelper.GetCallerUserInfo(e);

            try
            {
                // The repository returns a status together with the boot status; the boot status
                // is only read when the status is Ok.
                var (status, bootStatus) =
                    await _remoteEraseRepository.GetBootStatus(callerInfo, endpointId, _accessRightsWithBootRecoveryAccess).ConfigureAwait(false);

                if (status != RemoteEraseStatus.Ok)
                {
                    return MapStatusCodeToHttpActionResult(status);
                }
                // An Ok status with no boot status produces the same 409 FW_NOT_READY response
                // that the mapper gives for FwNotReady.
                if (bootStatus is null)
                {
                    return ResponseMessage(Request.CreateErrorResponse(HttpStatusCode.Conflict, ExtendedError.Create(ErrorCode.FW_NOT_READY_409).ToString()));
                }
                return Ok(bootStatus);
            }
            catch (Exception ex)
            {
                WebApiLogger.GetNLogger(callerInfo.userId).Error(ex,
                    $"Unexpected failure getting One click recovery status of an endpoint {endpointId}");
                return InternalServerError();
            }
        }

        [Obsolete]
        [Route("{endpointId?}/BootOptions")]
        [HttpGet]
        [ResponseType(typeof(List<OcrBootOption>))]
        [BuiltInRoleAuthorizationFilter(RoleEnum.TenantAdministrator, RoleEnum.EndpointGroupsUser, RoleEnum.EndpointGroupsCreator)]
        [ScopeAuthorizationFilter(CC_ScopeEnum.EndpointManager)]
        public async Task<IHttpActionResult> GetOneClickRecoveryBootOptions(string endpointId)
        {
            if (!_emaUtils.IsValidEndpointId(endpointId))
            {
                return BadRequest(ExtendedError.Create(ErrorCode.ENDPOINTID_PARAMETER_INVALID_400).ToString());
            }
            IIdentity e = RequestContext.Principal.Identity;
            CallerUserInfo callerInfo = _callerInfoHelper.GetCallerUserInfo(e);

            try
            {
                // tenantId.Value is read inside the try block, so a caller without a tenant id
                // raises an exception that is logged and returned as 500.
                var (status, bootOptions) =
                    await _oneClickRecoveryRepository.GetBootSourceSettingsAsync(callerInfo.userName, callerInfo.userId, endpointId, callerInfo.tenantId.Value)
                                                     .ConfigureAwait(false);

                if (status != RemoteEraseStatus.Ok)
                {
                    return MapStatusCodeToHttpActionResult(status);
                }
                return Ok(bootOptions);
            }
            catch (Exception ex)
            {
                WebApiLogger.GetNLogger(callerInfo.userId).Error(ex,
                    $"Unexpected failure getting One click recovery boot options of an endpoint {endpointId}");
                return InternalServerError();
            }
        }

        [Obsolete]
        [Route("{endpointId?}/start")]
        [HttpPost]
        [BuiltInRoleAuthorizationFilter(RoleEnum.TenantAdministrator, RoleEnum.EndpointGroupsCreator, RoleEnum.EndpointGroupsUser)]
        [ScopeAuthorizationFilter(CC_ScopeEnum.EndpointManager)]
        public async Task<IHttpActionResult> PostStartOneClickRecoveryBoot(string endpointId, OcrBootOption bootOption)
        {
            if (!_emaUtils.IsValidEndpointId(endpointId))
            {
                return BadRequest(ExtendedError.Create(ErrorCode.ENDPOINTID_PARAMETER_INVALID_400).ToString());

            }
            // The null-body check runs before the ModelState check, so a missing body gets the
            // specific MODEL_CANNOT_BE_NULL error instead of a generic model-state message.
            if (bootOption == null)
            {
                return BadRequest(ExtendedError.Create(ErrorCode.MODEL_CANNOT_BE_NULL_400).ToString());
            }
            if (!ModelState.IsValid)
            {
                return BadRequest(WebTools.GetInvalidModelStateErrorMessage(ModelState));
            }
            IIdentity e = RequestContext.Principal.Identity;
            CallerUserInfo callerInfo = _callerInfoHelper.GetCallerUserInfo(e);

            try
            {
                string bootOptionString = bootOption.BootOption;
                // HTTP caller details (URI, IP, user agent) are captured here for the audit entry
                // written after a successful start.
                HttpCallerInfo callerInfo1 = _emaAuditLogger.GetHttpCallerInfo(Request);
                Guid tenantId = callerInfo.tenantId.Value;

                // User and endpoint access are checked before the HTTPS decision or the port
                // check, so a rejected caller gets the mapped status and no boot-type lookup is
                // done.
                RemoteEraseStatus checkResult = await _oneClickRecoveryRepository.CheckUserAndEndpointAsync(callerInfo.userId, endpointId);

                if (checkResult != RemoteEraseStatus.Ok)
                {
                    return MapStatusCodeToHttpActionResult(checkResult);
                }

                // The recovery port check runs only for HTTPS boot requests, because the &&
                // short-circuits for every other boot option.
                bool isHttpsBootRequest = await _oneClickRecoveryRepository.IsHttpsBootRequestAsync(tenantId, bootOptionString, callerInfo);
                if (isHttpsBootRequest &&
                    !await _oneClickRecoveryRepository.ValidateRecoveryPortIsEnabledAsync().ConfigureAwait(false))
                {
                    WebApiLogger.GetNLogger(callerInfo.userId)
                        .Error($"Cannot do HTTPS boot since Recovery Server Port is not enabled.");
                    // A disabled recovery port is reported only in the log; the client receives a
                    // bare 500.
                    return InternalServerError();
                }

                RemoteEraseStatus status = await _oneClickRecoveryRepository.StartAsync(callerInfo, endpointId, isHttpsBootRequest, bootOptionString);

                // StartAsync's NotFound is handled here first: it becomes 400 BOOTOPTION_NOT_FOUND
                // instead of the 404 the mapper would give. For example, an unknown option name
                // yields 400, not 404.
                if (status == RemoteEraseStatus.NotFound)
                {
                    return BadRequest(ExtendedError.Create(ErrorCode.BOOTOPTION_NOT_FOUND_400).ToString());
                }

                if (status != RemoteEraseStatus.Ok)
                {
                    return MapStatusCodeToHttpActionResult(status);
                }
                // The audit entry is written only after StartAsync returns Ok. An exception from
                // this write goes to the catch below and yields 500, even though the boot has
                // already started.
                await _emaAuditLogger.LogAuditAsync(new EmaAuditLogEntry

                {
                    Source = LogEventSource.WebApi,
                    Action = LogEventAction.StartOcrBoot,
                    TenantId = callerInfo.tenantId,
                    Uri = callerInfo1.Uri,
                    ResourceId = endpointId,
                    ResourceName = LogEventAction.StartOcrBoot.ToString(),
                    ResourceType = LogResourceType.ENDPOINT,
                    CallerId = callerInfo.userId,
                    CallerName = callerInfo.userName,
                    CallerIpAddress = callerInfo1.CallerIPAddress,
                    CallerUserAgent = callerInfo1.CallerUserAgent,
                    Event = $"Started OCR Boot with '{bootOptionString}'",
                    ExecutionStartTimeUtc = _execStartTime,
                    ExecutionEndTimeUtc = DateTime.UtcNow
                }).ConfigureAwait(false);                
                // Success returns 204 with no body.
                return StatusCode(HttpStatusCode.NoContent);
            }
            catch (Exception ex)
            {
                WebApiLogger.GetNLogger(callerInfo.userId).Error(ex, $"Unexpected failure Starting One Click Recovery of an endpoint {endpointId}");
                return InternalServerError();
            }
        }

        [Obsolete]
        [Route("{endpointId?}/clear")]
        [HttpPost]
        [BuiltInRoleAuthorizationFilter(RoleEnum.TenantAdministrator, RoleEnum.EndpointGroupsCreator, RoleEnum.EndpointGroupsUser)]
        [ScopeAuthorizationFilter(CC_ScopeEnum.EndpointManager)]
        public async Task<IHttpActionResult> ClearOneClickRecoveryAsync(string endpointId = null)
        {
            // endpointId defaults to null, so a route without the segment still binds and is
            // judged here.
            if (!_emaUtils.IsValidEndpointId(endpointId))
            {
                return BadRequest(ExtendedError.Create(ErrorCode.ENDPOINTID_PARAMETER_INVALID_400).ToString());
            }
            IIdentity identity = RequestContext.Principal.Identity;

            CallerUserInfo callerInfo = _callerInfoHelper.GetCallerUserInfo(identity);
            // Unlike the start action, the HTTP caller details are taken before the try block, so
            // a failure here is not caught or logged by the handler.
            HttpCallerInfo callerInfo1 = _emaAuditLogger.GetHttpCallerInfo(Request);

            try
            {
                // ClearOcr's status alone decides the outcome; any non-Ok value goes through the
                // mapper, including NotFound, which becomes 404.
                RemoteEraseStatus status = await _oneClickRecoveryRepository.ClearOcr(callerInfo, endpointId);
                if (status != RemoteEraseStatus.Ok)
                {
                    return MapStatusCodeToHttpActionResult(status);
                }

                // Logged under the ResetBootSettings action with a fixed event text. No
                // ConfigureAwait is applied here, unlike the start action's audit call.
                await _emaAuditLogger.LogAuditAsync(new EmaAuditLogEntry

                {
                    Source = LogEventSource.WebApi,
                    Action = LogEventAction.ResetBootSettings,
                    TenantId = callerInfo.tenantId,
                    Uri = callerInfo1.Uri,
                    ResourceId = endpointId,
                    ResourceName = LogEventAction.ResetBootSettings.ToString(),
                    ResourceType = LogResourceType.ENDPOINT,
                    CallerId = callerInfo.userId,
                    CallerName = callerInfo.userName,
                    CallerIpAddress = callerInfo1.CallerIPAddress,
                    CallerUserAgent = callerInfo1.CallerUserAgent,
                    Event = "Clear BootSettings",
                    ExecutionStartTimeUtc = _execStartTime,
                    ExecutionEndTimeUtc = DateTime.UtcNow
                });

                return StatusCode(HttpStatusCode.NoContent);
            }
            catch (Exception ex)
            {
                WebApiLogger.GetNLogger(callerInfo.userId).Error(ex, $"Unexpected failure getting One Click Recovery of an endpoint {endpointId}");

                return InternalServerError();
            }
        }

        /// <summary>
        /// Translates a non-Ok repository status into an HTTP result. Ok has no case, so passing it
        /// would fall to the default and return 500. Any status not listed below also returns 500.
        /// </summary>
        protected IHttpActionResult MapStatusCodeToHttpActionResult(RemoteEraseStatus statusCode)
        {
            switch (statusCode)
            {
                case RemoteEraseStatus.InvalidEndpointId:
                    return BadRequest(ExtendedError.Create(ErrorCode.ENDPOINTID_PARAMETER_INVALID_400).ToString());
                case RemoteEraseStatus.UserWithoutAccess:
                    // Access denial returns a bare 403 with no extended error body.
                    return StatusCode(HttpStatusCode.Forbidden);
                case RemoteEraseStatus.AmtNotPresent:
                    return BadRequest(ExtendedError.Create(ErrorCode.AMT_NOT_SUPPORTED_400).ToString());
                case RemoteEraseStatus.NotFound:
                    // NotFound maps to a plain 404 here; the start action handles NotFound itself
                    // before calling this method.
                    return NotFound();
                case RemoteEraseStatus.FwNotReady:
                    // The 409 responses are built with CreateErrorResponse so they can carry the
                    // extended error text in the body.
                    return ResponseMessage(Request.CreateErrorResponse(HttpStatusCode.Conflict, ExtendedError.Create(ErrorCode.FW_NOT_READY_409).ToString()));

                case RemoteEraseStatus.BadProvisioningState:
                    return BadRequest(ExtendedError.Create(ErrorCode.BAD_PROVISIONING_STATE_400).ToString());
                case RemoteEraseStatus.NotRoutable:
                    return BadRequest(ExtendedError.Create(ErrorCode.ENDPOINT_NOT_ROUTABLE_400).ToString());
                case RemoteEraseStatus.RseFailed:
                    // A failed RSE start is reported as a client error (400), not as a server
                    // error.
                    return BadRequest(ExtendedError.Create(ErrorCode.START_OPERATION_FAILED_400).ToString());
                case RemoteEraseStatus.UserConsentConflict:
                    return ResponseMessage(Request.CreateErrorResponse(HttpStatusCode.Conflict, ExtendedError.Create(ErrorCode.USER_CONSENT_CONFLICT_409).ToString()));
                case RemoteEraseStatus.FeatureNotSupported:
                    return BadRequest(ExtendedError.Create(ErrorCode.FEATURE_NOT_SUPPORTED_ON_ENDPOINT_400).ToString());
                case RemoteEraseStatus.ServiceNotAllowed:
                    // ServiceNotAllowed is reported with the POWER_OP_NOT_SUPPORTED error code.
                    return BadRequest(ExtendedError.Create(ErrorCode.POWER_OP_NOT_SUPPORTED_400).ToString());
                default:
                    return InternalServerError();
            }
        }
    }
}
