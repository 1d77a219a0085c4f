/*
 * Request models that turn API input into AdGroup records for creating and updating AD groups. The
 * abstract base validates the optional group configuration and builds the shared record fields.
 * The two subclasses add the name and a generated EMA security group name. Role ids fall into
 * three kinds: global admin (1), security groups (role id mod 4 equal to 2 or 3), and user groups
 * for every other id. Only user groups keep endpoint groups and access rights in the record.
 */
using MeshServersCommon.code;
using static MeshServersCommon.MeshDatabase;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System;
using System.Linq;
using MeshServersCommon.code.AccessRight.Model;

namespace MeshWebCore.WebApi.Models
{
    public abstract class ADGroupRequest : IValidatableObject
    {
        /// <summary>
        /// Maximum number of characters of the group name kept in front of the generated suffix in
        /// EmaSecurityGroupName.
        /// </summary>
        protected const int MaxNameLength = 100;

        /// <summary>
        /// GaRoleId identifies global admin; a role id whose remainder mod 4 equals TaRemainder or
        /// AmRemainder is a security group, e.g. 6 % 4 = 2 and 7 % 4 = 3, while 5 % 4 = 1 is a user
        /// group.
        /// </summary>
        protected const int GaRoleId = 1;
        protected const int TaRemainder = 2;
        protected const int AmRemainder = 3;

        [Required]
        public int RoleId { get; set; }

        public Guid? TenantId { get; set; }

        public GroupConfiguration GroupConfiguration { get; set; }

        /// <summary>
        /// Returns no errors when GroupConfiguration is null. Otherwise it checks that the endpoint
        /// group count is between 1 and 50 and that each id passes EmaUtils.IsValidEndpointId. Any
        /// exception thrown during the checks is returned as a validation result carrying its
        /// message instead of propagating.
        /// </summary>
        public IEnumerable<ValidationResult> Validate(ValidationContext validationContext) {
            var validationResults = new List<ValidationResult>();

            try {
                var emaUtilz = new EmaUtils();

                if (GroupConfiguration == null) return validationResults; // GA security group doesn't have group configuration. let's exit now.

                // Must contain at least ONE and no more than 50 values in the collection.
                if (GroupConfiguration.EndpointGroups.Count == 0 || GroupConfiguration.EndpointGroups.Count > 50) {
                    validationResults.Add(new ValidationResult("Endpoint group count must be between 1 and 50"));
                }

                // Each endpoint groupId must be valid.
                foreach (var endpointGroupId in GroupConfiguration.EndpointGroups) {
                    if (!emaUtilz.IsValidEndpointId(endpointGroupId)) {
                        validationResults.Add(new ValidationResult("Invalid endpoint group Id"));
                        // Stops at the first bad id, so only one invalid-id result is added
                        // however many ids fail.
                        break;
                    }
                }
            } catch (Exception ex) {
                validationResults.Add(new ValidationResult(ex.Message));
            }
            return validationResults;
        }

        /// <summary>
        /// Name is not set here. For role 5 (5 % 4 = 1) the endpoint ids are joined with commas,
        /// e.g. ["a","b"] becomes "a,b", and access rights are converted with ToInt. For role 1 the
        /// tenant is cleared, EndpointGroups is "" and AccessRights is 0.
        /// </summary>
        protected AdGroup ToAdGroup(Guid adGroupId, Guid callerUserId) {
            var recordIsForGlobalAdmin = RoleId == GaRoleId;
            var recordIsForSecurityGroup = recordIsForGlobalAdmin || (RoleId % 4 == TaRemainder) || (RoleId % 4 == AmRemainder);
            // isSecurityGroup == 0 --> User Group;  isSecurityGroup == 1 --> Security Group
            var adGroup = new AdGroup {
                Id = adGroupId,
                RoleId = RoleId,
                TenantId = recordIsForGlobalAdmin ? null : TenantId,
                CreatedOn = DateTime.UtcNow,
                CreatedBy = callerUserId,
                ModifiedOn = DateTime.UtcNow,
                ModifiedBy = callerUserId,

                EndpointGroups = recordIsForSecurityGroup ? "" : string.Join(",", GroupConfiguration.EndpointGroups),
                AccessRights = recordIsForSecurityGroup ? 0 : GroupConfiguration.AccessRights.ToInt()
            };
            return adGroup;
        }
    }

    public class ADGroupCreateRequest : ADGroupRequest
    {
        [Required]
        [Filters.AdGroupNameLength]
        public string Name { get; set; }

        /// <summary>
        /// Hides the base method with new, so it only runs when called through an
        /// ADGroupCreateRequest reference. For roles other than global admin, a 120-character name
        /// is cut to its first 100 characters and followed by "_AutoUG_" and a fresh GUID, so each
        /// call gives a different name.
        /// </summary>
        public new AdGroup ToAdGroup(Guid adGroupId, Guid callerUserId)
        {
            var recordIsForGlobalAdmin = RoleId == GaRoleId;
            var record = base.ToAdGroup(adGroupId, callerUserId);
            record.Name = Name;
            if (recordIsForGlobalAdmin) return record;
            var nameLimited = record.Name.Length > MaxNameLength ? record.Name.Substring(0, MaxNameLength) : record.Name;
            record.EmaSecurityGroupName = $"{nameLimited}_AutoUG_{Guid.NewGuid()}";
            record.EmaSecurityGroupDescription = "EMA User group automatically generated for " + Name;
            return record;
        }
    }

    public class ADGroupUpdateRequest : ADGroupRequest
    {
        /// <summary>
        /// The caller supplies name and createdOn because an update request carries no Name, and
        /// the base call would otherwise stamp CreatedOn with the current time. A null name stays
        /// null after the length test and adds nothing before "_AutoUG_" in the interpolated
        /// string.
        /// </summary>
        public AdGroup ToAdGroup(Guid adGroupId, Guid callerUserId, string name, DateTime createdOn)
        {
            var recordIsForGlobalAdmin = RoleId == GaRoleId;
            var adGroup = base.ToAdGroup(adGroupId, callerUserId);
            adGroup.Id = adGroupId;
            adGroup.Name = name;
            adGroup.CreatedOn = createdOn;
            // Name unchanged for global admin
            if (recordIsForGlobalAdmin) return adGroup;
            var nameLimited = name?.Length > MaxNameLength ? name.Substring(0, MaxNameLength) : name;
            adGroup.EmaSecurityGroupName = $"{nameLimited}_AutoUG_{Guid.NewGuid()}";
            adGroup.EmaSecurityGroupDescription = "EMA User group automatically generated for " + name;
            return adGroup;
        }
    }
}
