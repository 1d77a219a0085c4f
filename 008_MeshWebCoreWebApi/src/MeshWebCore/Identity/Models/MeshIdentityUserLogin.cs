/*
 * External-login entity bound to Guid user keys for the Mesh identity model.
 */
using System;
using Microsoft.AspNet.Identity.EntityFramework;

namespace MeshWebCore.Identity.Models
{
	public class MeshIdentityUserLogin : IdentityUserLogin<Guid>
	{
		
		#region Constructor

		public MeshIdentityUserLogin()
		{
		}

		#endregion
	}
}
