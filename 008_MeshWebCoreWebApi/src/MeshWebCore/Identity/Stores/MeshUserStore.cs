/*
 * User store binding the Mesh user, role, login, user-role and claim types, all with Guid keys, to
 * a supplied MeshDbContext.
 */
using System;
using MeshWebCore.Identity.Context;
using Microsoft.AspNet.Identity.EntityFramework;
using MeshWebCore.Identity.Models;

namespace MeshWebCore.Identity.Stores
{
	public class MeshUserStore : UserStore<MeshIdentityUser, MeshIdentityRole, Guid, MeshIdentityUserLogin,
		MeshIdentityUserRole, MeshIdentityUserClaim>
	{
		public MeshUserStore(MeshDbContext context): base(context)
		{
		}
	}
}
