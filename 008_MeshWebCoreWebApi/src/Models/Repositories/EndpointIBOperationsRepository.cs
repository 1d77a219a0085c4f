/*
 * Runs in-band power and alert commands on a list of endpoints and sorts each endpoint into an
 * HTTP status bucket. ProcessIBOEndpointRequest first asks the permissions validator to drop
 * endpoints the caller cannot reach or that do not exist. It then passes only the accepted ones to
 * SendInbandCommands, which checks each endpoint's group policy, sends a message through the
 * global message manager and records the outcome. The two result dictionaries are merged into one
 * EndpointOperationsList, and any exception along the way turns the whole result into null.
 */
using MeshInterface;
using MeshServersCommon.code;
using MeshWebCore.WebApi.Helpers;
using MeshWebCore.WebApi.Loggers;
using MeshWebCore.WebApi.PermissionsValidators;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using MeshServersCommon.code.AccessRight.Model;
using EndpointIdDTO = MeshWebCore.WebApi.V12.Models.EndpointIdDTO;

namespace MeshWebCore.WebApi.Models.Repositories
{
    public class EndpointIBOperationsRepository : IEndpointIBOperationsRepository
    {
        /// <summary>
        /// Supplies hex-to-byte conversion and the binary writers used to build agent messages.
        /// </summary>
        private IEmaUtils EmaUtils;
        /// <summary>
        /// Passed to the validator as the rights each endpoint must grant the caller, so only
        /// power-operation access is requested.
        /// </summary>
        private readonly AccessRights _accessRightsWithPowerOperations = new AccessRights(false) { HasPowerOperationsAccess = true };

