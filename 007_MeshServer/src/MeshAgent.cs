/*
 * Serves one connected agent over a TLS stream. StartAsync reads length-prefixed blocks, each with
 * a 2-byte command and a 2-byte big-endian total length, and hands every block to ProcessCommand.
 * ProcessCommand accepts nothing but PROXY until a valid NODEINFO arrives. NODEINFO checks the
 * node against the identity fixed when the connection was made, stores it, alerts peer servers
 * and, on first contact, starts the greeting, the Windows AMT pre-check and optional endpoint
 * unification. Other blocks update targets, power state, relays, hop messages and the chunked
 * agent update that PerformTimerChecks begins, while HandleAmtProvisioningMessage runs the AMT
 * activation exchange with its OTP confirmation. Outgoing data passes through Write and
 * WriteExAsync, which serialise frames with a semaphore, and Shutdown tears the connection down,
 * guarded by the Closed flag.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Net;
using System.Net.Sockets;
using System.Net.Security;
using System.Text;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Threading.Tasks;
using System.Globalization;
using System.Linq;
using System.Data;
using System.Data.SqlClient;
using System.Security.Cryptography;
using MeshInterface;
using MeshServersCommon;
using MeshServersCommon.code;
using MeshServersCommon.code.CertificateManagement;
using MeshServersCommon.code.DB;
using MeshServersCommon.code.DB.Managers;
using MeshServersCommon.code.DB.Models;
using MeshServersCommon.code.DB.Repositories;
using MeshServersCommon.code.DoSMitigation;
using MeshServersCommon.code.Manageability.AMT.Model;
using MeshServersCommon.code.Manageability.AMT.Repositories;
using MeshServersCommon.Manageability.AMT.Provision;
using MeshServer.code;
using MeshServer.code.DuplicateEndpointsUnification;
using Microsoft.Win32;
using System.Runtime.CompilerServices;
using EventSeverity = MeshServersCommon.SoftwareManager.EventSeverity;

namespace MeshServer
{
    public sealed class MeshAgent
    {
        public enum StunResult
        {
            Unknown = 0,
            NoNAT = 1,
            FullConeNAT = 2,
            SymetricNAT = 3,
            RestrictedNAT = 4,
            PortRestrictedNAT = 5,
        }

        /// <summary>
        /// Mode values that SetLocalAdminMode sends to the agent as a 4-byte field, ahead of
        /// optional credentials.
        /// </summary>
        public enum AgentLocalAdminMode
        {
            DoNotChange = 0,
            NoAdmin = 1,
            PublicInfo = 2,
            PrivateInfo = 3,
            PrivateInfoManage = 4,
            PublicInfoManage = 5,
            AllPublic = 6,
        }

        /// <summary>
        /// Agent update state. PerformTimerChecks moves PendingDownload to Downloading, and the
        /// infocode 6 handler in ProcessCommand sets None again once the last chunk has gone out;
        /// the value 2 has no member.
        /// </summary>
        public enum UpdateAction
        {
            None = 0,
            PendingDownload = 1,
            Downloading = 3
        }

        /// <summary>
        /// Labels for the five WMI checks that RunAmtPreCheck issues; each value is tied to its
        /// request cookie through SetRequestDetails, and the Description text names the check.
        /// </summary>
        internal enum AmtPreCheckSteps
        {
            [Description("Installed Intel HECI Driver?")]
            HECIDriver = 0,
            [Description("Unconfigured devices?")]
            UnconfiguredDevices = 1,
            [Description("DNS suffix configured?")]
            DNS = 2,
            [Description("Active VPN connection?")]
            VPN = 3,
            [Description("Usable network interaces?")]
            IntelNICs = 4
        }

        /// <summary>
        /// Decoded form of a MESSAGERELAY block: a 32-byte target id and a 32-byte source id, then
        /// big-endian flags, counter, timestamp and two ports, then the payload in message.
        /// totalmessage keeps the whole block including its header, and certificate is handed to
        /// SendHopMessage when a reply goes back over the hop.
        /// </summary>
        public class MeshHoppingMessage
        {
            public byte[] target;
            public byte[] source;
            public int flags;
            public int counter;
            public int timestamp;
            public ushort targetport;
            public ushort sourceport;
            public byte[] message;
            public byte[] totalmessage;
            public X509Certificate2 certificate;
        }

        /// <summary>
        /// 32 zero bytes, written in place of the mesh id when a node alert is built for a block
        /// that has no trusted policy.
        /// </summary>
        private static Byte[] NullNodeId = new Byte[32];
        /// <summary>
        /// A complete 4-byte block that SendPing writes unchanged.
        /// </summary>
        private static byte[] g_ping = new byte[] { 0, 15, 0, 4 };
        /// <summary>
        /// StartAsync reads straight from the TLS stream, while writes go through bstream wrapped
        /// around it. OnDisconnect sets both to null, and the read loop, Write, SendTime and
        /// PerformTimerChecks test for null to find a closed link.
        /// </summary>
        private SslStream stream = null;
        private BufferedStream bstream = null;
        private TcpClient client;
        private IPEndPoint endpoint;
        public object Tag;
        /// <summary>
        /// Set from the authenticated connection in the constructor. Only a test agent in debug
        /// mode replaces it, so NODEINFO blocks that carry any other id are rejected.
        /// </summary>
        public Byte[] NodeId;
        public String NodeIdHex;
        public Byte[] MeshId;
        public String MeshIdHex;
        public int NodeIdentity;
        /// <summary>
        /// Null until the first accepted NODEINFO. ProcessCommand refuses most commands while it is
        /// null, and later blocks replace it only when they carry a higher Serial.
        /// </summary>
        public NodeInfoBlock NodeInfo = null;
        /// <summary>
        /// Lets a second Shutdown call return at once instead of repeating the teardown.
        /// </summary>
        bool Closed = false;
        /// <summary>
        /// Relay sessions keyed by the ushort id carried in TCPRELAY blocks. Shutdown closes them
        /// all and sets the table to null, after which relay blocks are ignored.
        /// </summary>
        public Hashtable RelayConnections;
        public DateTime[] RelayConnectionsCooldown = new DateTime[TcpRelay.MESH_TCPRELAY_SOCKETCOUNT];
        /// <summary>
        /// Cleared once the agent reports a SERVERECHO table or a stored NODENOTIFY target.
        /// </summary>
        public bool FirstReport = true;
        public uint agentversion;
        public String CertificateName = "";
        public bool SwarmDirectRouting = false;
        /// <summary>
        /// Proxy string from a PROXY block received before node info; it is passed to
        /// StoreNodeInfo.
        /// </summary>
        private string proxy;
        /// <summary>
        /// When true, HandleAmtProvisioningMessage sends no OTP and treats any function as the
        /// confirmation step.
        /// </summary>
        bool IntelAmtOtpSkip = false;

        // Agent Update Control
        public UpdateAction AgentUpdateAction = UpdateAction.None;
        /// <summary>
        /// Earliest time at which PerformTimerChecks may start a pending download; MaxValue keeps
        /// it from starting until this is set.
        /// </summary>
        public DateTime AgentUpdateActionStart = DateTime.MaxValue;
        /// <summary>
        /// The whole update image; AgentFilePtr is the offset of the next chunk, sent when the
        /// agent asks with infocode 6.
        /// </summary>
        public byte[] AgentUpdateBin;
        public FileInfo AgentUpdateFile;
        public Int32 AgentFileLen;
        public Int32 AgentFilePtr;
        public FileStream AgentFileStream;
        /// <summary>
        /// Pong round last confirmed for this agent; ConfirmPong copies
        /// CentralServer.Server.timepongcounter into it.
        /// </summary>
        public Int32 PongCounter = -1;
        /// <summary>
        /// Set once AGENT_START has been posted, so that Shutdown posts AGENT_STOP only for agents
        /// that announced a start.
        /// </summary>
        private Boolean BusNotified = false;

        /// <summary>
        /// When set, each inbound and outbound block and the shutdown reason are appended to it as
        /// text lines.
        /// </summary>
        public FileStream DumpFile = null;

        // Endpoints to check for time skew
        private MeshServer.code.AmtClockSync.QueueHash _amtTimeSyncEndPoints;

        //writingDataSemaphore
        private readonly SemaphoreSlim _writeSemaphore = new SemaphoreSlim(1, 1);
        /// <summary>
        /// Cancelled by CleanupSemaphore, so writers still waiting on _writeSemaphore end with an
        /// exception that WriteExAsync logs.
        /// </summary>
        private readonly CancellationTokenSource _writeCancellationTokenSource = new CancellationTokenSource();
        private readonly IEndpointAmtSetupRepository _endpointAmtSetupRepository = new EndpointAmtSetupRepository();

        /// <summary>
        /// Replaced by a new instance when StartAsync begins; Shutdown disposes it.
        /// </summary>
        private IAmtActivationCerts _amtActivationCerts = new AmtActivationCerts();
        /// <summary>
        /// Makes CleanupSemaphore run its steps only once.
        /// </summary>
        private bool _writeCancellationTokenDisposed = false;

        /// <summary>
        /// Open viewer window, if any; every inbound and outbound block is passed to it.
        /// </summary>
        public CommandViewerForm CommandViewer = null;

        /// <summary>
        /// Wraps the TLS stream in a BufferedStream for writes, captures the remote endpoint,
        /// starts PongCounter at the server's current counter and takes the shared AMT clock-check
        /// queue.
        /// </summary>
        public MeshAgent(CentralServer server, TcpClient client, SslStream stream, X509Certificate2[] certs, string NodeIdHex, byte[] NodeId)
        {
            this.client = client;
            this.stream = stream;
            this.bstream = new BufferedStream(stream);
            this.NodeId = NodeId;
            this.NodeIdHex = NodeIdHex;
            // The endpoint is kept so the direct-routing check, the provisioning hello address and
            // the log messages still have it after the socket is gone.
            endpoint = (IPEndPoint)client.Client.RemoteEndPoint;
            PongCounter = server.timepongcounter;
            _amtTimeSyncEndPoints = CentralServer.amtTimeSyncEndPoints;
        }

        public IPEndPoint GetEndPoint()
        {
            return endpoint;
        }

        // Show the agent communication command histry
        public void ShowCommandViewer()
        {
            // Activates a viewer that is already open instead of opening a second one.
            if (CommandViewer != null) { CommandViewer.Activate(); } else { CommandViewer = new CommandViewerForm(this); CommandViewer.Show(); }
        }

        // Hide the agent communication command histry
        public void HideCommandViewer()
        {
            // The field is cleared before Close, so code that tests CommandViewer stops reaching
            // the form once it begins to close.
            if (CommandViewer != null) { var temp = CommandViewer; CommandViewer = null; temp.Close(); temp.Dispose(); }
        }

        /// <summary>
        /// Computer name from the last accepted node info, or "(Unknown)" before any has arrived.
        /// </summary>
        public String Name => (NodeInfo != null && NodeInfo.ComputerInfo != null) ? NodeInfo.ComputerInfo.Name : "(Unknown)";

        /// <summary>
        /// Writes one line made of the local long time, the milliseconds in parentheses and the
        /// message, as UTF-8 ending in CRLF; it does nothing when there is no dump file.
        /// </summary>
        private void LogToDumpFile(String msg)
        {
            if (DumpFile == null)
                return;
            DateTime now = DateTime.Now;
            String x = now.ToLongTimeString() + " (" + now.Millisecond.ToString() + ") " + msg + "\r\n";
            var b = Encoding.UTF8.GetBytes(x);
            if (DumpFile != null) { DumpFile.Write(b, 0, b.Length); }
        }

        // Walk though the commands in a block and log them
        private void LogToDumpFile(bool inbound, byte[] buf, int off, int len)
        {
            if (DumpFile == null) return;

            // Only the first block header is decoded, with the big-endian command at off and the
            // big-endian length at off+2; the hex dump still covers all len bytes.
            ProtocolBlocks cmd = (ProtocolBlocks)System.Net.IPAddress.NetworkToHostOrder((short)System.BitConverter.ToUInt16(buf, off));
            UInt16 cmdlen = (ushort)System.Net.IPAddress.NetworkToHostOrder((short)System.BitConverter.ToUInt16(buf, off + 2));
            DateTime now = DateTime.Now;

            var msgBuilder = MeshUtils.GetStringBuilder();
            msgBuilder.Append(now.ToLongTimeString());
            msgBuilder.Append(" (");
            msgBuilder.Append(now.Millisecond.ToString());
            // The arrow gives the direction: <--- for data from the agent, ---> for data sent to
            // it.
            if (inbound) {
                msgBuilder.Append(") <--- ");
            } else {
                msgBuilder.Append(") ---> ");
            }
            msgBuilder.Append(cmd.ToString());
            msgBuilder.Append(", ");
            msgBuilder.Append(cmdlen);
            msgBuilder.Append(", ");
            msgBuilder.Append(MeshUtils.BytesToHex(buf, off, len));
            msgBuilder.Append("\r\n");

            var x = msgBuilder.ToString();
            var b = Encoding.UTF8.GetBytes(x);

            // The builder goes back to the pool after ToString, so it must not be used past this
            // point.
            MeshUtils.RecycleStringBuilder(msgBuilder);

            if (DumpFile != null) { DumpFile.Write(b, 0, b.Length); }
        }

        // Shutdown this agent
        public void Shutdown(MeshTcpTunnelStream.TcpDisconnectCodes errorcode, bool critical = false)
        {
            // Every step sits in one try, so a failure anywhere is logged instead of reaching the
            // caller.
            try
            {
                // Closed is tested and set without a lock.
                if (Closed) return;
                Closed = true;
                if (DumpFile != null) LogToDumpFile("Shutdown: " + errorcode.ToString());
                ((IDisposable)_amtActivationCerts).Dispose();

                if (client != null)
                {
                    try
                    {
                        // Starts an asynchronous disconnect; OnDisconnect later closes the streams
                        // and the client.
                        client.Client.BeginDisconnect(false, new AsyncCallback(OnDisconnect), client.Client);
                    }
                    catch (Exception ex)
                    {
                        const string debugMsg = "Error:Error disconnecting client.";
                        CentralServer.Server?.Debug(EventSeverity.Warning, debugMsg, ex);
                    }
                }
                // The node is marked disconnected in the database only on a non-critical shutdown
                // of an agent that sent node info, and only while the server itself is not
                // closing.
                if ((!critical) && (MeshDatabase.DB != null) && (NodeIdHex != null) && (!CentralServer.Server.closing) && (NodeInfo != null)) MeshDatabase.DB.AgentDisconnect(NodeId);
                // Removes the agent from the server's bookkeeping, except while the whole server
                // is closing.
                if (!CentralServer.Server.closing) { CentralServer.Server.Shutdown(this); }
                if ((RelayConnections != null) && (RelayConnections != null))
                {
                    // Since we are shutting down, close all of the relay connections.
                    try
                    {
                        lock (RelayConnections)
                        {
                            // Iterating over a copy of the values keeps the enumeration valid even
                            // if a Close call changes RelayConnections.
                            foreach (TcpRelay trelay in new ArrayList(RelayConnections.Values))
                            {
                                if (trelay != null) trelay.Close(false, true, errorcode, false);
                            }
                            RelayConnections.Clear();
                        }
                    }
                    catch (Exception ex)
                    {
                        const string debugMsg = "Message:Cannot close TcpRelay connection. It is probably already disposed.";
                        CentralServer.Server?.Debug(EventSeverity.Information, debugMsg, ex);
                    }
                    // With the table null, later TCPRELAY blocks are skipped by the null test in
                    // ProcessCommand.
                    RelayConnections = null;
                }
                // Stops any update transfer for this connection and resets its state and pointer.
                if (AgentFileStream != null) { AgentFileStream.Close(); AgentFileStream = null; }
                AgentUpdateAction = UpdateAction.None;
                AgentFilePtr = 0;
                AgentUpdateFile = null;
                // AGENT_STOP is posted only if AGENT_START was, and never while the server is
                // closing.
                if ((BusNotified == true) && (CentralServer.Server != null) && (!CentralServer.Server.closing)) { CentralServer.Server.PostServerEventBuffered(MeshServerState.AGENT_STOP, NodeId); BusNotified = false; }
                // A transitive node is removed from the database when its connection ends
                // non-critically.
                if ((!critical) && (NodeInfo != null) && (NodeInfo.AgentTag != null) && NodeInfo.AgentTag.StartsWith("*TRANSITIVE")) { MeshDatabase.DB.DeleteNode(NodeId); }
                if (DumpFile != null) { DumpFile.Dispose(); DumpFile = null; }
                // Cancels waiting writers, then disposes the write semaphore and its token source;
                // any write after this fails inside WriteExAsync and is logged.
                CleanupSemaphore();
            }
            catch (Exception ex)
            {
                const string debugMsg = "Error:Unexpected error. ";
                CentralServer.Server?.Debug(EventSeverity.Error, debugMsg, ex);
            }
        }

        private void OnDisconnect(IAsyncResult asyncResult)
        {
            // AsyncState holds the socket that Shutdown passed to BeginDisconnect.
            var socket = (Socket)asyncResult.AsyncState;
            try
            {
                socket.EndDisconnect(asyncResult);
            }
            catch (ObjectDisposedException) { } // socket disposed -> ignore
            catch (Exception ex)
            {
                const string debugMsg = "Error:Error ending a disconnect request. ";
                CentralServer.Server?.Debug(EventSeverity.Error, debugMsg, ex);
            }

            try
            {
                // Each close has its own try so one failure does not skip the others. Setting the
                // fields to null afterwards is what the read loop, Write and the timer checks test
                // for.
                stream?.Close();
                stream?.Dispose();
            }
            catch (Exception) { }

            try
            {
                bstream?.Close();
                bstream?.Dispose();
            }
            catch (Exception) { }

            try
            {
                client?.Close();
            }
            catch (Exception) { }

            stream = null;
            bstream = null;
            client = null;
        }

        /// <summary>
        /// Read loop for the connection. It gathers each block in tlvBuffer and handles blocks one
        /// at a time with ProcessCommand until the peer closes or an error occurs. For example, a
        /// header of 00 0A 00 0C announces 12 bytes in all, so one or more reads fetch the
        /// remaining 8 bytes before dispatch.
        /// </summary>
        internal async Task StartAsync(IRateLimitingService rateLimitingService)
        {
            //ssl hand shake failed
            if (stream == null) { return; }
            // Starts at 1024 bytes and grows to fit larger blocks but never shrinks, so later
            // blocks reuse the largest size seen.
            Byte[] tlvBuffer = new Byte[1024];
            int tlvBufferPtr = 0;

            // A fresh certificate helper for this connection; Shutdown disposes it.
            _amtActivationCerts = new AmtActivationCerts();

            try
            {
                while (true)
                {
                    do
                    {
                        // OnDisconnect may have run between blocks; a null stream ends the loop
                        // without further work.
                        if (stream == null) return;
                        // Reads only the part of the 4-byte header still missing, since a read may
                        // return fewer bytes than requested.
                        int i = await stream.ReadAsync(tlvBuffer, tlvBufferPtr, 4 - tlvBufferPtr).ConfigureAwait(false);
                        // A read of zero bytes means the peer closed the connection.
                        if (i == 0)
                        {
                            Shutdown(MeshTcpTunnelStream.TcpDisconnectCodes.RemoteDisconnect);
                            return;
                        }

                        // Every read is counted in both sets of statistics.
                        CentralServer.Server.stats.CurrentStats.AgentInBytes += i;
                        CentralServer.Server.stats.CurrentSendStats.AgentInBytes += i;

                        tlvBufferPtr += i;

                    } while (tlvBufferPtr < 4);

                    // Header fields are big-endian: the command sits in bytes 0 and 1, the total
                    // length in bytes 2 and 3.
                    var cmd = (ProtocolBlocks)System.Net.IPAddress.NetworkToHostOrder((short)System.BitConverter.ToUInt16(tlvBuffer, 0));
                    // The length includes the header, so any value below 4 is malformed; as a
                    // ushort it cannot go above 65535.
                    var cmdsize = (ushort)System.Net.IPAddress.NetworkToHostOrder((short)System.BitConverter.ToUInt16(tlvBuffer, 2));
                    if (cmdsize < 4)
                    {
                        Shutdown(MeshTcpTunnelStream.TcpDisconnectCodes.BadCommand);
                        return;
                    }

                    // Grows the buffer to hold the whole block and keeps the header that has
                    // already been read.
                    if (tlvBuffer.Length < cmdsize)
                    {
                        var xx = new byte[cmdsize];
                        Array.Copy(tlvBuffer, 0, xx, 0, 4);
                        tlvBuffer = xx;
                    }

                    // The post-authentication rate check runs once per block: on the first body
                    // read, or after the loop for a block that is only a header.
                    var postAuthRequestCheckPerformed = false;
                    while (tlvBufferPtr < cmdsize) // a block that is only a header has nothing more to read
                    {
                        int i = await stream.ReadAsync(tlvBuffer, tlvBufferPtr, cmdsize - tlvBufferPtr).ConfigureAwait(false);
                        CentralServer.Server.stats.CurrentStats.AgentInBytes += i;
                        CentralServer.Server.stats.CurrentSendStats.AgentInBytes += i;
                        if (i == 0)
                        {
                            Shutdown(MeshTcpTunnelStream.TcpDisconnectCodes.RemoteDisconnect);
                            return;
                        }

                        tlvBufferPtr += i;
                        if (!postAuthRequestCheckPerformed)
                        {
                            postAuthRequestCheckPerformed = true;
                            rateLimitingService.CheckPostAuthRequestFromIp((client.Client.RemoteEndPoint as IPEndPoint).Address.ToString());
                        }
                    }

                    if (!postAuthRequestCheckPerformed)
                    {
                        rateLimitingService.CheckPostAuthRequestFromIp((client.Client.RemoteEndPoint as IPEndPoint).Address.ToString());
                    }

                    // Blocks are handled inline, so the next block is not read until this one has
                    // been processed.
                    ProcessCommand(cmd, tlvBuffer, cmdsize, rateLimitingService);
                    // Resetting the pointer makes the next header start at offset 0.
                    tlvBufferPtr = 0;
                }
            }
            catch (ObjectDisposedException) {  } // Ignore this error
            catch (Exception ex)
            {
                // Any other failure is logged and closes the agent with ExceptionError.
                MeshServersCommon.MeshLogger.Trace("Error:Error starting agent connection.", EventSeverity.Error, "", "",
                    ex); Shutdown(MeshTcpTunnelStream.TcpDisconnectCodes.ExceptionError);
            }
        }

        /// <summary>
        /// Sent once after the first accepted NODEINFO: the current time, then status queries 2 and
        /// 1, then the event subscription, in that order.
        /// </summary>
        private void AgentConnected()
        {
            SendTime();

            // Request node information if we don't have one yet
            SendQuery(2, 0);
            SendQuery(1, 0);

            // Request agent to start sending events
            SendEventMask(MeshInterface.ServiceEventMask.MicroLmsStates | MeshInterface.ServiceEventMask.AgentErrorCode | MeshInterface.ServiceEventMask.CiraNetworkState);
        }

        /// <summary>
        /// Records that the agent answered in the current pong round.
        /// </summary>
        private void ConfirmPong()
        {
            if (CentralServer.Server == null) return;

            // Schema 8 and later keep only the counter on the agent. Older schemas also append the
            // node id to the shared timepongmem stream, under its lock.
            if (DBCore.SchemaVersion >= 8)
            {
                PongCounter = CentralServer.Server.timepongcounter;
            }
            else
            {
                // Update the pong memory so that we don't ask the agent to verify that it is connected.
                lock (CentralServer.Server.timepongmem)
                {
                    // The id is written at most once per counter value, so an agent that sends
                    // several blocks in one round is recorded once.
                    if (PongCounter != CentralServer.Server.timepongcounter)
                    {
                        CentralServer.Server.timepongmem.Write(NodeId, 0, 32);
                        PongCounter = CentralServer.Server.timepongcounter;
                    }
                }
            }
        }

        // Check if we can route directly to this node using MEBx under the same router.
        private bool IsSwarmDirectRoutingPossible(NodeInfoBlock ni)
        {
            // If no local interface information, we can't route directly
            if (ni == null || ni.LocalInterfaces == null || ni.LocalInterfaces.Length == 0) return false;

            // Direct routing is possible only when one of the reported local addresses equals the
            // remote address of this connection.
            foreach (LocalInterfaceStruct x in ni.LocalInterfaces)
            {
                if (x.Address.Equals(endpoint.Address)) return true; // Found matching local interface
            }
            return false;
        }

        /// <summary>
        /// Looks up this endpoint's provisioning record and turns a RetryXOnConnect state into the
        /// matching PendingX state, so work that waited for the agent to connect is scheduled
        /// again. Other states and a missing row leave the record unchanged.
        /// </summary>
        private void CheckAndFixOnConnectState(byte[] endpointId)
        {
            using (var dataTable = MeshServersCommon.MeshDatabase.ExecuteDataTableSql(
                "[dbo].[IntelAmtSetup_SelectProvisioningRecord]",
                null,
                new List<SqlParameter>
                {

                    new SqlParameter("@PId", string.Empty),
                    new SqlParameter("@Filter", 1),
                    new SqlParameter("@NodeId", endpointId)
                }))
            {

                // State may be a database null; only a value that is present is mapped.
                if (dataTable.Rows.Count > 0 && dataTable.Rows[0]["State"] != DBNull.Value)
                {
                    var state = (AmtProvisioningKeyState)Convert.ToInt16(dataTable.Rows[0]["State"]);
                    switch (state)
                    {
                        case AmtProvisioningKeyState.RetryPhase1OnConnect:
                            MeshServersCommon.MeshDatabase.SetAmtProvisioningRecordStateByEndpointId(endpointId, AmtProvisioningKeyState.PendingPhase1);
                            break;
                        case AmtProvisioningKeyState.RetryPhase2OnConnect:
                            MeshServersCommon.MeshDatabase.SetAmtProvisioningRecordStateByEndpointId(endpointId, AmtProvisioningKeyState.PendingPhase2);
                            break;
                        case AmtProvisioningKeyState.RetryAgentPushOnConnect:
                            MeshServersCommon.MeshDatabase.SetAmtProvisioningRecordStateByEndpointId(endpointId, AmtProvisioningKeyState.PendingAgentPush);
                            break;
                        case AmtProvisioningKeyState.RetryDeactivateOnConnect:
                            MeshServersCommon.MeshDatabase.SetAmtProvisioningRecordStateByEndpointId(endpointId, AmtProvisioningKeyState.PendingDeactivate);
                            break;
                        case AmtProvisioningKeyState.RetryDeactivateAgentPushOnConnect:
                            MeshServersCommon.MeshDatabase.SetAmtProvisioningRecordStateByEndpointId(endpointId, AmtProvisioningKeyState.PendingDeactivateAgentPush);
                            break;
                        default:
                            return;
                    }
                }
            }
        }

        /// <summary>
        /// Handles one complete block: buffer holds the header at offset 0, and len is the block
        /// length including it. NODEINFO has its own path. Until node info has been accepted, only
        /// PROXY is allowed and any other block closes the connection. Any exception while handling
        /// a block closes it with BadCommand.
        /// </summary>
        private void ProcessCommand(ProtocolBlocks type, byte[] buffer, int len, IRateLimitingService rateLimitingService)
        {
            MeshComm.TargetInformation info = null;

            if (CommandViewer != null) CommandViewer.ProcessCommand(true, buffer, 0, len);
            if (DumpFile != null) LogToDumpFile(true, buffer, 0, len);
            
            try
            {
                if (type == ProtocolBlocks.NODEINFO)
                {
                    bool newinfo = false;
                    bool firstinfo = false;

                    // The 4-byte header is stripped before deserialising, so only the payload is
                    // parsed.
                    byte[] blockData = new byte[len - 4];
                    Array.Copy(buffer, 4, blockData, 0, len - 4);
                    NodeInfoBlock block = NodeInfoBlock.Unserialize(blockData);
                    if (block == null)
                    {
                        Shutdown(MeshTcpTunnelStream.TcpDisconnectCodes.BadCommand);
                        CentralServer.Server.Debug(EventSeverity.Warning, "Warning:Bad NodeInfoBlock from " + endpoint.ToString() + ":" + MeshUtils.BytesToHex(blockData) + ", shutting down connection.", null);
                        return;
                    }

                    // A node must name an endpoint group that exists in the database; otherwise
                    // the connection is refused with PolicyNotAllowed.
                    if (block.TrustedPolicy == null || string.IsNullOrEmpty(block.TrustedPolicyHex))
                    {
                        Shutdown(MeshTcpTunnelStream.TcpDisconnectCodes.PolicyNotAllowed);
                        if (MeshServersCommon.MeshLogger.Tracing)
                        {
                            MeshServersCommon.MeshLogger.Trace("Warning:No endpoint group information for " + block.NodeIdHex.Substring(0, 12) + ", shutting down connection.", EventSeverity.Warning, "", "", null);
                        }
                        return;
                    }

                    IMeshRepository meshRepository = new MeshRepository();
                    if (meshRepository.GetEndpointGroupBlock(block.TrustedPolicy) == null)
                    {
                        Shutdown(MeshTcpTunnelStream.TcpDisconnectCodes.PolicyNotAllowed);
                        if (MeshServersCommon.MeshLogger.Tracing)
                        {
                            MeshServersCommon.MeshLogger.Trace("Warning:Endpoint group does not exist for " + block.NodeIdHex.Substring(0, 12) + ", shutting down connection.", EventSeverity.Warning, "", "", null);
                        }
                        return;
                    }

                    // First info on this connection: it must match the node id fixed at connect
                    // time, unless it comes from a test agent in debug mode.
                    if (NodeInfo == null)
                    {
                        firstinfo = true;
                        // Agent version and certificate name come from the first block only.
                        agentversion = block.ComputerInfo.AgentVersion;
                        CertificateName = MeshUtils.GetCertificateString(block.Certificate);

                        // Only in debug mode, and only for this exact certificate subject, may the
                        // agent take on the id it reports.
                        if (CentralServer.Server.DebugMode && block.Certificate.Subject.Equals("CN=TestAgent, O=MeshOrg, C=US"))
                        {
                            // Test agents in debug mode take the node identifier they report
                            lock (CentralServer.Server.agents)
                            {
                                // Removal and reinsertion happen under one lock, so lookups never
                                // find this agent under both keys.
                                CentralServer.Server.agents.Remove(NodeIdHex);
                                NodeIdHex = block.NodeIdHex;
                                NodeId = MeshUtils.HexToBytes(block.NodeIdHex);
                                CentralServer.Server.agents[NodeIdHex] = this;
                            }
                            // Publishes the new count of connected agents.
                            MeshServersCommon.SoftwareManager.Manager.SetTracking("ConAgents", CentralServer.Server.agents.Count.ToString());

                            // The test agent is recorded as connected to this server under its new
                            // id.
                            info = new MeshComm.TargetInformation();
                            info.targetnode = block.NodeIdHex;
                            info.state = LinkTrak.ConnectionState.ConnectedServer;
                            info.power = LinkTrak.PowerState.Unknown;
                            info.lastcontact = DateTime.UtcNow;
                            NodeInfo = block;
                            MeshId = block.TrustedPolicy;
                            MeshIdHex = block.TrustedPolicyHex;
                            newinfo = true;
                            ConfirmPong();
                        }
                        else if (block.NodeIdHex == NodeIdHex && (NodeInfo == null || NodeInfo.Serial < block.Serial))
                        {
                            // Accepted because the reported id equals the authenticated one.
                            NodeInfo = block;
                            MeshId = block.TrustedPolicy;
                            MeshIdHex = block.TrustedPolicyHex;
                            newinfo = true;
                            // Tells the server that this agent's info changed.
                            CentralServer.Server.AgentUpdate(this);

                            // Confirm that we are connected directly to this node
                            info = new MeshComm.TargetInformation();
                            info.targetnode = block.NodeIdHex;
                            info.state = LinkTrak.ConnectionState.ConnectedServer;
                            info.power = LinkTrak.PowerState.Unknown;
                            info.lastcontact = DateTime.UtcNow;
                            ConfirmPong();
                        }
                        else
                        {
                            // Only the first 12 hex characters of each id are logged.
                            const string debugMsg1 = "Warning:Agent Authentication Failed ({0} != {1}).";
                            var formattedDebugMsg = string.Format(debugMsg1, block.NodeIdHex.Substring(0, 12), NodeIdHex.Substring(0, 12));
                            CentralServer.Server.Debug(EventSeverity.Warning, formattedDebugMsg, null);
                            Shutdown(MeshTcpTunnelStream.TcpDisconnectCodes.AuthFailed);
                            return;
                        }

                    }
                    else
                    {
                        // This is a transitive node, only accept agent information for the transitive node
                        if ((NodeInfo != null) && (NodeInfo.AgentTag != null) && (NodeInfo.AgentTag.StartsWith("*TRANSITIVE"))
                            && (String.Compare(NodeInfo.NodeIdHex, NodeIdHex, true) != 0)) { return; }

                        // Later blocks replace NodeInfo only for the same node and a strictly
                        // higher Serial. A block with an older or equal serial still reaches
                        // StoreNodeInfo below but leaves NodeInfo and newinfo unchanged.
                        if ((NodeInfo.NodeIdHex == block.NodeIdHex) && (block.Serial > NodeInfo.Serial)) {
                            NodeInfo = block;
                            MeshId = block.TrustedPolicy;
                            MeshIdHex = block.TrustedPolicyHex;
                            newinfo = true;
                        }
                    }

                    // Runs for every accepted NODEINFO, not just the first.
                    var nodeIdHex = this.NodeIdHex;
                    if (!string.IsNullOrEmpty(nodeIdHex))
                    {
                        CheckAndFixOnConnectState(MeshUtils.HexToBytes(nodeIdHex));
                    }

                    // If required, store node info
                    byte[] transitarget = null;
                    bool intelFwValid = true;
                    DBCore.DbReturn r;

                    // A tag of *TRANSITIVE- followed by 64 hex characters (12 + 64 = 76) names the
                    // original node. Its mesh in the database must equal this node's trusted
                    // policy, or the connection is refused with AuthFailed.
                    if (NodeInfo != null && NodeInfo.AgentTag != null && NodeInfo.AgentTag.StartsWith("*TRANSITIVE-") && NodeInfo.AgentTag.Length >= 76)
                    {
                        transitarget = MeshUtils.HexToBytes(NodeInfo.AgentTag.Substring(12, 64)); // Use the original nodeid to set the mesh.
                        byte[] bl = MeshDatabase.DB.GetNodeMesh(transitarget);
                        if (bl == null || !MeshUtils.ByteArrayCompare(bl, NodeInfo.TrustedPolicy))
                        {
                            CentralServer.Server.Debug(EventSeverity.Warning,
                                $"Warning:Recovery Agent New Connection with invalid nodeid/meshid {block.NodeIdHex.Substring(0, 12)}.");

                            Shutdown(MeshTcpTunnelStream.TcpDisconnectCodes.AuthFailed);
                            return;
                        }
                    }

                    if (NodeInfo != null && block != null)
                    {
                        // A zero build number is filled from the database before IsIntelFwValid
                        // judges the firmware.
                        if (block.MeInfo != null && block.MeInfo.FwBuildNumber == 0)
                        {
                            block.MeInfo.FwBuildNumber = (uint)MeshServersCommon.MeshDatabase.GetIntelAMTFWBuildNumber(NodeInfo.NodeID);
                            CentralServer.Server.Debug(EventSeverity.Information,
                                $"Message:Used IntelAMT table to get correct FW build number: {NodeInfo.MeInfo.FwBuildNumber}");
                        }

                        intelFwValid = block.IsIntelFwValid();
                    }

                    if (NodeInfo != null && block != null)
                    {
                        // A node already in Post state is queued for the AMT clock check on the
                        // first block of each connection.
                        if (block.MeInfo != null && block.MeInfo.ProvisioningState == IntelAmtProvisioningState.Post && firstinfo)
                        {
                            _amtTimeSyncEndPoints.QueueEntry(block.NodeID);
                        }
                    }

                    // r stays 0 when the block belongs to another node, so nothing is stored and
                    // no alert is sent.
                    r = 0;
                    if (NodeInfo != null && block != null && NodeInfo.NodeIdHex == block.NodeIdHex)
                    { 
                        // The last argument is 0 for the first block of a connection and -1 after
                        // that.
                        r = MeshDatabase.DB.StoreNodeInfo(block, proxy, firstinfo ? 0 : -1);
                    }
                    if ((r == DBCore.DbReturn.Added) || (r == DBCore.DbReturn.Updated))
                    {
                        // If this is a transitive node, put the owner and site information as the parent node.
                        if (transitarget != null)
                        {
                            // The node name becomes * followed by the original node's name, and
                            // the node type is copied from the original node.
                            string sitename = MeshDatabase.DB.GetNodeName(transitarget);
                            if (sitename != null) { MeshDatabase.DB.SetNodeName(NodeId, '*' + sitename); }
                            MeshDatabase.DB.SetNodeType(NodeId, MeshDatabase.DB.GetNodeType(transitarget));
                        }

                        // Notify other peer servers of new nodeinfo
                        byte[] serial = BitConverter.GetBytes(IPAddress.HostToNetworkOrder((Int32)block.Serial));
                        // Alert layout: command 9 as a 4-byte int, which BinaryWriter writes
                        // little-endian, then the 32-byte mesh id, the node id, the 4-byte
                        // big-endian serial, and the raw block as it was received.
                        BinaryWriter writer = MeshUtils.GetBinaryWriter();
                        writer.Write(9); // Command 9, node alert
                        writer.Write(block.TrustedPolicy == null ? NullNodeId : block.TrustedPolicy);
                        writer.Write(block.NodeID);
                        writer.Write(serial);
                        writer.Write(buffer, 0, len);
                        CentralServer.Server.messageManager.SendMessage("SwarmAlertBlast", ((MemoryStream)writer.BaseStream).ToArray());
                        MeshUtils.RecycleBinaryWriter(writer);
                    }

                    if (info != null)
                    {
                        // Records this node as connected directly to this server.
                        MeshDatabase.DB.StoreTarget(NodeId, info, (int)DBCore.ServerId);
                    }

                    // If we can use direct (Same router) routing, set it up here
                    if (NodeInfo != null && NodeInfo.NodeIdHex == block.NodeIdHex && NodeInfo.MeInfo != null && CentralServer.Server.ServerSettings.SwarmDirectRouting != 0 && newinfo)
                    {
                        // Checked again only when node info changed and the server setting allows
                        // it. A direct MeshAmt connection to the same address is then started and
                        // not awaited; a null result is skipped.
                        SwarmDirectRouting = IsSwarmDirectRoutingPossible(NodeInfo);
                        if (SwarmDirectRouting)
                        {
                            MeshAmt ma = MeshAmt.CreateDirectMeshAmt(CentralServer.Server, endpoint.Address, NodeInfo.MeInfo.TlsEnabled, NodeInfo.NodeID, NodeInfo.NodeIdHex, NodeInfo.ComputerInfo.Name);
                            if (ma != null) ma.StartAsync(rateLimitingService);
                        }
                    }

                    // For nodes with valid firmware in Pre or Post state, logs an event when
                    // CheckAmtOnlyMeshRecord reports that another application is provisioning the
                    // node.
                    if (NodeInfo != null && intelFwValid && NodeInfo.NodeIdHex == block.NodeIdHex && NodeInfo.MeInfo != null &&
                        (NodeInfo.MeInfo.ProvisioningState == IntelAmtProvisioningState.Pre || NodeInfo.MeInfo.ProvisioningState == IntelAmtProvisioningState.Post) &&
                        newinfo)
                    {
                        if (MeshDatabase.DB.CheckAmtOnlyMeshRecord(NodeInfo.NodeID, NodeInfo.TrustedPolicy))
                        {
                            MeshServersCommon.MeshDatabase.LogNodeEvent(NodeInfo.NodeID, null, MeshServersCommon.MeshDatabase.LogEventSource.SwarmServer,
                                Guid.Empty, MeshServersCommon.MeshDatabase.LogEventAction.ProcessAmtPreCheck, 0, null,
                                "Provision process already started/completed by a different application. Unprovision is required to proceed");
                        }
                    }

                    // Set node power as "unknown", we will wait for agent to tell us what it's state really is.
                    MeshDatabase.DB.ChangePowerStateInDb(block.NodeID, 0);
                    
                    // First-contact work runs once per connection: the AgentConnected greeting,
                    // AGENT_START with BusNotified set so Shutdown can post the stop, and the
                    // connection statistics.
                    if (firstinfo == true)
                    {
                        MeshServersCommon.MeshLogger.Trace("Agent made first contact: " + MeshUtils.BytesToHex(this.NodeId), EventSeverity.Information, "", "", null);
                        AgentConnected();
                        CentralServer.Server.PostServerEventBuffered(MeshServerState.AGENT_START, NodeId); BusNotified = true;

                        // Node Connection performance monitoring
                        CentralServer.Server.stats.CurrentStats.AgentConnections += 1;
                        CentralServer.Server.stats.CurrentSendStats.AgentConnections += 1;

                        // The pre-check uses WMI queries, so it starts only for agents whose OS
                        // description contains windows and that report ME info.
                        if (NodeInfo.ComputerInfo.OsDesc.ToLower().Contains("windows") && NodeInfo.MeInfo != null)
                        {
                            RunAmtPreCheck();
                        }

                        // Unification runs only when the setting is true; null counts as off.
                        if (((MeshServersCommon.code.ServerSettings.SwarmServerPublicSettings)CentralServer.Server.ServerSettings).EnableHwBasedEndpointUnification ?? false)
                        {
                            var endpointRepository = new EndpointRepository();
                            var amtDataRepository = new AmtDataRepository();

                            var endpointsUnifier =
                                new DuplicateEndpointsUnifier(new UnificationMethods(endpointRepository, amtDataRepository));

                            endpointsUnifier.PerformUnification(NodeInfo);
                        }
                    }

                    return;
                }
                            
                // Before node info, a PROXY block only saves its UTF-8 payload for StoreNodeInfo;
                // any other block ends the connection.
                if (NodeInfo == null) { if (type == ProtocolBlocks.PROXY) { proxy = System.Text.Encoding.UTF8.GetString(buffer, 4, len - 4); } else { Shutdown(MeshTcpTunnelStream.TcpDisconnectCodes.BadCommand); } return; }
                switch (type)
                {
                    case ProtocolBlocks.SERVERECHO:
                        // Decode the result and store it in the database.
                        MeshComm.TargetInformation[] r1 = MeshComm.UnserializeTargets(buffer, 0);
                        MeshDatabase.DB.StoreTargets(NodeId, r1, DBCore.ServerId);
                        FirstReport = false;
                        break;
                    case ProtocolBlocks.NODENOTIFY:
                        // Sync table with remote peer
                        MeshComm.TargetInformation r1b = MeshComm.UnserializeTarget(buffer, 0);
                        if (r1b != null)
                        {
                            // ConnectedUpdate notifications are not stored and leave FirstReport
                            // unchanged.
                            if (r1b.state != LinkTrak.ConnectionState.ConnectedUpdate)
                            {
                                MeshDatabase.DB.StoreTarget(NodeId, r1b, (int)DBCore.ServerId);
                                FirstReport = false;
                            }
                        }
                        break;
                    case ProtocolBlocks.SYNCMETADATA:
                    {
                        // Sync table with remote peer
                        var data = MeshDatabase.DB.SyncMetadataFull(NodeInfo.NodeID, buffer, 0, len);
                        if(data != null && data.Length > 0)
                        {
                            Write(data);
                        }
                        break;
                    }
                    case ProtocolBlocks.TARGETSTATUS:
                    {
                        // Update the AMT control mode, power state, etc.
                        // <Cmd><Len><InfoCode><InfoValue>
                        if (len >= 12)
                        {
                            // Both fields are big-endian 32-bit values after the header, so the
                            // block must be at least 12 bytes.
                            int infocode = IPAddress.NetworkToHostOrder(BitConverter.ToInt32(buffer, 4));
                            int infovalue = IPAddress.NetworkToHostOrder(BitConverter.ToInt32(buffer, 8));

                            switch (infocode)
                            {
                                case 6:  // Agent update data request
                                {
                                    if (AgentUpdateAction == UpdateAction.Downloading)
                                    {
                                        // The agent is sending us empty requests for more data, send it
                                        if ((AgentUpdateAction == UpdateAction.Downloading) && (AgentUpdateBin != null))
                                        {
                                            // Each request gets the next slice of at most 16384
                                            // bytes, starting at AgentFilePtr. For a 40000-byte
                                            // image the slices are 16384, 16384 and 7232; after
                                            // the third the pointer reaches 40000, the state
                                            // returns to None and query 7 reports AgentFileLen.
                                            int TransferSize = Math.Min(16384, AgentUpdateBin.Length - AgentFilePtr);
                                            SendQuery(6, AgentFilePtr, AgentUpdateBin, AgentFilePtr, TransferSize);
                                            AgentFilePtr += TransferSize;

                                            if (AgentFilePtr >= AgentUpdateBin.Length)
                                            {
                                                // Indicate that the download is complete
                                                AgentUpdateAction = UpdateAction.None;
                                                SendQuery(7, AgentFileLen);
                                                AgentFileLen = 0;
                                                AgentFilePtr = 0;
                                            }
                                        }
                                    }
                                    break;
                                }
                                case 9:  // ON/OFF (or SLEEP) Power event
                                {
                                    if (infovalue != 0)
                                    {
                                        // Zero skips the database updates; 32000 is stored as 0,
                                        // which maps to peer-link power 0.
                                        if (infovalue == 32000) infovalue = 0;

                                        // Store the node power state if it's not zero
                                        MeshDatabase.DB.ChangePowerStateInDb(NodeId, infovalue);
                                        // The peer-link state stores the translated value; for
                                        // example, node state 4 becomes 1.
                                        int peerState = TranslateNodePowerStateToPeerLinkPowerState(infovalue);
                                        MeshDatabase.DB.UpdateTargetState(NodeId, peerState, DBCore.ServerId, null);
                                    }
                                    CentralServer.Server.Debug(EventSeverity.Information, this, $"Message:Confirm Power Operation {infovalue}.", null, 2);
                                    break;
                                }
                            }
                        }
                        break;
                    }
                    case ProtocolBlocks.NODEPUSH:
                    {
                        // Notification about the change in the endpoint state.
                        if (len == 4 + 36) // Cmd + Len:	2Bytes + Payload: 36
                        {
                            // The block must be exactly 40 bytes, a header plus a 36-byte node id;
                            // that node's metadata is sent back when any is returned.
                            byte[] nodeID = new byte[36]; Array.Copy(buffer, 4, nodeID, 0, 36);
                            byte[] syncdata = MeshDatabase.DB.SyncMetadataSingle(nodeID);

                            if(syncdata != null && syncdata.Length > 0)
                            {
                                Write(syncdata);
                            }
                        }
                        break;
                    }
                    case ProtocolBlocks.DEBUG:
                    {
                        // Process the debug message
                        if (len != 0)
                        {
                            // The payload is UTF-8 text; <br/> and <br> turn into line breaks
                            // before it is logged.
                            string msg = System.Text.Encoding.UTF8.GetString(buffer, 4, len - 4);
                            msg = msg.Replace("<br/>", "\r\n").Replace("<br>", "\r\n");
                            CentralServer.Server.Debug(EventSeverity.Information, this, $"Message:DEBUGVIEWER: {msg}", null, 2);
                        }
                        break;
                    }
                    case ProtocolBlocks.TCPRELAY:
                    {
                        // We are receiving a command that tunnel a communication channel
                        if (len >= 8 && RelayConnections != null)
                        {
                            // The relay id sits at offset 4 and the operation at 6, both
                            // big-endian; the rest, from offset 8, goes to the relay. Ids with no
                            // session are ignored.
                            ushort x = (ushort)System.Net.IPAddress.NetworkToHostOrder((short)System.BitConverter.ToUInt16(buffer, 4));
                            TcpRelayOperation oper = (TcpRelayOperation)System.Net.IPAddress.NetworkToHostOrder((short)System.BitConverter.ToUInt16(buffer, 6));

                            // Find the web session tied to this identifier
                            var rRef = (TcpRelay)RelayConnections[x];
                            if (rRef != null)
                            {
                                // This is a standard TcpRelay session
                                rRef.AgentOperation(this, x, oper, buffer, 8, len - 8);
                            }
                        }
                        break;
                    }
                    case ProtocolBlocks.MESSAGERELAY:
                    {
                        // The fixed hop header is 84 bytes: the 4-byte block header, the two
                        // 32-byte ids at 4 and 36, flags at 68, counter at 72, timestamp at 76,
                        // and ports at 80 and 82.
                        if (len >= 84)
                        {
                            // Perform a MeshHop
                            var hopMessage = new MeshHoppingMessage()
                            {
                                target = new byte[32],
                                source = new byte[32]
                            };

                            Array.Copy(buffer, 4, hopMessage.target, 0, 32);
                            Array.Copy(buffer, 36, hopMessage.source, 0, 32);
                            hopMessage.flags = IPAddress.NetworkToHostOrder(BitConverter.ToInt32(buffer, 68));
                            hopMessage.counter = IPAddress.NetworkToHostOrder(BitConverter.ToInt32(buffer, 72));
                            hopMessage.timestamp = IPAddress.NetworkToHostOrder(BitConverter.ToInt32(buffer, 76));
                            hopMessage.targetport = (ushort)IPAddress.NetworkToHostOrder((short)BitConverter.ToUInt16(buffer, 80));
                            hopMessage.sourceport = (ushort)IPAddress.NetworkToHostOrder((short)BitConverter.ToUInt16(buffer, 82));

                            // Handled here when addressed to this server, or when the target
                            // starts with four zero bytes, which ProcessServerMessage routes to
                            // local sessions and workers.
                            if (MeshUtils.ByteArrayCompare(CentralServer.Server.serverNodeId, hopMessage.target) || ((hopMessage.target[0] == 0) && (hopMessage.target[1] == 0) && (hopMessage.target[2] == 0) && (hopMessage.target[3] == 0)))
                            {
                                if ((hopMessage.flags & 4) != 0) { hopMessage.flags ^= 4; }
                                if ((hopMessage.flags & 0x100) != 0) { hopMessage.flags ^= 0x100; }
                                // The payload after the 84-byte header and a full copy of the
                                // block are kept for the local handlers.
                                hopMessage.message = new byte[len - 84];
                                Array.Copy(buffer, 84, hopMessage.message, 0, hopMessage.message.Length);

                                hopMessage.totalmessage = new byte[len];
                                Array.Copy(buffer, 0, hopMessage.totalmessage, 0, len);

                                ProcessServerMessage(hopMessage);
                            }
                            else
                            {
                                // Message not for this server, can we find this target node?
                                if ((hopMessage.flags & 1) != 0 && (hopMessage.flags & 2) == 0) buffer[75]++; // Increment hop counter if signed message.
                                // Byte 75 is the low byte of the big-endian counter at 72, so only
                                // that byte changes; a low byte of 255 becomes 0 with no carry
                                // into byte 74.
                                if ((hopMessage.flags & 1) != 0 && (hopMessage.flags & 2) != 0) buffer[75]--; // Decrement hop counter if signed message.

                                String targethex = MeshUtils.BytesToHex(hopMessage.target);
                                // Forwarded only to an agent connected to this server, with
                                // everything but the counter unchanged; otherwise the block is
                                // dropped.
                                MeshAgent nextAgent = (MeshAgent)CentralServer.Server.agents[targethex];
                                if (nextAgent != null)
                                {
                                    BinaryWriter writer = MeshUtils.GetBinaryWriter();
                                    writer.Write(buffer, 0, len);
                                    // Write recycles the writer after sending.
                                    nextAgent.Write(writer);
                                    CentralServer.Server.Debug(EventSeverity.Information, this, $"Message:Routed message, {len} bytes.", null, 2);
                                }
                            }
                        }
                        break;
                    }
                    case ProtocolBlocks.AMTPROVISIONING:
                        HandleAmtProvisioningMessage(null, buffer, 0, len);
                        break;
                    case ProtocolBlocks.AMTWSMANEVENT:
                    {
                        // <4>: Flags, add you as TLS target   <2> Port  <2> SPF1 Port
                        if (len >= 40)
                        {
                            // The target is 16 bytes at offset 4, and bytes 20 to 31 are not read;
                            // the instance at 32 and the flags at 36 are big-endian.
                            byte[] devTarget = new byte[16];
                            Array.Copy(buffer, 4, devTarget, 0, 16);
                            int mpsInstance = IPAddress.NetworkToHostOrder(BitConverter.ToInt32(buffer, 32));
                            int connectFlags = IPAddress.NetworkToHostOrder(BitConverter.ToInt32(buffer, 36));
                            byte[] localTarget = null;
                            if (len > 40) { localTarget = new byte[len - 40]; Array.Copy(buffer, 40, localTarget, 0, len - 40); }

                            // Do not allow this for dead targets (IPv6 zero).
                            if (!((devTarget[0] == 255) && (devTarget[1] == 255) && (devTarget[2] == 255) && (devTarget[3] == 255)))
                            {
                                // We don't do the connect, just pass it punt to the MPS server.
                                BinaryWriter writer = MeshUtils.GetBinaryWriter();
                                // The reply block is 28 bytes: the header, the instance, the
                                // 16-byte target and the flags, each number big-endian.
                                writer.Write(IPAddress.HostToNetworkOrder((short)ProtocolBlocks.AMTWSMANEVENT));
                                writer.Write(IPAddress.HostToNetworkOrder((short)(8 + 4 + 16)));
                                writer.Write(IPAddress.HostToNetworkOrder(mpsInstance));
                                writer.Write(devTarget);
                                writer.Write(IPAddress.HostToNetworkOrder(connectFlags));
                                Write(writer);
                            }
                        }
                        break;
                    }
                    case ProtocolBlocks.PROXY:
                    {
                        // A PROXY block that is only a header clears the stored proxy; otherwise
                        // the payload is stored as UTF-8.
                        if (len == 4)
                        {
                            MeshDatabase.DB.SetNodeProxy(NodeId, null);
                        }
                        else
                        {
                            MeshDatabase.DB.SetNodeProxy(NodeId, System.Text.Encoding.UTF8.GetString(buffer, 4, len - 4));
                        }
                        break;
                    }
                    default:
                    {
                        // Only len bytes are copied, so the log leaves out stale bytes in the
                        // reused read buffer.
                        byte[] xbuf = new byte[len];
                        System.Array.Copy(buffer, 0, xbuf, 0, len);
                        MeshLogger.Trace($"{DateTime.Now.ToString(CultureInfo.InvariantCulture)} - {Name} sent unknown command: {(int)type}, size: {len}, hex: {MeshUtils.BytesToHex(xbuf)}\r\n",
                            EventSeverity.Warning,
                            "",
                            "");
                        // Unknown commands above 1100 close the connection; lower ones are only
                        // logged.
                        if (((int)type) > 1100) { Shutdown(MeshTcpTunnelStream.TcpDisconnectCodes.BadCommand); }
                        break;
                    }
                }
            }
            catch (Exception ex)
            {
                var xx = $"{DateTime.Now} - {type}, {MeshUtils.BytesToHex(buffer)}, {0}, {len} - {ex}";
                if (CentralServer.Server != null)
                    CentralServer.Server.Debug(EventSeverity.Error, $"AgentProcessCmdException: {xx}", ex);
                // Any exception while handling a block closes the connection.
                Shutdown(MeshTcpTunnelStream.TcpDisconnectCodes.BadCommand);
            }
        }

        /// <summary>
        /// Starts the Windows AMT readiness check. It registers a background worker, gives each of
        /// the five WMI queries its own random cookie, and sends the queries to the node. Replies
        /// come back as hop messages, and ProcessServerMessage matches them to the worker by
        /// cookie.
        /// </summary>
        private void RunAmtPreCheck()
        {
            var backgroundWorker = new CustomBackgroundWorker();
            var amtPreCheckWorkerId = Guid.NewGuid();
            backgroundWorker.Initialize(amtPreCheckWorkerId, 5, CentralServer.ProcessAMTPreCheckWmiResponse,
                CentralServer.ProcessAMTPreCheckData);

            CustomBackgroundWorkerHandler.AddWorker(backgroundWorker, amtPreCheckWorkerId);

            var HECIRand = new byte[32];
            var DeviceRand = new byte[32];
            var DNSRand = new byte[32];
            var VPNRand = new byte[32];
            var IntelNICsRand = new byte[32];

            // Only bytes 4 to 31 are random. The four leading zero bytes send a reply addressed to
            // a cookie down the local-session branch of ProcessCommand and ProcessServerMessage.
            Array.Copy(MeshUtils.GetRandomBytes(28), 0, HECIRand, 4, 28);
            Array.Copy(MeshUtils.GetRandomBytes(28), 0, DeviceRand, 4, 28);
            Array.Copy(MeshUtils.GetRandomBytes(28), 0, DNSRand, 4, 28);
            Array.Copy(MeshUtils.GetRandomBytes(28), 0, VPNRand, 4, 28);
            Array.Copy(MeshUtils.GetRandomBytes(28), 0, IntelNICsRand, 4, 28);

            const string WMINameSpace = @"ROOT\CIMV2";
            const string HECIQuery = @"Select * from Win32_PnPEntity WHERE Description LIKE '%Intel(R) Management Engine Interface%'";
            const string DeviceQuery = @"Select* from Win32_PnPEntity WHERE Description LIKE '%PCI Simple Communications Controller%'";
            const string IntelNICQuery = @"Select AdapterType, ConfigManagerErrorCode, Description, LastErrorCode, MACAddress, NetConnectionStatus, NetEnabled from Win32_NetworkAdapter WHERE Manufacturer Like 'Intel%'";
            const string DNSQuery = @"SELECT Description,MACAddress,DNSDomain,DHCPEnabled,IPAddress FROM Win32_NetworkAdapterConfiguration WHERE IPEnabled=true";
            const string VPNQuery = @"SELECT Description, MACAddress,ServiceName FROM Win32_NetworkAdapter WHERE (NetEnabled = true) and (PNPDeviceId IS NULL OR PNPDeviceId LIKE 'ROOT%')";

            string hecicookie = MeshUtils.BytesToHex(HECIRand);
            string devicecookie = MeshUtils.BytesToHex(DeviceRand);
            string DNScookie = MeshUtils.BytesToHex(DNSRand);
            string VPNcookie = MeshUtils.BytesToHex(VPNRand);
            string IntelNICcookie = MeshUtils.BytesToHex(IntelNICsRand);

            // Cookies are registered before any query is sent, so even an early reply finds its
            // worker.
            CustomBackgroundWorkerHandler.AddWorkerRequest(hecicookie, amtPreCheckWorkerId);
            CustomBackgroundWorkerHandler.AddWorkerRequest(devicecookie, amtPreCheckWorkerId);
            CustomBackgroundWorkerHandler.AddWorkerRequest(DNScookie, amtPreCheckWorkerId);
            CustomBackgroundWorkerHandler.AddWorkerRequest(VPNcookie, amtPreCheckWorkerId);
            CustomBackgroundWorkerHandler.AddWorkerRequest(IntelNICcookie, amtPreCheckWorkerId);
            // Ties each cookie to the check it answers.
            backgroundWorker.SetRequestDetails(hecicookie, AmtPreCheckSteps.HECIDriver);
            backgroundWorker.SetRequestDetails(devicecookie, AmtPreCheckSteps.UnconfiguredDevices);
            backgroundWorker.SetRequestDetails(DNScookie, AmtPreCheckSteps.DNS);
            backgroundWorker.SetRequestDetails(VPNcookie, AmtPreCheckSteps.VPN);
            backgroundWorker.SetRequestDetails(IntelNICcookie, AmtPreCheckSteps.IntelNICs);

            CentralServer.Server.SendWmiQueryToNode(NodeId, HECIRand, 0, 0, WMINameSpace, HECIQuery);
            CentralServer.Server.SendWmiQueryToNode(NodeId, DeviceRand, 0, 0, WMINameSpace, DeviceQuery);
            CentralServer.Server.SendWmiQueryToNode(NodeId, DNSRand, 0, 0, WMINameSpace, DNSQuery);
            CentralServer.Server.SendWmiQueryToNode(NodeId, VPNRand, 0, 0, WMINameSpace, VPNQuery);
            CentralServer.Server.SendWmiQueryToNode(NodeId, IntelNICsRand, 0, 0, WMINameSpace, IntelNICQuery);
        }

        /// <summary>
        /// Handles AMTPROVISIONING blocks from the directly connected agent (msg null) or from a
        /// hop message (msg set, node id taken from msg.source); replies go back the same way.
        /// Function 1 carries the local DNS suffix and certificate hashes, function 2 the echoed
        /// OTP, and function 3 an OTP result code. The function is a 2-byte field at offset+4, with
        /// its data from offset+6.
        /// </summary>
        public void HandleAmtProvisioningMessage(MeshHoppingMessage msg, byte[] buffer, int offset, int len)
        {
            var mpsAes = new AesGcmEncryption();
            byte[] nodeid;
            String nodeidhex;
            if (msg != null)
            {
                nodeid = msg.source;
                nodeidhex = MeshUtils.BytesToHex(msg.source);
            }
            else
            {
                nodeid = NodeId;
                nodeidhex = NodeIdHex;
            }

            // At least the header and the function field are required.
            if (len < 8 || nodeid == null)
            {
                return;
            }

            // The function code is the big-endian ushort right after the header.
            ushort function =
                (ushort)IPAddress.NetworkToHostOrder(BitConverter.ToInt16(buffer, offset + 4));

            // function = 1 : Start provisioning
            if (function == 1)
            {
                // Function 1 is acknowledged with a 6-byte block carrying 1 before any lookup
                // takes place.
                BinaryWriter hello = MeshUtils.GetBinaryWriter();
                hello.Write(IPAddress.HostToNetworkOrder((short)ProtocolBlocks.AMTPROVISIONING));
                hello.Write(IPAddress.HostToNetworkOrder((short)6));
                hello.Write(IPAddress.HostToNetworkOrder((short)1));
                // Profile key under which the chosen certificate hash is stored and looked up.
                string activationType = "ACH";
                if (msg == null)
                {
                    // Write recycles the writer, so only the hop branch recycles it by hand.
                    Write(hello);
                }
                else {
                    CentralServer.Server.SendHopMessage(msg.source, msg.sourceport, ((MemoryStream)hello.BaseStream).ToArray(), 0, msg.certificate);
                    MeshUtils.RecycleBinaryWriter(hello);
                }
                Hashtable nodeProfileValues = null;
                string lastMatch = null;
                bool match = false;

                // Hold all provisioning records, normally there will only be 2
                Hashtable provisioningRecords = new Hashtable();
                AmtProvisioningRecord amtProvisioningRecord;

                // The mesh's tenant is needed later to choose the activation certificate.
                MeshModel mesh = MeshManager.GetMeshByNodeId(nodeid);
                if (mesh == null)
                {
                    var debugMsg = $"Warning:Endpoint ID {nodeidhex} not found.";
                    CentralServer.Server.Debug(EventSeverity.Warning, debugMsg, null);
                    return;
                }

                // Function 1 data begins with one length byte and that many UTF-8 bytes of local
                // suffix, followed by the hash entries. With a length byte of 9, the suffix covers
                // offset+7 to offset+15 and the entries start at offset+16.
                var thumprintHashOffset = offset + 6;

                //Read local thumbrint length
                var localThumbprintLength = buffer[thumprintHashOffset];
                String localThumbprint = null;

                //Read local thumbrint value if it exists
                if (localThumbprintLength > 0)
                {
                    localThumbprint = Encoding.UTF8.GetString(buffer, thumprintHashOffset + 1, localThumbprintLength);
                }

                thumprintHashOffset += (1 + localThumbprintLength);

                amtProvisioningRecord = new AmtProvisioningRecord
                {
                    State = AmtProvisioningKeyState.Creation,
                    UserId = Guid.Empty
                };

                // With no endpoint-level record, or one whose Pid equals the fixed string compared
                // here (any case), a record is built from the mesh-level one.
                if (!MeshDatabase.DB.GetAmtProvisioningRecord(nodeid, amtProvisioningRecord) || amtProvisioningRecord.Pid != null &&
                    String.Compare(amtProvisioningRecord.Pid, "XXXXXXXX", true) == 0)
                {
                    // Pid is cleared so that the mesh-level lookup fills it.
                    amtProvisioningRecord.Pid = null;
                    if (NodeInfo != null && NodeInfo.TrustedPolicy != null)
                    {
                        // Falls back to the record stored for the node's trusted policy; without
                        // one there is nothing to provision.
                        if (!MeshDatabase.DB.GetAmtProvisioningRecord(NodeInfo.TrustedPolicy, amtProvisioningRecord))
                        {
                            CentralServer.Server.Debug(EventSeverity.Information,
                                $"Message: Got provisioning hash(s) from {Name}, no provisioning record.");
                            return;
                        }

                        // Stops when the firmware is invalid or the device is already in Post
                        // state in admin mode.
                        if (!CheckAmtFwToContinueProvision(NodeInfo)) return;
                        
                        // The profile is decoded and encoded again, and the state set to
                        // PendingPhase1, before the Pid decides the branch.
                        var settings = MeshSettings.DecodeProfile(amtProvisioningRecord.Profile, true);
                        nodeProfileValues = settings;
                        amtProvisioningRecord.Profile = MeshSettings.EncodeProfile(settings);
                        amtProvisioningRecord.State =
                            AmtProvisioningKeyState
                                .PendingPhase1; //Initial State when record is created is set to 0. Active record state is 1 the vault is ready for use

                        // For this Pid the record is inserted and peers are told with alert 13 and
                        // the node id; no hash matching follows.
                        if (string.Compare(amtProvisioningRecord.Pid, "HBPXXXXX", true) == 0)
                        {
                            _endpointAmtSetupRepository.InsertAmtSetupRecord(nodeid,
                                amtProvisioningRecord);

                            BinaryWriter writer =
                                MeshUtils.GetBinaryWriter();
                            // Alert 13 layout: the command as a little-endian 4-byte int, then the
                            // first 32 bytes of the node id.
                            writer.Write(13);
                            writer.Write(
                                nodeid, 0, 32);
                            CentralServer.Server.messageManager.SendMessage(
                                "SwarmAlertBlast", ((MemoryStream)writer.BaseStream)
                                    .ToArray());
                            MeshUtils
                                .RecycleBinaryWriter(
                                    writer);
                            CentralServer.Server.Debug(EventSeverity.Information,
                                $"Message:Got provisioning hash(s) from {Name}, HBP record active for this mesh.");
                            return;
                        }

                        if (string.Compare(amtProvisioningRecord.Pid, "PKIXXXXX", true) == 0) //US
                        {
                            //if system DNX is empty than read the one in agent DNX data
                            if (string.IsNullOrEmpty(settings["DNX"].ToString()) &&
                                !string.IsNullOrEmpty(localThumbprint))
                            {
                                // An empty DNX in the mesh profile is filled from the agent's
                                // local suffix.
                                settings["DNX"] =
                                    localThumbprint;
                            }

                            // The record is inserted only when both the activation hash and DNX
                            // are present; processing then goes on to hash matching.
                            if (settings[activationType] != null &&
                                settings["DNX"] != null)

                            {
                                _endpointAmtSetupRepository.InsertAmtSetupRecord(nodeid,
                                    amtProvisioningRecord);
                            }
                        }
                    }
                }
                else
                {
                    // An endpoint-level record exists, and its Pid decides whether hash matching
                    // runs at all.
                    nodeProfileValues = MeshSettings.DecodeProfile(amtProvisioningRecord.Profile, true);
                    // For this Pid, on a device not yet in Post state, the record is moved to
                    // PendingPhase1 and peers get alert 13.
                    if (NodeInfo.MeInfo.ProvisioningState != IntelAmtProvisioningState.Post &&
                        string.Compare(amtProvisioningRecord.Pid, "HBPXXXXX", true) == 0)
                    { 
                        SetPendingPhase1ForUnProvisionedSystem(NodeInfo, amtProvisioningRecord, nodeProfileValues,
                            nodeid);
                        BinaryWriter writer = MeshUtils.GetBinaryWriter();
                        writer.Write(13);
                        writer.Write(nodeid, 0, 32);
                        CentralServer.Server.messageManager.SendMessage("SwarmAlertBlast", ((MemoryStream)writer.BaseStream).ToArray());
                        MeshUtils.RecycleBinaryWriter(writer);
                        CentralServer.Server.Debug(EventSeverity.Information, $"Message:Got provisioning hash(s) from {Name}, HBP record active for this node.");
                        return;
                    }

                    if (string.Compare(amtProvisioningRecord.Pid, "USBXXXXX", true) == 0)
                    {
                        CentralServer.Server.Debug(EventSeverity.Information,
                            $"Message:Got provisioning hash(s) from {Name}, USB provisioning record active for this node.");
                        return;
                    }

                    // Only the remaining Pid value goes on to hash matching; every other value
                    // ends here with a log entry.
                    if (string.Compare(amtProvisioningRecord.Pid, "PKIXXXXX", true) != 0)
                    {
                        CentralServer.Server.Debug(EventSeverity.Information,
                            $"Message:Got provisioning hash(s) from {Name}, TLS-PSK provisioning record active for this node.");
                        return; //Android uses TLS PSK
                    }
                }


                // A hash already saved in the profile takes precedence. The agent's hash list is
                // then not parsed, so provisioningRecords stays empty.
                if (nodeProfileValues != null && nodeProfileValues.ContainsKey(activationType))
                {
                    lastMatch = nodeProfileValues[activationType].ToString();
                    match = true;
                }
                else
                {
                    Byte[] searchThumbprint =
                        MeshUtils.HexToBytes(CentralServer.Server.ServerSettings.AmtProvisioningHash);

                    // Each entry is a length byte n, a type byte, n bytes of UTF-8 nonce, and a
                    // hash of 16, 20, 32 or 64 bytes for types 0 to 3. With n = 3 and type 2, the
                    // entry takes 2 + 3 + 32 = 37 bytes. Parsing stops at an unknown type or at an
                    // entry that runs past the block.
                    while (thumprintHashOffset + 2 < offset + len)
                    {
                        int thumbprintLen = buffer[thumprintHashOffset];
                        int thumbprintType = buffer[thumprintHashOffset + 1];

                        int typeLen = 0;
                        if (thumbprintType == 0) { typeLen = 16; } else if (thumbprintType == 1) { typeLen = 20; } else if (thumbprintType == 2) { typeLen = 32; } else if (thumbprintType == 3) { typeLen = 64; }
                        if ((typeLen == 0) || ((thumprintHashOffset + 2 + thumbprintLen + typeLen) > offset + len)) break;

                        String thumbprintNonce = Encoding.UTF8.GetString(buffer, thumprintHashOffset + 2, thumbprintLen);
                        Byte[] thumbprint = new Byte[typeLen];
                        Array.Copy(buffer, thumprintHashOffset + 2 + thumbprintLen, thumbprint, 0, typeLen);
                        // Entries are keyed by nonce; a repeated nonce keeps the later hash.
                        provisioningRecords[thumbprintNonce] = thumbprint;
                        thumprintHashOffset += 2 + thumbprintLen + typeLen;

                        if (match == false)
                        {
                            // match only records that some hash equals the server's
                            // AmtProvisioningHash; lastMatch is still empty at this point.
                            if (CentralServer.Server != null && searchThumbprint != null &&
                                MeshUtils.ByteArrayCompare(thumbprint, searchThumbprint))
                            {
                                match = true;
                            }
                        }
                    }
                }

                // With neither a saved hash nor a local suffix there is nothing to match against.
                if (string.IsNullOrEmpty(lastMatch) && string.IsNullOrEmpty(localThumbprint))
                {
                    CentralServer.Server.Debug(EventSeverity.Information,
                        $"Message:Got {provisioningRecords.Count} provisioning hash(s) from {Name}, but no DNS suffix or predefined AMT Activation Certificate found.");
                    return; // Looks like we got some bad data.
                }

                // A matching hash still needs a leaf certificate thumbprint for this tenant;
                // without one the match is dropped.
                if (string.IsNullOrEmpty(lastMatch) && match == true && CentralServer.Server != null)
                {
                    var lwThumbprint = _amtActivationCerts.GetLeafAmtPkiCertThumbprint(provisioningRecords, localThumbprint, mesh.TenantId.Value);
                    if (!string.IsNullOrEmpty(lwThumbprint))
                    {
                        lastMatch = lwThumbprint;
                    }
                    else
                    {
                        match = false;
                    }
                }

                if (match == true)
                {
                    if (localThumbprint != null)
                    {
                        CentralServer.Server.Debug(EventSeverity.Information,
                           $"Message:Got {provisioningRecords.Count} provisioning hash(s) from {Name}. Match found! DNS Suffix: {localThumbprint}");
                    }
                    else
                    {
                        CentralServer.Server.Debug(EventSeverity.Information,
                            $"Message:Got {provisioningRecords.Count} provisioning hash(s) from {Name}. Match found!");
                    }


                    // Under direct routing over IPv4, the record points straight at the device
                    // address on port 16993.
                    if (SwarmDirectRouting && endpoint != null && endpoint.Address != null && endpoint.AddressFamily == AddressFamily.InterNetwork)
                    {
                        amtProvisioningRecord.HelloAddress = endpoint.Address?.ToString() + ":16993";
                    }

                    String value = null;
                    // An OTP already in the profile is reused. Otherwise one is built from a fixed
                    // four-character prefix and 4 random bytes as hex, 12 characters in all, and
                    // sent as function 2.
                    if (!IntelAmtOtpSkip)
                    {
                        if (nodeProfileValues != null && nodeProfileValues.ContainsKey("OTP"))
                        {
                            value = (string)nodeProfileValues["OTP"];
                        }
                        else
                        {
                            byte[] otpBytes = new byte[4];
                            using (var rng = new RNGCryptoServiceProvider()) { rng.GetBytes(otpBytes); }
                            value = "!Aa1" + MeshUtils.BytesToHex(otpBytes);
                        }

                        Byte[] bpassword = Encoding.UTF8.GetBytes(value);
                        BinaryWriter otp = MeshUtils.GetBinaryWriter();
                        otp.Write(IPAddress.HostToNetworkOrder((short)ProtocolBlocks.AMTPROVISIONING));
                        // The block length is the 6-byte prefix plus the password bytes.
                        otp.Write(IPAddress.HostToNetworkOrder((short)(6 + bpassword.Length)));
                        otp.Write(IPAddress.HostToNetworkOrder((short)2));
                        otp.Write(bpassword);
                        if (msg == null) { Write(otp); } else { CentralServer.Server.SendHopMessage(msg.source, msg.sourceport, ((MemoryStream)otp.BaseStream).ToArray(), 0, msg.certificate); MeshUtils.RecycleBinaryWriter(otp); }
                    }
                    // The profile keeps the OTP so a later function 2 reply can be checked against
                    // it, even on another connection.
                    if (nodeProfileValues != null)
                    {
                        if (value != null)
                        {
                            nodeProfileValues["OTP"] = value; // Store admin password, so we session drops, AMT remains provisioned.
                        }
                        else
                        {
                            nodeProfileValues.Remove("OTP"); // Remove admin password, device is activated.
                        }
                        // DNX and the activation hash are filled in only when they are empty.
                        if (string.IsNullOrEmpty(nodeProfileValues["DNX"].ToString()))
                        {
                            nodeProfileValues["DNX"] = localThumbprint;
                        }

                        if (!nodeProfileValues.ContainsKey(activationType) ||
                            string.IsNullOrEmpty(nodeProfileValues[activationType].ToString()))
                        {
                            nodeProfileValues[activationType] = lastMatch; //assigning the CERT HASH to the dictionary
                        }

                        // Saved in Creation state; a matching function 2 reply later moves it to
                        // PendingPhase1.
                        amtProvisioningRecord.Pid = "PKIX-XXXX"; // US
                        amtProvisioningRecord.Profile = MeshSettings.EncodeProfile(nodeProfileValues);
                        amtProvisioningRecord.State = AmtProvisioningKeyState.Creation;
                        _endpointAmtSetupRepository.InsertAmtSetupRecord(nodeid, amtProvisioningRecord);
                    }


                }
                else
                {
                    if (localThumbprint != null)
                    {
                        CentralServer.Server.Debug(EventSeverity.Information,
                            $"Message:Got {provisioningRecords.Count} provisioning hash(s) from {Name}, DNS Suffix: {localThumbprint}. No match found.");
                    }
                    else
                    {
                        CentralServer.Server.Debug(EventSeverity.Information,
                            $"Message:Got {provisioningRecords.Count} provisioning hash(s) from {Name}. No match found.");
                    }
                }
            }

            // Set when the agent reports result 3 for function 3, which is then handled like a
            // confirmed OTP.
            bool okChange = false;
            // Function 3 must be exactly 8 bytes: the header, the function and a 2-byte result.
            if (function == 3 && len == 8)
            {
                ushort result = (ushort)IPAddress.NetworkToHostOrder(BitConverter.ToInt16(buffer, offset + 6));
                if (result == 3)
                {
                    CentralServer.Server.Debug(EventSeverity.Information, "Message:Intel AMT OTP already set");
                    okChange = true;
                }
                else
                {
                    CentralServer.Server.Debug(EventSeverity.Warning, $"Warning:Unable to set OTP, error = {result}.");
                }
            }

            // Confirmation step: the stored record must be in Creation state and, unless the OTP
            // is skipped or already set, the echoed password must equal its OTP, ignoring case.
            if (function == 2 || okChange || IntelAmtOtpSkip)
            {
                AmtProvisioningRecord amtProvisioningRecord = new AmtProvisioningRecord
                {
                    Pid = "PKIX-XXXX"
                };
                bool recordReady = MeshDatabase.DB.GetAmtProvisioningRecord(nodeid, amtProvisioningRecord) && amtProvisioningRecord.State == AmtProvisioningKeyState.Creation;
                if (!okChange && !IntelAmtOtpSkip)
                {
                    // The password is the UTF-8 text after the function field.
                    String ppassword = Encoding.UTF8.GetString(buffer, offset + 6, len - 6);
                    String expectedPassword = null;
                    if (recordReady)
                    {
                        Hashtable storedProfile = MeshSettings.DecodeProfile(amtProvisioningRecord.Profile, true);
                        if (storedProfile != null && storedProfile.ContainsKey("OTP")) { expectedPassword = storedProfile["OTP"] as string; }
                    }
                    // A missing record or a missing OTP fails the same way as a wrong password.
                    if (expectedPassword == null || String.Compare(ppassword, expectedPassword, true) != 0)
                    {
                        CentralServer.Server.Debug(EventSeverity.Warning, "Warning:Got BAD Intel AMT OTP response.");
                        return;
                    }
                    CentralServer.Server.Debug(EventSeverity.Information, "Message:Intel AMT OTP confirmed.");
                }
                // Moves the record to PendingPhase1 and alerts peers with command 13, like the
                // other activation paths.
                if (recordReady)
                {
                    amtProvisioningRecord.Pid = "PKIX-XXXX";
                    amtProvisioningRecord.State = AmtProvisioningKeyState.PendingPhase1;
                    _endpointAmtSetupRepository.InsertAmtSetupRecord(nodeid, amtProvisioningRecord);
                    BinaryWriter writer = MeshUtils.GetBinaryWriter();
                    writer.Write(13);
                    writer.Write(nodeid, 0, 32);
                    CentralServer.Server.messageManager.SendMessage("SwarmAlertBlast", ((MemoryStream)writer.BaseStream).ToArray());
                    MeshUtils.RecycleBinaryWriter(writer);
                }
                else
                {
                    CentralServer.Server.Debug(EventSeverity.Warning, "Warning:Could not find Intel AMT provisioning response matching this OTP response.");
                }
            }
        }

        // Called every minute or to perform timed operations with this agent
        public void PerformTimerChecks()
        {
            // Skipped for closed connections and for agents without node info.
            if (stream == null || NodeInfo == null) return;

            // Check agent update
            lock (CentralServer.Server.agentVersionControl)
            {
                // Starts at most one download per interval across all agents: under the shared
                // lock, NextDownload is pushed forward by AgentUpdateIntervalSeconds, with null
                // counting as 0. CheckAgentUpdate is asked again because the update may no longer
                // be needed.
                if ((AgentUpdateAction == UpdateAction.PendingDownload) && (AgentUpdateActionStart.CompareTo(DateTime.UtcNow) < 0) && (CentralServer.Server.agentVersionControl.NextDownload.CompareTo(DateTime.UtcNow) < 0) && ((AgentUpdateAction == UpdateAction.PendingDownload)))
                {
                    byte[] bin = null;
                    if (CentralServer.Server.agentVersionControl.CheckAgentUpdate(NodeInfo, out bin) == UpdateAction.PendingDownload)
                    {
                        AgentUpdateBin = bin;
                        CentralServer.Server.agentVersionControl.NextDownload = DateTime.UtcNow.AddSeconds(((MeshServersCommon.code.ServerSettings.SwarmServerPublicSettings)CentralServer.Server.ServerSettings).AgentUpdateIntervalSeconds ?? 0);
                        AgentUpdateAction = UpdateAction.Downloading;
                        AgentFilePtr = 0;
                        CentralServer.Server.Debug(EventSeverity.Information, this, $"Message:Starting agent download.", null, 2);
                        // Query 5 opens the transfer; the agent then asks for each chunk with
                        // infocode 6, which ProcessCommand serves.
                        SendQuery(5, 0);
                    }
                    else
                    {
                        CentralServer.Server.Debug(EventSeverity.Information, this, $"Message:Download no longer needed.", null, 2);
                        AgentUpdateAction = UpdateAction.None;
                    }
                }
            }
        }

        // Send a time command to this agent, this is also used as a ping.
        public void SendPing() { Write(g_ping); }

        /// <summary>
        /// Sends the current time as query 8. Moving UtcNow back 1969 years and counting whole
        /// seconds from DateTime's start gives a number that grows like Unix time; for a date in
        /// 2024 it is about 1.7 billion. The high word is sent only when it is not zero, which
        /// first happens once the count reaches 2^32.
        /// </summary>
        public void SendTime()
        {
            if (stream == null || NodeInfo == null) return;

            DateTime ltime = DateTime.UtcNow.AddYears(-1969);
            long ticks = ltime.Ticks / TimeSpan.TicksPerSecond;
            Int32 ticks1 = (Int32)ticks;
            Int32 ticks2 = (Int32)(ticks >> 32);
            if (ticks2 == 0)
            {
                SendQuery(8, ticks1);
            }
            else
            {
                SendQuery(8, ticks1, ticks2);
            }
        }

        /// <summary>
        /// An 8-byte DEBUG block carrying a big-endian query code; DEBUG blocks from the agent are
        /// logged by ProcessCommand.
        /// </summary>
        public void AskDebugInfo(int query)
        {
            BinaryWriter Writer = MeshUtils.GetBinaryWriter();
            Writer.Write(System.Net.IPAddress.HostToNetworkOrder((short)ProtocolBlocks.DEBUG));
            Writer.Write(System.Net.IPAddress.HostToNetworkOrder((short)8));
            Writer.Write(System.Net.IPAddress.HostToNetworkOrder(query));
            Write(Writer);
        }

        /// <summary>
        /// An 8-byte EVENTMASK block carrying the mask as a big-endian int.
        /// </summary>
        public void SendEventMask(MeshInterface.ServiceEventMask mask)
        {
            BinaryWriter Writer = MeshUtils.GetBinaryWriter();
            Writer.Write(System.Net.IPAddress.HostToNetworkOrder((short)ProtocolBlocks.EVENTMASK));
            Writer.Write(System.Net.IPAddress.HostToNetworkOrder((short)8));
            Writer.Write(System.Net.IPAddress.HostToNetworkOrder((int)mask));
            Write(Writer);
        }

        /// <summary>
        /// A 12-byte TARGETSTATUS block with the header, the query code and the counter, the same
        /// layout ProcessCommand reads from incoming status blocks.
        /// </summary>
        public void SendQuery(int query, int synccounter)
        {
            BinaryWriter Writer = MeshUtils.GetBinaryWriter();
            Writer.Write(System.Net.IPAddress.HostToNetworkOrder((short)ProtocolBlocks.TARGETSTATUS));
            Writer.Write(System.Net.IPAddress.HostToNetworkOrder((short)12));
            Writer.Write(System.Net.IPAddress.HostToNetworkOrder(query));
            Writer.Write(System.Net.IPAddress.HostToNetworkOrder(synccounter));
            Write(Writer);
        }
        /// <summary>
        /// The 16-byte form with one extra value; SendTime uses it for the high word.
        /// </summary>
        public void SendQuery(int query, int synccounter, int extra)
        {
            BinaryWriter Writer = MeshUtils.GetBinaryWriter();
            Writer.Write(System.Net.IPAddress.HostToNetworkOrder((short)ProtocolBlocks.TARGETSTATUS));
            Writer.Write(System.Net.IPAddress.HostToNetworkOrder((short)16));
            Writer.Write(System.Net.IPAddress.HostToNetworkOrder(query));
            Writer.Write(System.Net.IPAddress.HostToNetworkOrder(synccounter));
            Writer.Write(System.Net.IPAddress.HostToNetworkOrder(extra));
            Write(Writer);
        }

        /// <summary>
        /// The variable form: a 12-byte prefix plus len payload bytes, so len must keep the total
        /// within the ushort length field.
        /// </summary>
        public void SendQuery(int query, int synccounter, byte[] buf, int off, int len)
        {
            BinaryWriter Writer = MeshUtils.GetBinaryWriter();
            Writer.Write(System.Net.IPAddress.HostToNetworkOrder((short)ProtocolBlocks.TARGETSTATUS));
            Writer.Write(System.Net.IPAddress.HostToNetworkOrder((short)(12 + len)));
            Writer.Write(System.Net.IPAddress.HostToNetworkOrder(query));
            Writer.Write(System.Net.IPAddress.HostToNetworkOrder(synccounter));
            Writer.Write(buf, off, len);
            Write(Writer);
        }

        /// <summary>
        /// Query 27 carries a 4-byte mode field and, when both are given, the UTF-8 text
        /// username&amp;password after it.
        /// </summary>
        public void SetLocalAdminMode(AgentLocalAdminMode mode, string username, string password)
        {
            // NetworkToHostOrder swaps bytes the same way as HostToNetworkOrder, so the mode is
            // byte-swapped before BinaryWriter writes it.
            var value = (uint)IPAddress.NetworkToHostOrder((int)mode);
            String x = null;
            if ((username != null) && (password != null)) { x = username + '&' + password; }
            BinaryWriter Writer = MeshUtils.GetBinaryWriter();
            Writer.Write(value);
            if (x != null) { Writer.Write(Encoding.UTF8.GetBytes(x)); }
            var data = ((MemoryStream)Writer.BaseStream).ToArray();
            SendQuery(27, 0, data, 0, data.Length);
            MeshUtils.RecycleBinaryWriter(Writer);
        }

        /// <summary>
        /// Fire-and-forget send: callers do not wait, and errors are only logged. The writer's
        /// buffer is sent up to its Length and the writer is recycled only after the write
        /// finishes, so callers must not touch it after this call.
        /// </summary>
        internal async void Write(BinaryWriter bw)
        {
            try
            {
                if (bstream == null || bw == null) { return; }
                await WriteExAsync(((MemoryStream)bw.BaseStream).GetBuffer(), 0, (int)((MemoryStream)bw.BaseStream).Length).ConfigureAwait(false);
                MeshUtils.RecycleBinaryWriter(bw);
            }
            catch (Exception ex) { MeshLogger.Trace($"Write failed with {ex}", EventSeverity.Error, "", ""); }
        }
        /// <summary>
        /// Sends the array as it is; WriteExAsync catches its own exceptions.
        /// </summary>
        internal async void Write(byte[] data)
        {
            if (bstream == null || data == null) { return; }
            await WriteExAsync(data, 0, data.Length).ConfigureAwait(false);
        }

        /// <summary>
        /// Forwards a message to the agent only when it is one well-formed block: a command below
        /// 32000 and a header length equal to the array length.
        /// </summary>
        public void messageManager_ReceivedMessage(byte[] message)
        {
            // Verify that the message is valid before sending it to the agent
            if (message.Length >= 4)
            {
                ushort cmd = (ushort)IPAddress.NetworkToHostOrder((short)BitConverter.ToUInt16(message, 0));
                ushort len = (ushort)IPAddress.NetworkToHostOrder((short)BitConverter.ToUInt16(message, 2));
                if ((cmd < 32000) && (len == message.Length)) { Write(message); }
            }
        }

        /// <summary>
        /// Handles a hop message addressed to this server. A target that starts with four zero
        /// bytes but is not all zero is a session address, checked in turn against a registered
        /// worker cookie, then a console, then the message bus keyed by target hex plus source hex.
        /// Any other message is a chain of blocks handled one by one.
        /// </summary>
        private void ProcessServerMessage(MeshHoppingMessage msg)
        {
            // The payload must hold at least one block header.
            if (msg.message.Length < 4) return;
            if (!MeshUtils.ByteArrayCompare(msg.target, new byte[32]) &&
                ((msg.target[0] == 0) && (msg.target[1] == 0) && (msg.target[2] == 0) && (msg.target[3] == 0)))
            {
                // This implementation of the bus gateway is dodgy, we are basically using the source nodeid and target port[1] as a session identifier.
                // In the future, we want to make the message go to a specific session by mapping the source nodeid + target port to a temporary number.
                String targethex = MeshUtils.BytesToHex(msg.target);
                String sourcehex = MeshUtils.BytesToHex(msg.source);

                if (CustomBackgroundWorkerHandler.IsRequestRegistered(targethex))
                {
                    CustomBackgroundWorkerHandler.SendRequestToWorker(targethex, new AgentQueryResponse()
                    {
                        NodeId = msg.source,
                        Response = msg.message
                    });
                    return;
                }

                MeshConsole tmpconsole = null;
                lock (CentralServer.Server.consoles) { tmpconsole = (MeshConsole)CentralServer.Server.consoles[targethex]; }
                if (tmpconsole != null)
                {
                    tmpconsole.ProcessBusMessage(sourcehex, msg.totalmessage);
                }
                else
                {
                    // The bus payload gets a prefix of the source and target ports, each
                    // big-endian.
                    byte[] tmpmessage = new byte[4 + msg.message.Length];
                    tmpmessage[0] = (byte)(msg.sourceport >> 8);
                    tmpmessage[1] = (byte)msg.sourceport;
                    tmpmessage[2] = (byte)(msg.targetport >> 8);
                    tmpmessage[3] = (byte)msg.targetport;
                    Array.Copy(msg.message, 0, tmpmessage, 4, msg.message.Length);
                    CentralServer.Server.messageManager.SendMessage(targethex + sourcehex, tmpmessage);
                }
            }
            else
            {
                // Process a chain of commands within a server message, there may be more then one.
                int moffset = 0;
                // A 20-byte payload made of blocks 8 and 12 long becomes two calls, at offsets 0
                // and 8. A zero length or a block running past the end stops the loop, while a
                // length larger than the whole payload closes the connection.
                while (moffset < msg.message.Length)
                {
                    if ((msg.message.Length - moffset) < 4) break;
                    ProtocolBlocks cmdFunc = (ProtocolBlocks)System.Net.IPAddress.NetworkToHostOrder((short)System.BitConverter.ToUInt16(msg.message, moffset));
                    ushort cmdLen = (ushort)System.Net.IPAddress.NetworkToHostOrder((short)System.BitConverter.ToUInt16(msg.message, moffset + 2));
                    if (cmdLen > msg.message.Length)
                    {
                        CentralServer.Server.Debug(EventSeverity.Error, "BAD COMMAND A1"); Shutdown(MeshTcpTunnelStream.TcpDisconnectCodes.BadCommand); return;
                    }
                    if (cmdLen == 0 || (moffset + cmdLen) > msg.message.Length) break;
                    ProcessOneServerMessage(msg, cmdFunc, msg.message, moffset, cmdLen);
                    moffset += cmdLen;
                }
            }
        }

        /// <summary>
        /// Handles one block of a hop message payload, with offset and len bounding the block
        /// inside buffer. Errors are logged without closing the connection.
        /// </summary>
        private void ProcessOneServerMessage(MeshHoppingMessage msg, ProtocolBlocks type, byte[] buffer, int offset, int len)
        {
            try
            {
                switch (type)
                {
                    case ProtocolBlocks.AMTPROVISIONING:
                        HandleAmtProvisioningMessage(msg, buffer, offset, len);
                        break;

                    case ProtocolBlocks.AGENTCONFIGURATIONCHANGED:
                    {
                        // A short block is logged as a warning; the read that follows has its own
                        // try.
                        if (len < 2)
                        {
                            MeshLogger.Log(MeshLogger.Message.Warning, string.Format("Invalid agent configuration event received from {0}", (Name)));
                        }

                        try
                        {
                            // The action code is read big-endian from bytes 4 and 5 of buffer and
                            // parsed into an ActionCode; a value with no named member reaches the
                            // default case.
                            var code = (ushort)IPAddress.NetworkToHostOrder(BitConverter.ToInt16(buffer, 4));
                            var actionCode = (MeshControl.ActionCode)Enum.Parse(typeof(MeshControl.ActionCode), code.ToString());

                            switch (actionCode)
                            {
                                case MeshControl.ActionCode.Removed:
                                    MeshServersCommon.MeshDatabase.LogNodeEvent(msg.source, "The agent has been uninstalled from the endpoint device", MeshServersCommon.MeshDatabase.LogEventSource.SwarmServer,
                                        Guid.Empty, MeshServersCommon.MeshDatabase.LogEventAction.AgentUninstalled, 0, null, null);
                                    break;

                                case MeshControl.ActionCode.MeshIdUpdated:
                                    // The text from byte 6 is split on |, and eight fields are
                                    // read: the old mesh id, name, host name and IP, then the same
                                    // four for the new mesh.
                                    var buffdata = Encoding.UTF8.GetString(buffer, 6, (buffer.Length - 6)).Split(new char[] {'|'});
                                    var moveToMesh =($"Agent moved to a new mesh " +
                                        $"\nOld Mesh ID: {buffdata[0]}. " +
                                        $"\nOld Mesh Name: {buffdata[1]}. " +
                                        $"\nOld Mesh HostName: {buffdata[2]}. " +
                                        $"\nOld Mesh IP: {buffdata[3]}. " +
                                        $"\nNew Mesh ID: {buffdata[4]} " +
                                        $"\nNew Mesh Name: {buffdata[5]} " +
                                        $"\nNew Mesh Hostname: {buffdata[6]}\n"+
                                        $"New Mesh IP: {buffdata[7]}");
                                        
                                    MeshServersCommon.MeshDatabase.LogNodeEvent(msg.source, moveToMesh, MeshServersCommon.MeshDatabase.LogEventSource.SwarmServer,
                                        Guid.Empty, MeshServersCommon.MeshDatabase.LogEventAction.NodeMovedToDifferentMesh, 0, null, null);
                                    break;

                                default:
                                    MeshServersCommon.MeshDatabase.LogNodeEvent(msg.source,
                                        "Unknown action code sent for unregister command: " + actionCode, MeshServersCommon.MeshDatabase.LogEventSource.SwarmServer,
                                        Guid.Empty, MeshServersCommon.MeshDatabase.LogEventAction.UnexpectedError, 0, null, null);
                                    break;
                            }
                        }
                        catch(Exception ex)
                        {
                            CentralServer.Server?.Debug(EventSeverity.Error, $"Error:An error occurred while processing agent unregister command.", ex);
                        }
                        break;
                    }
                    default:
                    {
                        byte[] xbuf = new byte[len];
                        System.Array.Copy(buffer, 0, xbuf, 0, len);
                        MeshLogger.Trace($"{DateTime.Now.ToString(CultureInfo.InvariantCulture)} - {Name} sent unknown command: {((int)type)}, size: {len}, hex: {MeshUtils.BytesToHex(xbuf)}\r\n",
                            EventSeverity.Warning, "", "");
                        break;
                    }
                }
            }
            catch (Exception ex)
            {
                var debugMsg = $"Error:Unhandled error. ";
                CentralServer.Server?.Debug(EventSeverity.Error, this, debugMsg, ex, 2);
            }
        }

        /// <summary>
        /// Maps agent power values to peer-link values; anything outside 0 to 7 becomes 6. For
        /// example, 4 becomes 1 and 5 becomes 4.
        /// </summary>
        private int TranslateNodePowerStateToPeerLinkPowerState(int nodepowerstate)
        {
            int peerlinkpower = 6; // Default = STATE_UNKNOWN
            if (nodepowerstate == 0 || nodepowerstate == 1) { peerlinkpower = 0; } // POWER_ON
            else if (nodepowerstate == 2 || nodepowerstate == 3) { peerlinkpower = 5; } // POWER_SUSPEND
            else if (nodepowerstate == 4) { peerlinkpower = 1; } // POWER_OFF
            else if (nodepowerstate == 5) { peerlinkpower = 4; } // POWER_HIBERNATE
            else if (nodepowerstate == 6) { peerlinkpower = 0; } // AWAKE = 5 -> POWER_ON
            else if (nodepowerstate == 7) { peerlinkpower = 6; } // IDLE = 6 -> STATE_UNKNOWN
            return peerlinkpower;
        }

        /// <summary>
        /// Sends one block. It logs the block to the viewer and the dump file, then writes and
        /// flushes under a one-slot semaphore so blocks from concurrent callers never interleave.
        /// The cancellation token lets Shutdown release waiters, and the resulting exception is
        /// only logged, like any write error. Byte counters change only after a write succeeds.
        /// </summary>
        private async Task WriteExAsync(byte[] data, int offset, int count)
        {
            try
            {
                CommandViewer?.ProcessCommand(false, data, offset, count);
                if (DumpFile != null) LogToDumpFile(false, data, offset, count);
                await _writeSemaphore.WaitAsync(_writeCancellationTokenSource.Token);
                try
                {
                    await bstream.WriteAsync(data, offset, count).ConfigureAwait(false);
                    await bstream.FlushAsync().ConfigureAwait(false);
                }
                finally
                {
                    _writeSemaphore.Release();
                }

                // Node Send performance monitoring
                CentralServer.Server.stats.CurrentStats.AgentOutBytes += count;
                CentralServer.Server.stats.CurrentSendStats.AgentOutBytes += count;
            }
            catch (Exception ex)
            {
                MeshLogger.Trace($"Error writing agent data to stream. Exception: {ex}", EventSeverity.Error, "", "");
            }
        }

        /// <summary>
        /// Cancels the token first so pending WaitAsync calls end, then disposes the semaphore and
        /// the token source; each step has its own try so one failure does not skip the rest.
        /// </summary>
        private void CleanupSemaphore()
        {
            if(_writeCancellationTokenDisposed) { return; }

            try
            {
                _writeCancellationTokenSource.Cancel();
            }
            catch (Exception ex)
            {
                MeshLogger.Trace($"CleanupSemaphore fails with {ex}", EventSeverity.Error, "", "");
            }

            try
            {
                _writeSemaphore.Dispose();
            }
            catch (Exception ex)
            {
                MeshLogger.Trace($"CleanupSemaphore fails with {ex}", EventSeverity.Error, "", "");
            }

            try
            {
                _writeCancellationTokenSource.Dispose();
            }
            catch (Exception ex)
            {
                MeshLogger.Trace($"CleanupSemaphore fails with {ex}", EventSeverity.Error, "", "");
            }
            _writeCancellationTokenDisposed = true;
        }

	    /// <summary>
	    /// Decides whether provisioning may go on for a node. Missing info lets it continue, while
	    /// Post state in admin mode or invalid firmware stops it. A zero firmware build number is
	    /// first filled from the database, and that value stays on the block.
	    /// </summary>
	    private bool CheckAmtFwToContinueProvision(NodeInfoBlock block)
		{
			if (block == null || block.MeInfo == null) { return true; }

			if (block.MeInfo.ProvisioningState == IntelAmtProvisioningState.Post &&
				block.MeInfo.IsAdminMode())
			{
				CentralServer.Server.Debug(EventSeverity.Information, "Message: Endpoint " + block.NodeIdHex +
				                                                  ": AMT control mode should be CCM or provisioning state should be Pre or In.");
				return false;
			}

			if (block.MeInfo.FwBuildNumber == 0)
			{
                block.MeInfo.FwBuildNumber = (uint)MeshServersCommon.MeshDatabase.GetIntelAMTFWBuildNumber(block.NodeID);
                CentralServer.Server.Debug(EventSeverity.Information,
                    $"Message:Used IntelAMT table to get correct FW build number: {block.MeInfo.FwBuildNumber}");
            }

			if (block.IsIntelFwValid() == false)
			{
				CentralServer.Server.Debug(EventSeverity.Information,
					$"Message:Intel AMT FW {block.GetFullAmtVersion()} is not valid. Do not create provisioning record for {block.NodeIdHex} ");
				return false;
			}

			return true;
		}

        /// <summary>
        /// Used for an endpoint record already in PendingPhase1. After the firmware check, and once
        /// the mesh-level record for NodeInfo's trusted policy is found, it saves the current
        /// profile and inserts the record again in that state.
        /// </summary>
        private void SetPendingPhase1ForUnProvisionedSystem(NodeInfoBlock block, AmtProvisioningRecord endpointSetupRecord, Hashtable nodeProfileValues, byte[] sourcenode)
        {
            if (block == null || block.MeInfo == null || endpointSetupRecord == null) { return; }

            if ( !CheckAmtFwToContinueProvision(block)) return;

            if (endpointSetupRecord.State != AmtProvisioningKeyState.PendingPhase1) return;

            var amtSetupRecord = new AmtProvisioningRecord
            {
                State = AmtProvisioningKeyState.Creation,
                UserId = Guid.Empty,
                Pid = null
            };
            if (!MeshDatabase.DB.GetAmtProvisioningRecord(NodeInfo.TrustedPolicy, amtSetupRecord)) return;

            endpointSetupRecord.Profile = MeshSettings.EncodeProfile(nodeProfileValues);
            endpointSetupRecord.State = AmtProvisioningKeyState.PendingPhase1;
            _endpointAmtSetupRepository.InsertAmtSetupRecord(sourcenode, endpointSetupRecord);
        }


    }
}
