/*
 * Sends power and alert commands to managed endpoints and sorts each requested endpoint into an
 * HTTP-status bucket. The in-band repository first filters the list through a permissions
 * validator using power-operation rights. It then looks up each node, checks its policy flags and
 * sends a small binary message addressed to the node's hex id through the shared message manager.
 * The out-of-band repository checks user and endpoint status through the AMT helper for each
 * endpoint. It then either calls the power manager (API path) or sends "SwarmAlertBlast" messages,
 * adding a CIRA pool boost and a Wake-on-LAN fan-out to peer link leaders where needed. The
 * Process methods merge the filter results with the per-command buckets, and unexpected exceptions
 * become null or InternalServerError.
 */
#region Using declarations

using MeshInterface;
using MeshServersCommon;
using MeshServersCommon.code;
using MeshWebCore.WebApi.Frameworks.AmtApiStack.Manager;
using MeshWebCore.WebApi.Loggers;
using MeshWebCore.WebApi.V12.PermissionsValidators;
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

#endregion

namespace MeshWebCore.WebApi.V12.Models.Repositories
{
    /// <summary>
    /// In-band commands reach the endpoint's own agent over its message channel, so they need node
    /// information and the TcpRelay policy flag rather than an AMT status check.
    /// </summary>
    public class EndpointIBOperationsRepository : IEndpointIBOperationsRepository
    {
        /// <summary>
        /// Created by the parameterless constructor; it turns hex endpoint ids into bytes and
        /// supplies the binary writers used to build messages.
        /// </summary>
        private IEmaUtils EmaUtils;
        /// <summary>
        /// Built with the false constructor argument and only HasPowerOperationsAccess set.
        /// ProcessIBOEndpointRequest therefore filters every in-band command, alert messages
        /// included, as a power operation.
        /// </summary>
        private readonly AccessRights _accessRightsWithPowerOperations = new AccessRights(false) { HasPowerOperationsAccess = true };

