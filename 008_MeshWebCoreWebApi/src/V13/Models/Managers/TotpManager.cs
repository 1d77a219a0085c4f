/*
 * Handles time-based one-time-password multi-factor authentication for API users. It starts an
 * enrollment with a fresh secret, confirms it with a first code and issues backup codes, checks
 * codes at login with a lockout on repeated failures, and removes enrollments under tenant and
 * role rules. Each Validate method returns a TotpOperationResult that carries the HTTP status and
 * error text of the first failing check. EnrollUser, VerifyEnrollment and DeleteEnrollment repeat
 * none of those checks. Secrets, the verified flag, backup-code hashes and failure counts live in
 * the TOTP repository, and access tokens are removed or issued through the access-token
 * repository.
 */
using Sustainsys.Saml2.Configuration;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http.Headers;
using System.Security.Claims;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;
using System.Web;
using MeshServersCommon;
using MeshServersCommon.code;
using MeshServersCommon.code.DB.Managers;
using MeshServersCommon.code.DB.Wrappers;
using MeshServersCommon.code.ServerSettings;
using MeshServersCommon.UserRoleSystem.Models;
using MeshServersCommon.UserRoleSystem.Repositories;
using MeshWebCore.Identity;
using MeshWebCore.WebApi;
using MeshWebCore.WebApi.Helpers;
using MeshWebCore.WebApi.Loggers;
using MeshWebCore.WebApi.Models;
using MeshWebCore.WebApi.V13.Models.Repositories;
using Microsoft.AspNet.Identity;
using Newtonsoft.Json;
using OtpNet;


namespace MeshWebCore.WebApi.V13.Models.Managers
{
    public class TotpManager : ITotpManager
    {
        private readonly IAuthenticationTools _authenticationTools;
        private readonly ITotpRepository _totpRepository;
        private readonly IClaimsIdentityCreator _claimsIdentityCreator;
        private readonly IAccessTokenRepository _accessTokenRepository;
        private readonly IMeshDatabaseWrapper _meshDatabaseWrapper;
        private readonly IClientCredentialsRepository _clientCredentialsRepository;
        private readonly WebServerSettings _webServerSettings;
        private readonly SecuritySettings _securitySettings;

        /// <summary>
        /// Maps a caller's scope, which is a role name or the TenantManager client-credential scope
        /// string, to the target roles whose enrollment that caller may delete. The getter builds a
        /// new dictionary on every access, and a scope with no entry has no delete rights.
        /// GlobalAdministrator is the only scope whose list includes GlobalAdministrator targets.
        /// </summary>
        private static Dictionary<string, List<RolesRepository.RoleEnum>> RoleMappingsForMfaDelete
        {
            get
            {
                var dict = new Dictionary<string, List<RolesRepository.RoleEnum>>()
                {
                    { RolesRepository.RoleEnum.GlobalAdministrator.ToString(), new List<RolesRepository.RoleEnum>
                        {
                            RolesRepository.RoleEnum.GlobalAdministrator,
                            RolesRepository.RoleEnum.TenantAdministrator,
                            RolesRepository.RoleEnum.AccountManager,
                            RolesRepository.RoleEnum.EndpointGroupsUser,
                            RolesRepository.RoleEnum.EndpointGroupsCreator
                        }
                    }
                    ,
                    { ClientCredentialsRepository.CC_ScopeDict[MeshServersCommon.code.Globals.CC_ScopeEnum.TenantManager],  new List<RolesRepository.RoleEnum>
                        {
                            RolesRepository.RoleEnum.TenantAdministrator,
                            RolesRepository.RoleEnum.AccountManager,
                            RolesRepository.RoleEnum.EndpointGroupsUser,
                            RolesRepository.RoleEnum.EndpointGroupsCreator
                        }
                    }
                    ,
                    { RolesRepository.RoleEnum.TenantAdministrator.ToString(), new List<RolesRepository.RoleEnum>
                        {
                            RolesRepository.RoleEnum.TenantAdministrator,
                            RolesRepository.RoleEnum.AccountManager,
                            RolesRepository.RoleEnum.EndpointGroupsUser,
                            RolesRepository.RoleEnum.EndpointGroupsCreator
                        }
                    }
                    ,
                    { RolesRepository.RoleEnum.AccountManager.ToString(), new List<RolesRepository.RoleEnum>
                        {
                            RolesRepository.RoleEnum.AccountManager,
                            RolesRepository.RoleEnum.EndpointGroupsUser,
                            RolesRepository.RoleEnum.EndpointGroupsCreator
                        }
                    }
                    ,
                    { RolesRepository.RoleEnum.EndpointGroupsUser.ToString(), new List<RolesRepository.RoleEnum>
                        {
                            RolesRepository.RoleEnum.EndpointGroupsUser
                        }
                    }
                    ,
                    { RolesRepository.RoleEnum.EndpointGroupsCreator.ToString(), new List<RolesRepository.RoleEnum>
                        {
                            RolesRepository.RoleEnum.EndpointGroupsCreator
                        }
                    }
                };

                return dict;
            }
        }
        /// <summary>
        /// Minutes an unverified enrollment stays usable; once a record is older than this,
        /// ValidateExistingEnrollment deletes it.
        /// </summary>
        private const int TimeoutDuration = 5;
        /// <summary>
        /// The code length and step length in seconds are used both for the authenticator URI and
        /// for checking codes, so changing either means codes from authenticators already set up no
        /// longer match.
        /// </summary>
        private const int Digits = 6;
        private const int Period = 30;

