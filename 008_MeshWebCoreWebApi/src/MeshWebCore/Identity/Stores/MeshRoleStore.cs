/*
 * Role store binding MeshIdentityRole and MeshIdentityUserRole, with Guid keys, to a supplied
 * MeshDbContext.
 */
using System;
using Microsoft.AspNet.Identity.EntityFramework;
using MeshWebCore.Identity.Context;
using MeshWebCore.Identity.Models;

namespace MeshWebCore.Identity.Stores
{
	public class MeshRoleStore : RoleStore<MeshIdentityRole, Guid, MeshIdentityUserRole>
	{
		public MeshRoleStore(MeshDbContext context) : base(context)
		{
		}
	}
}