        public EndpointIBOperationsRepository()
        {
            EmaUtils = new EmaUtils();
        }
        /// <summary>
        /// Works through the endpoints in order and places each one in exactly one of four lists:
        /// Accepted, Forbidden, BadRequest or InternalServerError. An empty input gives four empty
        /// lists. A duplicate id is processed, and listed, once for each occurrence.
        /// httpRequestmessage is passed in but not read here.
        /// </summary>
        public Dictionary<HttpStatusCode, IEnumerable<EndpointIdDTO>> SendInbandCommands(HttpRequestMessage httpRequestmessage, WebApi.Helpers.CallerUserInfo callerInfo, MeshPowerCommands powerCommand, IEnumerable<EndpointIdDTO> endpointIdList, string alertMessage = null, int alertDuration = 10)
        {
            // The four keys are added only after the loop, so callers can index all of them
            // directly without checking that they exist.
            Dictionary<HttpStatusCode, IEnumerable<EndpointIdDTO>> endpointsProcessed = new Dictionary<HttpStatusCode, IEnumerable<EndpointIdDTO>>();
            List<EndpointIdDTO> endpointsAccepted = new List<EndpointIdDTO>();
            List<EndpointIdDTO> endpointsForbidden = new List<EndpointIdDTO>();
            List<EndpointIdDTO> endpointsBadRequest = new List<EndpointIdDTO>();
            List<EndpointIdDTO> endpointsInternalServerError = new List<EndpointIdDTO>();

            foreach (EndpointIdDTO endpointDTO in endpointIdList)
            {
                PolicyInfoBlock pib = null;
                NodeInfoBlock nib = null;
                string endpointId = endpointDTO.EndpointId;
                // The byte form is used for the node lookup and is passed to the send helpers. The
                // hex string addresses the message and appears in the logs.
                byte[] endpointIdBytes = EmaUtils.HexToByteArray(endpointId);

                // Checks run in a fixed order: node lookup first, then the TcpRelay flag, then the
                // command's own flag. A failed or partial lookup counts as a server error, because
                // neither block can be read without both.
                if (!WebTools.GetNodeInformation(endpointIdBytes, out pib, out nib) || nib == null || pib == null)
                {
                    endpointsInternalServerError.Add(endpointDTO);
                    WebApiLogger.GetNLogger(callerInfo.userId).Error("Unexpected failure calling WebTools.GetNodeInformation for node " + endpointId + ".");
                    continue;
                }
                else if (!pib.IsWebServiceAllowed(WebServicePermissionFlags.TcpRelay))
                {
                    endpointsForbidden.Add(endpointDTO);
                    WebApiLogger.GetNLogger(callerInfo.userId).Error("Request is not possible because TCPRELAY is disabled by Endpoint Group Policy for Endpoint " + endpointId + ".");
                    continue;
                }

                // Read only so that the log messages can name the machine.
                string machineName = nib.ComputerInfo.Name;
                // Declared inside the loop so that one endpoint's failure text cannot carry over
                // to the next; the send helper fills it by reference.
                string errorMessage = string.Empty;
                // The soft power cycle and soft power off need the Reset flag, SleepDeep and
                // Hibernate need the Sleep flag, and AlertMessage needs the Alert flag.
                switch (powerCommand)
                {
                    case MeshPowerCommands.PowerCycleOffSoftGraceful:
                        if (pib.IsWebServiceAllowed(WebServicePermissionFlags.Reset))
                        {
                            if (!SendPowerCommandInBandOnly(endpointIdBytes, endpointId, MeshPowerCommands.PowerCycleOffSoftGraceful, ref errorMessage))
                            {
                                endpointsInternalServerError.Add(endpointDTO);
                                WebApiLogger.GetNLogger(callerInfo.userId).Error("Unexpected failure sending in-band command to reboot " + machineName + " : " + errorMessage + ".");
                            }
                            else
                            {
                                endpointsAccepted.Add(endpointDTO);
                            }
                        }
                        else
                        {
                            endpointsForbidden.Add(endpointDTO);
                            WebApiLogger.GetNLogger(callerInfo.userId).Debug("Endpoint " + endpointId + " is not allowed to execute " + powerCommand.ToString() + " operation.");
                        }
                        break;
                    case MeshPowerCommands.SleepDeep:
                        if (pib.IsWebServiceAllowed(WebServicePermissionFlags.Sleep))
                        {
                            if (!SendPowerCommandInBandOnly(endpointIdBytes, endpointId, MeshPowerCommands.SleepDeep, ref errorMessage))
                            {
                                endpointsInternalServerError.Add(endpointDTO);
                                WebApiLogger.GetNLogger(callerInfo.userId).Error("Unexpected failure sending in-band command to sleep " + machineName + " : " + errorMessage + ".");
                            }
                            else
                            {
                                endpointsAccepted.Add(endpointDTO);
                            }
                        }
                        else
                        {
                            endpointsForbidden.Add(endpointDTO);
                            WebApiLogger.GetNLogger(callerInfo.userId).Debug("Endpoint " + endpointId + " is not allowed to execute " + powerCommand.ToString() + " operation.");
                        }
                        break;
                    case MeshPowerCommands.Hibernate:
                        if (pib.IsWebServiceAllowed(WebServicePermissionFlags.Sleep))
                        {
                            if (!SendPowerCommandInBandOnly(endpointIdBytes, endpointId, MeshPowerCommands.Hibernate, ref errorMessage))
                            {
                                endpointsInternalServerError.Add(endpointDTO);
                                WebApiLogger.GetNLogger(callerInfo.userId).Error("Unexpected failure sending in-band command to hibernate " + machineName + " : " + errorMessage + ".");
                            }
                            else
                            {
                                endpointsAccepted.Add(endpointDTO);
                            }
                        }
                        else
                        {
                            endpointsForbidden.Add(endpointDTO);
                            WebApiLogger.GetNLogger(callerInfo.userId).Debug("Endpoint " + endpointId + " is not allowed to execute " + powerCommand.ToString() + " operation.");
                        }
                        break;
                    case MeshPowerCommands.PowerOffSoftGraceful:
                        if (pib.IsWebServiceAllowed(WebServicePermissionFlags.Reset))
                        {
                            if (!SendPowerCommandInBandOnly(endpointIdBytes, endpointId, MeshPowerCommands.PowerOffSoftGraceful, ref errorMessage))
                            {
                                endpointsInternalServerError.Add(endpointDTO);
                                WebApiLogger.GetNLogger(callerInfo.userId).Error("Unexpected failure sending in-band command to shutdown " + machineName + " : " + errorMessage + ".");
                            }
                            else
                            {
                                endpointsAccepted.Add(endpointDTO);
                            }
                        }
                        else
                        {
                            endpointsForbidden.Add(endpointDTO);
                            WebApiLogger.GetNLogger(callerInfo.userId).Debug("Endpoint " + endpointId + " is not allowed to execute " + powerCommand.ToString() + " operation.");
                        }
                        break;
                    // Alerts skip the binary power message and go through
                    // WebTools.SendAlertCommandNoCheck with the caller's text and duration. The
                    // duration defaults to 10 and is logged as seconds; a null alertMessage is
                    // passed through unchanged.
                    case MeshPowerCommands.AlertMessage:
                        if (pib.IsWebServiceAllowed(WebServicePermissionFlags.Alert))
                        {
                            if (!WebTools.SendAlertCommandNoCheck(endpointIdBytes, endpointId, alertMessage, alertDuration))
                            {
                                endpointsInternalServerError.Add(endpointDTO);
                                WebApiLogger.GetNLogger(callerInfo.userId).Error($"Unexpected failure sending in-band command to alert {machineName} with message '{alertMessage}' and duration of {alertDuration} seconds.");
                            }
                            else
                            {
                                endpointsAccepted.Add(endpointDTO);
                            }
                        }
                        else
                        {
                            endpointsForbidden.Add(endpointDTO);
                            WebApiLogger.GetNLogger(callerInfo.userId).Debug("Endpoint " + endpointId + " is not allowed to execute " + powerCommand.ToString() + " operation.");
                        }
                        break;
                    // Any other command, for example PowerOn or SleepLight, lands in BadRequest.
                    // This happens only for endpoints that already passed the node lookup and the
                    // TcpRelay check; earlier failures keep their own bucket.
                    default:
                        endpointsBadRequest.Add(endpointDTO);
                        WebApiLogger.GetNLogger(callerInfo.userId).Error("Invalid inband operation requested for the endpoint " + machineName + ".");
                        break;
                }
            }

            endpointsProcessed.Add(HttpStatusCode.Accepted, endpointsAccepted);
            endpointsProcessed.Add(HttpStatusCode.Forbidden, endpointsForbidden);
            endpointsProcessed.Add(HttpStatusCode.BadRequest, endpointsBadRequest);
            endpointsProcessed.Add(HttpStatusCode.InternalServerError, endpointsInternalServerError);

            return endpointsProcessed;
        }