        public TotpManager(
            ITotpRepository totpRepository,
            IAuthenticationTools authenticationTools,
            IServerSettingManager serverSettingManager,
            IClaimsIdentityCreator claimsIdentityCreator,
            IAccessTokenRepository accessTokenRepository,
            IMeshDatabaseWrapper meshDatabaseWrapper,
            IClientCredentialsRepository clientCredentialsRepository)
        {
            _totpRepository = totpRepository;
            _authenticationTools = authenticationTools;
            _claimsIdentityCreator = claimsIdentityCreator;
            _accessTokenRepository = accessTokenRepository;
            _meshDatabaseWrapper = meshDatabaseWrapper;
            _clientCredentialsRepository = clientCredentialsRepository;
            // Both settings wrappers are only built here; their values are loaded when
            // GetServerSettingsAsync is awaited, which EnrollUser does before reading them.
            _securitySettings = new SecuritySettings(serverSettingManager);
            _webServerSettings = new WebServerSettings(serverSettingManager);
        }

        public TotpOperationResult ValidateCaller(CallerUserInfo callerUserInfo)
        {
            if (callerUserInfo == null)
            {
                return new TotpOperationResult(
                    isValid: false,
                    httpStatusCode: HttpStatusCode.NotFound,
                    message: ExtendedError.Create(ErrorCode.CALLER_NOT_FOUND_404).ToString());
            }

            return new TotpOperationResult(isValid: true, httpStatusCode: HttpStatusCode.OK, message: string.Empty);
        }

        public TotpOperationResult ValidateNewEnrollment(CallerUserInfo callerInfo)
        {
            // Checks run in order and the first failure is returned: a missing caller gives 404,
            // any authentication type other than normal gives 501, and an existing enrollment
            // gives 409.
            TotpOperationResult result = new TotpOperationResult(isValid: true, httpStatusCode: HttpStatusCode.OK, message: string.Empty);

            if (callerInfo == null)
            {
                return new TotpOperationResult(
                    isValid: false,
                    httpStatusCode: HttpStatusCode.NotFound,
                    message: ExtendedError.Create(ErrorCode.CALLER_NOT_FOUND_404).ToString());
            }

            if (_authenticationTools.GetAuthType() != AuthType.NormalAuthentication)
            {
                return new TotpOperationResult(
                    isValid: false,
                    httpStatusCode: HttpStatusCode.NotImplemented,
                    message: ExtendedError.Create(ErrorCode.TOTP_ENROLLMENT_ONLY_SUPPORTS_NORMAL_AUTH_501).ToString());
            }

            if (_totpRepository.IsUserEnrolledForTotp(callerInfo.userId))
            {
                return new TotpOperationResult(
                    isValid: false,
                    httpStatusCode: HttpStatusCode.Conflict,
                    message: ExtendedError.Create(ErrorCode.TOTP_ENROLLMENT_ALREADY_EXISTS_409).ToString());
            }

            return result;
        }

