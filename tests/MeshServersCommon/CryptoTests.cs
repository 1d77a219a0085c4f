using System;
using System.Collections.Generic;
using System.Text;
using Crypto.Lib;
using Intel.LANRAVO.CryptoExtensions;
using MeshInterface;
using MeshServersCommon;
using MeshServersCommon.code;
using MeshServersCommon.code.TcpStack;
using Microsoft.AspNet.Identity;
using Xunit;

namespace Backend.Tests.MeshServersCommon
{
    public class CryptoTests
    {
        private static string NewKey()
        {
            var key = new byte[32];
            new Random(7).NextBytes(key);
            return Convert.ToBase64String(key);
        }

        [Fact]
        public void AesGcmRoundTripsAndRefusesAnotherKey()
        {
            var aes = new AesGcmEncryption();
            string key = NewKey();

            byte[] cipher = aes.Encrypt(Encoding.UTF8.GetBytes("Data Source=127.0.0.1;Password=secret"), key);
            string otherKey = Convert.ToBase64String(new byte[32]);

            Assert.NotNull(cipher);
            Assert.Equal("Data Source=127.0.0.1;Password=secret", Encoding.UTF8.GetString(aes.Decrypt(cipher, key)));
            Assert.Null(aes.Decrypt(cipher, otherKey));
            Assert.Null(aes.Encrypt(Encoding.UTF8.GetBytes("x"), null));
        }

        [Fact]
        public void AuthenticatedAesAndCbcHmacCheckTheContextAndTheIv()
        {
            var aes = AuthenticatedCryptoHelper.AESCryptoHelper;
            Assert.True(aes.InitializeAESEncryption(NewKey()).Success);
            byte[] cipher = (byte[])aes.AESEncrypt(Encoding.UTF8.GetBytes("secret"), Encoding.UTF8.GetBytes("tenant A")).Result;

            Assert.False(aes.AESDecrypt((byte[])cipher.Clone(), Encoding.UTF8.GetBytes("tenant B")).Success);
            Assert.Equal("secret", Encoding.UTF8.GetString((byte[])aes.AESDecrypt(cipher, Encoding.UTF8.GetBytes("tenant A")).Result));

            byte[] encKey = Convert.FromBase64String(NewKey()), macKey = new byte[32];
            var blob = CryptoDataProtection.Aes256CbcHmacProtectData(Encoding.UTF8.GetBytes("secret"), encKey, macKey);
            Assert.Equal("secret", Encoding.UTF8.GetString(CryptoDataProtection.Aes256CbcHmacUnprotectData(blob, encKey, macKey)));
            blob.IV[0] ^= 1;    // an IV damaged in storage
            Assert.Throws<ApplicationException>(() => CryptoDataProtection.Aes256CbcHmacUnprotectData(blob, encKey, macKey));
        }

        [Fact]
        public void MessageBusReadsTheSignalsAndStatsPeersSendOnly()
        {
            var bus = new MessageManager(EmaServerComponentType.Type.Web, null, new Dictionary<EmaServerComponentType.Type, List<string>>(),
                new Dictionary<EmaServerComponentType.Type, ushort>(), null, null, null, 20, 30, null, null);

            Assert.Equal(1, bus.ConvertToObject(bus.ConvertToByteArray(1)));
            Assert.Equal("{\"ServerId\":1}", bus.ConvertToObject(bus.ConvertToByteArray("{\"ServerId\":1}")));
            Assert.Null(bus.ConvertToObject(bus.ConvertToByteArray(new Version(1, 0))));
        }

        [Fact]
        public void PasswordHasherVerifiesAndAsksToRehashTheOlderForm()
        {
            var hasher = new MeshPasswordHasher();
            string hash = hasher.HashPassword("Pa55word!");
            string olderHash = new PasswordHasher().HashPassword("Pa55word!");

            Assert.Equal(PasswordVerificationResult.Success, hasher.VerifyHashedPassword(hash, "Pa55word!"));
            Assert.Equal(PasswordVerificationResult.Failed, hasher.VerifyHashedPassword(hash, "Pa55word?"));
            Assert.Equal(PasswordVerificationResult.SuccessRehashNeeded, hasher.VerifyHashedPassword(olderHash, "Pa55word!"));
            Assert.Equal(PasswordVerificationResult.Failed, hasher.VerifyHashedPassword(olderHash, "wrong"));
            Assert.Equal(PasswordVerificationResult.Failed, hasher.VerifyHashedPassword("not base64!", "Pa55word!"));
        }

        [Fact]
        public void DbResultFailsOnErrorAndOnNoRow()
        {
            Assert.False(new DbOperationResult<object> { ResultCode = DbReturn.Error }.Success);
            Assert.False(new DbOperationResult<object> { ResultCode = DbReturn.Nothing }.Success);
            Assert.True(new DbOperationResult<object> { ResultCode = DbReturn.Added }.Success);
            Assert.False(new EmaUtils().HandleExceptionWithLogger("failure").Success);
        }
    }
}