        /// <summary>
        /// Builds a 12-byte message and sends it to the node identified by nodeIdHex. NodeId is not
        /// written into the message; addressing comes from the hex id alone.
        /// </summary>
        private bool SendPowerCommandInBandOnly(byte[] NodeId, string nodeIdHex, MeshPowerCommands command, ref string errorMessage)
        {
            bool success = true;

            BinaryWriter writer = EmaUtils.GetBinaryWriter();
            // Each field is converted to network byte order. The layout is a 2-byte block type, a
            // 2-byte length, a 4-byte fixed value 9 and the 4-byte command code.
            writer.Write(IPAddress.HostToNetworkOrder((short)ProtocolBlocks.MESSAGE));
            // The length counts the whole message including this header: 2 + 2 + 4 + 4 = 12 bytes.
            writer.Write(IPAddress.HostToNetworkOrder((short)(2 + 2 + 4 + 4)));
            writer.Write(IPAddress.HostToNetworkOrder((int)9));
            writer.Write(IPAddress.HostToNetworkOrder((int)command));

            // The byte array is copied out of the writer's MemoryStream before the writer is
            // recycled, so later reuse of the writer cannot change the bytes already sent.
            WebApiGlobalConfiguration.Singleton.MessageManager.SendMessage(nodeIdHex, ((MemoryStream)writer.BaseStream).ToArray());
            EmaUtils.RecycleBinaryWriter(writer);

            return success;
        }

        /// <summary>
        /// Runs the permissions filter first, sends commands only to the endpoints it accepted, and
        /// then merges both results into one EndpointOperationsList. It returns null instead of a
        /// partial list if anything throws.
        /// </summary>
        public async Task<EndpointOperationsList> ProcessIBOEndpointRequest(HttpRequestMessage httpRequestmessage, WebApi.Helpers.CallerUserInfo callerInfo, MeshPowerCommands meshPowerCommand, IEnumerable<EndpointIdDTO> endpointIdList, IEndpointOperationsPermissionsValidator permissionsValidator, string alertMessage = null, int alertDuration = 10)
        {
            EndpointOperationsList endpointsList = new EndpointOperationsList();
            try
            {
                // The filter is expected to return Accepted, Forbidden, NotFound and BadRequest
                // keys. A missing key throws KeyNotFoundException below, which the catch turns
                // into null.
                var result = await permissionsValidator.FilterOutInaccessibleAndNotFoundEndpoints(callerInfo, endpointIdList, _accessRightsWithPowerOperations);

                // Only endpoints the caller may act on are sent commands; NotFound and the
                // filter's refusals bypass the send loop completely.
                Dictionary<HttpStatusCode, IEnumerable<EndpointIdDTO>> endpointsProcessed = SendInbandCommands(httpRequestmessage, callerInfo, meshPowerCommand, result[HttpStatusCode.Accepted], alertMessage, alertDuration);

                endpointsList.Accepted = endpointsProcessed[HttpStatusCode.Accepted];
                // Forbidden and BadRequest can come from both stages, so the two sources are
                // concatenated. NotFound comes only from the filter, and Accepted and
                // InternalServerError come only from the send stage.
                endpointsList.Forbidden = result[HttpStatusCode.Forbidden].Concat(endpointsProcessed[HttpStatusCode.Forbidden]);
                endpointsList.NotFound = result[HttpStatusCode.NotFound];
                endpointsList.BadRequest = result[HttpStatusCode.BadRequest].Concat(endpointsProcessed[HttpStatusCode.BadRequest]);
                endpointsList.InternalServerError = endpointsProcessed[HttpStatusCode.InternalServerError];
            }
            catch (Exception ex)
            {
                // Every exception, including one thrown inside SendInbandCommands, is logged
                // against the caller and ends in a null result.
                WebApiLogger.GetNLogger(callerInfo.userId).Error(ex, "Unexpected failure for user " + callerInfo.userName + " executing endpoint/node alert operation.");
                return null;
            }
            return endpointsList;
        }
    }

