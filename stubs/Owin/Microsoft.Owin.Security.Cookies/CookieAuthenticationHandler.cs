// Stand-in for Microsoft.Owin.Security.Cookies.CookieAuthenticationHandler (package Microsoft.Owin.Security.Cookies).
using System;
using System.Security.Claims;
using System.Threading.Tasks;
using Microsoft.Owin.Security.Infrastructure;

namespace Microsoft.Owin.Security.Cookies
{
    /// <summary>Reads the sign-in cookie of one request and writes it on sign-in or sign-out.</summary>
    internal class CookieAuthenticationHandler : AuthenticationHandler<CookieAuthenticationOptions>
    {
        protected override Task<AuthenticationTicket> AuthenticateCoreAsync()
        {
            AuthenticationTicket ticket = Options.TicketDataFormat.Unprotect(Request.Cookies[Options.CookieName]);
            if (ticket == null || (ticket.Properties.ExpiresUtc.HasValue && ticket.Properties.ExpiresUtc.Value < DateTimeOffset.UtcNow))
            {
                return Task.FromResult<AuthenticationTicket>(null);
            }
            return Task.FromResult(ticket);
        }

        protected override Task ApplyResponseGrantAsync()
        {
            AuthenticationResponseGrant signIn = LookupSignIn(Options.AuthenticationType);
            AuthenticationResponseRevoke signOut = LookupSignOut(Options.AuthenticationType, Options.AuthenticationMode);
            var cookieOptions = new CookieOptions
            {
                Path = Options.CookiePath,
                HttpOnly = Options.CookieHttpOnly,
                SameSite = Options.CookieSameSite,
                Secure = Options.CookieSecure == CookieSecureOption.Always || (Options.CookieSecure == CookieSecureOption.SameAsRequest && Request.IsSecure)
            };
            if (signIn != null)
            {
                DateTimeOffset issuedUtc = DateTimeOffset.UtcNow;
                AuthenticationProperties properties = signIn.Properties;
                properties.IssuedUtc = issuedUtc;
                properties.ExpiresUtc = properties.ExpiresUtc ?? issuedUtc.Add(Options.ExpireTimeSpan);
                if (properties.IsPersistent)
                {
                    cookieOptions.Expires = properties.ExpiresUtc.Value.UtcDateTime;
                }
                var ticket = new AuthenticationTicket((ClaimsIdentity)signIn.Principal.Identity, properties);
                Response.Cookies.Append(Options.CookieName, Options.TicketDataFormat.Protect(ticket), cookieOptions);
            }
            else if (signOut != null)
            {
                Response.Cookies.Delete(Options.CookieName, cookieOptions);
            }
            return Task.FromResult(0);
        }
    }
}
