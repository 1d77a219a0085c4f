// Stand-in for Microsoft.Owin.Security.OAuth.OAuthTokenEndpointResponseContext (package Microsoft.Owin.Security.OAuth).
using System.Collections.Generic;
using System.Security.Claims;
using Microsoft.Owin.Security.Provider;

namespace Microsoft.Owin.Security.OAuth
{
    /// <summary>Shows the provider the token just issued, before the response is written.</summary>
    public class OAuthTokenEndpointResponseContext : BaseContext<OAuthAuthorizationServerOptions>
    {
        public OAuthTokenEndpointResponseContext(IOwinContext context, OAuthAuthorizationServerOptions options, AuthenticationTicket ticket, string accessToken, IDictionary<string, object> additionalResponseParameters)
            : base(context, options)
        {
            Identity = ticket.Identity;
            Properties = ticket.Properties;
            AccessToken = accessToken;
            AdditionalResponseParameters = additionalResponseParameters;
        }

        public ClaimsIdentity Identity { get; private set; }

        public AuthenticationProperties Properties { get; private set; }

        public string AccessToken { get; private set; }

        public IDictionary<string, object> AdditionalResponseParameters { get; private set; }
    }
}