    /// <summary>
    /// Out-of-band commands go through AMT status checks and then either through the power manager
    /// or through broadcast server messages. PowerOn can also trigger Wake-on-LAN through peer link
    /// leaders.
    /// </summary>
    public class EndpointOOBOperationsRepository : IEndpointOOBOperationsRepository
    {
        private readonly IEmaUtils _emaUtils;
        private readonly Frameworks.AmtApiStack.IAmtHelper _amtHelper;
        private readonly Frameworks.AmtApiStack.Manager.IPowerManager _powerManager;
        private readonly MeshServersCommon.code.AccessRight.Manager.IEndpointGroupManager _endpointGroupManager;

        /// <summary>
        /// emaUtils and amtHelper are required. The group manager and power manager fall back to
        /// new default instances when null, which lets callers supply their own instances in their
        /// place.
        /// </summary>
        public EndpointOOBOperationsRepository(
            IEmaUtils emaUtils,
            Frameworks.AmtApiStack.IAmtHelper amtHelper,
            MeshServersCommon.code.AccessRight.Manager.IEndpointGroupManager endpointGroupManager = null,
            Frameworks.AmtApiStack.Manager.IPowerManager powerManager = null)
        {
            _emaUtils = emaUtils;
            _amtHelper = amtHelper;
            _endpointGroupManager = endpointGroupManager ?? new MeshServersCommon.code.AccessRight.Manager.EndpointGroupManager();
            _powerManager = powerManager ?? new PowerManager();
        }

        /// <summary>
        /// Returns a single status for one endpoint. With useApi set, the result reflects the power
        /// manager's answer. Without it, the status comes from the check alone and any message send
        /// counts as Success.
        /// </summary>
        public async Task<Frameworks.AmtApiStack.DataModels.Endpoint.EndpointOpStatus> SendOutOfBandCommand(HttpRequestMessage httpRequestMessage, WebApi.Helpers.CallerUserInfo callerInfo, MeshPowerCommands powerCommand, EndpointIdDTO endpointDto, AccessRights targetAccessRights, bool useApi = false)
        {
            // Only PowerOn on the non-API path is one-to-many: it goes through the shared
            // message channel and also sends Wake-on-LAN. With useApi set, PowerOn takes the
            // single-endpoint path like every other command.
            bool isOneToManyPowerOnCommand = powerCommand == MeshPowerCommands.PowerOn && !useApi;
            // Converted once; the bytes are reused for the power message, the CIRA connection
            // lookup and the pool boost.
            byte[] endpointIdBytes = _emaUtils.HexToByteArray(endpointDto.EndpointId);
            // Commands with no mapped flag, such as AlertMessage, pass a null policy to the check.
            WebServicePermissionFlags? targetPolicy = GetTargetPolicy(powerCommand);
            // The helper's EndpointInfoBlock is read later for Wake-on-LAN, so this check must run
            // before SendWakeOnLanCommand.
            var statusResult = await _amtHelper.CheckUserAndEndpointAsync(callerInfo.userId, endpointDto.EndpointId, targetAccessRights.ToInt(), targetPolicy).ConfigureAwait(false);

            // Any command other than one-to-many PowerOn stops at a failed check and returns that
            // status unchanged. Only non-API PowerOn goes on to the switch with a non-Success
            // status.
            if (!isOneToManyPowerOnCommand && (statusResult != Frameworks.AmtApiStack.DataModels.Endpoint.EndpointOpStatus.Success))
            {
                return statusResult;
            }

            bool acceptableStatus;
            // For one-to-many PowerOn, the four listed statuses still allow Wake-on-LAN but skip
            // the out-of-band power message. Example: PowerOn with NotRoutable sets
            // acceptableStatus false, sends only WOL and returns Success.
            switch (statusResult)
            {
                case Frameworks.AmtApiStack.DataModels.Endpoint.EndpointOpStatus.Success:
                    acceptableStatus = true;
                    break;
                case Frameworks.AmtApiStack.DataModels.Endpoint.EndpointOpStatus.AmtNotPresent:
                case Frameworks.AmtApiStack.DataModels.Endpoint.EndpointOpStatus.FwNotReady:
                case Frameworks.AmtApiStack.DataModels.Endpoint.EndpointOpStatus.BadProvisioningState:
                case Frameworks.AmtApiStack.DataModels.Endpoint.EndpointOpStatus.NotRoutable:
                    acceptableStatus = false;
                    break;
                // Other failures, such as UserWithoutAccess, end PowerOn as well, so no wake
                // packets go out for them.
                default:
                    return statusResult;
            }

            if (acceptableStatus)
            {
                // Reached only when the check returned Success.
                ManageabilityStack.AmtRemoteControl.AmtPowerStatesResultCode amtCommandResultCode = SendPowerCommandOutOfBandOnly(callerInfo, endpointDto.EndpointId, endpointIdBytes, powerCommand, useApi);

                // The API path returns the mapped power result at once, so it never sends a CIRA
                // boost or Wake-on-LAN.
                if (useApi)
                {
                    return GetStatusBasedOnPowerActionResult(amtCommandResultCode);
                }
                else if (MeshServersCommon.code.DB.Managers.NodeManager.HasEndpointCiraConnection(endpointIdBytes))
                {
                    // Sent only when the endpoint has a CIRA connection, with -1 as the expected
                    // power state.
                    SendCiraPoolBoost(endpointIdBytes, -1);
                }
            }

            if (isOneToManyPowerOnCommand)
            {
                // Runs for non-API PowerOn both after a successful power message and when the
                // status made AMT unusable.
                SendWakeOnLanCommand(_amtHelper.EndpointInfoBlock, callerInfo.userId);
            }

            // Reached only on the non-API path or on the one-to-many PowerOn path, both of which
            // report Success regardless of delivery.
            return Frameworks.AmtApiStack.DataModels.Endpoint.EndpointOpStatus.Success;
        }

