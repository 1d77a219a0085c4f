// Stand-in for Sustainsys.Saml2.Owin.Saml2AuthenticationMiddleware (package Sustainsys.Saml2.Owin).
using Microsoft.Owin;
using Microsoft.Owin.Security.Infrastructure;
using Owin;

namespace Sustainsys.Saml2.Owin
{
    /// <summary>SAML sign-in in the pipeline.</summary>
    public class Saml2AuthenticationMiddleware : AuthenticationMiddleware<Saml2AuthenticationOptions>
    {
        public Saml2AuthenticationMiddleware(OwinMiddleware next, IAppBuilder app, Saml2AuthenticationOptions options)
            : base(next, options)
        {
        }

        protected override AuthenticationHandler<Saml2AuthenticationOptions> CreateHandler()
        {
            return new Saml2AuthenticationHandler();
        }
    }
}
