// Stand-in for Microsoft.AspNet.Identity.EntityFramework.IdentityRole<TKey, TUserRole> (package Microsoft.AspNet.Identity.EntityFramework).
using System.Collections.Generic;

namespace Microsoft.AspNet.Identity.EntityFramework
{
    /// <summary>A role (table AspNetRoles) with its members.</summary>
    public class IdentityRole<TKey, TUserRole> : IRole<TKey> where TUserRole : IdentityUserRole<TKey>
    {
        public IdentityRole()
        {
            Users = new List<TUserRole>();
        }

        public TKey Id { get; set; }

        public string Name { get; set; }

        public virtual ICollection<TUserRole> Users { get; private set; }
    }
}
