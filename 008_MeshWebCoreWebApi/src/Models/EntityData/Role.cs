/*
 * Entity for the Security.Roles table; a Role owns many Groups, the inverse of Group.Role, and may
 * belong to a tenant.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace MeshWebCore.WebApi.Models.EntityData
{
	[Table("Security.Roles")]
	public partial class Role
	{
		/// <summary>
		/// Starting with an empty set lets code add Groups to a new Role before it is saved,
		/// without a null check.
		/// </summary>
		public Role()
		{
			Groups = new HashSet<Group>();
		}

		public int RoleId { get; set; }

		[Required]
		[StringLength(434)]
		public string Name { get; set; }

		[Required]
		public string Description { get; set; }

		public DateTime CreatedOn { get; set; }

		public Guid CreatedBy { get; set; }

		public DateTime? ModifiedOn { get; set; }

		public Guid? ModifiedBy { get; set; }

		public bool Valid { get; set; }

		public Guid? TenantId { get; set; }

		public byte? Sys_role_id { get; set; }

		public bool ReadOnly { get; set; }

		public virtual ICollection<Group> Groups { get; set; }

		public virtual Tenant Tenant { get; set; }
	}
}
