/*
 * Seals byte arrays with AES-256 through BouncyCastle in two schemes: GCM, which encrypts and
 * authenticates plaintext and optional associated data in one pass, and CBC with PKCS7 padding
 * followed by a separate HMAC-SHA-256. Each protect method draws a fresh random IV and returns a
 * blob holding IV, ciphertext and tag, which the matching unprotect method takes back with the
 * same key or keys. Bad arguments throw ArgumentException; a failed tag check throws from GCM
 * DoFinal, or as ApplicationException in the CBC path.
 */
using System;
using System.Linq;
using System.Text;
using System.Security.Cryptography;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Digests;
using Org.BouncyCastle.Crypto.Engines;
using Org.BouncyCastle.Crypto.Macs;
using Org.BouncyCastle.Crypto.Modes;
using Org.BouncyCastle.Crypto.Paddings;
using Org.BouncyCastle.Crypto.Parameters;
using System.Xml.Serialization;

namespace Intel.LANRAVO.CryptoExtensions
{
    /// <summary>
    /// The field names IV and CiphertextAndMac are part of the stored format: the AES helper
    /// serializes this class with BinaryFormatter and reads those two fields back by name, so
    /// renaming them breaks decoding of existing ciphertexts.
    /// </summary>
    [Serializable]
    [XmlRoot("AesGcmProtectedBlob", Namespace = "http://crypto-extensions.example/CryptoExtensions", IsNullable = false)]
    public class AesGcmProtectedBlob
    {               
        public byte[]   IV;
        /// <summary>
        /// Protect stores the caller's aad array itself here, not a copy, so clearing the blob
        /// zeroes the caller's array too; the AES helper replaces this value with the caller's
        /// authenticatedData on decrypt.
        /// </summary>
        public byte[]   Aad;

        /// <summary>
        /// Ciphertext followed by the 16-byte GCM tag; 20 plaintext bytes give 36 bytes here.
        /// </summary>
        public byte[]   CiphertextAndMac;
        
        /// <summary>
        /// Zeroes each non-null array in place; a null blob or null field is skipped.
        /// </summary>
        public static void Clear(AesGcmProtectedBlob blob)
        {
            if (blob != null)
            {
                if (blob.IV != null) Array.Clear(blob.IV, 0, blob.IV.Length);
                if (blob.Aad != null) Array.Clear(blob.Aad, 0, blob.Aad.Length);
                if (blob.CiphertextAndMac != null) Array.Clear(blob.CiphertextAndMac, 0, blob.CiphertextAndMac.Length);
            }

        }
    }

    [Serializable]
    [XmlRoot("AesCbcHmacProtectedBlob", Namespace = "http://crypto-extensions.example/CryptoExtensions", IsNullable = false)]
    public class AesCbcHmacProtectedBlob
    {
        public byte[] IV;
        public byte[] Ciphertext;
        public byte[] MAC;

        public static void Clear(AesCbcHmacProtectedBlob blob)
        {
            if (blob != null)
            {
                if (blob.IV != null) Array.Clear(blob.IV, 0, blob.IV.Length);
                if (blob.Ciphertext != null) Array.Clear(blob.Ciphertext, 0, blob.Ciphertext.Length);
                if (blob.MAC != null) Array.Clear(blob.MAC, 0, blob.MAC.Length);
            }

        }
    }

    public class CryptoDataProtection
    {
        private const int BITS_PER_BYTE = 8;

        // RFC 5116 - AEAD
        // http://tools.ietf.org/html/rfc, 5116
        // NIST SP 800-38D - Galois/Counter Mode (GCM) and GMAC
        // http://csrc.nist.gov/publications/nistpubs/800-38D/SP-800-38D.pdf
        // RFC 6379 - Suite B Cryptographic Suites for IPsec
        // http://tools.ietf.org/html/rfc6379

        //  AEAD_AES_256_GCM
        //   seal (E) max P is 2^39 - 256 bits
        //   seal (E) max A is unlimited
        //
        //   open (D) max C is 2^39 - 128 bits
        //   open (D) max A is unlimited
        //
        //   K_len is 256 bits
        //   N_min/max is 96 bits
        //   T_len is 128 bits


