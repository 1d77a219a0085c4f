/*
 * Returns one SecretPolicy for user passwords and a separate one for client credential secrets.
 */
using System.Net.Http;

namespace MeshServersCommon.code.SecretPolicy
{
    public interface ISecretPolicyGetter
    {
        global::MeshServersCommon.code.SecretPolicy.SecretPolicy GetUserPasswordPolicy();
        global::MeshServersCommon.code.SecretPolicy.SecretPolicy GetClientCredentialSecretPolicy();
    }
}
