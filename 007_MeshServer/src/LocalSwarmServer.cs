/*
 * Maintains one TLS client link from this server to the swarm server chosen by serverid, carrying
 * relay traffic for the TcpForward objects registered on it. Adding a forwarder while disconnected
 * starts a callback chain. ConnectEx opens the socket, OnConnect starts mutually authenticated
 * TLS, and OnAuthenticated checks the session, sends a USERAUTH block and begins reading. OnRead
 * then splits the stream into length-prefixed blocks for ProcessCommand. A USERAUTH reply marks
 * the link Connected and launches the forwarders, and TCPRELAY blocks go to the forwarder whose
 * key matches. Failures end in Dispose or Disconnect, which close every tunnel and shut the socket
 * down asynchronously.
 */
using MeshInterface;
using MeshServersCommon;
using System;
using System.Collections;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using static MeshInterface.MeshTcpTunnelStream;

namespace MeshServer
{
    public class LocalSwarmServer : IDisposable
    {
        public delegate void OnConnectionStateChangedHandler(LocalSwarmServer sender);
        public event OnConnectionStateChangedHandler OnConnectionStateChanged;

        public string Username;
        /// <summary>
        /// Running byte totals that appear in state-change traces. OnRead adds each read's length
        /// to BytesIn.
        /// </summary>
        public int BytesIn = 0;
        public int BytesOut = 0;

        public enum State
        {
            Disconnected = 0,
            Connecting = 1,
            Connected = 2
        }

        public State CurrentState { get { return state; } }
        private TcpClient client;
        private SslStream stream = null;
        private BufferedStream bstream = null;
        /// <summary>
        /// Number of received bytes at the front of buffer that are not yet parsed. Each new read
        /// appends after them.
        /// </summary>
        private int bufferptr = 0;
        private byte[] buffer;
        private State state = State.Disconnected;
        public UInt16 serverid;

        private void SetState(State state)
        {
            // If no change in state, don't inform anyone about it.
            if (this.state == state) return;

            this.state = state;
            if (MeshLogger.Tracing) { MeshLogger.Trace(String.Format("LocalSwarmServer StateChange, Server={0}, User={1}, State={2}, In={3}, Out={4}", serverid, Username, state.ToString(), BytesIn, BytesOut), SoftwareManager.EventSeverity.Console); }
            // Subscribers run on whichever thread changed the state, such as the caller of Connect
            // or a socket read or disconnect callback.
            if (OnConnectionStateChanged != null) { OnConnectionStateChanged(this); }
        }

        /// <summary>
        /// Keyed by each forwarder's fakeRelayid, which is matched against the id field of incoming
        /// TCPRELAY blocks.
        /// </summary>
        public Hashtable TcpForwarders = Hashtable.Synchronized(new Hashtable());
        public UInt16 nextTunnelId = 1;

        public LocalSwarmServer(string username, UInt16 serverid)
        {
            // The receive buffer comes from a shared pool and goes back to it in Dispose.
            buffer = MeshUtils.GetByteArray();
            this.serverid = serverid;
            Username = username;
            if (MeshLogger.Tracing) { MeshLogger.Trace(String.Format("LocalSwarmServer Created, Server={0}, User={1}", serverid, Username), SoftwareManager.EventSeverity.Console); }
        }

        public void AddForwarder(TcpForward f)
        {
            // Hashtable.Add throws on a duplicate fakeRelayid. Only the first forwarder added
            // while disconnected starts a connection. A forwarder added while already connected is
            // not launched here.
            TcpForwarders.Add(f.fakeRelayid, f);
            if (CurrentState == State.Disconnected)
            {
                Connect();
            }
        }

        public void Connect()
        {
            // The state becomes Connecting before the thread starts, so a second Connect during
            // setup returns here.
            if (state != State.Disconnected) return;
            SetState(State.Connecting);
            new Thread(ConnectEx).Start();
        }

        public void Disconnect()
        {
            // Every tunnel is closed with LeaderDisconnect before the socket shutdown begins.
            CloseAllTunnels();

            // The shared registry entry is removed only while it still points to this instance, so
            // a newer connection registered under the same serverid is kept.
            if (CentralServer.SwarmServerAdminConnections[serverid] == this) { CentralServer.SwarmServerAdminConnections.Remove(serverid); }
            if (client != null)
            {
                try
                {
                    // The current socket, client and streams are passed in the callback state, so
                    // OnDisconnect closes exactly these objects even if the fields are replaced
                    // later.
                    client.Client.BeginDisconnect(false, new AsyncCallback(OnDisconnect), new object[] { client.Client, client, stream, bstream });
                }
                catch (Exception ex)
                {
                    string x = "Error:Error shutting down server.";
                    CentralServer.Server?.Debug(SoftwareManager.EventSeverity.Warning, x, ex);
                }
            }
            // The state drops to Disconnected at once, without waiting for OnDisconnect.
            SetState(State.Disconnected);
        }

