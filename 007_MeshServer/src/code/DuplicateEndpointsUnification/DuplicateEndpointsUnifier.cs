/*
 * Merges duplicate endpoint records that share one hardware id when an agent reports its node
 * info. PerformUnification checks the incoming id and uuid, loads the stored hwid and sibling
 * endpoint ids, and finds the first provisioning record among them. IUnificationMethods then sorts
 * the ids into the reporting agent endpoint, an optional AMT endpoint whose record is adopted, and
 * abandoned endpoints. The AMT endpoint's record is copied to the agent endpoint before the AMT
 * endpoint is deleted, and the abandoned endpoints are removed afterwards. All database work goes
 * through the injected IUnificationMethods.
 */
namespace MeshServer.code.DuplicateEndpointsUnification
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using MeshInterface;
    using MeshServersCommon.code.Manageability.AMT.Model;
    using static MeshServersCommon.SoftwareManager;

    public class DuplicateEndpointsUnifier : IDuplicateEndpointsUnifier
    {
        private readonly IUnificationMethods _unificationMethods;

        public DuplicateEndpointsUnifier(IUnificationMethods unificationMethods)
        {
            _unificationMethods = unificationMethods;
        }

        /// <summary>
        /// A uuid counts as empty when it is null, not exactly 16 bytes long, or all zeros.
        /// </summary>
        private static bool HwidIsNullOrEmpty(byte[] hwid)
        {
            if (hwid == null || hwid.Length != 16)
            {
                return true;
            }

            return !Array.Exists(hwid, x => x != 0);
        }

        private bool ByteArrayListIsNullOrEmpty(List<byte[]> byteArrayList)
        {
            if (byteArrayList == null || byteArrayList.Count == 0)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// True only when the list holds the incoming id alone, meaning no other endpoint shares
        /// the hardware id. A single entry that differs from the incoming id returns false, so
        /// processing continues.
        /// </summary>
        private static bool LessThanTwoEndpointIdsAreTiedToUuid(List<byte[]> endpointIdsTiedToUuid, byte[] incomingEndpointId)
        {
            return endpointIdsTiedToUuid.Count <= 1 && endpointIdsTiedToUuid.Exists(x => x.SequenceEqual(incomingEndpointId));
        }

        public void PerformUnification(NodeInfoBlock incomingNodeInfo)
        {
            if (incomingNodeInfo?.NodeID == null || HwidIsNullOrEmpty(incomingNodeInfo.MeInfo?.Uuid))
            {
                return;
            }

            var incomingEndpointId = incomingNodeInfo.NodeID;

            // The stored hwid and sibling ids come from the database, not from the incoming
            // message.
            var (hwid, endpointIdsTiedToUuid) = _unificationMethods.GetHwidAndEndpointIdsFromDb(incomingEndpointId);
            if (!hwid.HasValue || (hwid.HasValue && hwid.Value == Guid.Empty))
            {
                return;
            }

            if (ByteArrayListIsNullOrEmpty(endpointIdsTiedToUuid))
            {
                return;
            }

            if (LessThanTwoEndpointIdsAreTiedToUuid(endpointIdsTiedToUuid, incomingEndpointId))
            {
                return;
            }

            var (endpointIdOfProvisioningRecord, amtProvisioningRecord) = _unificationMethods.FindFirstProvisioningRecord(endpointIdsTiedToUuid);

            var (agentEndpoint, amtEndpoint, abandonedEndpoints) = _unificationMethods.SortDuplicates(incomingNodeInfo, amtProvisioningRecord, endpointIdOfProvisioningRecord, endpointIdsTiedToUuid);

            // An AMT endpoint is returned only when its record can be adopted. Its record must be
            // copied before StopManaging deletes that endpoint.
            if (amtEndpoint != null)
            {
                // The profile for the copied record comes from the provisioning record found
                // through the node's TrustedPolicy, and it may be null.
                var profileId = GetProfileIdAssociatedWithNodeInfo(incomingNodeInfo);
                _unificationMethods.CopyProvisioningRecord(amtEndpoint, agentEndpoint, profileId, MeshServersCommon.Manageability.AMT.Provision.AmtProvisioningKeyState.Completed);
                LogEvent(EventSeverity.Information, "Copied existing AMT provisioning record of AmtEndpoint: " + MeshUtils.BytesToHex(amtEndpoint) + " to AgentEndpoint: " + MeshUtils.BytesToHex(agentEndpoint));
                _unificationMethods.StopManaging(amtEndpoint);
                LogEvent(EventSeverity.Information, "Removed AmtEndpoint as a duplicate: " + MeshUtils.BytesToHex(amtEndpoint));
            }

            // Called even when the list is null or empty; the summary event below is logged only
            // for a non-empty list.
            _unificationMethods.StopManaging(abandonedEndpoints);

            if (abandonedEndpoints != null && abandonedEndpoints.Count > 0)
            {
                var abandonedEndpointsAsStrings = string.Join(", ", abandonedEndpoints.Select(MeshUtils.BytesToHex));
                var abandonedEndpointsSummaryEvent = $"Removed AbandonedEndpoints as duplicates: {abandonedEndpointsAsStrings}";
                LogEvent(EventSeverity.Information, abandonedEndpointsSummaryEvent);
            }
        }

        private int? GetProfileIdAssociatedWithNodeInfo(NodeInfoBlock nodeInfo)
        {
            if (nodeInfo == null)
            {
                return null;
            }
            var amtProvisioningRecord = _unificationMethods.GetAmtProvisioningRecord(nodeInfo.TrustedPolicy);
            if (amtProvisioningRecord == null)
            {
                return null;
            }
            return amtProvisioningRecord.ProfileId;
        }

        private void LogEvent(EventSeverity severity, string message)
        {
            // Logging is skipped silently when no central server instance exists.
            CentralServer.Server?.Debug(severity, message, null);
        }
    }
}
