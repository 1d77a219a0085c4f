using System;
using Microsoft.AspNet.Identity.EntityFramework;

namespace MeshWebCore.Identity.Models
{
	/// <summary>
	/// User-role link entity with Guid keys for the Mesh identity model.
	/// </summary>
	public class MeshIdentityUserRole : IdentityUserRole<Guid>
	{
		#region Constructor

		public MeshIdentityUserRole()
		{
		}

		#endregion
	}
}
