// Stand-in for Microsoft.AspNet.Identity.EntityFramework.IdentityUserRole<TKey> (package Microsoft.AspNet.Identity.EntityFramework).
namespace Microsoft.AspNet.Identity.EntityFramework
{
    /// <summary>A user's membership of a role (table AspNetUserRoles).</summary>
    public class IdentityUserRole<TKey>
    {
        public virtual TKey UserId { get; set; }

        public virtual TKey RoleId { get; set; }
    }
}
