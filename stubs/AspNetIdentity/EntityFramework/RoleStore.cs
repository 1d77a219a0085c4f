// Stand-in for Microsoft.AspNet.Identity.EntityFramework.RoleStore<TRole, TKey, TUserRole> (package Microsoft.AspNet.Identity.EntityFramework).
using System;
using System.Data.Entity;

namespace Microsoft.AspNet.Identity.EntityFramework
{
    /// <summary>Keeps roles in the AspNetRoles table of the given context.</summary>
    public class RoleStore<TRole, TKey, TUserRole> : IRoleStore<TRole, TKey>
        where TUserRole : IdentityUserRole<TKey>, new()
        where TRole : IdentityRole<TKey, TUserRole>, new()
    {
        public RoleStore(DbContext context)
        {
            if (context == null) throw new ArgumentNullException("context");
            Context = context;
        }

        public DbContext Context { get; private set; }

        /// <summary>The context belongs to whoever gave it, so it is not disposed here.</summary>
        public void Dispose()
        {
        }
    }
}
