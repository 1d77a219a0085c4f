using MeshWebCore.Identity;
using MeshWebCore.Identity.Managers;
using MeshWebCore.Identity.Models;
using MeshWebCore.WebApi.V13.Models.EntityData;
using Microsoft.AspNet.Identity.Owin;
using Microsoft.Owin;
using System;
using System.Data.Entity;
using System.Linq;
using System.Threading.Tasks;
using System.Web;

namespace MeshWebCore.WebApi.V13.Models.Repositories
{
    /// <summary>
    /// Implements the <see cref="IUsersProvider"/> interface to provide users data and manipulate user accounts.
    /// </summary>
    public class UsersProvider : IUsersProvider
    {
        #region Constructors

        /// <summary>
        /// Initializes an instance of the <see cref="UsersProvider"/> class.
        /// </summary>
        public UsersProvider()
        {
        }

        #endregion

        #region IUsersProvider

        /// <summary>
        /// Check if a tenant exists.
        /// </summary>
        public async Task<bool> TenantExistsAsync(Guid tenantId)
        {
            // Open the Ema Entity Data Model.
            using (var dbContext = new EmaEntityDataModel())
            {
                // Check if tenant exists.
                var any = await dbContext.Tenants.AnyAsync(x => x.TenantId == tenantId);

                // The await stays inside the using so the context is not disposed while the query
                // runs.
                return any;
            }
        }

        /// <summary>
        /// Get the user's ema data.
        /// </summary>
        public async Task<User> GetUserAsync(String username)
        {
            // Open the Ema Entity Data Model.
            using (var dbContext = new EmaEntityDataModel())
            {
                // Get the user's ema data.
                var user = await dbContext.Users.Where<User>(x => x.Name.ToLower() == username.ToLower()).FirstOrDefaultAsync();

                // Both sides are lowercased, so the match ignores case. With no ordering, names
                // differing only by case give whichever row the query returns first. The result is
                // null when nothing matches.
                return user;
            }
        }

        /// <summary>
        /// Check if a user exists.
        /// </summary>
        public async Task<bool> UserExistsAsync(String username)
        {
            var user = await GetUserAsync(username);

            // This is true when a user matches the name, ignoring case, as in GetUserAsync.
            return user != null;
        }

        /// <summary>
        /// Create a user identity copying a password or a hash provided.
        /// </summary>
        public async Task<MeshIdentityUser> CreateIdentityUserAsync(HttpContext currentHttpContext, String username, String password)
        {
            // The given value is set on PasswordHash directly, not passed as a password argument
            // like the overload below.
            return await IdentityWebTools.CreateUser(new MeshIdentityUser { UserName = username, PasswordHash = password }, currentHttpContext);
        }

        /// <summary>
        /// Create a user identity with no password provided.
        /// </summary>
        public async Task<MeshIdentityUser> CreateIdentityUserAsync(HttpContext currentHttpContext, String username)
        {
            // A null password is passed, creating the identity without one.
            return await IdentityWebTools.CreateUser(username, null, currentHttpContext);
        }

        /// <summary>
        /// Persist the new password of a user identity.
        /// </summary>
        public async Task<bool> ChangePasswordAsync(HttpContext httpContext, MeshIdentityUser user, String newPassword)
        {
            return await IdentityWebTools.ChangePassword(httpContext, user, newPassword);
        }

        /// <summary>
        /// Persist the new password of a user identity.
        /// </summary>
        public async Task<bool> ChangePasswordAsync(HttpContext httpContext, MeshIdentityUser user, String currentPassword, String newPassword)
        {
            return await IdentityWebTools.ChangePassword(httpContext, user, currentPassword, newPassword);
        }

        /// <summary>
        /// Get an user identity data.
        /// </summary>
        public async Task<MeshIdentityUser> GetUserAsync(HttpContext httpContext, Guid userId)
        {
            // The user manager comes from the request's OWIN context, so this needs a request
            // running in an OWIN pipeline.
            return await httpContext.GetOwinContext().GetUserManager<MeshUserManager>().FindByIdAsync(userId);
        }

        #endregion
    }
}
