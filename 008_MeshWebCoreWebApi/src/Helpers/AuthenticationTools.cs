using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Security.Claims;
using System.Security.Cryptography;
using System.Threading.Tasks;
using System.Web;
using MeshServersCommon.code.DB.Managers;
using MeshServersCommon.code.DB.Wrappers;
using MeshServersCommon.code.ServerSettings;
using MeshServersCommon.UserRoleSystem.Models;
using MeshWebCore.WebApi.Frameworks.MicrosoftGraph.Wrapper;
using MeshWebCore.WebApi.Frameworks.MicrosoftIdentity.Model;
using MeshWebCore.WebApi.Frameworks.MicrosoftIdentity.Wrapper;
using MeshWebCore.WebApi.Loggers;
using Microsoft.AspNet.Identity;
using Microsoft.AspNet.Identity.Owin;
using Microsoft.IdentityModel.Tokens;
using Microsoft.Owin.Security;

namespace MeshWebCore.WebApi.Helpers
{
    /// <summary>
    /// The sign-in type of the server and the steps of its Entra ID (Azure AD) and SAML sign-ins,
    /// read from the web server settings. The OWIN calls are kept here so that the controllers
    /// can be tested without a pipeline.
    /// </summary>
    public class AuthenticationTools : IAuthenticationTools
    {
        private const string SamlLoginPath = "api/latest/samlLogin/postAssertion";
        private const string SamlModulePath = "Saml2";
        private const int RandomByteCount = 32;

        private readonly IServerSettingManager _serverSettingManager;
        private readonly IMeshDatabaseWrapper _meshDatabaseWrapper;
        private readonly IMicrosoftGraphApi _microsoftGraphApi;
        private readonly IMicrosoftIdentityWrapper _microsoftIdentityWrapper;

        /// <summary>
        /// A null argument takes the default: the shared settings manager, the database and the
        /// Microsoft Graph and identity platform clients.
        /// </summary>
        public AuthenticationTools(
            IServerSettingManager serverSettingManager = null,
            IMeshDatabaseWrapper meshDatabaseWrapper = null,
            IMicrosoftGraphApi microsoftGraphApi = null,
            IMicrosoftIdentityWrapper microsoftIdentityWrapper = null)
        {
            _serverSettingManager = serverSettingManager ?? ServerSettingManager.Instance;
            _meshDatabaseWrapper = meshDatabaseWrapper ?? new MeshDatabaseWrapper();
            _microsoftGraphApi = microsoftGraphApi ?? new MicrosoftGraphApi();
            _microsoftIdentityWrapper = microsoftIdentityWrapper ?? new MicrosoftIdentityWrapper();
        }

        public AuthType GetAuthType()
        {
            return GetAuthType(out _);
        }

        /// <summary>
        /// The AuthType of the web server settings, by name and ignoring case. Settings that
        /// cannot be read give null and NormalAuthentication; an unknown name gives
        /// NormalAuthentication.
        /// </summary>
        public AuthType GetAuthType(out WebServerSettings webServerSettings)
        {
            try
            {
                webServerSettings = new WebServerSettings(_serverSettingManager);
                webServerSettings.GetServerSettings(false);
            }
            catch (Exception ex)
            {
                WebApiLogger.GetNLogger().Error(ex, "Unable to read the web server settings for the authentication type.");
                webServerSettings = null;
                return AuthType.NormalAuthentication;
            }

            return Enum.TryParse(webServerSettings.AuthType, true, out AuthType authType) ? authType : AuthType.NormalAuthentication;
        }

        /// <summary>
        /// The root account is the Global Administrator that setup created, which keeps its own
        /// password when users sign in through Entra ID or SAML.
        /// </summary>
        public bool IsRootAccount(User targetUser)
        {
            if (targetUser == null)
            {
                return false;
            }
            Guid rootId = _meshDatabaseWrapper.GetRootGlobalAdmin();
            return rootId != Guid.Empty && targetUser.UserId == rootId;
        }

        public async Task<bool> DoesUserExistInAzureAdAsync(string upn)
        {
            AzureAdSettings settings = await GetAzureAdSettingsAsync().ConfigureAwait(false);
            _microsoftGraphApi.InitViaClientSecret(settings.TenantId, settings.ClientId, settings.ClientSecretValue);
            return await _microsoftGraphApi.DoesUserExistInAzureAdViaClientSecret(upn).ConfigureAwait(false);
        }