        /// <summary>
        /// Handles the endpoints one after another, each awaited before the next, and buckets them
        /// by the returned status. useApi is left at its default of false. singleOperation is not
        /// read here.
        /// </summary>
        public async Task<Dictionary<HttpStatusCode, IEnumerable<EndpointIdDTO>>> SendOutOfBandBatchCommands(HttpRequestMessage httpRequestmessage, WebApi.Helpers.CallerUserInfo callerInfo, MeshPowerCommands powerCommand, IEnumerable<EndpointIdDTO> endpointIdList, bool singleOperation, AccessRights targetAccessRights)
        {
            Dictionary<HttpStatusCode, IEnumerable<EndpointIdDTO>> endpointsProcessed = new Dictionary<HttpStatusCode, IEnumerable<EndpointIdDTO>>();
            List<EndpointIdDTO> endpointsAccepted = new List<EndpointIdDTO>();
            List<EndpointIdDTO> endpointsForbidden = new List<EndpointIdDTO>();
            List<EndpointIdDTO> endpointsBadRequest = new List<EndpointIdDTO>();
            List<EndpointIdDTO> endpointsInternalServerError = new List<EndpointIdDTO>();

            foreach (EndpointIdDTO endpointDTO in endpointIdList)
            {
                // Endpoints are handled one at a time, each awaited before the next. useApi is
                // left false, so PowerOn here takes the one-to-many path with Wake-on-LAN.
                var status = await SendOutOfBandCommand(httpRequestmessage, callerInfo, powerCommand, endpointDTO, targetAccessRights).ConfigureAwait(false);

                // Statuses missing from these cases, such as FwNotReady or OpNotSupported, place
                // the endpoint in none of the four lists.
                switch (status)
                {
                    case Frameworks.AmtApiStack.DataModels.Endpoint.EndpointOpStatus.UserWithoutAccess:
                    case Frameworks.AmtApiStack.DataModels.Endpoint.EndpointOpStatus.ServiceNotAllowed:
                        endpointsForbidden.Add(endpointDTO);
                        break;
                    case Frameworks.AmtApiStack.DataModels.Endpoint.EndpointOpStatus.InternalServerError:
                        endpointsInternalServerError.Add(endpointDTO);
                        break;
                    case Frameworks.AmtApiStack.DataModels.Endpoint.EndpointOpStatus.AmtNotPresent:
                    case Frameworks.AmtApiStack.DataModels.Endpoint.EndpointOpStatus.BadProvisioningState:
                    case Frameworks.AmtApiStack.DataModels.Endpoint.EndpointOpStatus.NotRoutable:
                    case Frameworks.AmtApiStack.DataModels.Endpoint.EndpointOpStatus.InvalidOpRequest:
                        endpointsBadRequest.Add(endpointDTO);
                        break;
                    case Frameworks.AmtApiStack.DataModels.Endpoint.EndpointOpStatus.Success:
                        endpointsAccepted.Add(endpointDTO);
                        break;
                }
            }
            endpointsProcessed.Add(HttpStatusCode.Accepted, endpointsAccepted);
            endpointsProcessed.Add(HttpStatusCode.Forbidden, endpointsForbidden);
            endpointsProcessed.Add(HttpStatusCode.BadRequest, endpointsBadRequest);
            endpointsProcessed.Add(HttpStatusCode.InternalServerError, endpointsInternalServerError);

            return endpointsProcessed;
        }

