/*
 * Lists the hash algorithms a TOTP setup can name, with implicit values Sha1 = 0, Sha256 = 1 and
 * Sha512 = 2.
 */
namespace MeshWebCore.WebApi.V13.Models
{
    public enum MfaTotpAlgorithm{
        Sha1,
        Sha256,
        Sha512
        }
    
}
