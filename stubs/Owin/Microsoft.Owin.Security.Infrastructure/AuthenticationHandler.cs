// Stand-in for Microsoft.Owin.Security.Infrastructure.AuthenticationHandler (package Microsoft.Owin).
using System;
using System.Linq;
using System.Security.Claims;
using System.Threading.Tasks;

namespace Microsoft.Owin.Security.Infrastructure
{
    /// <summary>
    /// The per-request work of a sign-in middleware: it registers with the request's
    /// authentication manager, signs the request in when active, may answer the request itself,
    /// and when the response goes out applies sign-in, sign-out and challenge.
    /// </summary>
    public abstract class AuthenticationHandler
    {
        private Task<AuthenticationTicket> _authenticate;

        protected IOwinContext Context { get; private set; }

        protected IOwinRequest Request
        {
            get { return Context.Request; }
        }

        protected IOwinResponse Response
        {
            get { return Context.Response; }
        }

        internal AuthenticationOptions BaseOptions { get; private set; }

        private AuthenticationManager Manager
        {
            get { return (AuthenticationManager)Context.Authentication; }
        }

        protected async Task BaseInitializeAsync(AuthenticationOptions options, IOwinContext context)
        {
            BaseOptions = options;
            Context = context;
            Manager.Register(this);
            if (BaseOptions.AuthenticationMode == AuthenticationMode.Active)
            {
                AuthenticationTicket ticket = await AuthenticateAsync().ConfigureAwait(false);
                if (ticket != null && ticket.Identity != null)
                {
                    AddUserIdentity(ticket.Identity);
                }
            }
        }

        /// <summary>Reads this middleware's sign-in from the request once; null when there is none or it is not valid.</summary>
        public Task<AuthenticationTicket> AuthenticateAsync()
        {
            return _authenticate ?? (_authenticate = AuthenticateCoreAsync());
        }

        protected abstract Task<AuthenticationTicket> AuthenticateCoreAsync();

        /// <summary>Returns true when the handler has answered the request and the rest of the pipeline must not run.</summary>
        public virtual Task<bool> InvokeAsync()
        {
            return Task.FromResult(false);
        }

        internal async Task TeardownAsync()
        {
            try
            {
                await ApplyResponseGrantAsync().ConfigureAwait(false);
                await ApplyResponseChallengeAsync().ConfigureAwait(false);
            }
            finally
            {
                Manager.Unregister(this);
            }
        }

        protected virtual Task ApplyResponseGrantAsync()
        {
            return Task.FromResult(0);
        }

        protected virtual Task ApplyResponseChallengeAsync()
        {
            return Task.FromResult(0);
        }

        /// <summary>The challenge for this middleware on a 401: named in the challenge, or any 401 when active and none was named.</summary>
        protected AuthenticationResponseChallenge LookupChallenge(string authenticationType, AuthenticationMode authenticationMode)
        {
            if (Response.StatusCode != 401) return null;
            AuthenticationResponseChallenge challenge = Manager.AuthenticationResponseChallenge;
            if (challenge == null)
            {
                return authenticationMode == AuthenticationMode.Active ? new AuthenticationResponseChallenge(null, null) : null;
            }
            return challenge.AuthenticationTypes.Contains(authenticationType, StringComparer.Ordinal) ? challenge : null;
        }

        protected AuthenticationResponseGrant LookupSignIn(string authenticationType)
        {
            AuthenticationResponseGrant grant = Manager.AuthenticationResponseGrant;
            if (grant == null) return null;
            ClaimsIdentity identity = grant.Principal.Identities.FirstOrDefault(i => string.Equals(i.AuthenticationType, authenticationType, StringComparison.Ordinal));
            return identity != null ? new AuthenticationResponseGrant(new ClaimsPrincipal(identity), grant.Properties) : null;
        }

        protected AuthenticationResponseRevoke LookupSignOut(string authenticationType, AuthenticationMode authenticationMode)
        {
            AuthenticationResponseRevoke revoke = Manager.AuthenticationResponseRevoke;
            if (revoke == null) return null;
            if (revoke.AuthenticationTypes.Length == 0)
            {
                return authenticationMode == AuthenticationMode.Active ? revoke : null;
            }
            return revoke.AuthenticationTypes.Contains(authenticationType, StringComparer.Ordinal) ? revoke : null;
        }

        /// <summary>Puts the identity first in the request's principal, keeping identities signed in before.</summary>
        private void AddUserIdentity(ClaimsIdentity identity)
        {
            var principal = new ClaimsPrincipal(identity);
            var existing = Request.User as ClaimsPrincipal;
            if (existing != null)
            {
                foreach (ClaimsIdentity other in existing.Identities.Where(i => i.IsAuthenticated))
                {
                    principal.AddIdentity(other);
                }
            }
            Request.User = principal;
        }
    }
}
