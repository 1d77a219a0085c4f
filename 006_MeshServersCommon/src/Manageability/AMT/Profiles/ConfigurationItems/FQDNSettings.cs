/*
 * Holds the FQDN source choice of an AMT profile, defaulting to SharedWithHostOS; Validate accepts
 * any value, and IsTheSame treats two nulls as equal, one null as different, and otherwise
 * compares version and FqdnSource.
 */
using MeshServersCommon.code;

namespace MeshServersCommon.Manageability.AMT.Profiles.ConfigurationItems
{
    public class FQDNSettings : ConfigurationItem
    {
        private const float VersionNumber = 1.0F;

        public FQDNSettings()
        {
            FqdnSource = FQDNSource.SharedWithHostOS;
        }

        public FQDNSource FqdnSource { get; set; } //required

        public override float GetVersion()
        {
            return VersionNumber;
        }


        public override OperationResult Validate()
        {
            return new OperationResult {Success = true};
        }

        public static bool IsTheSame(FQDNSettings f1, FQDNSettings f2)
        {
            if (f1 == null && f2 == null)
                return true;

            if (f1 != null && f2 != null)
            {
                // Both sides return the same constant here unless a subclass overrides GetVersion.
                if (f1.GetVersion() != f2.GetVersion())
                    return false;

                if (f1.FqdnSource != f2.FqdnSource)
                    return false;

                return true;
            }

            return false;
        }
    }
}
