// Stand-in for Microsoft.AspNet.Identity.PasswordHasher (package Microsoft.AspNet.Identity.Core).
// PBKDF2 (HMAC-SHA1, 1000 rounds) with a random 16-byte salt; the stored form is
// base64(0x00 | salt[16] | subkey[32]), checked in constant time.
using System;
using System.Security.Cryptography;

namespace Microsoft.AspNet.Identity
{
    /// <summary>Hashes passwords with PBKDF2 and a random salt.</summary>
    public class PasswordHasher : IPasswordHasher
    {
        private const int Iterations = 1000;
        private const int SaltSize = 16;
        private const int SubkeySize = 32;

        public virtual string HashPassword(string password)
        {
            if (password == null) throw new ArgumentNullException("password");
            byte[] salt = new byte[SaltSize];
            using (RandomNumberGenerator rng = RandomNumberGenerator.Create()) { rng.GetBytes(salt); }
            byte[] subkey = DeriveKey(password, salt);
            byte[] output = new byte[1 + SaltSize + SubkeySize];
            output[0] = 0x00;
            Buffer.BlockCopy(salt, 0, output, 1, SaltSize);
            Buffer.BlockCopy(subkey, 0, output, 1 + SaltSize, SubkeySize);
            return Convert.ToBase64String(output);
        }

        public virtual PasswordVerificationResult VerifyHashedPassword(string hashedPassword, string providedPassword)
        {
            if (hashedPassword == null || providedPassword == null) return PasswordVerificationResult.Failed;
            byte[] stored;
            try { stored = Convert.FromBase64String(hashedPassword); }
            catch (FormatException) { return PasswordVerificationResult.Failed; }
            if (stored.Length != 1 + SaltSize + SubkeySize || stored[0] != 0x00) return PasswordVerificationResult.Failed;

            byte[] salt = new byte[SaltSize];
            Buffer.BlockCopy(stored, 1, salt, 0, SaltSize);
            byte[] expected = new byte[SubkeySize];
            Buffer.BlockCopy(stored, 1 + SaltSize, expected, 0, SubkeySize);
            byte[] actual = DeriveKey(providedPassword, salt);
            return FixedTimeEquals(expected, actual) ? PasswordVerificationResult.Success : PasswordVerificationResult.Failed;
        }

        private static byte[] DeriveKey(string password, byte[] salt)
        {
            using (Rfc2898DeriveBytes kdf = new Rfc2898DeriveBytes(password, salt, Iterations)) { return kdf.GetBytes(SubkeySize); }
        }

        // Compares every byte whatever the first difference, so the time taken tells nothing.
        private static bool FixedTimeEquals(byte[] a, byte[] b)
        {
            if (a.Length != b.Length) return false;
            int diff = 0;
            for (int i = 0; i < a.Length; i++) diff |= a[i] ^ b[i];
            return diff == 0;
        }
    }
}