        /// <summary>
        /// Starts from OUT_OF_BAND_ACTION_FAILED. That value is returned on the non-API path and
        /// whenever the API path does not return from the power manager.
        /// </summary>
        private ManageabilityStack.AmtRemoteControl.AmtPowerStatesResultCode SendPowerCommandOutOfBandOnly(WebApi.Helpers.CallerUserInfo callerInfo, string endpointId, byte[] endpointIdBytes, MeshPowerCommands command, bool useApi)
        {
            ManageabilityStack.AmtRemoteControl.AmtPowerStatesResultCode result = ManageabilityStack.AmtRemoteControl.AmtPowerStatesResultCode.OUT_OF_BAND_ACTION_FAILED;

            // The API path maps the mesh command to an AMT power state and asks the power manager
            // to apply it, returning its result code directly.
            if (useApi)
            {
                AMTPowerStatesResult amtHelper = new AMTPowerStatesResult();
                AmtPowerStates powerState = amtHelper.mapMeshPowerCommandsToAmtPowerStates(command);
                // Commands with no AMT equivalent are refused here, before any call to the power
                // manager; GetStatusBasedOnPowerActionResult later maps this code to
                // InternalServerError.
                if (powerState == AmtPowerStates.Unknown)
                {
                    WebApiLogger.GetNLogger(callerInfo.userId).Debug("Power state change not supported.");
                    return ManageabilityStack.AmtRemoteControl.AmtPowerStatesResultCode.OUT_OF_BAND_ACTION_FAILED;
                }

                try
                {
                    return _powerManager.ChangePowerState(callerInfo, endpointId, endpointIdBytes, command, powerState);
                }
                catch (Exception ex)
                {
                    // Only a VerificationException is converted, into REALM_CONFLICT. Every other
                    // exception is rethrown to the caller, and ProcessOOBOEndpointRequest reports
                    // it as InternalServerError.
                    if (ex is VerificationException)
                    {
                        result = ManageabilityStack.AmtRemoteControl.AmtPowerStatesResultCode.REALM_CONFLICT;
                    }
                    else
                    {
                        throw;
                    }
                }
            }
            else
            {
                // The broadcast message is 54 bytes: a 4-byte blast type in host order, a 2-byte
                // command in network order, the 16-byte caller Guid and exactly 32 bytes of
                // endpoint id.
                BinaryWriter writer = _emaUtils.GetBinaryWriter();
                writer.Write((int)MeshServerBlastType.POWERACTION);
                writer.Write(IPAddress.HostToNetworkOrder((short)command));
                writer.Write(callerInfo.userId.ToByteArray(), 0, 16);
                // BinaryWriter.Write with a count of 32 throws ArgumentException if the id array
                // is shorter than 32 bytes.
                writer.Write(endpointIdBytes, 0, 32);
                // Addressed to "SwarmAlertBlast" instead of the endpoint, so delivery is not
                // confirmed and the initial result value is returned.
                WebApiGlobalConfiguration.Singleton.MessageManager.SendMessage("SwarmAlertBlast", ((MemoryStream)writer.BaseStream).ToArray());
                _emaUtils.RecycleBinaryWriter(writer);
            }

            return result;
        }

        /// <summary>
        /// Builds a 40-byte blast: a 4-byte type, the 32-byte endpoint id and a 4-byte expected
        /// power state, all sent without byte-order conversion.
        /// </summary>
        private void SendCiraPoolBoost(byte[] endpointId, int expectedPowerState)
        {
            BinaryWriter writer = _emaUtils.GetBinaryWriter();
            writer.Write((int)MeshServerBlastType.CIRAPOOLBOOST);
            writer.Write(endpointId, 0, 32);
            writer.Write(expectedPowerState);

            WebApiGlobalConfiguration.Singleton.MessageManager.SendMessage("SwarmAlertBlast", ((MemoryStream)writer.BaseStream).ToArray());

            _emaUtils.RecycleBinaryWriter(writer);
        }

        /// <summary>
        /// Builds one 10-byte packet per interface: packet type 27, then length and the 6-byte MAC,
        /// with the header fields in network byte order.
        /// </summary>
        private byte[] CreateWolMulticastPacket(LocalInterfaceStruct networInterface)
        {
            BinaryWriter writer = _emaUtils.GetBinaryWriter();
            writer.Write(IPAddress.HostToNetworkOrder((short)27)); // Wake-on-LAN packet type
            // The length covers the header plus the MAC: 2 + 2 + 6 = 10 bytes.
            writer.Write(IPAddress.HostToNetworkOrder((short)(2 + 2 + 6)));
            writer.Write(networInterface.Mac, 0, 6);

            var result = ((MemoryStream)writer.BaseStream).ToArray();
            _emaUtils.RecycleBinaryWriter(writer);

            return result;
        }

