// Stand-in for Microsoft.Owin.Security.OAuth.OAuthTokenEndpointContext (package Microsoft.Owin.Security.OAuth).
using System.Collections.Generic;
using System.Security.Claims;
using Microsoft.Owin.Security.Provider;

namespace Microsoft.Owin.Security.OAuth
{
    /// <summary>Lets the provider add values to the token response, or stop the token from being issued.</summary>
    public class OAuthTokenEndpointContext : BaseContext<OAuthAuthorizationServerOptions>
    {
        public OAuthTokenEndpointContext(IOwinContext context, OAuthAuthorizationServerOptions options, AuthenticationTicket ticket)
            : base(context, options)
        {
            Identity = ticket.Identity;
            Properties = ticket.Properties;
            AdditionalResponseParameters = new Dictionary<string, object>();
            TokenIssued = Identity != null;
        }

        public ClaimsIdentity Identity { get; private set; }

        public AuthenticationProperties Properties { get; private set; }

        public IDictionary<string, object> AdditionalResponseParameters { get; private set; }

        public bool TokenIssued { get; set; }
    }
}
