/*
 * Builds bearer claims identities for Mesh users. Both Create overloads find the user through the
 * request's OWIN MeshUserManager and confirm that the matching user-role record exists and is
 * Valid. Only then do they generate a ClaimsIdentity with authentication type Bearer. GetUserId
 * resolves a user name to an id through CheckUserAndLogin.
 */
using System.Security.Claims;
using System.Threading.Tasks;
using System.Web;
using System;
using MeshServersCommon.UserRoleSystem.Managers;
using MeshWebCore.Identity.Managers;
using MeshWebCore.Identity.Models;
using Microsoft.AspNet.Identity;
using Microsoft.AspNet.Identity.Owin;
using MeshServersCommon.code.ServerSettings;
using static MeshServersCommon.MeshDatabase;
using MeshWebCore.WebApi.Loggers;

namespace MeshWebCore.WebApi.V13.Models.Repositories

{
    public class ClaimsIdentityCreator : IClaimsIdentityCreator
    {
        /// <summary>
        /// Returns null rather than throwing when the name is unknown or the user-role record is
        /// missing or not Valid. Only a failure while generating the identity is logged, and it is
        /// rethrown with its original stack.
        /// </summary>
        public async Task<ClaimsIdentity> Create(HttpContext httpContext, string userName)
        {
            ClaimsIdentity identity = null;

            MeshUserManager userManager = httpContext.GetOwinContext().GetUserManager<MeshUserManager>();

            MeshIdentityUser meshUser = await userManager.FindByNameAsync(userName);
            if (meshUser == null)
            {
                return null;
            }

            MeshServersCommon.UserRoleSystem.Models.User user = UserManager.GetUserById(meshUser.Id);
            if (user == null || !user.Valid)
            {
                return null;
            }

            try
            {
                identity = await meshUser.GenerateUserIdentityAsync(userManager, "Bearer");
            }
            catch (Exception exc)
            {
                WebApiLogger.GetNLogger().Error(exc, $"Error trying to locate user {userName}");
                throw;
            }

            return identity;
        }


        /// <summary>
        /// Runs the same checks as the name overload but starts from FindByIdAsync, and the log
        /// entry carries the id instead of the name.
        /// </summary>
        public async Task<ClaimsIdentity> Create(HttpContext httpContext, Guid userId)
        {
            ClaimsIdentity identity = null;

            MeshUserManager userManager = httpContext.GetOwinContext().GetUserManager<MeshUserManager>();

            MeshIdentityUser meshUser = await userManager.FindByIdAsync(userId);
            if (meshUser == null)
            {
                return null;
            }

            MeshServersCommon.UserRoleSystem.Models.User user = UserManager.GetUserById(meshUser.Id);
            if (user == null || !user.Valid)
            {
                return null;
            }

            try
            {
                identity = await meshUser.GenerateUserIdentityAsync(userManager, "Bearer");
            }
            catch (Exception exc)
            {
                WebApiLogger.GetNLogger().Error(exc, $"Error trying to locate user {userId}");
                throw;
            }

            return identity;
        }


        /// <summary>
        /// Returns the id that CheckUserAndLogin writes out on success, and Guid.Empty whenever it
        /// returns false.
        /// </summary>
        public Guid GetUserId(string userName, AuthType authType)
        {
            if (!CheckUserAndLogin(
                    userName,
                    "",
                    authType,
                    0,
                    false,
                    "00000000",
                    out Guid userId))
            {
                return Guid.Empty;
            }
            return userId;
        }
    }
}
