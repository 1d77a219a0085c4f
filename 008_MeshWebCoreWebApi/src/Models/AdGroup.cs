/*
 * Stored AD group record, with ToResponse rebuilding the API response shape from its flat columns.
 */
using MeshServersCommon.code;
using static MeshServersCommon.MeshDatabase;
using System;
using System.Linq;
using System.ComponentModel.DataAnnotations;
using MeshServersCommon.code.AccessRight.Model;

namespace MeshWebCore.WebApi.Models
{
    public class AdGroup
    {
        [Required]
        public Guid Id { get; set; }
        [Required]
        public string Name { get; set; }
        [Required]
        public int RoleId { get; set; }
        public Guid? TenantId { get; set; }
        public string EmaSecurityGroupName { get; set; }
        public string EmaSecurityGroupDescription { get; set; }
        public DateTime CreatedOn { get; set; }
        public Guid CreatedBy { get; set; }
        public DateTime ModifiedOn { get; set; }
        public Guid ModifiedBy { get; set; }
        public int AccessRights { get; set; }
        public string EndpointGroups { get; set; }

        /// <summary>
        /// Uses the same role classification as ADGroupRequest. For a user group it rebuilds the
        /// configuration from the AccessRights integer via ToObject and splits EndpointGroups on
        /// commas: "a,b" gives ["a","b"], "" gives [""], and null gives a null list.
        /// ToUniversalTime treats an Unspecified CreatedOn as local time.
        /// </summary>
        public T ToResponse<T>() where T : ADGroupResponse, new() {
            // isSecurityGroup == 0 --> User Group;  isSecurityGroup == 1 --> Security Group
            var recordIsForGlobalAdmin = RoleId == 1;
            var recordIsForSecurityGroup = recordIsForGlobalAdmin || (RoleId % 4 == 2) || (RoleId % 4 == 3);
            var toResponse = new T {
                Id = Id,
                Name = Name,
                TenantId = recordIsForGlobalAdmin ? null : TenantId,
                RoleId = RoleId,
                CreatedOn = CreatedOn.ToUniversalTime(),
                CreatedBy = CreatedBy,
                GroupConfiguration = recordIsForSecurityGroup ? null : new GroupConfiguration {
                    AccessRights = AccessRights.ToObject(),
                    EndpointGroups = EndpointGroups?.Split(',').ToList()
                } // Group configuration is null for security groups 
            };

            // Only an ADGroupUpdateResponse gets ModifiedOn and ModifiedBy; any other T is
            // returned without them.
            if (!(toResponse is ADGroupUpdateResponse updateResponse)) return toResponse;
            
            updateResponse.ModifiedOn = ModifiedOn.ToUniversalTime();
            updateResponse.ModifiedBy = ModifiedBy;
            return toResponse;
        }
    }
}
