/*
 * Maintains one TLS client link from this server to a swarm server chosen by id, and relays the
 * framed protocol blocks it carries. Connect tears down any old link and starts a thread that
 * resolves the endpoint. The TCP connect, the mutually authenticated TLS handshake and the
 * USERAUTH login then follow as a chain of asynchronous callbacks, ending in a read loop. The loop
 * frames each block by its four-byte header and hands it to ProcessCommand, which routes it to the
 * OnCommand subscriber or to a tunnel in TcpTunnels, or marks the link Connected.
 */
using System;
using System.IO;
using System.Text;
using System.Net;
using System.Net.Sockets;
using System.Net.Security;
using System.Threading;
using System.Security.Cryptography.X509Certificates;
using System.Collections;

namespace MeshAjaxServer
{
    public class LocalSwarmServer : IDisposable
    {
        public delegate void OnConnectionStateChangedHandler(LocalSwarmServer sender);
        public event OnConnectionStateChangedHandler OnConnectionStateChanged;
        /// <summary>
        /// The handler gets the whole block, header included, as buffer[off..off+len]; the buffer
        /// belongs to the read loop and is reused for the next block, so a handler that keeps the
        /// bytes must copy them.
        /// </summary>
        public delegate void OnCommandHandler(LocalSwarmServer sender, byte[] data, int off, int len);
        public event OnCommandHandler OnCommand;

        public enum State { Disconnected, Connecting, Connected };

        public string Username;
        public int BytesIn;
        public int BytesOut;
        public DateTime LastUse = DateTime.MinValue;
        /// <summary>
        /// Keyed by the 16-bit tunnel id read from TCPRELAY blocks; synchronized because the
        /// reader thread and other callers touch it.
        /// </summary>
        public Hashtable TcpTunnels = Hashtable.Synchronized(new Hashtable());
        
        public State CurrentState { get { return state; } }

        private TcpClient client;
        private SslStream stream;
        private BufferedStream bstream;

        private State state;
        public ushort serverid;

        public LocalSwarmServer(string username, ushort serverid)
        {
            this.serverid = serverid;
            Username = username;

            if (MeshServersCommon.MeshLogger.Tracing) MeshServersCommon.MeshLogger.Trace(String.Format("LocalSwarmServer Created, Server={0}, User={1}", serverid, Username ), MeshServersCommon.SoftwareManager.EventSeverity.Information, "", "", null, 1);
        }

        /// <summary>
        /// The event fires only on an actual transition, so repeated Disconnect calls on a dropped
        /// link report Disconnected once.
        /// </summary>
        private void SetState(State state)
        {
            if (this.state == state) return;
            this.state = state;
            if (MeshServersCommon.MeshLogger.Tracing) MeshServersCommon.MeshLogger.Trace(String.Format("LocalSwarmServer StateChange, Server={0}, User={1}, State={2}, In={3}, Out={4}", serverid, Username, state.ToString(), BytesIn, BytesOut), MeshServersCommon.SoftwareManager.EventSeverity.Information, "", "", null, 1);
            if (OnConnectionStateChanged != null) OnConnectionStateChanged(this);
        }

        /// <summary>
        /// Any current link is torn down first. The endpoint lookup and connect run on a new
        /// thread, so this returns while the state is Connecting.
        /// </summary>
        public void Connect()
        {
            LastUse = DateTime.Now;
            Disconnect();
            SetState(State.Connecting);
            new Thread(ConnectEx).Start();
        }

        /// <summary>
        /// Closing is asynchronous: the current socket, client and streams are passed as a snapshot
        /// to OnDisconnect, which closes them later, while the state switches to Disconnected at
        /// once.
        /// </summary>
        public void Disconnect()
        {
            CloseAllTunnels();
            if (client != null)
            {
                try { client.Client.BeginDisconnect(false, OnDisconnect, new object[] { client.Client, client, stream, bstream }); }
                catch (Exception) { }
            }
            SetState(State.Disconnected);
        }

        /// <summary>
        /// Runs on the thread started by Connect. A server id with no endpoint ends in Disconnect;
        /// otherwise the chain continues in OnConnect.
        /// </summary>
        private void ConnectEx()
        {
            IPEndPoint iPEndpoint = ((MeshServersCommon.code.ServerSettings.AjaxServerPublicSettings)CentralAjaxServer.Server.ServerSettings).GetSwarmServer((int)serverid);
            if (iPEndpoint == null)
            {
                Disconnect();
                return;
            }
            client = new TcpClient();
            try { client.BeginConnect(iPEndpoint.Address, iPEndpoint.Port, OnConnect, null); } catch (Exception) { Disconnect(); }
        }

