using System;
using System.Text;
using MeshInterface;
using MeshServersCommon;
using MeshServersCommon.code;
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
