/*
 * Wraps an optional 802.1X setup for wired networks as a versioned configuration item. Validate
 * treats a missing setup as OK, and a static method compares two instances. Of the public fields
 * only the lookup key is a DataMember, so Setup is not serialized.
 */
namespace MeshServersCommon.Manageability.AMT.Profiles.ConfigurationItems
{
    [System.Runtime.Serialization.DataContract]
    public class Wired802_1X : ConfigurationItem
    {
        [System.Runtime.Serialization.DataMember]
        private const float VersionNumber = 1;
        [System.Runtime.Serialization.DataMember]
        public object _802_1Setup_DBLookupKey;
        public _802_1Setup Setup;

        public override float GetVersion()
        {
            return VersionNumber;
        }

        public _802_1Setup.ValidationStatus Validate()
        {
            if (Setup == null)
                return _802_1Setup.ValidationStatus.OK;

            return Setup.Validate();
        }

        /// <summary>
        /// Two nulls are equal and a single null is not; the same holds for Setup. When Setup is set,
        /// Setup.Data must be non-null here, or this throws.
        /// </summary>
        public static bool IsTheSame(Wired802_1X w1, Wired802_1X w2)
        {
            if ((w1 == null) && (w2 == null))
                return true;

            if ((w1 != null) && (w2 != null))
            {
                if ((w1.Setup == null) || (w2.Setup == null))
                    return (w1.Setup == null) && (w2.Setup == null);

                // The setups are compared by SetupId, PXE timeout, item version and SetupName, in
                // that order, and the first difference returns false.
                if (w1.Setup.SetupId != w2.Setup.SetupId)
                    return false;

                if (w1.Setup.Data.PXETimeoutInSeconds != w2.Setup.Data.PXETimeoutInSeconds)
                    return false;

                if (w1.GetVersion() != w2.GetVersion())
                    return false;

                if (w1.Setup.SetupName != w2.Setup.SetupName)
                    return false;

                return true;
            }

            // Reached only when exactly one of the two arguments is null.
            return false;
        }
    }
}
