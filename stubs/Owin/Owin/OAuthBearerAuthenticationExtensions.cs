// Stand-in for Owin.OAuthBearerAuthenticationExtensions (package Microsoft.Owin.Security.OAuth).
using System;
using Microsoft.Owin.Security.OAuth;

namespace Owin
{
    /// <summary>Adds bearer-token sign-in to the pipeline.</summary>
    public static class OAuthBearerAuthenticationExtensions
    {
        public static IAppBuilder UseOAuthBearerAuthentication(this IAppBuilder app, OAuthBearerAuthenticationOptions options)
        {
            if (app == null) throw new ArgumentNullException("app");
            return app.Use(typeof(OAuthBearerAuthenticationMiddleware), app, options);
        }
    }
}
