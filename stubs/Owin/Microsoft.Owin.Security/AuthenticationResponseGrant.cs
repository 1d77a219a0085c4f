// Stand-in for Microsoft.Owin.Security.AuthenticationResponseGrant (package Microsoft.Owin).
using System.Security.Claims;

namespace Microsoft.Owin.Security
{
    /// <summary>Identities to sign in when the response is sent.</summary>
    public class AuthenticationResponseGrant
    {
        public AuthenticationResponseGrant(ClaimsPrincipal principal, AuthenticationProperties properties)
        {
            Principal = principal;
            Properties = properties ?? new AuthenticationProperties();
        }

        public ClaimsPrincipal Principal { get; private set; }

        public AuthenticationProperties Properties { get; private set; }
    }
}
