namespace MeshServersCommon.code.CryptoEma
{
    /// <summary>
    /// Random bytes from the mesh interface's cryptographic generator.
    /// </summary>
    public class RandomGenerator : IRandomGenerator
    {
        public byte[] GetBytes(uint numOfBytes)
        {
            return MeshInterface.MeshUtils.GetRandomBytes((int)numOfBytes);
        }
    }
}
