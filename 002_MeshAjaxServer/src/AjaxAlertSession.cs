/*
 * Holds one browser console session of the Ajax server. Outbound records are framed as big-endian
 * [command:2][length:2][payload]. Each record goes out over a WebSocket when one is attached;
 * otherwise it answers a parked long-poll HTTP request, or is buffered in pending when no request
 * is waiting. Inbound bytes go through ProcessData, which walks the same format, checks hop
 * messages against node policies and user access rights before handing them to the message
 * manager, and opens, feeds and closes LocalSwarmServer connections keyed by server id. Swarm data
 * passes CheckSwarmDataMessage and CheckTcpRelayData, which track TCP relay tunnels per relay id,
 * compare a digest realm and may rewrite an AMT redirect digest reply with stored credentials,
 * while swarm server events are echoed back to the browser.
 */
using MeshInterface;
using MeshServersCommon;
using MeshServersCommon.code;
using MeshServersCommon.code.AccessRight.Manager;
using MeshServersCommon.code.AccessRight.Model;
using MeshServersCommon.code.AccessRight.Repository;
using MeshServersCommon.code.CryptoEma;
using MeshServersCommon.code.PitMMitigation;
using MeshServersCommon.code.ServerSettings;
using MeshServersCommon.Manageability.AMT.Provision;
using static MeshServersCommon.SoftwareManager;
using MeshAjaxServer.code.TrafficChecker;
using MeshAjaxServer.code.TrafficType;
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;

namespace MeshAjaxServer
{
    public class AjaxAlertSession : IDisposable
    {
        /// <summary>
        /// Codes carried in the first big-endian 16-bit field of each record. ProcessData acts on
        /// MultiTargetHopMessage, MeshTargetHopMessage, the four Swarm codes, ApplicationId and
        /// Jumbo, and only logs a warning for the rest. The writers in this class send ConsoleId,
        /// ErrorCode, ComputerInfo, HopMessage and the Swarm codes.
        /// </summary>
        public enum AlertCommands
        {
            Text = 1, Chat = 2, MultiTargetHopMessage = 3, HopMessage = 4, MeshTargetHopMessage = 5, ComputerInfo = 6, PowerAction = 7,
            SwarmConnect = 8, SwarmData = 9, SwarmDisconnect = 10, SetPlatformType = 11, AjaxCookie = 12, SwarmGetBestId = 13,
            RoutingCookie = 14, NodeUpdate = 16, AddEvent = 17, BoostPowerPollingRate = 18, GetNodeAppData = 19, NodeAppDataChanged = 20,
            PerformStunPing = 21, ServerProcessing = 22, ErrorCode = 36, ServerMessage = 37, QueryTrafficRouting = 38, PowerActionResult = 39,
            StartIDER = 40, StopIDER = 41, SetCollaborationState = 42, AddRelation = 43, DeleteRelation = 44, AcceptRelation = 45, RelationChangeEvent = 46,
            CollaborationStateChangeEvent = 47, MultiTargetConsoleMessage = 48, ConsoleId = 49, ChangeRelationData = 50, IceServers = 51, ApplicationId = 52,
            ServerStats = 53, EventSubscription = 54, GrantAccessCode = 55, Jumbo = 56, Meshes = 1004, Nodes = 1005, Node = 1006, PowerTimeline = 1007, PowerSummary = 1008,
            GetCollaboration = 1017, GetRelations = 1018, GetEvents = 1019,
            SetUserData = 1028, GetUserData = 1029
        }

        /// <summary>
        /// Only Digest2 is used, compared with the auth-type byte of an intercepted AMT redirect
        /// reply in HandleAMTRedirectAuthenticationIntercept.
        /// </summary>
        private enum AuthTypeEnum { Digest2 = 4 }

        /// <summary>
        /// Sent by BrowserTerminalWriteError as one big-endian 16-bit payload value.
        /// </summary>
        public enum ErrorCodes { None = 0, AuthFailed = 1, ConnectFailed = 2, Timeout = 3, Expire = 4, }

        /// <summary>
        /// Added to an error number when SwarmGetBestId answers with a failure instead of a server
        /// id, e.g. 50000 + 2 = 50002 or 50000 + 22 = 50022.
        /// </summary>
        const UInt16 SWARM_ID_ERROR_OFFSET = 50000;

        public string ajaxcookie;
        /// <summary>
        /// When non-null, SwarmConnect opens the LocalSwarmServer with restrictionCookieStr instead
        /// of webname.
        /// </summary>
        public MeshServersCommon.RoutingCookie restrictionCookie = null;
        public string restrictionCookieStr;
        /// <summary>
        /// Parked long-poll request, guarded by contextlock. BrowserRawWrite takes it and nulls the
        /// field so exactly one write answers it, and CloseBrowser fails it.
        /// </summary>
        public HttpListenerContext context;
        public DateTime creation;
        public DateTime lastuse;
        public string webname;
        public string nodeidstr;
        public byte[] nodeid;
        public Guid user;
        public CentralAjaxServer parent;
        /// <summary>
        /// Its hex form is appended to each 64-character target id to form the address passed to
        /// MessageManager.SendMessage.
        /// </summary>
        public byte[] consoleid;
        public string consoleidhex;
        /// <summary>
        /// Collects outbound records while no HTTP context is parked; Dispose disposes and nulls
        /// it.
        /// </summary>
        public MemoryStream pending = new MemoryStream();
        public object contextlock = new object();
        /// <summary>
        /// Maps a boxed UInt16 server id to its LocalSwarmServer and is created on the first
        /// SwarmConnect. Because keys are boxed UInt16 values, lookups must also use UInt16, since
        /// an int key would not match.
        /// </summary>
        public Hashtable swarmservers = null;
        /// <summary>
        /// Hashtable handed to every MeshDatabase.GetNodeInformation call made by this session.
        /// </summary>
        public Hashtable nodesinfo = new Hashtable();
        /// <summary>
        /// When set, outbound records go straight to the socket and the long-poll path and pending
        /// are bypassed.
        /// </summary>
        public AjaxWebSocketSession websocket = null;
        /// <summary>
        /// While open, it is shown every inbound record (ProcessCommand with true) and every
        /// outbound buffer (false).
        /// </summary>
        public CommandViewerForm CommandViewer = null;
        public object Tag = null;
        /// <summary>
        /// MaxValue means no expiry; IsSessionExpired then returns false unless the server expires
        /// all sessions.
        /// </summary>
        public DateTime expire = DateTime.MaxValue;
        public string applicationid;
        public UInt32 SubscriptionFlags = 0;
        /// <summary>
        /// Length announced by a Jumbo record. While non-zero it replaces the 16-bit length field
        /// of the next record, so that record may exceed 65535 bytes, e.g. a Jumbo value of 100000
        /// lets the next record span 100000 bytes.
        /// </summary>
        public int NextJumboCommand = 0;