        private const int AES256_KEY_LEN = 256 / CryptoDataProtection.BITS_PER_BYTE;
        /// <summary>
        /// The HMAC key must be at least 32 bytes and longer keys pass, while the AES key must be
        /// exactly 32.
        /// </summary>
        private const int HMAC256_MIN_KEY_LEN = 256 / CryptoDataProtection.BITS_PER_BYTE;
        private const int AESGCM_IV_LEN = 96 / CryptoDataProtection.BITS_PER_BYTE;
        private const int AESCBC_IV_LEN = 128 / CryptoDataProtection.BITS_PER_BYTE;
        /// <summary>
        /// Tag length in bytes; AeadParameters takes bits, hence the multiplication by
        /// BITS_PER_BYTE giving 128.
        /// </summary>
        private const int GCM_MAC_LEN = 128 / CryptoDataProtection.BITS_PER_BYTE;
        private const int HMAC256_MAC_LEN = 256 / CryptoDataProtection.BITS_PER_BYTE;


        ////////////////////////////////////////////////////////////////////////////
        // Use AES-GCM to protect plaintext and/or aad.
        // The key must be 32-bytes (256-bits).
        // You can transport both the plaintext and the aad or
        // just the aad.  Hence, "protect" not "encrypt".
        ////////////////////////////////////////////////////////////////////////////
        public static AesGcmProtectedBlob Aes256GcmProtectData(byte[] plaintext, byte[] aad, byte[] key)
        {
        	// Null plaintext is allowed only with non-empty aad, which yields a tag-only blob that
        	// authenticates aad without encrypting anything.
        	if (plaintext == null)
            {
                if ((aad == null) || (aad.Length == 0))
                {
                    throw new System.ArgumentException("Invalid plaintext/aad parameters. At least one must be non-null and non-zero length.");
                }
            }

        	if ((plaintext != null)&&(plaintext.Length == 0))
            {
                throw new System.ArgumentException("Invalid plaintext parameter.");
            }

            // Non-null but empty arrays are rejected rather than treated as absent.
            if ((aad != null) && (aad.Length == 0))
            {
                throw new System.ArgumentException("Invalid aad parameter.");
            }

            if ((key == null)||(key.Length != AES256_KEY_LEN))
            {
                throw new System.ArgumentException("Invalid key parameter.");
            }

            GcmBlockCipher aesgcm = new GcmBlockCipher(new AesEngine());
            KeyParameter cipherKey = new KeyParameter(key);

            // A new random 12-byte nonce per call and never one from the caller, since reusing a
            // GCM nonce under the same key exposes plaintext relations and the authentication key.
            byte[] IV = new byte[AESGCM_IV_LEN];
            using (RNGCryptoServiceProvider rng = new RNGCryptoServiceProvider())
            {
                rng.GetBytes(IV);
            }

            aesgcm.Init(true, new AeadParameters(cipherKey, GCM_MAC_LEN * BITS_PER_BYTE, IV, aad));

            // GetOutputSize counts the input plus the 16-byte tag, so 20 plaintext bytes give a
            // 36-byte buffer and a null plaintext gives 16.
            byte[] CiphertextAndMac = new byte[aesgcm.GetOutputSize(plaintext != null ? plaintext.Length : 0)];
            int ciphertextLen = 0;
        	if (plaintext != null)
            {
                ciphertextLen = aesgcm.ProcessBytes(plaintext, 0, plaintext.Length, CiphertextAndMac, 0);
            }
            // ProcessBytes can hold back a partial block, so DoFinal writes that remainder and
            // then the tag starting at ciphertextLen; for 20 bytes, ProcessBytes can return 16 and
            // DoFinal adds 4 plus the tag.
            aesgcm.DoFinal(CiphertextAndMac, ciphertextLen);

            return new AesGcmProtectedBlob { IV = IV, Aad = aad, CiphertextAndMac = CiphertextAndMac};
        }
        

