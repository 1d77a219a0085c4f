/*
 * User-claim entity bound to Guid user keys for the Mesh identity model.
 */
using System;
using Microsoft.AspNet.Identity.EntityFramework;

namespace MeshWebCore.Identity.Models
{
	public class MeshIdentityUserClaim : IdentityUserClaim<Guid>
	{
		#region Constructor

		public MeshIdentityUserClaim()
		{
		}

		#endregion
	}
}