        /// <summary>
        /// Endpoint data per TCP relay id. It is filled on CONNECT or DIRECTCONNECT4, removed on
        /// DISCONNECT and cleared whole on SwarmConnect and SwarmDisconnect. DATA on a relay id
        /// missing here is refused.
        /// </summary>
        private Dictionary<UInt16, AjaxAlertSession_EndpointData> dictTunnelEndpoint = new Dictionary<UInt16, AjaxAlertSession_EndpointData>();
        /// <summary>
        /// Realm per relay id, set on CONNECT and removed on DISCONNECT. Unlike dictTunnelEndpoint,
        /// SwarmConnect and SwarmDisconnect do not clear it.
        /// </summary>
        private Dictionary<UInt16, string> dictTunnelRealm = new Dictionary<UInt16, string>();

        /// <summary>
        /// Both objects are reused for every check: traffic is first classified with
        /// IdentifyHopTraffic or IdentifyTcpRelayData, and then the checker's Valid, flags and
        /// codes are read. One check must therefore finish before the next classification starts.
        /// </summary>
        private readonly ITrafficType _trafficType = new TrafficType();
        private readonly ITrafficChecker _trafficChecker = new TrafficChecker();

        private readonly IEndpointGroupManager _endpointGroupManager;

        #region Realm check

        /// <summary>
        /// Working values for the realm check. Each DATA message reloads them from the per-relay
        /// dictionaries, so they describe the relay handled most recently.
        /// </summary>
        private string CurrentRealm;
        private string EndpointIdStr;
        /// <summary>
        /// Count of characters taken from the first "Digest:" in relay data, including the
        /// 7-character prefix itself, for comparison with the stored realm.
        /// </summary>
        private const short DigestLength = 39;
        #endregion Realm check
        
        /// <summary>
        /// Sets only the endpoint group manager; parent, consoleid and every other field keep their
        /// defaults.
        /// </summary>
        public AjaxAlertSession(IEndpointGroupManager endpointGroupManager)
        {
            _endpointGroupManager = endpointGroupManager;
        }

        /// <summary>
        /// Builds the console id and sends it as the first ConsoleId record. With no websocket and
        /// no parked context, that record lands in pending, which field initialization has already
        /// created. The endpoint group manager is built with a null argument.
        /// </summary>
        public AjaxAlertSession(CentralAjaxServer parent, string ajaxcookie)
        {
            this.parent = parent;
            this.ajaxcookie = ajaxcookie;

            this.websocket = null;
            this.consoleid = new byte[32];
            MeshUtils.CryptoRandom.GetBytes(this.consoleid);
            // Zeroing bytes 0-4 makes consoleidhex begin with ten '0' characters;
            // ProcessBusMessage skips its node name lookup for sources that begin with eight
            // zeros.
            this.consoleid[0] = 0; this.consoleid[1] = 0; this.consoleid[2] = 0; this.consoleid[3] = 0; this.consoleid[4] = 0;
            this.consoleidhex = MeshUtils.BytesToHex(this.consoleid);
            byte[] consoleIdHexedBytes = Encoding.UTF8.GetBytes(consoleidhex);
            // The payload is the 64 hex characters as UTF-8, so the record is 68 bytes with header
            // 00 31 00 44.
            BrowserTerminalWriteCommand(AlertCommands.ConsoleId, consoleIdHexedBytes, 0, consoleIdHexedBytes.Length);

            _endpointGroupManager = new EndpointGroupManager(null);
        }

        /// <summary>
        /// Same as the two-argument constructor, but the ConsoleId record is written straight to
        /// the given WebSocket.
        /// </summary>
        public AjaxAlertSession(CentralAjaxServer parent, string ajaxcookie, AjaxWebSocketSession websocket)
        {
            this.parent = parent;
            this.ajaxcookie = ajaxcookie;

            this.websocket = websocket;
            this.consoleid = new byte[32];
            MeshUtils.CryptoRandom.GetBytes(this.consoleid);
            this.consoleid[0] = 0; this.consoleid[1] = 0; this.consoleid[2] = 0; this.consoleid[3] = 0; this.consoleid[4] = 0;
            this.consoleidhex = MeshUtils.BytesToHex(this.consoleid);
            byte[] consoleIdHexedBytes = Encoding.UTF8.GetBytes(consoleidhex);
            BrowserTerminalWriteCommand(AlertCommands.ConsoleId, consoleIdHexedBytes, 0, consoleIdHexedBytes.Length);

            _endpointGroupManager = new EndpointGroupManager(null);
        }

        /// <summary>
        /// Fails any parked HTTP context, disposes each swarm server and then pending. The loop
        /// iterates over a copy of the table values, so it does not depend on the table staying
        /// unchanged. Each step swallows its own exceptions so the later steps still run.
        /// </summary>
        public void Dispose()
        {
            CloseBrowser();
            try { if (swarmservers != null) { foreach (LocalSwarmServer server in new ArrayList(swarmservers.Values)) { try { server.Dispose(); } catch (Exception) { } } } } catch (Exception) { }
            swarmservers = null;
            try { if (pending != null) { pending.Dispose(); pending = null; } } catch (Exception) { }
        }

        /// <summary>
        /// Reuses an open viewer by activating it; otherwise it creates one, which from then on
        /// sees every record in both directions.
        /// </summary>
        public void ShowCommandViewer()
        {
            if (this.CommandViewer != null) { this.CommandViewer.Activate(); return; }
            this.CommandViewer = new CommandViewerForm(this);
            this.CommandViewer.Show();
        }

        public void HideCommandViewer()
        {
            // The field is cleared before Close and Dispose so that ProcessData and
            // BrowserRawWrite stop feeding the viewer first.
            if (this.CommandViewer != null)
            {
                CommandViewerForm cv = this.CommandViewer;
                this.CommandViewer = null;
                cv.Close();
                cv.Dispose();
            }
        }

        /// <summary>
        /// A server-wide ExpireAllSessions wins. Otherwise expiry applies only when the settings
        /// enable ExpireSessions and expire is below MaxValue, and the session counts as expired
        /// once UtcNow is past expire.
        /// </summary>
        public bool IsSessionExpired()
        {
            if (CentralAjaxServer.Server.ExpireAllSessions == true) return true;
            if (((AjaxServerPublicSettings)CentralAjaxServer.Server.ServerSettings).ExpireSessions != true || this.expire == DateTime.MaxValue) return false;
            return (this.expire.Subtract(DateTime.UtcNow).TotalMinutes < 0);
        }

        /// <summary>
        /// Answers the parked long-poll request with a 500 "Closing session" failure and forgets
        /// it; does nothing when no request is parked.
        /// </summary>
        public void CloseBrowser()
        {
            lock (contextlock)
            {
                if (context == null) return;
                parent.FailHttpContextTracking(context, 500, "Closing session", false);
                context = null;
            }
        }

        public void BrowserTerminalWriteError(ErrorCodes error)
        {
            // Example: Timeout (3) becomes bytes 00 03, giving the 6-byte record 00 24 00 06 00
            // 03.
            byte[] data = BitConverter.GetBytes((IPAddress.HostToNetworkOrder((short)error)));
            BrowserTerminalWriteCommand(AlertCommands.ErrorCode, data, 0, data.Length);
        }

