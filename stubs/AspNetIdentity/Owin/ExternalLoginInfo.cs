// Stand-in for Microsoft.AspNet.Identity.Owin.ExternalLoginInfo (package Microsoft.AspNet.Identity.Owin).
using System.Security.Claims;

namespace Microsoft.AspNet.Identity.Owin
{
    /// <summary>A sign-in made at an outside provider, read from the external cookie.</summary>
    public class ExternalLoginInfo
    {
        public UserLoginInfo Login { get; set; }

        public string DefaultUserName { get; set; }

        public string Email { get; set; }

        public ClaimsIdentity ExternalIdentity { get; set; }
    }
}
