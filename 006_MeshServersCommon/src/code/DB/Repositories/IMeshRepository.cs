/*
 * Returns an endpoint group block as bytes for a byte-array id.
 */
namespace MeshServersCommon.code.DB.Repositories
{
    public interface IMeshRepository
    {
        byte[] GetEndpointGroupBlock(byte[] id);
    }
}
