// Stand-in for Microsoft.AspNet.Identity.UserValidator<TUser, TKey> (package Microsoft.AspNet.Identity.Core).
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace Microsoft.AspNet.Identity
{
    /// <summary>Checks that a user has a name, of allowed characters, that no other user has.</summary>
    public class UserValidator<TUser, TKey> : IIdentityValidator<TUser>
        where TUser : class, IUser<TKey>
        where TKey : IEquatable<TKey>
    {
        public UserValidator(UserManager<TUser, TKey> manager)
        {
            if (manager == null) throw new ArgumentNullException("manager");
            AllowOnlyAlphanumericUserNames = true;
            Manager = manager;
        }

        public bool AllowOnlyAlphanumericUserNames { get; set; }

        private UserManager<TUser, TKey> Manager { get; set; }

        public virtual async Task<IdentityResult> ValidateAsync(TUser item)
        {
            if (item == null) throw new ArgumentNullException("item");
            var errors = new List<string>();
            if (string.IsNullOrWhiteSpace(item.UserName))
            {
                errors.Add("Name cannot be null or empty.");
            }
            else
            {
                if (AllowOnlyAlphanumericUserNames && !Regex.IsMatch(item.UserName, @"^[A-Za-z0-9@_\.]+$"))
                {
                    errors.Add(string.Format("User name {0} is invalid, can only contain letters or digits.", item.UserName));
                }
                TUser owner = await Manager.FindByNameAsync(item.UserName).ConfigureAwait(false);
                if (owner != null && !owner.Id.Equals(item.Id))
                {
                    errors.Add(string.Format("Name {0} is already taken.", item.UserName));
                }
            }
            return errors.Count > 0 ? IdentityResult.Failed(errors.ToArray()) : IdentityResult.Success;
        }
    }
}
