/*
 * Static facade over endpoint queries. Connection lists and counts come asynchronously from a
 * shared endpoint-group manager. The two connection checks for a single endpoint id go
 * synchronously to a node repository.
 */
using MeshServersCommon.code.AccessRight.Manager;
using MeshServersCommon.code.DB.Repositories;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace MeshServersCommon.code.DB.Managers
{
    public class NodeManager
    {
        private static readonly IEndpointGroupManager EndpointGroupManager = new EndpointGroupManager(null);
        private static readonly NodeRepository NodeRepository = new NodeRepository();

        /// <summary>
        /// The task is handed back unawaited, so any failure surfaces where the caller awaits it
        /// rather than here.
        /// </summary>
        public static Task<List<Dictionary<string, object>>> GetNodesWithConnectionAsync(string domainEntities)
        {
            return EndpointGroupManager.GetEndpointListWithConnectionAsync(domainEntities);
        }

        public static bool HasEndpointCiraConnection(byte[] endpointId)
        {
            return NodeRepository.HasEndpointCiraConnection(endpointId);
        }

        public static bool HasEndpointServerConnection(byte[] endpointId)
        {
            return NodeRepository.HasEndpointServerConnection(endpointId);
        }

        public static Task<Dictionary<string, int>> GetEndpointCountsAsync(string domainEntities)
        {
            return EndpointGroupManager.GetEndpointCountsAsync(domainEntities);
        }
    }
}
