/*
 * Entity for a row of the Security.Groups table, linking a tenant's group to one Role. No id
 * property holds that link; it is kept through the Role navigation, which the context marks
 * required.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace MeshWebCore.WebApi.Models.EntityData
{
	[Table("Security.Groups")]
	public class Group
	{
		public int GroupId { get; set; }
		
		[Required]
		[StringLength(434)]
		public string Name { get; set; }

		public Guid TenantId { get; set; }

		public string Description { get; set; }

		public DateTime CreatedOn { get; set; }

		public Guid CreatedBy { get; set; }

		public DateTime? ModifiedOn { get; set; }

		public Guid? ModifiedBy { get; set; }

		public bool? Valid { get; set; }

		public int AccessRights { get; set; }

		public virtual Role Role { get; set; }
	}
}
