// Stand-in for Microsoft.AspNet.Identity.UserManager<TUser, TKey> (package Microsoft.AspNet.Identity.Core).
using System;
using System.Collections.Generic;
using System.Security.Claims;
using System.Threading.Tasks;

namespace Microsoft.AspNet.Identity
{
    /// <summary>
    /// Creates, finds and updates users through a user store: validates names and passwords,
    /// hashes passwords, keeps the security stamp and builds the user's claims identity.
    /// </summary>
    public class UserManager<TUser, TKey> : IDisposable
        where TUser : class, IUser<TKey>
        where TKey : IEquatable<TKey>
    {
        private const string IdentityProviderClaimType = "http://schemas.microsoft.com/accesscontrolservice/2010/07/claims/identityprovider";
        private const string DefaultIdentityProviderClaimValue = "ASP.NET Identity";
        private const string SecurityStampClaimType = "AspNet.Identity.SecurityStamp";

        private bool _disposed;

        public UserManager(IUserStore<TUser, TKey> store)
        {
            if (store == null) throw new ArgumentNullException("store");
            Store = store;
            UserValidator = new UserValidator<TUser, TKey>(this);
            PasswordValidator = new MinimumLengthValidator(6);
            PasswordHasher = new PasswordHasher();
        }

        protected internal IUserStore<TUser, TKey> Store { get; set; }

        public IPasswordHasher PasswordHasher { get; set; }

        public IIdentityValidator<TUser> UserValidator { get; set; }

        public IIdentityValidator<string> PasswordValidator { get; set; }

        public bool UserLockoutEnabledByDefault { get; set; }

        public int MaxFailedAccessAttemptsBeforeLockout { get; set; }

        public virtual Task<TUser> FindByIdAsync(TKey userId)
        {
            return Store.FindByIdAsync(userId);
        }

        public virtual Task<TUser> FindByNameAsync(string userName)
        {
            if (userName == null) throw new ArgumentNullException("userName");
            return Store.FindByNameAsync(userName);
        }

        public virtual async Task<IdentityResult> CreateAsync(TUser user)
        {
            await UpdateSecurityStampInternal(user).ConfigureAwait(false);
            IdentityResult result = await UserValidator.ValidateAsync(user).ConfigureAwait(false);
            if (!result.Succeeded) return result;
            var lockoutStore = Store as IUserLockoutStore<TUser, TKey>;
            if (UserLockoutEnabledByDefault && lockoutStore != null)
            {
                await lockoutStore.SetLockoutEnabledAsync(user, true).ConfigureAwait(false);
            }
            await Store.CreateAsync(user).ConfigureAwait(false);
            return IdentityResult.Success;
        }

        public virtual async Task<IdentityResult> CreateAsync(TUser user, string password)
        {
            if (user == null) throw new ArgumentNullException("user");
            if (password == null) throw new ArgumentNullException("password");
            IdentityResult result = await UpdatePassword(GetPasswordStore(), user, password).ConfigureAwait(false);
            if (!result.Succeeded) return result;
            return await CreateAsync(user).ConfigureAwait(false);
        }

        public virtual async Task<IdentityResult> UpdateAsync(TUser user)
        {
            if (user == null) throw new ArgumentNullException("user");
            IdentityResult result = await UserValidator.ValidateAsync(user).ConfigureAwait(false);
            if (!result.Succeeded) return result;
            await Store.UpdateAsync(user).ConfigureAwait(false);
            return IdentityResult.Success;
        }

        public virtual async Task<IdentityResult> ChangePasswordAsync(TKey userId, string currentPassword, string newPassword)
        {
            IUserPasswordStore<TUser, TKey> passwordStore = GetPasswordStore();
            TUser user = await FindByIdAsync(userId).ConfigureAwait(false);
            if (user == null) throw new InvalidOperationException(string.Format("UserId not found: {0}.", userId));
            if (!await VerifyPasswordAsync(passwordStore, user, currentPassword).ConfigureAwait(false))
            {
                return IdentityResult.Failed("Incorrect password.");
            }
            IdentityResult result = await UpdatePassword(passwordStore, user, newPassword).ConfigureAwait(false);
            if (!result.Succeeded) return result;
            return await UpdateAsync(user).ConfigureAwait(false);
        }

        /// <summary>Builds the identity of the user: id, name, provider, security stamp and roles.</summary>
        public virtual async Task<ClaimsIdentity> CreateIdentityAsync(TUser user, string authenticationType)
        {
            if (user == null) throw new ArgumentNullException("user");
            var identity = new ClaimsIdentity(authenticationType, ClaimTypes.Name, ClaimTypes.Role);
            identity.AddClaim(new Claim(ClaimTypes.NameIdentifier, Convert.ToString(user.Id), ClaimValueTypes.String));
            identity.AddClaim(new Claim(ClaimTypes.Name, user.UserName, ClaimValueTypes.String));
            identity.AddClaim(new Claim(IdentityProviderClaimType, DefaultIdentityProviderClaimValue, ClaimValueTypes.String));
            var stampStore = Store as IUserSecurityStampStore<TUser, TKey>;
            if (stampStore != null)
            {
                string stamp = await stampStore.GetSecurityStampAsync(user).ConfigureAwait(false);
                if (stamp != null) identity.AddClaim(new Claim(SecurityStampClaimType, stamp));
            }
            var roleStore = Store as IUserRoleStore<TUser, TKey>;
            if (roleStore != null)
            {
                IList<string> roles = await roleStore.GetRolesAsync(user).ConfigureAwait(false);
                foreach (string role in roles)
                {
                    identity.AddClaim(new Claim(ClaimTypes.Role, role, ClaimValueTypes.String));
                }
            }
            return identity;
        }

        /// <summary>Validates the new password and puts its hash and a new security stamp on the user; nothing is saved.</summary>
        protected virtual async Task<IdentityResult> UpdatePassword(IUserPasswordStore<TUser, TKey> passwordStore, TUser user, string newPassword)
        {
            if (PasswordValidator != null)
            {
                IdentityResult result = await PasswordValidator.ValidateAsync(newPassword).ConfigureAwait(false);
                if (!result.Succeeded) return result;
            }
            await passwordStore.SetPasswordHashAsync(user, PasswordHasher.HashPassword(newPassword)).ConfigureAwait(false);
            await UpdateSecurityStampInternal(user).ConfigureAwait(false);
            return IdentityResult.Success;
        }

        protected virtual async Task<bool> VerifyPasswordAsync(IUserPasswordStore<TUser, TKey> store, TUser user, string password)
        {
            string hash = await store.GetPasswordHashAsync(user).ConfigureAwait(false);
            return PasswordHasher.VerifyHashedPassword(hash, password) != PasswordVerificationResult.Failed;
        }

        private async Task UpdateSecurityStampInternal(TUser user)
        {
            var stampStore = Store as IUserSecurityStampStore<TUser, TKey>;
            if (stampStore != null)
            {
                await stampStore.SetSecurityStampAsync(user, Guid.NewGuid().ToString()).ConfigureAwait(false);
            }
        }

        private IUserPasswordStore<TUser, TKey> GetPasswordStore()
        {
            var passwordStore = Store as IUserPasswordStore<TUser, TKey>;
            if (passwordStore == null) throw new NotSupportedException("Store does not implement IUserPasswordStore<TUser>.");
            return passwordStore;
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            if (disposing && !_disposed)
            {
                Store.Dispose();
                _disposed = true;
            }
        }
    }
}
