/*
 * Sends power and alert commands to endpoints over the in-band mesh channel and sorts each
 * endpoint into an HTTP status bucket. ProcessIBOEndpointRequest first asks a permissions
 * validator to drop endpoints the caller cannot reach or that do not exist. It then hands the
 * remaining accepted ones to SendInbandCommands. That method looks up each endpoint's node and
 * policy, checks the TcpRelay permission and then the permission tied to the command, and sends
 * either a binary power message built by SendPowerCommandInBandOnly or an alert. The results of
 * both stages are merged into one EndpointOperationsList, and null is returned if anything throws.
 */
using MeshInterface;
using MeshServersCommon.code;
using MeshWebCore.WebApi.Helpers;
using MeshWebCore.WebApi.Loggers;
using MeshWebCore.WebApi.Models;
using MeshWebCore.WebApi.V13.PermissionsValidators;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using EndpointIdDTO = MeshWebCore.WebApi.V12.Models.EndpointIdDTO;

namespace MeshWebCore.WebApi.V13.Models.Repositories
{
    /// <summary>
    /// The only instance state is the EmaUtils helper and the fixed access-rights object; every
    /// list a call fills is created inside that call.
    /// </summary>
    public class EndpointIBOperationsRepository : IEndpointIBOperationsRepository
    {
        /// <summary>
        /// Converts endpoint hex IDs to bytes, and supplies and takes back the BinaryWriter that
        /// SendPowerCommandInBandOnly fills.
        /// </summary>
        private IEmaUtils EmaUtils;
        /// <summary>
        /// Only HasPowerOperationsAccess is set, and ProcessIBOEndpointRequest filters with it for
        /// every command, the alert included.
        /// </summary>
        private readonly AccessRights _accessRightsWithPowerOperations = new AccessRights() { HasPowerOperationsAccess = true };

        /// <summary>
        /// Initializes a new instance of the <see cref="EndpointIBOperationsRepository"/> class.
        /// </summary>
        public EndpointIBOperationsRepository()
        {
            EmaUtils = new EmaUtils();
        }

