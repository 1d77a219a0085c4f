// Stand-in for Microsoft.Owin.Security.OAuth.OAuthGrantResourceOwnerCredentialsContext (package Microsoft.Owin.Security.OAuth).
using System.Collections.Generic;

namespace Microsoft.Owin.Security.OAuth
{
    /// <summary>Asks the provider to check a user name and password and give the ticket to issue.</summary>
    public class OAuthGrantResourceOwnerCredentialsContext : BaseValidatingTicketContext<OAuthAuthorizationServerOptions>
    {
        public OAuthGrantResourceOwnerCredentialsContext(IOwinContext context, OAuthAuthorizationServerOptions options, string clientId, string userName, string password, IList<string> scope)
            : base(context, options, null)
        {
            ClientId = clientId;
            UserName = userName;
            Password = password;
            Scope = scope;
        }

        public string ClientId { get; private set; }

        public string UserName { get; private set; }

        public string Password { get; private set; }

        public IList<string> Scope { get; private set; }
    }
}
