/*
 * Declares the unification entry point and the storage operations it relies on, which keeps the
 * decision logic apart from the database calls.
 */
namespace MeshServer.code.DuplicateEndpointsUnification
{
    using System;
    using System.Collections.Generic;
    using MeshInterface;
    using MeshServersCommon.code.Manageability.AMT.Model;
    using MeshServersCommon.Manageability.AMT.Provision;

    public interface IDuplicateEndpointsUnifier
    {
        void PerformUnification(NodeInfoBlock incomingNodeInfo);
    }

    /// <summary>
    /// Storage-facing steps used by DuplicateEndpointsUnifier; UnificationMethods is the
    /// database-backed implementation.
    /// </summary>
    public interface IUnificationMethods
    {
        (Guid? hwid, List<byte[]> endpointIdList) GetHwidAndEndpointIdsFromDb(byte[] endpointId);

        (byte[] agentEndpoint, byte[] amtEndpoint, List<byte[]> abandonedEndpoints) SortDuplicates(NodeInfoBlock nodeInfoBlock, AmtProvisioningRecord amtProvisioningRecord, byte[] endpointIdOfProvisioningRecord,
            List<byte[]> endpointIdsTiedToRomCaHash);

        (byte[] endpointIdOfProvisioningRecord, AmtProvisioningRecord amtProvisioningRecord) FindFirstProvisioningRecord(List<byte[]> endpointIdList);

        void CopyProvisioningRecord(byte[] oldEndpointId, byte[] newEndpointId, int? amtProfileId, AmtProvisioningKeyState amtSetupRecordState);

        /// <summary>
        /// Removes each listed endpoint. In UnificationMethods, the single-id overload wraps its id
        /// in a list.
        /// </summary>
        void StopManaging(List<byte[]> endpointIds);

        void StopManaging(byte[] endpointId);

        AmtProvisioningRecord GetAmtProvisioningRecord(byte[] amtsetupId);
    }
}