        ////////////////////////////////////////////////////////////////////////////
        // Unprotect plaintext and/or aad with AES-GCM.
        // The key must be 32-bytes (256-bits)
        ////////////////////////////////////////////////////////////////////////////
        public static byte[] Aes256GcmUnprotectData(AesGcmProtectedBlob protBlob, byte[] key)
        {
            // A null Aad means no associated data and must then be null on unprotect as well; an
            // empty array is rejected on both sides.
            if ((protBlob == null) ||
                (protBlob.IV == null) || (protBlob.IV.Length != AESGCM_IV_LEN) ||
                ((protBlob.Aad != null)&&(protBlob.Aad.Length == 0)) ||
                ((protBlob.CiphertextAndMac == null)||(protBlob.CiphertextAndMac.Length == 0)))
            {
                throw new System.ArgumentException("Invalid protBlob parameter.");
            }

            if ((key == null) || (key.Length != AES256_KEY_LEN))
            {
                throw new System.ArgumentException("Invalid key parameter.");
            }


            KeyParameter x_cipherKey = new KeyParameter(key);

            GcmBlockCipher x_aesgcm = new GcmBlockCipher(new AesEngine());
            // The IV and Aad must equal those used to protect, or DoFinal below throws on the tag
            // check.
            x_aesgcm.Init(false, new AeadParameters(x_cipherKey, GCM_MAC_LEN * BITS_PER_BYTE, protBlob.IV, protBlob.Aad));

            // For decryption the size excludes the tag, so a 36-byte CiphertextAndMac gives 20
            // plaintext bytes and a tag-only 16-byte blob gives 0.
            byte[] x_plaintext = new byte[x_aesgcm.GetOutputSize(protBlob.CiphertextAndMac.Length)];
            int x_len = x_aesgcm.ProcessBytes(protBlob.CiphertextAndMac, 0, protBlob.CiphertextAndMac.Length, x_plaintext, 0);
            // The tag is verified only in DoFinal; on mismatch it throws and the partly filled
            // buffer is never returned.
            x_aesgcm.DoFinal(x_plaintext, x_len);

            // A tag-only blob decrypts to zero bytes, which is returned as null rather than an
            // empty array.
            if (x_plaintext != null && x_plaintext.Length == 0)
            {
                x_plaintext = null;
            }

            return x_plaintext;
        }


        ////////////////////////////////////////////////////////////////////////////
        // Use AES-CBC and HMAC-SHA-256 to protect _plaintext_.
        //
        // To avoid temp copies, we call ProcessBytes,and then DoFinal on the cipher/mac 
        // objects. 
        ////////////////////////////////////////////////////////////////////////////
        public static AesCbcHmacProtectedBlob Aes256CbcHmacProtectData(byte[] plaintext, byte[] encKey, byte[] macKey)
        {
            if ((plaintext == null)||(plaintext.Length == 0)) 
            {
                throw new System.ArgumentException("Invalid plaintext parameter.");
            }

            if ((encKey == null) || (encKey.Length != AES256_KEY_LEN))
            {
                throw new System.ArgumentException("Invalid encKey parameter.");
            }

            if ((macKey == null) || (macKey.Length < HMAC256_MIN_KEY_LEN))
            {
                throw new System.ArgumentException("Invalid macKey parameter.");
            }

            byte[] IV = new byte[AESCBC_IV_LEN];
            using (RNGCryptoServiceProvider rng = new RNGCryptoServiceProvider())
            {
                rng.GetBytes(IV);
            }

            PaddedBufferedBlockCipher aesCbc = new PaddedBufferedBlockCipher(new CbcBlockCipher(new Org.BouncyCastle.Crypto.Engines.AesEngine()), new Pkcs7Padding());
            ParametersWithIV parms = new ParametersWithIV(new KeyParameter(encKey), IV);
            aesCbc.Init(true, parms);

            // PKCS7 always adds padding, so 20 bytes give a 32-byte buffer and 32 bytes give 48,
            // and the array is filled exactly.
            byte[] CiphertextAndMac = new byte[aesCbc.GetOutputSize(plaintext.Length)];
            int cipherTextLen = aesCbc.ProcessBytes(plaintext, 0, plaintext.Length, CiphertextAndMac, 0);
            cipherTextLen = aesCbc.DoFinal(CiphertextAndMac, cipherTextLen);

            // The MAC covers the IV and the ciphertext, so a changed IV fails the check too.
            byte[] MAC = CryptoMacs.DoSha256Hmac(macKey, IV.Concat(CiphertextAndMac).ToArray());

            return new AesCbcHmacProtectedBlob { IV = IV, Ciphertext = CiphertextAndMac, MAC = MAC };
        }


