/*
 * Handles the time-based one-time password (TOTP) second factor for users, from enrollment through
 * sign-in and removal. ValidateNewEnrollment gates EnrollUser, which stores a new random Base32
 * secret and returns it with a key URI. ValidateExistingEnrollment then requires a first correct
 * code within TimeoutDuration minutes before VerifyEnrollment marks the record verified and hands
 * out backup codes. VerifyMfa checks a code or backup code, counts failures toward a lockout and
 * returns an access token on success. Deletion is gated by ValidateDeleteEnrollment, which applies
 * the role and tenant rules in CheckPermissionForDelete. Accepted time steps are kept per user in
 * a static dictionary shared by every instance, so a code is accepted only once.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http.Headers;
using System.Threading.Tasks;
using System.Web;
using MeshServersCommon.code;
using MeshServersCommon.code.DB.Managers;
using MeshServersCommon.code.DB.Wrappers;
using MeshServersCommon.code.ServerSettings;
using MeshServersCommon.UserRoleSystem.Models;
using MeshServersCommon.UserRoleSystem.Repositories;
using MeshWebCore.WebApi.Helpers;
using MeshWebCore.WebApi.Loggers;
using MeshWebCore.WebApi.Models.Repositories;
using OtpNet;

namespace MeshWebCore.WebApi.Models.Managers
{
    /// <summary>
    /// Provides functionality to deal with Totp codes
    /// </summary>
    public class TotpManager : ITotpManager
    {
        #region Private Members

        private readonly IAuthenticationTools _authenticationTools;

        private readonly ITotpRepository _totpRepository;

        private readonly IClaimsIdentityCreator _claimsIdentityCreator;

        private readonly IAccessTokenRepository _accessTokenRepository;

        private readonly IMeshDatabaseWrapper _meshDatabaseWrapper;

        private readonly IClientCredentialsRepository _clientCredentialsRepository;

        /// <summary>
        /// Both settings wrappers are built in the constructor from the server setting manager, but
        /// they hold values only after GetServerSettingsAsync has been awaited, as EnrollUser does
        /// before reading them.
        /// </summary>
        private readonly WebServerSettings _webServerSettings;
        private readonly SecuritySettings _securitySettings;

        /// <summary>
        /// Minutes, compared in ValidateExistingEnrollment against the CreatedOn time of the
        /// pending record.
        /// </summary>
        private const int TimeoutDuration = 5; //enrollment invite will be valid till this time

        /// <summary>
        /// Used only in the key URI and the returned TotpInfo; the Totp built in IsValidOtp is not
        /// given this value.
        /// </summary>
        private const int Digits = 6;

        /// <summary>
        /// Seconds per time step, used both for the key URI and for the verifier, so the app and
        /// the server count steps the same way.
        /// </summary>
        private const int Period = 30;

        /// <summary>
        /// Last accepted time step per user, so a code is accepted only once.
        /// </summary>
        private static readonly Dictionary<Guid, long> LastMatchedSteps = new Dictionary<Guid, long>();

        #endregion

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="totpRepository"></param>
        /// <param name="authenticationTools"></param>
        /// <param name="serverSettingManager"></param>
        /// <param name="claimsIdentityCreator"></param>
        /// <param name="accessTokenRepository"></param>
        /// <param name="meshDatabaseWrapper"></param>
        /// <param name="clientCredentialsRepository"></param>
        public TotpManager(ITotpRepository totpRepository,
            IAuthenticationTools authenticationTools,
            IServerSettingManager serverSettingManager,
            IClaimsIdentityCreator claimsIdentityCreator,
            IAccessTokenRepository accessTokenRepository,
            IMeshDatabaseWrapper meshDatabaseWrapper,
            IClientCredentialsRepository clientCredentialsRepository
        )
        {
            _totpRepository = totpRepository;
            _authenticationTools = authenticationTools;
            _claimsIdentityCreator = claimsIdentityCreator;
            _accessTokenRepository = accessTokenRepository;
            _meshDatabaseWrapper = meshDatabaseWrapper;
            _clientCredentialsRepository = clientCredentialsRepository;
            // These objects are created empty here and are filled only when their
            // GetServerSettingsAsync is awaited.
            _securitySettings = new SecuritySettings(serverSettingManager);
            _webServerSettings = new WebServerSettings(serverSettingManager);
        }

        /// <summary>
        /// Validate the caller
        /// </summary>
        /// <param name="callerUserInfo"></param>
        /// <returns></returns>
        public TotpOperationResult ValidateCaller(CallerUserInfo callerUserInfo)
        {
            // Only checks that the caller was resolved: a null caller yields 404 with
            // CALLER_NOT_FOUND, and any other caller succeeds.
            if (callerUserInfo == null)
            {
                return new TotpOperationResult(false, HttpStatusCode.NotFound,
                    ExtendedError.Create(ErrorCode.CALLER_NOT_FOUND_404).ToString());
            }
            return new TotpOperationResult(true, HttpStatusCode.OK);
        }

        /// <summary>
        /// To validate requests which starts enrollment(generate secret key)
        /// </summary>
        /// <param name="callerInfo"></param>
        /// <returns></returns>
        public TotpOperationResult ValidateNewEnrollment(CallerUserInfo callerInfo)
        {
            // Checks run in order and the first failure is returned: a missing caller (404), an
            // authentication type other than normal (501), then an existing enrollment (409); r is
            // returned only when all of them pass.
            TotpOperationResult r = new TotpOperationResult(true, HttpStatusCode.OK);
            if (callerInfo == null)
            {
                return new TotpOperationResult(false, HttpStatusCode.NotFound,
                    ExtendedError.Create(ErrorCode.CALLER_NOT_FOUND_404).ToString());
            }
            if (_authenticationTools.GetAuthType() != AuthType.NormalAuthentication)
            {
                return new TotpOperationResult(false, HttpStatusCode.NotImplemented,
                    ExtendedError.Create(ErrorCode.TOTP_ENROLLMENT_ONLY_SUPPORTS_NORMAL_AUTH_501)
                        .ToString());
            }

            // A user the repository reports as already enrolled cannot start a second enrollment.
            if (_totpRepository.IsUserEnrolledForTotp(callerInfo.userId))
            {
                return new TotpOperationResult(false, HttpStatusCode.Conflict,
                    ExtendedError.Create(ErrorCode.TOTP_ENROLLMENT_ALREADY_EXISTS_409).ToString());
            }
            return r;
        }
        /// <summary>
        /// to validate requests in db which completes enrollment after verification of user's authenticator app
        /// </summary>
        /// <param name="callerInfo"></param>
        /// <param name="otp"></param>
        /// <returns></returns>
        public TotpOperationResult ValidateExistingEnrollment(CallerUserInfo callerInfo,
            string otp)
        {
            // Gate for finishing enrollment. It needs a caller, a pending record that is not yet
            // verified, created no more than TimeoutDuration minutes ago, and a correct
            // authenticator code; backup codes are not checked here.
            TotpOperationResult r = new TotpOperationResult(true, HttpStatusCode.OK);
            if (callerInfo == null)
            {
                return new TotpOperationResult(false, HttpStatusCode.NotFound,
                    ExtendedError.Create(ErrorCode.CALLER_NOT_FOUND_404).ToString());
            }

            TotpInfo totpInfo = this._totpRepository.GetTotpInfo(callerInfo.userId);
            if (totpInfo == null)
            {
                return new TotpOperationResult(false, HttpStatusCode.BadRequest,
                    ExtendedError.Create(ErrorCode.TOTP_ENROLLMENT_HAS_NOT_STARTED_400).ToString());
            }

            if (totpInfo.IsVerified)
            {
                return new TotpOperationResult(false, HttpStatusCode.Conflict,
                    ExtendedError.Create(ErrorCode.TOTP_ENROLLMENT_ALREADY_EXISTS_409).ToString());
            }

            // Example: a record created 6 minutes ago gives TotalMinutes 6 > 5, so it is deleted
            // and expiry is reported; at exactly 5.0 minutes it is still accepted.
            if ((DateTime.UtcNow - totpInfo.CreatedOn).TotalMinutes > TimeoutDuration)
            {
                this._totpRepository.DeleteTotpInfo(callerInfo.userId);
                return new TotpOperationResult(false, HttpStatusCode.BadRequest,
                    ExtendedError.Create(ErrorCode.TOTP_ENROLLMENT_HAS_EXPIRED_400).ToString());
            }

            // A successful check records the matched time step, so the same code will not pass
            // again for this user, including later in VerifyMfa.
            if (!IsValidOtp(otp, totpInfo))
            {
                return new TotpOperationResult(false, HttpStatusCode.BadRequest,
                    ExtendedError.Create(ErrorCode.TOTP_INVALID_OTP_400).ToString());
            }

            return r;
        }
        /// <summary>
        /// to save the token in db for existing user
        /// </summary>
        /// <param name="callerInfo"></param>
        /// <returns></returns>
        public async Task<TotpInfo> EnrollUser(CallerUserInfo callerInfo)
        {
            // Returns null for a missing caller, an unset algorithm setting or a failed save, so
            // callers must treat null as failure.
            if (callerInfo == null)
            {
                return null;
            }

            // The settings have to be loaded before MfaTotpAlgorithm is read.
            await this._securitySettings.GetServerSettingsAsync();
            var settingValueInt = this._securitySettings.MfaTotpAlgorithm;
            if (settingValueInt == null)
            {
                return null;
            }

            // The setting's text is parsed into OtpHashMode, and GenerateRandomKey sizes the
            // secret for that hash mode.
            Enum.TryParse(settingValueInt.ToString(), out OtpHashMode secretkeyOptions);
            byte[] secretKey = KeyGeneration.GenerateRandomKey(secretkeyOptions);
            // Base32 is the form authenticator apps take, and IsValidOtp decodes it back with
            // Base32Encoding.ToBytes.
            string randomSecretKeyStr = Base32Encoding.ToString(secretKey);

            // The secret is saved before the URI is built, so a failed save returns null and no
            // secret is handed out that the server does not hold.
            OperationResult result = this._totpRepository.SaveTotpInfo(callerInfo.userId, randomSecretKeyStr,
                (MfaTotpAlgorithm)settingValueInt);
            if (!result.Success)
            {
                WebApiLogger.GetNLogger(callerInfo.userId).Error(result.Message);
                return null;
            }

            await this._webServerSettings.GetServerSettingsAsync();
            // The issuer shown in the authenticator app is the configured Ajax server host.
            var issuer = this._webServerSettings.AjaxServerHost;
            // The URI carries the same secret, algorithm and Period that verification uses, so
            // codes the app generates from it match the server's.
            OtpUri otpUri = new OtpUri(OtpType.Totp, randomSecretKeyStr, callerInfo.userName, issuer,
                secretkeyOptions, Digits, Period);

            // The result carries the plain secret and key URI for the user to add to an app;
            // nothing here marks the enrollment verified.
            TotpInfo totpInfo = new TotpInfo
            {
                Secret = randomSecretKeyStr,
                User = callerInfo.userName,
                Issuer = issuer,
                Algorithm = ((MfaTotpAlgorithm)settingValueInt).ToString(),
                Digits = Digits,
                Period = Period,
                Uri = otpUri.ToString()
            };
            return totpInfo;
        }

        /// <summary>
        /// to save the token in db for existing user
        /// </summary>
        /// <param name="userId"></param>
        public List<string> VerifyEnrollment(Guid userId)
        {
            // The plain backup codes are returned to the caller only here. Only their hashes are
            // stored by SetUserTotpVerified, and IsValidOtp later matches entered codes against
            // those hashes.
            List<string> backupcodes = Utilities.GenerateRandomNumericString(6, 6);
            List<string> backupcodeHashes = Utilities.GenerateHashStrings(backupcodes);
            _totpRepository.SetUserTotpVerified(userId, backupcodeHashes);

            // Remove user tokens from before enrolling Totp
            this._accessTokenRepository.DeleteUserTokenByUserId(userId);
            return backupcodes;
        }

        /// <summary>
        /// To verify otp
        /// </summary>
        /// <param name="userId"></param>
        /// <param name="otp"></param>
        /// <returns></returns>
        public async Task<TotpOperationResult> VerifyMfa(Guid userId, string otp)
        {
            // Checks an authenticator code first and, if that fails, a backup code; a missing
            // record is reported as enrollment not started.
            TotpInfo totpInfo = this._totpRepository.GetTotpInfo(userId);
            if (totpInfo == null)
            {
                return new TotpOperationResult(false, HttpStatusCode.BadRequest,
                    ExtendedError.Create(ErrorCode.TOTP_ENROLLMENT_HAS_NOT_STARTED_400).ToString());
            }

            if (!IsValidOtp(otp, totpInfo, checkAgainstBackupCodes: true))
            {
                // Example with UserAccessFailedMaxCount 3: a stored count of 2 becomes 3, which
                // reaches the limit, so the user is locked for 24 hours and 0 is saved. A stored
                // count of 0 becomes 1 and is saved without a lock.
                int invalidAttempts = totpInfo.InvalidAttempts + 1;
                var isUserLocked = invalidAttempts >= WebApiGlobalConfiguration.Singleton.UserAccessFailedMaxCount;
                if (isUserLocked)
                {
                    // Saving zero gives the user a fresh set of attempts once the lock ends.
                    invalidAttempts = 0;
                    _meshDatabaseWrapper.LockUser(totpInfo.UserId, DateTime.UtcNow.AddHours(24));
                }
                bool success = this._totpRepository.UpdateTotpInvalidAttempts(totpInfo.UserId, invalidAttempts);
                // If the counter cannot be saved, the request fails with 500 and the wrong-code
                // message is not returned.
                if (!success)
                {
                    WebApiLogger.GetNLogger(totpInfo.UserId)
                        .Error($"Error while updating invalid OTP attempts for the user {totpInfo.UserId}");
                    return new TotpOperationResult(false, HttpStatusCode.InternalServerError,
                        ExtendedError.Create(ErrorCode.GENERAL_SERVER_ERROR_500).ToString());
                }
                // Both failure codes are sent with HTTP 400, so the lock state shows only in the
                // error code.
                string errMsg = ExtendedError
                    .Create(isUserLocked ? ErrorCode.MFA_OTP_3_FAILURES_USER_LOCKED_403 : ErrorCode.MFA_OTP_1_FAILURE_UNABLE_TO_LOGIN_401)
                    .ToString();
                return new TotpOperationResult(false, HttpStatusCode.BadRequest, errMsg);
            }
            else
            {
                // A correct code or backup code clears the failure count before the token is
                // produced.
                this._totpRepository.UpdateTotpInvalidAttempts(totpInfo.UserId, 0);
                // Token generation
                AccessToken accessToken = await this.GetAccessToken(totpInfo.UserId);
                return new TotpOperationResult(true, HttpStatusCode.OK, "", accessToken);
            }
        }

        /// <summary>
        /// Is OTP verification pending ?
        /// </summary>
        /// <param name="requestHeader"></param>
        public bool IsOtpVerificationRequired(HttpRequestHeaders requestHeader)
        {
            // No readable ticket, or one without the mfaRequired property, needs no second factor. Any value other
            // than none means verification is still pending.
            var oAuthTicket = Identity.Startup.OAuthOptions.AccessTokenFormat.Unprotect(_accessTokenRepository.GetTokenFromHeaderOrCookie(requestHeader));
            // ContainsKey guards the indexer below, which would throw for a missing key.
            if (oAuthTicket != null && oAuthTicket.Properties.Dictionary.ContainsKey("mfaRequired"))
            {
               return !(oAuthTicket.Properties.Dictionary["mfaRequired"].Equals(MfaMethod.None.ToString()));
            }
            return false;
        }

        /// <summary>
        /// To get access token (for verified user)
        /// </summary>
        /// <param name="userId"></param>
        /// <returns></returns>
        private async Task<AccessToken> GetAccessToken(Guid userId)
        {
            // The claims identity is built from the request running this call and the given user
            // id.
            var httpContext = HttpContext.Current;
            var claimsIdentity = await this._claimsIdentityCreator.Create(httpContext, userId);
            // A null identity yields a null token, which VerifyMfa still returns inside a
            // successful result.
            return claimsIdentity != null ? this._accessTokenRepository.GetUsingExistingToken(claimsIdentity, httpContext) : null;
        }

        /// <summary>
        /// Check where OTP code is valid
        /// </summary>
        /// <param name="otp"></param>
        /// <param name="totpInfo"></param>
        /// <param name="checkAgainstBackupCodes"></param>
        /// <returns></returns>
        private bool IsValidOtp(string otp, TotpInfo totpInfo, bool checkAgainstBackupCodes = false)
        {

            // The algorithm stored as text on the record is parsed back into OtpHashMode, so
            // verification uses the same hash as enrollment.
            Enum.TryParse(totpInfo.Algorithm, out OtpHashMode algorithm);
            Totp totp = new Totp(Base32Encoding.ToBytes(totpInfo.Secret), Period, algorithm);
            // RfcSpecifiedNetworkDelay accepts the current 30-second step and one step on either
            // side, and timeStepMatched reports which step matched.
            bool result = totp.VerifyTotp(otp, out long timeStepMatched, VerificationWindow.RfcSpecifiedNetworkDelay);
            // A time step that was already accepted for this user is not accepted again.
            if (result)
            {
                // Example: a code matching step 1000 is accepted and recorded. Sending it again,
                // or a code from step 999 that is still inside the window, is then rejected
                // because its step is not greater than 1000.
                result = TryRecordTimeStep(totpInfo.UserId, timeStepMatched);
            }
            // Backup codes are tried only when the caller asks for them and the time-based check
            // failed, which includes a replayed code.
            if (result || !checkAgainstBackupCodes)
            {
                return result;
            }
            // GetMatchingHash gives the stored hash that matches otp, and a null or empty result
            // means no backup code matched.
            string matchingHash = Utilities.GetMatchingHash(totpInfo.CodeHashes, otp);
            if (string.IsNullOrEmpty(matchingHash))
            {
                return false;
            }
            // Removing the hash and saving the shortened list lets each backup code be used only
            // once.
            totpInfo.CodeHashes.Remove(matchingHash);
            _totpRepository.UpdateBackUpCodes(totpInfo.UserId, totpInfo.CodeHashes); //delete backup code from backupcodes post validation
            return true;
        }

        /// <summary>
        /// Accepts a time step only if it is later than the last one accepted for the user, and
        /// records it. The dictionary is static, so every TotpManager instance shares it, and the
        /// lock serialises concurrent requests. A user's first step is always accepted.
        /// </summary>
        internal static bool TryRecordTimeStep(Guid userId, long timeStep)
        {
            lock (LastMatchedSteps)
            {
                if (LastMatchedSteps.TryGetValue(userId, out long lastStep) && timeStep <= lastStep)
                {
                    return false;
                }
                LastMatchedSteps[userId] = timeStep;
                return true;
            }
        }

        /// <summary>
        /// Validate delete enrollment
        /// </summary>
        /// <param name="callerUserInfo"></param>
        /// <param name="targetUserInfo"></param>
        /// <param name="otp"></param>
        /// <returns></returns>
        public TotpOperationResult ValidateDeleteEnrollment(CallerUserInfo callerUserInfo, CallerUserInfo targetUserInfo, string otp)
        {
            // Checks run in order: caller, target, role and tenant permission, existing
            // enrollment, and then a code, which is asked for only when a user deletes their own
            // verified enrollment.
            TotpOperationResult r = new TotpOperationResult(true, HttpStatusCode.OK);
            if (callerUserInfo == null)
            {
                return new TotpOperationResult(false, HttpStatusCode.NotFound,
                    ExtendedError.Create(ErrorCode.CALLER_NOT_FOUND_404).ToString());
            }

            if (targetUserInfo == null)
            {
                return new TotpOperationResult(false, HttpStatusCode.NotFound,
                    ExtendedError.Create(ErrorCode.USER_NOT_FOUND_404).ToString());
            }

            if (!CheckPermissionForDelete(callerUserInfo, targetUserInfo))
            {
                return new TotpOperationResult(false, HttpStatusCode.Forbidden,
                    ExtendedError.Create(ErrorCode.CALLER_NOT_PERMITTED_TO_PERFORM_ACTION_FOR_OTHERUSER_403)
                        .ToString());
            }

            TotpInfo totpInfo = this._totpRepository.GetTotpInfo(targetUserInfo.userId);

            if (totpInfo == null)
            {
                return new TotpOperationResult(false, HttpStatusCode.BadRequest,
                    ExtendedError.Create(ErrorCode.TOTP_ENROLLMENT_NOT_EXISTS_400).ToString());
            }

            // An administrator deleting someone else's enrollment, or a user removing an
            // unverified one, needs no code. A user removing their own verified enrollment must
            // give a current code or a backup code, and a backup code used here is spent.
            if (totpInfo.IsVerified && callerUserInfo.userId == targetUserInfo.userId)
            {                
                if (string.IsNullOrEmpty(otp))
                {
                    return new TotpOperationResult(false, HttpStatusCode.BadRequest,
                        ExtendedError.Create(ErrorCode.MFA_OTP_REQUIRED_TO_DELETE_400).ToString());
                }

                if (!IsValidOtp(otp, totpInfo, checkAgainstBackupCodes: true))
                {
                    return new TotpOperationResult(false, HttpStatusCode.BadRequest,
                        ExtendedError.Create(ErrorCode.TOTP_INVALID_OTP_400).ToString());
                }
            }

            return r;
        }

        /// <summary>
        /// To delete enrollment
        /// </summary>
        /// <param name="targetUserId"></param>
        /// <returns></returns>
        public bool DeleteEnrollment(Guid targetUserId)
        {
            // The record is read before the delete because its IsVerified flag decides afterwards
            // whether tokens are removed.
            TotpInfo totpInfo = this._totpRepository.GetTotpInfo(targetUserId);
            var deleteSuccess = _totpRepository.DeleteTotpInfo(targetUserId);
            if (deleteSuccess && totpInfo != null && totpInfo.IsVerified)
            {
                // Tokens are removed only when a verified enrollment was actually deleted.
                this._accessTokenRepository.DeleteUserTokenByUserId(targetUserId);
            }

            return deleteSuccess;
        }

        /// <summary>
        /// Check permission for mfa delete
        /// </summary>
        /// <param name="callerUserInfo"></param>
        /// <param name="targetUserInfo"></param>
        /// <returns></returns>
        private bool CheckPermissionForDelete(CallerUserInfo callerUserInfo, CallerUserInfo targetUserInfo)
        {
            // Holds the caller's role name, or for a client-credential caller its scope, and is
            // used as the key into RoleMappingsForMfaDelete.
            string roleForCheck = String.Empty;
            var hasPermission = false;

            // A Global Administrator passes this step for any tenant. Every other role passes only when
            // caller and target are in the same tenant.
            if (callerUserInfo.role != RolesRepository.RoleEnum.GlobalAdministrator)
            {
                // Example: a Tenant Administrator in tenant A targeting a user in tenant B fails
                // here, whatever the roles are.
                hasPermission = callerUserInfo.tenantId == targetUserInfo.tenantId
                    ? true
                    : false;
            }
            else 
            {
                hasPermission = true;
            }
            
            if (!hasPermission)
            {
                return false;
            }

            // Client-credential callers are checked by their scope string instead of their role.
            if (this._clientCredentialsRepository.IsUserIdClientCredential(callerUserInfo.userId))
            {
                var ccAccounts = this._clientCredentialsRepository.GetClientCredentials(callerUserInfo.tenantId);
                // When no credential list comes back, roleForCheck stays empty, which has no
                // mapping, so the check below denies.
                if (ccAccounts != null)
                {
                    roleForCheck = ccAccounts.Find(cc => cc.userId == callerUserInfo.userId).scope;
                }
            }
            else
            {
                roleForCheck = callerUserInfo.role.ToString();
            }

            // The caller's role or scope must be a key in RoleMappingsForMfaDelete whose list
            // contains the target's role. For example, an Account Manager may act on Account Managers and
            // Endpoint Group Creators and Users but not on Tenant Administrators. An unknown key denies.
            hasPermission = RoleMappingsForMfaDelete.ContainsKey(roleForCheck) &&
                            RoleMappingsForMfaDelete[roleForCheck].Contains(targetUserInfo.role);

            if (!hasPermission)
            {
                return false;
            }

            // Endpoint Group Creators and Users may only remove their own enrollment, even though the mapping
            // allows their own role.
            if (roleForCheck == RolesRepository.RoleEnum.EndpointGroupsCreator.ToString() || roleForCheck == RolesRepository.RoleEnum.EndpointGroupsUser.ToString())
            {
                // Example: an Endpoint Groups User targeting a different Endpoint Groups User in
                // the same tenant passes the mapping but fails here.
                hasPermission = callerUserInfo.userId == targetUserInfo.userId;
            }
            return hasPermission;
        }

        /// <summary>
        /// RoleMappingsForMfaDelete
        /// </summary>
        private static Dictionary<string, List<RolesRepository.RoleEnum>> RoleMappingsForMfaDelete =>
            new Dictionary<string, List<RolesRepository.RoleEnum>>
            {
            {
                RolesRepository.RoleEnum.GlobalAdministrator.ToString(), new List<RolesRepository.RoleEnum>
                {
                    RolesRepository.RoleEnum.GlobalAdministrator, RolesRepository.RoleEnum.TenantAdministrator, RolesRepository.RoleEnum.AccountManager,
                    RolesRepository.RoleEnum.EndpointGroupsUser, RolesRepository.RoleEnum.EndpointGroupsCreator
                }
            },
            {
                ClientCredentialsRepository.CC_ScopeDict[MeshServersCommon.code.Globals.CC_ScopeEnum.TenantManager], new List<RolesRepository.RoleEnum>
                {
                    RolesRepository.RoleEnum.TenantAdministrator, RolesRepository.RoleEnum.AccountManager,
                    RolesRepository.RoleEnum.EndpointGroupsUser, RolesRepository.RoleEnum.EndpointGroupsCreator
                }
            },
            {
                RolesRepository.RoleEnum.TenantAdministrator.ToString(), new List<RolesRepository.RoleEnum>
                {
                    RolesRepository.RoleEnum.TenantAdministrator, RolesRepository.RoleEnum.AccountManager,
                    RolesRepository.RoleEnum.EndpointGroupsUser, RolesRepository.RoleEnum.EndpointGroupsCreator
                }
            },
            {
                RolesRepository.RoleEnum.AccountManager.ToString(), new List<RolesRepository.RoleEnum>
                {
                    RolesRepository.RoleEnum.AccountManager, RolesRepository.RoleEnum.EndpointGroupsUser, RolesRepository.RoleEnum.EndpointGroupsCreator
                }
            },
            {
                RolesRepository.RoleEnum.EndpointGroupsUser.ToString(), new List<RolesRepository.RoleEnum>
                {
                    RolesRepository.RoleEnum.EndpointGroupsUser
                }
            },
            {
                RolesRepository.RoleEnum.EndpointGroupsCreator.ToString(), new List<RolesRepository.RoleEnum>
                {
                    RolesRepository.RoleEnum.EndpointGroupsCreator
                }
            },
        };
    }
}