        public void CloseAllTunnels()
        {
            // The values are copied first so that closing tunnels cannot disturb the enumeration;
            // the table is then emptied whatever each Close did.
            ArrayList atunnels = new ArrayList(TcpTunnels.Values);
            foreach (object val in atunnels)
            {
                SerialTunnel tunnel = (SerialTunnel)val;
                tunnel.Close();
            }
            TcpTunnels.Clear();
        }

        /// <summary>
        /// Finishes the TCP connect and wraps it in an SslStream with this class's certificate
        /// callbacks. It offers the configured client certificate if there is one and starts the
        /// handshake that OnAuthenticated completes. Failures go through Dispose, which also
        /// detaches the event handlers.
        /// </summary>
        private void OnConnect(IAsyncResult asyncResult)
        {
            try
            {
                // Setup SSL
                client.EndConnect(asyncResult);
                stream = new SslStream(client.GetStream(), false, new RemoteCertificateValidationCallback(RemoteCertificateValidation), new LocalCertificateSelectionCallback(LocalCertificateSelection));
                X509CertificateCollection clientCertificateCollection = null;
                if (CentralAjaxServer.mtlsCertificate != null)
                {
                    clientCertificateCollection = new X509CertificateCollection();
                    clientCertificateCollection.Add(CentralAjaxServer.mtlsCertificate);
                }
                stream.BeginAuthenticateAsClient(string.Empty, clientCertificateCollection, MeshInterface.MeshUtils.GetSupportedSslProtocolType(true), false, OnAuthenticated, null);
            }
            catch (ObjectDisposedException) { Dispose(); }
            catch (Exception ex)
            {
                Dispose();
                string exMsg = "Error:Cannot connect SwarmServer";
                if (CentralAjaxServer.Server != null) { CentralAjaxServer.Server.Debug(MeshServersCommon.SoftwareManager.EventSeverity.Error, exMsg, ex); }
            }
        }

        /// <summary>
        /// Disconnect runs first so subscribers still see the Disconnected change; the handlers are
        /// then detached, so a later Connect on this object raises no events.
        /// </summary>
        public void Dispose()
        {
            Disconnect();
            OnConnectionStateChanged = null;
            OnCommand = null;
        }

        /// <summary>
        /// Runs when the asynchronous disconnect completes, on the objects captured by Disconnect;
        /// each close is guarded on its own so one failure does not skip the rest.
        /// </summary>
        private void OnDisconnect(IAsyncResult asyncResult)
        {
            object[] old = (object[])asyncResult.AsyncState;
            Socket clientsocket = (Socket)old[0];
            TcpClient oldclient = (TcpClient)old[1];
            SslStream oldstream = (SslStream)old[2];
            BufferedStream oldbstream = (BufferedStream)old[3];
            try { clientsocket.EndDisconnect(asyncResult); } catch (Exception) { }
            try { if (oldstream != null) { oldstream.Close(); oldstream.Dispose(); } } catch (Exception) { }
            try { if (oldbstream != null) { oldbstream.Close(); oldbstream.Dispose(); } } catch (Exception) { }
            try { if (oldclient != null) { oldclient.Close(); } } catch (Exception) { }
            // Fields still holding this link are cleared so the read loop and Write see null and stop.
            Interlocked.CompareExchange(ref stream, null, oldstream);
            Interlocked.CompareExchange(ref bstream, null, oldbstream);
            Interlocked.CompareExchange(ref client, null, oldclient);
        }

