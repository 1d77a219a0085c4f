/*
 * Carries out power commands on endpoints through the out-of-band management channel, for one
 * endpoint or for a batch. SendOutOfBandCommand runs the caller-and-endpoint check through
 * _amtHelper and then takes one of two routes. With useApi set, as for single requests, it changes
 * the power state through the power manager; batch requests instead broadcast a binary
 * power-action message. For a batch PowerOn it also sends Wake-on-LAN packets through the user's
 * peer-link leaders. SendOutOfBandBatchCommands runs it for each endpoint in turn and sorts the
 * statuses into HTTP buckets, which ProcessOOBOEndpointsBatchRequest merges with the permissions
 * validator's results.
 */
using ManageabilityStack.AmtRemoteControl;
using MeshInterface;
using MeshServersCommon.code;
using MeshServersCommon.code.AccessRight.Manager;
using MeshServersCommon.code.DB.Managers;
using MeshWebCore.WebApi.Frameworks.AmtApiStack;
using static MeshWebCore.WebApi.Frameworks.AmtApiStack.DataModels.Endpoint;
using MeshWebCore.WebApi.Frameworks.AmtApiStack.Manager;
using MeshWebCore.WebApi.Helpers;
using MeshWebCore.WebApi.Loggers;
using MeshWebCore.WebApi.Models;
using MeshWebCore.WebApi.V13.PermissionsValidators;
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Security;
using System.Threading.Tasks;
using static MeshInterface.PolicyInfoBlock;
using EndpointIdDTO = MeshWebCore.WebApi.V12.Models.EndpointIdDTO;

namespace MeshWebCore.WebApi.V13.Models.Repositories
{
    /// <summary>
    /// All instance state is the four helpers set in the constructor; per-request results live in
    /// locals.
    /// </summary>
    public class EndpointOOBOperationsRepository : IEndpointOOBOperationsRepository
    {
        private readonly IEmaUtils _emaUtils;
        /// <summary>
        /// Runs the user-and-endpoint check and exposes EndpointInfoBlock, which
        /// SendOutOfBandCommand reads for the Wake-on-LAN fallback.
        /// </summary>
        private readonly IAmtHelper _amtHelper;
        private readonly IPowerManager _powerManager;
        private readonly IEndpointGroupManager _endpointGroupManager;

        /// <summary>
        /// Initializes a new instance of the <see cref="EndpointOOBOperationsRepository"/> class.
        /// </summary>
        public EndpointOOBOperationsRepository(IEmaUtils emaUtils, IAmtHelper amtHelper, IEndpointGroupManager endpointGroupManager = null, IPowerManager powerManager = null)
        {
            _emaUtils = emaUtils;
            _amtHelper = amtHelper;
            // The group and power managers fall back to new default instances when not supplied;
            // the EMA utilities and AMT helper are stored as given.
            _endpointGroupManager = endpointGroupManager ?? new EndpointGroupManager();
            _powerManager = powerManager ?? new PowerManager();
        }

