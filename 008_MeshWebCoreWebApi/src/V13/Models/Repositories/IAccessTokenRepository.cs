/*
 * Declares the storage and lookup of JWT access tokens together with their secure cookie and CSRF
 * handling. A token can be saved from an OAuth token response, an authentication ticket or a
 * JWToken. It can be found by its string, by the HTTP context, by its key or by an ajax cookie
 * hash.
 */
using MeshServersCommon.code.DB;
using Microsoft.Owin.Security;
using Microsoft.Owin.Security.OAuth;
using System;
using System.Collections.Specialized;
using System.Net.Http.Headers;
using System.Security.Claims;
using System.Web;

namespace MeshWebCore.WebApi.V13.Models.Repositories
{
    public interface IAccessTokenRepository
    {
        AccessToken GetUsingExistingToken(ClaimsIdentity oAuthIdentity, HttpContext httpContext, bool forceSecureCookie = false);
        bool SaveUserToken(OAuthTokenEndpointResponseContext context);
        /// <summary>
        /// Alongside the new token, it takes the hash of the old one.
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
        /// The second header collection is optional and defaults to null.
        /// </summary>
        string GetTokenFromHeaderOrCookie(HttpRequestHeaders headers1, NameValueCollection headers2 = null);
        void SetSecureCookie(bool bUpdate, string token, bool forceSetup = false);
        /// <summary>
        /// This call and the two after it take no arguments, so their implementations must rely on
        /// state outside the call.
        /// </summary>
        bool IsValidCSRFToken();
        void RecordUsingCookieToGetTokenPerRequest();
        bool IsUsingCookieToGetToken();
    }
}
