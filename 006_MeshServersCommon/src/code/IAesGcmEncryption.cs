/*
 * AES-GCM contract with string and byte-array forms. String forms take a key type that defaults to
 * gcmkey and an optional certificate. Byte forms take the key as a string.
 */
using System.Security.Cryptography.X509Certificates;

namespace MeshServersCommon.code
{
    public interface IAesGcmEncryption
    {
        string Encrypt(string plainText, AesGcmKey.Key keyType = AesGcmKey.Key.gcmkey, X509Certificate2 encryptCert = null);
        byte[] Encrypt(byte[] plainText, string key);
        string Decrypt(string plainText, AesGcmKey.Key keyType = AesGcmKey.Key.gcmkey, X509Certificate2 encryptCert = null);
        byte[] Decrypt(byte[] plainText, string key);
    }
}