        /// <summary>
        /// Returns the check status unchanged when it is not Success, except for bulk PowerOn. With
        /// useApi, the power manager's result code is mapped and returned at once, and the CIRA
        /// boost and Wake-on-LAN are skipped. Without it, the broadcast's return value is not read,
        /// and the method reports Success once the message is queued.
        /// </summary>
        public async Task<EndpointOpStatus> SendOutOfBandCommand(HttpRequestMessage httpRequestMessage,
            CallerUserInfo callerInfo, MeshPowerCommands powerCommand, EndpointIdDTO endpointDto, AccessRights targetAccessRights, bool useApi = false)
        {

            // Only bulk PowerOn may go on after a failed hardware check, because it can still
            // reach the machine through Wake-on-LAN.
            var isOneToManyPowerOnCommand = powerCommand == MeshPowerCommands.PowerOn && !useApi;
            byte[] endpointIdBytes = _emaUtils.HexToByteArray(endpointDto.EndpointId);

            // A null flag, as for AlertMessage, is passed on to the check unchanged.
            var targetPolicyFlag = GetTargetPolicy(powerCommand);

            var operationCheckStatus = await _amtHelper.CheckUserAndEndpointAsync
                (callerInfo.userId, endpointDto.EndpointId, targetAccessRights.ToInt(), targetPolicyFlag)
                .ConfigureAwait(false);

            // A bulk PowerOn whose check returns AmtNotPresent passes here, skips the AMT send
            // below, still gets Wake-on-LAN and returns Success. A bulk reboot with the same
            // status returns AmtNotPresent here.
            if (!isOneToManyPowerOnCommand && operationCheckStatus != EndpointOpStatus.Success) return operationCheckStatus;
            
            bool okToSendAmtCommand;
            switch (operationCheckStatus)
            {
                case EndpointOpStatus.Success:
                    okToSendAmtCommand = true;
                    break;
                case EndpointOpStatus.AmtNotPresent:
                case EndpointOpStatus.FwNotReady:
                case EndpointOpStatus.BadProvisioningState:
                case EndpointOpStatus.NotRoutable:
                    okToSendAmtCommand = false;
                    break;
                // Only bulk PowerOn reaches this switch with a failing status, so a status such as
                // UserWithoutAccess still stops it before anything is sent.
                default:
                    return operationCheckStatus;
            }

            if (okToSendAmtCommand)
            {
                var result = SendPowerCommandOutOfBandOnly(callerInfo,
                    endpointDto.EndpointId,
                    endpointIdBytes,
                    powerCommand,
                    useApi);

                if (useApi)
                {
                    return GetStatusBasedOnPowerActionResult(result);
                }

                // The pool boost goes only to endpoints with a CIRA connection and follows the
                // power-action broadcast; -1 is passed as the expected power state.
                if (NodeManager.HasEndpointCiraConnection(endpointIdBytes))
                    SendCiraPoolBoost(endpointIdBytes, -1);
            }

            // A bulk PowerOn whose check succeeded gets both the AMT broadcast and Wake-on-LAN.
            // The target node comes from _amtHelper.EndpointInfoBlock, not from endpointDto.
            if (isOneToManyPowerOnCommand) SendWakeOnLanCommand(_amtHelper.EndpointInfoBlock, callerInfo.userId);

            return EndpointOpStatus.Success;
        }

        /// <summary>
        /// Endpoints are processed one at a time, each awaited before the next. A status not listed
        /// in the switch puts the endpoint in the internal server error list.
        /// </summary>
        public async Task<Dictionary<HttpStatusCode, IEnumerable<EndpointIdDTO>>> SendOutOfBandBatchCommands(
            HttpRequestMessage httpRequestmessage, CallerUserInfo callerInfo,
            MeshPowerCommands powerCommand, IEnumerable<EndpointIdDTO> endpointIdList,
            bool singleOperation, AccessRights targetAccessRights)
        {
            Dictionary<HttpStatusCode, IEnumerable<EndpointIdDTO>> endpointsProcessed = new Dictionary<HttpStatusCode, IEnumerable<EndpointIdDTO>>();

            List<EndpointIdDTO> endpointsAccepted = new List<EndpointIdDTO>();
            List<EndpointIdDTO> endpointsForbidden = new List<EndpointIdDTO>();
            List<EndpointIdDTO> endpointsBadRequest = new List<EndpointIdDTO>();
            List<EndpointIdDTO> endpointsInternalServerError = new List<EndpointIdDTO>();

            foreach (EndpointIdDTO endpointDTO in endpointIdList)
            {
                // useApi stays false, so batch sends always broadcast, and PowerOn gets the
                // Wake-on-LAN fallback.
                EndpointOpStatus result =
                    await SendOutOfBandCommand(httpRequestmessage, callerInfo, powerCommand, endpointDTO, targetAccessRights)
                    .ConfigureAwait(false);
                // Firmware and reachability statuses, and InvalidOpRequest, count as BadRequest,
                // while access and policy refusals count as Forbidden. An exception thrown for one
                // endpoint is not caught here; it ends the loop and discards the results gathered
                // so far.
                switch (result)
                {
                    case EndpointOpStatus.UserWithoutAccess:
                    case EndpointOpStatus.ServiceNotAllowed:
                    {
                        endpointsForbidden.Add(endpointDTO);
                        break;
                    }
                    case EndpointOpStatus.InternalServerError:
                        {
                            endpointsInternalServerError.Add(endpointDTO);
                            break;
                        }
                    case EndpointOpStatus.AmtNotPresent:
                    case EndpointOpStatus.FwNotReady:
                    case EndpointOpStatus.BadProvisioningState:
                    case EndpointOpStatus.NotRoutable:
                    case EndpointOpStatus.InvalidOpRequest:
                        {
                            endpointsBadRequest.Add(endpointDTO);
                            break;
                        }
                    case EndpointOpStatus.Success:
                        {
                            endpointsAccepted.Add(endpointDTO);
                            break;
                        }
                    default:
                        {
                            endpointsInternalServerError.Add(endpointDTO);
                            break;
                        }
                }
            }

            // All four keys are always present, so ProcessOOBOEndpointsBatchRequest indexes them
            // without checks.
            endpointsProcessed.Add(HttpStatusCode.Accepted, endpointsAccepted);
            endpointsProcessed.Add(HttpStatusCode.Forbidden, endpointsForbidden);
            endpointsProcessed.Add(HttpStatusCode.BadRequest, endpointsBadRequest);
            endpointsProcessed.Add(HttpStatusCode.InternalServerError, endpointsInternalServerError);

            return endpointsProcessed;
        }

