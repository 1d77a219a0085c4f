/*
 * Runs a two-step SAML sign-in for the web API and reports the result to the browser UI as a
 * redirect with samlLogin=success or samlLogin=failed. The root GET starts an OWIN challenge for
 * the "Saml2" middleware, with the REST callback as its RedirectUri. The postAssertion GET reads
 * the external login, picks an email-shaped identifier from its claims, maps it to a user and gets
 * a token from the access token repository. Both actions follow the same shape: check the server
 * settings, learn the UI return URI early so the catch block can still redirect, send every
 * failure to that URI, and pad the response time in finally. The token step writes an audit entry
 * for each of its outcomes.
 */
using System;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Claims;
using System.Threading.Tasks;
using System.Web.Http;
using System.Web.Http.Description;
using Microsoft.AspNet.Identity.Owin;
using Microsoft.Owin.Security;
using MeshWebCore.WebApi.Filters;
using MeshWebCore.WebApi.Helpers;
using MeshWebCore.WebApi.Loggers;
using MeshWebCore.WebApi.Models.Repositories;
using MeshServersCommon.code;
using MeshServersCommon.code.Logging;
using MeshServersCommon.code.ServerSettings;

namespace MeshWebCore.WebApi.Controllers
{
    [RouteMultiPrefix("api/v14/samlLogin")]
    [RouteMultiPrefix("api/latest/samlLogin")]
    public class SamlLoginController : ApiController
    {
        private const string QueryParameterForFailure = "samlLogin=failed";
        private const string QueryParameterForSuccess = "samlLogin=success";
        private readonly IAuthenticationTools _authenticationTools;
        private readonly IClaimsIdentityCreator _claimsIdentityCreator;
        private readonly IAccessTokenRepository _accessTokenRepository;
        private readonly IEmaAuditLogger _emaAuditLogger;
        private readonly ICallerInfoHelper _callerInfoHelper;

        /// <summary>
        /// Every dependency is optional, and a null argument falls back to a default concrete
        /// instance, so the controller can be built with no arguments or with substitutes passed
        /// in.
        /// </summary>
        public SamlLoginController(IAuthenticationTools authenticationTools = null,
            IAccessTokenRepository accessTokenRepository = null, IClaimsIdentityCreator claimsIdentityCreator = null,
            IEmaAuditLogger emaAuditLogger = null, ICallerInfoHelper callerInfoHelper = null)
        {
            _authenticationTools = authenticationTools ?? new AuthenticationTools(null, null, null, null);
            _accessTokenRepository = accessTokenRepository ?? new AccessTokenRepository();
            _claimsIdentityCreator = claimsIdentityCreator ?? new ClaimsIdentityCreator();
            _emaAuditLogger = emaAuditLogger ?? new EmaAuditLogger();
            _callerInfoHelper = callerInfoHelper ?? new CallerInfoHelper();
        }

        [Route("")]
        [HttpGet]
        [AuthenticationTypeFilter(AuthType.SamlAuthentication)]
        [AllowAnonymous]
        public IHttpActionResult InitLogin()
        {
            var startTime = DateTime.Now;
            // This stays empty until GetSamlUris succeeds, which lets the catch block tell whether
            // a redirect target is known yet.
            var uiRedirectUri = string.Empty;
            try
            {
                var webserverSetting = WebApiGlobalConfiguration.Singleton.WebServerSettings;
                if (webserverSetting is null)
                {
                    return InternalServerError();
                }

                // The first tuple element is not used here: the second becomes the challenge's
                // RedirectUri, and the third is the UI page that receives the result query.
                var (_, restRedirectUri, returnUri) =
                    _authenticationTools.GetSamlUris(webserverSetting.AjaxServerHost);
                uiRedirectUri = returnUri; // Used in the catch block
                // If the "Saml2" OWIN middleware is not started, no challenge is attempted and the
                // UI gets the failure query straight away.
                if (!_authenticationTools.IsTargetOwinAuthenticationStarted(System.Web.HttpContext.Current, "Saml2"))
                {
                    return Redirect(returnUri + "?" + QueryParameterForFailure);
                }

                // Set the redirect_uri to the RESTservice we want Saml2 to redirect back to
                var authenticationProperties = new AuthenticationProperties() {RedirectUri = restRedirectUri};
                _authenticationTools.ChallengeAuthenticationUsingOwin(System.Web.HttpContext.Current,
                    authenticationProperties, "Saml2");
                // The 401 result is the status an OWIN authentication challenge acts on, so it
                // goes out after the challenge has been registered rather than a success result.
                return Unauthorized();
            }
            catch (Exception ex)
            {
                // ReSharper disable once LogMessageShouldBeConst
                WebApiLogger.GetNLogger().Error(ex, "Error trying to kick off SAML login");
                // An exception thrown before the URIs were resolved leaves no UI page to send the
                // browser to, so the caller gets a bare 500 instead.
                if (string.IsNullOrWhiteSpace(uiRedirectUri))
                {
                    return InternalServerError();
                }

                return Redirect(uiRedirectUri + "?" + QueryParameterForFailure);
            }
            finally
            {
                // Ensure that function does not return only during certain period
                // We do this to prevent the function from leaking valuable data through the timing side channel
                GuardSideChannelHelper.GuardSideChannelAttack(startTime, 400, 5);
            }
        }

