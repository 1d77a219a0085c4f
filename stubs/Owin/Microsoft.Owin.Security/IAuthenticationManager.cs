// Stand-in for Microsoft.Owin.Security.IAuthenticationManager (package Microsoft.Owin).
using System.Collections.Generic;
using System.Security.Claims;
using System.Threading.Tasks;

namespace Microsoft.Owin.Security
{
    /// <summary>Signs a request in and out through the sign-in middleware of the pipeline.</summary>
    public interface IAuthenticationManager
    {
        ClaimsPrincipal User { get; set; }

        AuthenticationResponseChallenge AuthenticationResponseChallenge { get; set; }

        AuthenticationResponseGrant AuthenticationResponseGrant { get; set; }

        AuthenticationResponseRevoke AuthenticationResponseRevoke { get; set; }

        IEnumerable<AuthenticationDescription> GetAuthenticationTypes();

        Task<AuthenticateResult> AuthenticateAsync(string authenticationType);

        void Challenge(AuthenticationProperties properties, params string[] authenticationTypes);

        void SignIn(AuthenticationProperties properties, params ClaimsIdentity[] identities);

        void SignOut(params string[] authenticationTypes);
    }
}
