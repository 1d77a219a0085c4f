// Stand-in for System.Web.Http.HostAuthenticationFilter (package Microsoft.AspNet.WebApi.Owin).
using System.Net.Http;
using System.Linq;
using System.Security.Claims;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Http.Filters;
using Microsoft.Owin;
using Microsoft.Owin.Security;

namespace System.Web.Http
{
    /// <summary>
    /// Signs the Web API request in with the OWIN sign-in middleware of one authentication type
    /// (e.g. the bearer token), and names that type in the challenge of a 401.
    /// </summary>
    public class HostAuthenticationFilter : IAuthenticationFilter
    {
        public HostAuthenticationFilter(string authenticationType)
        {
            if (authenticationType == null) throw new ArgumentNullException("authenticationType");
            AuthenticationType = authenticationType;
        }

        public string AuthenticationType { get; private set; }

        public virtual bool AllowMultiple
        {
            get { return true; }
        }

        public async Task AuthenticateAsync(HttpAuthenticationContext context, CancellationToken cancellationToken)
        {
            if (context == null) throw new ArgumentNullException("context");
            IOwinContext owinContext = GetOwinContextOrThrow(context.Request);
            AuthenticateResult result = await owinContext.Authentication.AuthenticateAsync(AuthenticationType).ConfigureAwait(false);
            if (result != null && result.Identity != null)
            {
                context.Principal = new ClaimsPrincipal(result.Identity);
            }
        }

        public Task ChallengeAsync(HttpAuthenticationChallengeContext context, CancellationToken cancellationToken)
        {
            if (context == null) throw new ArgumentNullException("context");
            IAuthenticationManager manager = GetOwinContextOrThrow(context.Request).Authentication;
            AuthenticationResponseChallenge challenge = manager.AuthenticationResponseChallenge;
            if (challenge == null)
            {
                manager.AuthenticationResponseChallenge = new AuthenticationResponseChallenge(new[] { AuthenticationType }, new AuthenticationProperties());
            }
            else if (!challenge.AuthenticationTypes.Contains(AuthenticationType, StringComparer.Ordinal))
            {
                manager.AuthenticationResponseChallenge = new AuthenticationResponseChallenge(challenge.AuthenticationTypes.Concat(new[] { AuthenticationType }).ToArray(), challenge.Properties);
            }
            return Task.FromResult(0);
        }

        private static IOwinContext GetOwinContextOrThrow(HttpRequestMessage request)
        {
            IOwinContext owinContext = request.GetOwinContext();
            if (owinContext == null) throw new InvalidOperationException("No OWIN authentication manager is associated with the request.");
            return owinContext;
        }
    }
}
