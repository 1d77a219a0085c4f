// Stand-in for Microsoft.Owin.Security.OAuth.OAuthBearerAuthenticationHandler (package Microsoft.Owin.Security.OAuth).
using System;
using System.Threading.Tasks;
using Microsoft.Owin.Security.Infrastructure;

namespace Microsoft.Owin.Security.OAuth
{
    /// <summary>Reads "Authorization: Bearer token" of one request; a token that is not intact or has expired signs nobody in.</summary>
    internal class OAuthBearerAuthenticationHandler : AuthenticationHandler<OAuthBearerAuthenticationOptions>
    {
        protected override Task<AuthenticationTicket> AuthenticateCoreAsync()
        {
            string authorization = Request.Headers["Authorization"];
            if (string.IsNullOrEmpty(authorization) || !authorization.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase))
            {
                return Task.FromResult<AuthenticationTicket>(null);
            }
            AuthenticationTicket ticket = Options.AccessTokenFormat.Unprotect(authorization.Substring("Bearer ".Length).Trim());
            if (ticket == null || ticket.Identity == null
                || (ticket.Properties.ExpiresUtc.HasValue && ticket.Properties.ExpiresUtc.Value < DateTimeOffset.UtcNow))
            {
                return Task.FromResult<AuthenticationTicket>(null);
            }
            return Task.FromResult(ticket);
        }

        protected override Task ApplyResponseChallengeAsync()
        {
            if (LookupChallenge(Options.AuthenticationType, Options.AuthenticationMode) != null)
            {
                Response.Headers.Add("WWW-Authenticate", "Bearer");
            }
            return Task.FromResult(0);
        }
    }
}