        /// <summary>
        /// Writes the big-endian command, then the big-endian total length (count plus the 4 header
        /// bytes), then the payload. The length goes through a short, so the field holds totals up
        /// to 65535, i.e. payloads up to 65531 bytes; larger records need Jumbo on the inbound
        /// side.
        /// </summary>
        public void BrowserTerminalWriteCommand(AlertCommands cmd, byte[] data, int offset, int count)
        {
            BinaryWriter writer = MeshUtils.GetBinaryWriter();
            writer.Write(IPAddress.HostToNetworkOrder((short)cmd));
            writer.Write(IPAddress.HostToNetworkOrder((short)(count + 4)));
            if (data != null) { writer.Write(data, offset, count); }
            BrowserRawWrite(((MemoryStream)writer.BaseStream).ToArray());
            MeshUtils.RecycleBinaryWriter(writer);
        }

        /// <summary>
        /// Same framing with a big-endian 16-bit argument, such as a swarm server id, right after
        /// the header, so the length adds 6 instead of 4. ProcessData reads that argument back at
        /// offset 4.
        /// </summary>
        public void BrowserTerminalWriteCommand2(AlertCommands cmd, UInt16 arg, byte[] data, int offset, int count)
        {
            BinaryWriter writer = MeshUtils.GetBinaryWriter();
            writer.Write(IPAddress.HostToNetworkOrder((short)cmd));
            writer.Write(IPAddress.HostToNetworkOrder((short)(count + 6)));
            writer.Write(IPAddress.HostToNetworkOrder((short)arg));
            if (data != null) { writer.Write(data, offset, count); }
            BrowserRawWrite(((MemoryStream)writer.BaseStream).ToArray());
            MeshUtils.RecycleBinaryWriter(writer);
        }

        /// <summary>
        /// Builds a 10-byte TCPRELAY block of five big-endian 16-bit fields (block type, length 10,
        /// relay id, ERROR operation, disconnect code) and sends it as SwarmData for serverid,
        /// telling the browser the relay was refused.
        /// </summary>
        private void BrowserTerminalWrite_SwarmData_TCPRelay_Error(UInt16 serverid, UInt16 relayid, MeshInterface.MeshTcpTunnelStream.TcpDisconnectCodes errorCode)
        {
            BinaryWriter response = MeshUtils.GetBinaryWriter();
            response.Write(IPAddress.HostToNetworkOrder((short)MeshInterface.ProtocolBlocks.TCPRELAY));
            response.Write(IPAddress.HostToNetworkOrder((short)10));
            response.Write(IPAddress.HostToNetworkOrder((short)relayid));
            response.Write(IPAddress.HostToNetworkOrder((short)TcpRelayOperation.ERROR));
            response.Write(IPAddress.HostToNetworkOrder((short)errorCode));
            this.BrowserTerminalWriteCommand2(AjaxAlertSession.AlertCommands.SwarmData, serverid, ((MemoryStream)response.BaseStream).ToArray(), 0, (int)response.BaseStream.Length);
            MeshUtils.RecycleBinaryWriter(response);
        }

        /// <summary>
        /// Delivers one framed buffer: over the WebSocket when present, otherwise under contextlock
        /// it either appends to pending when no request is parked or takes the parked context. The
        /// HTTP write runs outside the lock. As async void, callers get nothing to wait on, and the
        /// response may finish after the call returns.
        /// </summary>
        public async void BrowserRawWrite(byte[] buf)
        {
            if (buf == null) return;
            if (CommandViewer != null) { CommandViewer.ProcessCommand(false, buf, 0, buf.Length); }
            if (websocket != null)
            {
                websocket.Write(buf);
            }
            else
            {
                HttpListenerContext context = null;
                // If pending was already disposed, the write throws and the catch drops the
                // record.
                lock (contextlock) { if (this.context == null) { try { if (this.pending != null) { this.pending.Write(buf, 0, buf.Length); } } catch (Exception) { ;} } else { context = this.context; this.context = null; } }
                if (context != null)
                {
                    try
                    {
                        // A B64 query parameter turns the reply into Base64 text. ContentLength64
                        // is set after the conversion so it matches the encoded size, e.g. 68
                        // bytes become 92.
                        if (context.Request.QueryString["B64"]!=null) { buf = UTF8Encoding.UTF8.GetBytes(Convert.ToBase64String(buf)); context.Response.ContentType = "text/txt"; }
                        context.Response.ContentLength64 = buf.Length;
                        await context.Response.OutputStream.WriteAsync(buf, 0, buf.Length).ConfigureAwait(false);
                        CentralAjaxServer.Server.CloseHttpContextTracking(context);
                    }
                    catch (Exception ex) { parent.FailHttpContextTracking(context, 500, "Got exception while trying to write HTTP response\r\n\r\n" + ex.ToString(), false); }
                }
            }
        }