        [Route("postAssertion")]
        [HttpGet]
        [AuthenticationTypeFilter(AuthType.SamlAuthentication)]
        [AllowAnonymous]
        public async Task<IHttpActionResult> PostAssertionAsync()
        {
            var startTime = DateTime.Now;
            var uiRedirectUri = string.Empty;
            try
            {
                var webServerPublicSettings = WebApiGlobalConfiguration.Singleton.WebServerSettings;
                if (webServerPublicSettings is null)
                {
                    return InternalServerError();
                }

                // Only the UI return URI is needed on the callback; the other two tuple parts were
                // used by InitLogin.
                uiRedirectUri = _authenticationTools
                    .GetSamlUris(webServerPublicSettings.AjaxServerHost)
                    .returnUri;

                // A non-empty "error" query parameter on the callback counts as a failed login
                // before any external login info is read.
                if (!string.IsNullOrEmpty(System.Web.HttpContext.Current.Request.QueryString["error"]))
                {
                    return Redirect(uiRedirectUri + "?" + QueryParameterForFailure);
                }

                var externalLoginInfo = await _authenticationTools.GetExternalLoginInfoAsync(System.Web.HttpContext.Current);
                if (externalLoginInfo is null)
                {
                    return Redirect(uiRedirectUri + "?" + QueryParameterForFailure);
                }

                var externalClaimsIdentity = externalLoginInfo.ExternalIdentity;
                // Both a missing identity and one that is not authenticated end in the same
                // failure redirect, with a log line.
                if (externalClaimsIdentity is null || !externalClaimsIdentity.IsAuthenticated)
                {
                    WebApiLogger.GetNLogger().Error("SAML postAssertion: User not authenticated - invalid externalIdentity");
                    return Redirect(uiRedirectUri + "?" + QueryParameterForFailure);
                }

                var upn = GetUpnFromClaims(new ClaimsPrincipal(externalClaimsIdentity));
                if (string.IsNullOrWhiteSpace(upn))
                {
                    WebApiLogger.GetNLogger().Error("SAML postAssertion: UPN is null or empty in claims.");
                    return Redirect(uiRedirectUri + "?" + QueryParameterForFailure);
                }
                // From here the token step owns every remaining redirect and audit entry.
                return await CreateEmaAccessTokenAndSaveToCookie(upn, uiRedirectUri);
            }
            catch (Exception ex)
            {
                // ReSharper disable once LogMessageShouldBeConst
                WebApiLogger.GetNLogger().Error(ex, "Error trying to do postAssertion for SAML login");

                // Status code for failed authentication to frontEnd
                if (string.IsNullOrWhiteSpace(uiRedirectUri))
                {
                    return InternalServerError();
                }

                return Redirect(uiRedirectUri + "?" + QueryParameterForFailure);
            }
            finally
            {
                // Ensure that function does not return only during certain period
                // We do this to prevent the function from leaking valuable data through the timing side channel
                GuardSideChannelHelper.GuardSideChannelAttack(startTime, 400, 5);
            }
        }

