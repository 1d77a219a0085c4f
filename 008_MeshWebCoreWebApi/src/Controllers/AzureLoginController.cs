/*
 * Signs users in through Entra ID (Azure AD) in two ways and issues the service's own access
 * token. The interactive route is a PKCE authorization-code flow over one POST route. The first
 * call has no code and returns an authorize URL after storing its state and verifier in the shared
 * StateCodeVerifierMap. The second call arrives with code and state, redeems the code, and ends in
 * a browser redirect to the UI with a success or failure query. The non-interactive route uses a
 * password grant and returns the token or an error status. Both routes read the upn claim and
 * finish in GetEmaAccessToken, which relies on per-request fields the actions set first.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Security.Claims;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using System.Web;
using System.Web.Http;
using System.Web.Http.Description;
using MeshServersCommon.code.Logging;
using MeshServersCommon.code.ServerSettings;
using static MeshServersCommon.MeshDatabase;
using MeshWebCore.WebApi.Filters;
using MeshWebCore.WebApi.Frameworks.MicrosoftIdentity.Model;
using MeshWebCore.WebApi.Helpers;
using MeshWebCore.WebApi.Loggers;
using MeshWebCore.WebApi.Models;
using MeshWebCore.WebApi.Models.Repositories;
using Microsoft.IdentityModel.Tokens;

namespace MeshWebCore.WebApi.Controllers
{
    [RouteMultiPrefix("api/v14/azureLogin")]
    [RouteMultiPrefix("api/latest/azureLogin")]
    public class AzureLoginController : ApiController
    {
        /// <summary>
        /// The same scope is sent in the authorize URL and in both token requests.
        /// </summary>
        private const string Scope = "User.Read";
        /// <summary>
        /// Passed to GetAzureRedirectUri to build the redirect URIs; its text matches the "latest"
        /// route prefix of this controller.
        /// </summary>
        private const string ApiPath = "api/latest/azureLogin";
        /// <summary>
        /// GetEmaAccessToken writes these same query strings as literals, so a change here must be
        /// made there as well.
        /// </summary>
        private const string QueryParameterForFailure = "azureloginerror=true";
        private const string QueryParameterForSuccess = "azurelogin=true";

        /// <summary>
        /// Set at the start of each action and read later by GetAuthorizationCodeUrl and
        /// GetEmaAccessToken, so the actions must assign them before calling those helpers. The
        /// non-interactive action never sets the redirect URIs, and its path does not read them.
        /// </summary>
        private AzureAdSettings _azureAdSettings;
        private string _apiRedirectUri;
        private string _uiRedirectUri;
        private readonly IAuthenticationTools _authenticationTools;
        private readonly IClaimsIdentityCreator _claimsIdentityCreator;
        private readonly IAccessTokenRepository _accessTokenRepository;
        private readonly IEmaAuditLogger _emaAuditLogger;
        private readonly ICallerInfoHelper _callerInfoHelper;
        private readonly IAdGroupsAuthenticationHelper _adGroupsAuthenticationHelper;

        /// <summary>
        /// Each missing dependency falls back to a default instance, except the AD groups helper.
        /// That helper stays null when not supplied, and GetEmaAccessToken calls it without a
        /// check.
        /// </summary>
        public AzureLoginController(IAuthenticationTools authenticationTools = null,
            IAccessTokenRepository accessTokenRepository = null, IClaimsIdentityCreator claimsIdentityCreator = null,
            IEmaAuditLogger emaAuditLogger = null, ICallerInfoHelper callerInfoHelper = null,
            IAdGroupsAuthenticationHelper adGroupsAuthenticationHelper = null)
        {
            _authenticationTools = authenticationTools ?? new AuthenticationTools(null, null, null, null);
            _accessTokenRepository = accessTokenRepository ?? new AccessTokenRepository();
            _claimsIdentityCreator = claimsIdentityCreator ?? new ClaimsIdentityCreator();
            _emaAuditLogger = emaAuditLogger ?? new EmaAuditLogger();
            _callerInfoHelper = callerInfoHelper ?? new CallerInfoHelper();
            _adGroupsAuthenticationHelper = adGroupsAuthenticationHelper;
        }

        [AllowAnonymous]
        [AuthenticationTypeFilter(AuthType.AzureAdAuthentication)]
        [ResponseType(typeof(string))]
        [Route("")]
        [HttpPost]
        public async Task<IHttpActionResult> AzureLoginAsync(AuthorizationCode authorizationCode)
        {
            // Passed to the guard in finally, so timing runs from the start of the action.
            DateTime startTime = DateTime.Now;

            try
            {
                // Settings and both redirect URIs are loaded before the branch because the first
                // and the second step both need them.
                _azureAdSettings = await _authenticationTools.GetAzureAdSettingsAsync();

                (_apiRedirectUri, _uiRedirectUri) =
                                        _authenticationTools.GetAzureRedirectUri(ApiPath, _azureAdSettings.Host);

                // A missing body or a blank code marks the first step: the caller gets the
                // authorize URL as the 200 body, or a 500 if GetAuthorizationCodeUrl returned
                // empty because the state was already stored.
                if (IsFlowStarting(authorizationCode))
                {
                    string url = GetAuthorizationCodeUrl();
                    return string.IsNullOrEmpty(url) ? InternalServerError() : Ok(url);
                }
                // Handle invalid parameter responses (i.e. input is not correct or OAuth 2.0 state code redeemed).
                if (string.IsNullOrWhiteSpace(authorizationCode.State))
                {
                    // Without a state value there is no way to find the stored code verifier, so
                    // the browser is sent back to the UI with the failure flag.
                    WebApiLogger.GetNLogger().Error("The State field is required for the Entra ID (Azure AD) authentication code flow.");
                    return Redirect(_uiRedirectUri + $"?{QueryParameterForFailure}");
                }
                // A state that is unknown, or already removed after an earlier redemption, is
                // rejected here, so each state works only once.
                if (!StateCodeVerifierMap.TryGet(authorizationCode.State, out CodeVerifier codeVerifier))
                {
                    WebApiLogger.GetNLogger().Error("There is no matching State value from the auth code request.");
                    return Redirect(_uiRedirectUri + $"?{QueryParameterForFailure}");
                }
                // A form-encoded body with each value URL-encoded. The code_verifier is the one
                // stored for this state, so Entra can match it to the challenge sent earlier, and
                // redirect_uri is the same API URI used in the authorize URL.
                string azureTokenBody =
                    $"client_id={HttpUtility.UrlEncode(_azureAdSettings.ClientId)}" +
                    $"&scope={HttpUtility.UrlEncode(Scope)}" +
                    $"&code={HttpUtility.UrlEncode(authorizationCode.Code)}" +
                    $"&redirect_uri={HttpUtility.UrlEncode(_apiRedirectUri)}" +
                    $"&grant_type=authorization_code" +
                    $"&code_verifier={HttpUtility.UrlEncode(codeVerifier.Value)}" +
                    $"&client_secret={HttpUtility.UrlEncode(_azureAdSettings.ClientSecretValue)}";
                (string tokenOut, string error) =
                                        await _authenticationTools
                                                .RedeemAuthCodeForAccessTokenForAzureAdAuthAsync(azureTokenBody, _azureAdSettings.TenantId);

                // The entry is removed whether redemption succeeded or not, which keeps the state
                // single-use.
                StateCodeVerifierMap.TryRemove(authorizationCode.State);

                if (!string.IsNullOrEmpty(error))
                {
                    WebApiLogger.GetNLogger().Error(error);
                    return Redirect(_uiRedirectUri + $"?{QueryParameterForFailure}");
                }

                // A token with no readable claims counts as a failed login.
                List<Claim>? claims = _authenticationTools.GetClaimsFromTokenForAzureAdAuth(tokenOut);
                if (claims == null || !claims.Any())
                {
                    WebApiLogger.GetNLogger().Error($"Could not get the claims of the Microsoft Identity access token");
                    return Redirect(_uiRedirectUri + $"?{QueryParameterForFailure}");
                }

                // The upn claim is the only identity passed on to look up the local user.
                string? upn = claims.FirstOrDefault(claim => claim.Type == "upn")?.Value;
                if (upn == null)
                {
                    WebApiLogger.GetNLogger().Error("Could not find the UPN in the claims of the Microsoft Identity access token.");
                    return Redirect(_uiRedirectUri + $"?{QueryParameterForFailure}");
                }
                // Runs in interactive mode, so success and failure both end as a redirect to the
                // UI.
                return await GetEmaAccessToken(upn);
            }
            catch (Exception ex)
            {
                WebApiLogger.GetNLogger().Error(ex, "Error trying to login with Entra ID (Azure AD)");
                // In the first step the caller is the UI waiting for a URL, so it gets a 500.
                // Later the browser has come from Entra's form post, so it is redirected to the UI
                // with the failure flag.
                return IsFlowStarting(authorizationCode) ? InternalServerError() : Redirect(_uiRedirectUri + $"?{QueryParameterForFailure}");
            }
            finally
            {
                // Perform guarded authentication failure response
                GuardSideChannelHelper.GuardSideChannelAttack(startTime, 400, 5);
            }
        }

        [AuthenticationTypeFilter(AuthType.AzureAdAuthentication)]
        [OverrideAuthorization]
        [ResponseType(typeof(AccessToken))]
        [Route("AzureLoginNonInteractiveAsync")]
        [HttpPost]
        public async Task<IHttpActionResult> AzureLoginNonInteractiveAsync(AzureAdCredentials azureAdCredentials)
        {
            // Timing start for the guard in finally.
            DateTime startTime = DateTime.Now;

            // A missing body, a blank username or a blank password is rejected with 401 before any
            // settings are read or Entra is contacted.
            if (azureAdCredentials == null || string.IsNullOrWhiteSpace(azureAdCredentials.Username) || string.IsNullOrWhiteSpace(azureAdCredentials.Password))
                return HandleFailureResponse(HttpStatusCode.Unauthorized, ExtendedError.Create(ErrorCode.INVALID_USERNAME_OR_PASSWORD_401).ToString());

            try
            {
                _azureAdSettings = await _authenticationTools.GetAzureAdSettingsAsync();

                // Password sign-in must be turned on in settings; otherwise the request gets 405.
                if (!_azureAdSettings.EnableNonInteractiveAuth)
                {
                    WebApiLogger.GetNLogger().Error("Entra ID non-interactive authentication is disabled.");
                    return HandleFailureResponse(HttpStatusCode.MethodNotAllowed, ExtendedError.Create(ErrorCode.AZURE_ENABLENONINTERACTIVEAUTH_DISABLED_405).ToString());
                }

                // Password-grant parameters: client id and secret come from settings, and the
                // user's credentials from the request body.
                Dictionary<string, string> tokenParameters = new Dictionary<string, string>
                {
                    {"client_id", _azureAdSettings.ClientId},
                    {"scope", Scope},
                    {"Username", azureAdCredentials.Username},
                    {"Password", azureAdCredentials.Password},
                    {"grant_type", "Password"},
                    {"client_secret", _azureAdSettings.ClientSecretValue}
                };

                (string accessTokenOrAuthCode, string authError) = await _authenticationTools.GetTokenForAzureAdUsingNonInteractiveFlow(_azureAdSettings.TenantId, tokenParameters);

                // Entra's error text is only logged; the caller always gets the same 401 code.
                if (!string.IsNullOrEmpty(authError))
                {
                    WebApiLogger.GetNLogger().Error(authError);
                    return HandleFailureResponse(HttpStatusCode.Unauthorized, ExtendedError.Create(ErrorCode.UNAUTHORIZED_USER_NOT_REGISTERED_401).ToString());
                }

                // Same claim and upn checks as the interactive flow, but failures become 401
                // responses instead of redirects.
                List<Claim>? claims = _authenticationTools.GetClaimsFromTokenForAzureAdAuth(accessTokenOrAuthCode);
                if (claims == null || !claims.Any())
                {
                    WebApiLogger.GetNLogger().Error("Could not get the claims of the Microsoft Identity access token");
                    return HandleFailureResponse(HttpStatusCode.Unauthorized, ExtendedError.Create(ErrorCode.UNAUTHORIZED_USER_NOT_REGISTERED_401).ToString());
                }

                string? upn = claims.Find(claim => claim.Type == "upn")?.Value;
                if (upn == null)
                {
                    WebApiLogger.GetNLogger().Error("Could not find the UPN in the claims of the Microsoft Identity access token.");
                    return HandleFailureResponse(HttpStatusCode.Unauthorized, ExtendedError.Create(ErrorCode.UNAUTHORIZED_USER_NOT_REGISTERED_401).ToString());
                }
                // true makes GetEmaAccessToken return the token in the body and not force a secure
                // cookie.
                return await GetEmaAccessToken(upn, true);
            }
            catch (Exception ex)
            {
                WebApiLogger.GetNLogger().Error(ex, "Error trying to login with Entra ID");
                return InternalServerError();
            }
            finally
            {
                // Perform guarded authentication failure response
                GuardSideChannelHelper.GuardSideChannelAttack(startTime, 400, 5);
            }
        }

        /// <summary>
        /// Turns an Entra upn into a local access token. First it checks the user and AD group
        /// membership, then it resolves the local user id, builds a claims identity, and gets a
        /// token from the repository. Each outcome is audited. isNonInteractiveFlow chooses between
        /// a UI redirect and a status response.
        /// </summary>
        private async Task<IHttpActionResult> GetEmaAccessToken(string upn, bool  isNonInteractiveFlow = false)
        {
            DateTime execTimeStartUtc = DateTime.UtcNow;
            HttpCallerInfo httpCallerInfo = _emaAuditLogger.GetHttpCallerInfo(Request);
            // Only the interactive browser flow forces a secure cookie.
            bool forceSecureCookie = !isNonInteractiveFlow;

            // Only SUCCESS passes; any other result of the check is a refusal.
            if (await _adGroupsAuthenticationHelper.CheckUserAndAdGroupMembership(upn, httpCallerInfo, execTimeStartUtc) 
                != ErrorCode.SUCCESS)
            {
                // The same message is used when the group check fails and when the user id is
                // missing, so the response does not show which one happened.
                string errorMessage = $"Upn {upn} does not exist or is not authorized";
                await AuditLog(execTimeStartUtc, httpCallerInfo, errorMessage);
                return !isNonInteractiveFlow ? Redirect(_uiRedirectUri + "?azureloginerror=true") : HandleFailureResponse(HttpStatusCode.Unauthorized, errorMessage);
            }

            // Guid.Empty means no local user is mapped to this upn.
            Guid userId = _claimsIdentityCreator.GetUserId(upn, AuthType.AzureAdAuthentication);
            if (userId == Guid.Empty)
            {
                string errorMessage = $"Upn {upn} does not exist or is not authorized";
                await AuditLog(execTimeStartUtc, httpCallerInfo, errorMessage);

                return !isNonInteractiveFlow ? Redirect(_uiRedirectUri + "?azureloginerror=true") : HandleFailureResponse(HttpStatusCode.Unauthorized, errorMessage);
            }

            CallerUserInfo callerIdentity = _callerInfoHelper.GetCallerUserInfo(userId);
            System.Security.Claims.ClaimsIdentity claimsIdentity = await _claimsIdentityCreator.Create(HttpContext.Current, userId);
            // If no claims identity can be built, the token stays null and takes the failure path
            // below.
            AccessToken? emaAccessToken = claimsIdentity is null ? null : _accessTokenRepository.GetUsingExistingToken(claimsIdentity, null, forceSecureCookie: forceSecureCookie);
            if (emaAccessToken is null)
            {
                await AuditLog(execTimeStartUtc, httpCallerInfo, "Unable to get token using provided credentials", callerIdentity);
                return !isNonInteractiveFlow ? Redirect(_uiRedirectUri + "?azureloginerror=true") : HandleFailureResponse(HttpStatusCode.Unauthorized, "Unable to get token using provided credentials");
            }

            // Success is audited with the caller identity before the response is returned.
            await AuditLog(execTimeStartUtc, httpCallerInfo,
                $"Successfully issued a new bearer token", callerIdentity);

            return !isNonInteractiveFlow ? Redirect(_uiRedirectUri + "?azurelogin=true") : Ok(emaAccessToken);
        }

        /// <summary>
        /// Writes each message to the NLog error log, even on success, and to the audit store as a
        /// Login event on a USER resource. Tenant and caller fields are filled only when an
        /// identity is passed, which failures before the user id is known do not do.
        /// </summary>
        private async Task AuditLog(DateTime execTimeStartUtc, HttpCallerInfo httpCallerInfo, string message, CallerUserInfo callerIdentity = null)
        {
            WebApiLogger.GetNLogger().Error(message);

            var webAuditLogEntry = new EmaAuditLogEntry
            {
                Source = LogEventSource.WebApi,
                Action = LogEventAction.Login,
                Uri = httpCallerInfo.Uri,
                ResourceType = LogResourceType.USER,
                CallerIpAddress = httpCallerInfo.CallerIPAddress,
                CallerUserAgent = httpCallerInfo.CallerUserAgent,
                Event = message,
                ExecutionStartTimeUtc = execTimeStartUtc,
                ExecutionEndTimeUtc = DateTime.UtcNow
            };

            if (callerIdentity != null)
            {
                webAuditLogEntry.TenantId = callerIdentity.tenantId;
                webAuditLogEntry.CallerId = callerIdentity.userId;
                webAuditLogEntry.CallerName = callerIdentity.userName;
            }

            await _emaAuditLogger.LogAuditAsync(webAuditLogEntry);
        }

        /// <summary>
        /// Creates the state and the PKCE verifier, stores the pair, and builds the authorize URL
        /// for the configured tenant. form_post makes Entra post code and state back to the API
        /// redirect URI, which is the second step of AzureLoginAsync.
        /// </summary>
        private string GetAuthorizationCodeUrl()
        {
            string state = _authenticationTools.CreateAzureAuthCodeRequestState();
            CodeVerifier codeVerifier = _authenticationTools.CreateCodeVerifierForAzureAdAuth(300);
            string codeChallenge = CreateCodeChallenge(codeVerifier.Value);

            // The pair must be stored before the URL leaves the server so the second step can find
            // it. A state that is already present gives an empty string, which the caller turns
            // into a 500.
            if (!StateCodeVerifierMap.TryAdd(state, codeVerifier))
            {
                WebApiLogger.GetNLogger().Error("The State value in this authorization code flow has already been added/used.");
                return string.Empty;
            }

            string url = "https://login.microsoftonline.com/" + _azureAdSettings.TenantId +
                         "/oauth2/v2.0/authorize?" +
                         $"client_id={HttpUtility.UrlEncode(_azureAdSettings.ClientId)}" +
                         $"&response_type=code" +
                         $"&redirect_uri={HttpUtility.UrlEncode(_apiRedirectUri)}" +
                         $"&response_mode=form_post" +
                         $"&scope={HttpUtility.UrlEncode(Scope)}" +
                         $"&state={HttpUtility.UrlEncode(state)}" +
                         $"&code_challenge={HttpUtility.UrlEncode(codeChallenge)}" +
                         $"&code_challenge_method=S256";
            return url;
        }

        /// <summary>
        /// S256 challenge: the SHA-256 hash of the verifier's UTF-8 bytes, base64url-encoded,
        /// matching code_challenge_method=S256 in the authorize URL.
        /// </summary>
        private static string CreateCodeChallenge(string codeVerifier)
        {
            using var sha256 = SHA256.Create();
            byte[] hashedBytes = sha256.ComputeHash(Encoding.UTF8.GetBytes(codeVerifier));
            return Base64UrlEncoder.Encode(hashedBytes);
        }

        /// <summary>
        /// Null-safe, so a missing body counts as the start of the flow instead of throwing.
        /// </summary>
        private static bool IsFlowStarting(AuthorizationCode authorizationCode) => string.IsNullOrWhiteSpace(authorizationCode?.Code);

        private IHttpActionResult HandleFailureResponse(HttpStatusCode statusCode, string message)
        {
            // When there is no current request, a blank request message is used so an error
            // response can still be built.
            var msg = Request ?? new HttpRequestMessage();
            return ResponseMessage(msg.CreateErrorResponse(statusCode, message));
        }
    }
}
