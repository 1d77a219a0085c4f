/*
 * Gathers authentication helpers behind one mockable interface. It covers the configured auth
 * type, Azure AD settings, user lookup and token exchange, Azure and SAML redirect URIs, code
 * verifiers and request state, a URL reachability check, and thin OWIN wrappers. Token-returning
 * methods are asynchronous and return the token and an error message as a pair.
 */
using MeshServersCommon.code.ServerSettings;
using MeshServersCommon.UserRoleSystem.Models;
using MeshWebCore.WebApi.Frameworks.MicrosoftIdentity.Model;
using Microsoft.AspNet.Identity.Owin;
using Microsoft.Owin.Security;
using System.Collections.Generic;
using System.Security.Claims;
using System.Threading.Tasks;
using System.Web;

namespace MeshWebCore.WebApi.Helpers
{
    public interface IAuthenticationTools
    {

        AuthType GetAuthType();
        /// <summary>
        /// This overload also returns, through the out parameter, the WebServerSettings along with
        /// the auth type.
        /// </summary>
        AuthType GetAuthType(out WebServerSettings webServerSettings);
        bool IsRootAccount(User targetUser);
        Task<bool> DoesUserExistInAzureAdAsync(string upn);
        Task<AzureAdSettings> GetAzureAdSettingsAsync();
        /// <summary>
        /// When no duration is given, the verifier is valid for 300 seconds, five minutes.
        /// </summary>
        CodeVerifier CreateCodeVerifierForAzureAdAuth(int validDurationInSeconds = 300);
        Task<(string accessToken, string errorMessage)> RedeemAuthCodeForAccessTokenForAzureAdAuthAsync(string requestContentString, string tenantId);
        List<Claim> GetClaimsFromTokenForAzureAdAuth(string accessToken);
        (string apiRedirectUri, string uiRedirectUri) GetAzureRedirectUri(string apiPath, string hostFromSeverSettings);
        (string spEntityId, string restRedirectUri, string returnUri) GetSamlUris(string hostFromSeverSettings);
        string CreateAzureAuthCodeRequestState();
        /// <summary>
        /// Like the code redemption above, this returns a token and an error message together, so
        /// check the message before trusting the token.
        /// </summary>
        Task<(string accessToken, string errorMessage)> GetTokenForAzureAdUsingNonInteractiveFlow(string tenantId, Dictionary<string, string> formFields);
        Task<bool> IsUrlReachable(string url);
        // All methods below are wrappers of OWIN methods. Since Owin objects and static memebers are not mockable, their implementations
        // are saved into AuthenticationTools.cs
        bool IsTargetOwinAuthenticationStarted(HttpContext context, string targetOwinAuthType);
        /// <summary>
        /// Starts an OWIN challenge for the given auth type and properties on the current
        /// HttpContext.
        /// </summary>
        void ChallengeAuthenticationUsingOwin(HttpContext context, AuthenticationProperties properties, string authType);
        Task<ExternalLoginInfo> GetExternalLoginInfoAsync(HttpContext context);
        void SignOutForExternalLoginOnOwin(HttpContext context);
    }
}
