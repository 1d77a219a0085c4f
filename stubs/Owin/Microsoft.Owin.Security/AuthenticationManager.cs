// Stand-in for Microsoft.Owin.Security.AuthenticationManager (package Microsoft.Owin).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Claims;
using System.Threading.Tasks;
using Microsoft.Owin.Security.Infrastructure;

namespace Microsoft.Owin.Security
{
    /// <summary>
    /// The sign-in state of one request: the sign-in middleware present in the pipeline, and the
    /// challenge, sign-in and sign-out they apply when the response is sent.
    /// </summary>
    internal class AuthenticationManager : IAuthenticationManager
    {
        private readonly IOwinContext _context;
        private readonly List<AuthenticationHandler> _handlers = new List<AuthenticationHandler>();

        internal AuthenticationManager(IOwinContext context)
        {
            _context = context;
        }

        public ClaimsPrincipal User
        {
            get { return _context.Request.User as ClaimsPrincipal; }
            set { _context.Request.User = value; }
        }

        public AuthenticationResponseChallenge AuthenticationResponseChallenge { get; set; }

        public AuthenticationResponseGrant AuthenticationResponseGrant { get; set; }

        public AuthenticationResponseRevoke AuthenticationResponseRevoke { get; set; }

        internal void Register(AuthenticationHandler handler)
        {
            _handlers.Add(handler);
        }

        internal void Unregister(AuthenticationHandler handler)
        {
            _handlers.Remove(handler);
        }

        public IEnumerable<AuthenticationDescription> GetAuthenticationTypes()
        {
            return _handlers.Select(h => h.BaseOptions.AuthenticationType).Distinct(StringComparer.Ordinal)
                .Select(type => new AuthenticationDescription { AuthenticationType = type }).ToList();
        }

        public async Task<AuthenticateResult> AuthenticateAsync(string authenticationType)
        {
            foreach (AuthenticationHandler handler in _handlers.Where(h => string.Equals(h.BaseOptions.AuthenticationType, authenticationType, StringComparison.Ordinal)).ToList())
            {
                AuthenticationTicket ticket = await handler.AuthenticateAsync().ConfigureAwait(false);
                if (ticket != null && ticket.Identity != null)
                {
                    return new AuthenticateResult(ticket.Identity, ticket.Properties, new AuthenticationDescription { AuthenticationType = authenticationType });
                }
            }
            return null;
        }

        public void Challenge(AuthenticationProperties properties, params string[] authenticationTypes)
        {
            _context.Response.StatusCode = 401;
            AuthenticationResponseChallenge = new AuthenticationResponseChallenge(authenticationTypes, properties);
        }

        public void SignIn(AuthenticationProperties properties, params ClaimsIdentity[] identities)
        {
            AuthenticationResponseGrant = new AuthenticationResponseGrant(new ClaimsPrincipal(identities), properties);
        }

        public void SignOut(params string[] authenticationTypes)
        {
            AuthenticationResponseRevoke = new AuthenticationResponseRevoke(authenticationTypes);
        }
    }
}