        /// <summary>
        /// Parses every complete record in buf[0..buflen) and returns the number of bytes consumed.
        /// Parsing stops at a tail shorter than 4 bytes, at a record longer than what remains, or
        /// at a declared length under 4. Example: buflen 10 holding a 6-byte record and the first 4
        /// bytes of a 20-byte record returns 6. The ajaxcookie parameter is not read.
        /// </summary>
        public int ProcessData(byte[] buf, int buflen, string ajaxcookie)
        {
            int ptr = 0;
            while ((buflen - ptr) >= 4)
            {
                AlertCommands cmd = (AlertCommands)IPAddress.NetworkToHostOrder((short)BitConverter.ToUInt16(buf, ptr));
                // The mask turns the sign-extended short back into 0..65535, so lengths above
                // 32767 stay positive.
                int len = IPAddress.NetworkToHostOrder((short)BitConverter.ToUInt16(buf, ptr + 2)) & 0xFFFF;
                // The Jumbo override is cleared only after the record is known to be complete, so
                // a Jumbo record split across calls keeps its length.
                if (this.NextJumboCommand != 0) { len = this.NextJumboCommand; }
                if ((len < 4) || ((ptr + len) > buflen)) break;
                this.NextJumboCommand = 0;

                if (CommandViewer != null) { CommandViewer.ProcessCommand(true, buf, ptr, len); }
                switch (cmd)
                {
                    case AlertCommands.MultiTargetHopMessage:
                        {
                            // Layout after the header: X at +4, command at +6, the byte length of
                            // the target list at +8, then 64-character hex node ids, then the
                            // message body. The list length must be a multiple of 64, e.g. 128
                            // means two targets with the body at +138. A length of 0 passes this
                            // check but leaves no targets, so nothing is sent.
                            if ((len < 12) || parent == null || parent.database == null) break;
                            UInt16 x2 = (UInt16)IPAddress.NetworkToHostOrder((short)BitConverter.ToUInt16(buf, ptr + 4));
                            UInt16 c2 = (UInt16)IPAddress.NetworkToHostOrder((short)BitConverter.ToUInt16(buf, ptr + 6));
                            UInt16 deviceCount = (UInt16)IPAddress.NetworkToHostOrder((short)BitConverter.ToUInt16(buf, ptr + 8));
                            if ((deviceCount % 64) != 0) break;
                            // The body is classified once, and that classification is checked
                            // against each target's policy below.
                            _trafficType.IdentifyHopTraffic(buf, ptr + 10 + deviceCount, len - (10 + deviceCount));

                            bool notAllowedByPolicy = false;
                            ArrayList targetsAllowed = new ArrayList();
                            ArrayList targetsAllowedAsByte = new ArrayList();
                            for (int i = 0; i < deviceCount; i += 64)
                            {
                                string targetIdStr = Encoding.UTF8.GetString(buf, ptr + 10 + i, 64);
                                byte[] targetIdBin = MeshUtils.HexToBytes(targetIdStr);
                                // An id that is not 32 bytes of hex ends the scan. Targets already
                                // accepted are kept, and the rest are dropped without a denial
                                // being logged.
                                if ((targetIdBin == null) || (targetIdBin.Length != 32)) break;
                                // A target is allowed only when its node and policy are found and
                                // the checker accepts the policy's web permission flags together
                                // with the user's right on the policy group. All refusals share
                                // one logged denial, and the allowed targets are still served.
                                if (MeshDatabase.GetNodeInformation(targetIdBin, out var policy, out var nodeInfo, nodesinfo) && nodeInfo != null && policy != null )
                                {
                                    _trafficChecker.CheckHopTraffic(_trafficType, policy.WebPermissionFlags1, GetAccessRight(user, policy.PolicyID));
                                    if (_trafficChecker.Valid)
                                    {
                                        targetsAllowed.Add(targetIdStr);
                                        targetsAllowedAsByte.Add(targetIdBin);
                                    }
                                    else
                                    {
                                        notAllowedByPolicy = true;
                                    }
                                }
                                else
                                {
                                    notAllowedByPolicy = true;
                                }
                            }

                            if (notAllowedByPolicy)
                            {
                                string ee = "User " + webname + ", Error: tried MultiTargetHopMessage to some endpoints, not allowed by policy.";
                                parent.Debug(EventSeverity.Error, ee, null);
                                MeshDatabase.LogServerEvent(MeshDatabase.LogEventSource.AjaxServer, this.user, MeshDatabase.LogEventAction.AccessDenied, 0, null, ee, null, user.ToString(), webname, MeshDatabase.LogResourceType.ENDPOINT);
                            }

                            if (targetsAllowed.Count == 0) break;

                            // The forwarded message is X and command as big-endian 16-bit values
                            // followed by the body, so the first 10 + deviceCount bytes of the
                            // record shrink to 4.
                            byte[] payload = new byte[4 + (len - (10 + deviceCount))];
                            Array.Copy(buf, ptr + 10 + deviceCount, payload, 4, len - (10 + deviceCount));
                            payload[0] = (byte)(x2 >> 8); payload[1] = (byte)x2; // X
                            payload[2] = (byte)(c2 >> 8); payload[3] = (byte)c2; // Command

                            // The body format is checked after the policy checks, so a denial can
                            // already be logged for a message that is then dropped as malformed.
                            if (MeshUtils.CheckMeshMessageFormat(payload, 4, payload.Length - 4) == false)
                            {
                                string ee = "Error:Bad message encoding (1).";
                                parent.Debug(EventSeverity.Error, ee + MeshUtils.BytesToHex(payload), null);
                                break;
                            }

                            // Only traffic classified with a log action is audited, once for the
                            // whole allowed target list.
                            if (_trafficType.LogAction != MeshDatabase.LogEventAction.NoAction)
                            {
                                MeshDatabase.LogNodesEvent(targetsAllowedAsByte, string.Empty, MeshDatabase.LogEventSource.AjaxServer, this.user, _trafficType.LogAction, 0, null, null);
                            }

                            foreach (string target in targetsAllowed)
                            {
                                parent.MessageManager.SendMessage(target + consoleidhex, payload);
                            }
                            break;
                        }
                    // Same layout as MultiTargetHopMessage, but the list field must be exactly 64
                    // and holds one policy id in hex. Permission is checked once against that
                    // policy, and the message goes to every node the database lists under it.
                    case AlertCommands.MeshTargetHopMessage:
                        {
                            if (len < 12) break;
                            UInt16 x = (UInt16)IPAddress.NetworkToHostOrder((short)BitConverter.ToUInt16(buf, ptr + 4));
                            UInt16 c = (UInt16)IPAddress.NetworkToHostOrder((short)BitConverter.ToUInt16(buf, ptr + 6));
                            UInt16 policyIdLen = (UInt16)IPAddress.NetworkToHostOrder((short)BitConverter.ToUInt16(buf, ptr + 8));
                            if (policyIdLen != 64) break;
                            string policyIdStr = Encoding.UTF8.GetString(buf, ptr + 10, 64);
                            byte[] policyIdBin = MeshUtils.HexToBytes(policyIdStr);
                            if ((policyIdBin == null) || (policyIdBin.Length != 32)) break;

                            _trafficType.IdentifyHopTraffic(buf, ptr + 10 + policyIdLen, len - (10 + policyIdLen));
                            PolicyInfoBlock policy = MeshDatabase.GetPolicy(policyIdBin);
                            if (policy != null)
                            {
                                _trafficChecker.CheckHopTraffic(_trafficType, policy.WebPermissionFlags1, GetAccessRight(this.user, policy.PolicyID));
                            }
                            // When the policy is missing the checker is not run, and the null test
                            // alone causes the denial.
                            if (policy == null || !_trafficChecker.Valid)
                            {
                                string ee = "User:" + webname + ", Error: tried MeshTargetHopMessage to " + policyIdStr + ", not allowed by policy.";
                                parent.Debug(EventSeverity.Error, ee, null);
                                MeshDatabase.LogServerEvent(MeshDatabase.LogEventSource.AjaxServer, this.user, MeshDatabase.LogEventAction.AccessDenied, 0, null, ee, null, user.ToString(), webname, MeshDatabase.LogResourceType.ENDPOINT);
                                break;
                            }

                            List<byte[]> targets = parent.database.GetMeshNodes(policyIdBin);
                            // An empty node list is logged as information, not as an access
                            // denial.
                            if ((targets == null) || (targets.Count == 0))
                            {
                                string ee = "User:" + webname + " Error:No endpoints for " + policyIdStr + ".";
                                parent.Debug(EventSeverity.Information, ee, null);
                                break;
                            }

                            byte[] payload = new byte[4 + (len - (10 + policyIdLen))];
                            Array.Copy(buf, ptr + 10 + policyIdLen, payload, 4, len - (10 + policyIdLen));
                            payload[0] = (byte)(x >> 8); payload[1] = (byte)x; // X
                            payload[2] = (byte)(c >> 8); payload[3] = (byte)c; // Command

                            if (MeshUtils.CheckMeshMessageFormat(payload, 4, payload.Length - 4) == false)
                            {
                                string ee = "User:" + webname + " Error:Bad message encoding (2).";
                                parent.Debug(EventSeverity.Error, ee + MeshUtils.BytesToHex(payload), null);
                                break;
                            }

                            if (_trafficType.LogAction != MeshDatabase.LogEventAction.NoAction)
                            {
                                MeshDatabase.LogNodesEvent(new ArrayList(targets), string.Empty, MeshDatabase.LogEventSource.AjaxServer, this.user, _trafficType.LogAction, 0, null, null);
                            }

                            foreach (byte[] target in targets)
                            {
                                parent.MessageManager.SendMessage(MeshUtils.BytesToHex(target) + consoleidhex, payload);
                            }
                            break;
                        }
                    // The server id comes from +4 when the record has one, else it defaults to 1.
                    // Relay endpoint data is cleared even when a server with that id already
                    // exists, in which case nothing more happens. Handlers are attached before
                    // Connect so the Connected state reaches the browser.
                    case AlertCommands.SwarmConnect:
                        {
                            dictTunnelEndpoint.Clear();
                            UInt16 serverid = 1;
                            if (len >= 6) { serverid = (UInt16)IPAddress.NetworkToHostOrder((short)BitConverter.ToUInt16(buf, ptr + 4)); }
                            if (this.swarmservers == null) { this.swarmservers = new Hashtable(); }
                            LocalSwarmServer server = (LocalSwarmServer)this.swarmservers[serverid];
                            if (server != null) break;
                            if (restrictionCookie == null)
                            {
                                server = new LocalSwarmServer(this.webname, serverid);
                            }
                            else
                            {
                                server = new LocalSwarmServer(this.restrictionCookieStr, serverid);
                            }
                            
                            server.OnConnectionStateChanged += server_OnConnectionStateChanged;
                            server.OnCommand += server_OnCommand;
                            this.swarmservers[serverid] = server;
                            server.Connect();
                            break;
                        }
                    // Forwards the bytes after the server id to a connected server only after the
                    // mesh format check and CheckSwarmDataMessage pass; a payload rewritten by
                    // that check replaces the original.
                    case AlertCommands.SwarmData:
                        {
                            UInt16 serverid = 1;
                            if (len >= 6) { serverid = (UInt16)IPAddress.NetworkToHostOrder((short)BitConverter.ToUInt16(buf, ptr + 4)); }
                            if (this.swarmservers == null) break;
                            LocalSwarmServer server = (LocalSwarmServer)this.swarmservers[serverid];
                            if ((server == null) || (server.CurrentState != LocalSwarmServer.State.Connected)) break;
                            if (MeshUtils.CheckMeshMessageFormat(buf, ptr + 6, len - 6) == false) break;
                            byte[] newdata;
                            if (CheckSwarmDataMessage(serverid, buf, ptr + 6, len - 6, out newdata) == false) break;
                            BinaryWriter writer = MeshUtils.GetBinaryWriter();
                            if (newdata == null) { writer.Write(buf, ptr + 6, len - 6); } else { writer.Write(newdata, 0, newdata.Length); }
                            // The writer is not recycled here after server.Write.
                            server.Write(writer);
                            break;
                        }
                    // Only the state-change handler is detached before Disconnect, so this session
                    // sends no SwarmDisconnect record for a disconnect the browser asked for,
                    // while the command handler stays attached.
                    case AlertCommands.SwarmDisconnect:
                        {
                            dictTunnelEndpoint.Clear();
                            UInt16 serverid = 1;
                            if (len >= 6) { serverid = (UInt16)IPAddress.NetworkToHostOrder((short)BitConverter.ToUInt16(buf, ptr + 4)); }
                            if (this.swarmservers == null) break;
                            LocalSwarmServer server = (LocalSwarmServer)this.swarmservers[serverid];
                            if (server == null) break;
                            server.OnConnectionStateChanged -= server_OnConnectionStateChanged;
                            server.Disconnect();
                            this.swarmservers.Remove(serverid);
                            break;
                        }
                    // Requires exactly 74 bytes: type at +4, connect type at +6, a 16-bit field at
                    // +8 and a 64-character hex node id at +10. The reply echoes the 70 bytes
                    // after the header, with the field at +8 (reply bytes 4-5) overwritten by the
                    // chosen server id or an error id above 50000.
                    case AlertCommands.SwarmGetBestId:
                        {
                            if (len != 74) break;
                            UInt16 type = (UInt16)IPAddress.NetworkToHostOrder((short)BitConverter.ToUInt16(buf, ptr + 4));
                            UInt16 connectType = (UInt16)IPAddress.NetworkToHostOrder((short)BitConverter.ToUInt16(buf, ptr + 6));
                            byte[] nodeid = MeshUtils.HexToBytes(Encoding.UTF8.GetString(buf, ptr + 10, 64));
                            UInt16 serverid = 0;
                            if ((nodeid == null) || (nodeid.Length != 32))
                            {
                                serverid = SWARM_ID_ERROR_OFFSET + 2; // Error: Failed to find endpoint device
                            }
                            else if (MeshDatabase.GetNodeInformation(nodeid, out var policy, out var nodeInfo, nodesinfo) && nodeInfo != null && policy != null)
                            {
                                if (!policy.IsWebServiceAllowed(PolicyInfoBlock.WebServicePermissionFlags.TcpRelay))
                                {
                                    string ee = "User:" + webname + ", Error: tried getting lead Swarm server for " + MeshUtils.BytesToHex(nodeid) + ", not allowed by policy.";
                                    parent.Debug(EventSeverity.Error, ee, null);
                                    MeshDatabase.LogServerEvent(MeshDatabase.LogEventSource.AjaxServer, this.user, MeshDatabase.LogEventAction.AccessDenied, 0, null, ee, null, user.ToString(), webname, MeshDatabase.LogResourceType.ENDPOINT);
                                    serverid = SWARM_ID_ERROR_OFFSET + 22; // Error: No permission because of a policy.
                                }
                                else
                                {
                                    // Bit 0 of the connect type selects the two-step search: the
                                    // 16992 query first and, when it returns 0, the 16993 query
                                    // with tryregular cleared. Without that bit, one 16990 query
                                    // is made.
                                    bool tryregular = ((connectType & 1) != 0);
                                    if (tryregular)
                                    {
                                        serverid = MeshDatabase.FindBestSwarmServer(this.user, this.webname, nodeid, ref tryregular, 16992);
                                        if (serverid == 0) { tryregular = false; serverid = MeshDatabase.FindBestSwarmServer(this.user, this.webname, nodeid, ref tryregular, 16993); }
                                    }
                                    else
                                    {
                                        tryregular = false;
                                        serverid = MeshDatabase.FindBestSwarmServer(this.user, this.webname, nodeid, ref tryregular, 16990);
                                    }
                                }
                            }
                            else
                            {
                                serverid = SWARM_ID_ERROR_OFFSET + 2; // Error: Failed to find endpoint device
                            }
                            byte[] serverInfo = new byte[70];
                            Array.Copy(buf, ptr + 4, serverInfo, 0, 70);
                            serverInfo[4] = (byte)(serverid >> 8);
                            serverInfo[5] = (byte)serverid;
                            BrowserTerminalWriteCommand(AjaxAlertSession.AlertCommands.SwarmGetBestId, serverInfo, 0, serverInfo.Length);
                            break;
                        }
                    // Stores the rest of the record as UTF-8 text; at least one byte of text is
                    // required.
                    case AlertCommands.ApplicationId:
                        {
                            if (len < 5)
                            {
                                string ee = "User:" + webname + " Error:Bad ApplicationId command, too short.";
                                parent.Debug(EventSeverity.Error, ee, null);
                                break;
                            }
                            applicationid = Encoding.UTF8.GetString(buf, ptr + 4, len - 4);
                            break;
                        }
                    // Reads a big-endian 32-bit length at +4 for the next record, while the Jumbo
                    // record itself is skipped by its own length field.
                    case AlertCommands.Jumbo:
                        {
                            this.NextJumboCommand = IPAddress.NetworkToHostOrder(BitConverter.ToInt32(buf, ptr + 4));
                            break;
                        }
                    // Unhandled commands are skipped by their length after a warning, so parsing
                    // continues with the next record.
                    default:
                        {
                            string eem = "AlertCommands : " + cmd.ToString() + " is not supported.";
                            parent.Debug(EventSeverity.Warning, eem, null);
                            break;

                        }
                }
                // Advances by the effective length, which for the record after a Jumbo is the
                // Jumbo value.
                ptr += len;
            }
            return ptr;
        }

