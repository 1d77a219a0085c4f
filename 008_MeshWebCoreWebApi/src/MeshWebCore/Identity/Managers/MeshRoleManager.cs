/*
 * Role manager for Guid-keyed MeshIdentityRole entities. Create is the factory Startup registers
 * per OWIN context; it builds a RoleStore over the MeshDbContext already stored in that same
 * context.
 */
using System;
using Microsoft.AspNet.Identity;
using Microsoft.AspNet.Identity.EntityFramework;
using Microsoft.AspNet.Identity.Owin;
using MeshWebCore.Identity.Context;
using MeshWebCore.Identity.Models;
using Microsoft.Owin;

namespace MeshWebCore.Identity.Managers
{
	public class MeshRoleManager : RoleManager<MeshIdentityRole, Guid>
	{
		public MeshRoleManager(IRoleStore<MeshIdentityRole, Guid> store) : base(store)
		{
		}

		public static MeshRoleManager Create(IdentityFactoryOptions<MeshRoleManager> options, IOwinContext context)
		{
			return new MeshRoleManager(new RoleStore<MeshIdentityRole, Guid, MeshIdentityUserRole>(context.Get<MeshDbContext>()));
		}
	}
}
