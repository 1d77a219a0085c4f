using MeshWebCore.Identity;
using MeshWebCore.WebApi;
using MeshWebCore.WebApi.Models.Repositories;
using System;
using System.Security.Claims;
using System.Threading;
using System.Threading.Tasks;
using System.Web;
using System.Web.Http;
using System.Web.Http.Filters;

namespace MeshWebCore.WebApi.Filters
{
    /// <summary>
    /// Host Authentication Custom Filter 
    /// </summary>
    public class HostAuthenticationCustomFilter : HostAuthenticationFilter, IAuthenticationFilter
    {
        /// <summary>
        /// The class re-declares IAuthenticationFilter, so Web API calls the new AuthenticateAsync
        /// and ChallengeAsync through the interface, even though they hide rather than override the
        /// base methods.
        /// </summary>
        private IAccessTokenRepository _accessTokenRepository;

        /// <summary>
        /// Instantiates the HostAuthenticationCustomFilter
        /// </summary>
        /// <param name="authenticationType"></param>
        public HostAuthenticationCustomFilter(string authenticationType) : base(authenticationType)
        {
            _accessTokenRepository = new AccessTokenRepository();            
        }

        /// <summary>
        /// Preprocesses bearer authentication for creation of identity from token
        /// </summary>
        /// <param name="context"></param>
        /// <param name="cancellationToken"></param>
        /// <returns>Task</returns>
        public new Task AuthenticateAsync(HttpAuthenticationContext context,
            CancellationToken cancellationToken)
        {
            /*
             * Windows OAuth middleware is IIS based and hence doesn't not register as the host middleware
             * Hence this check must be done to ensure we don't break Windows OAuth
             */
            if (HttpContext.Current.Request.Url.AbsolutePath.EndsWith("/accessTokens/getUsingWindowsCredentials"))
            {
                // Requests to the Windows-credentials endpoint skip all token handling in this
                // method.
                return base.AuthenticateAsync(context, cancellationToken);
            }

            // An identity already authenticated with a Bearer scheme goes straight to the base
            // filter, as does an Authorization header starting with Bearer in any case. The cookie
            // is consulted only when neither is present.
            string authType = HttpContext.Current.User.Identity.AuthenticationType;

            if (!String.IsNullOrEmpty(authType) && authType.EndsWith("Bearer", StringComparison.InvariantCultureIgnoreCase))
            {
                return base.AuthenticateAsync(context, cancellationToken);
            }

            string headerTokenValue = HttpContext.Current.Request.Headers["Authorization"];
            if (!String.IsNullOrEmpty(headerTokenValue) && headerTokenValue.StartsWith("Bearer", StringComparison.InvariantCultureIgnoreCase))
            {
                return base.AuthenticateAsync(context, cancellationToken);
            }

            /*
             * Authenticate explicitly the cookies here, because Unless Tokens are sent via the Header
             * It won't be authenticated, also CORs support is not working with this too.
             */
            var cookie = HttpContext.Current.Request.Cookies[WebApiGlobalConfiguration.Singleton.Cookie.CookieName];
            if (cookie != null)
            {
                // The token sits in a named value inside the configured cookie, not in the
                // cookie's whole value.
                var accessTokenFromCookie = cookie[WebApiGlobalConfiguration.Singleton.Cookie.CookieAPITokenName];
                if(accessTokenFromCookie != null)
                {
                    try
                    {
                        var ticket = MeshWebCore.Identity.Startup.OAuthOptions.AccessTokenFormat.Unprotect(accessTokenFromCookie);
                        // Any exception while unprotecting is caught, so an unreadable cookie
                        // token leaves the request unauthenticated instead of failing it.
                        if (ticket != null && ticket.Identity != null && ticket.Identity.IsAuthenticated)
                        {
                            // The principal is set, and cookie use recorded, only for an
                            // authenticated identity.
                            context.Principal = new ClaimsPrincipal(ticket.Identity);
                            //Record that we have used cookie to get the token
                            _accessTokenRepository.RecordUsingCookieToGetTokenPerRequest();
                        }                         
                    }
                    catch (Exception)
                    {
                    }
                }
            }

            // The base filter runs on every path, including after a principal was taken from the
            // cookie.
            return base.AuthenticateAsync(context, cancellationToken);
        }

        /// <summary>
        /// add additional support challenges, if any
        /// </summary>
        /// <param name="context"></param>
        /// <param name="cancellationToken"></param>
        /// <returns>Task</returns>
        public new Task ChallengeAsync(HttpAuthenticationChallengeContext context,
            CancellationToken cancellationToken)
        {
            //Do nothing as base.ChallengeAsync(context, cancellationToken) will do the job
            return base.ChallengeAsync(context, cancellationToken);
        }
    }
}
