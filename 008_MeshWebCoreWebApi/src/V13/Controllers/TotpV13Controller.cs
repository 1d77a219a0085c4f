/*
 * Exposes four HTTP endpoints for TOTP multi-factor authentication: enrolling the caller,
 * confirming that enrollment with a one-time code, checking a code to receive a bearer token, and
 * removing a given user's enrollment. Each action resolves the caller from the request principal
 * and runs the TOTP manager's checks in sequence. The first failed result becomes an error
 * response through HandleFailureResponse; otherwise the manager operation runs and an audit entry
 * is written through CreateAuditLog. Unexpected exceptions are logged against the caller's user id
 * and reported as 500. Every audit entry from one controller instance shares the start time
 * captured at construction.
 */
using MeshServersCommon;
using static MeshServersCommon.code.Globals;
using MeshServersCommon.code.Logging;
using static MeshServersCommon.MeshDatabase;
using MeshServersCommon.UserRoleSystem.Repositories;
using MeshWebCore.WebApi.Filters;
using MeshWebCore.WebApi.Helpers;
using MeshWebCore.WebApi.Loggers;
using MeshWebCore.WebApi.Models;
using AccessToken = MeshWebCore.WebApi.V13.Models.AccessToken;
using TotpOperationResult = MeshWebCore.WebApi.V13.Models.TotpOperationResult;
using MeshWebCore.WebApi.V13.Models;
using MeshWebCore.WebApi.V13.Models.Managers;
using System;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using System.Web.Http;
using System.Web.Http.Description;

namespace MeshWebCore.WebApi.V13.Controllers
{
    [RouteMultiPrefix("api/v13/users")]
    public class TotpV13Controller : ApiController
    {
        private readonly ICallerInfoHelper _callerInfoHelper;
        private readonly IEmaAuditLogger _emaAuditLogger;
        private readonly ITotpManager _totpManager;
        /// <summary>
        /// Set once in the constructor and used as ExecutionStartTimeUtc for every audit entry this
        /// instance writes, so each logged duration runs from construction to the moment that entry
        /// is built.
        /// </summary>
        private readonly DateTime _execStartTime;

        public TotpV13Controller(ICallerInfoHelper callerInfoHelper, IEmaAuditLogger emaAuditLogger, ITotpManager totpManager)
        {
            _callerInfoHelper = callerInfoHelper;
            _emaAuditLogger = emaAuditLogger;
            _totpManager = totpManager;
            _execStartTime = DateTime.UtcNow;
        }

        /// <summary>
        /// This method will have initial validation to see if the caller is authorized to enroll Totp. If yes, 
        /// first it will revoke previously issued Totp for this user if exists and issues new one which will be
        /// returned to the caller.
        /// </summary>
        [Route("mfa/totp")]
        [HttpPost]
        [ResponseType(typeof(TotpInfo))]
        [ScopeAuthorizationFilter(CC_ScopeEnum.TenantManager)]
        public async Task<IHttpActionResult> CreateTotp()
        {
            // Starts as an empty object rather than null, so the catch block can still log if
            // GetCallerUserInfo throws; its fields then hold their default values.
            CallerUserInfo callerInfo = new CallerUserInfo();
            TotpInfo totpInfo;

            try
            {
                callerInfo = _callerInfoHelper.GetCallerUserInfo(RequestContext.Principal.Identity);

                // Caller validation runs before enrollment validation, and a failure from either
                // returns the manager's own status code and message without enrolling anyone.
                TotpOperationResult operationResult = _totpManager.ValidateCaller(callerInfo);
                if (!operationResult.Success)
                {
                    return HandleFailureResponse(operationResult);
                }

                operationResult = _totpManager.ValidateNewEnrollment(callerInfo);
                if (!operationResult.Success)
                {
                    return HandleFailureResponse(operationResult);
                }

                // A null result from EnrollUser is reported as a bare 500, and no audit entry is
                // written for it.
                totpInfo = await _totpManager.EnrollUser(callerInfo);
                if (totpInfo == null)
                {
                    return InternalServerError();
                }

                // This call sits inside the try block, so an exception while auditing reaches the
                // catch and yields 500 even though EnrollUser has already returned.
                await CreateAuditLog(callerInfo, LogEventAction.CreateTotp,
                    $"Created Totp for user '{callerInfo.userName}'");

            }
            catch (Exception e)
            {
                if (callerInfo != null)
                {
                    WebApiLogger.GetNLogger(callerInfo.userId).Error(e, $"Error occurred trying to create Totp for user {callerInfo.userName}");
                }

                return InternalServerError();
            }

            // totpInfo is assigned on every path that reaches this return, because each other path
            // returns early.
            return Ok(totpInfo);
        }

