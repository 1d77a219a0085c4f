/*
 * Web API authorization attribute that lets a request through only when three things hold: the
 * current HTTP context's identity was authenticated as "Bearer", the CSRF check passes where it
 * applies, and the token from the header or cookie matches a stored user token. Failing requests
 * get a bare 401 instead of the base class handling.
 */
using System;
using System.Linq;
using System.Web;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;

using System.Web.Http;
using System.Web.Http.Controllers;
using System.Web.Http.Filters;

using MeshWebCore.WebApi.Models.Repositories;


namespace MeshWebCore.WebApi.Filters
{
    /// <summary>
    /// Authorizes requests that carry a valid bearer token. When the token is taken from a cookie the CSRF token 
    /// is checked as well. Unauthorized requests get a http 401 Unauthorized.
    /// </summary>
    class JWTValidFilter : AuthorizeAttribute
    {
        IAccessTokenRepository _accessTokenRepository;

        public JWTValidFilter() {

            _accessTokenRepository = new AccessTokenRepository();
        }
        protected override bool IsAuthorized(HttpActionContext actionContext)
        {
            if ( 
                !string.IsNullOrEmpty(System.Web.HttpContext.Current.User.Identity.AuthenticationType)
                && System.Web.HttpContext.Current.User.Identity.AuthenticationType.Equals("Bearer")
                )
            {
                // Only a path ending in /accessTokens/getCSRFToken skips the CSRF check. On every
                // other path, a token read from a cookie must come with a valid CSRF token.
                if (!HttpContext.Current.Request.Url.AbsolutePath.EndsWith("/accessTokens/getCSRFToken"))
                {
                    if (_accessTokenRepository.IsUsingCookieToGetToken())
                    {
                        if (!_accessTokenRepository.IsValidCSRFToken())
                        {
                            return false;
                        }
                    }
                }

                // Get User's Token to authorize
                string accessToken = _accessTokenRepository.GetTokenFromHeaderOrCookie(actionContext.Request.Headers, null);
                if (string.IsNullOrEmpty(accessToken))
                {
                    return false;
                }

                // A token that is present but not found by the repository fails here, so a Bearer
                // identity alone is not enough.
                return _accessTokenRepository.GetUserTokenByToken(accessToken) != null;
            }

            // Reached when the authentication type is empty or anything other than "Bearer".
            return false;
        }

        protected override void HandleUnauthorizedRequest(HttpActionContext actionContext)
        {
            actionContext.Response = new HttpResponseMessage(HttpStatusCode.Unauthorized);
        }
    }
}
