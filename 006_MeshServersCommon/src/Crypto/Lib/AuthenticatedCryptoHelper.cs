using System.Diagnostics.CodeAnalysis;

namespace Crypto.Lib
{
    /// <summary>
    /// Core Class to Encrypt and Decrypt data 
    /// </summary>
    public sealed class AuthenticatedCryptoHelper
    {
        /// <summary>
        /// One instance is created for the whole process, so every caller of AESCryptoHelper shares
        /// the key set by the last InitializeAESEncryption call.
        /// </summary>
        private static IAuthenticatedAESCryptoHelper _AESEncryptorInstance = new AuthenticatedAESCryptoHelper();
        public AuthenticatedCryptoHelper()
        {
        }

        #region Public Properties

        /// <summary>
        /// The shared helper to use for AES encryption
        /// </summary> 
        public static IAuthenticatedAESCryptoHelper AESCryptoHelper => _AESEncryptorInstance;
        #endregion Public Properties

    }
}