        /// <summary>
        /// First validate the caller has the required role to perform this ops. If yes, verify the TOP code 
        /// entered by the user matches the TOTP in the database for this user. If yes, enrollment for this 
        /// user is considered complete. Otherwise, return appropriate error to the caller.
        /// </summary>
        [Route("mfa/totp")]
        [HttpPut]
        [ResponseType(typeof(TotpVerificationResponse))]
        [ScopeAuthorizationFilter(CC_ScopeEnum.TenantManager)]
        public async Task<IHttpActionResult> VerifyTotp([FromBody] TotpRequest totpRequest)
        {
            CallerUserInfo callerInfo = new CallerUserInfo();

            // A missing body can leave ModelState valid while the parameter is null, so the
            // separate null check below is what returns MODEL_CANNOT_BE_NULL_400 in that case.
            if (!ModelState.IsValid)
            {
                return BadRequest(WebTools.GetInvalidModelStateErrorMessage(ModelState));
            }

            if (totpRequest == null)
            {
                return BadRequest(ExtendedError.Create(ErrorCode.MODEL_CANNOT_BE_NULL_400).ToString());
            }

            try
            {
                callerInfo = _callerInfoHelper.GetCallerUserInfo(RequestContext.Principal.Identity);

                TotpOperationResult operationResult = _totpManager.ValidateCaller(callerInfo);
                if (!operationResult.Success)
                {
                    return HandleFailureResponse(operationResult);
                }

                // The submitted Otp is checked against the caller's existing enrollment, and
                // VerifyEnrollment runs only after that check succeeds.
                operationResult = _totpManager.ValidateExistingEnrollment(callerInfo, totpRequest.Otp);
                if (!operationResult.Success)
                {
                    return HandleFailureResponse(operationResult);
                }

                // The backup codes produced when enrollment is confirmed are returned to the
                // caller in the response body.
                var backupCodes =_totpManager.VerifyEnrollment(callerInfo.userId);

                var verificationResponse = new TotpVerificationResponse { BackupCodes = backupCodes };

                await CreateAuditLog(callerInfo, LogEventAction.VerifyTotp,
                    $"Verify Totp Enrollment for user '{callerInfo.userName}'");

                return Ok(verificationResponse);
            }
            catch (Exception e)
            {
                if (callerInfo != null)
                {
                    WebApiLogger.GetNLogger(callerInfo.userId).Error(e, $"Error occurred trying to verify Totp enrollment for user {callerInfo.userName}");
                }

                return InternalServerError();
            }
        }

