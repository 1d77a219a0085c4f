namespace MeshServersCommon.code.AccessRight.Manager {
    using MeshServersCommon.code.DB.Models;
    using static MeshServersCommon.code.DB.UDT.TableTypes;
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Threading.Tasks;

    /// <summary>
    ///     Operations for working with the endpoint group entities and properties.
    /// </summary>
    public class EndpointGroupManager : IEndpointGroupManager {
        /// <summary>
        ///     The access right none.
        /// </summary>
        public const int AccessRightNoRight = -1;

        /// <summary>
        ///     The access right basic.
        /// </summary>
        public const int AccessRightBasic = 0;

        /// <summary>
        ///     The access right all access.
        /// </summary>
        public const int AccessRightAllAccess = 1023;

        /// <summary>
        ///     The endpoint group repository.
        /// </summary>
        private readonly MeshServersCommon.code.AccessRight.Repository.IEndpointGroupRepository _endpointGroupRepository;

        /// <summary>
        ///     Initializes a new instance of the <see cref="EndpointGroupManager" /> class.
        /// </summary>
        /// <param name="endpointGroupRepository">
        ///     The endpoint group repository.
        /// </param>
        public EndpointGroupManager(MeshServersCommon.code.AccessRight.Repository.IEndpointGroupRepository endpointGroupRepository = null) {
            // When no repository is passed, a new EndpointGroupRepository is built here; passing
            // one in lets a caller supply its own, while the default argument keeps parameterless
            // construction working.
            this._endpointGroupRepository = endpointGroupRepository ?? new MeshServersCommon.code.AccessRight.Repository.EndpointGroupRepository();
        }

        /// <summary>
        ///     Add/Remove access rights.
        /// </summary>
        /// <param name="addRemoveItems">
        ///     List of access to add or remove.
        /// </param>
        /// <returns>
        ///     <see cref="OperationResult" />
        /// </returns>
        public OperationResult AddRemoveAccess(List<AddRemoveItem> addRemoveItems, Guid callingUser) {
            // The repository's OperationResult is returned unchanged, so the caller sees the
            // failure details rather than a default value.
            return this._endpointGroupRepository.AddRemoveAccess(addRemoveItems, callingUser);
        }

        /// <summary>
        ///     get endpoint groups using user id.
        /// </summary>
        /// <param name="userId">
        ///     The user id.
        /// </param>
        /// <returns>
        ///     List of <see cref="Mesh" />
        /// </returns>
        public List<Mesh> GetEndpointGroupListByUserId(Guid userId) {
            // A failed lookup gives an empty list, never null, so callers can iterate at once;
            // they cannot tell a failure from a user with no groups.
            var op = this._endpointGroupRepository.GetEndpointGroupListByUserId(userId);
            return op.Success ? (List<Mesh>)op.Result : new List<Mesh>();
        }

        /// <summary>
        ///     get endpoint groups where user has access.
        /// </summary>
        /// <param name="domainEntities">
        ///     The domain entities.
        /// </param>
        /// <returns>
        ///     List of endpoint group rows.
        /// </returns>
        public List<Dictionary<string, object>> GetEndpointGroupListByMultipleUserId(string domainEntities) {
            // Same rule as above: on failure the caller gets an empty list of rows, not null.
            var op = this._endpointGroupRepository.GetEndpointGroupListByMultipleUserId(domainEntities);
            return op.Success ? (List<Dictionary<string, object>>)op.Result : new List<Dictionary<string, object>>();
        }

        /// <summary>
        /// Async form that also carries connection state; a failed repository call again gives an
        /// empty list.
        /// </summary>
        public async Task<List<Dictionary<string, object>>> GetEndpointListWithConnectionAsync(string domainEntities) {
            var op = await this._endpointGroupRepository.GetEndpointsWithConnectionStateWithMeVerAsync(domainEntities);
            return op.Success ? (List<Dictionary<string, object>>)op.Result : new List<Dictionary<string, object>>();
        }

        /// <summary>
        /// Unlike the other getters there is no Success check here; the dictionary from the
        /// repository is handed back as is.
        /// </summary>
        public async Task<Dictionary<string, int>> GetEndpointCountsAsync(string domainEntities) => await _endpointGroupRepository.GetEndpointCounts(domainEntities);

        /// <summary>
        ///     get endpoint permission access rights from userId where user has access to an endpoint.
        /// </summary>
        /// <param name="userId">
        ///     The user id.
        /// </param>
        /// <param name="endpointGroupId">
        ///     The endpoint id.
        /// </param>
        /// <returns>
        ///     Endpoint group access right number
        /// </returns>
        public int GetRightByUserIdAndEndpointGroupId(Guid userId, byte[] endpointGroupId) {
            // Both a failed lookup and a null group map to AccessRightNoRight (-1), one below
            // AccessRightBasic (0), so any check against these constants must treat a negative
            // value as no access.
            var op = this._endpointGroupRepository.GetEndpointGroupListByUserIdAndEndpointGroupId(userId, endpointGroupId);
            if (!op.Success) {
                return EndpointGroupManager.AccessRightNoRight;
            }

            var endpointGroup = (Mesh)op.Result;
            if (endpointGroup == null) {
                return EndpointGroupManager.AccessRightNoRight;
            }

            // The stored value is returned unchanged; AccessRightAllAccess is 1023, which is
            // 0x3FF, the ten low bits all set.
            return endpointGroup.AccessRights;
        }

        /// <summary>
        ///     check whether the user can interact with an endpoint group.
        /// </summary>
        /// <param name="domainEntities">
        ///     The domain entities.
        /// </param>
        /// <param name="endpointGroupId">
        ///     The endpoint id.
        /// </param>
        /// <returns>
        ///     True if the user can interact with the endpoint group.
        /// </returns>
        public bool CanUserInteractWithEndpointGroup(string domainEntities, byte[] endpointGroupId) {
            // Plain pass-through; the decision is made entirely by the repository.
            return this._endpointGroupRepository.CanUserInteractWithEndpointGroup(domainEntities, endpointGroupId);
        }

        /// <summary>
        ///     get endpoint permission access rights from userId where user has access to an endpoint.
        /// </summary>
        /// <param name="userId">
        ///     The user id.
        /// </param>
        /// <param name="endpointId">
        ///     The endpoint id.
        /// </param>
        /// <returns>
        ///     Endpoint group access right number
        /// </returns>
        public int GetRightByUserIdAndEndpointId(Guid userId, byte[] endpointId, bool isSystemAccountAllowed = false) {

            // Guid.Empty gets AccessRightAllAccess only when the caller opts in with
            // isSystemAccountAllowed; without the flag, Guid.Empty goes through the normal
            // repository lookup like any other id.
            if (userId == Guid.Empty && isSystemAccountAllowed) {
                return EndpointGroupManager.AccessRightAllAccess;
            }

            // The repository returns a list of groups here, not a single Mesh as in
            // GetRightByUserIdAndEndpointGroupId.
            OperationResult op = this._endpointGroupRepository.GetRightByUserIdAndEndpointId(userId, endpointId);
            if (!op.Success) {
                return EndpointGroupManager.AccessRightNoRight;
            }

            var endpointGroupList = (List<Mesh>)op.Result;
            // Only the first row counts. If the endpoint is reached through several groups, the
            // rights come from whichever row the repository puts first. An empty list gives
            // AccessRightNoRight.
            Mesh endpointGroup = endpointGroupList.FirstOrDefault();
            if (endpointGroup == null) {
                return EndpointGroupManager.AccessRightNoRight;
            }

            return endpointGroup.AccessRights;
        }

        /// <summary>
        /// Overload keyed by the domainEntities string instead of a user id. It has no
        /// system-account shortcut, but otherwise follows the same failure and first-row rules.
        /// </summary>
        public int GetRightByUserIdAndEndpointId(string domainEntities, byte[] endpointId) {

            OperationResult op = this._endpointGroupRepository.GetRightByUserIdAndEndpointId(domainEntities, endpointId);
            if (!op.Success) {
                return EndpointGroupManager.AccessRightNoRight;
            }

            var endpointGroupList = (List<Mesh>)op.Result;
            Mesh endpointGroup = endpointGroupList.FirstOrDefault();
            if (endpointGroup == null) {
                return EndpointGroupManager.AccessRightNoRight;
            }

            return endpointGroup.AccessRights;
        }

        /// <summary>
        ///     get peerLink(NAT) from userId and all not endpointId where user has access to an endpoint.
        /// </summary>
        /// <param name="endpointId">
        ///     The endpoint id.
        /// </param>
        /// <param name="userId">
        ///     The user id.
        /// </param>
        /// <returns>
        ///     peer server id.
        /// </returns>
        public ushort GetPeerLinkByUserIdAndNotEndpointId(byte[] endpointId, Guid userId, bool newSchema) {
            // A failed lookup becomes 0, so a 0 result means either failure or a server id of 0.
            OperationResult op = this._endpointGroupRepository.GetPeerLinkByUserIdAndNotEndpointId(endpointId, userId, newSchema);
            return op.Success ? (ushort)op.Result : (ushort)0;
        }

        /// <summary>
        ///     get peerLink(NAT) from userId and given endpointId where user has access to an endpoint.
        /// </summary>
        /// <param name="endpointId">
        ///     The endpoint id.
        /// </param>
        /// <param name="userId">
        ///     The user id.
        /// </param>
        /// <returns>
        ///     peer server id.
        /// </returns>
        public ushort GetPeerLinkByUserIdAndTargetEndpointId(byte[] endpointId, Guid userId, bool newSchema) {
            // Same failure rule: 0 is returned when the repository call fails.
            OperationResult op = this._endpointGroupRepository.GetPeerLinkByUserIdAndTargetEndpointId(endpointId, userId, newSchema);
            return op.Success ? (ushort)op.Result : (ushort)0;
        }

        /// <summary>
        ///     get peerLink(NAT) from userId and all given endpointId where user has access to an endpoint.
        /// </summary>
        /// <param name="endpointId">
        ///     The endpoint id.
        /// </param>
        /// <param name="userId">
        ///     The user id.
        /// </param>
        /// <returns>
        ///     peer server id.
        /// </returns>
        public ushort GetPeerLinkByUserIdAndEndpointId(byte[] endpointId, Guid userId) {
            // Unlike the two methods above, there is no newSchema flag here; failure still yields
            // 0.
            OperationResult op = this._endpointGroupRepository.GetPeerLinkByUserIdAndEndpointId(endpointId, userId);
            return op.Success ? (ushort)op.Result : (ushort)0;
        }

        /// <summary>
        ///     get peerLink(NAT) from userId and all not endpointId where user has access to an endpoint.
        /// </summary>
        /// <param name="endpointId">
        ///     The endpoint id.
        /// </param>
        /// <param name="userId">
        ///     The user id.
        /// </param>
        /// <returns>
        ///     peer server id.
        /// </returns>
        public ushort GetPeerLinkByExactSwarmServer(byte[] endpointId, Guid userId, bool newSchema) {
            // Failure yields 0, as for the other peer-link lookups.
            OperationResult op = this._endpointGroupRepository.GetPeerLinkByExactSwarmServer(endpointId, userId, newSchema);
            return op.Success ? (ushort)op.Result : (ushort)0;
        }

        /// <summary>
        ///     get peerLink(NAT) from userId and all not endpointId where user has access to an endpoint.
        /// </summary>
        /// <param name="endpointId">
        ///     The endpoint id.
        /// </param>
        /// <param name="userId">
        ///     The user id.
        /// </param>
        /// <param name="serverId">
        ///     The server id.
        /// </param>
        /// <returns>
        ///     peer server and endpoint id.
        /// </returns>
        public OperationResult GetPeerLinkByUserIdAndEndpointIdAndServerId(byte[] endpointId, Guid userId, ushort serverId, bool top = true) {
            // The raw OperationResult is returned so the caller can read both peer server and
            // endpoint id; top defaults to true and is forwarded unchanged.
            return this._endpointGroupRepository.GetPeerLinkByUserIdAndEndpointIdAndServerId(endpointId, userId, serverId, top);
        }

        /// <summary>
        ///     get peerLink(NAT) leaders from userId where user has access to an endpoint.
        /// </summary>
        /// <param name="userId">
        ///     The user id.
        /// </param>
        /// <returns>
        ///     leader endpoint ids.
        /// </returns>
        public List<byte[]> GetPeerLinkLeadersByUserId(Guid userId) {
            // A failed lookup gives an empty list of leader endpoint ids, never null.
            var op = this._endpointGroupRepository.GetPeerLinkLeadersByUserId(userId);
            return op.Success ? (List<byte[]>)op.Result : new List<byte[]>();
        }
    }
}