        public EndpointIBOperationsRepository()
        {
            EmaUtils = new EmaUtils();
        }
        /// <summary>
        /// Returns a dictionary that always holds the Accepted, Forbidden, BadRequest and
        /// InternalServerError keys, each with a list that may be empty; each input endpoint ends
        /// up in exactly one of these lists.
        /// </summary>
        public Dictionary<HttpStatusCode, IEnumerable<EndpointIdDTO>> SendInbandCommands(HttpRequestMessage httpRequestmessage, CallerUserInfo callerInfo, MeshPowerCommands powerCommand, IEnumerable<EndpointIdDTO> endpointIdList, string alertMessage = null, int alertDuration = 10)
        {
            var resultDictionary = new Dictionary<HttpStatusCode, IEnumerable<EndpointIdDTO>>();
            var acceptedList = new List<EndpointIdDTO>();
            var forbiddenList = new List<EndpointIdDTO>();
            var badRequestList = new List<EndpointIdDTO>();
            var internalServerError = new List<EndpointIdDTO>();

            foreach (var endpointIdDTO in endpointIdList)
            {
                MeshInterface.PolicyInfoBlock policyBlock = null;
                NodeInfoBlock nodeInfo = null;
                string endpointId = endpointIdDTO.EndpointId;
                // The byte form is used for the node lookup, while the hex string stays the
                // address for the sent message.
                byte[] nodeIdBytes = EmaUtils.HexToByteArray(endpointId);

                // Get the node information
                if (!WebTools.GetNodeInformation(nodeIdBytes, out policyBlock, out nodeInfo) ||
                    nodeInfo == null || policyBlock == null)
                {
                    // A failed lookup, or a null policy or node block, counts as a server error
                    // and skips the command for this endpoint.
                    internalServerError.Add(endpointIdDTO);
                    WebApiLogger.GetNLogger(callerInfo.userId).Error($"Unexpected failure calling WebTools.GetNodeInformation for node {endpointId}.");
                    continue;
                }

                // If this endpoint does not allow on demand commands due to its policy, return forbidden 
                if (!policyBlock.IsWebServiceAllowed(MeshInterface.PolicyInfoBlock.WebServicePermissionFlags.TcpRelay))
                {
                    // TcpRelay is checked before any command-specific flag, so an endpoint without
                    // it is forbidden for every command, alerts included.
                    forbiddenList.Add(endpointIdDTO);
                    WebApiLogger.GetNLogger(callerInfo.userId).Error($"Request is not possible because TCPRELAY is disabled by Endpoint Group Policy for Endpoint {endpointId}.");
                    continue;
                }

                var endpointName = nodeInfo.ComputerInfo.Name;
                // Declared inside the loop so each endpoint starts with an empty message; it only
                // feeds the error logs.
                var errorMessage = string.Empty;
                //Send inband command
                switch (powerCommand)
                {
                    // Reboot and shutdown are gated by the Reset flag, sleep and hibernate by the
                    // Sleep flag, and alerts by the Alert flag. A refused flag puts the endpoint
                    // in Forbidden and is logged only at Debug level.
                    case MeshInterface.MeshPowerCommands.PowerCycleOffSoftGraceful:

                        if (policyBlock.IsWebServiceAllowed(MeshInterface.PolicyInfoBlock.WebServicePermissionFlags.Reset))
                        {
                            if (!SendPowerCommandInBandOnly(nodeIdBytes, endpointId, MeshPowerCommands.PowerCycleOffSoftGraceful, ref errorMessage))
                            {
                                internalServerError.Add(endpointIdDTO);
                                WebApiLogger.GetNLogger(callerInfo.userId).Error($"Unexpected failure sending in-band command to reboot {endpointName} : {errorMessage}.");
                                // Here continue and break do the same thing, since nothing follows
                                // the switch inside the loop.
                                continue;
                            }
                            acceptedList.Add(endpointIdDTO);
                        }
                        else
                        {
                            forbiddenList.Add(endpointIdDTO);
                            WebApiLogger.GetNLogger(callerInfo.userId).Debug($"Endpoint {endpointId} is not allowed to execute {powerCommand.ToString()} operation.");
                        }
                        break;
                    case MeshInterface.MeshPowerCommands.SleepDeep:
                        if (policyBlock.IsWebServiceAllowed(MeshInterface.PolicyInfoBlock.WebServicePermissionFlags.Sleep))
                        {
                            if (!SendPowerCommandInBandOnly(nodeIdBytes, endpointId, MeshPowerCommands.SleepDeep, ref errorMessage))
                            {
                                internalServerError.Add(endpointIdDTO);
                                WebApiLogger.GetNLogger(callerInfo.userId).Error($"Unexpected failure sending in-band command to sleep {endpointName} : {errorMessage}.");
                                continue;
                            }
                            acceptedList.Add(endpointIdDTO);
                        }
                        else
                        {
                            forbiddenList.Add(endpointIdDTO);
                            WebApiLogger.GetNLogger(callerInfo.userId).Debug($"Endpoint {endpointId} is not allowed to execute {powerCommand.ToString()} operation.");
                        }
                        break;
                    case MeshInterface.MeshPowerCommands.Hibernate:
                        if (policyBlock.IsWebServiceAllowed(MeshInterface.PolicyInfoBlock.WebServicePermissionFlags.Sleep))
                        {
                            if (!SendPowerCommandInBandOnly(nodeIdBytes, endpointId, MeshPowerCommands.Hibernate, ref errorMessage))
                            {
                                internalServerError.Add(endpointIdDTO);
                                WebApiLogger.GetNLogger(callerInfo.userId).Error($"Unexpected failure sending in-band command to hibernate {endpointName} : {errorMessage}.");
                                continue;
                            }
                            acceptedList.Add(endpointIdDTO);
                        }
                        else
                        {
                            forbiddenList.Add(endpointIdDTO);
                            WebApiLogger.GetNLogger(callerInfo.userId).Debug($"Endpoint {endpointId} is not allowed to execute {powerCommand.ToString()} operation.");
                        }
                        break;
                    case MeshInterface.MeshPowerCommands.PowerOffSoftGraceful:
                        if (policyBlock.IsWebServiceAllowed(MeshInterface.PolicyInfoBlock.WebServicePermissionFlags.Reset))
                        {
                            if (!SendPowerCommandInBandOnly(nodeIdBytes, endpointId, MeshPowerCommands.PowerOffSoftGraceful, ref errorMessage))
                            {
                                internalServerError.Add(endpointIdDTO);
                                WebApiLogger.GetNLogger(callerInfo.userId).Error($"Unexpected failure sending in-band command to shutdown {endpointName} : {errorMessage}.");
                                continue;
                            }
                            acceptedList.Add(endpointIdDTO);
                        }
                        else
                        {
                            forbiddenList.Add(endpointIdDTO);
                            WebApiLogger.GetNLogger(callerInfo.userId).Debug($"Endpoint {endpointId} is not allowed to execute {powerCommand.ToString()} operation.");
                        }
                        break;
                    case MeshInterface.MeshPowerCommands.AlertMessage:
                        if (policyBlock.IsWebServiceAllowed(MeshInterface.PolicyInfoBlock.WebServicePermissionFlags.Alert))
                        {
                            // Alerts go through WebTools.SendAlertCommandNoCheck with the caller's
                            // message and duration instead of the power frame.
                            if (!WebTools.SendAlertCommandNoCheck(nodeIdBytes, endpointId, alertMessage, alertDuration))
                            {
                                internalServerError.Add(endpointIdDTO);
                                WebApiLogger.GetNLogger(callerInfo.userId).Error($"Unexpected failure sending in-band command to alert {endpointName} with message '{alertMessage}' and duration of {alertDuration} seconds.");
                                continue;
                            }
                            acceptedList.Add(endpointIdDTO);
                        }
                        else
                        {
                            forbiddenList.Add(endpointIdDTO);
                            WebApiLogger.GetNLogger(callerInfo.userId).Debug($"Endpoint {endpointId} is not allowed to execute {powerCommand.ToString()} operation.");
                        }
                        break;
                    // Any other MeshPowerCommands value is a bad request for this endpoint;
                    // endpointName comes from the node info and is used only in logs.
                    default:
                        badRequestList.Add(endpointIdDTO);
                        WebApiLogger.GetNLogger(callerInfo.userId).Error($"Invalid inband operation requested for the endpoint {endpointName}.");
                        break;
                }
            }
            // All four keys are added even when their lists are empty, so
            // ProcessIBOEndpointRequest can index them without checks.
            resultDictionary.Add(HttpStatusCode.Accepted, acceptedList);
            resultDictionary.Add(HttpStatusCode.Forbidden, forbiddenList);
            resultDictionary.Add(HttpStatusCode.BadRequest, badRequestList);
            resultDictionary.Add(HttpStatusCode.InternalServerError, internalServerError);
            return resultDictionary;
        }



