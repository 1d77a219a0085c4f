/*
 * Exposes HTTP endpoints that drive a user-consent (opt-in) flow on a single endpoint: reading its
 * state, starting it, sending a code, cancelling it and choosing the display. Each action
 * validates its inputs, resolves the caller's info, calls the matching repository method, and
 * turns the returned AmtOptInState into an HTTP result through CheckOptInResult. The four
 * state-changing actions also pass that state to LogLocalEvent, which writes an audit entry only
 * for the success, no-access and invalid-code outcomes. Any exception from the repository is
 * logged by its message only and returned as 500.
 */
namespace MeshWebCore.WebApi.V13.Controllers
{
    using static ManageabilityStack.AmtUserConsent;
    using MeshServersCommon.code;
    using static MeshServersCommon.code.Globals;
    using MeshServersCommon.code.Logging;
    using static MeshServersCommon.MeshDatabase;
    using MeshServersCommon.UserRoleSystem.Repositories;
    using MeshWebCore.WebApi.Filters;
    using MeshWebCore.WebApi.Frameworks.AmtApiStack.DataModels;
    using MeshWebCore.WebApi.Helpers;
    using MeshWebCore.WebApi.Loggers;
    using MeshWebCore.WebApi.V13.Models.Repositories;
    using System;
    using System.Net.Http;
    using System.Threading.Tasks;
    using System.Web.Http;
    using System.Web.Http.Description;

    [RouteMultiPrefix("api/v13/endpointOOBOperations/Single/UserConsent")]
    public class UserConsentV13Controller : ApiController
    {
        private readonly ICallerInfoHelper _callerInfoHelper;
        private readonly IEmaAuditLogger _emaAuditLogger;
        private readonly IEmaUtils _emaUtils;
        private readonly IUserConsentRepository _userConsentRepository;
        /// <summary>
        /// This is set once when the controller is built and becomes the start time of every audit
        /// entry this instance writes, so the logged duration counts from construction, not from
        /// the repository call.
        /// </summary>
        private readonly DateTime _execStartTime;

        /// <summary>
        /// These bounds are inclusive, so 999999 is accepted and 1000000 is rejected with
        /// USER_CONSENT_CODE_INVALID_400.
        /// </summary>
        private const int UserConsentCodeMinValue = 0;
        private const int UserConsentCodeMaxValue = 999999;

        public UserConsentV13Controller (
            ICallerInfoHelper callerInfoHelper,
            IEmaAuditLogger emaAuditLogger,
            IEmaUtils emaUtils,
            IUserConsentRepository userConsentRepository)
        {
            _callerInfoHelper = callerInfoHelper;
            _emaAuditLogger = emaAuditLogger;
            _emaUtils = emaUtils;
            _userConsentRepository = userConsentRepository;
            // The start time is taken in UTC so that it matches the UTC end time stamped in
            // LogToEmaAuditLogger.
            _execStartTime = DateTime.UtcNow;
        }

        [HttpGet]
        [Route("{endpointId?}")]
        [ResponseType(typeof(UserConsentState))]
        [BuiltInRoleAuthorizationFilter(
            RolesRepository.RoleEnum.TenantAdministrator,
            RolesRepository.RoleEnum.EndpointGroupsCreator,
            RolesRepository.RoleEnum.EndpointGroupsUser)]
        [ScopeAuthorizationFilter(CC_ScopeEnum.EndpointManager)]
        public async Task<IHttpActionResult> GetUserConsentState(string endpointId = null)
        {
            // The endpoint id is checked before any caller lookup or repository call, so a bad id
            // returns 400 without touching the endpoint.
            if (!_emaUtils.IsValidEndpointId(endpointId))
            {
                return BadRequest(ExtendedError.Create(ErrorCode.ENDPOINTID_PARAMETER_INVALID_400).ToString());
            }

            CallerUserInfo callerInfo = _callerInfoHelper.GetCallerUserInfo(this.RequestContext.Principal.Identity);
            try
            {
                // The repository returns two values. The opt-in state decides the outcome first,
                // and the consent state is used only when that state is Success.
                var (amtOptInState, userConsentState) = await _userConsentRepository.ProcessAmtUserConsentStateRequestAsync(endpointId, callerInfo).ConfigureAwait(false);

                if (amtOptInState != AmtOptInState.Success)
                {
                    // Success never reaches CheckOptInResult here, so this read action never
                    // returns the 204 that the other actions give on success.
                    return CheckOptInResult(amtOptInState);
                }
                else if (userConsentState == null)
                {
                    // A successful call with no consent state is reported like a firmware that is
                    // not ready: 409 with FW_NOT_READY_409.
                    return ResponseMessage(Request.CreateErrorResponse(System.Net.HttpStatusCode.Conflict, ExtendedError.Create(ErrorCode.FW_NOT_READY_409).ToString()));
                }
                else
                {
                    return Ok(userConsentState);
                }
            }
            catch (Exception ex)
            {
                // Only the exception message is logged, without the stack trace. No audit entry is
                // written for this read action.
                WebApiLogger.GetNLogger(callerInfo.userId).Error(ex.Message);
                return InternalServerError();
            }
        }

