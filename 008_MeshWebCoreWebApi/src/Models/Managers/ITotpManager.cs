/*
 * Declares TOTP MFA operations: validating a caller, new or existing enrollment, and deletion,
 * enrolling a user, and verifying codes. It also decides from request headers whether OTP
 * verification is required. The Validate methods return TotpOperationResult.
 */
using MeshWebCore.WebApi.Helpers;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Net.Http.Headers;

namespace MeshWebCore.WebApi.Models.Managers
{
    public interface ITotpManager
    {
        TotpOperationResult ValidateCaller(CallerUserInfo callerUserInfo);
        TotpOperationResult ValidateNewEnrollment(CallerUserInfo callerInfo);
        TotpOperationResult ValidateExistingEnrollment(CallerUserInfo callerInfo, string otp);
        Task<TotpInfo> EnrollUser(CallerUserInfo callerInfo);
        List<string> VerifyEnrollment(Guid userId);
        Task<TotpOperationResult> VerifyMfa(Guid userId, string otp);
        bool IsOtpVerificationRequired(HttpRequestHeaders requestHeader);
        TotpOperationResult ValidateDeleteEnrollment(CallerUserInfo callerUserInfo, CallerUserInfo targetUserInfo, string otp);
        bool DeleteEnrollment(Guid targetUserId);  
    }
}