        public TotpOperationResult ValidateExistingEnrollment(CallerUserInfo callerInfo, string otp)
        {
            var result = new TotpOperationResult(isValid: true, httpStatusCode: HttpStatusCode.OK, message: string.Empty);

            if (callerInfo == null)
            {
                return new TotpOperationResult(
                    isValid: false,
                    httpStatusCode: HttpStatusCode.NotFound,
                    message: ExtendedError.Create(ErrorCode.CALLER_NOT_FOUND_404).ToString());
            }

            var totpInfo = _totpRepository.GetTotpInfo(callerInfo.userId);

            if (totpInfo == null)
            {
                return new TotpOperationResult(
                    isValid: false,
                    httpStatusCode: HttpStatusCode.BadRequest,
                    message: ExtendedError.Create(ErrorCode.TOTP_ENROLLMENT_HAS_NOT_STARTED_400).ToString());
            }

            // A verified enrollment cannot be confirmed a second time, so this gives the same 409
            // as ValidateNewEnrollment.
            if (totpInfo.IsVerified)
            {
                return new TotpOperationResult(
                    isValid: false,
                    httpStatusCode: HttpStatusCode.Conflict,
                    message: ExtendedError.Create(ErrorCode.TOTP_ENROLLMENT_ALREADY_EXISTS_409).ToString());
            }

            // Example: a record created 6 minutes ago gives 6 > 5, so it is deleted and the caller
            // must start enrollment again, while at exactly 5 minutes it is still accepted.
            if ((DateTime.UtcNow - totpInfo.CreatedOn).TotalMinutes > TimeoutDuration)
            {
                _totpRepository.DeleteTotpInfo(callerInfo.userId);

                return new TotpOperationResult(
                    isValid: false,
                    httpStatusCode: HttpStatusCode.BadRequest,
                    message: ExtendedError.Create(ErrorCode.TOTP_ENROLLMENT_HAS_EXPIRED_400).ToString());
            }

            // Backup codes are not accepted while confirming an enrollment, because IsValidOtp is
            // called here without the backup flag.
            if (!IsValidOtp(otp, totpInfo))
            {
                return new TotpOperationResult(
                    isValid: false,
                    httpStatusCode: HttpStatusCode.BadRequest,
                    message: ExtendedError.Create(ErrorCode.TOTP_INVALID_OTP_400).ToString());
            }

            return result;
        }

        public async Task<TotpInfo> EnrollUser(CallerUserInfo callerInfo)
        {
            if (callerInfo == null)
            {
                return null;
            }

            // Settings must be loaded before MfaTotpAlgorithm is read, and a null caller or null
            // algorithm makes the method return null rather than an error result.
            await _securitySettings.GetServerSettingsAsync();
            var algorithm = _securitySettings.MfaTotpAlgorithm;

            if (algorithm == null)
            {
                return null;
            }

            // The algorithm's name is parsed as an OtpHashMode, so the two enums must share member
            // names; if parsing fails, hashMode keeps its default value.
            Enum.TryParse(algorithm.ToString(), out OtpHashMode hashMode);

            // The random key length follows the hash mode, and the key is kept and returned as
            // Base32, the form authenticator apps take.
            var secretKey = KeyGeneration.GenerateRandomKey(hashMode);
            var secretKeyStr = Base32Encoding.ToString(secretKey);

            // The secret is saved before the response is built, so a failed save is logged and
            // returns null, and no secret reaches the caller.
            var operationResult = _totpRepository.SaveTotpInfo(callerInfo.userId, secretKeyStr, (MfaTotpAlgorithm)algorithm.Value);

            if (!operationResult.Success)
            {
                WebApiLogger.GetNLogger(callerInfo.userId).Error(operationResult.Message);
                return null;
            }

            // The AJAX server host setting becomes the issuer label in the otpauth URI that
            // authenticator apps read.
            await _webServerSettings.GetServerSettingsAsync();
            var issuer = ((WebServerPublicSettings)_webServerSettings).AjaxServerHost;
            var data = new OtpUri(OtpType.Totp, secretKeyStr, callerInfo.userName, issuer, hashMode, Digits, Period);

            // The plain secret is returned so the client can show it or render the URI, and the
            // record stays unverified until VerifyEnrollment marks it.
            return new TotpInfo()
            {
                Secret = secretKeyStr,
                User = callerInfo.userName,
                Issuer = issuer,
                Algorithm = ((MfaTotpAlgorithm)algorithm).ToString(),
                Digits = Digits,
                Period = Period,
                Uri = data.ToString()
            };
        }

