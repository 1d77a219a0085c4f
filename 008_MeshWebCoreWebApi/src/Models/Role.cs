/*
 * Role as shown and edited through the API, with a name limit of 434 characters.
 */
using MeshServersCommon.UserRoleSystem.Repositories;
using Microsoft.AspNet.Identity;
using System;
using System.ComponentModel.DataAnnotations;

namespace MeshWebCore.WebApi.Models
{
	public class Role
	{
		[Required]
		public int RoleId { get; set; }

		[Required]
		[MaxLength(434)]
		public string Name { get; set; }

		public string Description { get; set; }

		public DateTime? LastUpdated { get; set; }


		/// <summary>
		/// The flag is nullable yet required, so validation rejects a body that leaves Enabled
		/// null.
		/// </summary>
		[Required]
		public bool? Enabled { get; set; }

		public Guid? TenantId { get; set; }
	}
}
