/*
 * Identity user keyed by Guid, extended with membership-style fields such as approval, password
 * question, mobile alias and activity and change timestamps.
 */
using System;
using System.Security.Claims;
using System.Threading.Tasks;
using Microsoft.AspNet.Identity;
using Microsoft.AspNet.Identity.EntityFramework;

namespace MeshWebCore.Identity.Models
{
	public class MeshIdentityUser : IdentityUser<Guid, MeshIdentityUserLogin, MeshIdentityUserRole, MeshIdentityUserClaim>
	{
		#region Constructor

		/// <summary>
		/// A new user gets a fresh Guid, local-time creation, activity and password-change dates,
		/// approval, and lockout enabled with zero failed attempts.
		/// </summary>
		public MeshIdentityUser()
		{
			Id = Guid.NewGuid();
			CreateDate = DateTime.Now;
			IsApproved = true;
			LastActivityDate = DateTime.Now;
			LastPasswordChangedDate = DateTime.Now;
			//Membership Defaults
			PhoneNumberConfirmed = false;
			TwoFactorEnabled = false;
			LockoutEnabled = true;
			AccessFailedCount = 0;

			IsAnonymous = false;
		}
		
		#endregion

		#region Properties

		//Auth
		
		public string MobileAlias { get; set; }
		public bool IsAnonymous { get; set; }

		//User
		public DateTime LastActivityDate { get; set; }

		public string MobilePIN { get; set; }
		public string LoweredEmail { get; set; }
		#endregion

		private string _loweredUserName;

		#region Helper Methods

		/// <summary>
		/// Builds the claims identity through the given manager for the requested authentication
		/// type.
		/// </summary>
		public async Task<ClaimsIdentity> GenerateUserIdentityAsync(UserManager<MeshIdentityUser, Guid> manager, string authenticationType)
		{
			var userIdentity = await manager.CreateIdentityAsync(this, authenticationType);
			return userIdentity;
		}

		#endregion

		public string LoweredUserName
		{
			// Computed from UserName on each read, so a null UserName throws here.
			get { return UserName.ToLower(); }
			set { _loweredUserName = value; }
		}

		public string PasswordQuestion { get; set; }
		public string PasswordAnswer { get; set; }
		public bool IsApproved { get; set; }
		public DateTime CreateDate { get; set; }
		public DateTime LastPasswordChangedDate { get; set; }
		public string Comment { get; set; }
	}
}
