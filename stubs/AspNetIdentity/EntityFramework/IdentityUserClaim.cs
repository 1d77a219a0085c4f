// Stand-in for Microsoft.AspNet.Identity.EntityFramework.IdentityUserClaim<TKey> (package Microsoft.AspNet.Identity.EntityFramework).
namespace Microsoft.AspNet.Identity.EntityFramework
{
    /// <summary>A claim kept for a user (table AspNetUserClaims).</summary>
    public class IdentityUserClaim<TKey>
    {
        public virtual int Id { get; set; }

        public virtual TKey UserId { get; set; }

        public virtual string ClaimType { get; set; }

        public virtual string ClaimValue { get; set; }
    }
}