        public List<string> VerifyEnrollment(Guid userId)
        {
            // Only the hashes of the backup codes go to the repository, and the plain codes are
            // returned once for the caller to show. The user's existing access tokens are then
            // deleted, so tokens issued before MFA was on are removed.
            var codes = Utilities.GenerateRandomNumericString(Digits, 6);
            var codeHashes = Utilities.GenerateHashStrings(codes);
            _totpRepository.SetUserTotpVerified(userId, codeHashes);
            _accessTokenRepository.DeleteUserTokenByUserId(userId);

            return codes;
        }

        public async Task<TotpOperationResult> VerifyMfa(Guid userId, string otp)
        {
            var totpInfo = _totpRepository.GetTotpInfo(userId);

            if (totpInfo == null)
            {
                return new TotpOperationResult(isValid: false, httpStatusCode: HttpStatusCode.BadRequest,
                    message: ExtendedError.Create(ErrorCode.TOTP_ENROLLMENT_HAS_NOT_STARTED_400).ToString());
            }

            // Login accepts a backup code as well as a current TOTP code, and a matching backup
            // code is used up inside IsValidOtp.
            if (!IsValidOtp(otp, totpInfo, true))
            {
                var invalidAttempts = totpInfo.InvalidAttempts + 1;
                // Example: with a maximum of 5 and 4 stored failures, this attempt makes 5, so the
                // user is locked for 24 hours and the counter goes back to 0; with 3 stored, it
                // becomes 4 and is only saved.
                var isMaxReached = invalidAttempts >= WebApiGlobalConfiguration.Singleton.UserAccessFailedMaxCount;

                if (isMaxReached)
                {
                    invalidAttempts = 0;
                    _meshDatabaseWrapper.LockUser(totpInfo.UserId, DateTime.UtcNow.AddHours(24));
                }

                // The counter is written whether or not a lock happened, and if that write fails
                // the caller gets a 500 instead of the OTP error.
                var updateSuccess = _totpRepository.UpdateTotpInvalidAttempts(totpInfo.UserId, invalidAttempts);

                if (!updateSuccess)
                {
                    WebApiLogger.GetNLogger(totpInfo.UserId).Error($"Error while updating invalid OTP attempts for the user {totpInfo.UserId}");
                    return new TotpOperationResult(isValid: false, httpStatusCode: HttpStatusCode.InternalServerError,
                    message: ExtendedError.Create(ErrorCode.GENERAL_SERVER_ERROR_500).ToString());
                }

                var errorCode = isMaxReached ? ErrorCode.USER_LOCKED_FOR_24HOURS_INVALID_OTP_4046 : ErrorCode.INCORRECT_MFA_TOTP_INVALID_LOGIN_4042;
                var error = ExtendedError.Create(errorCode).ToString();
                return new TotpOperationResult(isValid: false, httpStatusCode: HttpStatusCode.BadRequest, message: error);
            }

            // A correct code clears the failure count before a token is built, and the token is
            // null when no claims identity could be created.
            _totpRepository.UpdateTotpInvalidAttempts(totpInfo.UserId, 0);
            var accessToken = await GetAccessToken(totpInfo.UserId);

            return new TotpOperationResult(isValid: true, httpStatusCode: HttpStatusCode.OK, message: string.Empty, accessToken: accessToken);
        }

        /// <summary>
        /// Reads the mfaRequired property from the caller's token ticket. A missing ticket or property
        /// means no verification is needed. Any value other than the name of MfaMethod.None means it is
        /// required.
        /// </summary>
        public bool IsOtpVerificationRequired(HttpRequestHeaders requestHeader)
        {
            var authenticationTicket = Startup.OAuthOptions.AccessTokenFormat.Unprotect(_accessTokenRepository.GetTokenFromHeaderOrCookie(requestHeader));

            if (authenticationTicket != null && authenticationTicket.Properties.Dictionary.ContainsKey("mfaRequired"))
            {
                // The ticket value is compared as a string against the enum name, so any other
                // stored text, including a different casing, counts as required.
                return !authenticationTicket.Properties.Dictionary["mfaRequired"].Equals(MfaMethod.None.ToString());
            }

            return false;
        }