        /// <summary>
        /// With useApi, the command is mapped to an AMT power state and applied through the power
        /// manager, whose result code is returned. Without it, a blast message is queued and the
        /// status keeps its initial OUT_OF_BAND_ACTION_FAILED, which SendOutOfBandCommand does not
        /// read on that route.
        /// </summary>
        private AmtPowerStatesResultCode SendPowerCommandOutOfBandOnly(CallerUserInfo callerInfo, string endpointId, byte[] endpointIdBytes, MeshPowerCommands command, bool useApi)
        {
            AmtPowerStatesResultCode status = AmtPowerStatesResultCode.OUT_OF_BAND_ACTION_FAILED;

            if (useApi)
            {
                var powerState = new AMTPowerStatesResult().mapMeshPowerCommandsToAmtPowerStates(command);

                if (powerState == AmtPowerStates.Unknown)
                {
                    WebApiLogger.GetNLogger(callerInfo.userId).Debug("Power state change not supported.");
                    return AmtPowerStatesResultCode.OUT_OF_BAND_ACTION_FAILED;
                }

                try
                {
                    status = _powerManager.ChangePowerState(callerInfo, endpointId, endpointIdBytes, command, powerState);
                }
                catch (Exception e)
                {
                    // A VerificationException becomes REALM_CONFLICT. Any other exception is
                    // rethrown with its stack intact, and ProcessOOBOEndpointRequest turns it into
                    // InternalServerError.
                    if (e is VerificationException)
                        status = AmtPowerStatesResultCode.REALM_CONFLICT;
                    else
                        throw;
                }
            }
            else
            {
                BinaryWriter writer = _emaUtils.GetBinaryWriter();
                // The 54-byte payload is a 4-byte blast type in host order, the 2-byte command in
                // network order, the 16-byte user GUID and the first 32 bytes of the endpoint ID.
                // An ID shorter than 32 bytes makes Write throw.
                writer.Write((Int32)MeshServerBlastType.POWERACTION); // Command
                writer.Write(System.Net.IPAddress.HostToNetworkOrder((Int16)(int)command)); // MeshPowerCommands
                writer.Write(callerInfo.userId.ToByteArray(), 0, 16);
                writer.Write(endpointIdBytes, 0, 32);

                // Sent to the "SwarmAlertBlast" destination rather than to the endpoint itself,
                // unlike the in-band repository.
                WebApiGlobalConfiguration.Singleton.MessageManager.SendMessage("SwarmAlertBlast", (writer.BaseStream as MemoryStream).ToArray());
                _emaUtils.RecycleBinaryWriter(writer);
            }

            return status;
        }

        /// <summary>
        /// Queues a 40-byte blast: the 4-byte CIRAPOOLBOOST type, 32 bytes of endpoint ID and the
        /// 4-byte expected power state. Both integers are written in BinaryWriter's little-endian
        /// order without conversion.
        /// </summary>
        private void SendCiraPoolBoost(byte[] endpointId, int expectedPowerState)
        {
            BinaryWriter writer = _emaUtils.GetBinaryWriter();
            writer.Write((Int32)MeshServerBlastType.CIRAPOOLBOOST); // Command
            writer.Write(endpointId, 0, 32);
            writer.Write(expectedPowerState);

            WebApiGlobalConfiguration.Singleton.MessageManager.SendMessage("SwarmAlertBlast", (writer.BaseStream as MemoryStream).ToArray());
            _emaUtils.RecycleBinaryWriter(writer);
        }

        /// <summary>
        /// Builds a 10-byte message: two big-endian 2-byte fields followed by the 6-byte MAC, so
        /// the second field's value of 10 equals 2 + 2 + 6. The caller passes only interfaces whose
        /// MAC is exactly 6 bytes.
        /// </summary>
        private byte[] CreateWolMulticastPacket(LocalInterfaceStruct networInterface)
        {
            BinaryWriter writer = _emaUtils.GetBinaryWriter();
            writer.Write(IPAddress.HostToNetworkOrder((Int16)27)); // Command: wake-on-LAN trigger
            writer.Write(IPAddress.HostToNetworkOrder((Int16)10));
            writer.Write(networInterface.Mac, 0, 6);
            var res = (writer.BaseStream as MemoryStream).ToArray();
            _emaUtils.RecycleBinaryWriter(writer);
            return res;
        }

