/*
 * Declares hashing of an input string into a byte-array digest.
 */
using System.Net.Http;

namespace MeshServersCommon.code.PitMMitigation
{
    public interface IDigestHasher
    {
        byte[] ComputeHash(string input);
    }
}
