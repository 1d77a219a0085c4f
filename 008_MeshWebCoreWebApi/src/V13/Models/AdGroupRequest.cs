/*
 * Base class for group create and update requests. It validates the optional GroupConfiguration
 * and builds the shared part of an AdGroup, packing access rights into an int and joining endpoint
 * group ids with commas. Subclasses call ToAdGroup first, then set the name and the generated
 * security group fields.
 */
using MeshServersCommon.code;
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Linq;

namespace MeshWebCore.WebApi.V13.Models
{
    public abstract class ADGroupRequest : IValidatableObject
    {
        /// <summary>
        /// MaxNameLength caps the name prefix used by subclasses. The two remainders are compared
        /// with RoleId % 4 to mark device roles, alongside GaRoleId.
        /// </summary>
        protected const int MaxNameLength = 100;
        protected const int GaRoleId = 1;
        protected const int TaRemainder = 2;
        protected const int AmRemainder = 3;

        [Required]
        public int RoleId { get; set; }

        public Guid? TenantId { get; set; }

        public GroupConfiguration GroupConfiguration { get; set; }

        /// <summary>
        /// A request without a configuration passes. With one, it needs 1 to 50 endpoint group ids,
        /// and checking stops at the first id that fails IsValidEndpointId, so at most one
        /// invalid-id message is added. An exception, such as one from a null EndpointGroups list,
        /// becomes a validation message instead of propagating.
        /// </summary>
        public IEnumerable<ValidationResult> Validate(ValidationContext validationContext)
        {
            List<ValidationResult> results = new List<ValidationResult>();
            try
            {
                EmaUtils emaUtils = new EmaUtils();
                if (this.GroupConfiguration == null)
                {
                    return results;
                }

                // A count of 0 or 51 adds the count message, but the per-id checks below still
                // run.
                if (GroupConfiguration.EndpointGroups.Count == 0 || GroupConfiguration.EndpointGroups.Count > 50)
                {
                    results.Add(new ValidationResult("Endpoint group count must be between 1 and 50"));
                }
                foreach (var endpointId in this.GroupConfiguration.EndpointGroups)
                {
                    if (!emaUtils.IsValidEndpointId(endpointId))
                    {
                        results.Add(new ValidationResult("Invalid endpoint group Id"));
                        return results;
                    }
                }
            }
            catch (Exception ex)
            {
                results.Add(new ValidationResult(ex.Message));
            }
            return results;
        }

        /// <summary>
        /// Construct an AD group based on the request object. 
        /// </summary>
        /// <param name="adGroupId">Pass in the group Id of the group to be constructed.</param>
        /// <param name="callerUserId">Id of the user making this request.</param>
        /// <returns>AdGroup object constructed from the request data.</returns>
        protected AdGroup ToAdGroup(Guid adGroupId, Guid callerUserId)
        {
            var isGlobalUserGroup = RoleId == GaRoleId;
            // Example: RoleId 1 is global and also a device group, and RoleId 7 gives 7 % 4 = 3, a
            // device group. RoleId 4 gives 0, so GroupConfiguration and its AccessRights are read
            // and must not be null.
            var isDeviceGroup = isGlobalUserGroup || RoleId % 4 is TaRemainder or AmRemainder;

            // The created and modified fields get the same caller and the current UTC time. Device
            // groups store an empty endpoint string and rights 0.
            return new AdGroup
            {
                Id = adGroupId,
                RoleId = RoleId,
                TenantId = isGlobalUserGroup ? null : TenantId,
                CreatedOn = DateTime.UtcNow,
                CreatedBy = callerUserId,
                ModifiedOn = DateTime.UtcNow,
                ModifiedBy = callerUserId,
                EndpointGroups = isDeviceGroup ? "" : string.Join(",", GroupConfiguration.EndpointGroups),
                AccessRights = isDeviceGroup ? 0 : GroupConfiguration.AccessRights.ToInt(),
            };
        }
    }
}
