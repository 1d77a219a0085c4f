/*
 * Builds an AdGroup from a validated create request. The shared fields come from the base request
 * and Name is copied in. Any role other than the global one also gets a generated security group
 * name and description.
 */
using MeshServersCommon.code;
using System;
using System.ComponentModel.DataAnnotations;

namespace MeshWebCore.WebApi.V13.Models
{
    
    public class ADGroupCreateRequest : ADGroupRequest
    {
        [Required]
        [MinLength(1)]
        [MaxLength(2048)]
        public string Name { get; set; }

        public AdGroup ToAdGroup(Guid adGroupId, Guid callerUserId)
        {
            var isGlobalUserGroup = RoleId == GaRoleId;
            // Inherit common properties from the base request class to build an AdGroup model. 
            AdGroup adGroup = base.ToAdGroup(adGroupId, callerUserId);
            adGroup.Name = this.Name;

            if (isGlobalUserGroup)
            {
                return adGroup;
            }
            // Example: a 130-character Name keeps its first 100 characters (MaxNameLength) before
            // the suffix is added.
            var combinedName = (adGroup.Name.Length > MaxNameLength ? adGroup.Name.Substring(0, MaxNameLength) : adGroup.Name);

            // Guid.NewGuid makes the generated name differ on each call, even for the same Name.
            adGroup.EmaSecurityGroupName = $"{combinedName}_AutoUG_{Guid.NewGuid()}";
            adGroup.EmaSecurityGroupDescription = "EMA User group automatically generated for " + Name;

            return adGroup;
        }
    }
}