        /// <summary>
        /// Read loop started by OnAuthenticated; as async void it returns to its caller at the
        /// first await and then continues on whatever thread completes each read. Each pass reads
        /// the four-byte header, then the rest of the stated length, which counts the header; a
        /// length field of 10 reads 6 more bytes. A zero-byte read, a length under 4 or an error
        /// disposes the link.
        /// </summary>
        private async void Start() {
            try {

                int readCount;
                byte[] buf = new byte[1024];
                int ptr = 0;
                MeshInterface.ProtocolBlocks type;
                ushort len;

                while (stream != null)
                {
                    // Read the beginning of the block.
                    while (ptr < 4)
                    {
                        if (stream == null) return;
                        readCount = await stream.ReadAsync(buf, ptr, 4 - ptr).ConfigureAwait(false);
                        if (readCount == 0) { Dispose(); return; } else { ptr += readCount; }
                    }

                    // Read block type & length
                    type = (MeshInterface.ProtocolBlocks)IPAddress.NetworkToHostOrder((short)BitConverter.ToUInt16(buf, 0));
                    len = (ushort)IPAddress.NetworkToHostOrder((short)BitConverter.ToUInt16(buf, 2));
                    // A length below 4 cannot even cover the header, so the framing is lost and
                    // the link is dropped.
                    if (len < 4) { Dispose(); return; }
                    // Until the peer answers with USERAUTH, only USERAUTH and
                    // ERRORCODE blocks are accepted; anything else drops the link.
                    if ((state != State.Connected) && (type != MeshInterface.ProtocolBlocks.USERAUTH) && (type != MeshInterface.ProtocolBlocks.ERRORCODE)) {
                        Dispose(); return;
                    }
                    LastUse = DateTime.Now;

                    // Enlarge buffer if needed
                    if (buf.Length < len) { var nbuf = new byte[len]; Array.Copy(buf, 0, nbuf, 0, 4); buf = nbuf; }

                    // Read the rest of the command
                    while (ptr < len)
                    {
                        readCount = await stream.ReadAsync(buf, ptr, len - ptr).ConfigureAwait(false);
                        if (readCount == 0) { Dispose(); return; } else { ptr += readCount; }
                    }

                    // ptr is reset so the next header is read into offset 0 of the same buffer.
                    ProcessCommand(type, buf, len);
                    ptr = 0;
                }
            }
            catch (ObjectDisposedException) { Dispose(); }
            catch (Exception ex)
            {
                string exMsg = "Error:Unable to start SwarmServer";
                Dispose();
                if (CentralAjaxServer.Server != null) { CentralAjaxServer.Server.Debug(MeshServersCommon.SoftwareManager.EventSeverity.Error, exMsg, ex); }
            }
        }

        /// <summary>
        /// Dispatches one complete block. TCPRELAY and SELFEXE blocks shorter than 8 bytes are
        /// dropped, and when an OnCommand handler is attached it takes those blocks whole, so the
        /// tunnel table is not consulted.
        /// </summary>
        private void ProcessCommand(MeshInterface.ProtocolBlocks type, byte[] buffer, int len)
        {
            switch (type)
            {
                case MeshInterface.ProtocolBlocks.TCPRELAY:
                    {
                        if (len < 8) break;
                        if (OnCommand != null) { OnCommand(this, buffer, 0, len); return; }
                        // Without a handler, the tunnel id comes from bytes 4-5 and the tunnel
                        // gets everything from offset 6; a 20-byte block passes 14 bytes. Blocks
                        // for an id not in TcpTunnels are dropped.
                        ushort serialTunnelId = (ushort)IPAddress.NetworkToHostOrder((short)BitConverter.ToUInt16(buffer, 4));
                        SerialTunnel tunnel = (SerialTunnel)TcpTunnels[serialTunnelId];
                        if (tunnel != null) { tunnel.ProcessCommand(buffer, 6, len - 6); return; }
                        break;
                    }
                case MeshInterface.ProtocolBlocks.SELFEXE:
                    {
                        if (len < 8) break;
                        if (OnCommand != null) { OnCommand(this, buffer, 0, len); return; }
                        IPAddress.NetworkToHostOrder((int)BitConverter.ToUInt32(buffer, 4));
                        break;
                    }
                case MeshInterface.ProtocolBlocks.USERAUTH:
                    {
                        // The USERAUTH reply is what moves the link to Connected and lifts the
                        // read loop's block-type restriction.
                        SetState(State.Connected);
                        break;
                    }
                // ERRORCODE and all other block types go to the handler if one is attached and are
                // otherwise dropped.
                default:
                    {
                        if (OnCommand != null) OnCommand(this, buffer, 0, len);
                        break;
                    }
            }
        }

        /// <summary>
        /// Sends the writer's MemoryStream contents through the buffered stream and flushes so the
        /// block goes out at once. GetBuffer can return an array longer than the data, so the
        /// stream Length bounds the count. The writer is recycled only after a completed send, and
        /// as async void this returns before the send finishes.
        /// </summary>
        public async void Write(BinaryWriter bw)
        {
            try {
                if (stream != null) { await bstream.WriteAsync(((MemoryStream)bw.BaseStream).GetBuffer(), 0, (int)bw.BaseStream.Length).ConfigureAwait(false); await bstream.FlushAsync().ConfigureAwait(false); MeshInterface.MeshUtils.RecycleBinaryWriter(bw); }
            }
            catch (ObjectDisposedException) { }
            catch (Exception ex) { string exMsg = "Error:Stream write error."; if (CentralAjaxServer.Server != null) { CentralAjaxServer.Server.Debug(MeshServersCommon.SoftwareManager.EventSeverity.Error, exMsg, ex); } }
        }


