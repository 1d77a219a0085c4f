/*
 * Web API controller for TOTP multi-factor authentication: a user can enroll, confirm the
 * enrollment with a code, exchange a code for a new access token, and have an enrollment deleted.
 * Each action resolves the caller from the request principal, runs the ITotpManager validation for
 * that step, and only then asks the manager to do the work. A failed TotpOperationResult goes back
 * through HandleFailureResponse with its own status code and message. Successful steps, and some
 * failed ones, are written to the audit log through CreateAuditLog. Any exception is logged
 * against the caller and returned as a bare 500.
 */
using MeshServersCommon;
using MeshServersCommon.code;
using MeshServersCommon.code.Logging;
using static MeshServersCommon.MeshDatabase;
using MeshServersCommon.UserRoleSystem.Repositories;
using MeshWebCore.WebApi.Filters;
using MeshWebCore.WebApi.Helpers;
using MeshWebCore.WebApi.Loggers;
using MeshWebCore.WebApi.Models;
using MeshWebCore.WebApi.Models.Managers;
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using System.Web.Http;
using System.Web.Http.Description;
using static MeshServersCommon.code.Globals;

namespace MeshWebCore.WebApi.Controllers
{
    /// <summary>
    /// The route prefix is declared twice, once with a versioned segment and once with "latest", so
    /// each action route below is declared under both.
    /// </summary>
    [RouteMultiPrefix("api/v14/users")]
    [RouteMultiPrefix("api/latest/users")]
    public class TotpController : ApiController
    {
        private readonly ICallerInfoHelper _callerInfoHelper;
        private readonly IEmaAuditLogger _emaAuditLogger;
        private readonly ITotpManager _totpManager;
        /// <summary>
        /// Set once in the constructor and used by CreateAuditLog as the execution start time of
        /// every audit entry, so the logged duration runs from controller construction to the
        /// moment the entry is built.
        /// </summary>
        private readonly DateTime _execStartTime;

        public TotpController(ICallerInfoHelper callerInfoHelper, IEmaAuditLogger emaAuditLogger, ITotpManager totpManager)
        {
            _callerInfoHelper = callerInfoHelper;
            _emaAuditLogger = emaAuditLogger;
            _totpManager = totpManager;
            _execStartTime = DateTime.UtcNow;
        }

        /// <summary>
        ///     This API is used by the caller to create a new totp for the specified user
        /// </summary>
        /// <returns>
        /// TotpInfo
        /// </returns>
        [Route("mfa/totp")]
        [HttpPost]
        [ResponseType(typeof(TotpInfo))]
        [ScopeAuthorizationFilter(CC_ScopeEnum.TenantManager)]
        public async Task<IHttpActionResult> CreateTotp()
        {
            // Starts as an empty instance rather than null, so the catch block can still read its
            // fields if the exception happens before the caller lookup; the null check there only
            // matters if GetCallerUserInfo itself returns null.
            var callerInfo = new CallerUserInfo();

            try
            {
                // Get information about the logged in user
                callerInfo = _callerInfoHelper.GetCallerUserInfo(RequestContext.Principal.Identity);

                // Validate the user
                var validationResult = _totpManager.ValidateCaller(callerInfo);
                if (!validationResult.Success)
                {
                    // The caller check runs before the enrollment check, so a rejected caller gets
                    // the caller error even if an enrollment also exists.
                    return HandleFailureResponse(validationResult);
                }

                // Validate the request, before processing
                validationResult = _totpManager.ValidateNewEnrollment(callerInfo);
                if (!validationResult.Success)
                {
                    return HandleFailureResponse(validationResult);
                }

                var totpInfo = await _totpManager.EnrollUser(callerInfo);
                // A null result from EnrollUser becomes a plain 500 with no audit entry and no log
                // line.
                if (totpInfo == null)
                {
                    return InternalServerError();
                }

                // The audit entry is written only after EnrollUser has returned data, so rejected
                // or failed enrollments leave no audit record.
                await CreateAuditLog(callerInfo, LogEventAction.CreateTotp, $"Created Totp for user '{callerInfo.userName}'");

                return Ok(totpInfo);
            }
            catch (Exception e)
            {
                if (callerInfo is not null)
                {
                    WebApiLogger.GetNLogger(callerInfo.userId).Error(e, $"Error occurred trying to create Totp for user {callerInfo.userName}");
                }

                return InternalServerError();
            }
        }

