// Stand-in for Microsoft.Owin.Security.AuthenticationTicket (package Microsoft.Owin).
using System.Security.Claims;

namespace Microsoft.Owin.Security
{
    /// <summary>A signed-in identity and the properties kept with it.</summary>
    public class AuthenticationTicket
    {
        public AuthenticationTicket(ClaimsIdentity identity, AuthenticationProperties properties)
        {
            Identity = identity;
            Properties = properties ?? new AuthenticationProperties();
        }

        public ClaimsIdentity Identity { get; private set; }

        public AuthenticationProperties Properties { get; private set; }
    }
}