        /// <summary>
        /// Starting the flow returns 204 on success and has no response body.
        /// </summary>
        [HttpPost]
        [Route("{endpointId?}/start")]
        [BuiltInRoleAuthorizationFilter(
            RolesRepository.RoleEnum.TenantAdministrator,
            RolesRepository.RoleEnum.EndpointGroupsCreator,
            RolesRepository.RoleEnum.EndpointGroupsUser)]
        [ScopeAuthorizationFilter(CC_ScopeEnum.EndpointManager)]
        public async Task<IHttpActionResult> StartUserConsent(string endpointId = null)
        {
            if (!_emaUtils.IsValidEndpointId(endpointId))
            {
                return BadRequest(ExtendedError.Create(ErrorCode.ENDPOINTID_PARAMETER_INVALID_400).ToString());
            }

            CallerUserInfo userInfo = _callerInfoHelper.GetCallerUserInfo(this.RequestContext.Principal.Identity);
            try
            {
                AmtOptInState amtOptInState = await _userConsentRepository.StartOptInAsync(userInfo, endpointId).ConfigureAwait(false);
                // The audit entry is written before the state is mapped, and only for the three
                // outcomes that LogLocalEvent handles.
                LogLocalEvent(amtOptInState, userInfo, endpointId, LogEventAction.UserConsentStarted);

                return CheckOptInResult(amtOptInState);
            }
            catch (Exception ex)
            {
                WebApiLogger.GetNLogger(userInfo.userId).Error(ex.Message);
                return InternalServerError();
            }
        }

        [HttpPost]
        [Route("{endpointId?}/sendCode")]
        [BuiltInRoleAuthorizationFilter(
            RolesRepository.RoleEnum.TenantAdministrator,
            RolesRepository.RoleEnum.EndpointGroupsCreator,
            RolesRepository.RoleEnum.EndpointGroupsUser)]
        [ScopeAuthorizationFilter(CC_ScopeEnum.EndpointManager)]
        public async Task<IHttpActionResult> SendUserConsentCode([FromBody] uint consentCode, string endpointId = null)
        {
            // The code range is checked before the endpoint id, so a request with both values
            // invalid reports the code error.
            if (consentCode < UserConsentCodeMinValue || consentCode > UserConsentCodeMaxValue)
            {
                return BadRequest(ExtendedError.Create(ErrorCode.USER_CONSENT_CODE_INVALID_400).ToString());
            }

            if (!_emaUtils.IsValidEndpointId(endpointId))
            {
                return BadRequest(ExtendedError.Create(ErrorCode.ENDPOINTID_PARAMETER_INVALID_400).ToString());
            }

            CallerUserInfo userInfo = _callerInfoHelper.GetCallerUserInfo(this.RequestContext.Principal.Identity);
            try
            {
                // The repository can still reject a code that is in range by returning
                // InvalidUserConsentCode. That becomes 400 and is also audit-logged.
                AmtOptInState amtOptInState = await _userConsentRepository.SendCodeOptInAsync(userInfo, endpointId, consentCode).ConfigureAwait(false);
                LogLocalEvent(amtOptInState, userInfo, endpointId, LogEventAction.UserConsentSendCode);

                return CheckOptInResult(amtOptInState);
            }
            catch (Exception ex)
            {
                WebApiLogger.GetNLogger(userInfo.userId).Error(ex.Message);
                return InternalServerError();
            }
        }

