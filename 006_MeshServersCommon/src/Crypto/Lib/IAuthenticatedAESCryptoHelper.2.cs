/*
 * Contract for authenticated AES: key generation, initialization from a key string, and encryption
 * or decryption with associated data.
 */
using System.Security.Cryptography;

namespace Crypto.Lib {
    public interface IAuthenticatedAESCryptoHelper {
        OperationResult GenerateKey();
        OperationResult InitializeAESEncryption(string key);
        OperationResult AESEncrypt(byte[] plainTextBytes, byte[] authenticatedData);
        OperationResult AESDecrypt(byte[] cipherText, byte[] authenticatedData);
    }
}
