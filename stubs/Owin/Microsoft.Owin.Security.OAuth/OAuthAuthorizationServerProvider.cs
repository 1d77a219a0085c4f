// Stand-in for Microsoft.Owin.Security.OAuth.OAuthAuthorizationServerProvider (package Microsoft.Owin.Security.OAuth).
using System.Threading.Tasks;

namespace Microsoft.Owin.Security.OAuth
{
    /// <summary>
    /// The application's part of the token endpoint. By default no client is accepted and no
    /// password or client credentials grant succeeds; the application overrides the steps it supports.
    /// </summary>
    public class OAuthAuthorizationServerProvider
    {
        public virtual Task ValidateClientAuthentication(OAuthValidateClientAuthenticationContext context)
        {
            return Task.FromResult(0);
        }

        public virtual Task GrantResourceOwnerCredentials(OAuthGrantResourceOwnerCredentialsContext context)
        {
            return Task.FromResult(0);
        }

        public virtual Task GrantClientCredentials(OAuthGrantClientCredentialsContext context)
        {
            return Task.FromResult(0);
        }

        public virtual Task TokenEndpoint(OAuthTokenEndpointContext context)
        {
            return Task.FromResult(0);
        }

        public virtual Task TokenEndpointResponse(OAuthTokenEndpointResponseContext context)
        {
            return Task.FromResult(0);
        }
    }
}
