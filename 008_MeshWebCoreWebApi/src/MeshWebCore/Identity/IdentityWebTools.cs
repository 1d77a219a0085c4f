/*
 * Static helpers that find, create and update identity users for a web request. Each method
 * resolves MeshUserManager from the OWIN context of HttpContext.Current, or of a passed
 * HttpContext; Startup registers that manager per OWIN context. The synchronous methods block on
 * the manager's async calls with Wait. GetUser() picks the current user name according to the
 * configured auth type and loads that user. When no user matches, it signs out the application
 * cookie; it then stamps LastActivityDate. CreateUser goes through a stored procedure when no
 * password is given and through the user manager otherwise.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Threading.Tasks;
using System.Web;
using Microsoft.AspNet.Identity;
using Microsoft.AspNet.Identity.Owin;
using Microsoft.Owin;
using MeshServersCommon;
using MeshServersCommon.code;
using MeshWebCore.Identity.Context;
using MeshWebCore.Identity.Managers;
using MeshWebCore.Identity.Models;
using MeshWebCore.WebApi;
using MeshWebCore;
using System.Web.UI;
using Microsoft.AspNet.Identity.EntityFramework;
using MeshWebCore.WebApi.Helpers;
using MeshWebCore.WebApi.Models.Repositories;

namespace MeshWebCore.Identity
{
	///	<summary>Looks up, creates and updates identity users.</summary>
	public class IdentityWebTools : Page
	{
		/// <summary>
		/// Stored procedure that CreateEntity calls to insert a user row without a password.
		/// </summary>
		private const string _AddEntityUserSP = @"[dbo].[AspNetUsers_CreateEntity]";

		public static MeshIdentityUser GetUser()
		{
			var um = System.Web.HttpContext.Current.GetOwinContext().GetUserManager<MeshUserManager>();
			string user = string.Empty;

            var webTools = new WebTools();
			var authTools = new AuthenticationTools();
            var authType = authTools.GetAuthType();

			// Under Azure AD, the name comes from the signed-in identity only for
			// client-credential ids; other users are resolved through
			// WebTools.GetCurrentDomainUser. A user id that is not a Guid leaves UserGuid as
			// Guid.Empty before the check.
			if (authType == MeshServersCommon.code.ServerSettings.AuthType.AzureAdAuthentication)
			{
				Guid UserGuid;
				Guid.TryParse(System.Web.HttpContext.Current.User.Identity.GetUserId(), out UserGuid);
				var ccr = new ClientCredentialsRepository();
				if (ccr.IsUserIdClientCredential(UserGuid))
				{
					user = System.Web.HttpContext.Current.User.Identity.GetUserName();
				}
				else
				{
					MeshIdentityUser domainUser = webTools.GetCurrentDomainUser();
					if (domainUser != null)
					{
						user = domainUser.UserName;
					}
				}
			}
			else
			{
				user = System.Web.HttpContext.Current.User.Identity.GetUserName();
			}

			// An empty name returns null without touching the user manager or the cookie.
			if (string.IsNullOrEmpty(user))
			{
				return null;
			}

			Task<MeshIdentityUser> task = um.FindByNameAsync(user);
			task.Wait();
			MeshIdentityUser result = task.Result;

			// A name that matches no stored user signs out the application cookie. The null is
			// still passed on, and UpdateLastActivityDate returns false for it.
			if (result == null)
				SignOutStatic();

			UpdateLastActivityDate(result);

			return result;
		}

		public static MeshIdentityUser GetUser(string userName)
		{
			return GetUser(userName, false);
		}

		public static MeshIdentityUser GetUser(Guid guid)
		{
			var um = System.Web.HttpContext.Current.GetOwinContext().GetUserManager<MeshUserManager>();
			Task<MeshIdentityUser> task = um.FindByIdAsync(guid);
			task.Wait();
			MeshIdentityUser result = task.Result;

			return result;
		}

		/// <summary>
		/// LastActivityDate is stamped and saved only when isOnline is true; GetUser(string) passes
		/// false.
		/// </summary>
		public static MeshIdentityUser GetUser(string userName, bool isOnline)
		{
			var um = System.Web.HttpContext.Current.GetOwinContext().GetUserManager<MeshUserManager>();
			Task<MeshIdentityUser> task = um.FindByNameAsync(userName);
			task.Wait();
			MeshIdentityUser result = task.Result;

			if (isOnline)
				UpdateLastActivityDate(result);

			return result;
		}

		/// <summary>
		/// Sets LastActivityDate to local DateTime.Now and saves through UpdateAsync, returning
		/// whether the store accepted the update. A null user returns false and nothing is saved.
		/// </summary>
		public static bool UpdateLastActivityDate(MeshIdentityUser user)
		{
			var um = System.Web.HttpContext.Current.GetOwinContext().GetUserManager<MeshUserManager>();
			if (user != null)
			{
				user.LastActivityDate = DateTime.Now;
				Task<IdentityResult> task = um.UpdateAsync(user);
				task.Wait();
				return task.Result.Succeeded;
			}

			return false;
		}

		/// <summary>
		/// An empty or null password creates a password-less entity through the stored procedure.
		/// Otherwise the password travels in PasswordHash to CreateUser(MeshIdentityUser), which
		/// hands it to UserManager.CreateAsync as the plain password.
		/// </summary>
		public static async Task<MeshIdentityUser> CreateUser(string userName, string password, HttpContext httpContext = null)
		{
			var user = new MeshIdentityUser
			{
				UserName = userName,
				PasswordHash = password
			};

			return string.IsNullOrEmpty(password) ? await CreateEntity(user, httpContext) : await CreateUser(user, httpContext);
		}

		private static async Task<MeshIdentityUser> CreateEntity(MeshIdentityUser user, HttpContext httpContext = null)
		{
			var opResult = new OperationResult();
			try
			{
				var prms = new List<SqlParameter>
				{
					new SqlParameter("@UserName", user.UserName),
					new SqlParameter("@SecurityStamp",Guid.NewGuid().ToString("D"))
				};

				// The procedure answers in one of two shapes. A multi-column table holds a result
				// for ProcessDbResult to decode; a single-column table's first cell is taken as
				// the result. A single-column table with no rows makes Rows[0] throw, and the
				// catch turns that into a failure.
				using (DataTable dt = MeshDatabase.ExecuteDataTableSql(_AddEntityUserSP, parameters: prms))
				{
					if (dt.Columns.Count > 1)
					{
						opResult = MeshDatabase.ProcessDbResult(dt);
					}
					else
					{
						opResult.Success = true;
						opResult.Result = dt.Rows[0][0];
					}
				}
			}
			catch (Exception ex)
			{
				// Failures are logged and end as a null return rather than an exception.
				opResult.Success = false;
				opResult.Message = string.Format("IdentityWebTools.CreateEntity: Unexpected exception -Message: {0} StackTrace: {1}", ex.Message, ex.StackTrace);
				MeshLogger.Log(MeshLogger.Message.Exception, string.Format("Unexpected exception -Message: {0} StackTrace: {1}", ex.Message, ex.StackTrace), "", "", 1, null);
			}

			// When called in startup.cs, httpContext globals are not available so we need to pass it as a parameter.
			if (opResult.Success)
			{
				// On success the user is read back by name, so the caller gets the stored entity
				// rather than the local object.
				httpContext = httpContext ?? HttpContext.Current;
				return await httpContext.GetOwinContext().GetUserManager<MeshUserManager>().FindByNameAsync(user.UserName);
			}

			return null;
		}

		public static async Task<MeshIdentityUser> CreateUser(MeshIdentityUser user, HttpContext httpContext = null)
		{
			// When called in startup.cs, httpContext globals are not available so we need to pass it as a parameter.
			httpContext = httpContext ?? HttpContext.Current;
			var userManager = httpContext
				.GetOwinContext()
				.GetUserManager<MeshUserManager>();
			// CreateAsync validates and hashes the password; on failure the caller gets null, with
			// no detail of why.
			var result = await userManager.CreateAsync(user, user.PasswordHash);
			return result.Succeeded ? await userManager.FindByNameAsync(user.UserName) : null;
		}

		/// <summary>
		/// ChangePasswordAsync requires oldPassword to match the stored hash before replacing it.
		/// </summary>
		public static async Task<bool> ChangePassword(HttpContext context, MeshIdentityUser user, string oldPassword, string newPassword)
		{
			var mgr = context.GetOwinContext().GetUserManager<MeshUserManager>();
			return (await mgr.ChangePasswordAsync(user.Id, oldPassword, newPassword)).Succeeded;
		}

		/// <summary>
		/// Takes no old password; the change goes through MeshUserManager.UpdatePassword.
		/// </summary>
		public static async Task<bool> ChangePassword(HttpContext context, MeshIdentityUser user, string newPassword)
		{
			var mgr = context.GetOwinContext().GetUserManager<MeshUserManager>();
			return (await mgr.UpdatePassword(user, newPassword)).Succeeded;
		}

		/// <summary>
		/// Clears only the application cookie, on the current request's OWIN context.
		/// </summary>
		public static void SignOutStatic()
		{
			System.Web.HttpContext.Current.GetOwinContext().Authentication.SignOut(DefaultAuthenticationTypes.ApplicationCookie);
		}
	}
}
