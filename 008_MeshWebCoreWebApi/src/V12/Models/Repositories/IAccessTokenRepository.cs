/*
 * Declares persistence and lookup of user access tokens, keyed by raw token, HttpContext, integer
 * key or an ajax-cookie hash. It also declares secure-cookie and CSRF-token handling for the
 * current request.
 */
using MeshServersCommon.code;
using MeshServersCommon.code.DB;
using Microsoft.Owin.Security;
using Microsoft.Owin.Security.OAuth;
using System;
using System.Net.Http.Headers;
using System.Security.Claims;
using System.Collections.Specialized;
using System.Web;

namespace MeshWebCore.WebApi.V12.Models.Repositories
{
    public interface IAccessTokenRepository
    {
        /// <summary>
        /// forceSecureCookie defaults to false, so callers must opt in explicitly.
        /// </summary>
        AccessToken GetUsingExistingToken(ClaimsIdentity oAuthIdentity, HttpContext httpContext, bool forceSecureCookie = false);
        bool SaveUserToken(OAuthTokenEndpointResponseContext context);
        /// <summary>
        /// Along with the ticket and new access token, this overload receives the hash of the
        /// previous access token.
        /// </summary>
        bool SaveUserToken(AuthenticationTicket ticket, string accessToken, string oldAccessTokenHash);
        bool SaveUserToken(JWToken token);
        JWToken GetUserTokenByToken(string accessToken);
        JWToken GetUserTokenByContext(HttpContext httpContext);
        JWToken GetUserTokenByKey(int jwtKey);
        JWToken GetUserTokenByAjaxCookie(string accessTokenHash);
        bool DeleteUserTokenByContext(HttpContext httpContext);
        bool DeleteUserTokenByUserId(Guid userId, HttpContext httpContext = null);
        bool CreateCSRFTokenByContext(HttpContext httpContext);
        bool CheckValidUserToken(JWToken jwtoken);
        /// <summary>
        /// The token can be sought in two header sources: the typed HttpRequestHeaders and a plain
        /// NameValueCollection.
        /// </summary>
        string GetTokenFromHeaderOrCookie(HttpRequestHeaders headers1,
                                   NameValueCollection headers2);
        /// <summary>
        /// bUpdate and forceSetup are separate flags, and forceSetup defaults to false.
        /// </summary>
        void SetSecureCookie(bool bUpdate, string token, bool forceSetup = false);
        bool IsValidCSRFToken();
        void RecordUsingCookieToGetTokenPerRequest();
        bool IsUsingCookieToGetToken();
    }
}
