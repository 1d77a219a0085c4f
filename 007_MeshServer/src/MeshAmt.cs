/*
 * Runs the server side of one device connection that speaks the APF framing. The connection either
 * comes in over an accepted TLS stream or, for direct instances, is made by opening plain TCP
 * connections to the device's address. For TLS connections, StartAsync reads into a fixed buffer
 * and repeatedly hands it to ProcessCommand, which parses one frame per call. Each frame is either
 * answered, fed into an HTTP event channel handled by ProcessEventEndpoint, or forwarded to a
 * TcpRelay. Outbound frames are built in pooled BinaryWriters and pass through Write and
 * WriteExAsync, which serialize them with a semaphore; Write drops everything until StartAsync has
 * run. A timer sends keep-alives, and Shutdown releases timers, database links, relays, event
 * channels and the write semaphore.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Net.Security;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Runtime.InteropServices;
using MeshInterface;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;
using System.Threading;
using MeshServersCommon;
using MeshServersCommon.code.DoSMitigation;

namespace MeshServer
{
    /// <summary>
    /// One instance serves one connected device, and the constructor used picks the mode.
    /// DirectConnections being non-null is the flag every send method tests to skip APF framing and
    /// use real TCP clients instead.
    /// </summary>
    public class MeshAmt
    {
        /// <summary>
        /// TLS stream of an accepted connection. It stays null for direct instances, and StartAsync
        /// then never reads.
        /// </summary>
        private SslStream stream;
        /// <summary>
        /// Buffered wrapper over stream that carries every outbound frame. It stays null in direct
        /// mode, so Write returns at once there.
        /// </summary>
        private BufferedStream bstream;
        private TcpClient client;
        /// <summary>
        /// Remote address of the device. Direct instances keep port 0 here and take the port from
        /// each SendChannelOpen call.
        /// </summary>
        public IPEndPoint endpoint;
        public object Tag;
        public byte[] AmtCertHash;
        public string AmtCertHashHex;
        /// <summary>
        /// Database identity of the device, found from the certificate map or from the key hash of
        /// the second certificate. When it stays null, the TLS constructor neither registers the
        /// instance nor starts the ping timer.
        /// </summary>
        public byte[] NodeId = null;
        public string NodeIdHex = null;
        /// <summary>
        /// True for direct instances, since only the TLS constructor sets AmtCertHash.
        /// </summary>
        public bool ReverseCira { get { return AmtCertHash == null; } }
        /// <summary>
        /// Relays keyed by their server-side channel id. Lookups cast ids to ushort because a boxed
        /// int key never equals a boxed ushort key in a Hashtable.
        /// </summary>
        public Hashtable RelayConnections;
        MeshAmtDataFetcher DataFetcher;
        /// <summary>
        /// Non-null only in direct mode, where it maps channel ids to TcpClient connections. Its
        /// null check is what switches each send method between APF frames and plain sockets.
        /// </summary>
        public Hashtable DirectConnections;
        public FileStream DumpFile = null;
        public System.Timers.Timer pingtimer;
        /// <summary>
        /// Ports the device asked to forward. Shutdown removes the database links only while this
        /// list is non-empty.
        /// </summary>
        public List<int> BoundPorts = new System.Collections.Generic.List<int>();
        public int MajorVersion = 0, MinorVersion = 0;
        public string Name = "";
        public string DomainName = "";
        private object NextBindIdLock = new object();
        /// <summary>
        /// Last channel id handed out by GetNextBindId, guarded by NextBindIdLock.
        /// </summary>
        private int NextBindId = 1000;
        /// <summary>
        /// Outbound bytes that did not fit in a relay's credit, keyed by the device-side channel
        /// id. SendChannelData drains them when a window adjust adds credit.
        /// </summary>
        private Hashtable PendingOutboundData = new Hashtable();
        public Guid SystemId = Guid.Empty;
        /// <summary>
        /// A value of 1 means shut down. It starts at 1, so Write discards frames until StartAsync
        /// sets it to 0, and Shutdown sets it back to 1 with Interlocked.
        /// </summary>
        private int IsShutDown = 1;
        /// <summary>
        /// Inbound direct-tcpip channels that carry HTTP event posts, keyed by ServerChannel as a
        /// boxed int.
        /// </summary>
        private Hashtable EventEndpoints = new Hashtable();
        /// <summary>
        /// Count of confirmed relay channels: raised on CHANNEL_OPEN_CONFIRMATION and lowered when
        /// a relay channel is closed by the device.
        /// </summary>
        public int ActiveTunnels = 0;
        public CommandViewerAmtForm CommandViewer;
        public CentralServer Parent;
        /// <summary>
        /// Allows one write at a time, so frames from the timer thread, the read loop and relays
        /// are never interleaved on the TLS stream.
        /// </summary>
        private readonly SemaphoreSlim _writeSemaphore = new SemaphoreSlim(1, 1);
        /// <summary>
        /// Cancelled by CleanupSemaphore, so writers still waiting for the semaphore stop with an
        /// exception that WriteExAsync logs.
        /// </summary>
        private readonly CancellationTokenSource _writeCancellationTokenSource = new CancellationTokenSource();
        /// <summary>
        /// Makes CleanupSemaphore run its cancel and dispose steps only once, even if Shutdown is
        /// called again.
        /// </summary>
        private Boolean _writeCancellationTokenDisposed = false;
        private const int MilliSecondsInOneSecond = 1000;
        /// <summary>
        /// Fixed empty-body reply that ProcessEventEndpoint sends back for each complete event
        /// request.
        /// </summary>
        private byte[] HttpOkResponse = System.Text.Encoding.UTF8.GetBytes("HTTP/1.1 200 OK\r\nConnection: Keep-Alive\r\nContent-Length: 0\r\n\r\n");
        /// <summary>
        /// Advances under a lock and wraps modulo 0xFFFA, so results run from 1 to 65530 and always
        /// fit in a ushort. From the start value 1000, the first call sets NextBindId to 1001 and
        /// returns 1002. When NextBindId is 65529, the next call wraps it to 0 and returns 1.
        /// </summary>
        public ushort GetNextBindId() { lock (NextBindIdLock) { NextBindId++; NextBindId %= 0xFFFA; return (ushort)(NextBindId + 1); } }
        public void NodeBlockChanged() { if (DataFetcher != null) { DataFetcher.NodeBlockChanged(); } }
        /// <summary>
        /// Reuses an open viewer by activating it; otherwise creates one bound to this connection.
        /// </summary>
        public void ShowCommandViewer() { if (CommandViewer != null) { CommandViewer.Activate(); } else { CommandViewer = new CommandViewerAmtForm(this); CommandViewer.Show(); } }
        /// <summary>
        /// Clears the field before closing, so code that checks CommandViewer stops dumping into a
        /// form that is going away.
        /// </summary>
        public void HideCommandViewer() { if (CommandViewer != null) { CommandViewerAmtForm cv = CommandViewer; CommandViewer = null; cv.Close(); cv.Dispose(); } }

        /// <summary>
        /// Registers a direct instance under its node id in the server-wide table. It returns null
        /// when that node id is already registered at the same address, so callers must read null
        /// as "already connected". An entry at another address is shut down as a duplicate and
        /// replaced; all of this happens under the table lock, so two callers cannot both add the
        /// same node.
        /// </summary>
        public static MeshAmt CreateDirectMeshAmt(CentralServer server, IPAddress addr, bool tls, byte[] nodeid, string nodeidhex, string name)
        {
            MeshAmt newAmt = null;
            lock (CentralServer.Server.amtdirectnodes)
            {
                if (CentralServer.Server.amtdirectnodes.ContainsKey(nodeidhex))
                {
                    MeshAmt existingAmt = (MeshAmt)CentralServer.Server.amtdirectnodes[nodeidhex];
                    // Address equality is the only test here; a repeat request for a node already
                    // known at this address creates nothing.
                    if (existingAmt.endpoint.Address.Equals(addr)) return null;
                    existingAmt.Shutdown(MeshTcpTunnelStream.TcpDisconnectCodes.DuplicateAgent, false);
                }
                newAmt = new MeshAmt(server, addr, tls, nodeid, nodeidhex, name);
                CentralServer.Server.amtdirectnodes[nodeidhex] = newAmt;
            }
            return newAmt;
        }

        /// <summary>
        /// Constructor for direct mode. No socket or stream is kept, and DirectConnections is
        /// created to mark the mode. BoundPorts is seeded with four ports so Shutdown later removes
        /// the node's link. The node is stored as a direct WSMAN target, and the keep-alive timer
        /// starts at the configured interval.
        /// </summary>
        private MeshAmt(CentralServer server, IPAddress addr, bool tls, byte[] nodeid, string nodeidhex, string name)
        {
            Parent = server;
            Name = name;
            client = null;
            stream = null;
            bstream = null;
            endpoint = new IPEndPoint(addr, 0);
            NodeId = nodeid;
            NodeIdHex = nodeidhex;
            DirectConnections = new Hashtable();
            CentralServer.Server.Debug(SoftwareManager.EventSeverity.Information, "Message:Intel vPro connection to " + NodeIdHex.Substring(0, 12));
            BoundPorts.Add(16992); BoundPorts.Add(16993); BoundPorts.Add(16994); BoundPorts.Add(16995);
            if (NodeId != null) { MeshDatabase.DB.StoreTarget(NodeId, addr, 999, (int)DBCore.ServerId, DBCore.TargetType.SERVER_DIRECT_WSMAN_PORT); }
            pingtimer = new System.Timers.Timer(GetMpsKeepAliveTimerIntervalInSeconds() * MilliSecondsInOneSecond);
            pingtimer.Elapsed += pingtimer_Elapsed;
            pingtimer.Enabled = true;
        }

        /// <summary>
        /// Builds an instance for an accepted TLS connection and resolves its node identity. It
        /// first tries the stored certificate map. If that fails and a second certificate is
        /// present, it uses that certificate's key hash, but only when the database holds a name
        /// for it.
        /// </summary>
        public MeshAmt(CentralServer server, TcpClient client, SslStream stream, X509Certificate2[] certs, byte[] AmtCertHash, string AmtCertHashHex)
        {
            Parent = server;
            this.client = client;
            this.stream = stream;
            this.bstream = new BufferedStream(stream);
            this.endpoint = (IPEndPoint)client.Client.RemoteEndPoint;
            this.AmtCertHash = AmtCertHash;
            this.AmtCertHashHex = AmtCertHashHex;
            this.DirectConnections = null;
            this.NodeId = MeshDatabase.DB.GetAmtCertMap(this.AmtCertHash);
            if ((NodeId == null) && (certs.Length > 1))
            {
                byte[] keyhash = MeshUtils.GetKeyHash(certs[1]);
                string autoName = null;
                if (keyhash != null) { autoName = MeshDatabase.DB.GetNodeName(keyhash); }
                // The key hash becomes NodeId only together with a found name, so an unknown
                // certificate leaves the connection unidentified.
                if (autoName != null) { NodeId = keyhash; Name = autoName; }
            }
            else
            {
                if (NodeId != null) { Name = MeshDatabase.DB.GetNodeName(NodeId); }
            }
            // Only an identified device is registered. It replaces any entry with the same
            // certificate hash, and that entry is then shut down as a duplicate. The device is
            // also indexed by node id, stored as a CIRA target, counted in statistics and given a
            // keep-alive timer.
            if (NodeId != null)
            {
                // GetNodeName may give null for a mapped node, and Name is kept non-null for
                // display and logging.
                if (Name == null) { Name = ""; }
                NodeIdHex = MeshUtils.BytesToHex(NodeId);
                MeshAmt existingAmt = null;
                // Reading the old entry and storing this one happen under one lock, so exactly one
                // instance ends up owning the certificate hash.
                lock (CentralServer.Server.amts) { existingAmt = (MeshAmt)(CentralServer.Server.amts[AmtCertHashHex]); CentralServer.Server.amts[AmtCertHashHex] = this; }
                SoftwareManager.Manager.SetTracking("ConIntelAmt", "" + CentralServer.Server.amts.Count);
                if (NodeIdHex != null) { lock (CentralServer.Server.amtnodes) { CentralServer.Server.amtnodes[NodeIdHex] = this; } }
                if (existingAmt != null) { existingAmt.Shutdown(MeshTcpTunnelStream.TcpDisconnectCodes.DuplicateAgent, false); existingAmt = null; }
                MeshDatabase.DB.StoreTarget(NodeId, null, 999, (int)DBCore.ServerId, DBCore.TargetType.CIRA);
                CentralServer.Server.Debug(SoftwareManager.EventSeverity.Information, "Message:Intel vPro CIRA connection to " + AmtCertHashHex.Substring(0, 12));
                CentralServer.Server.stats.CurrentStats.AmtConnections++;
                CentralServer.Server.stats.CurrentSendStats.AmtConnections++;
                // With the default interval of 10 seconds, the timer fires every 10000 ms, and
                // each tick sends a keep-alive through SendPing.
                pingtimer = new System.Timers.Timer(GetMpsKeepAliveTimerIntervalInSeconds() * MilliSecondsInOneSecond);
                pingtimer.Elapsed += pingtimer_Elapsed;
                pingtimer.Enabled = true;
            }
        }

        /// <summary>
        /// Runs on a thread-pool thread, so the keep-alive write can overlap the read loop; the
        /// semaphore in WriteExAsync keeps the frames apart.
        /// </summary>
        private void pingtimer_Elapsed(object sender, System.Timers.ElapsedEventArgs e) { SendPing(); }

        /// <summary>
        /// Records a polled state for the node under the target type that matches the connection
        /// mode: CIRA when a certificate hash exists, direct WSMAN otherwise. Unidentified
        /// connections are ignored.
        /// </summary>
        public void OnFetchedStateChange(int state)
        {
            if (NodeId != null)
            {
                if (AmtCertHash != null) { MeshDatabase.DB.UpdateTargetState(NodeId, state, DBCore.ServerId, DBCore.TargetType.CIRA); }
                else { MeshDatabase.DB.UpdateTargetState(NodeId, state, DBCore.ServerId, DBCore.TargetType.SERVER_DIRECT_WSMAN_PORT); }
            }
        }

        /// <summary>
        /// Appends one timestamped line, with milliseconds in parentheses, to the dump file. Any
        /// write error is logged and not rethrown, so tracing does not end the connection.
        /// </summary>
        private void LogToDumpFile(string msg)
        {
            try
            {
                if (DumpFile == null)
                {
                    return;
                }
                DateTime now = DateTime.Now;
                string buf = now.ToLongTimeString() + " (" + now.Millisecond.ToString() + ") " + msg + "\r\n";
                byte[] buf2 = System.Text.Encoding.UTF8.GetBytes(buf);

                if (DumpFile != null)
                {
                    DumpFile.Write(buf2, 0, buf2.Length);
                }
            }
            catch (Exception ex)
            {
                CentralServer.Server?.Debug(SoftwareManager.EventSeverity.Error, $"Error: LogToDumpFile failed with exception: {ex}", ex);
            }
        }


        /// <summary>
        /// Tears the connection down in a fixed order. It marks the instance shut down, stops the
        /// timer and state fetcher, writes the disconnected state to the database and drops the
        /// port links. It then disconnects the socket, unregisters from the server, closes relays
        /// with their pending data, recycles event buffers, closes direct sockets and the dump
        /// file, and finally cancels and disposes the write semaphore. A critical shutdown skips
        /// every database write, and each section catches its own errors so one failure does not
        /// leave later resources open.
        /// </summary>
        public void Shutdown(MeshTcpTunnelStream.TcpDisconnectCodes errorcode, bool critical = false)
        {
            // Set first, so any Write call made after this point returns without touching the
            // stream.
            Interlocked.Exchange(ref this.IsShutDown, 1);
            if (DumpFile != null) { LogToDumpFile("Shutdown: " + errorcode.ToString()); }
            // The handler is detached and the timer disabled, so no further keep-alives are
            // scheduled.
            if (pingtimer != null) { pingtimer.Elapsed -= new System.Timers.ElapsedEventHandler(pingtimer_Elapsed); pingtimer.Enabled = false; }
            if (DataFetcher != null) { DataFetcher.Dispose(); DataFetcher = null; }
            // Skipped for critical shutdowns and for connections that never resolved a node id.
            if ((critical == false) && (NodeId != null))
            {
                // Store the target state before closing the connection
                try
                {
                    if (AmtCertHash != null) { MeshDatabase.DB.StoreTarget(NodeId, null, -1, (int)DBCore.ServerId, DBCore.TargetType.CIRA); }
                    else { MeshDatabase.DB.StoreTarget(NodeId, null, -1, (int)DBCore.ServerId, DBCore.TargetType.SERVER_DIRECT_WSMAN_PORT); }
                }
                catch (Exception ex)
                {
                    CentralServer.Server?.Debug(SoftwareManager.EventSeverity.Error, $"Error: Shutdown - removing connection from PeerLinks table failed with exceptoin {ex}", ex);
                }
            }
            if (BoundPorts.Count > 0)
            {
                try
                {
                    // Links are removed by certificate hash for TLS connections and by node id for
                    // direct ones, with port 0 passed in both cases.
                    if ((critical == false) && (AmtCertHash != null)) { MeshDatabase.DB.RemoveAmtLink(AmtCertHash, 0, DBCore.ServerId); }
                    else if ((critical == false) && (NodeId != null)) { MeshDatabase.DB.RemoveAmtLink(NodeId, 0, DBCore.ServerId); }
                    // Clearing the list makes a second Shutdown call skip this block.
                    BoundPorts.Clear();
                }
                catch (Exception ex)
                {
                    CentralServer.Server?.Debug(SoftwareManager.EventSeverity.Error, $"Error: Shutdown - removing all port bindings failed with exceptoin {ex}", ex);
                }
            }
            if (client != null)
            {
                // The disconnect runs asynchronously, and OnDisconnect completes it. A failure to
                // start it is ignored, and the client reference is dropped either way.
                try { client.Client.BeginDisconnect(false, new AsyncCallback(OnDisconnect), client.Client); } catch (Exception) { }
                client = null;
                // Because client is nulled just above, a TLS connection reaches this unregister
                // call only once.
                if (CentralServer.Server != null) { CentralServer.Server.Shutdown(this); }
            }
            else { if ((DirectConnections != null) && (CentralServer.Server != null)) { CentralServer.Server.Shutdown(this); } }
            if (RelayConnections != null)
            {
                try
                {
                    lock (RelayConnections)
                    {
                        // Iterates over a copy of the values, so the table may change while each
                        // relay is closed.
                        foreach (TcpRelay r in new ArrayList(RelayConnections.Values))
                        {
                            if (r == null) continue;

                            // Clean up any pending outbound data for this relay
                            lock (PendingOutboundData)
                            {
                                // Pending data is keyed by the device-side channel held in the
                                // relay, not by the relay's own key.
                                System.IO.MemoryStream ms = (System.IO.MemoryStream)(PendingOutboundData[r.amtChannel]);
                                if (ms != null)
                                {
                                    PendingOutboundData.Remove(r.amtChannel);
                                    MeshInterface.MeshUtils.RecycleMemoryStream(ms);
                                }
                            }

                            // Close the relay connection
                            r.Close(false, true, errorcode, false);
                        }
                        RelayConnections?.Clear();
                    }
                }
                catch (Exception ex)
                {
                    String str = "Error:Error while closing TcpRelay connections.";
                    CentralServer.Server?.Debug(SoftwareManager.EventSeverity.Error, str, ex);
                }
                // A null table makes the frame handlers and StartDirectClient stop routing data to
                // relays.
                RelayConnections = null;
            }
            lock (EventEndpoints)
            {
                try
                {
                    // Buffers of half-received event requests go back to the pool before the table
                    // is cleared.
                    foreach (MeshAmtEventEndpoint ep in EventEndpoints.Values)
                    {
                        if (ep.accumulator != null)
                        {
                            MeshUtils.RecycleBinaryWriter(ep.accumulator);
                            ep.accumulator = null;
                        }
                    }
                    EventEndpoints.Clear();
                }
                catch (Exception ex)
                {
                    CentralServer.Server?.Debug(SoftwareManager.EventSeverity.Error, $"Error: Shutdown - cleaning up event endpoints failed with exceptoin {ex}", ex);
                }
            }
            if (DirectConnections != null)
            {
                lock (DirectConnections)
                {
                    try
                    {
                        // Closing each TcpClient ends the matching StartDirectClient read loop,
                        // which swallows the read error and treats it as end of stream.
                        foreach (TcpClient c in DirectConnections.Values) { c?.Close(); }
                        DirectConnections.Clear();
                    }
                    catch (Exception ex)
                    {
                        CentralServer.Server?.Debug(SoftwareManager.EventSeverity.Error, $"Error: Shutdown - cleaning up direct clients failed with exceptoin {ex}", ex);
                    }
                }
            }
            if (DumpFile != null)
            {
                try
                {
                    DumpFile.Dispose();
                    DumpFile = null;
                }
                catch (Exception ex)
                {
                    CentralServer.Server?.Debug(SoftwareManager.EventSeverity.Error, $"Error: Shutdown - closing dump file failed with exceptoin {ex}", ex);
                }
            }
            // Last step: cancels any writer still waiting for the semaphore, then disposes it.
            CleanupSemaphore();
        }

        /// <summary>
        /// Completes the BeginDisconnect started in Shutdown. The socket arrives as the async
        /// state, and errors are only logged.
        /// </summary>
        private void OnDisconnect(IAsyncResult asyncResult)
        {
            if (asyncResult == null) { return; }
            Socket s = (Socket)asyncResult.AsyncState;
            try { s?.EndDisconnect(asyncResult); }
            catch (Exception ex)
            {
                String str = "Error:Error ending disconnect request.";
                CentralServer.Server?.Debug(SoftwareManager.EventSeverity.Error, str, ex);
            }
        }

        /// <summary>
        /// Sends one finished frame without the caller waiting, so the writer is recycled here only
        /// after its bytes have been written. GetBuffer avoids a copy but can be longer than the
        /// frame, which is why the count comes from Length.
        /// </summary>
        internal async void Write(BinaryWriter bw)
        {
            try
            {
                // CompareExchange with equal values acts as an atomic read of the flag.
                if (Interlocked.CompareExchange(ref this.IsShutDown, 0, 0) == 1) 
                { 
                    return;
                }

                // Direct instances have no bstream, so any frame reaching here in that mode is
                // dropped.
                if ((bw == null) || (bstream == null))
                {
                    return;
                }

                await WriteExAsync(((MemoryStream)bw.BaseStream).GetBuffer(), 0, (int)((MemoryStream)bw.BaseStream).Length).ConfigureAwait(false);
                MeshUtils.RecycleBinaryWriter(bw);
            }
            catch (Exception ex)
            {
                MeshServersCommon.MeshLogger.Trace($"Write failed with {ex}", MeshServersCommon.SoftwareManager.EventSeverity.Error);
            }
        }

        /// <summary>
        /// Creates the power-state fetcher at most once, and only for identified nodes whose server
        /// settings enable CIRA power polling.
        /// </summary>
        public void StartStateFetcher()
        {
            if ((DataFetcher == null) && (NodeId != null) && (Parent != null))
            {
                if (((MeshServersCommon.code.ServerSettings.SwarmServerPublicSettings)Parent.ServerSettings).IsCiraPowerPollingEnabled.GetValueOrDefault())
                {
                    DataFetcher = new MeshAmtDataFetcher(this);
                }
            }
        }

        /// <summary>
        /// Clears the shutdown flag so writes can flow. Direct instances then only start the
        /// fetcher; TLS instances run the read loop until the connection ends.
        /// </summary>
        internal async Task StartAsync(IRateLimitingService rateLimitingService)
        {
            Interlocked.Exchange(ref IsShutDown, 0);

            if (DirectConnections != null)
            {
                // Direct connections doesn't require a read loop
                StartStateFetcher();
                return;
            }

            if (stream == null)
            {
                return;
            }

            // Holds at most 16388 bytes. A frame that cannot be completed within that space ends
            // the connection below.
            byte[] buf = new byte[16388];
            // ptr counts the valid bytes in buf; off, below, marks how far ProcessCommand has
            // parsed them.
            int ptr = 0, len;
            StartStateFetcher();

            try
            {
                do
                {
                    // Each read appends after the unparsed tail left by the previous pass. A
                    // result of 0 means the peer closed the stream.
                    int bytesRead = await stream.ReadAsync(buf, ptr, buf.Length - ptr).ConfigureAwait(false);
                    if (bytesRead == 0)
                    {
                        Shutdown(MeshTcpTunnelStream.TcpDisconnectCodes.RemoteDisconnect);
                        return;
                    }

                    var ipAddress = ((IPEndPoint)client.Client.RemoteEndPoint).Address.ToString();
                    // Every read is reported to the rate-limiting service under the peer's IP
                    // address.
                    rateLimitingService.CheckPostAuthRequestFromIp(ipAddress);

                    CentralServer.Server.stats.CurrentStats.AmtInBytes += bytesRead;
                    CentralServer.Server.stats.CurrentSendStats.AmtInBytes += bytesRead;
                    ptr += bytesRead;
                    int bytesConsumed;
                    int off = 0;
                    // Parses frames until ProcessCommand returns 0 for an incomplete frame or a
                    // negative value for a bad one. For example, with 20 bytes buffered holding a
                    // 5-byte keep-alive and then a 17-byte confirmation, the first call returns 5
                    // and the second returns 0 because only 15 bytes remain; those 15 bytes are
                    // kept for the next read.
                    do
                    {
                        bytesConsumed = ProcessCommand(buf, off, ptr - off);
                        off += bytesConsumed;
                    } while (bytesConsumed > 0);

                    // A negative result means the stream cannot be framed any further, so the
                    // connection is closed as a bad command.
                    if (bytesConsumed < 0)
                    {
                        Shutdown(MeshTcpTunnelStream.TcpDisconnectCodes.BadCommand);
                        return;
                    }

                    // If every byte was used, the next read starts at the front. Otherwise the
                    // partial frame is moved to the front, so the next read can complete it.
                    if (off == ptr)
                    {
                        ptr = 0;
                    }
                    else if (off != 0 && ptr > off)
                    {
                        Array.Copy(buf, off, buf, 0, ptr - off);
                        ptr -= off;
                    }
                } while (ptr != buf.Length);

                // The loop exits only when the buffer is full yet holds no complete frame, and
                // that case is treated as an error.
                Shutdown(MeshTcpTunnelStream.TcpDisconnectCodes.ExceptionError);
            }
            catch (System.IO.IOException)
            {
                // This could be a TLS negotation failed exception
                Shutdown(MeshTcpTunnelStream.TcpDisconnectCodes.RemoteDisconnect);
            }
            catch (Exception ex)
            {
                String str = "Error:Error processing one or more commands. ";
                CentralServer.Server?.Debug(SoftwareManager.EventSeverity.Error, str, ex);
                Shutdown(MeshTcpTunnelStream.TcpDisconnectCodes.AutoClose);
            }
        }


        /// <summary>
        /// Sends a frame to the viewer and, if a dump file is open, writes a timestamped line with
        /// direction, type, text and the hex bytes. A len of -1 means the whole array from off.
        /// </summary>
        public void DumpCommand(bool inbound, APFProtocol command, string text, byte[] data, int off, int len)
        {
            if (CommandViewer != null) { CommandViewer.ProcessCommand(inbound, command, null, data, off, len); }
            if (DumpFile != null)
            {
                string s = "";
                if (data != null)
                {
                    if (len == -1) { len = data.Length; }
                    byte[] tmp = new byte[len];
                    Array.Copy(data, off, tmp, 0, len);
                    s = MeshUtils.BytesToHex(tmp);
                }
                DateTime now = DateTime.Now;
                string buf = now.ToLongTimeString() + " (" + now.Millisecond.ToString() + ") " + ((inbound == true) ? "--> " : "<-- ") + command.ToString() + " / " + text + "\r\n    " + s + "\r\n";
                byte[] buf2 = System.Text.Encoding.UTF8.GetBytes(buf);
                if (DumpFile != null) { DumpFile.Write(buf2, 0, buf2.Length); }
            }
        }
        /// <summary>
        /// Frame types. The first byte of each frame selects the handler in ProcessCommand, and a
        /// byte outside the handled cases ends the connection.
        /// </summary>
        public enum APFProtocol
        {
            UNKNOWN = 0,
            DISCONNECT = 1,
            SERVICE_REQUEST = 5,
            SERVICE_ACCEPT = 6,
            USERAUTH_REQUEST = 50,
            USERAUTH_FAILURE = 51,
            USERAUTH_SUCCESS = 52,
            GLOBAL_REQUEST = 80,
            REQUEST_SUCCESS = 81,
            REQUEST_FAILURE = 82,
            CHANNEL_OPEN = 90,
            CHANNEL_OPEN_CONFIRMATION = 91,
            CHANNEL_OPEN_FAILURE = 92,
            CHANNEL_WINDOW_ADJUST = 93,
            CHANNEL_DATA = 94,
            CHANNEL_CLOSE = 97,
            PROTOCOLVERSION = 192,
            KEEPALIVE_REQUEST = 208,
            KEEPALIVE_REPLY = 209,
            KEEPALIVE_OPTIONS_REQUEST = 210,
            KEEPALIVE_OPTIONS_REPLY = 211,
        }
        /// <summary>
        /// Reason codes carried in DISCONNECT frames, read from the device and written by
        /// SendDisconnect.
        /// </summary>
        public enum APFDisconnectCode
        {
            HOST_NOT_ALLOWED_TO_CONNECT = 1,
            PROTOCOL_ERROR = 2,
            KEY_EXCHANGE_FAILED = 3,
            RESERVED = 4,
            MAC_ERROR = 5,
            COMPRESSION_ERROR = 6,
            SERVICE_NOT_AVAILABLE = 7,
            PROTOCOL_VERSION_NOT_SUPPORTED = 8,
            HOST_KEY_NOT_VERIFIABLE = 9,
            CONNECTION_LOST = 10,
            BY_APPLICATION = 11,
            TOO_MANY_CONNECTIONS = 12,
            AUTH_CANCELLED_BY_USER = 13,
            NO_MORE_AUTH_METHODS_AVAILABLE = 14,
            INVALID_CREDENTIALS = 15,
            CONNECTION_TIMED_OUT = 16,
            BY_POLICY = 17,
            TEMPORARILY_UNAVAILABLE = 18
        }
        /// <summary>
        /// Codes read from inbound CHANNEL_OPEN_FAILURE frames. The private enum below has the same
        /// values and is used for outbound failures.
        /// </summary>
        public enum APFChannelOpenFailCodes
        {
            ADMINISTRATIVELY_PROHIBITED = 1,
            CONNECT_FAILED = 2,
            UNKNOWN_CHANNEL_TYPE = 3,
            RESOURCE_SHORTAGE = 4
        }
        private enum ChannelOpenFailureReasonCode
        {
            AdministrativelyProhibited = 1,
            ConnectFailed = 2,
            UnknownChannelType = 3,
            ResourceShortage = 4
        }
        /// <summary>
        /// Parses one frame starting at buffer[ptr], with len bytes available. It returns the
        /// frame's size when the frame is handled, 0 when more bytes are needed, or -1 for an
        /// unknown type or a length field that is negative or larger than the whole buffer. All
        /// integers are big-endian and are converted with NetworkToHostOrder, and each length field
        /// is checked before the bytes it covers are read.
        /// </summary>
        private int ProcessCommand(byte[] buffer, int ptr, int len)
        {
            if (len == 0) return 0;

            APFProtocol command = (APFProtocol)(buffer[ptr]);
            switch (command)
            {
                case APFProtocol.KEEPALIVE_REQUEST:
                    {
                        // Type byte plus a 4-byte cookie, which is echoed back unchanged.
                        if (len < 5) return 0;
                        SendKeepAliveReply(buffer, ptr + 1, 4);
                        if ((CommandViewer != null) || (DumpFile != null)) { DumpCommand(true, command, null, buffer, ptr, len); }
                        return 5;
                    }
                case APFProtocol.KEEPALIVE_REPLY:
                    {
                        if (len < 5) return 0;
                        if ((CommandViewer != null) || (DumpFile != null)) { DumpCommand(true, command, null, buffer, ptr, len); }
                        return 5;
                    }
                case APFProtocol.PROTOCOLVERSION:
                    {
                        // 93 bytes in all: type, then major and minor versions at offsets 1 and 5.
                        // The four bytes at offset 9 are not read, the 16-byte system GUID sits at
                        // 13, and 64 more bytes are skipped.
                        if (len < (13 + 16 + 64)) return 0;
                        MajorVersion = IPAddress.NetworkToHostOrder((int)BitConverter.ToUInt32(buffer, ptr + 1));
                        MinorVersion = IPAddress.NetworkToHostOrder((int)BitConverter.ToUInt32(buffer, ptr + 5));
                        var guidBytes = new byte[16];
                        Array.Copy(buffer, ptr + 13, guidBytes, 0, 16);
                        // Guid(byte[]) reads its first three fields little-endian from the frame's
                        // bytes as they stand.
                        SystemId = new Guid(guidBytes);
                        if ((CommandViewer != null) || (DumpFile != null)) { DumpCommand(true, command, "version=" + MajorVersion + "." + MinorVersion, buffer, ptr, len); }
                        return (13 + 16 + 64);
                    }
                case APFProtocol.DISCONNECT:
                    {
                        // 7 bytes: type, a 4-byte reason and a 2-byte field that is not read.
                        // SendDisconnect writes the same layout.
                        if (len < 7) return 0;
                        APFDisconnectCode ReasonCode = (APFDisconnectCode)IPAddress.NetworkToHostOrder((int)BitConverter.ToUInt32(buffer, ptr + 1));
                        if ((CommandViewer != null) || (DumpFile != null)) { DumpCommand(true, command, ReasonCode.ToString(), buffer, ptr, len); }
                        // The device asked to end the session, so the connection is torn down
                        // while the frame still counts as consumed.
                        Shutdown(MeshTcpTunnelStream.TcpDisconnectCodes.RemoteDisconnect);
                        return 7;
                    }
                case APFProtocol.SERVICE_REQUEST:
                    {
                        if (len < 5) return 0;
                        // Length-prefixed service name. Only the port-forward service gets an
                        // accept reply; other names are consumed without one.
                        int nameLen = IPAddress.NetworkToHostOrder((int)BitConverter.ToUInt32(buffer, ptr + 1));
                        if ((nameLen < 0) || (nameLen > buffer.Length)) return -1;
                        if (len < (5 + nameLen)) return 0;
                        string name = Encoding.UTF8.GetString(buffer, ptr + 5, nameLen);
                        if (name == "pfwd@amt.intel.com") { SendServiceAccept(name); }
                        if ((CommandViewer != null) || (DumpFile != null)) { DumpCommand(true, command, "servicename=" + name, buffer, ptr, len); }
                        return 5 + nameLen;
                    }
                case APFProtocol.GLOBAL_REQUEST:
                    {
                        // 14 bytes is the smallest tcpip-forward request: type, name length, name,
                        // want-reply byte, address length, address and port, with both strings
                        // empty. With the 13-byte name tcpip-forward and an empty address, the
                        // frame is 14 + 13 + 0 = 27 bytes.
                        if (len < 14) return 0;
                        int requestLen = IPAddress.NetworkToHostOrder((int)BitConverter.ToUInt32(buffer, ptr + 1));
                        if ((requestLen < 0) || (requestLen > buffer.Length)) return -1;
                        if (len < (14 + requestLen)) return 0;
                        string request = Encoding.UTF8.GetString(buffer, ptr + 5, requestLen);
                        // The want-reply byte follows the name and is only shown in the dump; the
                        // replies below are sent regardless.
                        bool wantresponse = (buffer[ptr + 5 + requestLen]) != 0;
                        // Port forward: the port is added to BoundPorts once and stored in the
                        // database for identified nodes. The success reply is sent whether or not
                        // the port was new, and the requested address becomes DomainName.
                        if (request == "tcpip-forward")
                        {
                            int addrLen = IPAddress.NetworkToHostOrder((int)BitConverter.ToUInt32(buffer, ptr + 6 + requestLen));
                            if ((addrLen < 0) || (addrLen > buffer.Length)) return -1;
                            if (len < (14 + requestLen + addrLen)) return 0;
                            string addr = Encoding.UTF8.GetString(buffer, ptr + 10 + requestLen, addrLen);
                            int port = IPAddress.NetworkToHostOrder((int)BitConverter.ToUInt32(buffer, ptr + 10 + requestLen + addrLen));
                            if (BoundPorts.Contains(port) == false)
                            {
                                BoundPorts.Add(port);
                                if (NodeId != null) MeshDatabase.DB.StoreAmtLink(AmtCertHash, NodeId, port, addr, DBCore.ServerId);
                            }
                            SendTcpForwardSuccessReply(port);
                            DomainName = addr;
                            if ((CommandViewer != null) || (DumpFile != null)) { DumpCommand(true, command, "request=" + request + (wantresponse ? ", wantresponse" : "") + ", addr=" + addr + ":" + port, buffer, ptr, len); }
                            return 14 + requestLen + addrLen;
                        }
                        else if (request == "cancel-tcpip-forward")
                        {
                            int addrLen = IPAddress.NetworkToHostOrder((int)BitConverter.ToUInt32(buffer, ptr + 6 + requestLen));
                            if ((addrLen < 0) || (addrLen > buffer.Length)) return -1;
                            if (len < (14 + requestLen + addrLen)) return 0;
                            string addr = Encoding.UTF8.GetString(buffer, ptr + 10 + requestLen, addrLen);
                            int port = IPAddress.NetworkToHostOrder((int)BitConverter.ToUInt32(buffer, ptr + 10 + requestLen + addrLen));
                            // Only ports that were bound are removed, by certificate hash and
                            // port. The success reply goes out either way.
                            if (BoundPorts.Contains(port) == true)
                            {
                                BoundPorts.Remove(port);
                                MeshDatabase.DB.RemoveAmtLink(AmtCertHash, port, DBCore.ServerId);
                            }
                            SendTcpForwardCancelReply();
                            if ((CommandViewer != null) || (DumpFile != null)) { DumpCommand(true, command, "request=" + request + (wantresponse ? ", wantresponse" : "") + ", addr=" + addr + ":" + port, buffer, ptr, len); }
                            return 14 + requestLen + addrLen;
                        }
                        else if (request == "udp-send-to@amt.intel.com")
                        {
                            // The UDP request is only measured and dumped. Two address and port
                            // pairs plus a length-prefixed payload, 26 fixed bytes in all, are
                            // skipped without being sent anywhere.
                            int saddrLen = IPAddress.NetworkToHostOrder((int)BitConverter.ToUInt32(buffer, ptr + 6 + requestLen));
                            if ((saddrLen < 0) || (saddrLen > buffer.Length)) return -1;
                            if (len < (26 + requestLen + saddrLen)) return 0;
                            string saddr = Encoding.UTF8.GetString(buffer, ptr + 10 + requestLen, saddrLen);
                            int sport = IPAddress.NetworkToHostOrder((int)BitConverter.ToUInt32(buffer, ptr + 10 + requestLen + saddrLen));
                            int daddrLen = IPAddress.NetworkToHostOrder((int)BitConverter.ToUInt32(buffer, ptr + 14 + requestLen + saddrLen));
                            if ((daddrLen < 0) || (daddrLen > buffer.Length)) return -1;
                            if (len < (26 + requestLen + saddrLen + daddrLen)) return 0;
                            string daddr = Encoding.UTF8.GetString(buffer, ptr + 18 + requestLen + saddrLen, daddrLen);
                            int dport = IPAddress.NetworkToHostOrder((int)BitConverter.ToUInt32(buffer, ptr + 18 + requestLen + saddrLen + daddrLen));
                            int dlen = IPAddress.NetworkToHostOrder((int)BitConverter.ToUInt32(buffer, ptr + 22 + requestLen + saddrLen + daddrLen));
                            if ((dlen < 0) || (dlen > buffer.Length)) return -1;
                            if (len < (26 + requestLen + saddrLen + daddrLen + dlen)) return 0;
                            if ((CommandViewer != null) || (DumpFile != null)) { DumpCommand(true, command, "request=" + request + (wantresponse ? ", wantresponse" : "") + ", addr=" + saddr + ":" + sport + ", oaddr=" + daddr + ":" + dport, buffer, ptr, len); }
                            return 26 + requestLen + saddrLen + daddrLen + dlen;
                        } 
                        else
                        {
                            // Other request names consume only the type, length, name and
                            // want-reply byte, and get no reply.
                            return 6 + requestLen;
                        }
                    }
                case APFProtocol.CHANNEL_OPEN:
                    {
                        // 33 fixed bytes: type, type length, sender channel, window, and a 4-byte
                        // field at 13 that is not read. Then come the length-prefixed target and
                        // source strings, each followed by a port.
                        if (len < 33) return 0;
                        int typeLen = IPAddress.NetworkToHostOrder((int)BitConverter.ToUInt32(buffer, ptr + 1));
                        if ((typeLen < 0) || (typeLen > buffer.Length)) return -1;
                        if (len < (33 + typeLen)) return 0;
                        string type = Encoding.UTF8.GetString(buffer, ptr + 5, typeLen);
                        int senderChannel = IPAddress.NetworkToHostOrder((int)BitConverter.ToUInt32(buffer, ptr + 5 + typeLen));
                        int windowSize = IPAddress.NetworkToHostOrder((int)BitConverter.ToUInt32(buffer, ptr + 9 + typeLen));
                        int targetLen = IPAddress.NetworkToHostOrder((int)BitConverter.ToUInt32(buffer, ptr + 17 + typeLen));
                        if ((targetLen < 0) || (targetLen > buffer.Length)) return -1;
                        if (len < (33 + typeLen + targetLen)) return 0;
                        string target = Encoding.UTF8.GetString(buffer, ptr + 21 + typeLen, targetLen);
                        int targetPort = IPAddress.NetworkToHostOrder((int)BitConverter.ToUInt32(buffer, ptr + 21 + typeLen + targetLen));
                        int sourceLen = IPAddress.NetworkToHostOrder((int)BitConverter.ToUInt32(buffer, ptr + 25 + typeLen + targetLen));
                        if ((sourceLen < 0) || (sourceLen > buffer.Length)) return -1;
                        if (len < (33 + typeLen + targetLen + sourceLen)) return 0;
                        string source = Encoding.UTF8.GetString(buffer, ptr + 29 + typeLen + targetLen, sourceLen);
                        int sourcePort = IPAddress.NetworkToHostOrder((int)BitConverter.ToUInt32(buffer, ptr + 29 + typeLen + targetLen + sourceLen));
                        if ((CommandViewer != null) || (DumpFile != null)) { DumpCommand(true, command, "type=" + type + ", sender channel=" + senderChannel + ", window size=" + windowSize + ", target=" + target + ":" + targetPort + ", source=" + source + ":" + sourcePort, buffer, 0, -1); }
                        // Only direct-tcpip channels are accepted, compared without regard to
                        // case. Other types get an unknown-channel-type failure, but the frame is
                        // still consumed.
                        if (string.Compare(type, "direct-tcpip", true) != 0)
                        {
                            SendChannelOpenFailure(senderChannel, ChannelOpenFailureReasonCode.UnknownChannelType);
                            return 33 + typeLen + targetLen + sourceLen;
                        }

                        // An accepted channel becomes an event endpoint with a fresh server id and
                        // a 2048-byte receive window. The device's window is kept as SendWindow,
                        // and the confirmation tells the device both ids and the window.
                        lock (EventEndpoints)
                        {
                            MeshAmtEventEndpoint ep = new MeshAmtEventEndpoint();
                            ep.ServerChannel = GetNextBindId();
                            ep.AmtChannel = senderChannel;
                            ep.CurrentWindowSize = ep.MaxWindowSize = 2048;
                            ep.SendWindow = windowSize;
                            EventEndpoints.Add(ep.ServerChannel, ep);
                            SendChannelOpenConfirmation(senderChannel, ep.ServerChannel, ep.MaxWindowSize);
                        }
                        return 33 + typeLen + targetLen + sourceLen;
                    }
                case APFProtocol.CHANNEL_OPEN_CONFIRMATION:
                    {
                        // 17 bytes: type, our channel id, the device's channel id, its window, and
                        // a 4-byte field that is not read. The matching relay takes the device's
                        // channel, uses the window as its send credit and starts its connect
                        // operation.
                        if (len < 17) return 0;
                        ActiveTunnels++;
                        int recipientChannel = IPAddress.NetworkToHostOrder((int)BitConverter.ToUInt32(buffer, ptr + 1));
                        int senderChannel = IPAddress.NetworkToHostOrder((int)BitConverter.ToUInt32(buffer, ptr + 5));
                        int windowSize = IPAddress.NetworkToHostOrder((int)BitConverter.ToUInt32(buffer, ptr + 9));
                        if ((CommandViewer != null) || (DumpFile != null)) { DumpCommand(true, command, "recipient channel=" + recipientChannel + ", sender channel=" + senderChannel + ", window size=" + windowSize, buffer, ptr, len); }
                        if (RelayConnections != null)
                        {
                            TcpRelay r = (TcpRelay)RelayConnections[(ushort)recipientChannel];
                            if (r != null)
                            {
                                r.amtChannel = senderChannel;
                                r.amtCredits = windowSize;
                                r.AmtConnectOperation(this);
                            }
                        }
                        return 17;
                    }
                case APFProtocol.CHANNEL_OPEN_FAILURE:
                    {
                        // 17 bytes, with the two trailing fields not read. A matching relay is
                        // closed.
                        if (len < 17) return 0;
                        int recipientChannel = IPAddress.NetworkToHostOrder((int)BitConverter.ToUInt32(buffer, ptr + 1));
                        APFChannelOpenFailCodes reasonCode = (APFChannelOpenFailCodes)IPAddress.NetworkToHostOrder((int)BitConverter.ToUInt32(buffer, ptr + 5));
                        if ((CommandViewer != null) || (DumpFile != null)) { DumpCommand(true, command, "channel=" + recipientChannel + ", reason=" + reasonCode.ToString(), buffer, ptr, len); }
                        if (RelayConnections != null)
                        {
                            TcpRelay r = (TcpRelay)RelayConnections[(ushort)recipientChannel];
                            if (r != null)
                            {
                                r.Close(false, true, MeshTcpTunnelStream.TcpDisconnectCodes.Timeout);
                            }
                        }
                        return 17;
                    }
                case APFProtocol.CHANNEL_CLOSE:
                    {
                        if (len < 5) return 0;
                        int recipientChannel = IPAddress.NetworkToHostOrder((int)BitConverter.ToUInt32(buffer, ptr + 1));
                        if ((CommandViewer != null) || (DumpFile != null)) { DumpCommand(true, command, "channel=" + recipientChannel, buffer, ptr, len); }
                        // An event channel is flushed with closing set, so a complete request is
                        // still answered. It is then removed and closed back to the device.
                        lock (EventEndpoints)
                        {
                            if (EventEndpoints.ContainsKey(recipientChannel))
                            {
                                MeshAmtEventEndpoint ep = (MeshAmtEventEndpoint)EventEndpoints[recipientChannel];
                                ProcessEventEndpoint(ep, true);
                                EventEndpoints.Remove(recipientChannel);
                                SendChannelClose(ep.ServerChannel, ep.AmtChannel);
                                if (ep.accumulator != null) { MeshUtils.RecycleBinaryWriter(ep.accumulator); ep.accumulator = null; }
                                return 5;
                            }
                        }
                        // Otherwise, for a relay channel, the relay is closed and its pending
                        // outbound bytes are released. When r.tryingconnect is set, a
                        // CHANNEL_CLOSE for the relay's console binding is sent first.
                        if (RelayConnections != null)
                        {
                            TcpRelay r = (TcpRelay)RelayConnections[(ushort)recipientChannel];
                            if (r != null)
                            {
                                ActiveTunnels--;
                                if (r.tryingconnect) { SendChannelClose(r.consoleBindingId, r.amtChannel); }
                                r.Close(false, true, MeshTcpTunnelStream.TcpDisconnectCodes.Timeout);
                                lock (PendingOutboundData)
                                {
                                    System.IO.MemoryStream ms = (System.IO.MemoryStream)(PendingOutboundData[r.amtChannel]);
                                    if (ms != null)
                                    {
                                        PendingOutboundData.Remove(r.amtChannel);
                                        MeshInterface.MeshUtils.RecycleMemoryStream(ms);
                                    }
                                }
                            }
                        }
                        return 5;
                    }
                case APFProtocol.CHANNEL_WINDOW_ADJUST:
                    {
                        // 9 bytes: type, channel and bytes to add. For event channels the device's
                        // send window grows. For relays the credit grows and SendChannelData is
                        // called with no new data, so pending bytes go out under the new credit.
                        if (len < 9) return 0;
                        int recipientChannel = IPAddress.NetworkToHostOrder((int)BitConverter.ToUInt32(buffer, ptr + 1));
                        int bytesToAdd = IPAddress.NetworkToHostOrder((int)BitConverter.ToUInt32(buffer, ptr + 5));
                        // total is only reported in the dump, and it stays 0 for event channels.
                        int total = 0;
                        // Get the read credits
                        lock (EventEndpoints)
                        {
                            if (EventEndpoints.ContainsKey(recipientChannel))
                            {
                                ((MeshAmtEventEndpoint)EventEndpoints[recipientChannel]).SendWindow += bytesToAdd;
                                if ((CommandViewer != null) || (DumpFile != null)) { DumpCommand(true, command, "channel=" + recipientChannel + ", bytes=" + bytesToAdd + ", total=" + total, buffer, ptr, len); }
                                return 9;
                            }
                        }
                        // Get the Write Credits
                        lock (PendingOutboundData)
                        {
                            // Taking the PendingOutboundData lock here and again inside
                            // SendChannelData works because C# locks are reentrant on the same
                            // thread.
                            TcpRelay r = (TcpRelay)RelayConnections[(ushort)recipientChannel];
                            if (r != null)
                            {
                                r.amtCredits += bytesToAdd;
                                total = r.amtCredits;
                                SendChannelData(r, null, 0, 0);
                            }
                        }
                        if ((CommandViewer != null) || (DumpFile != null)) { DumpCommand(true, command, "channel=" + recipientChannel + ", bytes=" + bytesToAdd + ", total=" + total, buffer, ptr, len); }
                        return 9;
                    }
                case APFProtocol.CHANNEL_DATA:
                    {
                        // 9-byte header: type, channel and length, followed by the payload.
                        if (len < 9) return 0;
                        int recipientChannel = IPAddress.NetworkToHostOrder((int)BitConverter.ToUInt32(buffer, ptr + 1));
                        int dataLen = IPAddress.NetworkToHostOrder((int)BitConverter.ToUInt32(buffer, ptr + 5));
                        if ((dataLen < 0) || (dataLen > buffer.Length)) return -1;
                        if (len < (9 + dataLen)) return 0;
                        if ((CommandViewer != null) || (DumpFile != null)) { DumpCommand(true, command, "channel=" + recipientChannel + ", len=" + dataLen, buffer, ptr, len); }
                        // Event channel path: data is accumulated until ProcessEventEndpoint sees
                        // a full HTTP request.
                        lock (EventEndpoints)
                        {
                            if (EventEndpoints.ContainsKey(recipientChannel))
                            {
                                MeshAmtEventEndpoint ep = (MeshAmtEventEndpoint)EventEndpoints[recipientChannel];
                                if (ep.accumulator == null) { ep.accumulator = MeshUtils.GetBinaryWriter(); }
                                ep.accumulator.Write(buffer, ptr + 9, dataLen);
                                ep.CurrentWindowSize -= dataLen;
                                // A true result means the request was answered and the channel
                                // should end, so it is closed and its buffer recycled.
                                if (ProcessEventEndpoint(ep, false) == true)
                                {
                                    EventEndpoints.Remove(recipientChannel);
                                    SendChannelClose(ep.ServerChannel, ep.AmtChannel);
                                    if (ep.accumulator != null) { MeshUtils.RecycleBinaryWriter(ep.accumulator); ep.accumulator = null; }
                                }
                                else
                                {
                                    // The window is topped up once it falls below half. With the
                                    // 2048-byte window, after 1100 bytes CurrentWindowSize is 948,
                                    // which is below 1024, so 1100 bytes are granted back and the
                                    // window is reset to 2048.
                                    if (ep.CurrentWindowSize < (ep.MaxWindowSize / 2))
                                    {
                                        SendChannelWindowAdjust(ep.AmtChannel, ep.MaxWindowSize - ep.CurrentWindowSize);
                                        ep.CurrentWindowSize = ep.MaxWindowSize; 
                                    }
                                } 
                                return 9 + dataLen;
                            }
                        }
                        if (RelayConnections != null)
                        {
                            TcpRelay r = (TcpRelay)RelayConnections[(ushort)recipientChannel];
                            if (r != null)
                            {
                                // Relay path: the payload goes to the console side. Receive credit
                                // is returned in one adjust once more than half of
                                // TcpRelay.CiraWindow has arrived, not frame by frame.
                                r.WriteConsoleData(r.consoleBindingId, buffer, ptr + 9, dataLen);
                                // Adjust our read window once it gets to a certain point
                                r.amtAgentCreditsPending += dataLen;
                                if (r.amtAgentCreditsPending > (TcpRelay.CiraWindow / 2))
                                {
                                    SendChannelWindowAdjust(r.amtChannel, (r.amtAgentCreditsPending));
                                    r.amtAgentCreditsPending = 0;
                                }

                            }
                        }
                        return 9 + dataLen;
                    }
                default:
                    {
                        // An unknown type is dumped and returns -1, which makes StartAsync close
                        // the connection with BadCommand, because the frame's length cannot be
                        // known.
                        if ((CommandViewer != null) || (DumpFile != null)) { DumpCommand(true, APFProtocol.UNKNOWN, "Unknown command: " + (buffer[ptr]), buffer, ptr, len); }
                        return -1; // Unknown command
                    }
            }
        }

        /// <summary>
        /// Confirms an inbound channel with the device's channel, our channel, our window and then
        /// -1 in the packet-size field. Like the other APF senders, it does nothing in direct mode.
        /// </summary>
        private void SendChannelOpenConfirmation(int recipientChannelId, int senderChannelId, int initialWindowSize)
        {
            if (DirectConnections != null) return;
            BinaryWriter bw = MeshUtils.GetBinaryWriter();
            bw.Write((byte)(APFProtocol.CHANNEL_OPEN_CONFIRMATION));
            bw.Write(IPAddress.HostToNetworkOrder(recipientChannelId));
            bw.Write(IPAddress.HostToNetworkOrder(senderChannelId));
            bw.Write(IPAddress.HostToNetworkOrder(initialWindowSize));
            bw.Write(IPAddress.HostToNetworkOrder(-1));
            if ((CommandViewer != null) || (DumpFile != null)) { DumpCommand(false, APFProtocol.CHANNEL_OPEN_CONFIRMATION, "channelid=" + recipientChannelId + ", schannel=" + senderChannelId + ", window=" + initialWindowSize, ((MemoryStream)bw.BaseStream).ToArray(), 0, -1); }
            Write(bw);
        }
        /// <summary>
        /// Refuses a channel with the given reason. The two trailing zero fields complete the
        /// 17-byte frame that the inbound handler for this type reads.
        /// </summary>
        private void SendChannelOpenFailure(int recipientChannelId, ChannelOpenFailureReasonCode reasonCode)
        {
            if (DirectConnections != null) return;
            BinaryWriter bw = MeshUtils.GetBinaryWriter();
            bw.Write((byte)(APFProtocol.CHANNEL_OPEN_FAILURE));
            bw.Write(IPAddress.HostToNetworkOrder(recipientChannelId));
            bw.Write(IPAddress.HostToNetworkOrder((int)reasonCode));
            bw.Write(IPAddress.HostToNetworkOrder(0));
            bw.Write(IPAddress.HostToNetworkOrder(0));
            if ((CommandViewer != null) || (DumpFile != null)) { DumpCommand(false, APFProtocol.CHANNEL_OPEN_FAILURE, "channelid=" + recipientChannelId + ", reason=" + reasonCode.ToString(), ((MemoryStream)bw.BaseStream).ToArray(), 0, -1); }
            Write(bw);
        }
        /// <summary>
        /// Echoes the accepted service name back, length-prefixed in UTF-8.
        /// </summary>
        private void SendServiceAccept(string service)
        {
            if (DirectConnections != null) return;
            byte[] serv = System.Text.UTF8Encoding.UTF8.GetBytes(service);
            BinaryWriter bw = MeshUtils.GetBinaryWriter();
            bw.Write((byte)(APFProtocol.SERVICE_ACCEPT));
            bw.Write(IPAddress.HostToNetworkOrder(serv.Length));
            bw.Write(serv, 0, serv.Length);
            if ((CommandViewer != null) || (DumpFile != null)) { DumpCommand(false, APFProtocol.SERVICE_ACCEPT, "service=" + service, ((MemoryStream)bw.BaseStream).ToArray(), 0, -1); }
            Write(bw);
        }
        /// <summary>
        /// Reply to tcpip-forward, carrying the bound port.
        /// </summary>
        private void SendTcpForwardSuccessReply(int port)
        {
            if (DirectConnections != null) return;
            BinaryWriter bw = MeshUtils.GetBinaryWriter();
            bw.Write((byte)(APFProtocol.REQUEST_SUCCESS));
            bw.Write(IPAddress.HostToNetworkOrder(port));
            if ((CommandViewer != null) || (DumpFile != null)) { DumpCommand(false, APFProtocol.REQUEST_SUCCESS, "port=" + port, ((MemoryStream)bw.BaseStream).ToArray(), 0, -1); }
            Write(bw);
        }
        /// <summary>
        /// Reply to cancel-tcpip-forward: a bare success byte.
        /// </summary>
        private void SendTcpForwardCancelReply()
        {
            if (DirectConnections != null) return;
            BinaryWriter bw = MeshUtils.GetBinaryWriter();
            bw.Write((byte)(APFProtocol.REQUEST_SUCCESS));
            if ((CommandViewer != null) || (DumpFile != null)) { DumpCommand(false, APFProtocol.REQUEST_SUCCESS, null, ((MemoryStream)bw.BaseStream).ToArray(), 0, -1); }
            Write(bw);
        }
        /// <summary>
        /// Echoes exactly four cookie bytes taken from the inbound frame. Any other length, or
        /// direct mode, sends nothing.
        /// </summary>
        private void SendKeepAliveReply(byte[] cookie, int cookieoff, int cookielen)
        {
            if ((cookie == null) || (cookie.Length < 4) || (cookielen != 4) || (DirectConnections != null)) return;
            BinaryWriter bw = MeshUtils.GetBinaryWriter();
            bw.Write((byte)(APFProtocol.KEEPALIVE_REPLY));
            bw.Write(cookie, cookieoff, cookielen); // Cookie
            if ((CommandViewer != null) || (DumpFile != null)) { DumpCommand(false, APFProtocol.KEEPALIVE_REPLY, null, ((MemoryStream)bw.BaseStream).ToArray(), 0, -1); }
            Write(bw);
        }

        /// <summary>
        /// Sends a four-byte cookie and traces the endpoint id. The device answers with
        /// KEEPALIVE_REPLY, which ProcessCommand only consumes.
        /// </summary>
        private void SendKeepAliveRequest(byte[] cookie)
        {
            if ((cookie == null) || (cookie.Length != 4) || (DirectConnections != null)) return;
            BinaryWriter bw = MeshUtils.GetBinaryWriter();
            bw.Write((byte)(APFProtocol.KEEPALIVE_REQUEST));
            bw.Write(cookie, 0, cookie.Length); // Cookie
            if ((CommandViewer != null) || (DumpFile != null)) { DumpCommand(false, APFProtocol.KEEPALIVE_REPLY, null, ((MemoryStream)bw.BaseStream).ToArray(), 0, -1); }
            Write(bw); // Send keep-alive, need to process keep-alive reply

            var endpointId = string.IsNullOrWhiteSpace(NodeIdHex) ? string.Empty : NodeIdHex;
            MeshServersCommon.MeshLogger.Trace($"Send MPS keep-alive for endpoint ID {endpointId}");
        }

        /// <summary>
        /// Opens a channel toward the device. In direct mode no frame is sent: a new TcpClient is
        /// stored under channelid and connected to the device address at targetport. Otherwise a
        /// CHANNEL_OPEN frame of type direct-tcpip or forwarded-tcpip is built with the layout the
        /// inbound handler parses, and the device answers with a confirmation or a failure.
        /// </summary>
        public void SendChannelOpen(Boolean direct, int channelid, int windowsize, string target, int targetport, string source, int sourceport)
        {
            if (DirectConnections != null)
            {
                // Transfer the tunnel over to a real TCP connection to the target
                TcpClient c = new TcpClient();
                // Stored before connecting, so SendChannelClose and Shutdown can find and close it
                // while the connect is still pending.
                DirectConnections[channelid] = c;
                StartDirectClient(c, new IPEndPoint(this.endpoint.Address, targetport), channelid);
                return;
            }
            byte[] type = UTF8Encoding.UTF8.GetBytes((direct == true) ? "direct-tcpip" : "forwarded-tcpip");
            byte[] target2 = UTF8Encoding.UTF8.GetBytes(target);
            byte[] source2 = UTF8Encoding.UTF8.GetBytes(source);
            BinaryWriter bw = MeshInterface.MeshUtils.GetBinaryWriter();
            bw.Write((byte)(APFProtocol.CHANNEL_OPEN));
            bw.Write(IPAddress.HostToNetworkOrder(type.Length));
            bw.Write(type, 0, type.Length);
            bw.Write(IPAddress.HostToNetworkOrder(channelid)); // Sender Channel
            bw.Write(IPAddress.HostToNetworkOrder(windowsize)); // Window Size
            bw.Write(IPAddress.HostToNetworkOrder(-1)); // Max Packet Size
            bw.Write(IPAddress.HostToNetworkOrder(target2.Length));
            bw.Write(target2, 0, target2.Length);
            bw.Write(IPAddress.HostToNetworkOrder(targetport));
            bw.Write(IPAddress.HostToNetworkOrder(source2.Length));
            bw.Write(source2, 0, source2.Length);
            bw.Write(IPAddress.HostToNetworkOrder(sourceport));
            if ((CommandViewer != null) || (DumpFile != null)) { DumpCommand(false, APFProtocol.CHANNEL_OPEN, "direct=" + direct + ", channelid=" + channelid + ", windowsize=" + windowsize + ", target=" + target + ":" + targetport + ", source=" + source + ":" + sourceport, ((MemoryStream)bw.BaseStream).ToArray(), 0, -1); }
            Write(bw);
        }
        /// <summary>
        /// Closes a channel. In direct mode the stored TcpClient for channelid is closed; otherwise
        /// a CHANNEL_CLOSE naming the device's channel agentChannelid is sent.
        /// </summary>
        public void SendChannelClose(int channelid, int agentChannelid)
        {
            if (DirectConnections != null)
            {
                TcpClient c;
                lock (DirectConnections) { c = (TcpClient)DirectConnections[channelid]; }
                if (c != null)
                {
                    if ((CommandViewer != null) || (DumpFile != null)) { DumpCommand(false, APFProtocol.CHANNEL_CLOSE, "channelid=" + channelid, null, 0, -1); }
                    try
                    {
                        c.Close();
                    }
                    catch (Exception ex)
                    {
                        String str = "Error:Error closing TcpRelay connection.";
                        CentralServer.Server?.Debug(SoftwareManager.EventSeverity.Error, str, ex);
                    }
                }
            }
            else
            {
                BinaryWriter bw = MeshUtils.GetBinaryWriter();
                bw.Write((byte)(APFProtocol.CHANNEL_CLOSE));
                bw.Write(IPAddress.HostToNetworkOrder(agentChannelid));
                if ((CommandViewer != null) || (DumpFile != null)) { DumpCommand(false, APFProtocol.CHANNEL_CLOSE, "channelid=" + agentChannelid, ((MemoryStream)bw.BaseStream).ToArray(), 0, -1); }
                Write(bw);
            }
        }

        /// <summary>
        /// Sends relay data toward the device. Direct mode writes straight to the channel's socket
        /// and waits for the write. APF mode never sends more than the relay's credit: new bytes
        /// are queued behind pending ones, as much as the credit allows is framed, and the rest
        /// stays in PendingOutboundData. For example, with 1000 credits and 1500 new bytes, 1000
        /// are sent, credit drops to 0 and 500 are queued; a later window adjust of 800 sends those
        /// 500 and leaves 300 credits.
        /// </summary>
        public void SendChannelData(TcpRelay relay, byte[] data, int off, int len)
        {
            if (DirectConnections != null)
            {
                // Direct Connection MeshAmt
                int channelid = relay.agentBindingId;
                TcpClient c;
                lock (DirectConnections) { c = (TcpClient)DirectConnections[channelid]; }
                if (c != null)
                {
                    if ((CommandViewer != null) || (DumpFile != null)) { DumpCommand(false, APFProtocol.CHANNEL_DATA, "channelid=" + channelid + ", len=" + len, data, off, len); }
                    // Locking the client keeps concurrent sends to one socket from interleaving.
                    lock (c) { c.GetStream().WriteAsync(data, off, len).Wait(); }
                    CentralServer.Server.stats.CurrentStats.AmtOutBytes += len;
                    CentralServer.Server.stats.CurrentSendStats.AmtOutBytes += len;
                }
            }
            else
            {
                // Intel AMT Network MeshAmt
                int channelid = relay.amtChannel;
                int sendnow = 0;
                lock (PendingOutboundData)
                {
                    MemoryStream existing = (MemoryStream)PendingOutboundData[channelid];
                    // Appending the new bytes after the queue keeps the stream in order. len then
                    // becomes the size of the whole queue, new bytes included.
                    if (existing != null)
                    {
                        // There is already pending data, close this off.
                        if (data != null && len > 0)
                        {
                            existing.Write(data, off, len);
                        }
                        len = (int)existing.Length;
                    }

                    // sendnow is the smaller of the bytes available and the current credit.
                    if (len > relay.amtCredits) { sendnow = (int)relay.amtCredits; } else { sendnow = len; }
                    relay.amtCredits -= sendnow;
                    if (existing != null)
                    {
                        // ToArray copies the queue, and that copy is what gets framed, so the
                        // queue can be trimmed afterwards.
                        SendChannelDataEx(channelid, existing.ToArray(), 0, sendnow);
                        if (sendnow == existing.Length)
                        {
                            // Fully drained: the entry is set to null and the stream returned to
                            // the pool.
                            PendingOutboundData[channelid] = null;
                            MeshInterface.MeshUtils.RecycleMemoryStream(existing);
                        }
                        else
                        {
                            // Partly sent: the unsent tail is shifted to the front and the stream
                            // shortened. For example, 500 queued bytes with 200 credits leave 300
                            // bytes at offset 0.
                            System.Array.Copy(existing.GetBuffer(), sendnow, existing.GetBuffer(), 0, ((int)(existing.Length) - sendnow));
                            existing.SetLength((int)(existing.Length) - sendnow);
                        }
                    }
                    else
                    {
                        SendChannelDataEx(channelid, data, off, sendnow);
                        if (len > sendnow)
                        {
                            // Save the remaining data. We have to send it later.
                            existing = (MemoryStream)MeshInterface.MeshUtils.GetMemoryStream();
                            // Only the part beyond the credit is saved, starting at off + sendnow.
                            existing.Write(data, off + sendnow, len - sendnow);
                            PendingOutboundData[channelid] = existing;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Frames len bytes as CHANNEL_DATA for the device's channel. Zero-length sends and direct
        /// mode send nothing, which lets SendChannelData call it with no credit.
        /// </summary>
        private void SendChannelDataEx(int channelid, byte[] data, int off, int len)
        {
            if ((len == 0) || (DirectConnections != null)) return;
            BinaryWriter bw = MeshUtils.GetBinaryWriter();
            bw.Write((byte)(APFProtocol.CHANNEL_DATA));
            bw.Write(IPAddress.HostToNetworkOrder(channelid)); // Intel AMT Channel id
            bw.Write(IPAddress.HostToNetworkOrder(len)); // Bytes to write
            bw.Write(data, off, len);
            if ((CommandViewer != null) || (DumpFile != null)) { DumpCommand(false, APFProtocol.CHANNEL_DATA, "channelid=" + channelid + ", len=" + len, ((MemoryStream)bw.BaseStream).ToArray(), 0, -1); }
            Write(bw);
        }

        /// <summary>
        /// Grants the device bytestoadd more bytes of send credit on the channel.
        /// </summary>
        public void SendChannelWindowAdjust(int channelid, int bytestoadd)
        {
            if (DirectConnections != null) return;
            BinaryWriter bw = MeshUtils.GetBinaryWriter();
            bw.Write((byte)(APFProtocol.CHANNEL_WINDOW_ADJUST));
            bw.Write(IPAddress.HostToNetworkOrder(channelid)); // Intel AMT Channel id
            bw.Write(IPAddress.HostToNetworkOrder(bytestoadd)); // Bytes to add
            if ((CommandViewer != null) || (DumpFile != null)) { DumpCommand(false, APFProtocol.CHANNEL_WINDOW_ADJUST, "channelid=" + channelid + ", bytestoadd=" + bytestoadd, ((MemoryStream)bw.BaseStream).ToArray(), 0, -1); }
            Write(bw);
        }

        /// <summary>
        /// Sends a disconnect reason followed by a zero 16-bit length, matching the 7-byte frame
        /// the inbound DISCONNECT handler reads.
        /// </summary>
        public void SendDisconnect(APFDisconnectCode ReasonCode)
        {
            if (DirectConnections != null) return;
            BinaryWriter bw = MeshUtils.GetBinaryWriter();
            bw.Write((byte)(APFProtocol.DISCONNECT));
            bw.Write(IPAddress.HostToNetworkOrder((int)ReasonCode)); // Reason Code
            bw.Write(IPAddress.HostToNetworkOrder((short)(0))); // Reason string, empty
            if ((CommandViewer != null) || (DumpFile != null)) { DumpCommand(false, APFProtocol.DISCONNECT, ReasonCode.ToString(), ((MemoryStream)bw.BaseStream).ToArray(), 0, -1); }
            Write(bw);
        }

        /// <summary>
        /// MPS would call this to send keep alive data to keep CIRA connection alive.
        /// </summary>
        public void SendPing()
        {
            // A new four-byte array meets SendKeepAliveRequest's exact length check.
            SendKeepAliveRequest(new byte[4]);
        }

        /// <summary>
        /// Boost the polling rate for this device to search for a certain power state.
        /// </summary>
        /// <param name="expectedstate">Power state to wait for. Example: 8 for was powered off. If -1, perform no additional polling boost.</param>
        public void BoostStatePollingRate(int expectedstate)
        {
            // Has no effect when polling is disabled and no fetcher was created.
            if (DataFetcher != null)
            {
                DataFetcher.BoostStatePollingRate(expectedstate);
            }
        }
        
        /// <summary>
        /// State for one inbound HTTP event channel: our id, the device's id, our receive window
        /// with its maximum, the device's send window as opened and adjusted, and a pooled writer
        /// that gathers request bytes.
        /// </summary>
        private class MeshAmtEventEndpoint
        {
            public int ServerChannel;
            public int AmtChannel;
            public int MaxWindowSize;
            public int CurrentWindowSize;
            public int SendWindow;
            public BinaryWriter accumulator;
        }

        /// <summary>
        /// Looks for one complete HTTP request in the endpoint's buffer and decides the channel's
        /// fate. False keeps the channel open: the request is incomplete, or it was answered over
        /// keep-alive. True closes it: there is no usable Content-Length, or the request was
        /// answered without keep-alive or while closing. Header names are matched without regard to
        /// case, and only Content-Length and Connection are read.
        /// </summary>
        private bool ProcessEventEndpoint(MeshAmtEventEndpoint eep, bool closing)
        {
            if (eep.accumulator == null) return false;
            string s = ASCIIEncoding.UTF8.GetString(((MemoryStream)eep.accumulator.BaseStream).GetBuffer(), 0, (int)((MemoryStream)eep.accumulator.BaseStream).Length);
            int i = s.IndexOf("\r\n\r\n");
            if (i < 0) return false;

            // Header lines are cut at the blank line that ends them and then split on CRLF.
            string[] headers = s.Substring(0, i).Replace("\r\n", "\r").Split('\r');
            int contentLen = -1;
            bool keepalive = false;
            foreach (string header in headers)
            {
                int colon = header.IndexOf(':');
                if (colon > 0)
                {
                    string key = header.Substring(0, colon).ToLower().TrimEnd();
                    string val = header.Substring(colon + 1).TrimStart();
                    switch (key)
                    {
                        case "content-length":
                            // An unparseable length is treated as missing.
                            if (int.TryParse(val, out contentLen) == false) { contentLen = -1; }
                            break;
                        case "connection":
                            if (string.Compare(val, "Keep-Alive", true) == 0) { keepalive = true; }
                            break;
                    }
                }
            }
            // Waits for the body. With the header block ending at i = 100 and a Content-Length of
            // 50, 100 + 4 + 50 = 154 characters must be present.
            if (((contentLen >= 0) && (s.Length < (i + 4 + contentLen))))
            {
                return false;
            }
            // A request without a usable Content-Length gets no answer, and true asks the caller
            // to close the channel.
            if (contentLen == -1) return true;

            // Each complete request is answered with the fixed 200 OK.
            SendChannelDataEx(eep.AmtChannel, HttpOkResponse, 0, HttpOkResponse.Length);
            if ((keepalive == false) || closing) { return true; }
            // On keep-alive, the answered request is cut from the buffer and any following bytes
            // are moved to the front for a later call. Only one request is handled per call.
            if ((i + 4 + contentLen) == ((MemoryStream)eep.accumulator.BaseStream).Length)
            {
                ((MemoryStream)eep.accumulator.BaseStream).SetLength(0);
            }
            else
            {
                int tail = i + 4 + contentLen;
                int size = (int)((MemoryStream)eep.accumulator.BaseStream).Length - tail;
                byte[] buf = ((MemoryStream)eep.accumulator.BaseStream).GetBuffer();
                Array.Copy(buf, tail, buf, 0, size);
                ((MemoryStream)eep.accumulator.BaseStream).SetLength(size);
            }
            return false;
        }

        /// <summary>
        /// Runs one direct-mode channel. It connects the stored TcpClient; on success it gives the
        /// relay a zero channel and zero credit and starts its connect operation. It then copies
        /// everything read from the socket to the relay's console side until the stream ends or
        /// fails. A failed connect, or the end of the stream, closes the relay unless Shutdown has
        /// already cleared RelayConnections.
        /// </summary>
        private async void StartDirectClient(TcpClient client, IPEndPoint ep, int channelid)
        {
            // The relay is looked up once, before the connect, with a ushort key.
            TcpRelay r = (TcpRelay)RelayConnections[(ushort)channelid];

            if ((CommandViewer != null) || (DumpFile != null)) { DumpCommand(false, APFProtocol.CHANNEL_OPEN, "channelid=" + channelid + ", windowsize=" + 0 + ", target=" + ep.ToString(), null, 0, 0); }

            try
            {
                await client.ConnectAsync(ep.Address, ep.Port);
            }
            catch (Exception ex)
            {
                String str = "Error:Failed to connect to the target(Endpoint=" + ep.Address.ToString() + "). ";
                CentralServer.Server?.Debug(SoftwareManager.EventSeverity.Error, str, ex);
                if ((CommandViewer != null) || (DumpFile != null)) { DumpCommand(true, APFProtocol.CHANNEL_OPEN_FAILURE, "channel=" + channelid, null, 0, 0); }
                if (RelayConnections != null)
                {
                    r?.Close(false, true, MeshTcpTunnelStream.TcpDisconnectCodes.Timeout);
                }
                return;
            }

            if (r != null)
            {
                if ((CommandViewer != null) || (DumpFile != null)) { DumpCommand(true, APFProtocol.CHANNEL_OPEN_CONFIRMATION, null, null, 0, 0); }
                r.amtChannel = 0;
                r.amtCredits = 0;
                r.AmtConnectOperation(this);
            }

            // Start processing incoming data
            int len = -1;
            // Reads in 2048-byte chunks; each chunk is forwarded as soon as it arrives.
            byte[] buf = new byte[2048];
            while (len != 0)
            {
                len = 0;
                // A read error is swallowed and leaves len at 0, which ends the loop in the same
                // way as an orderly close.
                try { len = await client.GetStream().ReadAsync(buf, 0, buf.Length); } catch (Exception) { }
                if (len > 0 && RelayConnections != null)
                {
                    if ((CommandViewer != null) || (DumpFile != null)) { DumpCommand(true, APFProtocol.CHANNEL_DATA, "channel=" + channelid + ", len=" + len, buf, 0, len); }
                    if (r != null) { r.WriteConsoleData(r.consoleBindingId, buf, 0, len); }
                }
            }
            if ((CommandViewer != null) || (DumpFile != null)) { DumpCommand(true, APFProtocol.CHANNEL_CLOSE, "channel=" + channelid, null, 0, 0); }
            if (RelayConnections != null)
            {
                r?.Close(false, true, MeshTcpTunnelStream.TcpDisconnectCodes.Timeout);
            }
        }

        /// <summary>
        /// Writes and flushes one frame while holding the semaphore, and counts the bytes in
        /// statistics only after the flush. Errors, including cancellation during Shutdown, are
        /// logged and not rethrown.
        /// </summary>
        private async Task WriteExAsync(byte[] data, int offset, int count)
        {
            try
            {
                await _writeSemaphore.WaitAsync(_writeCancellationTokenSource.Token);

                try
                {
                    await bstream.WriteAsync(data, offset, count).ConfigureAwait(false);
                    await bstream.FlushAsync().ConfigureAwait(false);
                }
                finally
                {
                    // Released in finally, so a failed write does not block every later frame.
                    _writeSemaphore.Release();
                }

                CentralServer.Server.stats.CurrentStats.AmtOutBytes += count;
                CentralServer.Server.stats.CurrentSendStats.AmtOutBytes += count;
            }
            catch (Exception ex)
            {
                MeshServersCommon.MeshLogger.Trace($"Error writing CIRA data to stream. Exception: {ex}", MeshServersCommon.SoftwareManager.EventSeverity.Error);
            }
        }

        /// <summary>
        /// Cancels waiting writers, then disposes the semaphore and its token source. Each step has
        /// its own try, so one failure does not skip the others, and the flag makes repeat calls
        /// return at once.
        /// </summary>
        private void CleanupSemaphore()
        {
            if (_writeCancellationTokenDisposed)
            {
                return;
            }

            try
            {
                 _writeCancellationTokenSource.Cancel();
            }
            catch (Exception ex)
            {
                MeshServersCommon.MeshLogger.Trace($"CleanupSemaphore fails with {ex}", MeshServersCommon.SoftwareManager.EventSeverity.Error);
            }

            try
            {
                 _writeSemaphore.Dispose();
            }
            catch (Exception ex)
            {
                MeshServersCommon.MeshLogger.Trace($"CleanupSemaphore fails with {ex}", MeshServersCommon.SoftwareManager.EventSeverity.Error);
            }

            try
            {
                _writeCancellationTokenSource.Dispose();
            }
            catch (Exception ex)
            {
                MeshServersCommon.MeshLogger.Trace($"CleanupSemaphore fails with {ex}", MeshServersCommon.SoftwareManager.EventSeverity.Error);
            }

            _writeCancellationTokenDisposed = true;
        }

        /// <summary>
        /// Reads the keep-alive interval from the server settings, falling back to 10 seconds when
        /// the parent, the settings or the value is null.
        /// </summary>
        private int GetMpsKeepAliveTimerIntervalInSeconds()
        {
            var result = this.Parent?.ServerSettings?.CiraKeepAliveIntervalSeconds;
            return result ?? 10;
        }
    }
}