        /// <summary>
        /// Builds a 36-byte blast made of a 4-byte type followed by exactly 32 bytes of endpoint
        /// id, sent to "SwarmAlertBlast".
        /// </summary>
        private void SendWanWakeRequest(byte[] endpointId)
        {
            BinaryWriter writer = _emaUtils.GetBinaryWriter();
            writer.Write((int)MeshServerBlastType.WANWAKE);
            writer.Write(endpointId, 0, 32);
            WebApiGlobalConfiguration.Singleton.MessageManager.SendMessage("SwarmAlertBlast", ((MemoryStream)writer.BaseStream).ToArray());
            _emaUtils.RecycleBinaryWriter(writer);
        }

        /// <summary>
        /// Sends one LAN wake packet per valid MAC to each peer link leader of the caller, then one
        /// WAN wake request for the endpoint. The leaders are looked up by user, not by endpoint.
        /// </summary>
        private void SendWakeOnLanCommand(NodeInfoBlock endpointInfo, Guid userId)
        {
            // Get list of leaders
            List<byte[]> leaders = _endpointGroupManager.GetPeerLinkLeadersByUserId(userId);
            // With no leaders the method returns early, so no WAN wake request is sent either.
            if ((leaders == null) || (leaders.Count == 0))
            {
                WebApiLogger.GetNLogger(userId).Debug("Endpoint " + endpointInfo.NodeIdHex + " hasn't any link leader.");
                return;
            }

            // Get a list of all OS interfaces with valid HW MAC addresses.
            if ((endpointInfo.LocalInterfaces == null) || (endpointInfo.LocalInterfaces.Length == 0))
            {
                // Missing interfaces also end the method before the WAN wake request.
                WebApiLogger.GetNLogger(userId).Debug("Endpoint " + endpointInfo.NodeIdHex + " hasn't any Local Interface.");
                return;
            }
            // Interfaces without a 6-byte MAC are skipped. If every interface is skipped, no LAN
            // packets go out but the WAN wake request is still sent.
            ArrayList networkInterfaces = new ArrayList();
            foreach (LocalInterfaceStruct networInterface in endpointInfo.LocalInterfaces)
            {
                // We need a valid 6 byte MAC address to send this packet.
                if ((networInterface.Mac != null) && (networInterface.Mac.Length == 6))
                {
                    networkInterfaces.Add(CreateWolMulticastPacket(networInterface));
                }
            }

            // Send wake on LAN packets to the specified leaders.
            foreach (byte[] leaderId in leaders)
            {
                // Every packet goes to every leader. For example, 2 leaders and 3 valid MACs give
                // 6 messages, followed by one WAN wake request.
                foreach (byte[] p in networkInterfaces)
                {
                    try
                    {
                        // A failed send is logged at debug level and the loops continue, so one
                        // unreachable leader does not stop the others or the WAN request.
                        WebApiGlobalConfiguration.Singleton.MessageManager.SendMessage(_emaUtils.ByteArrayToHex(leaderId), p);
                    }
                    catch (Exception ex)
                    {
                        WebApiLogger.GetNLogger(userId).Debug(ex, "Failed to send Wake-On-Lan message for endpoint " + endpointInfo.NodeIdHex + ".");
                    }
                }
            }

            // Send a WAN Wake Request.
            SendWanWakeRequest(endpointInfo.NodeID);

            WebApiLogger.GetNLogger(userId).Debug("WOL sent to " + endpointInfo.NodeIdHex + ".");
        }

        /// <summary>
        /// Filters with the caller-supplied target rights, then runs the batch sender on the
        /// accepted endpoints and merges both results. It returns null if anything throws,
        /// including a missing dictionary key.
        /// </summary>
        public async Task<EndpointOperationsList> ProcessOOBOEndpointsBatchRequest(
            HttpRequestMessage httpRequestmessage,
            WebApi.Helpers.CallerUserInfo callerInfo,
            MeshPowerCommands powerCommand,
            IEnumerable<EndpointIdDTO> endpointIdList,
            IEndpointOperationsPermissionsValidator permissionsValidator,
            AccessRights targetAccessRights)
        {
            EndpointOperationsList endpointsList = new EndpointOperationsList();
            Dictionary<HttpStatusCode, IEnumerable<EndpointIdDTO>> filteredEndpoints;
            try
            {
                filteredEndpoints = await permissionsValidator.FilterOutInaccessibleAndNotFoundEndpoints(callerInfo, endpointIdList, targetAccessRights);
                // Only the filter's Accepted endpoints are sent; NotFound and the filter's
                // refusals never reach SendOutOfBandCommand.
                Dictionary <HttpStatusCode, IEnumerable<EndpointIdDTO>> endpointsProcessed = await SendOutOfBandBatchCommands(httpRequestmessage, callerInfo, powerCommand, filteredEndpoints[HttpStatusCode.Accepted], false, targetAccessRights);

                // Forbidden and BadRequest are concatenated from both stages, while NotFound comes
                // only from the filter.
                endpointsList.Accepted = endpointsProcessed[HttpStatusCode.Accepted].Cast<EndpointIdDTO>();
                endpointsList.Forbidden = filteredEndpoints[HttpStatusCode.Forbidden].Concat(endpointsProcessed[HttpStatusCode.Forbidden].Cast<EndpointIdDTO>());
                endpointsList.NotFound = filteredEndpoints[HttpStatusCode.NotFound];
                endpointsList.BadRequest = filteredEndpoints[HttpStatusCode.BadRequest].Concat(endpointsProcessed[HttpStatusCode.BadRequest].Cast<EndpointIdDTO>());
                endpointsList.InternalServerError = endpointsProcessed[HttpStatusCode.InternalServerError].Cast<EndpointIdDTO>();
            }
            catch (Exception ex)
            {
                // The whole batch fails to null instead of returning the buckets already filled.
                WebApiLogger.GetNLogger(callerInfo.userId).Error(ex, "Unexpected failure for user " + callerInfo.userName + " executing endpoint power operation.");
                return null;
            }
            return endpointsList;
        }

