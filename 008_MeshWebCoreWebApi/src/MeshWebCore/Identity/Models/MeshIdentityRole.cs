/*
 * Guid-keyed role entity whose constructor assigns a fresh Guid, so a new role has an id before
 * saving.
 */
using System;
using Microsoft.AspNet.Identity.EntityFramework;

namespace MeshWebCore.Identity.Models
{
	public class MeshIdentityRole : IdentityRole<Guid, MeshIdentityUserRole>
	{
		#region Constructor

		public MeshIdentityRole()
		{
			Id = Guid.NewGuid();
		}

		#endregion
	}
}
