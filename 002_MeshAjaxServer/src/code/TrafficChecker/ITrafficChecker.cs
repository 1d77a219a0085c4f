/*
 * Declares a checker that is given a traffic type, group policy flags and current access rights
 * for hop traffic or TCP relay data, and that exposes settable validity, disconnect code,
 * redirect-intercept and success-audit flags.
 */
using System.Security.Cryptography.X509Certificates;
using MeshAjaxServer.code.TrafficType;
using MeshInterface;
using MeshServersCommon.code;
using MeshServersCommon.code.AccessRight.Model;

namespace MeshAjaxServer.code.TrafficChecker {
    public interface ITrafficChecker {
        bool Valid { get; set; }

        bool NeedToHandleAmtRedirectIntercept {get; set;}

        bool DoAuditLogForSuccess {get; set;}

        MeshTcpTunnelStream.TcpDisconnectCodes DisconnectCodes { get; set; }

        void CheckHopTraffic(ITrafficType trafficType, uint groupPolicyFlags, AccessRights currentAccessRights);

        void CheckTcpRelayDataTraffic(ITrafficType trafficType, uint groupPolicyFlags, AccessRights currentAccessRights);
    }
}
