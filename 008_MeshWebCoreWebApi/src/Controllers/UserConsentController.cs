/*
 * Exposes REST actions for reading and driving the AMT user consent (opt-in) flow on one endpoint:
 * read state, start, send the code, cancel, and choose which display shows the code. Each action
 * checks its input, resolves the caller from the request principal and hands the work to the user
 * consent repository. The repository's AmtOptInState is then turned into an HTTP result by
 * CheckOptInResult. The four state-changing actions also pass that state to LogLocalEvent, which
 * writes an audit entry only for success, missing access or a wrong code. Exceptions are logged
 * under the caller's user id and answered with a bare 500.
 */
using MeshWebCore.WebApi.Frameworks.AmtApiStack.DataModels;
using MeshWebCore.WebApi.Helpers;
using MeshWebCore.WebApi.Loggers;
using MeshWebCore.WebApi.Models.Repositories;
using MeshServersCommon;
using MeshServersCommon.code;
using static MeshServersCommon.code.Globals;
using MeshServersCommon.code.Logging;
using static MeshServersCommon.MeshDatabase;
using MeshServersCommon.UserRoleSystem.Repositories;
using System;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using System.Web.Http;
using System.Web.Http.Description;
using MeshWebCore.WebApi.Filters;

namespace MeshWebCore.WebApi.Controllers
{
    /// <summary>
    /// Both prefixes bind the same actions, so a path such as .../UserConsent/{endpointId}/start is
    /// served identically under v14 and under latest.
    /// </summary>
    [RouteMultiPrefix("api/v14/endpointOOBOperations/Single/UserConsent")]
    [RouteMultiPrefix("api/latest/endpointOOBOperations/Single/UserConsent")]
    public class UserConsentController : ApiController
    {
        /// <summary>
        /// Collaborators come from the constructor; apart from these and the start time the
        /// controller holds no state of its own.
        /// </summary>
        private readonly ICallerInfoHelper _callerInfoHelper;
        private readonly IEmaAuditLogger _emaAuditLogger;
        private readonly IEmaUtils _emaUtils;
        private readonly IUserConsentRepository _userConsentRepository;
        /// <summary>
        /// Set once in the constructor and written as ExecutionStartTimeUtc on every audit entry,
        /// so each logged span runs from controller creation to the moment LogToEmaAuditLogger
        /// builds the entry.
        /// </summary>
        private readonly DateTime _execStartTime;
        /// <summary>
        /// Inclusive bounds for a consent code, meaning at most six decimal digits.
        /// </summary>
        private const int UserConsentCodeMinValue = 000000;
        private const int UserConsentCodeMaxValue = 999999;

        public UserConsentController(ICallerInfoHelper callerInfoHelper, IEmaAuditLogger emaAuditLogger, IEmaUtils emaUtils, IUserConsentRepository userConsentRepository)
        {
            _callerInfoHelper = callerInfoHelper;
            _emaAuditLogger = emaAuditLogger;
            _emaUtils = emaUtils;
            _userConsentRepository = userConsentRepository;

            // Taken before any action runs, so the audit span also covers validation and the
            // repository call.
            _execStartTime = DateTime.UtcNow;
        }

        /// <summary>
        /// Gets an AMT platform's User Consent configuration and current status
        /// </summary>
        [HttpGet]
        [Route("{endpointId?}")]
        [ResponseType(typeof(UserConsentState))]
        [BuiltInRoleAuthorizationFilter(RolesRepository.RoleEnum.TenantAdministrator, RolesRepository.RoleEnum.EndpointGroupsCreator, RolesRepository.RoleEnum.EndpointGroupsUser)]
        [ScopeAuthorizationFilter(CC_ScopeEnum.EndpointManager)]
        public async Task<IHttpActionResult> GetUserConsentState(string endpointId = null)
        {
            // An id the helper rejects gets a 400 before the caller is resolved or the repository
            // is touched.
            if (!_emaUtils.IsValidEndpointId(endpointId))
            {
                return BadRequest(ExtendedError.Create(ErrorCode.ENDPOINTID_PARAMETER_INVALID_400).ToString());
            }

            // Resolved outside the try so the catch can still log under this caller's user id.
            var callerInfo = _callerInfoHelper.GetCallerUserInfo(RequestContext.Principal.Identity);

            try
            {
                // The repository returns an outcome together with the state object, and the
                // outcome is checked first. A failure therefore maps to its own status whether or
                // not a state object came back.
                var (amtOptInState, userConsentState) = await _userConsentRepository
                    .ProcessAmtUserConsentStateRequestAsync(endpointId, callerInfo)
                    .ConfigureAwait(false);

                if (amtOptInState != AmtOptInState.Success)
                    return CheckOptInResult(amtOptInState);

                // Success without a state object is answered with 409 FW_NOT_READY, the same
                // response CheckOptInResult gives for FwNotReady and Blocked.
                if (userConsentState == null)
                    return ResponseMessage(Request.CreateErrorResponse(HttpStatusCode.Conflict,  ExtendedError.Create(ErrorCode.FW_NOT_READY_409).ToString()));

                return Ok(userConsentState);
            }
            catch (Exception e)
            {
                // Only the exception message is logged; the client receives a 500 with no detail.
                WebApiLogger.GetNLogger(callerInfo.userId).Error(e.Message);
                return InternalServerError();
            }
        }

