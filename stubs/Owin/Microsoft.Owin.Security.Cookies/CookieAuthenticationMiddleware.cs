// Stand-in for Microsoft.Owin.Security.Cookies.CookieAuthenticationMiddleware (package Microsoft.Owin.Security.Cookies).
using Microsoft.Owin.Security.DataHandler;
using Microsoft.Owin.Security.DataProtection;
using Microsoft.Owin.Security.Infrastructure;
using Owin;

namespace Microsoft.Owin.Security.Cookies
{
    /// <summary>Signs requests in from a protected cookie, and writes or removes that cookie on sign-in and sign-out.</summary>
    public class CookieAuthenticationMiddleware : AuthenticationMiddleware<CookieAuthenticationOptions>
    {
        public CookieAuthenticationMiddleware(OwinMiddleware next, IAppBuilder app, CookieAuthenticationOptions options)
            : base(next, options)
        {
            if (string.IsNullOrEmpty(Options.CookieName))
            {
                Options.CookieName = ".AspNet." + Options.AuthenticationType;
            }
            if (Options.TicketDataFormat == null)
            {
                Options.TicketDataFormat = new TicketDataFormat(app.CreateDataProtector(typeof(CookieAuthenticationMiddleware).FullName, Options.AuthenticationType, "v1"));
            }
        }

        protected override AuthenticationHandler<CookieAuthenticationOptions> CreateHandler()
        {
            return new CookieAuthenticationHandler();
        }
    }
}
