/*
 * Builds a bearer ClaimsIdentity for a user found by name or by id through the OWIN user manager
 * of the current request. Both Create overloads follow the same steps: find the identity user,
 * confirm that the same id exists and is marked Valid in UserManager, then generate the identity.
 * A missing or invalid user yields null, while a failure during generation is logged and rethrown.
 * GetUserId resolves a user name to an id through a database login check.
 */
using System;
using System.Security.Claims;
using System.Threading.Tasks;
using System.Web;
using Microsoft.AspNet.Identity.Owin;
using MeshServersCommon;
using MeshServersCommon.code.ServerSettings;
using MeshServersCommon.UserRoleSystem.Managers;
using MeshWebCore.Identity.Managers;
using MeshWebCore.WebApi.Loggers;

namespace MeshWebCore.WebApi.V12.Models.Repositories
{
    /// <summary>
    /// ClaimsIdentity Creator.
    /// </summary>
    public class ClaimsIdentityCreator : IClaimsIdentityCreator
    {
        /// <inheritdoc />
        public async Task<ClaimsIdentity> Create(HttpContext httpContext, string userName)
        {
            ClaimsIdentity userIdentity = null;

            // Needs an OWIN context on the request with a MeshUserManager registered; the manager
            // is fetched again on every call.
            var userManager = httpContext.GetOwinContext().GetUserManager<MeshUserManager>();
            var user = await userManager.FindByNameAsync(userName);
            if (user == null)
            {
                return null;
            }

            var managerUser = UserManager.GetUserById(user.Id);
            // A user found in the identity store but missing or not Valid in UserManager is
            // treated the same as one not found.
            if (managerUser == null || !managerUser.Valid)
            {
                return null;
            }

            try
            {
                userIdentity = await user.GenerateUserIdentityAsync(userManager, "Bearer");
            }
            catch (Exception e)
            {
                WebApiLogger.GetNLogger().Error(e, "Error trying to locate user " + userName);
                // Using throw; rather than throw e; keeps the original stack trace.
                throw;
            }

            return userIdentity;
        }

        /// <inheritdoc />
        public async Task<ClaimsIdentity> Create(HttpContext httpContext, Guid userId)
        {
            ClaimsIdentity userIdentity = null;

            var userManager = httpContext.GetOwinContext().GetUserManager<MeshUserManager>();
            var user = await userManager.FindByIdAsync(userId);
            if (user == null)
            {
                return null;
            }

            var managerUser = UserManager.GetUserById(user.Id);
            if (managerUser == null || !managerUser.Valid)
            {
                return null;
            }

            try
            {
                userIdentity = await user.GenerateUserIdentityAsync(userManager, "Bearer");
            }
            catch (Exception e)
            {
                WebApiLogger.GetNLogger().Error(e, $"Error trying to locate user {userId}");
                throw;
            }

            return userIdentity;
        }

        /// <inheritdoc />
        public Guid GetUserId(string userName, AuthType authType)
        {
            // Only the out id is used. A failed check yields Guid.Empty, so callers must test for
            // that value rather than for null.
            return !MeshDatabase.CheckUserAndLogin(userName, "", authType, 0, false, "00000000", out Guid userId)
                ? Guid.Empty
                : userId;
        }
    }
}
