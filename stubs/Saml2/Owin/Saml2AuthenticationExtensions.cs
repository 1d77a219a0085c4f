// Stand-in for Owin.Saml2AuthenticationExtensions (package Sustainsys.Saml2.Owin).
using System;
using Sustainsys.Saml2.Owin;

namespace Owin
{
    /// <summary>Adds SAML sign-in to the pipeline.</summary>
    public static class Saml2AuthenticationExtensions
    {
        public static IAppBuilder UseSaml2Authentication(this IAppBuilder app, Saml2AuthenticationOptions options)
        {
            if (app == null) throw new ArgumentNullException("app");
            return app.Use(typeof(Saml2AuthenticationMiddleware), app, options);
        }
    }
}
