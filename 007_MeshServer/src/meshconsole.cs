namespace MeshServer
{
    using MeshInterface;
    using MeshServersCommon;
    using MeshServersCommon.code.DoSMitigation;
    using MeshServersCommon.code.ServerSettings;
    using System;
    using System.Collections;
    using System.Data;
    using System.IO;
    using System.Net;
    using System.Net.Security;
    using System.Net.Sockets;
    using System.Text;
    using System.Threading;
    using System.Threading.Tasks;
    using System.Windows.Forms;

    public sealed class MeshConsole
    {
        static byte[] g_ping = new byte[] { 0, 15, 0, 4 };
        private SslStream stream = null;
        private BufferedStream bstream = null;
        private TcpClient client = null;
        public IPEndPoint EndPoint { get; }
        public String AuthUser { get; set; }
        public Guid AuthUserId = Guid.Empty;
        public Hashtable RelayConnections = new Hashtable();
        public Hashtable ForwardConnections = new Hashtable();
        public bool SendDebugEvents { get; set; }
        public object Tag = null;
        private bool _closed = false;
        private bool _busNotified = false;
        public bool LocalConnection { get; set; }
        public MeshServersCommon.RoutingCookie DirectCookie { get; set; }
        public String consoleidhex { get; }
        private readonly byte[] _consoleId;
        public MeshServersCommon.RoutingCookie restrictionCookie { get; set; }
        private CommandViewerForm _commandViewer = null;
        private TrafficViewerForm _trafficViewer = null;
        private readonly object _pendingDirectWriteBufferLock = new object();
        private MemoryStream _pendingDirectWriteBuffer = null;
        public Guid UserAuthUserId = Guid.Empty;
        public NetworkCredential UserAuthCredentials = new NetworkCredential();
        private readonly SemaphoreSlim _writeSemaphore = new SemaphoreSlim(1, 1);
        private readonly CancellationTokenSource _writeCancellationTokenSource = new CancellationTokenSource();
        private bool _writeCancellationTokenDisposed;

        public MeshConsole(TcpClient client, SslStream stream, bool localConnect)
        {
            this.client = client;
            this.stream = stream;
            this.bstream = new BufferedStream(this.stream);
            this.LocalConnection = localConnect;

            this.EndPoint = (IPEndPoint)client.Client.RemoteEndPoint;
            this._consoleId = new byte[32];
            using (System.Security.Cryptography.RNGCryptoServiceProvider rngCSP = new System.Security.Cryptography.RNGCryptoServiceProvider())
            {
                rngCSP.GetBytes(this._consoleId);
            }

            for (int i = 0; i < 4; i++) { this._consoleId[i] = 0; }
            this.consoleidhex = MeshUtils.BytesToHex(this._consoleId);

            MeshLogger.Trace("MeshConsole (TCP) Created, EndPoint=" + this.EndPoint.ToString() + ", Local=" + this.LocalConnection.ToString() + ", ConsoleId=" + this.consoleidhex);
        }

        public void ShowCommandViewer()
        {
            if (this._commandViewer != null)
            {
                this._commandViewer.Activate();
                return;
            }
            if (this._trafficViewer != null)
            {
                this._trafficViewer.Activate();
                return;
            }
            if (this.DirectCookie == null)
            {
                this._commandViewer = new CommandViewerForm(this);
                this._commandViewer.Show();
            }
            else
            {
                this._trafficViewer = new TrafficViewerForm(this);
                this._trafficViewer.Show();
            }
        }

        public void HideCommandViewer()
        {
            if (this._commandViewer != null)
            {
                CommandViewerForm f = this._commandViewer;
                this._commandViewer = null;
                f.Close();
                f.Dispose();
            }
            if (this._trafficViewer != null)
            {
                TrafficViewerForm f = this._trafficViewer;
                this._trafficViewer = null;
                f.Close();
                f.Dispose();
            }
        }

        public void Shutdown(MeshInterface.MeshTcpTunnelStream.TcpDisconnectCodes errorcode)
        {
            if (this.client != null)
            {
                MeshLogger.Trace(string.Format("MeshConsole TCP Shutdown, EndPoint={0}, Local={1}, ConsoleId={2}", this.EndPoint, this.LocalConnection, this.consoleidhex));
                try { client.Client.BeginDisconnect(false, new AsyncCallback(OnDisconnect), client.Client); }
                catch (Exception ex) { MeshLogger.Trace("Error disconnecting remote endpoint.", MeshServersCommon.SoftwareManager.EventSeverity.Error, "", "", ex); }
            }

            if (CentralServer.Server != null)
            {
                CentralServer.Server.Shutdown(this);
            }

            if (_closed == false)
            {
                _closed = true;

                if ((CentralServer.Server != null) && (LocalConnection == false))
                {
                    String teststr = "Console disconnected from " + EndPoint?.ToString();
                    CentralServer.Server.Debug(MeshServersCommon.SoftwareManager.EventSeverity.Information, teststr, null);
                }
            }

            if (RelayConnections != null)
            {
                foreach (TcpRelay relay in new ArrayList(RelayConnections.Values))
                {
                    try
                    {
                        relay.Close(true, false, errorcode, false);
                    }
                    catch (Exception ex)
                    {
                        string msg = "Error:Error closing TcpRelay connection. ";
                        CentralServer.Server?.Debug(MeshServersCommon.SoftwareManager.EventSeverity.Error, msg, ex);
                    }
                }
                RelayConnections.Clear();
            }

            if (ForwardConnections != null)
            {
                foreach (TcpForward relay in new ArrayList(ForwardConnections.Values))
                {
                    try
                    {
                        relay.Close(true, false, errorcode);
                    }
                    catch (Exception ex)
                    {
                        string msg = "Error:Error closing TcpForward connection. ";
                        CentralServer.Server?.Debug(MeshServersCommon.SoftwareManager.EventSeverity.Error, msg, ex);
                    }
                }
                ForwardConnections.Clear();
            }

            if (_busNotified == true)
            {
                CentralServer.Server.PostServerEvent(MeshServerState.CONSOLE_STOP, System.Text.UTF8Encoding.UTF8.GetBytes(string.Format("{0},{1}", AuthUserId.ToString(), AuthUser)));
                _busNotified = false;
            }

            // Mark the console as disconnected
            AuthUser = null;
            this.AuthUserId = Guid.Empty;
            CleanupSemaphore();
        }

        public void ProcessBusMessage(string sourcehex, byte[] message)
        {
            this.Write(message, 0, message.Length);
        }

        private void OnDisconnect(IAsyncResult asyncResult)
        {
            var socket = ((Socket)asyncResult.AsyncState);
            try { socket.EndDisconnect(asyncResult); }
            catch (ObjectDisposedException) { }
            catch (Exception ex)
            {
                string msg = "Message:Error ending disconnect request. It is probably already closed by remote.";
                CentralServer.Server?.Debug(MeshServersCommon.SoftwareManager.EventSeverity.Information, msg, ex);
            }

            try { stream?.Close(); stream?.Dispose(); } catch (Exception) { }
            try { bstream?.Close(); bstream?.Dispose(); } catch (Exception) { }
            try { client?.Close(); } catch (Exception) { }
            stream = null;
            bstream = null; client = null;
        }

        public void FlushPendingDirectWrites()
        {
            // Send any pending data
            lock (_pendingDirectWriteBufferLock)
            {
                if (_pendingDirectWriteBuffer == null) return;
                TcpRelay agent = (TcpRelay)RelayConnections[(ushort)1];
                if ((agent != null) && agent.tryingconnect)
                {
                    agent.WriteAgentData(agent.agentBindingId, _pendingDirectWriteBuffer.GetBuffer(), 0, (int)_pendingDirectWriteBuffer.Length);
                    _pendingDirectWriteBuffer = null;
                    return;
                }
                TcpForward server = (TcpForward)ForwardConnections[(ushort)1];
                if ((server != null) && (server.state == 2))
                {
                    server.WriteServerData(server.fakeRelayid, _pendingDirectWriteBuffer.GetBuffer(), 0, (int)_pendingDirectWriteBuffer.Length);
                    _pendingDirectWriteBuffer = null;
                }
            }
        }

        internal async Task StartAsync(IRateLimitingService rateLimitingService)
        {
            if (this.stream == null) return;
            byte[] buffer = new byte[1024];
            int bufferlen = 0;
            int readLen;
            try
            {
                // Read the beginning of the message, get the message length
                while (bufferlen < 4)
                {
                    readLen = await this.stream.ReadAsync(buffer, bufferlen, 4 - bufferlen).ConfigureAwait(false);
                    if (readLen == 0)
                    {
                        Shutdown(MeshTcpTunnelStream.TcpDisconnectCodes.ConsoleDisconnect);
                        return;
                    }
                    CentralServer.Server.stats.CurrentStats.ConsoleInBytes += readLen;
                    CentralServer.Server.stats.CurrentSendStats.ConsoleInBytes += readLen;
                    bufferlen += readLen;
                }

                // Check if this is a HTTP GET command. We need to respond with the root certificate.
                if ((DirectCookie == null) && (buffer[0] == 71) && (buffer[1] == 69) && (buffer[2] == 84) && (buffer[3] == 32))
                {
                    // Probably a HTTP GET or HTML GET.
                    readLen = await this.stream.ReadAsync(buffer, bufferlen, 9).ConfigureAwait(false);
                    if (readLen == 0) { this.Shutdown(MeshInterface.MeshTcpTunnelStream.TcpDisconnectCodes.ConsoleDisconnect); return; }
                    CentralServer.Server.stats.CurrentStats.ConsoleInBytes += readLen;
                    CentralServer.Server.stats.CurrentSendStats.ConsoleInBytes += readLen;
                    bufferlen += readLen;
                    String str = UTF8Encoding.UTF8.GetString(buffer, 0, bufferlen);
                    if (str.StartsWith("GET /rootcert"))
                    {
                        this.Write(UTF8Encoding.UTF8.GetBytes("HTTP/1.1 200 OK\r\nConnection: close\r\nContent-Type: text/html; charset=UTF-8\r\n\r\n" + CentralServer.rootCertificateHex));
                    }
                    else if (str.StartsWith("GET /info"))
                    {
                        StringBuilder sb = MeshUtils.GetStringBuilder();
                        sb.Append("HTTP/1.1 200 OK\r\nConnection: close\r\nContent-Type: text/plain; charset=UTF-8\r\n\r\n");
                        sb.Append("SwarmServerId: " + MeshServersCommon.DBCore.ServerId.ToString() + "\r\n");
                        sb.Append("SwarmServerVersion: " + Application.ProductVersion + "\r\n");
                        sb.Append("SwarmServerCertThumbprint: " + CentralServer.Server.mtlsCertificate.Thumbprint + "\r\n");
                        sb.Append("SwarmServerCertKeySHA256: " + MeshUtils.BytesToHex(MeshUtils.GetKeyHash(CentralServer.Server.mtlsCertificate)) + "\r\n");
                        sb.Append("SwarmServerCert: " + CentralServer.Server.mtlsCertificate.GetRawCertDataString() + "\r\n");

                        if (CentralServer.rootCertificate != null)
                        {
                            sb.Append("SwarmServerRootCertThumbprint: " + CentralServer.rootCertificate.Thumbprint + "\r\n");
                            sb.Append("SwarmServerRootCertKeySHA256: " + MeshUtils.BytesToHex(MeshUtils.GetKeyHash(CentralServer.rootCertificate)) + "\r\n");
                            sb.Append("SwarmServerRootCert: " + CentralServer.rootCertificate.GetRawCertDataString() + "\r\n");
                        }

                        this.Write(UTF8Encoding.UTF8.GetBytes(sb.ToString()));
                        MeshUtils.RecycleStringBuilder(sb);
                    }
                    else
                    {
                        this.Write(UTF8Encoding.UTF8.GetBytes("HTTP/1.1 200 OK\r\nConnection: close\r\nContent-Type: text/html; charset=UTF-8\r\n\r\nMesh Swarm Server #" + MeshServersCommon.DBCore.ServerId.ToString() + "<br /><small style='color:gray'>v" + Application.ProductVersion + "</small>"));
                    }
                    Shutdown(MeshInterface.MeshTcpTunnelStream.TcpDisconnectCodes.HttpRequest);
                    return;
                }

                while (true)
                {
                    if (this.DirectCookie != null) // If this is direct connection, the commands are different
                    {
                        if (this.stream == null) return;

                        // Read the rest of the sifnal block
                        readLen = await this.stream.ReadAsync(buffer, 0, buffer.Length).ConfigureAwait(false);
                        if (readLen == 0) { this.Shutdown(MeshInterface.MeshTcpTunnelStream.TcpDisconnectCodes.RemoteDisconnect); return; }
                        rateLimitingService.CheckPostAuthRequestFromIp(((IPEndPoint)this.client.Client.RemoteEndPoint).Address.ToString());
                        CentralServer.Server.stats.CurrentStats.ConsoleInBytes += readLen;
                        CentralServer.Server.stats.CurrentSendStats.ConsoleInBytes += readLen;

                        // Check if any traffic viewers need to process traffic
                        _trafficViewer?.ProcessTraffic(true, readLen.ToString(), buffer, 0, readLen);

                        TcpRelay agent = (TcpRelay)RelayConnections[(ushort)1];
                        if (agent != null)
                        {
                            if (agent.connected == true) // Pass data along
                            {
                                agent.WriteAgentData(agent.agentBindingId, buffer, 0, readLen);
                            }
                            else
                            {
                                lock (_pendingDirectWriteBufferLock)
                                {
                                    // Add to the pending write buffer
                                    if (_pendingDirectWriteBuffer == null) { _pendingDirectWriteBuffer = new MemoryStream(); }
                                    _pendingDirectWriteBuffer.Write(buffer, 0, readLen);
                                }
                            }
                        }
                        else
                        {
                            TcpForward server = (TcpForward)ForwardConnections[(ushort)1];
                            if (server != null)
                            {
                                if (server.state == 2) // Pass data along
                                {
                                    server.WriteServerData(server.fakeRelayid, buffer, 0, readLen);
                                }
                                else
                                {
                                    lock (_pendingDirectWriteBufferLock)
                                    {
                                        // Add to the pending write buffer
                                        if (_pendingDirectWriteBuffer == null) { _pendingDirectWriteBuffer = new MemoryStream(); }
                                        _pendingDirectWriteBuffer.Write(buffer, 0, readLen);
                                    }
                                }
                            }
                        }
                        continue;
                    }

                    while (bufferlen < 4)
                    {
                        if (this.stream == null) return;
                        readLen = await this.stream.ReadAsync(buffer, bufferlen, 4 - bufferlen).ConfigureAwait(false);
                        if (readLen == 0) { this.Shutdown(MeshInterface.MeshTcpTunnelStream.TcpDisconnectCodes.ConsoleDisconnect); return; }
                        CentralServer.Server.stats.CurrentStats.ConsoleInBytes += readLen;
                        CentralServer.Server.stats.CurrentSendStats.ConsoleInBytes += readLen;
                        bufferlen += readLen;
                    }

                    MeshInterface.ProtocolBlocks btype = (MeshInterface.ProtocolBlocks)IPAddress.NetworkToHostOrder((short)BitConverter.ToUInt16(buffer, 0));
                    ushort blength = (ushort)IPAddress.NetworkToHostOrder((short)BitConverter.ToUInt16(buffer, 2));

                    // Check the length
                    if (blength < 4) { this.Shutdown(MeshTcpTunnelStream.TcpDisconnectCodes.BadCommand); return; }

                    // Read the rest of the command
                    if (buffer.Length < blength)
                    {
                        // Create a new bigger buffer and copy over
                        byte[] tmp = new byte[blength];
                        System.Array.Copy(buffer, 0, tmp, 0, 4);
                        buffer = tmp;
                    }

                    var authRequestReceived = false;
                    while (bufferlen < blength)
                    {
                        if (this.stream == null) return;
                        readLen = await this.stream.ReadAsync(buffer, bufferlen, blength - bufferlen).ConfigureAwait(false);
                        if (readLen == 0) { this.Shutdown(MeshInterface.MeshTcpTunnelStream.TcpDisconnectCodes.ConsoleDisconnect); return; }
                        bufferlen += readLen;

                        authRequestReceived = true;
                        rateLimitingService.CheckPostAuthRequestFromIp(((IPEndPoint)this.client.Client.RemoteEndPoint).Address.ToString());
                    }

                    if (!authRequestReceived)
                    {
                        rateLimitingService.CheckPostAuthRequestFromIp(((IPEndPoint)this.client.Client.RemoteEndPoint).Address.ToString());
                    }

                    this.ProcessCommand(btype, buffer, blength);  // Process a command.

                    bufferlen = 0;
                }
            }
            catch (ObjectDisposedException)
            {
                Shutdown(MeshInterface.MeshTcpTunnelStream.TcpDisconnectCodes.ConsoleDisconnect);
                return;
            }
            catch (IOException) { Shutdown(MeshInterface.MeshTcpTunnelStream.TcpDisconnectCodes.ConsoleDisconnect); return; }
            catch (Exception ex)
            {
                string msg = "Error:Unhandled error. ";
                CentralServer.Server?.Debug(MeshServersCommon.SoftwareManager.EventSeverity.Error, msg, ex);
                this.Shutdown(MeshInterface.MeshTcpTunnelStream.TcpDisconnectCodes.ExceptionError);
                return;
            }
        }

        private bool hasAdminRights(byte[] nodeid, int port)
        {
            if ((this.restrictionCookie != null) && (MeshUtils.ByteArrayCompare(this.restrictionCookie.nodeid, nodeid)))
            {
                if ((this.restrictionCookie.version != 1)) return false; // This cookie needs to be a port restriction cookie
                if (this.restrictionCookie.port == 0) return true;  // All ports are ok.
                return (this.restrictionCookie.port == port);   // Only if this is the right port.
            }
            return true;
        }

        private bool hasAdminRights(byte[] nodeid, IPEndPoint ep)
        {
            if ((this.restrictionCookie != null) && (MeshUtils.ByteArrayCompare(this.restrictionCookie.nodeid, nodeid)))
            {
                if ((this.restrictionCookie.version != 2)) return false; // This cookie needs to be a direct restriction cookie
                if (!object.Equals(this.restrictionCookie.address, ep.Address)) return false;
                if (this.restrictionCookie.port == 0) return true;  // All ports are ok.
                return (this.restrictionCookie.port == ep.Port);   // Only if this is the right port.
            }
            return true;
        }

        private void ProcessCommand(MeshInterface.ProtocolBlocks type, byte[] buffer, int len)
        {
            DebugEventViewerForm.LogEvent(this, DebugEventViewerForm.EventType.Information, string.Format("Got console block type={0}, len={1}", type, len));
            if (_commandViewer != null && DirectCookie == null) _commandViewer.ProcessCommand(true, buffer, 0, len);

            if ((type == MeshInterface.ProtocolBlocks.COOKIEAUTH) && (CentralServer.Server.ServerSettings.RoutingKey != null))
            {
                byte[] cookie = new byte[len - 4];
                System.Array.Copy(buffer, 4, cookie, 0, len - 4);
                MeshServersCommon.RoutingCookie dc = MeshServersCommon.RoutingCookie.DecodeRoutingCookie(CentralServer.Server.ServerSettings.RoutingKey, UTF8Encoding.UTF8.GetString(cookie));
                if (dc == null) { CentralServer.Server.Debug(MeshServersCommon.SoftwareManager.EventSeverity.Warning, "Warning:COOKIEAUTH: Failed to decode cookie: " + UTF8Encoding.UTF8.GetString(cookie), null); Shutdown(MeshInterface.MeshTcpTunnelStream.TcpDisconnectCodes.AuthFailed); CentralServer.Server.PostServerEvent(MeshServerState.CONSOLE_LOGIN_FAIL, System.Text.UTF8Encoding.UTF8.GetBytes("COOKIEAUTH")); return; }

                // Find the swarm server where this device is.
                if (MeshServersCommon.MeshDatabase.GetUserId(dc.username, out this.AuthUserId) == false && !LocalConnection) { CentralServer.Server.Debug(MeshServersCommon.SoftwareManager.EventSeverity.Warning, "Warning:COOKIEAUTH: Failed to get UserID for: " + dc.username, null); Shutdown(MeshInterface.MeshTcpTunnelStream.TcpDisconnectCodes.AuthFailed); CentralServer.Server.PostServerEvent(MeshServerState.CONSOLE_LOGIN_FAIL, System.Text.UTF8Encoding.UTF8.GetBytes("COOKIEAUTH")); return; }

                this.AuthUser = dc.username;
                if (!LocalConnection) CentralServer.Server.Debug(MeshServersCommon.SoftwareManager.EventSeverity.Information, "COOKIEAUTH: " + this.AuthUserId.ToString(), null);
                this.DirectCookie = dc;
                MeshInterface.MeshTcpTunnelStream.TcpDisconnectCodes replyError = MeshInterface.MeshTcpTunnelStream.TcpDisconnectCodes.Unknown;
                TcpRelay newRelay = null;
                TcpForward newForward = null;

                // Find the server to go to
                UInt16 targetServer = MeshServersCommon.MeshDatabase.FindBestSwarmServer(this.AuthUserId, this.AuthUser, dc.nodeid, ref dc.oob, dc.port);
                if (targetServer == MeshServersCommon.DBCore.ServerId)
                {
                    if (dc.version == 1)
                    {
                        newRelay = TcpRelay.CreateBinding(this, MeshInterface.MeshUtils.BytesToHex(dc.nodeid), dc.oob, dc.tls, dc.port, 1, out replyError);
                    }
                    else if (dc.version == 2)
                    {
                        newRelay = TcpRelay.CreateDirectBinding(this, MeshInterface.MeshUtils.BytesToHex(dc.nodeid), new IPEndPoint(dc.address, dc.port), dc.tls, 1, out replyError);
                    }
                }
                else if ((targetServer != MeshServersCommon.DBCore.ServerId) && (targetServer != (ushort)0))
                {
                    // Target device is on a different server, create a forward connection to that server.
                    if (dc.version == 1)
                    {
                        newForward = TcpForward.CreateBinding(this, dc.nodeid, dc.oob, dc.tls, dc.port, 1, ref replyError, targetServer);
                    }
                    else if (dc.version == 2)
                    {
                        newForward = TcpForward.CreateDirectBinding(this, dc.nodeid, new IPEndPoint(dc.address, dc.port), dc.tls, 1, ref replyError, targetServer);
                    }
                }
                else
                {
                    replyError = MeshInterface.MeshTcpTunnelStream.TcpDisconnectCodes.NoLeaderNodeFound;
                }

                if ((newRelay == null) && (newForward == null))
                {
                    // No suitable server found, return the responce code.
                    CentralServer.Server.Debug(MeshServersCommon.SoftwareManager.EventSeverity.Warning, string.Format("Warning:Failed direct tunnel: {0}, target: {1}:{2}, node: {3}", replyError, this.DirectCookie.hostname, this.DirectCookie.port, MeshInterface.MeshUtils.BytesToHex(this.DirectCookie.nodeid).Substring(0, 8)), null);
                    Shutdown(MeshInterface.MeshTcpTunnelStream.TcpDisconnectCodes.NoLeaderNodeFound);
                    CentralServer.Server.PostServerEvent(MeshServerState.CONSOLE_LOGIN_FAIL, System.Text.UTF8Encoding.UTF8.GetBytes("COOKIEAUTH"));
                }
                else
                {
                    // A suitable device was found, wait for the responce message.
                    CentralServer.Server.stats.CurrentStats.ConsoleConnections++;
                    CentralServer.Server.stats.CurrentSendStats.ConsoleConnections++;
                }
                return;
            }

            if (type == MeshInterface.ProtocolBlocks.USERAUTH)
            {
                if (AuthUser != null) // Disallow this command after authentication
                {
                    Shutdown(MeshTcpTunnelStream.TcpDisconnectCodes.AuthFailed);
                    return;
                }

                int pos = 4;
                byte UsernameLen = buffer[pos];
                if (UsernameLen + 6 > len)
                {
                    CentralServer.Server.Debug(MeshServersCommon.SoftwareManager.EventSeverity.Warning, "Warning:BAD COMMAND C1", null);
                    Shutdown(MeshTcpTunnelStream.TcpDisconnectCodes.BadCommand); // Bad command
                    return;
                }
                byte PasswordLen = buffer[pos + 1 + UsernameLen];
                if (6 + UsernameLen + PasswordLen > len)
                {
                    CentralServer.Server.Debug(MeshServersCommon.SoftwareManager.EventSeverity.Warning, "Warning:BAD COMMAND C2", null);
                    Shutdown(MeshTcpTunnelStream.TcpDisconnectCodes.BadCommand); // Bad command
                    return;
                }

                NetworkCredential credentials = new NetworkCredential();
                credentials.UserName = UTF8Encoding.UTF8.GetString(buffer, pos + 1, UsernameLen);
                credentials.Password = UTF8Encoding.UTF8.GetString(buffer, (pos + UsernameLen + 2), PasswordLen);

                if (!MeshServersCommon.MeshDatabase.GetUserId(credentials.UserName, out this.AuthUserId))
                {
                    if (credentials.UserName.StartsWith("MRC"))
                    {
                        this.restrictionCookie = MeshServersCommon.RoutingCookie.DecodeRoutingCookie(CentralServer.Server.ServerSettings.RoutingKey, credentials.UserName);
                        if (this.restrictionCookie == null)
                        {
                            SendError(MeshErrorCodes.BADCREDENTIALS);
                            CentralServer.Server.Debug(MeshServersCommon.SoftwareManager.EventSeverity.Warning, string.Format("Warning:Console error, bad routing cookie ({0})", credentials.UserName), null);
                            Shutdown(MeshTcpTunnelStream.TcpDisconnectCodes.AuthFailed);
                            return;
                        }
                        if (!MeshServersCommon.MeshDatabase.GetUserId(this.restrictionCookie.username, out this.AuthUserId))
                        {
                            SendError(MeshErrorCodes.BADCREDENTIALS);
                            CentralServer.Server.Debug(MeshServersCommon.SoftwareManager.EventSeverity.Warning, string.Format("Warning:Console error, bad routing cookie username ({0})", this.restrictionCookie.username), null);
                            Shutdown(MeshTcpTunnelStream.TcpDisconnectCodes.AuthFailed);
                            return;
                        }
                        credentials.UserName = this.restrictionCookie.username;
                    }
                    else
                    {
                        SendError(MeshErrorCodes.BADCREDENTIALS);
                        CentralServer.Server.Debug(MeshServersCommon.SoftwareManager.EventSeverity.Warning, string.Format("Warning:Console error, bad username/password ({0})", credentials.UserName), null);
                        Shutdown(MeshTcpTunnelStream.TcpDisconnectCodes.AuthFailed);
                        return;
                    }
                }

                AuthUser = credentials.UserName;
                SendCommand(MeshInterface.ProtocolBlocks.USERAUTH, new byte[0]);
                CentralServer.Server.Debug(MeshServersCommon.SoftwareManager.EventSeverity.Information, string.Format("Message:Console connected. User={0}, IP={1}", credentials.UserName, this.EndPoint.ToString()), null);
                CentralServer.Server.stats.CurrentStats.ConsoleConnections++;
                CentralServer.Server.stats.CurrentSendStats.ConsoleConnections++;
                return;
            }

            if (this.AuthUser == null) // Only allow other commands after authentication.
            {
                Shutdown(MeshTcpTunnelStream.TcpDisconnectCodes.AuthRequired);
                return;
            }

            switch (type)
            {
                case ProtocolBlocks.TCPRELAY:
                    {
                        UInt16 connectionId = (UInt16)System.Net.IPAddress.NetworkToHostOrder((Int16)System.BitConverter.ToUInt16(buffer, 4));
                        TcpRelayOperation operation = (TcpRelayOperation)System.Net.IPAddress.NetworkToHostOrder((Int16)System.BitConverter.ToUInt16(buffer, 6));
                        DebugEventViewerForm.LogEvent(this, DebugEventViewerForm.EventType.Information, string.Format("TCPRELAY type={0}, len={1}, cmd={2}", type, len, operation.ToString()));

                        if (operation == TcpRelayOperation.CONNECT)
                        {
                            if (len == 43)
                            {
                                byte[] nodeid = new byte[32];
                                System.Array.Copy(buffer, 8, nodeid, 0, 32);

                                bool useOOB = ((buffer[40] & 0x01) != 0);
                                bool tlsMode = ((buffer[40] & 0x02) != 0);
                                UInt16 port = (UInt16)System.Net.IPAddress.NetworkToHostOrder((Int16)System.BitConverter.ToUInt16(buffer, 41));

                                if (hasAdminRights(nodeid, port) == false)
                                {
                                    // We dont have admin rights to that device, return access denied.
                                    BinaryWriter bw = MeshUtils.GetBinaryWriter();
                                    bw.Write(IPAddress.HostToNetworkOrder((Int16)MeshInterface.ProtocolBlocks.TCPRELAY));
                                    bw.Write(IPAddress.HostToNetworkOrder((Int16)10));
                                    bw.Write(IPAddress.HostToNetworkOrder((Int16)connectionId));
                                    bw.Write(IPAddress.HostToNetworkOrder((Int16)TcpRelayOperation.ERROR));
                                    bw.Write(IPAddress.HostToNetworkOrder((Int16)MeshTcpTunnelStream.TcpDisconnectCodes.AccessDenied));
                                    Write(bw);
                                }
                                else
                                {
                                    // We have access, continue the steps.
                                    MeshInterface.MeshTcpTunnelStream.TcpDisconnectCodes replyError = MeshInterface.MeshTcpTunnelStream.TcpDisconnectCodes.Unknown;
                                    TcpForward newForward = null;
                                    TcpRelay newRelay = null;

                                    // Find the server to go to
                                    UInt16 targetServer = MeshServersCommon.MeshDatabase.FindBestSwarmServer(this.AuthUserId, this.AuthUser, nodeid, ref useOOB, port);
                                    if (targetServer == MeshServersCommon.DBCore.ServerId)
                                    {
                                        newRelay = TcpRelay.CreateBinding(this, MeshUtils.BytesToHex(nodeid), useOOB, tlsMode, port, connectionId, out replyError);
                                    }
                                    else if ((targetServer != MeshServersCommon.DBCore.ServerId) && (targetServer != 0))
                                    {
                                        newForward = TcpForward.CreateBinding(this, nodeid, useOOB, tlsMode, port, connectionId, ref replyError, targetServer);
                                    }
                                    else
                                    {
                                        replyError = MeshInterface.MeshTcpTunnelStream.TcpDisconnectCodes.NoLeaderNodeFound;
                                    }

                                    if ((newRelay == null) && (newForward == null))
                                    {
                                        // No suitable server found, return the responce code.
                                        CentralServer.Server.Debug(MeshServersCommon.SoftwareManager.EventSeverity.Warning, string.Format("Warning:Failed tunnel: {0}\r\n", replyError), null);
                                        SendError(MeshErrorCodes.NOROUTE, connectionId);
                                        BinaryWriter bw = MeshUtils.GetBinaryWriter();
                                        bw.Write(IPAddress.HostToNetworkOrder((Int16)MeshInterface.ProtocolBlocks.TCPRELAY));
                                        bw.Write(IPAddress.HostToNetworkOrder((Int16)10));
                                        bw.Write(IPAddress.HostToNetworkOrder((Int16)connectionId));
                                        bw.Write(IPAddress.HostToNetworkOrder((Int16)MeshInterface.MeshTcpTunnelStream.TcpDisconnectCodes.ConsoleDisconnect));
                                        bw.Write(IPAddress.HostToNetworkOrder((Int16)replyError));
                                        Write(bw);
                                    }
                                }
                            }
                        }
                        else if (operation == TcpRelayOperation.DIRECTCONNECT4)
                        {
                            if (len >= 46)
                            {
                                byte[] nodeid = new byte[32];
                                System.Array.Copy(buffer, 8, nodeid, 0, 32);

                                byte[] ipbytes = new byte[4];
                                System.Array.Copy(buffer, 40, ipbytes, 0, 4);
                                UInt16 port = (UInt16)System.Net.IPAddress.NetworkToHostOrder((Int16)System.BitConverter.ToUInt16(buffer, 44));
                                IPEndPoint ep = new IPEndPoint(new IPAddress(ipbytes), port);

                                bool tlsMode = false;
                                if (len > 46)
                                {
                                    tlsMode = ((buffer[46] & 0x02) != 0);
                                }

                                if (hasAdminRights(nodeid, ep) == false)
                                {
                                    // We dont have admin rights to that device, return access denied.
                                    BinaryWriter bw = MeshUtils.GetBinaryWriter();
                                    bw.Write(IPAddress.HostToNetworkOrder((Int16)MeshInterface.ProtocolBlocks.TCPRELAY));
                                    bw.Write(IPAddress.HostToNetworkOrder((Int16)10));
                                    bw.Write(IPAddress.HostToNetworkOrder((Int16)connectionId));
                                    bw.Write(IPAddress.HostToNetworkOrder((Int16)TcpRelayOperation.ERROR));
                                    bw.Write(IPAddress.HostToNetworkOrder((Int16)MeshTcpTunnelStream.TcpDisconnectCodes.AccessDenied));
                                    Write(bw);
                                }
                                else
                                {
                                    // We have access, continue the steps.
                                    MeshInterface.MeshTcpTunnelStream.TcpDisconnectCodes replyError = MeshInterface.MeshTcpTunnelStream.TcpDisconnectCodes.Unknown;
                                    TcpForward newForward = null;
                                    TcpRelay newRelay = null;

                                    // Find the server to go to
                                    bool online = false;
                                    UInt16 targetServer = MeshServersCommon.MeshDatabase.FindBestSwarmServer(this.AuthUserId, this.AuthUser, nodeid, ref online, ep.Port);
                                    if (targetServer == MeshServersCommon.DBCore.ServerId)
                                    {
                                        newRelay = TcpRelay.CreateDirectBinding(this, MeshInterface.MeshUtils.BytesToHex(nodeid), ep, tlsMode, connectionId, out replyError);
                                    }
                                    else
                                    {
                                        // Target device is on a different server, create a forward connection to that server.
                                        newForward = TcpForward.CreateDirectBinding(this, nodeid, ep, tlsMode, connectionId, ref replyError, targetServer);
                                    }

                                    if ((newRelay == null) && (newForward == null))
                                    {
                                        SendError(MeshErrorCodes.NOROUTE, connectionId);
                                        BinaryWriter bw = MeshUtils.GetBinaryWriter();
                                        bw.Write(IPAddress.HostToNetworkOrder((Int16)MeshInterface.ProtocolBlocks.TCPRELAY));
                                        bw.Write(IPAddress.HostToNetworkOrder((Int16)10));
                                        bw.Write(IPAddress.HostToNetworkOrder((Int16)connectionId));
                                        bw.Write(IPAddress.HostToNetworkOrder((Int16)MeshInterface.MeshTcpTunnelStream.TcpDisconnectCodes.ConsoleDisconnect));
                                        bw.Write(IPAddress.HostToNetworkOrder((Int16)replyError));
                                        Write(bw);
                                    }
                                }
                            }
                        }
                        else
                        {
                            TcpRelay relay = (TcpRelay)RelayConnections[connectionId];
                            if (relay != null)
                            {
                                // This is a command for an existing relay.
                                relay.ConsoleOperation(this, (UInt16)connectionId, operation, buffer, 8, len - 8);
                            }
                            else
                            {
                                // It's possible this is a command for a forward relay
                                TcpForward forward = (TcpForward)ForwardConnections[connectionId];
                                if (forward != null)
                                {
                                    forward.ConsoleOperation(this, (UInt16)connectionId, operation, buffer, 8, len - 8);
                                }
                            }
                        }

                        return;
                    }
                case ProtocolBlocks.USERCOMMAND:
                    {
                        // Console issued a user admin command
                        if (this.restrictionCookie == null)
                        {
                            // We only allow this if there is no restriction cookie
                            String cmd = Encoding.UTF8.GetString(buffer, 4, len - 4);
                            ProcessUserAdminCommand(cmd);
                        }
                        return;
                    }
                case MeshInterface.ProtocolBlocks.MESSAGERELAY:
                    {
                        if ((len < 42) || (this.restrictionCookie != null)) return; // Not allowed to send node data.
                        byte[] destination = new byte[32];
                        System.Array.Copy(buffer, 4, destination, 0, 32);
                        UInt16 reqid = (UInt16)System.Net.IPAddress.NetworkToHostOrder((Int16)System.BitConverter.ToUInt16(buffer, 36));
                        byte[] payload = new byte[len - 38];
                        System.Array.Copy(buffer, 38, payload, 0, payload.Length);
                        // Check the Mesh Agent message
                        if (!MeshUtils.CheckMeshMessageFormat(payload, 0, payload.Length)) { return; } // Invalid format
                        CentralServer.Server.SendHopMessageWithSource(destination, reqid, this._consoleId, 0, payload, 6, null, null);
                        break;
                    }
                case ProtocolBlocks.GETSTATE:
                    {
                        if (len < 12) break;
                        uint action = (uint)System.Net.IPAddress.NetworkToHostOrder((Int32)System.BitConverter.ToUInt32(buffer, 4));
                        switch (action)
                        {
                            case 13:
                                {
                                    // Request errors (13) information
                                    byte[] destination = new byte[32];
                                    System.Array.Copy(buffer, 8, destination, 0, 32);
                                    BinaryWriter bw = MeshUtils.GetBinaryWriter();
                                    bw.Write(System.Net.IPAddress.HostToNetworkOrder((Int16)ProtocolBlocks.GETSTATE));
                                    bw.Write(System.Net.IPAddress.HostToNetworkOrder((Int16)12));
                                    bw.Write(System.Net.IPAddress.HostToNetworkOrder(13));
                                    bw.Write(System.Net.IPAddress.HostToNetworkOrder(0)); // Total errors
                                    CentralServer.Server.SendHopMessageWithSource(destination, 0, _consoleId, 0, ((MemoryStream)bw.BaseStream).ToArray(), 4, null, null);
                                    break;
                                }
                            case 14:
                                {
                                    // Request inforation (14) information
                                    byte[] destination = new byte[32];
                                    System.Array.Copy(buffer, 8, destination, 0, 32);
                                    BinaryWriter bw = MeshUtils.GetBinaryWriter();
                                    bw.Write(System.Net.IPAddress.HostToNetworkOrder((Int16)ProtocolBlocks.GETSTATE));
                                    bw.Write(System.Net.IPAddress.HostToNetworkOrder((Int16)12));
                                    bw.Write(System.Net.IPAddress.HostToNetworkOrder(14));
                                    bw.Write(System.Net.IPAddress.HostToNetworkOrder(0)); // Total info
                                    CentralServer.Server.SendHopMessageWithSource(destination, 0, _consoleId, 0, ((MemoryStream)bw.BaseStream).ToArray(), 4, null, null);
                                    break;
                                }
                            case 26:
                                {
                                    // Request shared files (26) information
                                    byte[] destination = new byte[32];
                                    System.Array.Copy(buffer, 8, destination, 0, 32);
                                    BinaryWriter bw = MeshUtils.GetBinaryWriter();
                                    bw.Write(System.Net.IPAddress.HostToNetworkOrder((Int16)ProtocolBlocks.GETSTATE));
                                    bw.Write(System.Net.IPAddress.HostToNetworkOrder((Int16)12));
                                    bw.Write(System.Net.IPAddress.HostToNetworkOrder(26));
                                    bw.Write(System.Net.IPAddress.HostToNetworkOrder(0)); // Total info
                                    CentralServer.Server.SendHopMessageWithSource(destination, 0, _consoleId, 0, ((MemoryStream)bw.BaseStream).ToArray(), 4, null, null);
                                    break;
                                }
                            default:
                                {
                                    CentralServer.Server.Debug(MeshServersCommon.SoftwareManager.EventSeverity.Warning, string.Format("Warning: Command ProtocolBlocks.GETSTATE - {0} is not supported.", action), null);
                                    break;
                                }
                        }
                        break;
                    }
                default:
                    {
                        CentralServer.Server.Debug(MeshServersCommon.SoftwareManager.EventSeverity.Warning, string.Format("Warning: Command {0} is not supported.", type), null);
                        break;
                    }
            }
        }

        private void SendCommand(MeshInterface.ProtocolBlocks type, byte[] data)
        {
            BinaryWriter bw = MeshUtils.GetBinaryWriter();
            bw.Write(IPAddress.HostToNetworkOrder((Int16)type));
            bw.Write(IPAddress.HostToNetworkOrder((Int16)(data.Length + 4)));
            bw.Write(data, 0, data.Length);
            Write(bw);
        }

        internal async void Write(BinaryWriter bw)
        {
            try
            {
                if ((bw == null) || (bstream == null)) return;
                if (this.DirectCookie != null) return;
                await WriteExAsync(((MemoryStream)bw.BaseStream).GetBuffer(), 0, (int)((MemoryStream)bw.BaseStream).Length, false).ConfigureAwait(false);
                MeshUtils.RecycleBinaryWriter(bw);
            }
            catch (Exception ex)
            {
                MeshLogger.Trace(string.Format("Write failed with {0}", ex), MeshServersCommon.SoftwareManager.EventSeverity.Error);
            }
        }

        internal async void Write(byte[] data)
        {
            if ((data == null) || (bstream == null)) return;
            if (this.DirectCookie != null) return;
            await WriteExAsync(data, 0, data.Length, false).ConfigureAwait(false);
        }

        internal async void Write(byte[] data, int off, int len)
        {
            if ((data == null) || (bstream == null)) return;
            if (this.DirectCookie != null) return;
            await WriteExAsync(data, off, len, false).ConfigureAwait(false);
        }

        internal async void WriteDirect(BinaryWriter bw)
        {
            try
            {
                if ((bw == null) || (bstream == null)) return;
                if (this.DirectCookie == null) return;
                await WriteExAsync(((MemoryStream)bw.BaseStream).GetBuffer(), 0, (int)((MemoryStream)bw.BaseStream).Length, true).ConfigureAwait(false);
                MeshUtils.RecycleBinaryWriter(bw);
            }
            catch (Exception ex)
            {
                MeshLogger.Trace(string.Format("Write failed with {0}", ex), MeshServersCommon.SoftwareManager.EventSeverity.Error);
            }
        }

        public void SendPing()
        {
            this.Write(g_ping);
        }

        public void SendUserAdminResponse(string text)
        {
            if (this.DirectCookie != null) return;
            byte[] b = Encoding.UTF8.GetBytes(text);
            BinaryWriter bw = MeshUtils.GetBinaryWriter();
            bw.Write(System.Net.IPAddress.HostToNetworkOrder((Int16)ProtocolBlocks.USERCOMMAND));
            bw.Write(System.Net.IPAddress.HostToNetworkOrder((Int16)(4 + b.Length)));
            bw.Write(b, 0, b.Length);
            Write(bw);
        }

        public void SendError(MeshInterface.MeshErrorCodes code)
        {
            if (this.DirectCookie != null) return;
            BinaryWriter bw = MeshUtils.GetBinaryWriter();
            bw.Write(System.Net.IPAddress.HostToNetworkOrder((Int16)ProtocolBlocks.ERRORCODE));
            bw.Write(System.Net.IPAddress.HostToNetworkOrder((Int16)8));
            bw.Write(System.Net.IPAddress.HostToNetworkOrder((Int32)code));
            Write(bw);
        }

        public void SendError(MeshInterface.MeshErrorCodes code, int extra)
        {
            if (this.DirectCookie != null) return;
            BinaryWriter bw = MeshUtils.GetBinaryWriter();
            bw.Write(System.Net.IPAddress.HostToNetworkOrder((Int16)ProtocolBlocks.ERRORCODE));
            bw.Write(System.Net.IPAddress.HostToNetworkOrder((Int16)12));
            bw.Write(System.Net.IPAddress.HostToNetworkOrder((Int32)code));
            bw.Write(System.Net.IPAddress.HostToNetworkOrder(extra));
            this.Write(bw);
        }

        private void ProcessUserAdminCommand(string cmd)
        {
            if (CentralServer.Server == null) return;
            if (!AuthUser.ToLower().Equals("admin")) return;
            if (string.Compare(cmd, "help", true) == 0)
            {
                SendUserAdminResponse("LOCAL: cls, clear, meshs, exit, ping" + "\r\n");
                SendUserAdminResponse("REMOTE: help, stats, tunnels, agentup, agentdown, agentstorereset, events, version" + "\r\n");
            }
            else if (string.Compare(cmd, "stats", true) == 0)
            {
                SendUserAdminResponse(String.Format("Connections: {0} agent(s), {1} console(s)", CentralServer.Server.agents.Count, CentralServer.Server.consoles.Count) + "\r\n");
                SendUserAdminResponse(String.Format("Allow agent downloads: {0}", ((MeshServersCommon.code.ServerSettings.SwarmServerPublicSettings)CentralServer.Server.ServerSettings).EnableAgentAutoUpdate) + "\r\n");
                SendUserAdminResponse(String.Format("Database: {0} querie(s), {1} fail(s)", MeshServersCommon.DBCore.QueryCount, MeshServersCommon.DBCore.QueryFailCount) + "\r\n");
            }
            else if (string.Compare(cmd, "agentstorereset", true) == 0)
            {
                CentralServer.Server.ResetAgentStore();
                SendUserAdminResponse("Agent store reset." + "\r\n");
            }
            else if (string.Compare(cmd, "version", true) == 0)
            {
                SendUserAdminResponse(String.Format("{0}, {1}", Application.ProductName, Application.ProductVersion) + "\r\n");
            }
            else if (string.Compare(cmd, "events", true) == 0)
            {
                SendDebugEvents = !SendDebugEvents;
                SendUserAdminResponse(String.Format("Console Events: {0}", SendDebugEvents) + "\r\n");
            }
            else if (string.Compare(cmd, "tunnels", true) == 0)
            {
                ArrayList arr;
                lock (CentralServer.Server.consoles)
                {
                    arr = new ArrayList(CentralServer.Server.consoles.Values);
                }

                foreach (MeshConsole c in arr)
                {
                    SendUserAdminResponse(String.Format("Console {0} at {1}", c.AuthUser, c.EndPoint.ToString()) + "\r\n");
                    if (c.RelayConnections.Count == 0)
                    {
                        SendUserAdminResponse(String.Format("  (No Tunnels)\r\n"));
                    }
                    else
                    {
                        foreach (TcpRelay relay in new ArrayList(c.RelayConnections.Values))
                        {
                            SendUserAdminResponse(String.Format("  Tunnel to {0}, CON:{1}, {2} toAgent, {3} fromAgent", relay.endpoint.ToString(), relay.connected, relay.bytesToAgent, relay.bytesFromAgent) + "\r\n");
                        }
                    }
                }
            }
        }

        private async Task WriteExAsync(byte[] data, int offset, int count, bool isUsedInWriteDirect)
        {
            try
            {
                await _writeSemaphore.WaitAsync(_writeCancellationTokenSource.Token);
                try
                {
                    await this.bstream.WriteAsync(data, offset, count).ConfigureAwait(false);
                    await this.bstream.FlushAsync().ConfigureAwait(false);
                }
                finally
                {
                    _writeSemaphore.Release();
                }

                if (isUsedInWriteDirect == true)
                {
                    _trafficViewer?.ProcessTraffic(false, count.ToString(), data, offset, count);
                }
                else
                {
                    CentralServer.Server.stats.CurrentStats.ConsoleOutBytes += count;
                    CentralServer.Server.stats.CurrentSendStats.ConsoleOutBytes += count;
                    _commandViewer?.ProcessCommand(false, data, offset, count);
                }
            }
            catch (Exception ex)
            {
                MeshLogger.Trace(string.Format("Error writing console data to stream. Exception: {0}", ex), MeshServersCommon.SoftwareManager.EventSeverity.Error);
            }
        }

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
                MeshLogger.Trace(string.Format("CleanupSemaphore fails with {0}", ex), MeshServersCommon.SoftwareManager.EventSeverity.Error);
            }

            try
            {
                _writeSemaphore.Dispose();
            }
            catch (Exception ex)
            {
                MeshLogger.Trace(string.Format("CleanupSemaphore fails with {0}", ex), MeshServersCommon.SoftwareManager.EventSeverity.Error);
            }

            try
            {
                _writeCancellationTokenSource.Dispose();
            }
            catch (Exception ex)
            {
                MeshLogger.Trace(string.Format("CleanupSemaphore fails with {0}", ex), MeshServersCommon.SoftwareManager.EventSeverity.Error);
            }

            _writeCancellationTokenDisposed = true;
        }
    }
}
