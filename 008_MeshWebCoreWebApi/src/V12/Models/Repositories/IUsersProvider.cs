/*
 * Declares user and tenant existence checks, identity-user creation and password changes.
 */
using System;
using System.Web;
using MeshWebCore.Identity.Models;
using MeshWebCore.WebApi.V12.Models.EntityData;
using System.Threading.Tasks;

namespace MeshWebCore.WebApi.V12.Models.Repositories
{
    public interface IUsersProvider
    {
        Task<bool> TenantExistsAsync(Guid tenantId);

        /// <summary>
        /// Returns the EntityData User; the overload taking an HttpContext and a Guid returns a
        /// MeshIdentityUser instead.
        /// </summary>
        Task<User> GetUserAsync(string username);

        Task<bool> UserExistsAsync(string username);

        Task<MeshIdentityUser> CreateIdentityUserAsync(HttpContext currentHttpContext, string username, string password);

        /// <summary>
        /// Overload with no password argument.
        /// </summary>
        Task<MeshIdentityUser> CreateIdentityUserAsync(HttpContext currentHttpContext, string username);

        Task<bool> ChangePasswordAsync(HttpContext httpContext, MeshIdentityUser user, string newPassword);

        /// <summary>
        /// Overload that also takes the current password; the other overload takes only the new
        /// one.
        /// </summary>
        Task<bool> ChangePasswordAsync(HttpContext httpContext, MeshIdentityUser user, string currentPassword, string newPassword);

        Task<MeshIdentityUser> GetUserAsync(HttpContext httpContext, Guid userId);
    }
}