        private void ConnectEx()
        {
            IPEndPoint serverIP = CentralServer.Server.ServerSettings.GetSwarmServer((int)serverid);
            // With no configured endpoint, Disconnect sets the state back from Connecting to
            // Disconnected.
            if (serverIP == null) { Disconnect(); return; }
            client = new TcpClient();
            try
            {
                client.BeginConnect(serverIP.Address, serverIP.Port, new AsyncCallback(OnConnect), null);
            }
            catch (Exception ex)
            {
                Disconnect();
                string x = "Error: Error connecting to sever. ";
                CentralServer.Server?.Debug(SoftwareManager.EventSeverity.Warning, x, ex);
            }
        }

        public void CloseAllTunnels()
        {
            // Iterates a snapshot of the values, so the table may change while tunnels close. The
            // table is cleared afterward.
            foreach (TcpForward f in new ArrayList(TcpForwarders.Values))
            {
                f.Close(true, true, TcpDisconnectCodes.LeaderDisconnect);
            }
            TcpForwarders.Clear();
        }

        private void OnConnect(IAsyncResult asyncResult)
        {
            try
            {
                client.EndConnect(asyncResult);
                stream = new SslStream(client.GetStream(), false, RemoteCertificateValidation, LocalCertificateSelection);
                X509CertificateCollection clientCertificates = null;
                // A client certificate list is offered only when an mTLS certificate is
                // configured. Otherwise null is passed.
                if (CentralServer.Server != null && CentralServer.Server.mtlsCertificate != null)
                {
                    clientCertificates = new X509Certificate2Collection();
                    clientCertificates.Add(CentralServer.Server.mtlsCertificate);
                }
                // Revocation checking is turned off here because RemoteCertificateValidation
                // checks the CRL itself. The handshake continues in OnAuthenticated.
                stream.BeginAuthenticateAsClient(String.Empty, clientCertificates, MeshUtils.GetSupportedSslProtocolType(true), false, new AsyncCallback(OnAuthenticated), null);
            }
            catch (ObjectDisposedException)
            {
                Dispose();
            }
            catch (Exception ex)
            {
                string x = "Error: Error reading stream data. ";
                CentralServer.Server?.Debug(SoftwareManager.EventSeverity.Warning, x, ex);
                Dispose();
            }
        }

        /// <summary>
        /// Dispose can be reached from several failure paths. The null check on buffer keeps the
        /// array from being returned to the pool twice.
        /// </summary>
        public void Dispose()
        {
            Disconnect();
            OnConnectionStateChanged = null;
            if (buffer != null) { MeshUtils.RecycleByteArray(buffer); }
            buffer = null;
        }

        private void OnDisconnect(IAsyncResult asyncResult)
        {
            object[] old = (object[])asyncResult.AsyncState;
            Socket socket = (Socket)old[0];
            TcpClient oldclient = (TcpClient)old[1];
            SslStream oldstream = (SslStream)old[2];
            BufferedStream oldbstream = (BufferedStream)old[3];
            try
            {
                socket.EndDisconnect(asyncResult);
            }
            catch (Exception ex)
            {
                string x = "Error: Error ending disconnect request.";
                CentralServer.Server?.Debug(SoftwareManager.EventSeverity.Warning, x, ex);
            }
            try
            {
                if (oldstream != null) { oldstream.Close(); oldstream.Dispose(); }
            }
            catch (Exception) { }
            try
            {
                if (oldbstream != null) { oldbstream.Close(); oldbstream.Dispose(); }
            }
            catch (Exception) { }
            try
            {
                if (oldclient != null) oldclient.Close();
            }
            catch (Exception) { }
            // A newer connection may already be in place; only fields still holding this one are cleared.
            Interlocked.CompareExchange(ref stream, null, oldstream);
            Interlocked.CompareExchange(ref bstream, null, oldbstream);
            Interlocked.CompareExchange(ref client, null, oldclient);
        }

