// Stand-in for Microsoft.Owin.Security.AuthenticateResult (package Microsoft.Owin).
using System.Security.Claims;

namespace Microsoft.Owin.Security
{
    /// <summary>What a sign-in middleware found on the request when asked by name.</summary>
    public class AuthenticateResult
    {
        public AuthenticateResult(ClaimsIdentity identity, AuthenticationProperties properties, AuthenticationDescription description)
        {
            Identity = identity;
            Properties = properties;
            Description = description;
        }

        public ClaimsIdentity Identity { get; private set; }

        public AuthenticationProperties Properties { get; private set; }

        public AuthenticationDescription Description { get; private set; }
    }
}