        /// <summary>
        /// Reports Connected and Disconnected as SwarmConnect and SwarmDisconnect records carrying
        /// the big-endian server id; other states send nothing.
        /// </summary>
        void server_OnConnectionStateChanged(LocalSwarmServer sender)
        {
            byte[] data = BitConverter.GetBytes(IPAddress.HostToNetworkOrder((short)sender.serverid));
            if (sender.CurrentState == LocalSwarmServer.State.Connected)
            {
                BrowserTerminalWriteCommand(AlertCommands.SwarmConnect, data, 0, 2);
            }
            else if (sender.CurrentState == LocalSwarmServer.State.Disconnected)
            {
                BrowserTerminalWriteCommand(AlertCommands.SwarmDisconnect, data, 0, 2);
            }
        }

        /// <summary>
        /// Passes swarm server output to the browser unchanged as SwarmData tagged with the server
        /// id; this direction is not checked.
        /// </summary>
        void server_OnCommand(LocalSwarmServer sender, byte[] data, int off, int len)
        {
            BrowserTerminalWriteCommand2(AlertCommands.SwarmData, sender.serverid, data, off, len);
        }

        /// <summary>
        /// Turns one bus message into up to two records. When the source is a known node, a
        /// ComputerInfo record carries the 64 id bytes, big-endian node type and a length-prefixed
        /// UTF-8 name. Then a HopMessage record carries the 64 id bytes followed by the message.
        /// sourcehex needs at least 64 ASCII characters, and only its first 64 bytes are sent.
        /// </summary>
        public void ProcessBusMessage(string sourcehex, byte[] message)
        {
            byte[] sourcebytes = Encoding.UTF8.GetBytes(sourcehex);
            BinaryWriter writer = MeshUtils.GetBinaryWriter();
            string nodename = null;
            int nodetype = 0;
            if (sourcehex.StartsWith("00000000") == false)
            {
                if (parent.database.GetNodeNameAndType(MeshUtils.HexToBytes(sourcehex), out nodename, out nodetype))
                {
                    byte[] nodenamebytes = Encoding.UTF8.GetBytes(nodename);
                    writer.Write(sourcebytes, 0, 64);
                    writer.Write(IPAddress.HostToNetworkOrder((short)nodetype));
                    writer.Write(IPAddress.HostToNetworkOrder((short)nodenamebytes.Length));
                    writer.Write(nodenamebytes, 0, nodenamebytes.Length);
                    byte[] data1 = ((MemoryStream)writer.BaseStream).ToArray();
                    BrowserTerminalWriteCommand(AlertCommands.ComputerInfo, data1, 0, data1.Length);
                }
            }
            // Truncating the MemoryStream to 0 also moves its position back to 0, so the writer is
            // reused cleanly whether or not ComputerInfo was written.
            writer.BaseStream.SetLength(0);
            writer.Write(sourcebytes, 0, 64);
            writer.Write(message, 0, message.Length);
            byte[] data = ((MemoryStream)writer.BaseStream).ToArray();
            MeshUtils.RecycleBinaryWriter(writer);
            BrowserTerminalWriteCommand(AlertCommands.HopMessage, data, 0, data.Length);
        }