        private void OnRead(IAsyncResult asyncResult)
        {
            // A cleared stream means OnDisconnect has already run, so reading stops.
            if (stream == null) return;
            int len;
            try
            {
                len = stream.EndRead(asyncResult);
            }
            catch (Exception) { Dispose(); return; };
            // A zero-length read means the remote side closed the connection.
            if (len == 0) { Dispose(); return; }

            BytesIn += len;
            bufferptr += len;
            int ptr = 0;
            try
            {
                // Each block starts with a big-endian 2-byte type and a 2-byte length, and that
                // length counts the 4 header bytes. For example, with 14 bytes buffered and a
                // first block of length 10, the block is processed and ptr becomes 10. If the next
                // header then says 12, 10 + 12 > 14 stops the loop. The 4 leftover bytes move to
                // the front and bufferptr becomes 4.
                while (bufferptr - ptr >= 4)
                {
                    ProtocolBlocks type = (ProtocolBlocks)IPAddress.NetworkToHostOrder((short)BitConverter.ToUInt16(buffer, ptr));
                    ushort length = (ushort)IPAddress.NetworkToHostOrder((short)BitConverter.ToUInt16(buffer, ptr + 2));
                    // Before authentication only USERAUTH and ERRORCODE are accepted;
                    // any other block type drops the connection.
                    if ((state != State.Connected) && (type != ProtocolBlocks.USERAUTH) && (type != ProtocolBlocks.ERRORCODE))
                    {
                        Dispose();
                        return;
                    } // Disconnect this Swarm server if we don't get these required messages.
                    // A length under 4 cannot hold the header. A length of buffer.Length or more
                    // could never fit in the buffer.
                    if (length < 4 || length >= buffer.Length) { Dispose(); return; } // Disconnect this Swarm server if the block size is invalid.
                    // An incomplete block stays in the buffer until more data arrives.
                    if ((ptr + length) > bufferptr) break;
                    ptr += length; // Move to the next command in the buffer
                    // ptr moves past the block before processing. If a command throws, that block
                    // is skipped, and any blocks after it stay buffered until the next read.
                    ProcessCommand(type, buffer, ptr - length, length);
                }
            }
            catch (Exception ex)
            {
                string x = "Error: Error processing one or more commands. ";
                CentralServer.Server?.Debug(SoftwareManager.EventSeverity.Warning, x, ex);
            }

            // If we have not parsed the entire receive buffer, move the remaining data to the front of the buffer.
            if (ptr == bufferptr) { bufferptr = 0; }
            else if ((ptr != 0) && (ptr < bufferptr)) { Array.Copy(buffer, ptr, buffer, 0, bufferptr - ptr); bufferptr -= ptr; }

            // The next read appends after any leftover partial block.
            try { if (stream != null) { stream.BeginRead(buffer, bufferptr, buffer.Length - bufferptr, new AsyncCallback(OnRead), null); } }
            catch (ObjectDisposedException)
            {
                Dispose();
            }
            catch (Exception ex)
            {
                string x = "Error: Error reading further commands.";
                CentralServer.Server?.Debug(SoftwareManager.EventSeverity.Warning, x, ex);
                Dispose();
            }
        }

        private void ProcessCommand(ProtocolBlocks type, byte[] buffer, int offset, int len)
        {
            switch (type)
            {
                case ProtocolBlocks.TCPRELAY:
                    {
                        // A TCPRELAY block carries a 2-byte key at offset 4 after the header, and
                        // its payload starts at offset 6. Blocks shorter than 8 bytes are ignored.
                        // The local serverid here is that key, not the field.
                        if (len < 8) { break; }
                        ushort serverid = (ushort)IPAddress.NetworkToHostOrder((short)BitConverter.ToUInt16(buffer, offset + 4));
                        TcpForward forwarder = (TcpForward)TcpForwarders[serverid];
                        if (forwarder == null) break;
                        // The forwarder receives only the payload, which is the block minus its 6
                        // bytes of header and key.
                        forwarder.ProcessSwarmCommand(buffer, offset + 6, len - 6);
                        break;
                    }
                case ProtocolBlocks.ERRORCODE:
                    break;
                case ProtocolBlocks.USERAUTH:
                    {
                        // The USERAUTH reply completes the login. Every forwarder registered so
                        // far is then launched.
                        SetState(State.Connected);
                        foreach (TcpForward f in new ArrayList(TcpForwarders.Values))
                        {
                            f.TryLaunch();
                        }
                        break;
                    }
                default:
                    {
                        break;
                    }
            }
        }