        /// <summary>
        /// If the caller calls this method then it indicates initial authentication has succeed. Now, we verify the 
        /// OTP. If OTP is verified, we issue the final bearer token to the caller.
        /// </summary>
        /// <returns>accessToken</returns>
        [Route("mfa/verify")]
        [HttpPost]
        [ResponseType(typeof(AccessToken))]
        [ScopeAuthorizationFilter(CC_ScopeEnum.TenantManager)]
        public async Task<IHttpActionResult> VerifyMfa([FromBody] MfaVerificationRequest mfaVerificationRequest)
        {
            CallerUserInfo callerInfo = new CallerUserInfo();

            // This header check runs before any body validation, so a request whose headers show
            // no OTP verification is needed gets 409 Conflict whatever its body holds.
            if (!_totpManager.IsOtpVerificationRequired(ActionContext.Request.Headers))
            {
                return ResponseMessage(
                    Request.CreateErrorResponse(HttpStatusCode.Conflict, ExtendedError.Create(ErrorCode.MFA_TOKEN_VERIFICATION_NOT_NEEDED_409).ToString()));
            }

            if (!ModelState.IsValid)
            {
                return BadRequest(WebTools.GetInvalidModelStateErrorMessage(ModelState));
            }

            // Both the wrapper and its nested TotpRequest must be present, because only the nested
            // Otp is used below.
            if (mfaVerificationRequest == null || mfaVerificationRequest.TotpRequest == null)
            {
                return BadRequest(ExtendedError.Create(ErrorCode.MODEL_CANNOT_BE_NULL_400).ToString());
            }

            try
            {
                callerInfo = _callerInfoHelper.GetCallerUserInfo(RequestContext.Principal.Identity);

                TotpOperationResult operationResult = _totpManager.ValidateCaller(callerInfo);
                if (!operationResult.Success)
                {
                    return HandleFailureResponse(operationResult);
                }

                // A failed verification is audited with the manager's message before the error
                // response is sent.
                operationResult = await _totpManager.VerifyMfa(callerInfo.userId, mfaVerificationRequest.TotpRequest.Otp);
                if (!operationResult.Success)
                {
                    await CreateAuditLog(callerInfo, LogEventAction.VerifyMfa,
                        operationResult.Message);
                    return HandleFailureResponse(operationResult);
                }

                // A Result of some other type throws InvalidCastException, which the catch turns
                // into 500; a null Result falls through to the 403 path below.
                AccessToken accessToken = (AccessToken)operationResult.Result;
                if (accessToken != null)
                {
                    await CreateAuditLog(callerInfo, LogEventAction.VerifyMfa,
                        $"MFA OTP is verified, successfully issued a new bearer token for the user {callerInfo.userName}");

                    return Ok(accessToken);
                }

                // A successful verification that yields no token is audited and then reported as
                // 403 with USER_LOCKED_OR_DELETED_403.
                await CreateAuditLog(callerInfo, LogEventAction.VerifyMfa,
                    $"Unable to get token using provided bearer token for the user {callerInfo.userName}");

                HttpResponseMessage errorResponse = Request.CreateErrorResponse(HttpStatusCode.Forbidden, ExtendedError.Create(ErrorCode.USER_LOCKED_OR_DELETED_403).ToString());

                return ResponseMessage(errorResponse);
            }
            catch (Exception e)
            {
                if (callerInfo != null)
                {
                    WebApiLogger.GetNLogger(callerInfo.userId).Error(e, $"Error occurred while trying to verify MFA for the user {callerInfo.userName}");
                }

                return InternalServerError();
            }
        }

