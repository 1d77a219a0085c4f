using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using MeshServersCommon;
using Microsoft.AspNet.Identity;

namespace MeshWebCore.WebApi.Helpers
{
    /// <summary>
    /// Small helpers of the controllers, and the backup codes of the second sign-in factor: made
    /// from random digits, and kept only as salted password hashes.
    /// </summary>
    public static class Utilities
    {
        /// <summary>
        /// True for no id and for the empty Guid.
        /// </summary>
        public static bool IsNullOrEmpty(System.Guid? id)
        {
            return !id.HasValue || id.Value == System.Guid.Empty;
        }

        /// <summary>
        /// Returns count strings of length random decimal digits each.
        /// </summary>
        public static List<string> GenerateRandomNumericString(int count, int length)
        {
            var result = new List<string>();
            using (var rng = RandomNumberGenerator.Create())
            {
                var buffer = new byte[4];
                for (int i = 0; i < count; i++)
                {
                    var code = new StringBuilder(length);
                    while (code.Length < length)
                    {
                        rng.GetBytes(buffer);
                        // Values at or above the largest multiple of 10 are drawn again, so every
                        // digit is equally likely.
                        uint value = System.BitConverter.ToUInt32(buffer, 0);
                        if (value >= uint.MaxValue - (uint.MaxValue % 10))
                        {
                            continue;
                        }
                        code.Append((char)('0' + (value % 10)));
                    }
                    result.Add(code.ToString());
                }
            }
            return result;
        }

        public static List<string> GenerateHashStrings(List<string> values)
        {
            var hasher = new MeshPasswordHasher();
            return values.Select(v => hasher.HashPassword(v)).ToList();
        }

        /// <summary>
        /// Returns the hash among hashes that value matches, or null when none does.
        /// </summary>
        public static string GetMatchingHash(List<string> hashes, string value)
        {
            if (hashes == null || string.IsNullOrEmpty(value))
            {
                return null;
            }
            var hasher = new MeshPasswordHasher();
            return hashes.FirstOrDefault(h => hasher.VerifyHashedPassword(h, value) != PasswordVerificationResult.Failed);
        }
    }
}
