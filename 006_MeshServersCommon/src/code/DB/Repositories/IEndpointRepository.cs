/*
 * Endpoint data access keyed by endpoint id bytes: tenant lookup, CIRA connection checks, AMT
 * reachability, existence, policy and node info blocks, and deletion. Some checks come in both
 * blocking and Task forms.
 */
using MeshInterface;
using System;
using System.Threading.Tasks;
using MeshServersCommon.code.DB.Models;

namespace MeshServersCommon.code.DB.Repositories
{
    public interface IEndpointRepository
    {
        Task<Guid> GetTenantFromEndpoint(byte[] endpointId);
        Task<bool> IsCiraConnectedAsync(byte[] endpointId);
        bool IsCiraConnected(byte[] endpointId);
        /// <summary>
        /// oob is passed by ref, so the implementation can change the caller's variable as well as
        /// return a server number.
        /// </summary>
        ushort FindBestSwarmServer(Guid userId, string userName, byte[] endpointId, ref bool oob, int port);
        /// <summary>
        /// Returns a bool and hands the policy and node info blocks back through out parameters.
        /// The ByNodeId variant has the same shape.
        /// </summary>
        bool GetEndpointInformation(byte[] endpointId, out PolicyInfoBlock endpointGroupPolicyInfo, out NodeInfoBlock endpointInfo);
        Task<bool> IsAmtReachableAsync(byte[] endpointIdBytes);
        Task<bool> IsEndpointExistingAsync(byte[] endpointIdBytes);
        bool GetEndpointInformationByNodeId(byte[] endpointId, out PolicyInfoBlock endpointGroupPolicyInfo, out NodeInfoBlock endpointInfo);
        void DeleteEndpoint(byte[] endpointIdBytes);
    }
}
