/*
 * Response shape for a group with its expanded GroupConfiguration. ToAdGroup maps back only name,
 * tenant, role and creation fields, leaving Id, rights, endpoint groups and modification fields at
 * their defaults.
 */
using System;
using System.ComponentModel.DataAnnotations;

namespace MeshWebCore.WebApi.V13.Models
{
    public class ADGroupResponse
    {
        [Required]
        public Guid Id { get; set; }

        [Required]
        public string Name { get; set; }

        [Required]
        public int RoleId { get; set; }

        public Guid? TenantId { get; set; }

        public GroupConfiguration GroupConfiguration { get; set; }

        public DateTime CreatedOn { get; set; }

        public Guid CreatedBy { get; set; }

        public AdGroup ToAdGroup()
        {
            return new AdGroup
            {
                Name = Name,
                TenantId = TenantId,
                RoleId = RoleId,
                CreatedBy = CreatedBy,
                CreatedOn = CreatedOn,
            };
        }
    }
}