        /// <summary>
        /// This method is async void, so callers cannot await it. Errors are only logged, and the
        /// writer is recycled only after a successful write and flush.
        /// </summary>
        internal async void Write(BinaryWriter bw)
        {
            try
            {
                if (bstream != null)
                {
                    // GetBuffer can return an array longer than the data, so only Length bytes are
                    // written.
                    await bstream.WriteAsync(((MemoryStream)bw.BaseStream).GetBuffer(), 0, (int)((MemoryStream)bw.BaseStream).Length).ConfigureAwait(false);
                    await bstream.FlushAsync().ConfigureAwait(false);
                    MeshUtils.RecycleBinaryWriter(bw);
                }
            }
            catch (Exception ex)
            {
                string x = "Error: Error writing stream data.";
                CentralServer.Server?.Debug(SoftwareManager.EventSeverity.Warning, x, ex);
            }
        }

        private void OnAuthenticated(IAsyncResult asyncResult)
        {
            try
            {
                stream.EndAuthenticateAsClient(asyncResult);
                // A session that is not encrypted, signed and mutually authenticated is rejected.
                // The thrown exception ends in Disconnect.
                if (!stream.IsEncrypted || !stream.IsSigned || !stream.IsMutuallyAuthenticated) { throw new Exception("The SSL stream does not meet security requirements."); }
                bstream = new BufferedStream(stream);

                // Disable Nagle
                client.NoDelay = true;

                // The USERAUTH block is laid out as type, total length, username length byte,
                // username bytes, p length byte, then p. The length field is 6 + u.Length +
                // p.Length. For example, a 3-byte UTF-8 username gives 4 + 1 + 3 + 1 + 1 = 10. A
                // username longer than 255 bytes does not fit its single length byte.
                byte[] u = System.Text.UTF8Encoding.UTF8.GetBytes(Username);
                byte[] p = new byte[1];
                System.IO.BinaryWriter bw = MeshUtils.GetBinaryWriter();
                bw.Write(System.Net.IPAddress.HostToNetworkOrder((short)ProtocolBlocks.USERAUTH));
                bw.Write(System.Net.IPAddress.HostToNetworkOrder((short)(6 + u.Length + p.Length)));
                bw.Write((byte)u.Length);
                bw.Write(u, 0, u.Length);
                bw.Write((byte)p.Length);
                bw.Write(p, 0, p.Length);
                // Write is not awaited, so reading starts while the login block may still be in
                // flight.
                Write(bw);

                stream.BeginRead(buffer, bufferptr, (buffer.Length - bufferptr), new AsyncCallback(OnRead), null);
            }
            catch (ObjectDisposedException)
            {
                Disconnect();
            }
            catch (Exception ex)
            {
                CentralServer.Server?.Debug(SoftwareManager.EventSeverity.Warning, ex.Message, ex);
                Disconnect();
            }
        }

        /// <summary>
        /// Offers the configured mTLS certificate during the handshake, or null when none is set.
        /// </summary>
        private X509Certificate LocalCertificateSelection(object sender, string targetHost, X509CertificateCollection localCertificates, X509Certificate remoteCertificate, string[] acceptableIssuers)
        {
            // Agent certificate for client authentication.
            if (CentralServer.Server != null && CentralServer.Server.mtlsCertificate != null)
            {
                return CentralServer.Server.mtlsCertificate;
            }
            return null;
        }

        private bool RemoteCertificateValidation(object sender, X509Certificate certificate, X509Chain chain, SslPolicyErrors sslPolicyErrors)
        {
            if (certificate == null)
            {
                CentralServer.Server?.Debug(SoftwareManager.EventSeverity.Warning, "The remote TLS server certificate is not avaiable.", null);
                return false;
            }
            X509Certificate2 cert2 = new X509Certificate2(certificate);
            // The server certificate is accepted only when this status check against
            // CentralServer.rootCertificate and the current CRL returns NoError. The
            // sslPolicyErrors argument is not consulted.
            var status = ((ICertificateOperations)new CertificateOperations(null, null)).GetCertificateStatusWithCRL(cert2, CentralServer.rootCertificate, CentralServer.Server.CRL);
            if (status.code != CertificateOperations.ValidationStatus.EnumCertificateStatus.NoError)
            {
                CentralServer.Server?.Debug(SoftwareManager.EventSeverity.Warning, "Error: " + status.message, null);
                return false;
            }

            return true;
        }

    }
}
