/*
 * Builds an OAuth ClaimsIdentity for a user looked up either by name or by id through the OWIN
 * user manager of the current HTTP context. Both overloads follow the same path: find the identity
 * user, confirm that the matching mesh user exists and is Valid, then generate the identity. A
 * missing or invalid user yields null, while a failure during generation is logged and rethrown.
 * GetUserId resolves a user name to its id through a login check against the database.
 */
using System;
using System.Security.Claims;
using System.Threading.Tasks;
using System.Web;
using MeshServersCommon;
using MeshServersCommon.code;
using MeshServersCommon.UserRoleSystem.Managers;
using MeshWebCore.Identity.Managers;
using MeshWebCore.WebApi.Loggers;
using Microsoft.AspNet.Identity;
using Microsoft.AspNet.Identity.Owin;
using Microsoft.Owin.Security.OAuth;

namespace MeshWebCore.WebApi.Models.Repositories
{
    public class ClaimsIdentityCreator : IClaimsIdentityCreator
    {
        public async Task<ClaimsIdentity> Create(HttpContext httpContext, string userName)
        {
            ClaimsIdentity identity = null;

            // The user manager is taken from the OWIN context of the request passed in, not
            // created here.
            var userManager = httpContext.GetOwinContext().GetUserManager<MeshUserManager>();
            var user = await userManager.FindByNameAsync(userName);

            if (user == null)
            {
                return null;
            }

            // Existing as an identity user is not enough: the same id must also map to a mesh user
            // whose Valid flag is set.
            var meshUser =  UserManager.GetUserById(user.Id);

            if (meshUser == null || !meshUser.Valid)
            {
                return null;
            }

            try
            {
                // creates the base identity for the user, to be used with authentication
                // it is generated using the IdentityUser(Default Microsoft User) to generate ClaimsIdentity
                identity = await user.GenerateUserIdentityAsync(userManager, OAuthDefaults.AuthenticationType);
            }
            catch (Exception e)
            {
                WebApiLogger.GetNLogger().Error(e, "Error trying to locate user " + userName);
                // Rethrowing passes the original exception on to the caller; the log entry adds
                // the user name that failed.
                throw;
            }

            return identity;
        }

        public async Task<ClaimsIdentity> Create(HttpContext httpContext, Guid userId)
        {
            ClaimsIdentity identity = null;

            var userManager = httpContext.GetOwinContext().GetUserManager<MeshUserManager>();
            var user = await userManager.FindByIdAsync(userId);

            if (user == null)
            {
                return null;
            }

            // This is the same validity check as in the name-based overload, keyed by the id of
            // the user just found.
            var meshUser = UserManager.GetUserById(user.Id);

            if (meshUser == null || !meshUser.Valid)
            {
                return null;
            }

            try
            {
                // creates the base identity for the user, to be used with authentication
                // it is generated using the IdentityUser(Default Microsoft User) to generate ClaimsIdentity
                identity = await user.GenerateUserIdentityAsync(userManager, OAuthDefaults.AuthenticationType);
            }
            catch (Exception e)
            {
                WebApiLogger.GetNLogger().Error(e, $"Error trying to locate user {userId}");
                throw;
            }

            return identity;
        }

        public Guid GetUserId(string userName, MeshServersCommon.code.ServerSettings.AuthType authType)
        {
            // A failed check yields Guid.Empty, which callers can test for instead of handling an
            // exception.
            if (!MeshDatabase.CheckUserAndLogin(userName, "", authType, 0, false, "00000000", out var userId))
            {
                return Guid.Empty;
            }

            return userId;
        }
    }
}