        /// <summary>
        /// Sends an inband power operation command to the mesh agent
        /// </summary>
        private bool SendPowerCommandInBandOnly(byte[] NodeId, string nodeIdHex, MeshPowerCommands command, ref string errorMessage)
        {
            // The caller treats a false result as a server error and logs errorMessage with it.
            bool status = true;
            // The frame is addressed by nodeIdHex; the NodeId bytes are not part of it.
            System.IO.BinaryWriter bw = EmaUtils.GetBinaryWriter();
            bw.Write(System.Net.IPAddress.HostToNetworkOrder((short)ProtocolBlocks.MESSAGE)); // Command
            // Equals the size of the frame: two 16-bit fields plus two 32-bit values, 2 + 2 + 4 +
            // 4 = 12 bytes.
            bw.Write(System.Net.IPAddress.HostToNetworkOrder((short)12)); // Length
            bw.Write(System.Net.IPAddress.HostToNetworkOrder((int)9)); // SubCommand: power operation
            // The power command is sent as its enum value, a 32-bit integer in network byte order.
            bw.Write(System.Net.IPAddress.HostToNetworkOrder((int)command));
            WebApiGlobalConfiguration.Singleton.MessageManager.SendMessage(nodeIdHex, ((System.IO.MemoryStream)bw.BaseStream).ToArray());
            // Recycled only after ToArray has copied the bytes into the message.
            EmaUtils.RecycleBinaryWriter(bw);

            return status;
        }
        /// <summary>
        /// Returns null when anything throws, including a validator result that lacks the Accepted,
        /// Forbidden, NotFound or BadRequest key, so callers must handle null.
        /// </summary>
        public async Task<EndpointOperationsList> ProcessIBOEndpointRequest(HttpRequestMessage httpRequestmessage, CallerUserInfo callerInfo, MeshPowerCommands meshPowerCommand, IEnumerable<EndpointIdDTO> endpointIdList, IEndpointOperationsPermissionsValidator permissionsValidator, string alertMessage = null, int alertDuration = 10)
        {
            var endpointsList = new EndpointOperationsList();
            try
            {
                // Only endpoints the validator accepts reach SendInbandCommands; the others keep
                // the status the validator gave them.
                var result = await permissionsValidator.FilterOutInaccessibleAndNotFoundEndpoints(callerInfo, endpointIdList, _accessRightsWithPowerOperations);
                var inbandResult = SendInbandCommands(httpRequestmessage, callerInfo, meshPowerCommand, result[HttpStatusCode.Accepted], alertMessage, alertDuration);

                endpointsList.Accepted = inbandResult[HttpStatusCode.Accepted];
                // Forbidden and BadRequest merge both stages, while NotFound comes only from the
                // validator and InternalServerError only from the send stage. Concat returns lazy
                // sequences over the lists, which are not changed after this point.
                endpointsList.Forbidden = result[HttpStatusCode.Forbidden].Concat(inbandResult[HttpStatusCode.Forbidden]);
                endpointsList.NotFound = result[HttpStatusCode.NotFound];
                endpointsList.BadRequest = result[HttpStatusCode.BadRequest].Concat(inbandResult[HttpStatusCode.BadRequest]);
                endpointsList.InternalServerError = inbandResult[HttpStatusCode.InternalServerError];
            }
            catch (Exception e)
            {
                // The caller's user name goes into the log, and the exception is not rethrown.
                WebApiLogger.GetNLogger(callerInfo.userId).Error(e, $"Unexpected failure for user {callerInfo.userName} executing endpoint/node alert operation.");
                return null;
            }
            return endpointsList;
        }
    }
}