        /// <summary>
        /// Starts User Consent process
        /// </summary>
        /// <param name="endpointId">Id of Amt endpoint</param>
        [Route("{endpointId?}/start")]
        [HttpPost]
        [BuiltInRoleAuthorizationFilter(RolesRepository.RoleEnum.TenantAdministrator, RolesRepository.RoleEnum.EndpointGroupsCreator, RolesRepository.RoleEnum.EndpointGroupsUser)]
        [ScopeAuthorizationFilter(CC_ScopeEnum.EndpointManager)]
        public async Task<IHttpActionResult> StartUserConsent(string endpointId = null)
        {
            if (!_emaUtils.IsValidEndpointId(endpointId))
            {
                return BadRequest(ExtendedError.Create(ErrorCode.ENDPOINTID_PARAMETER_INVALID_400).ToString());
            }

            // Resolved after validation and before the try, so a rejected request never looks up
            // the caller and the catch always has a user id.
            var userInfo = _callerInfoHelper.GetCallerUserInfo(RequestContext.Principal.Identity);
            try
            {
                // The audit write comes after the repository call and before the response is
                // mapped, so it records the same outcome the client receives.
                var amtOptInState = await _userConsentRepository.StartOptInAsync(userInfo, endpointId).ConfigureAwait(false);
                LogLocalEvent(amtOptInState, userInfo, endpointId, LogEventAction.UserConsentStarted);

                // On Success this yields 204 No Content; there is no response body for a started
                // consent.
                return CheckOptInResult(amtOptInState);
            }
            catch (Exception e)
            {
                WebApiLogger.GetNLogger(userInfo.userId).Error(e.Message);
                return InternalServerError();
            }
        }

        /// <summary>
        /// Sends User Consent Code to endpoint specified.  This code is what the end user PC is displaying and sent through the
        /// UI to this API call and ultimately to the AMT endpoint itself.
        /// </summary>
        /// <param name="consentCode">User Consent Code</param>
        /// <param name="endpointId">Id of Amt endpoint</param>
        [Route("{endpointId?}/sendCode")]
        [HttpPost]
        [BuiltInRoleAuthorizationFilter(RolesRepository.RoleEnum.TenantAdministrator, RolesRepository.RoleEnum.EndpointGroupsCreator, RolesRepository.RoleEnum.EndpointGroupsUser)]
        [ScopeAuthorizationFilter(CC_ScopeEnum.EndpointManager)]
        public async Task<IHttpActionResult> SendUserConsentCode([FromBody]uint consentCode, string endpointId = null)
        {
            // Checked before the endpoint id, so a bad code wins over a bad id. For example 123456
            // passes, while 1000000 is rejected with USER_CONSENT_CODE_INVALID_400 even if the
            // endpoint id is also invalid.
            if (consentCode < UserConsentCodeMinValue || consentCode > UserConsentCodeMaxValue)
                return BadRequest(ExtendedError.Create(ErrorCode.USER_CONSENT_CODE_INVALID_400).ToString());

            if (!_emaUtils.IsValidEndpointId(endpointId))
            {
                return BadRequest(ExtendedError.Create(ErrorCode.ENDPOINTID_PARAMETER_INVALID_400).ToString());
            }

            var userInfo = _callerInfoHelper.GetCallerUserInfo(RequestContext.Principal.Identity);
            try
            {
                // The code is forwarded unchanged. If the endpoint rejects it, the outcome is
                // InvalidUserConsentCode, which is audited and then mapped to the same 400 as an
                // out-of-range code.
                var amtOptInState = await _userConsentRepository.SendCodeOptInAsync(userInfo, endpointId, consentCode).ConfigureAwait(false);
                LogLocalEvent(amtOptInState, userInfo, endpointId, LogEventAction.UserConsentSendCode);

                return CheckOptInResult(amtOptInState);
            }
            catch (Exception e)
            {
                WebApiLogger.GetNLogger(userInfo.userId).Error(e.Message);
                return InternalServerError();
            }
        }

