using System;
using System.Security.Cryptography;
using Microsoft.AspNet.Identity;

namespace MeshServersCommon
{
    /// <summary>
    /// Password hasher of the servers and the Web API. New hashes are PBKDF2 with HMAC-SHA256,
    /// stored as base64(0x01 | salt[16] | subkey[32]). A hash in the older form of the base
    /// PasswordHasher still verifies, as SuccessRehashNeeded, so that the caller stores it again.
    /// </summary>
    public class MeshPasswordHasher : PasswordHasher
    {
        private const byte FormatMarker = 0x01;
        private const int Iterations = 10000;
        private const int SaltSize = 16;
        private const int SubkeySize = 32;

        public override string HashPassword(string password)
        {
            if (password == null) throw new ArgumentNullException(nameof(password));

            byte[] salt = new byte[SaltSize];
            using (var rng = RandomNumberGenerator.Create()) { rng.GetBytes(salt); }

            byte[] output = new byte[1 + SaltSize + SubkeySize];
            output[0] = FormatMarker;
            Buffer.BlockCopy(salt, 0, output, 1, SaltSize);
            Buffer.BlockCopy(DeriveKey(password, salt), 0, output, 1 + SaltSize, SubkeySize);
            return Convert.ToBase64String(output);
        }

        public override PasswordVerificationResult VerifyHashedPassword(string hashedPassword, string providedPassword)
        {
            if (hashedPassword == null || providedPassword == null) return PasswordVerificationResult.Failed;

            byte[] stored;
            try { stored = Convert.FromBase64String(hashedPassword); }
            catch (FormatException) { return PasswordVerificationResult.Failed; }

            if (stored.Length == 0 || stored[0] != FormatMarker)
            {
                // Older form: the base hasher decides, and a match asks for a new hash.
                return base.VerifyHashedPassword(hashedPassword, providedPassword) == PasswordVerificationResult.Success
                    ? PasswordVerificationResult.SuccessRehashNeeded
                    : PasswordVerificationResult.Failed;
            }
            if (stored.Length != 1 + SaltSize + SubkeySize) return PasswordVerificationResult.Failed;

            byte[] salt = new byte[SaltSize];
            Buffer.BlockCopy(stored, 1, salt, 0, SaltSize);
            byte[] actual = DeriveKey(providedPassword, salt);

            // Every byte is compared, so the time taken does not tell where a difference lies.
            int diff = 0;
            for (int i = 0; i < SubkeySize; i++) diff |= stored[1 + SaltSize + i] ^ actual[i];
            return diff == 0 ? PasswordVerificationResult.Success : PasswordVerificationResult.Failed;
        }

        private static byte[] DeriveKey(string password, byte[] salt)
        {
            using (var kdf = new Rfc2898DeriveBytes(password, salt, Iterations, HashAlgorithmName.SHA256))
            {
                return kdf.GetBytes(SubkeySize);
            }
        }
    }
}
