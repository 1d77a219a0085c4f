// Stand-in for Owin.CookieAuthenticationExtensions (package Microsoft.Owin.Security.Cookies).
using System;
using Microsoft.Owin.Security.Cookies;

namespace Owin
{
    /// <summary>Adds cookie sign-in to the pipeline.</summary>
    public static class CookieAuthenticationExtensions
    {
        public static IAppBuilder UseCookieAuthentication(this IAppBuilder app, CookieAuthenticationOptions options)
        {
            if (app == null) throw new ArgumentNullException("app");
            return app.Use(typeof(CookieAuthenticationMiddleware), app, options);
        }
    }
}
