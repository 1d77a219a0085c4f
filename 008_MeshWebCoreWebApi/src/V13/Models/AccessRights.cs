/*
 * Defines ten access-right flags, each tagged with a bit position so the set can be packed into an
 * integer. HasAnyAccess compares a target set with a caller's set and passes when they share at
 * least one right.
 */
using System;
using System.Data.Entity.ModelConfiguration.Configuration;

namespace MeshWebCore.WebApi.V13.Models
{
    /// <summary>
    /// Records the bit a property occupies in the packed integer. ToInt and ToObject read it by
    /// reflection, so every public property of AccessRights needs one.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property)]
    public class BitPositionAttribute : Attribute
    {
        public int BitPosition { get; }

        public BitPositionAttribute(int bitPosition)
        {
            BitPosition = bitPosition;
        }
    }
    public class AccessRights
    {
        /// <summary>
        /// One flag sets all ten rights at once: true grants every right, and the default false
        /// grants none.
        /// </summary>
        public AccessRights(bool policyEnabled = false)
        {
            HasKvmAccess = policyEnabled;
            HasTerminalAccess = policyEnabled;
            HasFilesAccess = policyEnabled;
            HasWmiAccess = policyEnabled;
            HasHwManageabilityAccess = policyEnabled;
            HasPowerOperationsAccess = policyEnabled;
            HasEndpointManagementAccess = policyEnabled;
            HasUsbrAccess = policyEnabled;
            HasBootRecoveryAccess = policyEnabled;
            HasSecureEraseAccess = policyEnabled;
        }

        [BitPosition(0)]
        public bool HasKvmAccess { get; set; }

        [BitPosition(1)]
        public bool HasTerminalAccess { get; set; }

        [BitPosition(2)]
        public bool HasFilesAccess { get; set; }

        [BitPosition(3)]
        public bool HasWmiAccess { get; set; }

        [BitPosition(4)]
        public bool HasHwManageabilityAccess { get; set; }

        [BitPosition(5)]
        public bool HasPowerOperationsAccess { get; set; }

        [BitPosition(6)]
        public bool HasEndpointManagementAccess { get; set; }

        [BitPosition(7)]
        public bool HasUsbrAccess { get; set; }

        [BitPosition(8)]
        public bool HasBootRecoveryAccess { get; set; }

        [BitPosition(9)]
        public bool HasSecureEraseAccess { get; set; }

        /// <summary>
        /// Returns true when the target needs no rights at all (packed value 0); otherwise it
        /// returns true only when at least one target bit is also set in the current rights.
        /// Example: target Kvm and Files packs to 1 | 4 = 5, and current Files alone packs to 4.
        /// Then 5 &amp; 4 = 4 &gt; 0, so the result is true, even though Kvm is missing.
        /// </summary>
        public static bool HasAnyAccess(AccessRights targetRights, AccessRights currentRights)
        {
            if (targetRights == null)
            {
                throw new ArgumentNullException("targetRights");
            }

            if (currentRights == null)
            {
                throw new ArgumentNullException("currentRights");
            }

            int requiredRightsValue = targetRights.ToInt();
            if (requiredRightsValue == 0)
            {
                return true;
            }
            int currentRightsValue = currentRights.ToInt();

            return (requiredRightsValue & currentRightsValue) > 0;
        }

        /// <summary>
        /// A negative packed value returns false before the null check, even for an empty or null
        /// target. Any other value is unpacked by ToObject, and the object overload decides.
        /// </summary>
        public static bool HasAnyAccess(AccessRights targetRights, int currentRightsValue)
        {
            if (currentRightsValue < 0)
            {
                return false;
            }

            if (targetRights == null)
            {
                throw new ArgumentNullException("targetRights");
            }

            AccessRights currentRights = currentRightsValue.ToObject();

            return HasAnyAccess(targetRights, currentRights);
        }
    }
}
