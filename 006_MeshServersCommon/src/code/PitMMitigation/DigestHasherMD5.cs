/*
 * Implements IDigestHasher by MD5-hashing the UTF-8 bytes of a string and returning the 16 raw
 * bytes. A null input throws instead of being hashed as empty.
 */
using System;
using System.Security.Cryptography;
using System.Text;

namespace MeshServersCommon.code.PitMMitigation
{
    public class DigestHasherMD5 : IDigestHasher
    {
        public byte[] ComputeHash(string input)
        {
            if (input == null)
            {
                throw new NullReferenceException("input");
            }
            using (var md5 = MD5.Create())
            {
                byte[] inputBytes = Encoding.UTF8.GetBytes(input);
                var hash = md5.ComputeHash(inputBytes);
                return hash;
            }
        }
    }
}
