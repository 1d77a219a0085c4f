/*
 * Declares user and identity operations: tenant and username existence checks, user lookup,
 * identity-user creation with or without a password, and password changes with or without the
 * current password. The identity-user members take the current HttpContext.
 */
using System;
using System.Threading.Tasks;
using MeshWebCore.Identity.Models;
using MeshWebCore.WebApi.V13.Models.EntityData;
using System.Web;

namespace MeshWebCore.WebApi.V13.Models.Repositories
{
    public interface IUsersProvider
    {
        Task<bool> TenantExistsAsync(Guid tenantId);
        /// <summary>
        /// Overloaded by name: this returns the domain User by username, while the HttpContext
        /// overload returns a MeshIdentityUser by id.
        /// </summary>
        Task<User> GetUserAsync(string username);
        Task<bool> UserExistsAsync(string username);
        Task<MeshIdentityUser> CreateIdentityUserAsync(HttpContext currentHttpContext, string username, string password);
        Task<MeshIdentityUser> CreateIdentityUserAsync(HttpContext currentHttpContext, string username);
        Task<bool> ChangePasswordAsync(HttpContext httpContext, MeshIdentityUser user, string newPassword);
        Task<bool> ChangePasswordAsync(HttpContext httpContext, MeshIdentityUser user, string currentPassword, string newPassword);
        Task<MeshIdentityUser> GetUserAsync(HttpContext httpContext, Guid userId);
    }
}
