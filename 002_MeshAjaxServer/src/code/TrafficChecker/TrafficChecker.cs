using MeshAjaxServer.code.TrafficType;
using MeshInterface;
using MeshServersCommon.code.AccessRight.Model;

namespace MeshAjaxServer.code.TrafficChecker {
    /// <summary>
    /// Traffic passes when the endpoint group's policy allows its permission flag and the user's
    /// rights on the group include its feature. A passing AMT authenticate message is handed to the
    /// intercept, and the start of an AMT KVM or terminal session is audited.
    /// </summary>
    public class TrafficChecker : ITrafficChecker {
        public bool Valid { get; set; }

        public bool NeedToHandleAmtRedirectIntercept { get; set; }

        public bool DoAuditLogForSuccess { get; set; }

        public MeshTcpTunnelStream.TcpDisconnectCodes DisconnectCodes { get; set; }

        public void CheckHopTraffic(ITrafficType trafficType, uint groupPolicyFlags, AccessRights currentAccessRights) {
            Check(trafficType, groupPolicyFlags, currentAccessRights);
            NeedToHandleAmtRedirectIntercept = false;
            DoAuditLogForSuccess = false;
        }

        public void CheckTcpRelayDataTraffic(ITrafficType trafficType, uint groupPolicyFlags, AccessRights currentAccessRights) {
            Check(trafficType, groupPolicyFlags, currentAccessRights);
            NeedToHandleAmtRedirectIntercept = Valid && trafficType.FeatureType == AjaxTrafficTypes.AmtRedirectAuth;
            DoAuditLogForSuccess = Valid && (trafficType.FeatureType == AjaxTrafficTypes.AmtKvm || trafficType.FeatureType == AjaxTrafficTypes.AmtTerminal);
        }

        private void Check(ITrafficType trafficType, uint groupPolicyFlags, AccessRights currentAccessRights) {
            DisconnectCodes = MeshTcpTunnelStream.TcpDisconnectCodes.Unknown;
            Valid = false;
            if ((groupPolicyFlags & (uint)trafficType.PermissionFlag) == 0) {
                DisconnectCodes = MeshTcpTunnelStream.TcpDisconnectCodes.PolicyNotAllowed;
                return;
            }
            if (currentAccessRights == null || !HasFeatureRight(trafficType.FeatureType, currentAccessRights)) {
                DisconnectCodes = MeshTcpTunnelStream.TcpDisconnectCodes.AccessDenied;
                return;
            }
            Valid = true;
        }

        private static bool HasFeatureRight(AjaxTrafficTypes featureType, AccessRights rights) {
            switch (featureType) {
                case AjaxTrafficTypes.AmtKvm:
                case AjaxTrafficTypes.KvmInBand:
                    return rights.HasKvmAccess;
                case AjaxTrafficTypes.AmtTerminal:
                case AjaxTrafficTypes.TerminalInBand:
                    return rights.HasTerminalAccess;
                case AjaxTrafficTypes.FileExplore:
                case AjaxTrafficTypes.FileSearch:
                    return rights.HasFilesAccess;
                case AjaxTrafficTypes.Wmi:
                    return rights.HasWmiAccess;
                case AjaxTrafficTypes.AmtRedirectAuth:
                    // The authenticate message opens either an AMT KVM or an AMT terminal session.
                    return rights.HasKvmAccess || rights.HasTerminalAccess;
                case AjaxTrafficTypes.AmtWsmanForHwManageabilityTab:
                    return rights.HasHwManageabilityAccess;
                default:
                    // General traffic only needs some right on the group.
                    return true;
            }
        }
    }
}