        /// <summary>
        /// This looks at the four claim types in the listed order and returns the first value that
        /// passes IsEmailFormat, or an empty string if none does. It throws on a null principal,
        /// which the caller never passes.
        /// </summary>
        private static string GetUpnFromClaims(ClaimsPrincipal principal)
        {
            if (principal == null)
                throw new ArgumentNullException(nameof(principal));

            // Check multiple claim types in order of preference
            string[] claimTypes =
            {
                ClaimTypes.NameIdentifier, // Usually contains the user's unique ID
                ClaimTypes.Upn, // UPN claim
                ClaimTypes.Email, // Email claim
                ClaimTypes.Name // Standard name claim
            };

            foreach (var claimType in claimTypes)
            {
                // Only the first claim of each type is checked: a later email-shaped claim of the
                // same type is ignored.
                var claimValue = principal.FindFirst(claimType)?.Value;
                if (IsEmailFormat(claimValue))
                {
                    return claimValue;
                }
            }

            return string.Empty;
        }

        private static bool IsEmailFormat(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
                return false;
            try
            {
                var addr = new System.Net.Mail.MailAddress(value);
                return addr.Address == value;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// This maps the UPN to a user id, builds a claims identity, and gets a token from the
        /// repository. On success it signs out the external login, and each of the three outcomes
        /// gets its own audit message and redirect.
        /// </summary>
        private async Task<IHttpActionResult> CreateEmaAccessTokenAndSaveToCookie(string upn, string uiRedirectUri)
        {
            var execTimeStartUtc = DateTime.UtcNow;
            HttpCallerInfo httpCallerInfo = _emaAuditLogger.GetHttpCallerInfo(Request);

            var userId = _claimsIdentityCreator.GetUserId(upn, AuthType.SamlAuthentication);
            // Guid.Empty means no user matches this UPN. The audit entry for this case has no
            // caller identity, because none can be resolved.
            if (userId == Guid.Empty)
            {
                var message = $"Upn {upn} does not exist in EMA database";
                WebApiLogger.GetNLogger().Error(message);
                await AuditLog(execTimeStartUtc, httpCallerInfo, message);
                return Redirect(uiRedirectUri + "?" + QueryParameterForFailure);
            }

            //Call the helper here, before ClaimsIdentityCreator, since it may create the user 
            var callerIdentity = _callerInfoHelper.GetCallerUserInfo(userId);

            var claimsIdentity = await _claimsIdentityCreator.Create(System.Web.HttpContext.Current, userId);
            // When Create returns null, the token lookup is skipped and the same failure branch is
            // taken as when no token comes back.
            var emaToken = claimsIdentity is null ? null : _accessTokenRepository.GetUsingExistingToken(claimsIdentity, null, true);

            if (emaToken is null)
            {
                var message = "Unable to get token using provided credentials";
                WebApiLogger.GetNLogger().Error(message);
                await AuditLog(execTimeStartUtc, httpCallerInfo, message, callerIdentity);
                return Redirect(uiRedirectUri + "?" + QueryParameterForFailure);
            }

            // The external OWIN login is signed out only after a token has been obtained; the
            // failure paths leave it in place.
            _authenticationTools.SignOutForExternalLoginOnOwin(System.Web.HttpContext.Current);

            await AuditLog(execTimeStartUtc, httpCallerInfo, "Successfully issued a new bearer token", callerIdentity);
            return Redirect(uiRedirectUri + "?" + QueryParameterForSuccess);
        }

        /// <summary>
        /// This builds a Login audit entry whose start time comes from the caller and whose end
        /// time is taken now. Tenant and caller fields are filled only when a caller identity is
        /// supplied.
        /// </summary>
        private async Task AuditLog(DateTime execTimeStartUtc, HttpCallerInfo httpCallerInfo,
            string message, CallerUserInfo callerIdentity = null)
        {
            var emaAuditLogEntry = new EmaAuditLogEntry
            {
                Source = MeshServersCommon.MeshDatabase.LogEventSource.WebApi,
                Action = MeshServersCommon.MeshDatabase.LogEventAction.Login,
                Uri = httpCallerInfo.Uri,
                ResourceType = MeshServersCommon.MeshDatabase.LogResourceType.USER,
                CallerIpAddress = httpCallerInfo.CallerIPAddress,
                CallerUserAgent = httpCallerInfo.CallerUserAgent,
                Event = message,
                ExecutionStartTimeUtc = execTimeStartUtc,
                ExecutionEndTimeUtc = DateTime.UtcNow
            };
            if (callerIdentity != null)
            {
                emaAuditLogEntry.TenantId = callerIdentity.tenantId;
                emaAuditLogEntry.CallerId = callerIdentity.userId;
                emaAuditLogEntry.CallerName = callerIdentity.userName;
            }

            await _emaAuditLogger.LogAuditAsync(emaAuditLogEntry);
        }
    }
}