        /// <summary>
        /// Rejects, by throwing into Disconnect, a handshake that is not encrypted, signed and
        /// mutually authenticated. Otherwise it sends the USERAUTH login and starts the read loop.
        /// The state stays Connecting until the peer's USERAUTH reply.
        /// </summary>
        private void OnAuthenticated(IAsyncResult asyncResult)
        {
            try
            {
                stream.EndAuthenticateAsClient(asyncResult);

                // Check if the SSL connection was setup the way we whan it.
                if (((stream.IsEncrypted == false) || (stream.IsSigned == false) || (stream.IsMutuallyAuthenticated == false)))
                {
                    throw new Exception("The SSL stream does not meet security requirements.");
                }

                LastUse = DateTime.Now;
                bstream = new BufferedStream(stream);
                client.NoDelay = true;
                byte[] usernameBytes = System.Text.UTF8Encoding.UTF8.GetBytes(Username);
                byte[] copiesBytes = new byte[1]; // No copies on SwarmServers
                BinaryWriter writer = MeshInterface.MeshUtils.GetBinaryWriter();
                writer.Write((ushort)IPAddress.HostToNetworkOrder((short)MeshInterface.ProtocolBlocks.USERAUTH));
                // The length covers the whole block: the 4 header bytes, the name length byte, the
                // name, the copies count byte and the single copies byte; a 3-byte username gives
                // 6 + 3 + 1 = 10.
                writer.Write((ushort)IPAddress.HostToNetworkOrder((short)(6 + usernameBytes.Length + copiesBytes.Length)));
                writer.Write((byte)(usernameBytes.Length));
                writer.Write(usernameBytes, 0, usernameBytes.Length);
                writer.Write((byte)(copiesBytes.Length));
                writer.Write(copiesBytes, 0, copiesBytes.Length);
                Write(writer);
                Start();
            }
            catch (ObjectDisposedException) { Disconnect(); return; }
            catch (Exception ex) { if (CentralAjaxServer.Server != null) { CentralAjaxServer.Server.Debug(MeshServersCommon.SoftwareManager.EventSeverity.Error, ex.Message, ex); } Disconnect(); }
        }

        /// <summary>
        /// Hands the configured client certificate to the handshake, or none when it is not set.
        /// </summary>
        X509Certificate LocalCertificateSelection(object sender, string targetHost, X509CertificateCollection localCertificates, X509Certificate remoteCertificate, string[] acceptableIssuers)
        {
            if (CentralAjaxServer.mtlsCertificate != null) return CentralAjaxServer.mtlsCertificate;
            return null;
        }

        //
        // The following method is invoked by the RemoteCertificateValidationDelegate.
        //
        bool RemoteCertificateValidation(object sender, X509Certificate certificate, X509Chain chain, SslPolicyErrors sslPolicyErrors)
        {
            //Use our own validation
            if (certificate == null) { if (CentralAjaxServer.Server != null) { CentralAjaxServer.Server.Debug(MeshServersCommon.SoftwareManager.EventSeverity.Error, "The remote TLS server certificate is not available.", null); } return false; } //Ret not verifyed if no certificate
            // The certificate is converted for GetCertificateStatusWithCRL, which checks it
            // against the configured root certificate and the server's revocation list; for a
            // non-null certificate the result of that check alone decides the handshake.
            X509Certificate2 cer = new X509Certificate2(certificate);

            MeshServersCommon.CertificateOperations.ValidationStatus certStatus =
                ((MeshServersCommon.ICertificateOperations)new MeshServersCommon.CertificateOperations(null, null)).GetCertificateStatusWithCRL(cer, CentralAjaxServer.rootCertificate, CentralAjaxServer.Server.CRL);
            // Any status other than NoError rejects the handshake; NoPrivateKey is not an error, as a remote
            // certificate never carries its private key.
            if (certStatus.code != MeshServersCommon.CertificateOperations.ValidationStatus.EnumCertificateStatus.NoError &&
                certStatus.code != MeshServersCommon.CertificateOperations.ValidationStatus.EnumCertificateStatus.NoPrivateKey)
            {
                if (CentralAjaxServer.Server != null) { CentralAjaxServer.Server.Debug(MeshServersCommon.SoftwareManager.EventSeverity.Error, "Error: " + certStatus.message, null); }
                return false;
            }
            return true;
        }
    }
}
