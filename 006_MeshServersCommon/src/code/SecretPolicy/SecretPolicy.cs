/*
 * Holds the length bounds and the two on/off checks that SecretPolicyEnforcer applies to a secret.
 */
namespace MeshServersCommon.code.SecretPolicy
{
    public class SecretPolicy
    {
        public int MinimumLength { get; set; }
        public int MaximumLength { get; set; }
        public bool IsComplexityRequired { get; set; }
        public bool IsPasswordDisallowedListCheckingEnabled { get; set; }

        public SecretPolicy()
        {
        }
    }
}