        /// <summary>
        /// Returns the user's right on the endpoint group as an object, or null when the manager
        /// returns a negative value; callers pass that null on to the traffic checker.
        /// </summary>
        public AccessRights GetAccessRight(Guid userId, byte[] endpointGroupId)
        {
            var accessRight = _endpointGroupManager.GetRightByUserIdAndEndpointGroupId(userId, endpointGroupId);

            if (accessRight > -1)
            {
                return accessRight.ToObject();
            }

            return null;
        }

        /// <summary>
        /// Only TCPRELAY blocks with a header length over 8 are examined; all other blocks and
        /// relay operations pass. CONNECT and DIRECTCONNECT4 store the endpoint's realm and data
        /// under the relay id, and DISCONNECT forgets them. DATA goes through the realm check and
        /// CheckTcpRelayData, whose result and rewritten payload decide the outcome. Any exception,
        /// such as reading past the buffer, rejects the message.
        /// </summary>
        private bool CheckSwarmDataMessage(UInt16 serverid, byte[] data, int off, int len, out byte[] newdata)
        {
            newdata = null;
            if ((data == null) || (data.Length - off < 4) || (len < 4)) return false; // Message is too short

            EmaUtils emaUtils = new EmaUtils();

            // Get the message type
            try
            {
                // Block layout: type at +0, length at +2, relay id at +4, operation at +6, all
                // big-endian 16-bit, then operation data from +8.
                ProtocolBlocks cmd = (ProtocolBlocks)IPAddress.NetworkToHostOrder((short)BitConverter.ToUInt16(data, off));
                UInt16 hdrLen = (UInt16)IPAddress.NetworkToHostOrder((short)BitConverter.ToUInt16(data, off + 2));
                switch (cmd)
                {
                    case ProtocolBlocks.TCPRELAY:
                        {
                            UInt16 relayid = (UInt16)IPAddress.NetworkToHostOrder((short)BitConverter.ToUInt16(data, off + 4));
                            MeshInterface.TcpRelayOperation relayaction = (MeshInterface.TcpRelayOperation)IPAddress.NetworkToHostOrder((short)BitConverter.ToUInt16(data, off + 6));
                            if (hdrLen <= 8) break;
                            switch (relayaction)
                            {
                                case MeshInterface.TcpRelayOperation.CONNECT:
                                case MeshInterface.TcpRelayOperation.DIRECTCONNECT4:
                                    {
                                        byte[] endpointIdBytes = new byte[32];
                                        // The 32 raw bytes after the relay header are taken as the
                                        // target endpoint id.
                                        Array.Copy(data, off+8,endpointIdBytes, 0, endpointIdBytes.Length);
                                        string endpointId = MeshUtils.BytesToHex(endpointIdBytes);


                                        // The realm is stored before the node lookup, so a failed
                                        // lookup still leaves it in dictTunnelRealm.
                                        CurrentRealm = MeshDatabase.GetEndpointConnectRealm(endpointIdBytes);
                                        dictTunnelRealm[relayid] = CurrentRealm;
                                        EndpointIdStr = endpointId;
                                        if (MeshDatabase.GetNodeInformation(endpointIdBytes, out var policyInfo, out var nodeInfo, nodesinfo) && nodeInfo != null && policyInfo != null)
                                        {
                                            var endpointData = new AjaxAlertSession_EndpointData
                                            {
                                                endpointId = endpointId, mi = policyInfo, ni = nodeInfo, CurrentAccessRights = GetAccessRight(this.user, policyInfo.PolicyID)
                                            };
                                            dictTunnelEndpoint[relayid] = endpointData;
                                        }
                                        else
                                        {
                                            string ee = $"User:{webname} Error:Cannot get endpoint data.";
                                            parent.Debug(EventSeverity.Error, ee, null);
                                            BrowserTerminalWrite_SwarmData_TCPRelay_Error(serverid, relayid, MeshTcpTunnelStream.TcpDisconnectCodes.TargetNodeNotFound);
                                            return false;
                                        }
                                        break;
                                    }
                                case MeshInterface.TcpRelayOperation.DISCONNECT:
                                    {
                                        dictTunnelEndpoint.Remove(relayid); dictTunnelRealm.Remove(relayid); break;
                                    }
                                case MeshInterface.TcpRelayOperation.DATA:
                                    {
                                        // The relay payload is the hdrLen - 8 bytes after the
                                        // relay header, e.g. hdrLen 40 gives 32 bytes from +8.
                                        byte[] relayData = new byte[hdrLen - 8];
                                        Array.Copy(data, off + 8, relayData, 0, relayData.Length);
                                        
                                        #region Realm check
                                        // TryGetValue sets CurrentRealm to null for an unknown
                                        // relay, which skips the realm check.
                                        dictTunnelRealm.TryGetValue(relayid, out CurrentRealm);
                                        if (dictTunnelEndpoint.TryGetValue(relayid, out var realmEndpoint) && realmEndpoint != null) { EndpointIdStr = realmEndpoint.endpointId; }
                                        if(!string.IsNullOrEmpty(CurrentRealm) )
                                        {
                                            string TestRealm = UTF8Encoding.ASCII.GetString(relayData);
                                            if (TestRealm.Contains("Digest:"))
                                            {
                                                // The 39 characters starting at "Digest:" must equal
                                                // the stored realm exactly, or the relay is refused
                                                // with AuthFailed. If fewer than 39 characters
                                                // remain, Substring throws and the outer catch
                                                // rejects the message.
                                                string DigestString=TestRealm.Substring(TestRealm.IndexOf("Digest:"), DigestLength);
                                                if (CurrentRealm!= DigestString)
                                                {
                                                    string ee = $"Different realm reported by Endpoint, operation cancelled: {EndpointIdStr}";
                                                    parent.Debug(EventSeverity.Error, ee, null);
                                                    BrowserTerminalWrite_SwarmData_TCPRelay_Error(serverid, relayid, 
                                                        MeshTcpTunnelStream.TcpDisconnectCodes.AuthFailed);
                                                    return false;
                                                }
                                            }
                                        }
                                        #endregion Realm check

                                        // Endpoint data exists only after a successful CONNECT on
                                        // this relay since the last clear.
                                        if (!dictTunnelEndpoint.ContainsKey(relayid))
                                        {
                                            string eeError = $"User:{webname} Error: Cannot get endpoint data for this tunnel.";
                                            parent.Debug(EventSeverity.Error, eeError);
                                            BrowserTerminalWrite_SwarmData_TCPRelay_Error(serverid, relayid,
                                                MeshTcpTunnelStream.TcpDisconnectCodes.TargetNodeNotFound);
                                            return false;
                                        }

                                        return CheckTcpRelayData(data, relayData, relayid, serverid, off, out newdata);
                                    }
                            }
                            break;
                        }
                    // REALMS and every other block type pass unchanged.
                    case ProtocolBlocks.REALMS:
                        {
                        }
                        break;
                    default:
                        break;
                }
            }
            catch (Exception ex)
            {
                string exMsg = $"User:{webname}";
                parent.Debug(EventSeverity.Error, exMsg, ex);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Rewrites a digest reply only when payload bytes 1-3 are all 5 and the byte at 4 is
        /// Digest2. The endpoint's stored credential string must split on commas into exactly two
        /// parts, and the first part is used as the password. Other auth types pass unchanged, and
        /// a missing or malformed credential refuses the relay with Unknown.
        /// </summary>
        private bool HandleAMTRedirectAuthenticationIntercept(ushort serverid, ushort relayid, AjaxAlertSession_EndpointData endpointData, byte[] data, byte[] data_sub, int off, out byte[] newdata)
        {
            newdata = null;

            // If this is the special case of an AMT configured machine and we are trying to access KVM or Terminal, we interrupt this connection and patch the remote authentication.
            byte authTypeSupported = data_sub[1];
            Int16 digestRealmLen = data_sub[2], nonceLen = data_sub[3];

            if (authTypeSupported == 5 && digestRealmLen == 5 && nonceLen == 5)
            {
                string CredString = AMTProvision.GetAmtUserInfo(MeshUtils.HexToBytes( endpointData.endpointId));
                if (!string.IsNullOrEmpty(CredString))
                {
                    string[] creds = CredString.Split(new char[] { ',' });
                    if (creds.Length == 2)
                    {
                        parent.Debug(EventSeverity.Information, "Handling authentication for AMT redirect service.");
                        UInt16 AmtAuthType = data_sub[4];
                        UInt32 clientNC = BitConverter.ToUInt32(data_sub, 5);
                        if (AmtAuthType == (UInt16)AuthTypeEnum.Digest2)
                        {
                            parent.Debug(EventSeverity.Information, $"Handling good digest auth - type {AmtAuthType.ToString()}");

                            // From offset 9 the fields are each a length byte followed by that
                            // many bytes, in the order user, realm, nonce, URI, client nonce,
                            // nonce count, qop. The client nonce and count are skipped and
                            // replaced by a fresh 32-character random string and the fixed count
                            // 00000002.
                            var headerLen = 9; 

                            // Reconstruct the digest response from the incoming fields.
                            byte userlen = data_sub[headerLen];
                            byte[] username = new byte[userlen];
                            Array.Copy(data_sub, headerLen + 1, username, 0, userlen);

                            string user = Encoding.ASCII.GetString(username);

                            headerLen += userlen + 1;
                            byte digestRealmLength = data_sub[headerLen];
                            byte[] digestRealm = new byte[digestRealmLength];
                            Array.Copy(data_sub, headerLen + 1, digestRealm, 0, digestRealmLength);

                            string realm = Encoding.ASCII.GetString(digestRealm);

                            headerLen += digestRealmLength + 1;
                            byte roalen = data_sub[headerLen];
                            byte[] roa = new byte[roalen];
                            Array.Copy(data_sub, headerLen + 1, roa, 0, roalen);

                            string doa = Encoding.ASCII.GetString(roa);

                            headerLen += roalen + 1;
                            byte urilen = data_sub[headerLen];
                            byte[] uriBytes = new byte[urilen];
                            Array.Copy(data_sub, headerLen + 1, uriBytes, 0, urilen);

                            string uri = Encoding.ASCII.GetString(uriBytes);

                            headerLen += urilen + 1;
                            byte genLen = data_sub[headerLen];

                            string rn = new RandomStringGenerator().GenerateRandomString(32, true);

                            headerLen += genLen + 1;
                            byte tclen = data_sub[headerLen];

                            string nc = "00000002";

                            headerLen += tclen + 1;
                            byte qoplen = data_sub[headerLen];
                            byte[] qop = new byte[qoplen];
                            Array.Copy(data_sub, headerLen + 1, qop, 0, qoplen);

                            string qopstr = Encoding.ASCII.GetString(qop);
                            string Digest = new DigestComputer(new DigestHasherMD5()).ComputeDigest(new DigestAccessAuthData
                            {
                                Username = user, Realm = realm, Password = creds[0], Nonce = doa, NonceCount = nc, ClientNonce = rn, Qop = qopstr, Method = "POST", Uri = uri
                            });
                            // The total is the field lengths plus 7 length bytes, plus qoplen + 1.
                            // Example: user 5, realm 20, nonce 32, URI 10, client nonce 32, count
                            // 8 and a 32-character digest give 146, and qop "auth" adds 5 for 151.
                            int mpdLength = userlen + digestRealmLength + roalen + urilen + genLen + tclen + Digest.Length + 7;
                            if (AmtAuthType == (UInt16)AuthTypeEnum.Digest2) { mpdLength += (qoplen + 1); }

                            // The 4-byte little-endian total comes first (151 gives 0x97, 0, 0,
                            // 0), then each field as a length character and its text, with the
                            // digest placed before qop.
                            string sentence = ((char)(mpdLength & 0xff)).ToString();
                            sentence += ((char)((mpdLength >> 8) & 0xff)).ToString();
                            sentence += ((char)((mpdLength >> 16) & 0xff)).ToString();
                            sentence += ((char)((mpdLength >> 24) & 0xff)).ToString();
                            sentence += ((char)userlen).ToString();
                            sentence += user;
                            sentence += ((char)digestRealmLength).ToString();
                            sentence += realm;
                            sentence += ((char)roalen).ToString();
                            sentence += doa;
                            sentence += ((char)urilen).ToString();
                            sentence += uri;
                            sentence += ((char)genLen).ToString();
                            sentence += rn;
                            sentence += ((char)tclen).ToString();
                            sentence += nc;
                            sentence += ((char)Digest.Length).ToString();
                            sentence += Digest;
                            if (AmtAuthType == (UInt16)AuthTypeEnum.Digest2)
                            {
                                sentence += ((char)qoplen).ToString();
                                sentence += qopstr;
                            }

                            // Each character is cut to the low byte of its UTF-16 encoding, so the
                            // string works as a byte buffer and length characters up to 255 keep
                            // their value.
                            byte[] asBytes = new byte[sentence.Length];
                            for (int x = 0; x < sentence.Length; x++)
                                asBytes[x] = System.Text.Encoding.Unicode.GetBytes(new char[] { sentence[x] })[0];

                            // The new block keeps the first 13 bytes of the original block and
                            // zeroes bytes 9-11, which are payload bytes 1-3 tested above. It
                            // writes the new big-endian total at +2 and appends the rebuilt
                            // fields, so 151 rebuilt bytes give a 164-byte block.
                            int metalayerHeaderLen = (13 + asBytes.Length);
                            Int16 metalayerHeaderLenAsInt16 = (short)(metalayerHeaderLen);

                            //Adjust the length value on the metaplayer;
                            newdata = new byte[metalayerHeaderLen];
                            Array.Copy(data, off, newdata, 0, 13);
                            newdata[9] = newdata[10] = newdata[11] = 0;
                            Array.Copy(System.BitConverter.GetBytes(System.Net.IPAddress.HostToNetworkOrder(metalayerHeaderLenAsInt16)), 0, newdata, 2, 2);
                            Array.Copy(asBytes, 0, newdata, 13, asBytes.Length);
                            return true;
                        }

                        // A non-Digest2 auth type passes with newdata left null.
                        return true;
                    }

                    string ee = $"User:{webname}, Error: tried AMT auth for KVM or terminal for {endpointData.endpointId}, not able to get correct AMT credential.";
                    parent.Debug(EventSeverity.Error, ee, null);
                    BrowserTerminalWrite_SwarmData_TCPRelay_Error(serverid, relayid, MeshTcpTunnelStream.TcpDisconnectCodes.Unknown);
                    return false;
                }

                string eee = $"User:{webname}, Error: tried AMT auth for KVM or terminal for {endpointData.endpointId}, not able to get AMT credential.";
                parent.Debug(EventSeverity.Error, eee, null);
                BrowserTerminalWrite_SwarmData_TCPRelay_Error(serverid, relayid, MeshTcpTunnelStream.TcpDisconnectCodes.Unknown);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Classifies the relay payload and checks it against the endpoint's web permission flags
        /// and the access right captured at CONNECT. A refusal is logged with the traffic type's
        /// log action and sends the checker's disconnect code to the browser. An accepted payload
        /// either goes to the AMT intercept, whose result is returned and which skips the success
        /// audit, or is audited when the checker asks for it.
        /// </summary>
        private bool CheckTcpRelayData(byte[] originalData, byte[] relayData, UInt16 relayId, UInt16 serverId, int offset, out byte[] newData)
        {
            newData = null;
            // The indexer needs the relay id to be present; CheckSwarmDataMessage has already
            // checked it with ContainsKey.
            var endpointData = dictTunnelEndpoint[relayId];

            if (endpointData == null || endpointData.mi == null) return false;

            _trafficType.IdentifyTcpRelayData(relayData);

            _trafficChecker.CheckTcpRelayDataTraffic(_trafficType, endpointData.mi.WebPermissionFlags1,
                endpointData.CurrentAccessRights);

            if (!_trafficChecker.Valid)
            {
                string ee = $"User {webname} tried {_trafficType.FeatureType} for {endpointData.endpointId} with failure {_trafficChecker.DisconnectCodes}";
                parent.Debug(EventSeverity.Error, ee, null);
                MeshDatabase.LogServerEvent(MeshDatabase.LogEventSource.AjaxServer, this.user, _trafficType.LogAction, 0, null, ee, null, user.ToString(), webname, MeshDatabase.LogResourceType.ENDPOINT);
                BrowserTerminalWrite_SwarmData_TCPRelay_Error(serverId, relayId, _trafficChecker.DisconnectCodes);
                return false;
            }

            if (_trafficChecker.NeedToHandleAmtRedirectIntercept)
            {
                return HandleAMTRedirectAuthenticationIntercept(serverId, relayId, endpointData, originalData, relayData, offset, out newData);
            }

            if (_trafficChecker.DoAuditLogForSuccess)
            {
                MeshDatabase.LogNodeEvent(MeshUtils.HexToBytes(endpointData.endpointId), null, MeshDatabase.LogEventSource.AjaxServer, this.user, _trafficType.LogAction, 0, null, null, webname);
            }

            return true;
        }
    }
}
