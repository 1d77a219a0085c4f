/*
 * Exposes HTTP actions that read an endpoint's user consent state and that start, answer, cancel
 * or restyle a consent flow on it. Each action first validates its inputs, then resolves the
 * caller from the request identity and hands both to the consent repository, which reports an
 * AmtOptInState. CheckOptInResult turns that state into an HTTP response. The four write actions
 * also pass the state to LogLocalEvent, which records an audit entry stamped with the start time
 * captured in the constructor. Any unexpected exception is logged by message only and answered
 * with a bare 500.
 */
using System;
using System.Threading.Tasks;
using System.Web.Http;
using System.Web.Http.Description;
using static ManageabilityStack.AmtUserConsent;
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
using System.Net;
using System.Net.Http;

namespace MeshWebCore.WebApi.V12.Controllers
{
    /// <summary>
    /// The endpoint id segment is optional in every route, so a request without it still reaches
    /// the action with endpointId null and is judged by IsValidEndpointId rather than by routing.
    /// </summary>
    [RouteMultiPrefix("api/v12/endpointOOBOperations/Single/UserConsent")]
    public class UserConsentV12Controller : ApiController
    {
        private readonly ICallerInfoHelper _callerInfoHelper;
        private readonly IEmaAuditLogger _emaAuditLogger;
        private readonly IEmaUtils _emaUtils;
        private readonly IUserConsentRepository _userConsentRepository;
        /// <summary>
        /// Captured once when the controller is constructed and reused as ExecutionStartTimeUtc in
        /// each audit entry. The logged duration therefore runs from construction to the moment the
        /// entry is written, not from the start of the repository call.
        /// </summary>
        private readonly DateTime _execStartTime;
        /// <summary>
        /// Inclusive bounds for the consent code, so at most six decimal digits: 123456 and 0 pass,
        /// 1000000 is rejected with USER_CONSENT_CODE_INVALID_400.
        /// </summary>
        private const int UserConsentCodeMinValue = 0x0;
        private const int UserConsentCodeMaxValue = 999999;

        public UserConsentV12Controller(ICallerInfoHelper callerInfoHelper, IEmaAuditLogger emaAuditLogger, IEmaUtils emaUtils, IUserConsentRepository userConsentRepository)
        {
            _callerInfoHelper = callerInfoHelper;
            _emaAuditLogger = emaAuditLogger;
            _emaUtils = emaUtils;
            _userConsentRepository = userConsentRepository;
            _execStartTime = DateTime.UtcNow;
        }

        /// <summary>
        /// Get the user consent state of the AMT system.
        /// </summary>
        /// <param name="endpointId">The endpoint's UUID.</param>
        [Route("{endpointId?}")]
        [HttpGet]
        [ResponseType(typeof(UserConsentState))]
        [BuiltInRoleAuthorizationFilter(RolesRepository.RoleEnum.TenantAdministrator, RolesRepository.RoleEnum.EndpointGroupsCreator, RolesRepository.RoleEnum.EndpointGroupsUser)]
        [ScopeAuthorizationFilter(CC_ScopeEnum.EndpointManager)]
        [Obsolete]
        public async Task<IHttpActionResult> GetUserConsentState(string endpointId = null)
        {
            // Validation runs before the caller lookup, so a malformed id gets a 400 without
            // touching the identity or the repository.
            if (!_emaUtils.IsValidEndpointId(endpointId))
            {
                return BadRequest(ExtendedError.Create(ErrorCode.ENDPOINTID_PARAMETER_INVALID_400).ToString());
            }

            var callerInfo = _callerInfoHelper.GetCallerUserInfo(RequestContext.Principal.Identity);

            try
            {
                // The repository returns the opt-in outcome and the consent state together; the
                // state is only meaningful when the outcome is Success.
                var (amtOptInState, amtUserConsentState) = await _userConsentRepository.ProcessAmtUserConsentStateRequestAsync(endpointId, callerInfo).ConfigureAwait(false);

                // Failures reuse the same state-to-status mapping as the write actions, so for
                // example NotFound yields 404 and UserWithoutAccess yields 403 here too.
                if (amtOptInState != AmtOptInState.Success)
                    return CheckOptInResult(amtOptInState); 
      
                // A successful call with no state is answered exactly like the FwNotReady outcome:
                // 409 with FW_NOT_READY_409.
                if (amtUserConsentState == null)
                {
                    return ResponseMessage(Request.CreateErrorResponse(HttpStatusCode.Conflict, ExtendedError.Create(ErrorCode.FW_NOT_READY_409).ToString()));
                }

                return Ok(amtUserConsentState);
            }
            catch (Exception ex)
            {
                // Only the exception message is written, not the exception object, so the stack
                // trace is not kept in this log line.
                WebApiLogger.GetNLogger(callerInfo.userId).Error(ex.Message);
                return InternalServerError();
            }
        }