        ////////////////////////////////////////////////////////////////////////////
        // Unprotect plaintext with AES-CBC and HMAC-SHA-256
        // To avoid creating temp copies of the plaintext as it is decrypted
        // we call ProcessBytes,and then DoFinal on the cipher/mac objects.
        ////////////////////////////////////////////////////////////////////////////
        public static byte[] Aes256CbcHmacUnprotectData(AesCbcHmacProtectedBlob protBlob, byte[] decKey, byte[] macKey)
        {
            if ((protBlob == null) ||
                (protBlob.IV == null) || (protBlob.IV.Length != AESCBC_IV_LEN) ||
                (protBlob.MAC == null) || (protBlob.MAC.Length != HMAC256_MAC_LEN) ||
                (protBlob.Ciphertext == null) || (protBlob.Ciphertext.Length == 0))
            {
                throw new System.ArgumentException("Invalid protBlob parameter.");
            }

            if ((decKey == null) || (decKey.Length != AES256_KEY_LEN))
            {
                throw new System.ArgumentException("Invalid decKey parameter.");
            }

            if ((macKey == null) || (macKey.Length < HMAC256_MIN_KEY_LEN))
            {
                throw new System.ArgumentException("Invalid macKey parameter.");
            }

        	// The MAC is recomputed over IV followed by ciphertext and compared before any
        	// decryption, so a changed IV or ciphertext is rejected without reaching the padding
        	// check.
        	if (!(Enumerable.SequenceEqual(CryptoMacs.DoSha256Hmac(macKey, protBlob.IV.Concat(protBlob.Ciphertext).ToArray()), protBlob.MAC)))
            {
                throw new System.ApplicationException("Decryption failed.");
            }


            try
            {
                PaddedBufferedBlockCipher aesCbc = new PaddedBufferedBlockCipher(new CbcBlockCipher(new Org.BouncyCastle.Crypto.Engines.AesEngine()), new Pkcs7Padding());
                ParametersWithIV parms = new ParametersWithIV(new KeyParameter(decKey), protBlob.IV);
                aesCbc.Init(false, parms);

                // On decryption GetOutputSize gives the ciphertext length, an upper bound; the
                // padding is removed below.
                byte[] plaintext = new byte[aesCbc.GetOutputSize(protBlob.Ciphertext.Length)];
                // The padded cipher holds back the last block so DoFinal can strip padding; for 32
                // ciphertext bytes this returns 16.
                int plaintextLen = aesCbc.ProcessBytes(protBlob.Ciphertext, plaintext, 0);

                int finalChunkLen = plaintextLen;
                // Decrypts the held-back block and drops its padding; for a 20-byte plaintext it
                // writes 4 bytes, so 16 plus 4 gives 20 and the resize below trims the 32-byte
                // buffer to that.
                finalChunkLen = aesCbc.DoFinal(plaintext, plaintextLen);

                plaintextLen += finalChunkLen;
                Array.Resize(ref plaintext, plaintextLen);

                return plaintext;
            }
            catch (Exception) // e.g. InvalidCipherTextException
            {
                // Padding and other cipher errors get the same message as a MAC mismatch, so
                // callers see one kind of failure.
                throw new System.ApplicationException("Decryption failed.");
            }
        }
    }
}
