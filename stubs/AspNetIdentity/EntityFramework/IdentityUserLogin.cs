// Stand-in for Microsoft.AspNet.Identity.EntityFramework.IdentityUserLogin<TKey> (package Microsoft.AspNet.Identity.EntityFramework).
namespace Microsoft.AspNet.Identity.EntityFramework
{
    /// <summary>A user's sign-in at an outside provider (table AspNetUserLogins).</summary>
    public class IdentityUserLogin<TKey>
    {
        public virtual string LoginProvider { get; set; }

        public virtual string ProviderKey { get; set; }

        public virtual TKey UserId { get; set; }
    }
}
