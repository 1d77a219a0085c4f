/*
 * Data-access contract behind endpoint-group rights, peer links and endpoint listings. Every call
 * yields an OperationResult, one of them wrapped in a Task, except two.
 * CanUserInteractWithEndpointGroup returns a bool, and GetEndpointCounts returns a string-to-count
 * map. Callers identify the user either by Guid or by a domainEntities string.
 */
using MeshServersCommon.code.DB.Models;
using static MeshServersCommon.code.DB.UDT.TableTypes;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace MeshServersCommon.code.AccessRight.Repository
{
    public interface IEndpointGroupRepository
    {
        OperationResult AddRemoveAccess(List<AddRemoveItem> addRemoveItems, Guid callingUser);
        OperationResult GetEndpointGroupListByUserId(Guid userId);
        /// <summary>
        /// Narrows the user's group list to one endpoint group. The manager contract has no method
        /// with this name.
        /// </summary>
        OperationResult GetEndpointGroupListByUserIdAndEndpointGroupId(Guid userId, byte[] endpointGroupId);
        OperationResult GetEndpointGroupListByMultipleUserId(string domainEntities);
        bool CanUserInteractWithEndpointGroup(string domainEntities, byte[] endpointGroupId);
        /// <summary>
        /// Rights can be looked up for one user Guid or for a domainEntities string, with both
        /// overloads returning OperationResult.
        /// </summary>
        OperationResult GetRightByUserIdAndEndpointId(Guid userId, byte[] endpointId);
        OperationResult GetRightByUserIdAndEndpointId(string domainEntities, byte[] endpointId);
        OperationResult GetPeerLinkByUserIdAndNotEndpointId(byte[] endpointId, Guid userId, bool newSchema);
        OperationResult GetPeerLinkByUserIdAndTargetEndpointId(byte[] endpointId, Guid userId, bool newSchema);
        OperationResult GetPeerLinkByExactSwarmServer(byte[] endpointId, Guid userId, bool newSchema);
        OperationResult GetPeerLinkByUserIdAndEndpointId(byte[] endpointId, Guid userId);
        /// <summary>
        /// top has no default here, so every caller must pass it.
        /// </summary>
        OperationResult GetPeerLinkByUserIdAndEndpointIdAndServerId(byte[] endpointId, Guid userId, ushort serverId, bool top);
        OperationResult GetPeerLinkLeadersByUserId(Guid userId);
        Task<OperationResult> GetEndpointsWithConnectionStateWithMeVerAsync(string domainEntities);
        /// <summary>
        /// Counts are keyed by string. The manager's GetEndpointCountsAsync has the same result
        /// type.
        /// </summary>
        Task<Dictionary<string, int>> GetEndpointCounts(string domainEntities);
    }
}
