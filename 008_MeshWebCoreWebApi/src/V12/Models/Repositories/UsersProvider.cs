/*
 * Provides async lookups and account operations on users and tenants. It combines direct Entity
 * Framework queries on EmaEntityDataModel with identity-layer calls through IdentityWebTools and
 * the OWIN context's MeshUserManager. Each database query opens and disposes its own context.
 */
using MeshServersCommon.code.AccessRight.Manager;
using MeshServersCommon.code.AccessRight.Repository;
using MeshWebCore.WebApi.V12.Models.EntityData;
using MeshWebCore.Identity;
using MeshWebCore.Identity.Managers;
using MeshWebCore.Identity.Models;
using System;
using System.Data.Entity;
using System.Linq;
using System.Threading.Tasks;
using System.Web;
using Microsoft.AspNet.Identity;
using Microsoft.AspNet.Identity.Owin;

namespace MeshWebCore.WebApi.V12.Models.Repositories
{
    public class UsersProvider : IUsersProvider
    {
        public UsersProvider()
        {

        }

        public async Task<bool> TenantExistsAsync(Guid tenantId)
        {
            // The context is disposed only after the awaited query completes, because the await
            // sits inside the using.
            using (var dbContext = new EmaEntityDataModel())
                return await dbContext.Tenants.AnyAsync(x => x.TenantId == tenantId);
        }

        public async Task<User> GetUserAsync(string username)
        {
            using (var dbContext = new EmaEntityDataModel())
                return await dbContext.Users.Where(user => user.Name.ToLower() == username.ToLower()).FirstOrDefaultAsync();
        }

        public async Task<bool> UserExistsAsync(string username)
        {
            // True exactly when GetUserAsync finds a row for the name.
            return await GetUserAsync(username) != null;
        }

        public async Task<MeshIdentityUser> CreateIdentityUserAsync(HttpContext currentHttpContext,string username, string password)
        {
            // The password is placed in the PasswordHash property of the new identity user handed
            // to CreateUser.
            return await IdentityWebTools.CreateUser(new MeshIdentityUser { UserName = username, PasswordHash = password }, currentHttpContext);
        }

        public async Task<MeshIdentityUser> CreateIdentityUserAsync(HttpContext currentHttpContext, string username)
        {
            // Creates the identity user with a null password argument.
            return await IdentityWebTools.CreateUser(username, null, currentHttpContext);
        }

        public async Task<bool> ChangePasswordAsync(HttpContext httpContext,MeshIdentityUser user, string newPassword)
        {
            return await IdentityWebTools.ChangePassword(httpContext, user, newPassword);
        }

        public async Task<bool> ChangePasswordAsync(HttpContext httpContext,MeshIdentityUser user, string currentPassword, string newPassword)
        {
            // This overload also passes the current password; the other overload passes only the
            // new one.
            return await IdentityWebTools.ChangePassword(httpContext, user, currentPassword, newPassword);
        }

        public async Task<MeshIdentityUser> GetUserAsync(HttpContext httpContext, Guid userId)
        {           
            // Returns the identity user, not the database User entity, by resolving
            // MeshUserManager from the request's OWIN context.
            return await httpContext.GetOwinContext().GetUserManager<MeshUserManager>().FindByIdAsync(userId);
        }
    }
}
