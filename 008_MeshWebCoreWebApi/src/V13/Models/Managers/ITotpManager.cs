/*
 * Declares the TOTP steps of the API. The checks on the caller and on new, existing or
 * to-be-deleted enrollments return a TotpOperationResult. Enrolling works from the caller's info,
 * while verifying and deleting work from a user id.
 */
using MeshServersCommon.UserRoleSystem.Managers;
using MeshWebCore.WebApi.Helpers;
using MeshWebCore.WebApi.Models;
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;

namespace MeshWebCore.WebApi.V13.Models.Managers
{
    public interface ITotpManager
    {
        TotpOperationResult ValidateCaller(CallerUserInfo callerUserInfo);
        TotpOperationResult ValidateNewEnrollment(CallerUserInfo callerInfo);
        TotpOperationResult ValidateExistingEnrollment(CallerUserInfo callerInfo, string otp);
        Task<TotpInfo> EnrollUser(CallerUserInfo callerInfo);
        List<string> VerifyEnrollment(Guid userId);
        Task<TotpOperationResult> VerifyMfa(Guid userId, string otp);
        /// <summary>
        /// The decision takes the request headers, so whether an OTP is needed is read from the
        /// HTTP request itself.
        /// </summary>
        bool IsOtpVerificationRequired(HttpRequestHeaders requestHeader);
        /// <summary>
        /// It takes both the caller and the target user along with the OTP, so the check can cover
        /// one user acting on another's enrollment.
        /// </summary>
        TotpOperationResult ValidateDeleteEnrollment(CallerUserInfo callerUserInfo, CallerUserInfo targetUserInfo, string otp);
        bool DeleteEnrollment(Guid targetUserId);
    }
}