        /// <summary>
        ///     This API is used by the caller to verify the newly created enrollment
        /// </summary>
        /// <returns></returns>
        [Route("mfa/totp")]
        [HttpPut]
        [ResponseType(typeof(TotpVerificationResponse))]
        [ScopeAuthorizationFilter(CC_ScopeEnum.TenantManager)]
        public async Task<IHttpActionResult> VerifyTotp([FromBody] TotpRequest totpRequest)
        {
            var callerInfo = new CallerUserInfo();

            // ModelState is checked first, but a missing body can leave ModelState valid with a
            // null argument, which is why the explicit null check follows.
            if (!ModelState.IsValid)
            {
                return BadRequest(WebTools.GetInvalidModelStateErrorMessage(ModelState));
            }

            if (totpRequest is null)
            {
                return BadRequest(ExtendedError.Create(ErrorCode.MODEL_CANNOT_BE_NULL_400).ToString());
            }

            try
            {
                // Get information about the logged in user
                callerInfo = _callerInfoHelper.GetCallerUserInfo(RequestContext.Principal.Identity);

                // Validate the user
                var validationResult = _totpManager.ValidateCaller(callerInfo);
                if (!validationResult.Success)
                {
                    return HandleFailureResponse(validationResult);
                }

                // Validate the request, before processing
                validationResult = _totpManager.ValidateExistingEnrollment(callerInfo, totpRequest.Otp);
                // The OTP is checked inside ValidateExistingEnrollment, so VerifyEnrollment below
                // is given only the user id and relies on that check having passed.
                if (!validationResult.Success)
                {
                    return HandleFailureResponse(validationResult);
                }

                // The backup codes produced here are returned to the client in the response body.
                List<string> backupCodes = _totpManager.VerifyEnrollment(callerInfo.userId);

                var verificationResponse = new TotpVerificationResponse() { BackupCodes = backupCodes };

                await CreateAuditLog(callerInfo, LogEventAction.VerifyTotp, $"Verify Totp Enrollment for user '{callerInfo.userName}'");

                return Ok(verificationResponse);
            }
            catch (Exception e)
            {
                if (callerInfo is not null)
                {
                    WebApiLogger.GetNLogger(callerInfo.userId).Error(e, $"Error occurred trying to verify Totp enrollment for user {callerInfo.userName}");
                }

                return InternalServerError();
            }
        }

        /// <summary>
        ///     This API is used by the caller to verify the Mfa
        /// </summary>
        /// <returns></returns>
        [Route("mfa/verify")]
        [HttpPost]
        [ResponseType(typeof(AccessToken))]
        [ScopeAuthorizationFilter(CC_ScopeEnum.TenantManager)]
        public async Task<IHttpActionResult> VerifyMfa([FromBody] MfaVerificationRequest mfaVerificationRequest)
        {
            var callerInfo = new CallerUserInfo();

            // This header check runs before model validation, so a request that needs no OTP
            // verification gets 409 whatever its body holds.
            if (_totpManager.IsOtpVerificationRequired(ActionContext.Request.Headers) is false)
            {
                return ResponseMessage(Request.CreateErrorResponse(HttpStatusCode.Conflict, ExtendedError.Create(ErrorCode.MFA_TOKEN_VERIFICATION_NOT_NEEDED_409).ToString()));
            }

            if (!ModelState.IsValid)
            {
                return BadRequest(WebTools.GetInvalidModelStateErrorMessage(ModelState));
            }

            // Both the wrapper and its nested TotpRequest must be present, because the OTP is read
            // from the nested object.
            if (mfaVerificationRequest is null || mfaVerificationRequest.TotpRequest is null)
            {
                return BadRequest(ExtendedError.Create(ErrorCode.MODEL_CANNOT_BE_NULL_400).ToString());
            }

            try
            {
                // Get information about the logged in user
                callerInfo = _callerInfoHelper.GetCallerUserInfo(RequestContext.Principal.Identity);

                // Validate the user
                var validationResult = _totpManager.ValidateCaller(callerInfo);
                if (validationResult.Success is false)
                {
                    return HandleFailureResponse(validationResult);
                }

                var result = await _totpManager.VerifyMfa(callerInfo.userId, mfaVerificationRequest.TotpRequest.Otp);
                if (result.Success is false)
                {
                    // A failed verification is audited with the manager's own message before the
                    // error response is returned.
                    await CreateAuditLog(callerInfo, LogEventAction.VerifyMfa, result.Message);
                    return HandleFailureResponse(result);
                }

                // A successful result whose payload is not an AccessToken (for example null) falls
                // through to the audit entry and 403 response below instead of returning 200.
                if (result.Result is AccessToken accessToken)
                {
                    await CreateAuditLog(callerInfo, LogEventAction.VerifyMfa, $"MFA OTP is verified, successfully issued a new bearer token for the user {callerInfo.userName}");

                    return Ok(accessToken);
                }

                await CreateAuditLog(callerInfo, LogEventAction.VerifyMfa, $"Unable to get token using provided bearer token for the user {callerInfo.userName}");

                var response = Request.CreateErrorResponse(HttpStatusCode.Forbidden, ExtendedError.Create(ErrorCode.USER_LOCKED_OR_DELETED_403).ToString());
                return ResponseMessage(response);
            }
            catch (Exception e)
            {
                if (callerInfo is not null)
                {
                    WebApiLogger.GetNLogger(callerInfo.userId).Error(e, $"Error occurred while trying to verify MFA for the user {callerInfo.userName}");
                }

                return InternalServerError();
            }
        }