        /// <summary>
        /// First validate the caller has the required role to perform delete operation. If yes, delete the TOTP enrollment data for given user.
        /// </summary>
        [Route("mfa/totp")]
        [HttpDelete]
        [BuiltInRoleAuthorizationFilter(
            RolesRepository.RoleEnum.GlobalAdministrator,
            RolesRepository.RoleEnum.TenantAdministrator,
            RolesRepository.RoleEnum.AccountManager,
            RolesRepository.RoleEnum.EndpointGroupsCreator,
            RolesRepository.RoleEnum.EndpointGroupsUser)]
        [ScopeAuthorizationFilter(CC_ScopeEnum.TenantManager)]
        [ResponseType(typeof(void))]
        public async Task<IHttpActionResult> DeleteTotp([FromBody] TotpDeleteRequest totpDeleteRequest)
        {
            CallerUserInfo callerInfo = new CallerUserInfo();
            // Initialized up front so the catch block's message can read userName even when a
            // lookup throws before assignment.
            CallerUserInfo targetUserInfo = new CallerUserInfo();

            if (totpDeleteRequest == null)
            {
                return BadRequest(ExtendedError.Create(ErrorCode.MODEL_CANNOT_BE_NULL_400).ToString());
            }

            try
            {
                // An empty id is rejected before either user lookup runs.
                if (totpDeleteRequest.UserId == Guid.Empty)
                {
                    return ResponseMessage(Request.CreateErrorResponse(HttpStatusCode.BadRequest, ExtendedError.Create(ErrorCode.USER_ID_INVALID_400).ToString()));
                }

                callerInfo = _callerInfoHelper.GetCallerUserInfo(RequestContext.Principal.Identity);
                // The target user is resolved from the id in the request body, while the caller
                // comes from the request principal; the two can be different users.
                targetUserInfo = _callerInfoHelper.GetCallerUserInfo(totpDeleteRequest.UserId);

                // last second check
                var validationResult = _totpManager.ValidateDeleteEnrollment(callerInfo, targetUserInfo, totpDeleteRequest.Otp);

                // Only failures whose message contains the numeric TOTP_INVALID_OTP_400 code are
                // audited; other validation failures return without an audit entry.
                if (!validationResult.Success)
                {
                    // The enum is converted to its integer value and then to text, so this is a
                    // plain substring search of the message for those digits.
                    if (validationResult.Message.Contains(Convert.ToInt32(ErrorCode.TOTP_INVALID_OTP_400).ToString()))
                    {
                        await CreateAuditLog(callerInfo, LogEventAction.DeleteTotp,
                            $"Invalid OTP while trying to delete MFA Totp enrollment for user {targetUserInfo.userName}");
                    }

                    return HandleFailureResponse(validationResult);
                }

                // A false return from DeleteEnrollment produces 500 with GENERAL_SERVER_ERROR_500,
                // and no audit entry is written.
                if (!_totpManager.DeleteEnrollment(targetUserInfo.userId))
                {
                    HttpResponseMessage errorResponse = Request.CreateErrorResponse(HttpStatusCode.InternalServerError, ExtendedError.Create(ErrorCode.GENERAL_SERVER_ERROR_500).ToString());

                    return ResponseMessage(errorResponse);
                }

                await CreateAuditLog(callerInfo, LogEventAction.DeleteTotp, $"MFA Totp enrollment deleted for the user {targetUserInfo.userName}");

                // Success returns 204 with no body, which matches the void ResponseType declared
                // on this action.
                return StatusCode(HttpStatusCode.NoContent);
            }
            catch (Exception e)
            {
                if (callerInfo != null)
                {
                    // The error is logged under the caller's id, but the message names the target
                    // user, whose name stays empty if the target lookup never completed.
                    WebApiLogger.GetNLogger(callerInfo.userId).Error(e, $"Error occurred while trying to delete MFA totp enrollment for the user {targetUserInfo.userName}");
                }

                return InternalServerError();
            }
        }

        /// <summary>
        /// Builds one audit entry in which the caller fills both the resource fields and the caller
        /// fields; for DeleteTotp the target user appears only in eventMessage.
        /// </summary>
        private async Task CreateAuditLog(CallerUserInfo callerInfo, LogEventAction logEventAction, string eventMessage)
        {
            // The request Uri, client IP address and user agent are all taken from the current
            // HTTP request.
            HttpCallerInfo httpCallerInfo = _emaAuditLogger.GetHttpCallerInfo(Request);

            await _emaAuditLogger.LogAuditAsync(new EmaAuditLogEntry()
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
            });
        }

        /// <summary>
        /// Passes the manager's status code and message through unchanged, so the manager alone
        /// decides the HTTP status of every validation failure.
        /// </summary>
        private IHttpActionResult HandleFailureResponse(TotpOperationResult operationResult)
        {
            return ResponseMessage(Request.CreateErrorResponse(operationResult.StatusCode, operationResult.Message));
        }
    }
}
