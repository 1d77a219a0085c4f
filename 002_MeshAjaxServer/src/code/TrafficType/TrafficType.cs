using System;
using System.Net;
using System.Text;
using MeshInterface;
using MeshServersCommon;

namespace MeshAjaxServer.code.TrafficType {
    /// <summary>
    /// Names the feature a browser's tunnelled data belongs to. Intel AMT redirection traffic is told
    /// apart by its first message (start session for "KVMR" or "SOL ", authenticate session) and
    /// WS-Management by its request line; hop messages by their mesh block type. Anything else is
    /// general traffic.
    /// </summary>
    public class TrafficType : ITrafficType {
        private const byte AmtStartRedirectionSession = 0x10;
        private const byte AmtAuthenticateSession = 0x13;

        public AjaxTrafficTypes FeatureType { get; set; }
        public PolicyInfoBlock.WebServicePermissionFlags PermissionFlag { get; set; }
        public MeshDatabase.LogEventAction LogAction { get; set; }

        public void IdentifyHopTraffic(byte[] originalData, int trafficOffset, int trafficLength) {
            // The hop payload is a mesh block: 2 bytes of type then 2 bytes of length, network order.
            if (originalData != null && trafficLength >= 4 && trafficOffset >= 0 && trafficOffset + 2 <= originalData.Length) {
                var block = (ProtocolBlocks)IPAddress.NetworkToHostOrder((short)BitConverter.ToUInt16(originalData, trafficOffset));
                if (block == ProtocolBlocks.SEARCH) {
                    Set(AjaxTrafficTypes.FileSearch, PolicyInfoBlock.WebServicePermissionFlags.Files, MeshDatabase.LogEventAction.FileSearch);
                    return;
                }
                if (block == ProtocolBlocks.KVMINFO) {
                    Set(AjaxTrafficTypes.KvmInBand, PolicyInfoBlock.WebServicePermissionFlags.Kvm, MeshDatabase.LogEventAction.AjaxKVM);
                    return;
                }
            }
            Set(AjaxTrafficTypes.General, PolicyInfoBlock.WebServicePermissionFlags.Command, MeshDatabase.LogEventAction.NoAction);
        }

        public void IdentifyTcpRelayData(byte[] data) {
            if (data != null && data.Length >= 8 && data[0] == AmtStartRedirectionSession) {
                var protocol = Encoding.ASCII.GetString(data, 4, 4);
                if (protocol == "KVMR") {
                    Set(AjaxTrafficTypes.AmtKvm, PolicyInfoBlock.WebServicePermissionFlags.Kvm, MeshDatabase.LogEventAction.AjaxKVM);
                    return;
                }
                if (protocol == "SOL ") {
                    Set(AjaxTrafficTypes.AmtTerminal, PolicyInfoBlock.WebServicePermissionFlags.TcpRelay, MeshDatabase.LogEventAction.AjaxTerminal);
                    return;
                }
            }
            if (data != null && data.Length >= 4 && data[0] == AmtAuthenticateSession) {
                Set(AjaxTrafficTypes.AmtRedirectAuth, PolicyInfoBlock.WebServicePermissionFlags.TcpRelay, MeshDatabase.LogEventAction.NoAction);
                return;
            }
            if (data != null && data.Length >= 11 && Encoding.ASCII.GetString(data, 0, 11) == "POST /wsman") {
                Set(AjaxTrafficTypes.AmtWsmanForHwManageabilityTab, PolicyInfoBlock.WebServicePermissionFlags.Manage, MeshDatabase.LogEventAction.NoAction);
                return;
            }
            Set(AjaxTrafficTypes.General, PolicyInfoBlock.WebServicePermissionFlags.TcpRelay, MeshDatabase.LogEventAction.NoAction);
        }

        private void Set(AjaxTrafficTypes featureType, PolicyInfoBlock.WebServicePermissionFlags permissionFlag, MeshDatabase.LogEventAction logAction) {
            FeatureType = featureType;
            PermissionFlag = permissionFlag;
            LogAction = logAction;
        }
    }
}
