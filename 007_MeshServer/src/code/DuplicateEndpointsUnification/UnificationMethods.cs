/*
 * Implements the database side of duplicate-endpoint unification using an endpoint repository, an
 * AMT data repository and MeshDatabase. It reads the hardware id and sibling endpoint ids, and
 * finds the first stored provisioning record in list order. It decides which sibling's record the
 * reporting agent may adopt and deletes endpoints. SortDuplicates relies on
 * AmtEndpointAssignmentRequired and SortAbandonedEndpoints to split the sibling list into agent,
 * AMT and abandoned endpoints.
 */
namespace MeshServer.code.DuplicateEndpointsUnification
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using MeshServersCommon.code.DB.Models;
    using MeshServersCommon.code.DB.Repositories;
    using MeshServersCommon.code.Manageability.AMT.Model;
    using MeshServersCommon.Manageability.AMT.Provision;

    public class UnificationMethods : IUnificationMethods
    {
        /// <summary>
        /// Record states that make a record adoptable; only Completed is listed.
        /// </summary>
        private static readonly List<AmtProvisioningKeyState> ProvisionedStates = new List<AmtProvisioningKeyState>()
        {
            AmtProvisioningKeyState.Completed,
        };

        private readonly IEndpointRepository _endpointRepository;
        private readonly IAmtDataRepository _amtDataRepository;

        public UnificationMethods(IEndpointRepository endpointRepository, IAmtDataRepository amtDataRepository)
        {
            _endpointRepository = endpointRepository;
            _amtDataRepository = amtDataRepository;
        }

        public (Guid? hwid, List<byte[]> endpointIdList) GetHwidAndEndpointIdsFromDb(byte[] endpointId)
        {
            var endpointIdRecords = _amtDataRepository.GetEndpointIdsList(endpointId);
            // No matching records yields a null hwid and an empty list, which makes
            // PerformUnification stop.
            if (endpointId == null || endpointIdRecords == null || endpointIdRecords.Count == 0)
            {
                return (null, new List<byte[]>());
            }

            // The hwid comes from the first record; the list holds the node ids of all records
            // whose id is non-null.
            var hwid = endpointIdRecords[0].Hwid;

            var endpointIdList = endpointIdRecords
                .Where(endpointIds => endpointIds.NodeId != null)
                .Select(endpointIds => endpointIds.NodeId).ToList();

            return (hwid, endpointIdList);
        }

        public (byte[] endpointIdOfProvisioningRecord, AmtProvisioningRecord amtProvisioningRecord) FindFirstProvisioningRecord(List<byte[]> endpointIdList)
        {
            if (endpointIdList == null || endpointIdList.Count == 0)
            {
                return (null, null);
            }

            for (var i = 0; i < endpointIdList.Count; i++)
            {
                var endpointId = endpointIdList[i];
                // Each id gets its own record object, and the first id in list order whose lookup
                // succeeds wins.
                var record = new AmtProvisioningRecord();
                if (MeshDatabase.DB.GetAmtProvisioningRecord(endpointId, record))
                {
                    return (endpointId, record);
                }
            }

            return (null, null);
        }

        public void CopyProvisioningRecord(byte[] oldEndpointId, byte[] newEndpointId, int? amtProfileId, AmtProvisioningKeyState amtSetupRecordState)
        {
            _amtDataRepository.CopyProvisioningRecord(oldEndpointId, newEndpointId, amtProfileId, amtSetupRecordState);
        }

        public void StopManaging(List<byte[]> endpointIds)
        {
            if (endpointIds == null || endpointIds.Count == 0)
            {
                return;
            }

            endpointIds.ForEach(e => { _endpointRepository.DeleteEndpoint(e); });
        }

        public void StopManaging(byte[] endpointId)
        {
            if (endpointId == null)
            {
                return;
            }

            StopManaging(new List<byte[]> { endpointId });
        }

        /// <summary>
        /// Keeps every id that is neither the agent endpoint nor the AMT endpoint, compared by
        /// content. For example, ids [A, B, C] with agent A and AMT B give [C]; with no AMT
        /// endpoint they give [B, C].
        /// </summary>
        private List<byte[]> SortAbandonedEndpoints(List<byte[]> endpointIdsTiedToRomCaHash, byte[] agentEndpoint, byte[] amtEndpoint)
        {
            var AbandonedEndpoints = new List<byte[]>();
            foreach (var endpointId in endpointIdsTiedToRomCaHash)
            {
                if (!endpointId.SequenceEqual(agentEndpoint))
                {
                    if (amtEndpoint == null || !endpointId.SequenceEqual(amtEndpoint))
                    {
                        AbandonedEndpoints.Add(endpointId);
                    }
                }
            }

            return AbandonedEndpoints;
        }

        /// <summary>
        /// Null means no state is known and is never adoptable.
        /// </summary>
        public static bool IsAdoptable(AmtProvisioningKeyState? provisioningRecordState)
        {
            if (provisioningRecordState == null)
            {
                return false;
            }

            return ProvisionedStates.Contains(provisioningRecordState.Value);
        }

        public (byte[] agentEndpoint, byte[] amtEndpoint, List<byte[]> abandonedEndpoints) SortDuplicates(MeshInterface.NodeInfoBlock nodeInfoBlock, AmtProvisioningRecord amtProvisioningRecord, byte[] endpointIdOfProvisioningRecord, List<byte[]> endpointIdsTiedToRomCaHash)
        {
            if (nodeInfoBlock == null)
            {
                throw new ArgumentNullException(nameof(nodeInfoBlock));
            }

            var agentEndpoint = nodeInfoBlock.NodeID;

            // With no sibling list there is nothing to adopt or abandon.
            if (endpointIdsTiedToRomCaHash == null)
            {
                return (agentEndpoint, null, new List<byte[]>());
            }

            byte[] amtEndpoint = null;
            if (AmtEndpointAssignmentRequired(nodeInfoBlock, amtProvisioningRecord))
            {
                amtEndpoint = endpointIdOfProvisioningRecord;
            }


            // The agent endpoint, and the AMT endpoint when set, are excluded from the abandoned
            // list, so they are not deleted.
            var abandonedEndpoints = SortAbandonedEndpoints(endpointIdsTiedToRomCaHash, agentEndpoint, amtEndpoint);

            return (agentEndpoint, amtEndpoint, abandonedEndpoints);
        }

        /// <summary>
        /// Adoption needs four things: a found record, the node reporting ME provisioning state
        /// Post, no provisioning record on the agent's own id, and an adoptable record state.
        /// MeInfo is read without a null check; on the PerformUnification path, the uuid check
        /// already ensures it is set.
        /// </summary>
        private bool AmtEndpointAssignmentRequired(MeshInterface.NodeInfoBlock nodeInfoBlock, AmtProvisioningRecord amtProvisioningRecord)
        {
            if (amtProvisioningRecord == null)
            {
                return false;
            }

            var amtProvsioningReady = nodeInfoBlock.MeInfo.ProvisioningState == MeshInterface.IntelAmtProvisioningState.Post;
            var AgentEndpointHasProvisioningRecord = _amtDataRepository.HasProvisioningRecord(nodeInfoBlock.NodeID);

            if (!amtProvsioningReady || AgentEndpointHasProvisioningRecord)
            {
                return false;
            }
            if (IsAdoptable(amtProvisioningRecord.State))
            {
                return true;
            }

            return false;
        }

        public AmtProvisioningRecord GetAmtProvisioningRecord(byte[] amtsetupId)
        {
            if (amtsetupId == null)
            {
                return null;
            }

            var provisioningRecord = new AmtProvisioningRecord();

            // Null is returned both for a null id and when the database has no record for that id.
            if (!MeshDatabase.DB.GetAmtProvisioningRecord(amtsetupId, provisioningRecord))
            {
                return null;
            }

            return provisioningRecord;
        }

    }
}
