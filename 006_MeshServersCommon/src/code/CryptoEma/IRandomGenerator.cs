/*
 * Returns the requested number of bytes, which is an unsigned count.
 */
namespace MeshServersCommon.code.CryptoEma
{
    public interface IRandomGenerator
    {
        byte[] GetBytes(uint numOfBytes);
    }
}