        /// <summary>
        /// Each endpoint ends up in exactly one of four lists. A failed or empty node lookup and a
        /// failed send go to InternalServerError, a denied policy flag goes to Forbidden, and an
        /// unsupported command goes to BadRequest. The returned dictionary always holds all four
        /// keys, even when a list is empty, so callers may index it directly; an empty
        /// endpointIdList yields four empty lists.
        /// </summary>
        public Dictionary<HttpStatusCode, IEnumerable<EndpointIdDTO>> SendInbandCommands(HttpRequestMessage httpRequestmessage,
            CallerUserInfo callerInfo, MeshPowerCommands powerCommand, IEnumerable<EndpointIdDTO> endpointIdList,
            string alertMessage = null, int alertDuration = 10)
        {
            Dictionary<HttpStatusCode, IEnumerable<EndpointIdDTO>> endpointsProcessed = new Dictionary<HttpStatusCode, IEnumerable<EndpointIdDTO>>();

            List<EndpointIdDTO> endpointsAccepted = new List<EndpointIdDTO>();
            List<EndpointIdDTO> endpointsForbidden = new List<EndpointIdDTO>();
            List<EndpointIdDTO> endpointsBadRequest = new List<EndpointIdDTO>();
            List<EndpointIdDTO> endpointsInternalServerError = new List<EndpointIdDTO>();

            foreach (EndpointIdDTO endpointDto in endpointIdList)
            {
                PolicyInfoBlock policy = null;
                NodeInfoBlock info = null;
                string nodeIdHex = endpointDto.EndpointId;
                // The byte form identifies the node for the lookup and the send, while the hex
                // form addresses the message and appears in the logs.
                byte[] nodeId = EmaUtils.HexToByteArray(nodeIdHex);

                // A false return, and a true return with no policy or node info, are treated the
                // same way: the endpoint counts as a server error and gets the same log line.
                if (!WebTools.GetNodeInformation(nodeId, out policy, out info))
                {
                    endpointsInternalServerError.Add(endpointDto);
                    WebApiLogger.GetNLogger(callerInfo.userId).Error("Unexpected failure calling WebTools.GetNodeInformation for node " + nodeIdHex + ".");
                    continue;
                }
                if (info == null || policy == null)
                {
                    endpointsInternalServerError.Add(endpointDto);
                    WebApiLogger.GetNLogger(callerInfo.userId).Error("Unexpected failure calling WebTools.GetNodeInformation for node " + nodeIdHex + ".");
                    continue;
                }
                // TcpRelay is checked before the command is looked at, so an endpoint whose policy
                // blocks it is Forbidden even for a command the switch would reject; PowerOn on
                // such an endpoint lands in Forbidden, not BadRequest.
                if (!policy.IsWebServiceAllowed(PolicyInfoBlock.WebServicePermissionFlags.TcpRelay))
                {
                    endpointsForbidden.Add(endpointDto);
                    WebApiLogger.GetNLogger(callerInfo.userId).Error("Request is not possible because TCPRELAY is disabled by Endpoint Group Policy for Endpoint " + nodeIdHex + ".");
                    continue;
                }
                // Used only in the failure log messages below.
                string sName = info.ComputerInfo.Name;

                // Reboot and Shutdown need Reset, Sleep and Hibernate need Sleep, and Alert
                // needs Alert. The four power commands match GetTargetPolicy in
                // EndpointOOBOperationsRepository.
                switch (powerCommand)
                {
                    case MeshInterface.MeshPowerCommands.PowerCycleOffSoftGraceful: //reboot
                        if (!policy.IsWebServiceAllowed(PolicyInfoBlock.WebServicePermissionFlags.Reset))
                        {
                            endpointsForbidden.Add(endpointDto);
                            // Policy refusals are logged at Debug level, while lookup and send
                            // failures are logged at Error.
                            WebApiLogger.GetNLogger(callerInfo.userId).Debug("Endpoint " + nodeIdHex + " is not allowed to execute " + powerCommand.ToString() + " operation.");
                        }
                        else
                        {
                            string errors = string.Empty;
                            if (!SendPowerCommandInBandOnly(nodeId, nodeIdHex, MeshInterface.MeshPowerCommands.PowerCycleOffSoftGraceful, ref errors))
                            {
                                endpointsInternalServerError.Add(endpointDto);
                                WebApiLogger.GetNLogger(callerInfo.userId).Error("Unexpected failure sending in-band command to reboot " + sName + " : " + errors + ".");
                            }
                            else
                                endpointsAccepted.Add(endpointDto);
                        }
                        break;
                    case MeshInterface.MeshPowerCommands.SleepDeep: //Sleep
                        if (!policy.IsWebServiceAllowed(PolicyInfoBlock.WebServicePermissionFlags.Sleep))
                        {
                            endpointsForbidden.Add(endpointDto);
                            WebApiLogger.GetNLogger(callerInfo.userId).Debug("Endpoint " + nodeIdHex + " is not allowed to execute " + powerCommand.ToString() + " operation.");
                        }
                        else
                        {
                            string errors = string.Empty;
                            if (!SendPowerCommandInBandOnly(nodeId, nodeIdHex, MeshInterface.MeshPowerCommands.SleepDeep, ref errors))
                            {
                                endpointsInternalServerError.Add(endpointDto);
                                WebApiLogger.GetNLogger(callerInfo.userId).Error("Unexpected failure sending in-band command to sleep " + sName + " : " + errors + ".");
                            }
                            else
                                endpointsAccepted.Add(endpointDto);
                        }
                        break;

                    case MeshInterface.MeshPowerCommands.Hibernate: //Hibernate
                        if (!policy.IsWebServiceAllowed(PolicyInfoBlock.WebServicePermissionFlags.Sleep))
                        {
                            endpointsForbidden.Add(endpointDto);
                            WebApiLogger.GetNLogger(callerInfo.userId).Debug("Endpoint " + nodeIdHex + " is not allowed to execute " + powerCommand.ToString() + " operation.");
                        }
                        else
                        {
                            string errors = string.Empty;
                            if (!SendPowerCommandInBandOnly(nodeId, nodeIdHex, MeshInterface.MeshPowerCommands.Hibernate, ref errors))
                            {
                                endpointsInternalServerError.Add(endpointDto);
                                WebApiLogger.GetNLogger(callerInfo.userId).Error("Unexpected failure sending in-band command to hibernate " + sName + " : " + errors + ".");
                            }
                            else
                                endpointsAccepted.Add(endpointDto);
                        }
                        break;
                    case MeshInterface.MeshPowerCommands.PowerOffSoftGraceful: //Shutdown
                        if (!policy.IsWebServiceAllowed(PolicyInfoBlock.WebServicePermissionFlags.Reset))
                        {
                            endpointsForbidden.Add(endpointDto);
                            WebApiLogger.GetNLogger(callerInfo.userId).Debug("Endpoint " + nodeIdHex + " is not allowed to execute " + powerCommand.ToString() + " operation.");
                        }
                        else
                        {
                            string errors = string.Empty;
                            if (!SendPowerCommandInBandOnly(nodeId, nodeIdHex, MeshInterface.MeshPowerCommands.PowerOffSoftGraceful, ref errors))
                            {
                                endpointsInternalServerError.Add(endpointDto);
                                WebApiLogger.GetNLogger(callerInfo.userId).Error("Unexpected failure sending in-band command to shutdown " + sName + " : " + errors + ".");
                            }
                            else
                                endpointsAccepted.Add(endpointDto);
                        }
                        break;
                    case MeshInterface.MeshPowerCommands.AlertMessage: //Send Notification
                        if (!policy.IsWebServiceAllowed(PolicyInfoBlock.WebServicePermissionFlags.Alert))
                        {
                            endpointsForbidden.Add(endpointDto);
                            WebApiLogger.GetNLogger(callerInfo.userId).Debug("Endpoint " + nodeIdHex + " is not allowed to execute " + powerCommand.ToString() + " operation.");
                        }
                        else
                        {
                            // Alerts do not go through SendPowerCommandInBandOnly. The message
                            // text and the duration in seconds are passed to WebTools as given, so
                            // when the caller passes neither, a null message and 10 seconds reach
                            // it unchanged.
                            if (!WebTools.SendAlertCommandNoCheck(nodeId, nodeIdHex, alertMessage, alertDuration))
                            {
                                endpointsInternalServerError.Add(endpointDto);
                                WebApiLogger.GetNLogger(callerInfo.userId).Error(string.Format("Unexpected failure sending in-band command to alert {0} with message '{1}' and duration of {2} seconds.", sName, alertMessage, alertDuration));
                            }
                            else
                                endpointsAccepted.Add(endpointDto);
                        }
                        break;

                    // Commands not listed above, PowerOn included, are rejected per
                    // endpoint as BadRequest rather than failing the request.
                    default:
                        {
                            endpointsBadRequest.Add(endpointDto);
                            WebApiLogger.GetNLogger(callerInfo.userId).Error("Invalid inband operation requested for the endpoint " + sName + ".");
                        }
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
        /// Builds a 12-byte in-band message and queues it directly to the node named by nodeIdHex.
        /// The fields are a 2-byte block type, a 2-byte size, a 4-byte subcommand and the 4-byte
        /// power command, all in network order. The size field of 12 therefore equals 2 + 2 + 4 +
        /// 4, the whole message. NodeId is not written into the payload; the node is chosen only by
        /// the destination given to SendMessage.
        /// </summary>
        private bool SendPowerCommandInBandOnly(byte[] NodeId, string nodeIdHex, MeshPowerCommands command, ref string errorMessage)
        {
            bool status = true;
            System.IO.BinaryWriter writer = EmaUtils.GetBinaryWriter();
            // HostToNetworkOrder swaps the bytes on a little-endian host, so BinaryWriter's
            // little-endian output comes out big-endian on the wire.
            writer.Write(System.Net.IPAddress.HostToNetworkOrder((Int16)ProtocolBlocks.MESSAGE)); // Command
            writer.Write(System.Net.IPAddress.HostToNetworkOrder((Int16)12)); // Size
            writer.Write(System.Net.IPAddress.HostToNetworkOrder((Int32)9)); // SubCommand: power operation
            writer.Write(System.Net.IPAddress.HostToNetworkOrder((Int32)command)); // PowerState
            // ToArray copies the stream's bytes, so the array being sent stays intact after the
            // writer is handed back on the next line.
            WebApiGlobalConfiguration.Singleton.MessageManager.SendMessage(nodeIdHex, (writer.BaseStream as System.IO.MemoryStream).ToArray());
            EmaUtils.RecycleBinaryWriter(writer);
            return status;
        }

        /// <summary>
        /// Runs two stages in order: the validator splits the requested endpoints into Accepted,
        /// Forbidden, NotFound and BadRequest, and only the Accepted group is sent commands.
        /// Forbidden and BadRequest combine both stages, NotFound comes only from the validator,
        /// and InternalServerError comes only from sending. Any exception, including an absent key
        /// in the validator's dictionary, is logged and makes the whole result null, so callers
        /// must handle null.
        /// </summary>
        public async Task<EndpointOperationsList> ProcessIBOEndpointRequest(HttpRequestMessage httpRequestmessage,
            CallerUserInfo callerInfo, MeshPowerCommands meshPowerCommand, IEnumerable<EndpointIdDTO> endpointIdList,
            IEndpointOperationsPermissionsValidator permissionsValidator,
            string alertMessage = null, int alertDuration = 10)
        {
            var endpointsList = new EndpointOperationsList();
            try
            {
                var filteredEndpoints = await permissionsValidator.FilterOutInaccessibleAndNotFoundEndpoints(
                    callerInfo, endpointIdList, _accessRightsWithPowerOperations);
                Dictionary<HttpStatusCode, IEnumerable<EndpointIdDTO>> operationResult = this.SendInbandCommands(
                    httpRequestmessage, callerInfo, meshPowerCommand, filteredEndpoints[HttpStatusCode.Accepted],
                    alertMessage, alertDuration);

                endpointsList.Accepted = operationResult[HttpStatusCode.Accepted];
                // Concat is lazy; the validator's entries come first, followed by those refused by
                // the endpoint's own policy.
                endpointsList.Forbidden = filteredEndpoints[HttpStatusCode.Forbidden].Concat(
                                                                        operationResult[HttpStatusCode.Forbidden]);
                endpointsList.NotFound = filteredEndpoints[HttpStatusCode.NotFound];
                endpointsList.BadRequest = filteredEndpoints[HttpStatusCode.BadRequest].Concat(
                                                                        operationResult[HttpStatusCode.BadRequest]);
                endpointsList.InternalServerError = operationResult[HttpStatusCode.InternalServerError];
            }
            catch (System.Exception ex)
            {
                WebApiLogger.GetNLogger(callerInfo.userId).Error(ex,
                    "Unexpected failure for user " + callerInfo.userName + " executing endpoint/node alert operation.");
                return null;
            }

            return endpointsList;
        }
    }
}
