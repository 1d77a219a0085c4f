using System;
using System.Security.Cryptography;
using System.Runtime.Serialization.Formatters.Binary;
using System.IO;
using System.Diagnostics.CodeAnalysis;
using Intel.LANRAVO.CryptoExtensions;

namespace Crypto.Lib {
    /// <summary>
    /// Core Class to AES Encrypt and Decrypt data 
    /// </summary>
    internal sealed class AuthenticatedAESCryptoHelper : IAuthenticatedAESCryptoHelper
    {
        private const int MIN_VALID_KEY_BIT_SIZE = 256;
        private const int MIN_VALID_KEY_BYTE_SIZE = (MIN_VALID_KEY_BIT_SIZE/8);
        private const int MIN_VALID_IV_BIT_SIZE = 96;

        /// <summary>
        /// The lock object is static while _key belongs to the instance; the single shared instance
        /// means one lock still guards the one key.
        /// </summary>
        private static Object _padLock = new Object();
        private byte[] _key;

        /// <summary>
        /// The key is decoded from base64 and must be at least 32 bytes. Any decoding failure lands
        /// in the catch, which clears and drops the previously stored key too.
        /// </summary>
        public OperationResult InitializeAESEncryption(string key)
        {
            OperationResult opResult = new OperationResult();

            try
            {                
                // verify a minimum key length
                if (Convert.FromBase64String(key).Length < MIN_VALID_KEY_BYTE_SIZE) 
                {
                    opResult.Success = false;
                    opResult.Message = string.Format("AESCryptoHelper.InitializeAESEncryption(): Please provide a key of at least {0} bits",
                                        MIN_VALID_KEY_BIT_SIZE);

                    return opResult;
                }

                // The key is decoded a second time here, so the stored array is a separate array
                // from the one checked for length.
                lock (_padLock)
                {   
                    // set the AES key
                    _key = Convert.FromBase64String(key);
                }

                opResult.Success = true;
            }
            catch (System.Exception ex)
            {
                // erase the key from memory in case of an exception
                lock (_padLock)
                {
                    if (_key != null)
                        Array.Clear(_key, 0, _key.Length);

                    _key = null;
                }
                opResult.Success = false;
                // This replaces opResult, so the Success assignment just above has no effect on
                // the returned result.
                opResult = ExceptionFormatter.FormatException("AESCryptoHelper.InitializeAESEncryption()", ex);
            }

            return opResult;
        }

        /// <summary>
        /// The plaintext and authenticatedData arrays belong to the caller and are zeroed in place
        /// once the blob is serialized. authenticatedData, when given, is authenticated by the
        /// cipher, and AESDecrypt must be given the same bytes.
        /// </summary>
        public OperationResult AESEncrypt(byte[] plainTextBytes, byte[] authenticatedData)
        {
            OperationResult opResult = new OperationResult();
            AesGcmProtectedBlob protBlob = null;
            try
            {
                 if (plainTextBytes == null)
                        {
                            opResult.Success = false;
                            opResult.Message = "AESCryptoHelper.AESEncrypt(): The encryption settings have not been set. Please call InitializeAESEncryption first.";
                            return opResult;
                        }
                        //Encrypt
                        lock (_padLock)
                        {
                            // A key longer than 32 bytes passes InitializeAESEncryption but is
                            // rejected here with an ArgumentException. An empty plaintext or an
                            // empty authenticatedData is rejected the same way, and the outer catch
                            // turns any such case into a failed result.
                            protBlob = CryptoDataProtection.Aes256GcmProtectData(plainTextBytes, authenticatedData, _key);
                            if (protBlob == null)
                            {
                                opResult.Success = false;
                                opResult.Message = "AESCryptoHelper.AESEncrypt(): Failed to create the encrypted data.";
                                return opResult;
                            }
                            // The record written here is the format that AESDecrypt reads back,
                            // and it is matched by the type name of AesGcmProtectedBlob. Renaming
                            // the class or its fields breaks data already stored.
                            using (MemoryStream encryptedDataStream = new MemoryStream())
                            {
                                
                                 try
                                    {
                                        // set the Operation Result Result to the encrypted bytes
                                        BinaryFormatter bformatter = new BinaryFormatter();
                                        bformatter.Serialize(encryptedDataStream, protBlob);
                                        opResult.Result = encryptedDataStream.ToArray();

                                        opResult.Success = true;

                                    }
                                    catch (Exception e)
                                    {
                                        opResult = ExceptionFormatter.FormatException("AESCryptoHelper.AESEncrypt()", e);
                                    }
                                    finally
                                    {
                                        if (plainTextBytes != null)
                                        {
                                            // erase the array in memory
                                            Array.Clear(plainTextBytes, 0, plainTextBytes.Length);
                                        }
                                        if (authenticatedData != null)
                                        {
                                            // erase the array in memory
                                            Array.Clear(authenticatedData, 0, authenticatedData.Length);
                                        } 
                                        // Writing zeros at the current position appends after the
                                        // serialized bytes and does not overwrite them.
                                        if (opResult.Result is byte[])
                                        {
                                            int length = ((byte[])opResult.Result).Length;
                                            // make sure no trace of the ciphertext exists in the MemoryStream
                                            encryptedDataStream.Write(new byte[length], 0, length);
                                        }   
                                    }
                            }
                        }
            }
            catch (Exception e)
            {
                opResult = ExceptionFormatter.FormatException("AESCryptoHelper.AESEncrypt()", e);
            }
            return opResult;
        }