        /// <summary>
        /// Cancels User Consent process
        /// </summary>
        /// <param name="endpointId">Id of Amt endpoint</param>
        [Route("{endpointId?}/cancel")]
        [HttpPost]
        [BuiltInRoleAuthorizationFilter(RolesRepository.RoleEnum.TenantAdministrator, RolesRepository.RoleEnum.EndpointGroupsCreator, RolesRepository.RoleEnum.EndpointGroupsUser)]
        [ScopeAuthorizationFilter(CC_ScopeEnum.EndpointManager)]
        public async Task<IHttpActionResult> CancelUserConsent(string endpointId = null)
        {
            if (!_emaUtils.IsValidEndpointId(endpointId))
            {
                return BadRequest(ExtendedError.Create(ErrorCode.ENDPOINTID_PARAMETER_INVALID_400).ToString());
            }

            var userInfo = _callerInfoHelper.GetCallerUserInfo(RequestContext.Principal.Identity);
            try
            {
                // Cancel goes through the same audit and mapping path as start and sendCode, so
                // cancelling with no consent in progress is reported however the repository
                // classifies it.
                var amtOptInState = await _userConsentRepository.CancelOptInAsync(userInfo, endpointId).ConfigureAwait(false);
                LogLocalEvent(amtOptInState, userInfo, endpointId, LogEventAction.UserConsentCancel);

                return CheckOptInResult(amtOptInState);
            }
            catch (Exception e)
            {
                WebApiLogger.GetNLogger(userInfo.userId).Error(e.Message);
                return InternalServerError();
            }
        }

        /// <summary>
        /// Change display of user consent code
        /// </summary>
        /// <param name="endpointId">Id of Amt endpoint</param>
        /// <param name="targetDisplay">Structure that contains information which device display to use</param>
        [Route("{endpointId?}/setDisplay")]
        [HttpPost]
        [BuiltInRoleAuthorizationFilter(RolesRepository.RoleEnum.TenantAdministrator, RolesRepository.RoleEnum.EndpointGroupsCreator, RolesRepository.RoleEnum.EndpointGroupsUser)]
        [ScopeAuthorizationFilter(CC_ScopeEnum.EndpointManager)]
        public async Task<IHttpActionResult> SetUserConsentDisplay([FromBody] AmtUserConsentSetDisplay targetDisplay, string endpointId = null)
        {
            // A missing body binds to null and is turned away with the invalid-display error
            // before the endpoint id is checked.
            if (targetDisplay == null)
                return BadRequest(ExtendedError.Create(ErrorCode.USER_CONSENT_INVALID_DISPLAY_400).ToString());

            if (!_emaUtils.IsValidEndpointId(endpointId))
            {
                return BadRequest(ExtendedError.Create(ErrorCode.ENDPOINTID_PARAMETER_INVALID_400).ToString());
            }

            var userInfo = _callerInfoHelper.GetCallerUserInfo(RequestContext.Principal.Identity);
            try
            {
                // TargetDisplay must be one of the named OptInAvailableDisplays values; any other
                // number gets a 400 without contacting the endpoint. Because this check sits
                // inside the try, an exception here becomes a 500.
                if (!Enum.IsDefined(typeof(ManageabilityStack.AmtUserConsent.OptInAvailableDisplays), targetDisplay.TargetDisplay))
                    return BadRequest(ExtendedError.Create(ErrorCode.USER_CONSENT_INVALID_DISPLAY_400).ToString());

                // Only a display value that passed the enum check reaches the repository, and the
                // outcome is audited as a sprite display change.
                var amtOptInState = await _userConsentRepository.SetOptInSpriteDisplayAsync(userInfo, endpointId, targetDisplay.TargetDisplay).ConfigureAwait(false);
                LogLocalEvent(amtOptInState, userInfo, endpointId, LogEventAction.UserConsentChangeSpriteDisplay);

                return CheckOptInResult(amtOptInState);
            }
            catch (Exception e)
            {
                WebApiLogger.GetNLogger(userInfo.userId).Error(e.Message);
                return InternalServerError();
            }
        }