        /// <summary>
        /// Starts the user consent flow for the endpoint in the AMT system.
        /// </summary>
        /// <param name="endpointId">The endpoint's UUID.</param>
        [Route("{endpointId?}/start")]
        [HttpPost]
        [BuiltInRoleAuthorizationFilter(RolesRepository.RoleEnum.TenantAdministrator, RolesRepository.RoleEnum.EndpointGroupsCreator, RolesRepository.RoleEnum.EndpointGroupsUser)]
        [ScopeAuthorizationFilter(CC_ScopeEnum.EndpointManager)]
        [Obsolete]
        public async Task<IHttpActionResult> StartUserConsent(string endpointId = null)
        {
            if (!_emaUtils.IsValidEndpointId(endpointId))
            {
                return BadRequest(ExtendedError.Create(ErrorCode.ENDPOINTID_PARAMETER_INVALID_400).ToString());
            }

            var userInfo = _callerInfoHelper.GetCallerUserInfo(RequestContext.Principal.Identity);

            try
            {
                // The repository receives the caller info so that it can decide access itself; a
                // denial comes back as UserWithoutAccess rather than as an exception.
                var amtOptInState = await _userConsentRepository.StartOptInAsync(userInfo, endpointId).ConfigureAwait(false);

                // Auditing happens before the response is built, so the entry's end time precedes
                // sending the reply; only some outcomes produce an entry.
                LogLocalEvent(amtOptInState, userInfo, endpointId, LogEventAction.UserConsentStarted);

                return CheckOptInResult(amtOptInState);

            }
            catch (Exception ex)
            {
                WebApiLogger.GetNLogger(userInfo.userId).Error(ex.Message);
                return InternalServerError();
            }
        }

        /// <summary>
        /// Sends the user consent code for the endpoint in the AMT system.
        /// </summary>
        /// <param name="consentCode">The user consent code.</param>
        /// <param name="endpointId">The endpoint's UUID.</param>
        [Route("{endpointId?}/sendCode")]
        [HttpPost]
        [BuiltInRoleAuthorizationFilter(RolesRepository.RoleEnum.TenantAdministrator, RolesRepository.RoleEnum.EndpointGroupsCreator, RolesRepository.RoleEnum.EndpointGroupsUser)]
        [ScopeAuthorizationFilter(CC_ScopeEnum.EndpointManager)]
        [Obsolete]
        public async Task<IHttpActionResult> SendUserConsentCode([FromBody] uint consentCode, string endpointId = null)
        {
            // The code range is checked before the endpoint id, so a request with both a bad code
            // and a bad id is rejected with USER_CONSENT_CODE_INVALID_400.
            if (consentCode < UserConsentCodeMinValue || UserConsentCodeMaxValue < consentCode)
            {
                return BadRequest(ExtendedError.Create(ErrorCode.USER_CONSENT_CODE_INVALID_400).ToString());
            }

            if (!_emaUtils.IsValidEndpointId(endpointId))
            {
                return BadRequest(ExtendedError.Create(ErrorCode.ENDPOINTID_PARAMETER_INVALID_400).ToString());
            }

            var userInfo = _callerInfoHelper.GetCallerUserInfo(RequestContext.Principal.Identity);

            try
            {
                var amtOptInState = await _userConsentRepository.SendCodeOptInAsync(userInfo, endpointId, consentCode)
                    .ConfigureAwait(false);

                // A wrong code reported by the repository as InvalidUserConsentCode is audited
                // with its own message, separate from the range check above, which writes no audit
                // entry.
                LogLocalEvent(amtOptInState, userInfo, endpointId, LogEventAction.UserConsentSendCode);

                return CheckOptInResult(amtOptInState);
            }
            catch (Exception ex)
            {
                WebApiLogger.GetNLogger(userInfo.userId).Error(ex.Message);
                return InternalServerError();
            }
        }