        /// <summary>
        /// This reads HttpContext.Current, which is only set while an ASP.NET request is being
        /// handled on the current call context.
        /// </summary>
        private async Task<AccessToken> GetAccessToken(Guid userId)
        {
            var httpContext = HttpContext.Current;
            var claimsIdentity = await _claimsIdentityCreator.Create(httpContext, userId);
            return claimsIdentity == null ? null : _accessTokenRepository.GetUsingExistingToken(claimsIdentity, httpContext);
        }

        private bool IsValidOtp(string otp, TotpInfo totpInfo, bool checkAgainstBackupCodes = false)
        {
            // The stored algorithm name picks the hash mode, and the Base32 secret is decoded to
            // rebuild the generator with the same step and digit count used at enrollment.
            Enum.TryParse(totpInfo.Algorithm, out OtpHashMode hashMode);

            var secretKey = Base32Encoding.ToBytes(totpInfo.Secret);
            var totp = new Totp(secretKey, Period, mode: hashMode, totpSize: Digits);

            // The network-delay window also accepts codes from the neighbouring time steps, and
            // timeStepMatched reports which step matched so that it can be recorded.
            var isValid = totp.VerifyTotp(otp, out long timeStepMatched, VerificationWindow.RfcSpecifiedNetworkDelay);
            // A time step that was already accepted for this user is not accepted again.
            if (isValid)
            {
                // The recording call's result replaces isValid, so a matching code is rejected
                // when its step is not recorded; with backup checking on, the same input is then
                // tried as a backup code.
                isValid = WebApi.Models.Managers.TotpManager.TryRecordTimeStep(totpInfo.UserId, timeStepMatched);
            }

            // Without backup checking, as in enrollment confirmation, the TOTP result is final.
            if (isValid || !checkAgainstBackupCodes)
            {
                return isValid;
            }

            // Backup codes are compared by hash, and a null or empty result means that no stored
            // hash matched.
            var matchingHash = Utilities.GetMatchingHash(totpInfo.CodeHashes, otp);

            if (string.IsNullOrEmpty(matchingHash))
            {
                return false;
            }

            // Remove backup code that is used
            totpInfo.CodeHashes.Remove(matchingHash);
            // The in-memory list is trimmed and then written back, so after this update the same
            // backup code no longer matches.
            _totpRepository.UpdateBackUpCodes(totpInfo.UserId, totpInfo.CodeHashes);

            return true;

        }
        public TotpOperationResult ValidateDeleteEnrollment(CallerUserInfo callerUserInfo, CallerUserInfo targetUserInfo, string otp)
        {
            var result = new TotpOperationResult(isValid: true, httpStatusCode: HttpStatusCode.OK, message: string.Empty);

            // Checks run in order (caller, target, permission, then existing enrollment), and only
            // the first failure is reported.
            if (callerUserInfo == null)
            {
                return new TotpOperationResult(
                    isValid: false,
                    httpStatusCode: HttpStatusCode.NotFound,
                    message: ExtendedError.Create(ErrorCode.CALLER_NOT_FOUND_404).ToString());
            }

            if (targetUserInfo == null)
            {
                return new TotpOperationResult(
                    isValid: false,
                    httpStatusCode: HttpStatusCode.NotFound,
                    message: ExtendedError.Create(ErrorCode.USER_NOT_FOUND_404).ToString());
            }

            if (!CheckPermissionForDelete(callerUserInfo, targetUserInfo))
            {
                return new TotpOperationResult(
                    isValid: false,
                    httpStatusCode: HttpStatusCode.Forbidden,
                    message: ExtendedError.Create(ErrorCode.CALLER_NOT_PERMITTED_TO_PERFORM_ACTION_FOR_OTHERUSER_403).ToString());
            }

            // The enrollment is looked up for the target, not the caller, since one user may
            // remove another's.
            var totpInfo = _totpRepository.GetTotpInfo(targetUserInfo.userId);

            if (totpInfo == null)
            {
                return new TotpOperationResult(
                    isValid: false,
                    httpStatusCode: HttpStatusCode.BadRequest,
                    message: ExtendedError.Create(ErrorCode.TOTP_ENROLLMENT_NOT_EXISTS_400).ToString());
            }

            // No OTP is needed when the enrollment is still unverified or when a permitted caller
            // removes someone else's; a verified user removing their own must give a current code
            // or a backup code.
            if (!totpInfo.IsVerified || callerUserInfo.userId != targetUserInfo.userId)
            {
                return result;
            }

            if (string.IsNullOrEmpty(otp))
            {
                return new TotpOperationResult(
                    isValid: false,
                    httpStatusCode: HttpStatusCode.BadRequest,
                    message: ExtendedError.Create(ErrorCode.MFA_OTP_REQUIRED_TO_DELETE_400).ToString());
            }

            if (!IsValidOtp(otp, totpInfo, true))
            {
                return new TotpOperationResult(
                    isValid: false,
                    httpStatusCode: HttpStatusCode.BadRequest,
                    message: ExtendedError.Create(ErrorCode.TOTP_INVALID_OTP_400).ToString());
            }

            return result;
        }