        /// <summary>
        /// Queues a 36-byte blast holding the WANWAKE type and the endpoint's 32-byte ID.
        /// </summary>
        private void SendWanWakeRequest(byte[] endpointId)
        {
            BinaryWriter writer = _emaUtils.GetBinaryWriter();
            writer.Write((Int32)MeshServerBlastType.WANWAKE); // Command
            writer.Write(endpointId, 0, 32);

            WebApiGlobalConfiguration.Singleton.MessageManager.SendMessage("SwarmAlertBlast", (writer.BaseStream as MemoryStream).ToArray());
            _emaUtils.RecycleBinaryWriter(writer);
        }

        /// <summary>
        /// Sends one packet per valid interface to every peer-link leader of the calling user, then
        /// a WAN wake request; 2 leaders and 3 interfaces with 6-byte MACs give 6 messages. With no
        /// leaders or no interfaces, it returns before sending anything, including the WAN request.
        /// If interfaces exist but none has a 6-byte MAC, no LAN packets go out, yet the WAN
        /// request is still sent.
        /// </summary>
        private void SendWakeOnLanCommand(NodeInfoBlock endpointInfo, Guid userId)
        {
            List<byte[]> peerLinkLeaders = _endpointGroupManager.GetPeerLinkLeadersByUserId(userId);
            if (peerLinkLeaders == null || peerLinkLeaders.Count == 0)
            {
                WebApiLogger.GetNLogger(userId).Debug("Endpoint " + endpointInfo.NodeIdHex + " hasn't any link leader.");
                return;
            }

            if (endpointInfo.LocalInterfaces == null || endpointInfo.LocalInterfaces.Length == 0)
            {
                WebApiLogger.GetNLogger(userId).Debug("Endpoint " + endpointInfo.NodeIdHex + " hasn't any Local Interface.");
                return;
            }

            var wolArray = new ArrayList();
            foreach (var item in endpointInfo.LocalInterfaces)
            {
                if (item.Mac != null && item.Mac.Length == 6)
                    wolArray.Add(CreateWolMulticastPacket(item));
            }

            foreach (var leader in peerLinkLeaders)
            {
                foreach (var packet in wolArray)
                {
                    try
                    {
                        // Leader IDs are held as bytes and converted to hex to serve as the
                        // destination. A failed send is logged at Debug, and the loops go on with
                        // the next packet.
                        WebApiGlobalConfiguration.Singleton.MessageManager.SendMessage(_emaUtils.ByteArrayToHex(leader), (byte[])packet);
                    }
                    catch (Exception ex)
                    {
                        WebApiLogger.GetNLogger(userId).Debug(ex, "Failed to send Wake-On-Lan message for endpoint " + endpointInfo.NodeIdHex + ".");
                    }
                }
            }

            SendWanWakeRequest(endpointInfo.NodeID);

            WebApiLogger.GetNLogger(userId).Debug("WOL sent to " + endpointInfo.NodeIdHex + ".");

        }

        /// <summary>
        /// The validator's Accepted endpoints go to SendOutOfBandBatchCommands with useApi off, and
        /// the buckets are then merged, with the validator's Forbidden and BadRequest entries
        /// first. Any exception is logged and makes the method return null instead of partial
        /// results, whether it comes from the validator, a single endpoint or an absent dictionary
        /// key.
        /// </summary>
        public async Task<EndpointOperationsList> ProcessOOBOEndpointsBatchRequest(HttpRequestMessage httpRequestmessage,
            CallerUserInfo callerInfo, MeshPowerCommands powerCommand, IEnumerable<EndpointIdDTO> endpointIdList,
            IEndpointOperationsPermissionsValidator permissionsValidator,
            AccessRights targetAccessRights)
        {
            var endpointsList = new EndpointOperationsList();

            try
            {
                var filteredEndpoints = await permissionsValidator
                    .FilterOutInaccessibleAndNotFoundEndpoints(callerInfo, endpointIdList, targetAccessRights);

                var operationResult = await SendOutOfBandBatchCommands(
                    httpRequestmessage, callerInfo, powerCommand, filteredEndpoints[HttpStatusCode.Accepted], false, targetAccessRights);

                endpointsList.Accepted = operationResult[HttpStatusCode.Accepted].Cast<EndpointIdDTO>();
                endpointsList.Forbidden = filteredEndpoints[HttpStatusCode.Forbidden].Concat(
                                                                                operationResult[HttpStatusCode.Forbidden].Cast<EndpointIdDTO>());
                endpointsList.NotFound = filteredEndpoints[HttpStatusCode.NotFound];
                endpointsList.BadRequest = filteredEndpoints[HttpStatusCode.BadRequest].Concat(
                                                                                operationResult[HttpStatusCode.BadRequest].Cast<EndpointIdDTO>());
                endpointsList.InternalServerError = operationResult[HttpStatusCode.InternalServerError].Cast<EndpointIdDTO>();
            }
            catch (Exception ex)
            {
                WebApiLogger.GetNLogger(callerInfo.userId).Error(ex,
                    "Unexpected failure for user " + callerInfo.userName + " executing endpoint power operation.");
                return null;
            }

            return endpointsList;
        }