        /// <summary>
        /// Handles a single endpoint through the API path, so PowerOn uses the power manager here
        /// and sends no Wake-on-LAN.
        /// </summary>
        public async Task<Frameworks.AmtApiStack.DataModels.Endpoint.EndpointOpStatus> ProcessOOBOEndpointRequest(
            HttpRequestMessage httpRequestMessage,
            WebApi.Helpers.CallerUserInfo callerInfo,
            MeshPowerCommands powerCommand,
            EndpointIdDTO endpointDto,
            AccessRights targetAccessRights)
        {
            try
            {
                return await SendOutOfBandCommand(httpRequestMessage, callerInfo, powerCommand, endpointDto, targetAccessRights, true).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                WebApiLogger.GetNLogger(callerInfo.userId).Error(ex, "Unexpected failure for user " + callerInfo.userName + " executing endpoint power operation.");
                // Exceptions, including those rethrown by SendPowerCommandOutOfBandOnly, become
                // InternalServerError instead of propagating.
                return Frameworks.AmtApiStack.DataModels.Endpoint.EndpointOpStatus.InternalServerError;
            }
        }

        /// <summary>
        /// Chooses the policy flag that the endpoint check must find for the command: Wakeup for
        /// power-on, Sleep for the sleep states and Reset for the power-off, cycle and reset
        /// commands.
        /// </summary>
        private WebServicePermissionFlags? GetTargetPolicy(MeshPowerCommands powerCommand)
        {
            switch (powerCommand)
            {
                // Power-on needs the Wakeup policy flag, not a power-change flag.
                case MeshPowerCommands.PowerOn:
                    return WebServicePermissionFlags.Wakeup;
                case MeshPowerCommands.SleepLight:
                case MeshPowerCommands.SleepDeep:
                case MeshPowerCommands.Hibernate:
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

                    return WebServicePermissionFlags.Reset;
                // Any unlisted command, such as AlertMessage, requires no specific policy flag.
                default:
                    return null;
            }
        }

        /// <summary>
        /// Turns the power manager's result code into the endpoint status returned to API callers.
        /// Both AMT_NOT_PRESENT and ERROR are reported as FwNotReady.
        /// </summary>
        private Frameworks.AmtApiStack.DataModels.Endpoint.EndpointOpStatus GetStatusBasedOnPowerActionResult(ManageabilityStack.AmtRemoteControl.AmtPowerStatesResultCode resultCode)
        {
            switch (resultCode)
            {
                case ManageabilityStack.AmtRemoteControl.AmtPowerStatesResultCode.SUCCESSFUL:
                    return Frameworks.AmtApiStack.DataModels.Endpoint.EndpointOpStatus.Success;
                case ManageabilityStack.AmtRemoteControl.AmtPowerStatesResultCode.UNSUPPORTED:
                    return Frameworks.AmtApiStack.DataModels.Endpoint.EndpointOpStatus.OpNotSupported;
                case ManageabilityStack.AmtRemoteControl.AmtPowerStatesResultCode.AMT_NOT_PRESENT:
                case ManageabilityStack.AmtRemoteControl.AmtPowerStatesResultCode.ERROR:
                    return Frameworks.AmtApiStack.DataModels.Endpoint.EndpointOpStatus.FwNotReady;
                case ManageabilityStack.AmtRemoteControl.AmtPowerStatesResultCode.REALM_CONFLICT:
                    return Frameworks.AmtApiStack.DataModels.Endpoint.EndpointOpStatus.RealmConflict;
                case ManageabilityStack.AmtRemoteControl.AmtPowerStatesResultCode.USER_CONSENT_REQUIRED:
                    return Frameworks.AmtApiStack.DataModels.Endpoint.EndpointOpStatus.UserConsentRequired;
                // Unlisted codes, including OUT_OF_BAND_ACTION_FAILED from an unmapped power
                // state, become InternalServerError.
                default:
                    return Frameworks.AmtApiStack.DataModels.Endpoint.EndpointOpStatus.InternalServerError;
            }
        }
    }
}
