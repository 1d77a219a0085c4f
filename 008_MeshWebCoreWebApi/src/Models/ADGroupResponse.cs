/*
 * Response shapes for AD group records; ADGroupUpdateResponse adds the modification fields, which
 * AdGroup.ToResponse fills only for that subtype.
 */
using MeshServersCommon.code;
using static MeshServersCommon.MeshDatabase;
using System;
using System.ComponentModel.DataAnnotations;

namespace MeshWebCore.WebApi.Models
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

        /// <summary>
        /// Copies back only name, tenant, role and creator fields; Id, GroupConfiguration and the
        /// modification fields are not carried over, so the result keeps a default Guid Id.
        /// </summary>
        public AdGroup ToAdGroup() {
            var adGroup = new AdGroup {
                Name = Name,
                TenantId = TenantId,
                RoleId = RoleId,
                CreatedBy = CreatedBy,
                CreatedOn = CreatedOn,
            };

            return adGroup;
        }
    }

    public class ADGroupUpdateResponse: ADGroupResponse
    {
        public DateTime ModifiedOn { get; set; }
        public Guid ModifiedBy { get; set; }
    }
}
