// Stand-in for Microsoft.AspNet.Identity.EntityFramework.UserStore<TUser, TRole, TKey, TUserLogin, TUserRole, TUserClaim> (package Microsoft.AspNet.Identity.EntityFramework).
using System;
using System.Collections.Generic;
using System.Data.Entity;
using System.Linq;
using System.Threading.Tasks;

namespace Microsoft.AspNet.Identity.EntityFramework
{
    /// <summary>Keeps users, their password hashes, security stamps, lockout flag and roles in the given context.</summary>
    public class UserStore<TUser, TRole, TKey, TUserLogin, TUserRole, TUserClaim> :
        IUserPasswordStore<TUser, TKey>,
        IUserSecurityStampStore<TUser, TKey>,
        IUserLockoutStore<TUser, TKey>,
        IUserRoleStore<TUser, TKey>
        where TKey : IEquatable<TKey>
        where TUser : IdentityUser<TKey, TUserLogin, TUserRole, TUserClaim>
        where TRole : IdentityRole<TKey, TUserRole>
        where TUserLogin : IdentityUserLogin<TKey>, new()
        where TUserRole : IdentityUserRole<TKey>, new()
        where TUserClaim : IdentityUserClaim<TKey>, new()
    {
        public UserStore(DbContext context)
        {
            if (context == null) throw new ArgumentNullException("context");
            Context = context;
        }

        public DbContext Context { get; private set; }

        private DbSet<TUser> Users
        {
            get { return Context.Set<TUser>(); }
        }

        public virtual async Task CreateAsync(TUser user)
        {
            if (user == null) throw new ArgumentNullException("user");
            Users.Add(user);
            await Context.SaveChangesAsync().ConfigureAwait(false);
        }

        public virtual async Task UpdateAsync(TUser user)
        {
            if (user == null) throw new ArgumentNullException("user");
            Context.Entry(user).State = EntityState.Modified;
            await Context.SaveChangesAsync().ConfigureAwait(false);
        }

        public virtual Task<TUser> FindByIdAsync(TKey userId)
        {
            return Users.FirstOrDefaultAsync(u => u.Id.Equals(userId));
        }

        /// <summary>Names are matched without regard to case.</summary>
        public virtual Task<TUser> FindByNameAsync(string userName)
        {
            return Users.FirstOrDefaultAsync(u => u.UserName.ToUpper() == userName.ToUpper());
        }

        public virtual Task SetPasswordHashAsync(TUser user, string passwordHash)
        {
            if (user == null) throw new ArgumentNullException("user");
            user.PasswordHash = passwordHash;
            return Task.FromResult(0);
        }

        public virtual Task<string> GetPasswordHashAsync(TUser user)
        {
            if (user == null) throw new ArgumentNullException("user");
            return Task.FromResult(user.PasswordHash);
        }

        public virtual Task SetSecurityStampAsync(TUser user, string stamp)
        {
            if (user == null) throw new ArgumentNullException("user");
            user.SecurityStamp = stamp;
            return Task.FromResult(0);
        }

        public virtual Task<string> GetSecurityStampAsync(TUser user)
        {
            if (user == null) throw new ArgumentNullException("user");
            return Task.FromResult(user.SecurityStamp);
        }

        public virtual Task SetLockoutEnabledAsync(TUser user, bool enabled)
        {
            if (user == null) throw new ArgumentNullException("user");
            user.LockoutEnabled = enabled;
            return Task.FromResult(0);
        }

        public virtual async Task<IList<string>> GetRolesAsync(TUser user)
        {
            if (user == null) throw new ArgumentNullException("user");
            TKey userId = user.Id;
            return await (from userRole in Context.Set<TUserRole>()
                          where userRole.UserId.Equals(userId)
                          join role in Context.Set<TRole>() on userRole.RoleId equals role.Id
                          select role.Name).ToListAsync().ConfigureAwait(false);
        }

        /// <summary>The context belongs to whoever gave it, so it is not disposed here.</summary>
        public void Dispose()
        {
        }
    }
}
