/*
 * Names the hash algorithm for TOTP: SHA-1, SHA-256 or SHA-512.
 */
namespace MeshWebCore.WebApi.Models
{
    public enum MfaTotpAlgorithm
    {
        Sha1,
        Sha256,
        Sha512
    }
}
