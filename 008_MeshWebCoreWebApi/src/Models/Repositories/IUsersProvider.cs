using System.Threading.Tasks;
using MeshWebCore.Identity.Models;
using System;
using System.Web;

namespace MeshWebCore.WebApi.Models.Repositories
{
    public interface IUsersProvider
    {
        Task<bool> TenantExistsAsync(Guid tenantId);
		/// <summary>
		/// Returns the EntityData user, while GetUserAsync by id returns the identity user.
		/// </summary>
		Task<MeshWebCore.WebApi.Models.EntityData.User> GetUserAsync(string username);
        Task<bool> UserExistsAsync(string username);

        /// <summary>
        /// On create user, create a user with a random password.
        /// </summary>
        /// <param name="currentHttpContext"></param>
        /// <param name="username"></param>
        /// <param name="password"></param>
        /// <returns></returns>
        Task<MeshIdentityUser> CreateIdentityUserAsync(HttpContext currentHttpContext, string username, string password);

        /// <summary>
        /// On create user with active directory, ignore the random password.
        /// </summary>
        /// <param name="currentHttpContext"></param>
        /// <param name="username"></param>
        /// <returns></returns>
        Task<MeshIdentityUser> CreateIdentityUserAsync(HttpContext currentHttpContext, string username);

        /// <summary>
        /// One overload sets the new password without the current one. The other also takes the
        /// current password.
        /// </summary>
        Task<bool> ChangePasswordAsync(HttpContext httpContext, MeshIdentityUser user, string newPassword);
        Task<bool> ChangePasswordAsync(HttpContext httpContext, MeshIdentityUser user, string currentPassword, string newPassword);

        Task<MeshIdentityUser> GetUserAsync(HttpContext httpContext, Guid userId);
    }
}