        public async Task<AzureAdSettings> GetAzureAdSettingsAsync()
        {
            var webServerSettings = new WebServerSettings(_serverSettingManager);
            await webServerSettings.GetServerSettingsAsync().ConfigureAwait(false);
            return new AzureAdSettings
            {
                TenantId = webServerSettings.AzureAdTenantId,
                ClientId = webServerSettings.AzureAdClientId,
                ClientSecretValue = webServerSettings.AzureAdClientSecretValue,
                EnableNonInteractiveAuth = webServerSettings.EnableAzureAuthNonInteractive,
                Host = webServerSettings.AjaxServerHost
            };
        }

        /// <summary>
        /// A PKCE verifier: 32 random bytes in base64url, 43 characters.
        /// </summary>
        public CodeVerifier CreateCodeVerifierForAzureAdAuth(int validDurationInSeconds = 300)
        {
            return new CodeVerifier
            {
                Value = CreateRandomString(),
                ExpiresUtc = DateTime.UtcNow.AddSeconds(validDurationInSeconds)
            };
        }

        public Task<(string accessToken, string errorMessage)> RedeemAuthCodeForAccessTokenForAzureAdAuthAsync(string requestContentString, string tenantId)
        {
            return _microsoftIdentityWrapper.RedeemAuthorizationCodeForAccessTokenAsync(requestContentString, tenantId);
        }

        public List<Claim> GetClaimsFromTokenForAzureAdAuth(string accessToken)
        {
            return _microsoftIdentityWrapper.GetClaimsFromToken(accessToken).ToList();
        }

        /// <summary>
        /// The API address that the identity platform posts the code to, and the console that the
        /// user returns to.
        /// </summary>
        public (string apiRedirectUri, string uiRedirectUri) GetAzureRedirectUri(string apiPath, string hostFromSeverSettings)
        {
            string baseUri = GetBaseUri(hostFromSeverSettings);
            return (baseUri + apiPath, baseUri);
        }

        /// <summary>
        /// The service provider's entity id, the API address that the identity provider's answer
        /// comes back to, and the console (the site's base address) that the user returns to.
        /// </summary>
        public (string spEntityId, string restRedirectUri, string returnUri) GetSamlUris(string hostFromSeverSettings)
        {
            string baseUri = GetBaseUri(hostFromSeverSettings);
            return (baseUri + SamlModulePath, baseUri + SamlLoginPath, baseUri);
        }

        public string CreateAzureAuthCodeRequestState()
        {
            return CreateRandomString();
        }

        public Task<(string accessToken, string errorMessage)> GetTokenForAzureAdUsingNonInteractiveFlow(string tenantId, Dictionary<string, string> formFields)
        {
            return _microsoftIdentityWrapper.GetTokenForNonInteractiveFlowAsync(tenantId, formFields);
        }

        /// <summary>
        /// True when a GET of the address answers with a success status; false when it answers
        /// otherwise or cannot be reached.
        /// </summary>
        public async Task<bool> IsUrlReachable(string url)
        {
            try
            {
                using (var httpClient = new HttpClient())
                using (HttpResponseMessage response = await httpClient.GetAsync(url).ConfigureAwait(false))
                {
                    return response.IsSuccessStatusCode;
                }
            }
            catch (Exception ex)
            {
                WebApiLogger.GetNLogger().Error(ex, $"The address {url} cannot be reached.");
                return false;
            }
        }

        public bool IsTargetOwinAuthenticationStarted(HttpContext context, string targetOwinAuthType)
        {
            return context.GetOwinContext().Authentication.GetAuthenticationTypes()
                .Any(description => description.AuthenticationType == targetOwinAuthType);
        }

        public void ChallengeAuthenticationUsingOwin(HttpContext context, AuthenticationProperties properties, string authType)
        {
            context.GetOwinContext().Authentication.Challenge(properties, authType);
        }

        public Task<ExternalLoginInfo> GetExternalLoginInfoAsync(HttpContext context)
        {
            return context.GetOwinContext().Authentication.GetExternalLoginInfoAsync();
        }

        public void SignOutForExternalLoginOnOwin(HttpContext context)
        {
            context.GetOwinContext().Authentication.SignOut(DefaultAuthenticationTypes.ExternalCookie);
        }

        private static string GetBaseUri(string host)
        {
            return "https://" + host + "/";
        }

        private static string CreateRandomString()
        {
            var bytes = new byte[RandomByteCount];
            using (var rng = RandomNumberGenerator.Create())
            {
                rng.GetBytes(bytes);
            }
            return Base64UrlEncoder.Encode(bytes);
        }
    }
}