        /// <summary>
        /// The cipher array belongs to the caller and is zeroed in place whether decryption
        /// succeeds or fails, so it cannot be decrypted twice from the same buffer.
        /// </summary>
        public OperationResult AESDecrypt(byte[] cipher, byte[] authenticatedData)
        {
            OperationResult opResult = new OperationResult();      
            try
            {
                if (_key == null) 
                {
                    opResult.Success = false;
                    opResult.Message = "AuthenticatedAESCryptoHelper.AESDecrypt(): The decryption settings have not been set. Please call InitializeAESEncryption first."; 
                    return opResult;
                }
                if (cipher == null || cipher.Length == 0)
                {
                    opResult.Success = false;
                    opResult.Message = "AuthenticatedAESCryptoHelper.AESDecrypt(): The cipher cannot be empty."; 
                    return opResult;
                }

                lock (_padLock)
                {   // extract encrypted data
                    AesGcmProtectedBlob protBlob = new AesGcmProtectedBlob();
                    using (MemoryStream encryptedDataStream = new MemoryStream(cipher))
                    {
                        try
                        {
                            // set the Operation Result Result to the decrypted string
                            var element = System.Formats.Nrbf.NrbfDecoder.DecodeClassRecord(encryptedDataStream);
                            // The record must name AesGcmProtectedBlob before its fields are read.
                            // Any other type is refused without an exception.
                            if (!element.TypeNameMatches(typeof (AesGcmProtectedBlob)))
                            {
                                opResult.Success = false;
                                opResult.Message = "AuthenticatedAESCryptoHelper.AESDecrypt(): Cannot decrypt the data.";
                                return opResult;
                            }
                            // A field that is missing from the record leaves null. A null IV or
                            // ciphertext then makes Aes256GcmUnprotectData throw an
                            // ArgumentException, which is reported as a failure.
                            protBlob.CiphertextAndMac = (byte[])element.GetArrayRecord("CiphertextAndMac")?.GetArray(typeof(byte[]), true);
                            protBlob.IV = (byte[])element.GetArrayRecord("IV")?.GetArray(typeof(byte[]), true);
                            // The caller's authenticatedData is the Aad checked, not the one stored in the record.
                            protBlob.Aad = authenticatedData;
                            // A wrong key, a tampered ciphertext or authenticatedData other than
                            // the one given to AESEncrypt makes the GCM tag check throw, and the
                            // catch below turns that into a failed result.
                            var result = CryptoDataProtection.Aes256GcmUnprotectData(protBlob, _key);
                            opResult.Result = result;
                            opResult.Success = true;

                        }
                        catch (Exception e)
                        {
                            opResult = ExceptionFormatter.FormatException("AuthenticatedAESCryptoHelper.AESDecrypt()", e);
                        }
                        finally
                        {
                            if (cipher != null)
                            {
                                // erase the array in memory
                                Array.Clear(cipher, 0, cipher.Length);
                            }
                            if (authenticatedData != null)
                            {
                                // erase the array in memory
                                Array.Clear(authenticatedData, 0, authenticatedData.Length);
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                opResult = ExceptionFormatter.FormatException("AuthenticatedAESCryptoHelper.AESDecrypt()", e);
            }

            return opResult;
        }
        
        /// <summary>
        /// The result is a base64 string of 32 random bytes, which is the size
        /// InitializeAESEncryption requires.
        /// </summary>
        public OperationResult GenerateKey()
        {
            OperationResult opResult = new OperationResult();
            Kdk kdk = null;
            try{
                // The value 32 is at most the HMAC-SHA-256 output length, so the length check in
                // DeriveKdkFromSeed passes.
                kdk = CryptoKeyDerivation.GenerateKdk(MIN_VALID_KEY_BYTE_SIZE);
                opResult.Result = Convert.ToBase64String(kdk.key);
                opResult.Success = true;
            }
            catch (Exception e)
            {
                opResult = ExceptionFormatter.FormatException("AESCryptoHelper.GenerateKey()", e);
            }

            return opResult;
        }
    }
}