        /// <summary>
        ///     This API is used by the caller to Delete the Mfa totp
        /// </summary>
        /// <returns></returns>
        [Route("mfa/totp")]
        [HttpDelete]
        [BuiltInRoleAuthorizationFilter(RolesRepository.RoleEnum.GlobalAdministrator, RolesRepository.RoleEnum.TenantAdministrator, RolesRepository.RoleEnum.AccountManager, RolesRepository.RoleEnum.EndpointGroupsCreator, RolesRepository.RoleEnum.EndpointGroupsUser)]
        [ScopeAuthorizationFilter(CC_ScopeEnum.TenantManager)]
        [ResponseType(typeof(void))]
        public async Task<IHttpActionResult> DeleteTotp([FromBody] TotpDeleteRequest totpDeleteRequest)
        {
            var callerInfo = new CallerUserInfo();
            // Initialised here because the catch block logs targetUserInfo.userName, which must be
            // readable even when the exception occurs before the target lookup.
            var targetUserInfo = new CallerUserInfo();

            if (totpDeleteRequest is null)
            {
                return BadRequest(ExtendedError.Create(ErrorCode.MODEL_CANNOT_BE_NULL_400).ToString());
            }

            try
            {
                // Validate the user Id param
                if (totpDeleteRequest.UserId == Guid.Empty)
                {
                    return ResponseMessage(Request.CreateErrorResponse(HttpStatusCode.BadRequest, ExtendedError.Create(ErrorCode.USER_ID_INVALID_400).ToString()));
                }

                // Get information about the logged in user
                callerInfo = _callerInfoHelper.GetCallerUserInfo(RequestContext.Principal.Identity);

                // Get information about the target user
                targetUserInfo = _callerInfoHelper.GetCallerUserInfo(totpDeleteRequest.UserId);

                // Validate the request
                TotpOperationResult validationResult = _totpManager.ValidateDeleteEnrollment(callerInfo, targetUserInfo, totpDeleteRequest.Otp);
                if (!validationResult.Success)
                {
                    // An invalid OTP is recognised by searching the message text for the numeric
                    // value of TOTP_INVALID_OTP_400; only that failure is audited, and every other
                    // validation failure returns without an audit entry.
                    if (validationResult.Message.Contains(Convert.ToInt32(ErrorCode.TOTP_INVALID_OTP_400).ToString()))
                    {
                        await CreateAuditLog(callerInfo, LogEventAction.DeleteTotp, $"Invalid OTP while trying to delete MFA Totp enrollment for user {targetUserInfo.userName}");
                    }

                    return HandleFailureResponse(validationResult);
                }

                // DeleteEnrollment reports failure as false rather than throwing, which is mapped
                // here to a 500 carrying GENERAL_SERVER_ERROR_500.
                if (_totpManager.DeleteEnrollment(targetUserInfo.userId) is false)
                {
                    var response = Request.CreateErrorResponse(HttpStatusCode.InternalServerError, ExtendedError.Create(ErrorCode.GENERAL_SERVER_ERROR_500).ToString());
                    return ResponseMessage(response);
                }

                // CreateAuditLog fills the resource fields from callerInfo, so the target user
                // appears only in the event message.
                await CreateAuditLog(callerInfo, LogEventAction.DeleteTotp, $"MFA Totp enrollment deleted for the user {targetUserInfo.userName}");

                // Success returns 204 with no body, matching the void response type.
                return StatusCode(HttpStatusCode.NoContent);
            }
            catch (Exception e)
            {
                if (callerInfo is not null)
                {
                    // The entry is logged under the caller's id but names the target user, which
                    // may still be the empty instance if the failure came before the lookup.
                    WebApiLogger.GetNLogger(callerInfo.userId).Error(e, $"Error occurred while trying to delete MFA totp enrollment for the user {targetUserInfo.userName}");
                }

                return InternalServerError();
            }
        }

        /// <summary>
        /// Builds one audit entry in which both the caller and resource fields come from
        /// callerInfo, while the URI, IP address and user agent come from the current request, and
        /// the end time is taken when the entry is built.
        /// </summary>
        private async Task CreateAuditLog(CallerUserInfo callerInfo, LogEventAction logEventAction, string eventMessage)
        {
            HttpCallerInfo httpCallerInfo = _emaAuditLogger.GetHttpCallerInfo(Request);
            EmaAuditLogEntry logEntry = new()
            {
                Source = LogEventSource.WebApi,
                Action = logEventAction,
                TenantId = callerInfo.tenantId,
                Uri = httpCallerInfo.Uri,
                ResourceId = callerInfo.userId.ToString(),
                ResourceType = LogResourceType.USER,
                ResourceName = callerInfo.userName,
                CallerId = callerInfo.userId,
                CallerName = callerInfo.userName,
                CallerIpAddress = httpCallerInfo.CallerIPAddress,
                CallerUserAgent = httpCallerInfo.CallerUserAgent,
                Event = eventMessage,
                ExecutionStartTimeUtc = _execStartTime,
                ExecutionEndTimeUtc = DateTime.UtcNow
            };

            await _emaAuditLogger.LogAuditAsync(logEntry);
        }

        private IHttpActionResult HandleFailureResponse(TotpOperationResult operationResult)
        {
            // Passes the manager's status code and message straight into the error response, so
            // the manager decides what HTTP status each failure gets.
            return ResponseMessage(Request.CreateErrorResponse(operationResult.StatusCode, operationResult.Message));
        }
    }
}
