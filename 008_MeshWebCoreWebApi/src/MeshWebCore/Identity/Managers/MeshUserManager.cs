/*
 * Identity user manager for Guid-keyed users. It hashes passwords with a custom hasher, locks out
 * accounts after a configured number of failed logins, and builds its user store over the
 * request's MeshDbContext. UpdatePassword replaces the password through the password store and
 * then saves the user.
 */
using System;
using Microsoft.AspNet.Identity.Owin;
using Microsoft.Owin;
using Microsoft.AspNet.Identity.EntityFramework;
using MeshServersCommon; 
using MeshWebCore.Identity.Context;
using MeshWebCore.Identity.Models;
using Microsoft.AspNet.Identity;
using System.Threading.Tasks;

namespace MeshWebCore.Identity.Managers
{
    public class MeshUserManager : UserManager<MeshIdentityUser, Guid>
    {

        public MeshUserManager(IUserStore<MeshIdentityUser, Guid> store)
            : base(store)
        {
            PasswordHasher = new MeshPasswordHasher();
            MaxFailedAccessAttemptsBeforeLockout = WebTools.UserAccessFailedMaxCount();
            UserLockoutEnabledByDefault = true;
            // Turning off the alphanumeric-only rule lets user names contain characters such as @
            // and dots, so email addresses can be used as names.
            UserValidator = new UserValidator<MeshIdentityUser, Guid>(this)
            {
                AllowOnlyAlphanumericUserNames = false
            };
        }

        public static MeshUserManager Create(IdentityFactoryOptions<MeshUserManager> options, IOwinContext context)
        {
            // context.Get needs a MeshDbContext already registered in the OWIN context; otherwise
            // the store is built over null.
            return new MeshUserManager(new UserStore<MeshIdentityUser, MeshIdentityRole, Guid, MeshIdentityUserLogin, MeshIdentityUserRole, MeshIdentityUserClaim>(context.Get<MeshDbContext>()));
        }

        // Sets a new password for the user without requiring the current one
        public virtual async Task<IdentityResult> UpdatePassword(MeshIdentityUser user, string newPassword)
        {
            var passwordStore = Store as IUserPasswordStore<MeshIdentityUser, Guid>;
            if (passwordStore == null)
            {

                throw new Exception("UserManager store does not implement IUserPasswordStore");
            }

            // The base overload validates the password and sets its new hash on the user object;
            // UpdateAsync then saves the user, and it runs only if that step succeeded.
            var result = await UpdatePassword(passwordStore, user, newPassword);

            if (result.Succeeded)
            {
                result = await UpdateAsync(user);
            }
            return result;
        }


    }
}
