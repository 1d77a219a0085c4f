/*
 * Lists the traffic kinds and declares a classifier that inspects a slice of hop data or a TCP
 * relay buffer and exposes the matching feature type, permission flag and log action.
 */
using MeshInterface;
using MeshServersCommon;

namespace MeshAjaxServer.code.TrafficType {
    public enum AjaxTrafficTypes { General, AmtKvm, AmtRedirectAuth, AmtTerminal, AmtWsmanForHwManageabilityTab, FileExplore, FileSearch, KvmInBand, TerminalInBand, Wmi }
    public interface ITrafficType {
        AjaxTrafficTypes FeatureType { get; set; }
        PolicyInfoBlock.WebServicePermissionFlags PermissionFlag { get; set; }
        MeshDatabase.LogEventAction LogAction { get; set; }

        void IdentifyHopTraffic(byte[] originalData, int trafficOffset, int trafficLength);

        void IdentifyTcpRelayData(byte[] data);
    }
}
