/*
 * Gives the web API access to tenants and users. Existence checks and name lookups query the
 * entity database through a new context on each call. Creating users and changing passwords are
 * passed to IdentityWebTools, and lookup by id goes through the OWIN user manager of the given
 * request. The class keeps no state between calls.
 */
using System;
using System.Data.Entity;
using System.Linq;
using System.Threading.Tasks;
using System.Web;
using MeshWebCore.Identity;
using MeshWebCore.Identity.Managers;
using MeshWebCore.Identity.Models;
using MeshWebCore.WebApi.Models.EntityData;
using Microsoft.AspNet.Identity.Owin;
using Microsoft.Owin.Security;

namespace MeshWebCore.WebApi.Models.Repositories
{

    /// <summary>
    /// Repository which helps apis deals with Users in Local OAuth server
    /// </summary>
    public class UsersProvider : IUsersProvider
    {
        /// <inheritdoc />
        public UsersProvider()
        {
        }

        /// <inheritdoc />
        public async Task<bool> TenantExistsAsync(Guid tenantId)
        {
            // The using block disposes the context only after the awaited query has finished.
            using (var dbContext = new EmaEntityDataModel())
            {
                return await dbContext.Tenants.AnyAsync(x => x.TenantId == tenantId);
            }
        }

        /// <inheritdoc />
        public async Task<EntityData.User> GetUserAsync(string username)
        {
            using (var dbContext = new EmaEntityDataModel())
            {
                // Both sides are lowercased, so the name match ignores case; the first match is
                // returned, or null when there is none.
                return await dbContext.Users.Where(x => x.Name.ToLower() == username.ToLower()).FirstOrDefaultAsync();
            }
        }

        /// <inheritdoc />
        public async Task<bool> UserExistsAsync(string username)
        {
            // Existence relies on the same case-insensitive lookup and its null result.
            return (await GetUserAsync(username)) != null;
        }

        /// <inheritdoc />
        public async Task<MeshIdentityUser> CreateIdentityUserAsync(HttpContext currentHttpContext, string username, string password)
        {
            // The given password is set on the new user's PasswordHash property before CreateUser
            // receives the user.
            return await IdentityWebTools.CreateUser(new MeshIdentityUser{UserName = username, PasswordHash = password}, currentHttpContext);
        }

        /// <inheritdoc />
        public async Task<MeshIdentityUser> CreateIdentityUserAsync(HttpContext currentHttpContext, string username)
        {
            // This overload passes no password to CreateUser.
            return await IdentityWebTools.CreateUser(username, null, currentHttpContext);
        }

        /// <inheritdoc />
        public async Task<bool> ChangePasswordAsync(HttpContext httpContext, MeshIdentityUser user, string newPassword)
        {
            return await IdentityWebTools.ChangePassword(httpContext, user, newPassword);
        }

        /// <inheritdoc />
        public async Task<bool> ChangePasswordAsync(HttpContext httpContext, MeshIdentityUser user, string currentPassword, string newPassword)
        {
            return await IdentityWebTools.ChangePassword(httpContext, user, currentPassword, newPassword);
        }

        /// <inheritdoc />
        public async Task<MeshIdentityUser> GetUserAsync(HttpContext httpContext, Guid userId)
        {
            // The user manager comes from the OWIN context of the supplied request, so a request
            // with an OWIN context is needed.
            var userManager = httpContext.GetOwinContext().GetUserManager<MeshUserManager>();

            return await userManager.FindByIdAsync(userId);
        }
    }
}
