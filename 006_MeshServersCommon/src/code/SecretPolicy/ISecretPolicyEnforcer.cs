/*
 * Checks a secret against a SecretPolicy, both for overall compliance and for presence in a
 * disallowed list.
 */
using System.Net.Http;

namespace MeshServersCommon.code.SecretPolicy
{
    public interface ISecretPolicyEnforcer
    {
        bool IsSecretCompliant(string secret, global::MeshServersCommon.code.SecretPolicy.SecretPolicy policy);
        bool IsPasswordInDisallowedList(string secret, global::MeshServersCommon.code.SecretPolicy.SecretPolicy policy);
    }
}