        /// <summary>
        /// Single-endpoint route with useApi true: the power manager's result code decides the
        /// status, and PowerOn gets no Wake-on-LAN fallback. Exceptions become InternalServerError
        /// instead of propagating.
        /// </summary>
        public async Task<EndpointOpStatus> ProcessOOBOEndpointRequest(HttpRequestMessage httpRequestMessage,
            CallerUserInfo callerInfo, MeshPowerCommands powerCommand, EndpointIdDTO endpointDto, AccessRights targetAccessRights)
        {
            try
            {
                return await this.SendOutOfBandCommand(httpRequestMessage, callerInfo, powerCommand, endpointDto, targetAccessRights, true).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                WebApiLogger.GetNLogger(callerInfo.userId).Error(ex,
                    "Unexpected failure for user " + callerInfo.userName + " executing endpoint power operation.");
                return EndpointOpStatus.InternalServerError;
            }
        }

        /// <summary>
        /// Returns null for unlisted commands such as Alert. PowerOn needs Wakeup, while the sleep and hibernate
        /// commands need Sleep.
        /// </summary>
        private PolicyInfoBlock.WebServicePermissionFlags? GetTargetPolicy(MeshPowerCommands powerCommand)
        {
            switch (powerCommand)
            {
                case MeshPowerCommands.PowerOn:
                    return WebServicePermissionFlags.Wakeup;
                case MeshPowerCommands.SleepLight:
                case MeshPowerCommands.Hibernate:
                case MeshPowerCommands.SleepDeep:
                    return WebServicePermissionFlags.Sleep;
                case MeshPowerCommands.PowerOffSoftGraceful:
                case MeshPowerCommands.PowerCycleOffSoftGraceful:
                case MeshPowerCommands.PowerCycleOffHard:
                case MeshPowerCommands.PowerCycleOffSoft:
                case MeshPowerCommands.PowerOffHard:
                case MeshPowerCommands.PowerOffSoft:
                case MeshPowerCommands.PowerCycleToBios:
                case MeshPowerCommands.PowerOffHardGraceful:
                case MeshPowerCommands.MasterBusReset:
                case MeshPowerCommands.MasterBusResetGraceful:
                case MeshPowerCommands.PowerCycleOffHardGraceful:
                case MeshPowerCommands.PowerCycleToPxe:
                case MeshPowerCommands.PowerCycleToIderImgSol:
                case MeshPowerCommands.PowerCycleToIderIsoSol:
                    return WebServicePermissionFlags.Reset;
                default: return default(PolicyInfoBlock.WebServicePermissionFlags?);
            }
        }
        /// <summary>
        /// AMT_NOT_PRESENT and ERROR both become FwNotReady. OUT_OF_BAND_ACTION_FAILED, which is
        /// returned for an unmappable power state, falls to the default and becomes
        /// InternalServerError.
        /// </summary>
        private EndpointOpStatus GetStatusBasedOnPowerActionResult(AmtPowerStatesResultCode resultCode)
        {
            switch (resultCode)
            {
                case AmtPowerStatesResultCode.SUCCESSFUL:
                    return EndpointOpStatus.Success;
                case AmtPowerStatesResultCode.UNSUPPORTED:
                    return EndpointOpStatus.OpNotSupported;
                case AmtPowerStatesResultCode.AMT_NOT_PRESENT:
                case AmtPowerStatesResultCode.ERROR:
                    return EndpointOpStatus.FwNotReady;
                case AmtPowerStatesResultCode.REALM_CONFLICT:
                    return EndpointOpStatus.RealmConflict;
                case AmtPowerStatesResultCode.USER_CONSENT_REQUIRED:
                    return EndpointOpStatus.UserConsentRequired;
                default: return EndpointOpStatus.InternalServerError;

            }
        }
    }
}
