/*
 * Manager-level contract for user access to endpoint groups and endpoints, and for peer links.
 * Most calls return typed values: lists, rights as int and peer links as ushort. Only
 * AddRemoveAccess and GetPeerLinkByUserIdAndEndpointIdAndServerId keep the OperationResult
 * wrapper. Several calls identify the caller with a domainEntities string instead of a user Guid.
 * Endpoint and group ids are raw byte arrays.
 */
using MeshServersCommon.code.DB.Models;
using static MeshServersCommon.code.DB.UDT.TableTypes;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace MeshServersCommon.code.AccessRight.Manager
{
    public interface IEndpointGroupManager
    {
        OperationResult AddRemoveAccess(List<AddRemoveItem> addRemoveItems, Guid callingUser);
        List<Mesh> GetEndpointGroupListByUserId(Guid userId);
        List<Dictionary<string, object>> GetEndpointGroupListByMultipleUserId(string domainEntities);
        Task<List<Dictionary<string, object>>> GetEndpointListWithConnectionAsync(string domainEntities);
        Task<Dictionary<string, int>> GetEndpointCountsAsync(string domainEntities);
        int GetRightByUserIdAndEndpointGroupId(Guid userId, byte[] endpointGroupId);
        bool CanUserInteractWithEndpointGroup(string domainEntities, byte[] endpointGroupId);
        /// <summary>
        /// isSystemAccountAllowed defaults to false. The repository's matching method has no such
        /// parameter.
        /// </summary>
        int GetRightByUserIdAndEndpointId(Guid userId, byte[] endpointId, bool isSystemAccountAllowed = false);
        int GetRightByUserIdAndEndpointId(string domainEntities, byte[] endpointId);
        /// <summary>
        /// Three of the four peer-link lookups take a newSchema flag.
        /// GetPeerLinkByUserIdAndEndpointId does not.
        /// </summary>
        ushort GetPeerLinkByUserIdAndNotEndpointId(byte[] endpointId, Guid userId, bool newSchema);
        ushort GetPeerLinkByUserIdAndTargetEndpointId(byte[] endpointId, Guid userId, bool newSchema);
        ushort GetPeerLinkByUserIdAndEndpointId(byte[] endpointId, Guid userId);
        ushort GetPeerLinkByExactSwarmServer(byte[] endpointId, Guid userId, bool newSchema);
        /// <summary>
        /// top defaults to true here, while the repository's matching method requires it
        /// explicitly.
        /// </summary>
        OperationResult GetPeerLinkByUserIdAndEndpointIdAndServerId(byte[] endpointId, Guid userId, ushort serverId, bool top = true);
        List<byte[]> GetPeerLinkLeadersByUserId(Guid userId);
    }
}