        /// <summary>
        /// Cancels on going user consent operation for the endpoint in the AMT system.
        /// </summary>
        /// <param name="endpointId">The endpoint's UUID.</param>
        [Route("{endpointId?}/cancel")]
        [HttpPost]
        [BuiltInRoleAuthorizationFilter(RolesRepository.RoleEnum.TenantAdministrator, RolesRepository.RoleEnum.EndpointGroupsCreator, RolesRepository.RoleEnum.EndpointGroupsUser)]
        [ScopeAuthorizationFilter(CC_ScopeEnum.EndpointManager)]
        [Obsolete]
        public async Task<IHttpActionResult> CancelUserConsent(string endpointId = null)
        {
            if (!_emaUtils.IsValidEndpointId(endpointId))
            {
                return BadRequest(ExtendedError.Create(ErrorCode.ENDPOINTID_PARAMETER_INVALID_400).ToString());
            }

            var userInfo = _callerInfoHelper.GetCallerUserInfo(RequestContext.Principal.Identity);

            try
            {
                var amtOptInState = await _userConsentRepository.CancelOptInAsync(userInfo, endpointId).ConfigureAwait(false);

                LogLocalEvent(amtOptInState, userInfo, endpointId, LogEventAction.UserConsentCancel);

                return CheckOptInResult(amtOptInState);
            }
            catch (Exception ex)
            {
                WebApiLogger.GetNLogger(userInfo.userId).Error(ex.Message);
                return InternalServerError();
            }
        }

