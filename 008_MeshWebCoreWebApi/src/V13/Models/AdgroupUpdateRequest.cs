/*
 * Builds the AdGroup for an update. The base request supplies rights, endpoint groups and audit
 * fields, while the name and creation time are passed in rather than read from the request. Any
 * non-global role also gets a newly generated security group name and description.
 */
using MeshServersCommon.code;
using System;
using System.ComponentModel.DataAnnotations;

namespace MeshWebCore.WebApi.V13.Models
{
    public class ADGroupUpdateRequest : ADGroupRequest
    {
        public AdGroup ToAdGroup(Guid adGroupId, Guid callerUserId, string name, DateTime createdOn)
        {
            var isGlobalUserGroup = RoleId == GaRoleId;
            // Inherit common properties from the base request class to build an AdGroup model. 
            AdGroup adGroup = base.ToAdGroup(adGroupId, callerUserId);
            adGroup.Id = adGroupId;
            adGroup.Name = name;
            adGroup.CreatedOn = createdOn;

            if (isGlobalUserGroup)
            {
                return adGroup;
            }

            // A null name interpolates as empty, so the generated name begins with "_AutoUG_".
            // Names longer than 100 characters are cut to 100.
            var combinedName = (name?.Length > MaxNameLength ? name.Substring(0, MaxNameLength) : name);

            adGroup.EmaSecurityGroupName = $"{combinedName}_AutoUG_{Guid.NewGuid()}";
            adGroup.EmaSecurityGroupDescription = "EMA User group automatically generated for " + name;
            return adGroup;
        }
    }
}
