// Stand-in for Microsoft.AspNet.Identity.IdentityExtensions (package Microsoft.AspNet.Identity.Core).
using System;
using System.Security.Claims;
using System.Security.Principal;

namespace Microsoft.AspNet.Identity
{
    /// <summary>Reads the user's id and name from a claims identity.</summary>
    public static class IdentityExtensions
    {
        public static string GetUserName(this IIdentity identity)
        {
            if (identity == null) throw new ArgumentNullException("identity");
            var claimsIdentity = identity as ClaimsIdentity;
            return claimsIdentity != null ? FindFirstValue(claimsIdentity, claimsIdentity.NameClaimType) : null;
        }

        public static string GetUserId(this IIdentity identity)
        {
            if (identity == null) throw new ArgumentNullException("identity");
            var claimsIdentity = identity as ClaimsIdentity;
            return claimsIdentity != null ? FindFirstValue(claimsIdentity, ClaimTypes.NameIdentifier) : null;
        }

        private static string FindFirstValue(ClaimsIdentity identity, string claimType)
        {
            Claim claim = identity.FindFirst(claimType);
            return claim != null ? claim.Value : null;
        }
    }
}
