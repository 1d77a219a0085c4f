/*
 * Declares an async lookup that returns an endpoint group id as a string from raw endpoint id
 * bytes.
 */
using System.Threading.Tasks;

namespace MeshServersCommon.code.Endpoint
{
    public interface IEndpointData
    {
        Task<string> GetEndpointGroupIdUsingEndpointIdAsync(byte[] endpointIdBytes);
    }
}