        /// <summary>
        /// Check Opt In result
        /// </summary>
        /// <param name="amtOptInState">Target User Consent request State</param>
        private IHttpActionResult CheckOptInResult(AmtOptInState amtOptInState)
        {
            // Maps each repository outcome to one HTTP result: 204 for Success, 403 for
            // UserWithoutAccess, 404 for NotFound, 409 for conflicts and firmware not ready, 400
            // for the other listed failures, and 500 for anything unlisted. It is shared by the
            // four write actions and by GET's failure branch, so a change here changes all of
            // them.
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
                case AmtOptInState.FwNotReady:
                // Blocked falls through to the FW_NOT_READY_409 answer, so a client sees the same
                // response for both states.
                case AmtOptInState.Blocked:
                    return ResponseMessage(Request.CreateErrorResponse(HttpStatusCode.Conflict, ExtendedError.Create(ErrorCode.FW_NOT_READY_409).ToString()));
                case AmtOptInState.BadProvisioningState:
                    return BadRequest(ExtendedError.Create(ErrorCode.BAD_PROVISIONING_STATE_400).ToString());
                case AmtOptInState.EndpointNotRoutable:
                    return BadRequest(ExtendedError.Create(ErrorCode.ENDPOINT_NOT_ROUTABLE_400).ToString());
                // Starting while a consent is already running is a 409 with its own error code,
                // distinct from the general USER_CONSENT_CONFLICT_409 below.
                case AmtOptInState.UserConsentAlreadyStarted:
                    return ResponseMessage(Request.CreateErrorResponse(HttpStatusCode.Conflict, ExtendedError.Create(ErrorCode.USER_CONSENT_ALREADY_STARTED_409).ToString()));
                case AmtOptInState.UserConsentConflict:
                    return ResponseMessage(Request.CreateErrorResponse(HttpStatusCode.Conflict, ExtendedError.Create(ErrorCode.USER_CONSENT_CONFLICT_409).ToString()));
                case AmtOptInState.InvalidUserConsentCode:
                    return BadRequest(ExtendedError.Create(ErrorCode.USER_CONSENT_CODE_INVALID_400).ToString());
                // Any outcome without its own case, including values added to AmtOptInState later,
                // becomes a 500 with no body.
                default:
                    return InternalServerError();
            }
        }

        /// <summary>
        /// Audit Log local Event
        /// </summary>
        /// <param name="userInfo">Caller User related information</param>
        /// <param name="endpointId">Target endpoint id </param>
        /// <param name="eventAction">Log Action to be logged</param>
        private void LogLocalEvent(AmtOptInState amtOptInState, CallerUserInfo userInfo, string endpointId, LogEventAction eventAction)
        {
            // The request's URI, IP address and user agent are read before the switch, even when
            // no entry ends up being written.
            var httpCallerInfo = _emaAuditLogger.GetHttpCallerInfo(Request);
            string logEvent;
            // Only these three outcomes are audited. All others, such as NotFound, FwNotReady or
            // UserConsentAlreadyStarted, leave no audit record.
            switch (amtOptInState)
            {
                case AmtOptInState.Success:
                    // The action is interpolated by its enum name, so UserConsentStarted produces
                    // "UserConsentStarted was done successfully."
                    logEvent = $"{eventAction} was done successfully.";
                    LogToEmaAuditLogger(userInfo, endpointId, eventAction, httpCallerInfo, logEvent);
                    break;
                case AmtOptInState.UserWithoutAccess:
                    // Denied attempts are audited as well as successful ones, so refused access to
                    // an endpoint shows up in the audit trail.
                    logEvent = $"User without access for {eventAction}.";
                    LogToEmaAuditLogger(userInfo, endpointId, eventAction, httpCallerInfo, logEvent);
                    break;
                case AmtOptInState.InvalidUserConsentCode:
                    // A rejected code is audited under the action passed in, which in this
                    // controller is only UserConsentSendCode.
                    logEvent = $"Invalid consent code for {eventAction}.";
                    LogToEmaAuditLogger(userInfo, endpointId, eventAction, httpCallerInfo, logEvent);
                    break;
            }
        }

        /// <summary>
        /// Builds and submits one audit entry. Tenant and caller fields come from the resolved user
        /// info, network fields from the request, and the end time is taken at this moment.
        /// </summary>
        private void LogToEmaAuditLogger(CallerUserInfo userInfo, string endpointId, LogEventAction eventAction, HttpCallerInfo httpCallerInfo, string eventMessage)
        {
            // The endpoint id is logged as an ENDPOINT resource, and the action name doubles as
            // ResourceName, so entries for one endpoint can be told apart by action.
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