        /// <summary>
        /// Sets the desired sprite display to be used in the user consent flow.
        /// </summary>
        /// <param name="targetDisplay">User consent sprite to be displayed.</param>
        /// <param name="endpointId">The endpoint's UUID.</param>
        [Route("{endpointId?}/setDisplay")]
        [HttpPost]
        [BuiltInRoleAuthorizationFilter(RolesRepository.RoleEnum.TenantAdministrator, RolesRepository.RoleEnum.EndpointGroupsCreator, RolesRepository.RoleEnum.EndpointGroupsUser)]
        [ScopeAuthorizationFilter(CC_ScopeEnum.EndpointManager)]
        [Obsolete]
        public async Task<IHttpActionResult> SetUserConsentDisplay([FromBody]AmtUserConsentSetDisplay targetDisplay, string endpointId = null)
        {
            // A missing or unreadable request body binds to null and is rejected with the same
            // error as an undefined display value.
            if (null == targetDisplay)
            {
                return BadRequest(ExtendedError.Create(ErrorCode.USER_CONSENT_INVALID_DISPLAY_400).ToString());
            }

            if (!_emaUtils.IsValidEndpointId(endpointId))
            {
                return BadRequest(ExtendedError.Create(ErrorCode.ENDPOINTID_PARAMETER_INVALID_400).ToString());
            }

            var userInfo = _callerInfoHelper.GetCallerUserInfo(RequestContext.Principal.Identity);

            try
            {
                // Rejects values that are not named members of OptInAvailableDisplays, such as an
                // integer outside the enum that was bound into TargetDisplay. This check sits
                // after the caller lookup and inside the try, unlike the other input checks.
                if (!Enum.IsDefined(typeof(OptInAvailableDisplays), targetDisplay.TargetDisplay))
                {
                    return BadRequest(ExtendedError.Create(ErrorCode.USER_CONSENT_INVALID_DISPLAY_400).ToString());
                }

                var amtOptInState = await _userConsentRepository.SetOptInSpriteDisplayAsync(userInfo, endpointId, targetDisplay.TargetDisplay).ConfigureAwait(false);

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
        /// Maps each repository outcome to a response. Success becomes 204 with no body, so callers
        /// of the write actions get no payload on success. The 409 cases are built through
        /// Request.CreateErrorResponse so that the conflict status can carry the ExtendedError
        /// text. Any state not listed here, including ones added later, falls to a plain 500.
        /// </summary>
        private IHttpActionResult CheckOptInResult(AmtOptInState amtOptInState)
        {
            switch (amtOptInState)
            {
                case AmtOptInState.Success:
                    return StatusCode(HttpStatusCode.NoContent);
                case AmtOptInState.UserConsentNotRequired:
                    return BadRequest(ExtendedError.Create(ErrorCode.USER_CONSENT_NOT_REQUIRED_400).ToString());
                case AmtOptInState.EndpointIdParameterInvalid:
                    return BadRequest(ExtendedError.Create(ErrorCode.ENDPOINTID_PARAMETER_INVALID_400).ToString());
                case AmtOptInState.NotFound:
                    return NotFound();
                case AmtOptInState.UserWithoutAccess:
                    return StatusCode(HttpStatusCode.Forbidden);
                case AmtOptInState.AmtNotSupported:
                    return BadRequest(ExtendedError.Create(ErrorCode.AMT_NOT_SUPPORTED_400).ToString());
                // FwNotReady and Blocked are deliberately merged and both report FW_NOT_READY_409,
                // so callers cannot tell them apart from the response.
                case AmtOptInState.FwNotReady:
                case AmtOptInState.Blocked:
                    return ResponseMessage(Request.CreateErrorResponse(HttpStatusCode.Conflict, ExtendedError.Create(ErrorCode.FW_NOT_READY_409).ToString()));
                case AmtOptInState.BadProvisioningState:
                    return BadRequest(ExtendedError.Create(ErrorCode.BAD_PROVISIONING_STATE_400).ToString());
                case AmtOptInState.EndpointNotRoutable:
                    return BadRequest(ExtendedError.Create(ErrorCode.ENDPOINT_NOT_ROUTABLE_400).ToString());
                case AmtOptInState.UserConsentAlreadyStarted:
                    return ResponseMessage(Request.CreateErrorResponse(HttpStatusCode.Conflict, ExtendedError.Create(ErrorCode.USER_CONSENT_ALREADY_STARTED_409).ToString()));
                case AmtOptInState.UserConsentConflict:
                    return ResponseMessage(Request.CreateErrorResponse(HttpStatusCode.Conflict, ExtendedError.Create(ErrorCode.USER_CONSENT_CONFLICT_409).ToString()));
                case AmtOptInState.InvalidUserConsentCode:
                    return BadRequest(ExtendedError.Create(ErrorCode.USER_CONSENT_CODE_INVALID_400).ToString());
                default:
                    return InternalServerError();
            }
        }

        /// <summary>
        /// Outcomes other than the three cases below write no audit entry. The message embeds the
        /// action's enum name, e.g. "UserConsentSendCode was done successfully."
        /// </summary>
        private void LogLocalEvent(AmtOptInState amtOptInState, CallerUserInfo userInfo, string endpointId, LogEventAction eventAction)
        {
            // The caller's URI, IP address and user agent are read from the current request up
            // front, even for outcomes that end up writing nothing.
            var httpCallerInfo = _emaAuditLogger.GetHttpCallerInfo(Request);

            switch (amtOptInState)
            {
                case AmtOptInState.Success:
                    {
                        // The action is interpolated by its enum name, so the message for
                        // LogEventAction.UserConsentCancel reads "UserConsentCancel was done
                        // successfully."
                        var eventMessage = $"{eventAction} was done successfully.";
                        LogToEmaAuditLogger(userInfo, endpointId, eventAction, httpCallerInfo, eventMessage);

                        break;
                    }
                case AmtOptInState.UserWithoutAccess:
                    {
                        // A denied request is still audited, recording who attempted which action
                        // on which endpoint.
                        var eventMessage = $"User without access for {eventAction}.";
                        LogToEmaAuditLogger(userInfo, endpointId, eventAction, httpCallerInfo, eventMessage);

                        break;
                    }
                case AmtOptInState.InvalidUserConsentCode:
                    {
                        var eventMessage = $"Invalid consent code for {eventAction}.";
                        LogToEmaAuditLogger(userInfo, endpointId, eventAction, httpCallerInfo, eventMessage);

                        break;
                    }
            }
        }

        /// <summary>
        /// Builds one audit entry for the endpoint. ResourceName holds the action name rather than
        /// an endpoint name, ResourceType is fixed to ENDPOINT and Source to WebApi, and tenant and
        /// caller fields come from the resolved caller info. The end time is taken at the moment of
        /// logging, while the start time comes from _execStartTime.
        /// </summary>
        private void LogToEmaAuditLogger(CallerUserInfo userInfo, string endpointId, LogEventAction eventAction, HttpCallerInfo httpCallerInfo, string eventMessage)
        {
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
