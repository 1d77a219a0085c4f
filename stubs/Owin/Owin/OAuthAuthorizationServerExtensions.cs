// Stand-in for Owin.OAuthAuthorizationServerExtensions (package Microsoft.Owin.Security.OAuth).
using System;
using Microsoft.Owin.Security.OAuth;

namespace Owin
{
    /// <summary>Adds the token endpoint to the pipeline.</summary>
    public static class OAuthAuthorizationServerExtensions
    {
        public static IAppBuilder UseOAuthAuthorizationServer(this IAppBuilder app, OAuthAuthorizationServerOptions options)
        {
            if (app == null) throw new ArgumentNullException("app");
            return app.Use(typeof(OAuthAuthorizationServerMiddleware), app, options);
        }
    }
}
