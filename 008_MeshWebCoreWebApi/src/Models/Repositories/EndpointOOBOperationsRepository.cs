/*
 * Carries out power commands on managed endpoints, one at a time or in batches. For each endpoint
 * it checks user rights and endpoint state through the AMT helper. It then either calls the power
 * manager directly (API path) or broadcasts a binary power message on the SwarmAlertBlast channel,
 * adding a CIRA pool boost when the endpoint has a CIRA connection. PowerOn on the non-API path
 * also sends Wake-on-LAN packets through the user's link leaders plus a WAN wake request, even
 * when AMT is unreachable. Batch methods sort each outcome into HTTP status groups, and all binary
 * messages use pooled writers from the utilities object.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Security;
using System.Threading.Tasks;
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
using MeshWebCore.WebApi.PermissionsValidators;
using MeshServersCommon.code.AccessRight.Model;
using EndpointIdDTO = MeshWebCore.WebApi.V12.Models.EndpointIdDTO;

namespace MeshWebCore.WebApi.Models.Repositories
{
    public class EndpointOOBOperationsRepository : IEndpointOOBOperationsRepository
    {
        private readonly IEmaUtils _emaUtils;
        private readonly IAmtHelper _amtHelper;

        private readonly IPowerManager _powerManager;
        private readonly IEndpointGroupManager _endpointGroupManager;

        public EndpointOOBOperationsRepository(IEmaUtils emaUtils, IAmtHelper amtHelper,
            IEndpointGroupManager endpointGroupManager = null,
            IPowerManager powerManager = null)
        {
            _emaUtils = emaUtils;
            _amtHelper = amtHelper;
            // When no manager is injected, a default instance is built here with null arguments.
            _endpointGroupManager = endpointGroupManager ?? new EndpointGroupManager(null);
            _powerManager = powerManager ?? new PowerManager(null, null, null,
                null, null, null);
        }

        public async Task<EndpointOpStatus> SendOutOfBandCommand(HttpRequestMessage httpRequestMessage,
            CallerUserInfo callerInfo, MeshPowerCommands powerCommand, EndpointIdDTO endpointDto,
            AccessRights targetAccessRights, bool useApi = false)
        {
            // One-to-many power-on means PowerOn through the non-API path. It is the only case
            // that keeps going after a failed endpoint check, so Wake-on-LAN can still be sent to
            // a machine whose AMT is unavailable.
            var isOneToManyPowerOnCommand = powerCommand == MeshPowerCommands.PowerOn && !useApi;
            var endpointIdBytes = _emaUtils.HexToByteArray(endpointDto.EndpointId);
            // The permission flag passed to the check is picked from the command; a command with
            // no flag passes null.
            var endpointOpStatus = await _amtHelper.CheckUserAndEndpointAsync(callerInfo.userId,
                endpointDto.EndpointId, targetAccessRights.ToInt(),
                GetTargetPolicy(powerCommand)).ConfigureAwait(false);
            // Example: PowerOn with useApi false and status NotRoutable passes this line, is
            // marked unreachable below, skips the AMT command and ends in Wake-on-LAN with
            // Success. The same status with useApi true is returned here at once.
            if (!isOneToManyPowerOnCommand && endpointOpStatus != EndpointOpStatus.Success) return endpointOpStatus;

            bool isAmtReachable;
            switch (endpointOpStatus)
            {
                case EndpointOpStatus.Success:
                    isAmtReachable = true;
                    break;
                case EndpointOpStatus.AmtNotPresent:
                case EndpointOpStatus.FwNotReady:
                case EndpointOpStatus.BadProvisioningState:
                case EndpointOpStatus.NotRoutable:
                    isAmtReachable = false;
                    break;
                // Any other failure, such as missing user access, is returned even for one-to-many
                // power-on.
                default:
                    return endpointOpStatus;
            }

            if (isAmtReachable)
            {
                // The returned code is read only on the API path; on the broadcast path it is
                // always OUT_OF_BAND_ACTION_FAILED and is ignored.
                var result =
                    SendPowerCommandOutOfBandOnly(callerInfo, endpointDto.EndpointId, endpointIdBytes, powerCommand, useApi);
                // The API path returns here, so it never sends the pool boost or Wake-on-LAN.
                if (useApi)
                    return GetStatusBasedOnPowerActionResult(result);

                // For endpoints with a CIRA connection, a pool boost follows the power message,
                // sent with an expected power state of -1.
                if (NodeManager.HasEndpointCiraConnection(endpointIdBytes))
                    SendCiraPoolBoost(endpointIdBytes, -1);
            }

            // Wake-on-LAN uses the endpoint info block the helper holds once the check above has
            // run.
            if (isOneToManyPowerOnCommand) SendWakeOnLanCommand(_amtHelper.EndpointInfoBlock, callerInfo.userId);
            // Success here means the messages were sent; nothing waits for the endpoint to change
            // state.
            return EndpointOpStatus.Success;
        }

        public async
            Task<Dictionary<HttpStatusCode, IEnumerable<EndpointIdDTO>>> SendOutOfBandBatchCommands(
                HttpRequestMessage httpRequestmessage,
                CallerUserInfo callerInfo, MeshPowerCommands powerCommand, IEnumerable<EndpointIdDTO> endpointIdList,
                bool singleOperation, AccessRights targetAccessRights)
        {
            var endpointsProcessed = new Dictionary<HttpStatusCode, IEnumerable<EndpointIdDTO>>();
            var endpointsAccepted = new List<EndpointIdDTO>();
            var endpointsForbidden = new List<EndpointIdDTO>();
            var endpointsBadRequest = new List<EndpointIdDTO>();
            var endpointsInternalServerError = new List<EndpointIdDTO>();
            // Endpoints are handled one after another, each awaited before the next. They always
            // take the non-API path, because useApi is left at its default.
            foreach (var endpointDTO in endpointIdList)
                switch (await SendOutOfBandCommand(httpRequestmessage, callerInfo, powerCommand, endpointDTO,
                    targetAccessRights).ConfigureAwait(false))
                {
                    case EndpointOpStatus.UserWithoutAccess:
                    case EndpointOpStatus.ServiceNotAllowed:
                        endpointsForbidden.Add(endpointDTO);
                        break;
                    case EndpointOpStatus.InternalServerError:
                        endpointsInternalServerError.Add(endpointDTO);
                        break;
                    // These statuses land here only for commands other than PowerOn, because a
                    // batch PowerOn turns them into Success.
                    case EndpointOpStatus.AmtNotPresent:
                    case EndpointOpStatus.FwNotReady:
                    case EndpointOpStatus.BadProvisioningState:
                    case EndpointOpStatus.NotRoutable:
                    case EndpointOpStatus.InvalidOpRequest:
                        endpointsBadRequest.Add(endpointDTO);
                        break;
                    case EndpointOpStatus.Success:
                        endpointsAccepted.Add(endpointDTO);
                        break;
                    // Any status not listed above is grouped with internal errors.
                    default:
                        endpointsInternalServerError.Add(endpointDTO);
                        break;
                }

            // All four groups are added even when empty, so callers can index every key without
            // checking.
            endpointsProcessed.Add(HttpStatusCode.Accepted, endpointsAccepted);
            endpointsProcessed.Add(HttpStatusCode.Forbidden, endpointsForbidden);
            endpointsProcessed.Add(HttpStatusCode.BadRequest, endpointsBadRequest);
            endpointsProcessed.Add(HttpStatusCode.InternalServerError, endpointsInternalServerError);
            return endpointsProcessed;
        }

        #region private
        #region at Endpoint level
        /// <summary>
        ///  Send to the MPS the request to perform the provided power action (on/off/etc)
        /// </summary>
        private AmtPowerStatesResultCode SendPowerCommandOutOfBandOnly(CallerUserInfo callerInfo, string endpointId,
            byte[] endpointIdBytes, MeshPowerCommands command, bool useApi)
        {
            // Starts as the failure code and is returned whenever the API call does not itself
            // return, including on every broadcast send.
            var backupResultCode = AmtPowerStatesResultCode.OUT_OF_BAND_ACTION_FAILED;
            if (useApi)
            {
                // A command with no matching AMT power state is refused before the power manager
                // is contacted.
                var targetState = new AMTPowerStatesResult().mapMeshPowerCommandsToAmtPowerStates(command);
                if (targetState == AmtPowerStates.Unknown)
                {
                    WebApiLogger.GetNLogger(callerInfo.userId)
                        .Debug("Power state change not supported.");
                    return AmtPowerStatesResultCode.OUT_OF_BAND_ACTION_FAILED;
                }

                try
                {
                    // Only VerificationException is caught and turned into REALM_CONFLICT; any
                    // other exception reaches the caller.
                    return _powerManager.ChangePowerState(callerInfo,
                        endpointId, endpointIdBytes, command, targetState);
                }
                catch (VerificationException)
                {
                    backupResultCode = AmtPowerStatesResultCode.REALM_CONFLICT;
                }
            }
            else
            {
                var writer = _emaUtils.GetBinaryWriter();
                // Layout: a 4-byte command id (little-endian, as BinaryWriter writes), a 2-byte
                // power command in network byte order, a 16-byte user GUID and a 32-byte endpoint
                // id, 54 bytes in all. Write throws if endpointIdBytes holds fewer than 32 bytes.
                writer.Write((int)MeshServerBlastType.POWERACTION);
                writer.Write(IPAddress.HostToNetworkOrder((short)command));
                writer.Write(callerInfo.userId.ToByteArray(), 0, 16);
                writer.Write(endpointIdBytes, 0, 32);
                // ToArray copies the bytes out before the writer goes back to the pool, so reusing
                // the writer cannot change a message already handed over.
                WebApiGlobalConfiguration.Singleton.MessageManager.SendMessage("SwarmAlertBlast",
                    ((MemoryStream)writer.BaseStream).ToArray());
                _emaUtils.RecycleBinaryWriter(writer);
            }

            return backupResultCode;
        }

        /// <summary>
        /// Broadcasts a CIRA pool boost for one endpoint; the only caller shown passes -1 as the
        /// expected power state.
        /// </summary>
        private void SendCiraPoolBoost(byte[] endpointId, int expectedPowerState)
        {
            var writer = _emaUtils.GetBinaryWriter();
            // A 4-byte command id, as for the power command. The message is 4 + 32 + 4 = 40 bytes.
            writer.Write((int)MeshServerBlastType.CIRAPOOLBOOST);
            writer.Write(endpointId, 0, 32);
            writer.Write(expectedPowerState);
            WebApiGlobalConfiguration.Singleton.MessageManager.SendMessage("SwarmAlertBlast",
                ((MemoryStream)writer.BaseStream).ToArray());
            _emaUtils.RecycleBinaryWriter(writer);
        }
        #endregion
        #region at Endpointst level
        /// <summary>
        /// Builds a 10-byte packet: a 2-byte type and a 2-byte length, both in network byte order,
        /// then the 6-byte MAC. The length field's value of 10 equals that total (2 + 2 + 6).
        /// </summary>
        private byte[] CreateWolMulticastPacket(LocalInterfaceStruct networInterface)
        {
            const short wolPacketType = 27;
            const short wolPacketLength = 10;
            var writer = _emaUtils.GetBinaryWriter();
            writer.Write(IPAddress.HostToNetworkOrder(wolPacketType));
            writer.Write(IPAddress.HostToNetworkOrder(wolPacketLength));
            // Write throws if Mac holds fewer than 6 bytes; the caller passes only interfaces
            // whose MAC is exactly 6 bytes.
            writer.Write(networInterface.Mac, 0, 6);
            var result = ((MemoryStream)writer.BaseStream).ToArray();
            _emaUtils.RecycleBinaryWriter(writer);
            return result;
        }

        /// <summary>
        ///Send a wan wake request
        /// </summary>
        /// <param name="endpointId"></param>
        private void SendWanWakeRequest(byte[] endpointId)
        {
            var writer = _emaUtils.GetBinaryWriter();
            // The message is a 4-byte command id followed by the 32-byte endpoint id, 36 bytes in
            // all.
            writer.Write((int)MeshServerBlastType.WANWAKE);
            writer.Write(endpointId, 0, 32);

            WebApiGlobalConfiguration.Singleton.MessageManager.SendMessage("SwarmAlertBlast",
                ((MemoryStream)writer.BaseStream).ToArray());

            _emaUtils.RecycleBinaryWriter(writer);
        }

        private void SendWakeOnLanCommand(NodeInfoBlock endpointInfo, Guid userId)
        {
            // Link leaders are looked up for the calling user, not for the endpoint.
            var linkLeaderList = _endpointGroupManager.GetPeerLinkLeadersByUserId(userId);
            // Without link leaders, or below without local interfaces, the method returns before
            // sending anything, including the WAN wake request.
            if (linkLeaderList == null || linkLeaderList.Count == 0)
            {
                WebApiLogger.GetNLogger(userId).Debug("Endpoint " + endpointInfo.NodeIdHex +
                                                      " hasn't any link leader.");
                return;
            }

            if (endpointInfo.LocalInterfaces == null || endpointInfo.LocalInterfaces.Length == 0)
            {
                WebApiLogger.GetNLogger(userId).Debug("Endpoint " + endpointInfo.NodeIdHex +
                                                      " hasn't any Local Interface.");
                return;
            }

            // Interfaces whose MAC is null or not exactly 6 bytes are skipped, so this list may
            // end up empty.
            var WOLPackets = new ArrayList();
            foreach (var networInterface in endpointInfo.LocalInterfaces)
                if (networInterface.Mac != null && networInterface.Mac.Length == 6)
                {
                    var WOLPacket = CreateWolMulticastPacket(networInterface);
                    WOLPackets.Add(WOLPacket);
                }

            //For each link leader send the forward request 
            foreach (var linkLeader in linkLeaderList)
            foreach (var WOLPacket in WOLPackets)
                try
                {
                    // Every packet goes to every link leader, addressed by the leader id in hex,
                    // so two leaders and three interfaces give six sends. A failed send is logged
                    // and the loops continue.
                    WebApiGlobalConfiguration.Singleton.MessageManager.SendMessage(_emaUtils.ByteArrayToHex(linkLeader),
                        (byte[])WOLPacket);
                }
                catch (Exception e)
                {
                    WebApiLogger.GetNLogger(userId).Debug(e,
                        "Failed to send Wake-On-Lan message for endpoint " + endpointInfo.NodeIdHex + ".");
                }

            //Send Wan Wake Request
            SendWanWakeRequest(endpointInfo.NodeID);

            // The WAN wake request just above is sent even when no packet was built or every send
            // failed.
            WebApiLogger.GetNLogger(userId).Debug("WOL sent to " + endpointInfo.NodeIdHex + ".");
        }

        #endregion
        #endregion

        #region newManageabilityAPI
        public async Task<EndpointOperationsList> ProcessOOBOEndpointsBatchRequest(HttpRequestMessage httpRequestmessage,
            CallerUserInfo callerInfo, MeshPowerCommands powerCommand,
            IEnumerable<EndpointIdDTO> endpointIdList, IEndpointOperationsPermissionsValidator permissionsValidator, 
            AccessRights targetAccessRights)
        {
            // Any exception, including a status group missing from the filter's dictionary, makes
            // the method return null rather than a partial list.
            var endpointsList = new EndpointOperationsList();
            try
            {
                // The filter splits the input by access. Only its Accepted group is sent commands;
                // its Forbidden, NotFound and BadRequest groups are reported as they are.
                var filteredEndpoints = await permissionsValidator.FilterOutInaccessibleAndNotFoundEndpoints(
                    callerInfo, endpointIdList, targetAccessRights);

                var processedFilteredEndpoints = await SendOutOfBandBatchCommands(httpRequestmessage, callerInfo,
                    powerCommand, filteredEndpoints[HttpStatusCode.Accepted], singleOperation: false,
                    targetAccessRights: targetAccessRights);

                endpointsList.Accepted = processedFilteredEndpoints[HttpStatusCode.Accepted].Cast<EndpointIdDTO>();
                // Forbidden and BadRequest join endpoints rejected by the filter with those
                // rejected when the command ran. For example, one endpoint filtered out plus two
                // that fail the check give three Forbidden.
                endpointsList.Forbidden =
                    filteredEndpoints[HttpStatusCode.Forbidden].Concat(
                        processedFilteredEndpoints[HttpStatusCode.Forbidden].Cast<EndpointIdDTO>());
                endpointsList.NotFound = filteredEndpoints[HttpStatusCode.NotFound];
                endpointsList.BadRequest =
                    filteredEndpoints[HttpStatusCode.BadRequest].Concat(
                        processedFilteredEndpoints[HttpStatusCode.BadRequest].Cast<EndpointIdDTO>());
                endpointsList.InternalServerError =
                    processedFilteredEndpoints[HttpStatusCode.InternalServerError].Cast<EndpointIdDTO>();
            }
            catch (Exception ex)
            {
                WebApiLogger.GetNLogger(callerInfo.userId).Error(ex,
                    "Unexpected failure for user " + callerInfo.userName + " executing endpoint power operation.");

                return null;
            }

            return endpointsList;
        }

        public async Task<EndpointOpStatus> ProcessOOBOEndpointRequest(HttpRequestMessage httpRequestMessage, 
            CallerUserInfo callerInfo, MeshPowerCommands powerCommand,
            EndpointIdDTO endpointDto, AccessRights targetAccessRights)
        {
            try
            {
                // Single requests take the API path, so the power manager's result decides the
                // status.
                return await SendOutOfBandCommand(httpRequestMessage, callerInfo, powerCommand, endpointDto, 
                    targetAccessRights, useApi: true).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                WebApiLogger.GetNLogger(callerInfo.userId).Error(ex,
                    "Unexpected failure for user " + callerInfo.userName + " executing endpoint power operation.");
            }

            // This line is reached only after an exception, which is logged above and reported as
            // InternalServerError.
            return EndpointOpStatus.InternalServerError;
        }

        private PolicyInfoBlock.WebServicePermissionFlags? GetTargetPolicy(MeshPowerCommands powerCommand)
        {
            // PowerOn needs Wakeup, the sleep and hibernate commands need Sleep, and the off,
            // cycle, bus-reset and boot-target commands need Reset. Any command not listed gets
            // null.
            switch(powerCommand)
            {
                case MeshPowerCommands.PowerOn:
                    return PolicyInfoBlock.WebServicePermissionFlags.Wakeup;
                case MeshPowerCommands.SleepLight:
                case MeshPowerCommands.SleepDeep:
                case MeshPowerCommands.Hibernate:
                    return PolicyInfoBlock.WebServicePermissionFlags.Sleep;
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
                    return PolicyInfoBlock.WebServicePermissionFlags.Reset;
                default:
                    return null;
            }
        }
        #endregion
        #region status
        /// <summary>
        /// Get Response Status depending on a power change request result
        /// </summary>
        /// <param name="resultCode"></param>
        /// <returns></returns>
        private EndpointOpStatus GetStatusBasedOnPowerActionResult(AmtPowerStatesResultCode resultCode)
        {
            // OUT_OF_BAND_ACTION_FAILED, returned for an unsupported target state, falls to the
            // default and becomes InternalServerError. A realm conflict caught from the power
            // manager becomes RealmConflict.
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
                default:
                    return EndpointOpStatus.InternalServerError;
            }
        }
        #endregion
    }
}
