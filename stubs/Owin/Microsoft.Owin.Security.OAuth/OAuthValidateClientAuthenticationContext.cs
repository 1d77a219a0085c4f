// Stand-in for Microsoft.Owin.Security.OAuth.OAuthValidateClientAuthenticationContext (package Microsoft.Owin.Security.OAuth).
using System;
using System.Collections.Specialized;
using System.Text;

namespace Microsoft.Owin.Security.OAuth
{
    /// <summary>Asks the provider whether the client calling the token endpoint is accepted.</summary>
    public class OAuthValidateClientAuthenticationContext : BaseValidatingContext<OAuthAuthorizationServerOptions>
    {
        public OAuthValidateClientAuthenticationContext(IOwinContext context, OAuthAuthorizationServerOptions options, NameValueCollection parameters)
            : base(context, options)
        {
            Parameters = parameters;
        }

        public NameValueCollection Parameters { get; private set; }

        public string ClientId { get; private set; }

        public bool Validated(string clientId)
        {
            ClientId = clientId;
            return Validated();
        }

        public bool TryGetFormCredentials(out string clientId, out string clientSecret)
        {
            clientId = Parameters["client_id"];
            clientSecret = Parameters["client_secret"];
            ClientId = clientId;
            return !string.IsNullOrEmpty(clientId);
        }

        public bool TryGetBasicCredentials(out string clientId, out string clientSecret)
        {
            clientId = null;
            clientSecret = null;
            string authorization = Request.Headers["Authorization"];
            if (authorization == null || !authorization.StartsWith("Basic ", StringComparison.OrdinalIgnoreCase)) return false;
            try
            {
                string text = Encoding.UTF8.GetString(Convert.FromBase64String(authorization.Substring(6).Trim()));
                int colon = text.IndexOf(':');
                if (colon < 0) return false;
                clientId = text.Substring(0, colon);
                clientSecret = text.Substring(colon + 1);
                ClientId = clientId;
                return true;
            }
            catch (FormatException)
            {
                return false;
            }
        }
    }
}
