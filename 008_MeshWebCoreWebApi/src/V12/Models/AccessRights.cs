/*
 * Models ten per-endpoint permissions as booleans, each tagged with a bit position so the set can
 * be packed into an integer mask, and tests whether a caller's rights overlap a required mask.
 */
using System;

namespace MeshWebCore.WebApi.V12.Models
{
    /// <summary>
    /// Limited to properties; the extension methods read it to place each flag in the integer form.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property)]
    public class BitPositionAttribute : Attribute
    {
        public BitPositionAttribute(int bitPosition)
        {
            BitPosition = bitPosition;
        }

        public int BitPosition { get; }
    }

    public class AccessRights
    {
        /// <summary>
        /// Access Rights ctor
        /// </summary>
        /// <param name="policyEnabled">If set, sets all bits to the value of this parameter</param>
        public AccessRights(bool policyEnabled = false)
        {
            // Every flag takes the same value, so the default gives a mask of 0 and true gives
            // 1023, with bits 0 through 9 set.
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

        [BitPosition(0)] public bool HasKvmAccess { get; set; }

        [BitPosition(1)] public bool HasTerminalAccess { get; set; }

        [BitPosition(2)] public bool HasFilesAccess { get; set; }

        [BitPosition(3)] public bool HasWmiAccess { get; set; }

        [BitPosition(4)] public bool HasHwManageabilityAccess { get; set; }

        [BitPosition(5)] public bool HasPowerOperationsAccess { get; set; }

        [BitPosition(6)] public bool HasEndpointManagementAccess { get; set; }

        [BitPosition(7)] public bool HasUsbrAccess { get; set; }

        [BitPosition(8)] public bool HasBootRecoveryAccess { get; set; }

        [BitPosition(9)] public bool HasSecureEraseAccess { get; set; }

        /// <summary>
        /// Passes when at least one targeted bit is also held. Example: a target of Kvm and
        /// PowerOperations is 1 | 32 = 33, and a current value of PowerOperations alone is 32; 33
        /// &amp; 32 = 32, so the result is true. An all-false target passes for any non-null
        /// current rights.
        /// </summary>
        public static bool HasAnyAccess(AccessRights targetRights, AccessRights currentRights)
        {
            if (targetRights == null)
                throw new ArgumentNullException(nameof(targetRights));
            
            if (currentRights == null)
                throw new ArgumentNullException(nameof(currentRights));

            // Convert to numbers to easier calculation
            int targetRightsValue = targetRights.ToInt();

            // If no rights targeted
            if (targetRightsValue == 0)
                return true;

            int currentRightsValue = currentRights.ToInt();

            return (targetRightsValue & currentRightsValue) > 0;
        }

        /// <summary>
        /// Takes current rights already packed as an integer. A negative value returns false before
        /// targetRights is null-checked, so a null target with a negative value does not throw.
        /// </summary>
        public static bool HasAnyAccess(AccessRights targetRights, int currentRightsValue)
        {
            if (currentRightsValue < 0)
                return false;

            if (targetRights == null)
                throw new ArgumentNullException(nameof(targetRights));

            // Unpacks only the bits that have a property; higher bits are dropped before the
            // comparison.
            AccessRights currentRights = currentRightsValue.ToObject();
            return HasAnyAccess(targetRights, currentRights);
        }
    }
}
