/*
 * Models per-user rights as ten boolean flags, each tagged by BitPositionAttribute with its bit in
 * an integer mask. The ToInt/ToObject extensions read those tags by reflection to turn the flags
 * into an int and back. HasAnyAccess compares a required set against a held set as masks and
 * passes when they share at least one bit. A required set with no flags always passes.
 */
using System;
using Newtonsoft.Json;

namespace MeshServersCommon.code.AccessRight.Model
{
    /// <summary>
    /// Marks which bit of the packed rights integer a boolean property occupies; ToInt and ToObject
    /// read it by reflection.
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
        /// The single argument sets all ten flags at once: true grants every right (mask 1023),
        /// false grants none (mask 0).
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
        /// Passes if the two sets share any bit, e.g. target Kvm+Files = 1|4 = 5 and current Files
        /// = 4 gives 5 &amp; 4 = 4, so true. Both arguments must be non-null.
        /// </summary>
        public static bool HasAnyAccess(AccessRights targetRights, AccessRights currentRights)
        {
            if (targetRights == null)
            {
                throw new ArgumentNullException(nameof(targetRights));
            }

            if (currentRights == null)
            {
                throw new ArgumentNullException(nameof(currentRights));
            }

            var targetRightsVal = targetRights.ToInt();

            // An empty target mask asks for nothing, so it succeeds even when currentRights has no
            // flags set.
            if (targetRightsVal == 0)
            {
                return true;
            }

            var currentRightsVal = currentRights.ToInt();
            return (targetRightsVal & currentRightsVal) > 0;

        }

        /// <summary>
        /// A negative current mask is rejected before the target null check, so a null target with
        /// a negative value returns false instead of throwing.
        /// </summary>
        public static bool HasAnyAccess(AccessRights targetRights, int currentRightsValue)
        {
           
            if (currentRightsValue < 0)
            {
                return false;
            }

            if (targetRights == null)
            {
                throw new ArgumentNullException(nameof(targetRights));
            }

            // Bits above position 9 have no matching property and are dropped here.
            var currentRights = currentRightsValue.ToObject();

            return HasAnyAccess(targetRights, currentRights);
        }
    }
}
