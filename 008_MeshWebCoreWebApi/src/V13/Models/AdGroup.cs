/*
 * Stored form of a group, with access rights packed into an int and endpoint groups held as one
 * comma-joined string. ToResponse expands them back into a GroupConfiguration on the requested
 * response type.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.Linq;

namespace MeshWebCore.WebApi.V13.Models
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

        public T ToResponse<T>() where T : ADGroupResponse, new()
        {
            // RoleId 1 is the global group, and roles whose remainder modulo 4 is 2 or 3 count
            // with it as device groups; none of these get a GroupConfiguration. Example: RoleId 6
            // gives 6 % 4 = 2, so there is no configuration. RoleId 5 gives 1, so a configuration
            // is built.
            var isGlobalUserGroup = RoleId == 1;
            var isDeviceGroup = isGlobalUserGroup || RoleId % 4 is 2 or 3;

            // The global group reports no tenant. A null EndpointGroups string yields a null list,
            // while an empty string yields a list with one empty entry.
            var response = new T
            {
                Id = Id,
                Name = Name,
                TenantId = isGlobalUserGroup ? null : TenantId,
                RoleId = RoleId,
                CreatedOn = CreatedOn.ToUniversalTime(),
                CreatedBy = CreatedBy,
                GroupConfiguration = isDeviceGroup ? null : new GroupConfiguration
                {
                    AccessRights = AccessRights.ToObject(),
                    EndpointGroups = EndpointGroups?.Split(',').ToList(),
                },
            };

            // Only the update response carries modification fields, so they are filled only when T
            // is ADGroupUpdateResponse or derives from it.
            if (response is ADGroupUpdateResponse updateResponse)
            {
                updateResponse.ModifiedOn = ModifiedOn.ToUniversalTime();
                updateResponse.ModifiedBy = ModifiedBy;
            }

            return response;
        }
    }
}
