namespace Crypto.Lib
{
    public interface IAuthenticatedAESCryptoHelper
    {
        /// <summary>
        /// CNSA-mode Authenticated encryption logic. 
        /// Sets the key used by AESEncrypt and AESDecrypt.
        /// Call this function before encrypting or decrypting data.
        /// </summary>
        /// <param name="key"> Base64-encoded key of at least 256 bits </param>
        /// <returns>returns a class object for OperationResult.  
        /// If successful, operation_result.Success is true.</returns>
        OperationResult InitializeAESEncryption(string key);
             
        /// <summary>
        /// CNSA-mode Authenticated encryption logic. 
        /// First, call the InitializeAESEncryption function to set the key.  
        /// Second, call the AESEncrypt function to encrypt your plain text data to CipherText bytes.
        /// </summary>
        /// <param name="plainTextBytes"> encryption: plain text </param>
        /// <param name="authenticatedData">  </param>
        /// <returns>returns a class object for OperationResult.  
        /// If successful, (encryption) operation_result.Result is a byte[] with a cipher text.</returns>
        OperationResult AESEncrypt(byte[] plainTextBytes, byte[] authenticatedData);

        /// <summary>
        /// CNSA-mode Authenticated decryption logic. 
        /// First, call the InitializeAESEncryption function  
        /// Second, call the AESEncrypt function to encrypt your data.  
        /// Third, call the AESDecrypt function to decrypt your cipher text.
        /// You could call the Decrypt function many times without calling the encrypt function.
        /// </summary>
        /// <param name="cipher"> The cipher text returned from AESEncrypt </param>
        /// <param name="authenticatedData">  </param>
        /// <returns>returns a class object for OperationResult.  
        /// If successful, (decryption) operation_result.Result is the original plain text.</returns>
        OperationResult AESDecrypt(byte[] cipher, byte[] authenticatedData);
    
        /// <summary>
        /// Returns a base64 string of a new random 32-byte key that can be passed to
        /// InitializeAESEncryption.
        /// </summary>
        OperationResult GenerateKey();

    }
}