        [HttpPost]
        [Route("{endpointId?}/cancel")]
        [BuiltInRoleAuthorizationFilter(
            RolesRepository.RoleEnum.TenantAdministrator,
            RolesRepository.RoleEnum.EndpointGroupsCreator,
            RolesRepository.RoleEnum.EndpointGroupsUser)]
        [ScopeAuthorizationFilter(CC_ScopeEnum.EndpointManager)]
        public async Task<IHttpActionResult> CancelUserConsent(string endpointId = null)
        {
            if (!_emaUtils.IsValidEndpointId(endpointId))
            {
                return BadRequest(ExtendedError.Create(ErrorCode.ENDPOINTID_PARAMETER_INVALID_400).ToString());
            }

            CallerUserInfo userInfo = _callerInfoHelper.GetCallerUserInfo(this.RequestContext.Principal.Identity);
            try
            {
                // Cancelling follows the same validate, call, audit and map sequence as starting
                // the flow.
                AmtOptInState amtOptInState = await _userConsentRepository.CancelOptInAsync(userInfo, endpointId).ConfigureAwait(false);
                LogLocalEvent(amtOptInState, userInfo, endpointId, LogEventAction.UserConsentCancel);

                return CheckOptInResult(amtOptInState);
            }
            catch (Exception ex)
            {
                WebApiLogger.GetNLogger(userInfo.userId).Error(ex.Message);
                return InternalServerError();
            }
        }

        [Route("{endpointId?}/setDisplay")]
        [HttpPost]
        [BuiltInRoleAuthorizationFilter(
            RolesRepository.RoleEnum.TenantAdministrator,
            RolesRepository.RoleEnum.EndpointGroupsCreator,
            RolesRepository.RoleEnum.EndpointGroupsUser)]
        [ScopeAuthorizationFilter(CC_ScopeEnum.EndpointManager)]
        public async Task<IHttpActionResult> SetUserConsentDisplay([FromBody] AmtUserConsentSetDisplay targetDisplay, string endpointId = null)
        {
            // A missing or unbindable body arrives as null and is rejected with the display error
            // before the endpoint id is checked.
            if (targetDisplay == null)
            {
                return BadRequest(ExtendedError.Create(ErrorCode.USER_CONSENT_INVALID_DISPLAY_400).ToString());
            }

            if (!_emaUtils.IsValidEndpointId(endpointId))
            {
                return BadRequest(ExtendedError.Create(ErrorCode.ENDPOINTID_PARAMETER_INVALID_400).ToString());
            }

            CallerUserInfo userInfo = _callerInfoHelper.GetCallerUserInfo(RequestContext.Principal.Identity);
            try
            {
                // Enum.IsDefined rejects numeric values that are not declared members of
                // OptInAvailableDisplays. This check runs inside the try block, after the caller
                // lookup.
                if (!Enum.IsDefined(typeof(OptInAvailableDisplays), targetDisplay.TargetDisplay))
                {
                    return BadRequest(ExtendedError.Create(ErrorCode.USER_CONSENT_INVALID_DISPLAY_400).ToString());
                }

                AmtOptInState amtOptInState = await _userConsentRepository.SetOptInSpriteDisplayAsync(userInfo, endpointId, targetDisplay.TargetDisplay).ConfigureAwait(false);
                LogLocalEvent(amtOptInState, userInfo, endpointId, LogEventAction.UserConsentChangeSpriteDisplay);

                return CheckOptInResult(amtOptInState);
            }
            catch (Exception ex)
            {
                WebApiLogger.GetNLogger(userInfo.userId).Error(ex.Message);
                return InternalServerError();
            }
        }

