// Stand-in for Owin.AppBuilderExtensions (package Microsoft.AspNet.Identity.Owin).
using System;
using Microsoft.AspNet.Identity.Owin;
using Microsoft.Owin;
using Microsoft.Owin.Security;
using Microsoft.Owin.Security.Cookies;
using Microsoft.Owin.Security.OAuth;

namespace Owin
{
    /// <summary>Identity's additions to the pipeline: per-request objects, the external cookie, bearer tokens.</summary>
    public static class AppBuilderExtensions
    {
        public static IAppBuilder CreatePerOwinContext<T>(this IAppBuilder app, Func<T> createCallback) where T : class, IDisposable
        {
            if (createCallback == null) throw new ArgumentNullException("createCallback");
            return app.CreatePerOwinContext<T>((options, context) => createCallback());
        }

        public static IAppBuilder CreatePerOwinContext<T>(this IAppBuilder app, Func<IdentityFactoryOptions<T>, IOwinContext, T> createCallback) where T : class, IDisposable
        {
            if (app == null) throw new ArgumentNullException("app");
            if (createCallback == null) throw new ArgumentNullException("createCallback");
            app.Use(typeof(IdentityFactoryMiddleware<T, IdentityFactoryOptions<T>>), new IdentityFactoryOptions<T>
            {
                OnCreate = createCallback,
                OnDispose = (options, instance) => { if (instance != null) instance.Dispose(); }
            });
            return app;
        }

        /// <summary>A passive cookie, good for five minutes, that keeps an outside sign-in until the application signs the user in.</summary>
        public static void UseExternalSignInCookie(this IAppBuilder app, string externalAuthenticationType)
        {
            if (app == null) throw new ArgumentNullException("app");
            app.UseCookieAuthentication(new CookieAuthenticationOptions
            {
                AuthenticationType = externalAuthenticationType,
                AuthenticationMode = AuthenticationMode.Passive,
                CookieName = ".AspNet." + externalAuthenticationType,
                ExpireTimeSpan = TimeSpan.FromMinutes(5)
            });
        }

        /// <summary>The token endpoint, and bearer sign-in with the tokens it issues.</summary>
        public static void UseOAuthBearerTokens(this IAppBuilder app, OAuthAuthorizationServerOptions options)
        {
            if (app == null) throw new ArgumentNullException("app");
            if (options == null) throw new ArgumentNullException("options");
            app.UseOAuthAuthorizationServer(options);
            app.UseOAuthBearerAuthentication(new OAuthBearerAuthenticationOptions
            {
                AccessTokenFormat = options.AccessTokenFormat,
                AuthenticationMode = options.AuthenticationMode,
                AuthenticationType = options.AuthenticationType
            });
        }
    }
}
