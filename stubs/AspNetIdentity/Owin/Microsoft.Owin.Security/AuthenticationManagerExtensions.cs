// Stand-in for Microsoft.Owin.Security.AuthenticationManagerExtensions (package Microsoft.AspNet.Identity.Owin).
using System;
using System.Security.Claims;
using System.Threading.Tasks;
using Microsoft.AspNet.Identity;
using Microsoft.AspNet.Identity.Owin;

namespace Microsoft.Owin.Security
{
    /// <summary>Reads the outside sign-in kept in the external cookie.</summary>
    public static class AuthenticationManagerExtensions
    {
        /// <summary>Null when there is no external sign-in, or it names no user.</summary>
        public static async Task<ExternalLoginInfo> GetExternalLoginInfoAsync(this IAuthenticationManager manager)
        {
            if (manager == null) throw new ArgumentNullException("manager");
            AuthenticateResult result = await manager.AuthenticateAsync(DefaultAuthenticationTypes.ExternalCookie).ConfigureAwait(false);
            if (result == null || result.Identity == null) return null;
            Claim idClaim = result.Identity.FindFirst(ClaimTypes.NameIdentifier);
            if (idClaim == null) return null;
            Claim emailClaim = result.Identity.FindFirst(ClaimTypes.Email);
            string name = result.Identity.Name;
            return new ExternalLoginInfo
            {
                ExternalIdentity = result.Identity,
                Login = new UserLoginInfo(idClaim.Issuer, idClaim.Value),
                DefaultUserName = name != null ? name.Replace(" ", string.Empty) : null,
                Email = emailClaim != null ? emailClaim.Value : null
            };
        }
    }
}