        /// <summary>
        /// Shared by every action to map repository outcomes to responses. Success gives 204,
        /// several states give 400 with their own codes, NotFound gives 404, UserWithoutAccess
        /// gives 403, and the firmware and consent conflicts give 409.
        /// </summary>
        private IHttpActionResult CheckOptInResult(AmtOptInState amtOptInState)
        {
            switch (amtOptInState)
            {
                case AmtOptInState.Success:
                    return StatusCode(System.Net.HttpStatusCode.NoContent);

                case AmtOptInState.UserConsentNotRequired:
                    return BadRequest(ExtendedError.Create(ErrorCode.USER_CONSENT_NOT_REQUIRED_400).ToString());

                case AmtOptInState.EndpointIdParameterInvalid:
                    return BadRequest(ExtendedError.Create(ErrorCode.ENDPOINTID_PARAMETER_INVALID_400).ToString());

                case AmtOptInState.NotFound:
                    return NotFound();

                case AmtOptInState.UserWithoutAccess:
                    return StatusCode(System.Net.HttpStatusCode.Forbidden);

                case AmtOptInState.AmtNotSupported:
                    return BadRequest(ExtendedError.Create(ErrorCode.AMT_NOT_SUPPORTED_400).ToString());

                // FwNotReady and Blocked fall through to the same 409 with FW_NOT_READY_409, so
                // the client cannot tell them apart.
                case AmtOptInState.FwNotReady:
                case AmtOptInState.Blocked:
                    return ResponseMessage(Request.CreateErrorResponse(System.Net.HttpStatusCode.Conflict, ExtendedError.Create(ErrorCode.FW_NOT_READY_409).ToString()));

                case AmtOptInState.BadProvisioningState:
                    return BadRequest(ExtendedError.Create(ErrorCode.BAD_PROVISIONING_STATE_400).ToString());

                case AmtOptInState.EndpointNotRoutable:
                    return BadRequest(ExtendedError.Create(ErrorCode.ENDPOINT_NOT_ROUTABLE_400).ToString());

                case AmtOptInState.UserConsentAlreadyStarted:
                    return ResponseMessage(Request.CreateErrorResponse(System.Net.HttpStatusCode.Conflict, ExtendedError.Create(ErrorCode.USER_CONSENT_ALREADY_STARTED_409).ToString()));

                case AmtOptInState.UserConsentConflict:
                    return ResponseMessage(Request.CreateErrorResponse(System.Net.HttpStatusCode.Conflict, ExtendedError.Create(ErrorCode.USER_CONSENT_CONFLICT_409).ToString()));

                case AmtOptInState.InvalidUserConsentCode:
                    return BadRequest(ExtendedError.Create(ErrorCode.USER_CONSENT_CODE_INVALID_400).ToString());

                // Any state not listed above, including states added to the enum later, becomes
                // 500.
                default:
                    return InternalServerError();
            }
        }

        /// <summary>
        /// Writes an audit entry only for Success, UserWithoutAccess and InvalidUserConsentCode;
        /// every other state is silently skipped. Caller HTTP info is still read on every call. The
        /// message embeds the action's enum name, so a successful start logs "UserConsentStarted
        /// was done successfully."
        /// </summary>
        private void LogLocalEvent(AmtOptInState amtOptInState, CallerUserInfo userInfo, string endpointId, LogEventAction eventAction)
        {
            HttpCallerInfo httpCallerInfo = _emaAuditLogger.GetHttpCallerInfo(Request);

            switch (amtOptInState)
            {
                case AmtOptInState.Success:
                    var eventMessage = $"{eventAction} was done successfully.";
                    LogToEmaAuditLogger(userInfo, endpointId, eventAction, httpCallerInfo, eventMessage);
                    break;
                case AmtOptInState.UserWithoutAccess:
                    eventMessage = $"User without access for {eventAction}.";
                    LogToEmaAuditLogger(userInfo, endpointId, eventAction, httpCallerInfo, eventMessage);
                    break;
                case AmtOptInState.InvalidUserConsentCode:
                    eventMessage = $"Invalid consent code for {eventAction}.";
                    LogToEmaAuditLogger(userInfo, endpointId, eventAction, httpCallerInfo, eventMessage);
                    break;
            }
        }

        /// <summary>
        /// Builds one audit entry per call. The resource id is the endpoint id, the resource name
        /// is the action name, and the resource type is always ENDPOINT.
        /// </summary>
        private void LogToEmaAuditLogger(CallerUserInfo userInfo, string endpointId, LogEventAction eventAction, HttpCallerInfo httpCallerInfo, string eventMessage)
        {
            // The end time is taken when the entry is built, so the logged duration runs from
            // controller construction to the point of logging.
            _emaAuditLogger.LogAudit(new EmaAuditLogEntry
            {
                Source = LogEventSource.WebApi,
                Action = eventAction,
                TenantId = userInfo.tenantId,
                Uri = httpCallerInfo.Uri,
                ResourceId = endpointId,
                ResourceName = eventAction.ToString(),
                ResourceType = LogResourceType.ENDPOINT,
                CallerId = userInfo.userId,
                CallerName = userInfo.userName,
                CallerIpAddress = httpCallerInfo.CallerIPAddress,
                CallerUserAgent = httpCallerInfo.CallerUserAgent,
                Event = eventMessage,
                ExecutionStartTimeUtc = _execStartTime,
                ExecutionEndTimeUtc = DateTime.UtcNow
            });
        }
    }
}
