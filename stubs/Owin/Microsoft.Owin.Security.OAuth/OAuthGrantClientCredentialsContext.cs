// Stand-in for Microsoft.Owin.Security.OAuth.OAuthGrantClientCredentialsContext (package Microsoft.Owin.Security.OAuth).
using System.Collections.Generic;

namespace Microsoft.Owin.Security.OAuth
{
    /// <summary>Asks the provider for the ticket to issue to a client that the token endpoint has accepted.</summary>
    public class OAuthGrantClientCredentialsContext : BaseValidatingTicketContext<OAuthAuthorizationServerOptions>
    {
        public OAuthGrantClientCredentialsContext(IOwinContext context, OAuthAuthorizationServerOptions options, string clientId, IList<string> scope)
            : base(context, options, null)
        {
            ClientId = clientId;
            Scope = scope;
        }

        public string ClientId { get; private set; }

        public IList<string> Scope { get; private set; }
    }
}
