using MeshServersCommon.code.DB;
using Microsoft.Owin.Security;
using Microsoft.Owin.Security.OAuth;
using System;
using System.Security.Claims;
using System.Web;
using System.Net.Http.Headers;
using System.Collections.Specialized;

namespace MeshWebCore.WebApi.Models.Repositories
{

    public interface IAccessTokenRepository
    {

        //Gets user token by cookie or by user id.
        AccessToken GetUsingExistingToken(ClaimsIdentity oAuthIdentity, HttpContext httpContext, bool forceSecureCookie = false);

        /// <summary>
        /// Stores initial token information in the database and creates secure cookies.
        /// </summary>
        /// <param name="context"></param>
        /// <returns>Returns false if an existing jwtoken record was found</returns>
        bool SaveUserToken(OAuthTokenEndpointResponseContext context);

        /// <summary>
        /// Stores refreshed token information in the database and creates secure cookies.
        /// </summary>
        /// <returns></returns>
        bool SaveUserToken(AuthenticationTicket ticket, string accessToken, string oldAccessTokenHash);

        /// <summary>
        /// Takes a ready JWToken record; the other overloads take the token endpoint context or a
        /// refreshed ticket.
        /// </summary>
        bool SaveUserToken(JWToken token);


        JWToken GetUserTokenByToken(string accessToken);

        //Gets a jwtoken record by the token in a cookie
        JWToken GetUserTokenByContext(HttpContext httpContext);

        /// <summary>
        /// Looks up by the integer record key instead of the token string.
        /// </summary>
        JWToken GetUserTokenByKey(int jwtKey);

        /// <summary>
        /// Gets a JWT token record using an AjaxCookies table token hash
        /// </summary>
        /// <param name="accessTokenHash"></param>
        /// <returns></returns>
        JWToken GetUserTokenByAjaxCookie(string accessTokenHash);

        //Deletes a user record by token in cookie 
        bool DeleteUserTokenByContext(HttpContext httpContext);
        /// <summary>
        /// Needs both the user id and the HTTP context.
        /// </summary>
        bool DeleteUserTokenByUserId(Guid userId, HttpContext httpContext = null);

        //Creates a Cross-Site-Request-Forgery token for the WebUI
        bool CreateCSRFTokenByContext(HttpContext httpContext);

        bool CheckValidUserToken(JWToken jwtoken);

        /// <summary>
        /// One argument is Web API request headers and the other a name/value collection, so either
        /// request model can supply the token.
        /// </summary>
        string GetTokenFromHeaderOrCookie(HttpRequestHeaders headers1, NameValueCollection headers2 = null);

        void SetSecureCookie(bool bUpdate, string token, bool forceSetup = false);

        /// <summary>
        /// Takes no arguments, so the token and request must come from state outside the call.
        /// </summary>
        bool IsValidCSRFToken();

        /// <summary>
        /// Pairs with IsUsingCookieToGetToken, which reads what this records for the current
        /// request.
        /// </summary>
        void RecordUsingCookieToGetTokenPerRequest();

        bool IsUsingCookieToGetToken();
    }

}
