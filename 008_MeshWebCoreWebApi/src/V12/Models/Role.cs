using System;
using System.ComponentModel.DataAnnotations;

namespace MeshWebCore.WebApi.V12.Models
{
    /// <summary>
    /// A role as the V12 API shows it. RoleRepository fills it from the role table; LastUpdated is
    /// the last modification, or the creation when the role was never modified.
    /// </summary>
    public class Role
    {
        [Required]
        public int RoleId { get; set; }

        [Required]
        [MaxLength(434)]
        public string Name { get; set; }

        public string Description { get; set; }

        public DateTime? LastUpdated { get; set; }

        [Required]
        public bool? Enabled { get; set; }

        public Guid? TenantId { get; set; }
    }
}