        public bool DeleteEnrollment(Guid targetUserId)
        {
            // The record is read before deleting because its IsVerified flag is gone afterwards.
            // Tokens are deleted only when a verified enrollment was actually removed, so removing
            // an unverified one leaves the user's tokens in place.
            var totpInfo = _totpRepository.GetTotpInfo(targetUserId);
            var status = _totpRepository.DeleteTotpInfo(targetUserId);

            if (status && totpInfo != null && totpInfo.IsVerified)
            {
                _accessTokenRepository.DeleteUserTokenByUserId(targetUserId);
            }

            return status;
        }

        private bool CheckPermissionForDelete(MeshWebCore.WebApi.Helpers.CallerUserInfo callerUserInfo, MeshWebCore.WebApi.Helpers.CallerUserInfo targetUserInfo)
        {
            var scope = string.Empty;

            // Tenant rule: a GlobalAdministrator passes for any target; otherwise caller and
            // target must both have no tenant or both have the same tenant. Example: a caller in a
            // tenant against a target with no tenant fails.
            var tenantCheck = (callerUserInfo.role == RolesRepository.RoleEnum.GlobalAdministrator) ||
                (callerUserInfo.tenantId == null && targetUserInfo.tenantId == null) ||
                (callerUserInfo.tenantId != null && targetUserInfo.tenantId != null && callerUserInfo.tenantId.GetValueOrDefault() == targetUserInfo.tenantId.GetValueOrDefault());

            if (!tenantCheck)
            {
                return false;
            }

            // If the caller is authenticated through cc
            if (_clientCredentialsRepository.IsUserIdClientCredential(callerUserInfo.userId))
            {
                // A client-credential caller is judged by the scope on its own credential record
                // in the caller's tenant, and other users by their role name; if no credential
                // list comes back, scope stays empty and the lookup below fails.
                var clientCredentials = _clientCredentialsRepository.GetClientCredentials(callerUserInfo.tenantId);
                if (clientCredentials != null)
                {
                    scope = clientCredentials.Find(cc => cc.userId == callerUserInfo.userId).scope;
                }
            }
            else
            {
                scope = callerUserInfo.role.ToString();
            }

            // Example: an AccountManager caller passes for AccountManager, EndpointGroupsUser and EndpointGroupsCreator
            // targets in the same tenant, but not for TenantAdministrator or GlobalAdministrator targets.
            var roleCheck = RoleMappingsForMfaDelete.ContainsKey(scope) && RoleMappingsForMfaDelete[scope].Contains(targetUserInfo.role);

            if (!roleCheck)
            {
                return false;
            }

            // These roles may only act on their own enrollment
            if (scope == RolesRepository.RoleEnum.EndpointGroupsCreator.ToString() ||
                scope == RolesRepository.RoleEnum.EndpointGroupsUser.ToString())
            {
                // For these scopes, a target other than the caller fails even when the role list
                // matches.
                roleCheck = callerUserInfo.userId == targetUserInfo.userId;
            }

            return roleCheck;
        }
    }
}
