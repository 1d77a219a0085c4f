/*
 * Keeps one mutually authenticated TLS client session open to a relay server picked by serverid,
 * and exchanges length-prefixed protocol blocks over it. Connect resets the session state and
 * starts a thread that looks up the endpoint. Connecting, TLS authentication and the USERAUTH
 * introduction then follow one another through async callbacks, and the last of them starts the
 * OnRead loop on one pooled buffer. OnRead cuts complete blocks out of that buffer for
 * ProcessCommand, which marks the session Connected, routes TCPRELAY data to tunnels or OnCommand,
 * and unpacks MESSAGE blocks into sub-blocks that raise the account and soft-disabled events.
 * Outgoing requests are wrapped in MESSAGERELAY by SendHopMessage and passed to Write, which keeps
 * one BeginWrite in flight and queues the rest in PendingStream.
 */
using System;
using System.Data;
using System.Net;
using System.IO;
using System.Text;
using System.Threading;
using System.Net.Sockets;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using System.Collections;
using MeshManageabilityServer.code;
using MeshManageabilityServer.code.AmtSetup;
using MeshServersCommon;
using MeshServersCommon.code;
using MeshServersCommon.code.ServerSettings;
using MeshServersCommon.code.DB.Wrappers;

using MeshInterface;

namespace MeshManageabilityServer
{
    /// <summary>
    /// Client side of one TLS session to a relay server, identified by serverid. It sends a USERAUTH
    /// introduction, splits the incoming stream into length-prefixed blocks, and raises events for
    /// relayed replies from managed nodes.
    /// </summary>
    public class LocalSwarmServer : IDisposable, ILocalSwarmServer
    {
        public delegate void OnConnectionStateChangedHandler(LocalSwarmServer sender);
        /// <summary>
        /// Handlers get the shared receive buffer and the block's offset and length, header
        /// included. That region is compacted and overwritten after the handler returns, so any
        /// bytes to keep must be copied.
        /// </summary>
        public delegate void OnCommandHandler(LocalSwarmServer sender, byte[] data, int off, int len);

        /// <summary>
        /// Supplies ServerSettings, which ConnectEx casts to ManageabilityServerPublicSettings to
        /// resolve the swarm endpoint.
        /// </summary>
        private readonly ICentralManageabilityServer _parent;

        public string Username;
        /// <summary>
        /// BytesIn adds up every positive byte count returned by EndRead in OnRead.
        /// </summary>
        public int BytesIn;
        public int BytesOut;

        // Connection and authentication information with this server instance
        private TcpClient client;
        private SslStream stream;
        /// <summary>
        /// Number of valid bytes at the start of buffer; each new read appends at this offset.
        /// </summary>
        private int bufferptr;
        /// <summary>
        /// Pooled array from MeshUtils.GetByteArray. Its length caps the size of an incoming block,
        /// and Dispose returns it to the pool and sets the field to null.
        /// </summary>
        private byte[] buffer;
        private State state = State.Disconnected;

        // Tunnel handling
        public Hashtable TcpTunnels = Hashtable.Synchronized(new Hashtable());

        // Target settings
        public ushort serverid;

        // Events
        public event OnConnectionStateChangedHandler OnConnectionStateChanged;
        /// <summary>
        /// When set, this handler takes TCPRELAY and ERRORCODE blocks and unknown block types ahead
        /// of the built-in handling.
        /// </summary>
        public event OnCommandHandler OnCommand;

        /// <summary>
        /// Connect moves the state to Connecting. Only a received USERAUTH block moves it to
        /// Connected, and Disconnect puts it back to Disconnected.
        /// </summary>
        public enum State
        {
            Disconnected = 0,
            Connecting = 1,
            Connected = 2
        }

        public State CurrentState
        {
            // The setter writes the field directly and raises no OnConnectionStateChanged.
            get { return state; }
            set { state = value; }
        }

        // Mesh Commands
        private enum AmtprovisioningSubcommands
        {
            /// <summary>
            /// Written into the sub-command field of outgoing AMTPROVISIONING blocks and matched
            /// against the same field in replies.
            /// </summary>
            ToggleSoftDisabledState = 4,
        }

        // When set to true, the current TLS write has not completed.
        public bool PendingWrite;
        /// <summary>
        /// Pooled stream that gathers data written while a BeginWrite is still outstanding;
        /// WriteEndSink sends it as a single write.
        /// </summary>
        public MemoryStream PendingStream;

        public LocalSwarmServer(ICentralManageabilityServer parent, string username, ushort serverid)
        {
            _parent = parent;
            this.serverid = serverid;
            Username = username;
            // No connection is made here; Connect must be called.
            buffer = MeshUtils.GetByteArray();
        }

        public void Connect()
        {
            // Closes tunnels and shuts down any previous socket before the fields are reset for a
            // new attempt.
            Disconnect();
            bufferptr = 0;

            PendingWrite = false;
            // A leftover queue from the previous session goes back to the pool so its bytes are
            // not sent on the new one.
            if (PendingStream != null) MeshUtils.RecycleMemoryStream(PendingStream);
            PendingStream = null;

            state = State.Connecting;
            if (OnConnectionStateChanged != null) OnConnectionStateChanged(this);
            // The endpoint lookup and connect run on a new thread, so Connect returns right after
            // raising the Connecting event.
            new Thread(ConnectEx).Start();
        }

        public void Disconnect()
        {
            CloseAllTunnels();
            bool notify = false;

            if (client != null)
            {
                // Client and stream travel as async state, so OnDisconnect tears down this exact
                // session even if Connect has replaced the fields in the meantime.
                try { client.Client.BeginDisconnect(false, OnDisconnect, new object[] { client, stream }); }
                catch (Exception) {  }
                // The event fires only when a client object exists. client itself is cleared later
                // in OnDisconnect, not here.
                notify = true;
            }

            PendingWrite = false;
            state = State.Disconnected;
            if (notify && OnConnectionStateChanged != null) OnConnectionStateChanged(this);
        }

        private void ConnectEx()
        {
            // Get the swarm server this instance connects to
            ushort swarmserverid = serverid;
            // An id of 0 is treated as swarm server 1.
            if (swarmserverid == 0) { swarmserverid = 1; }
            IPEndPoint ep = ((ManageabilityServerPublicSettings)_parent.ServerSettings).GetSwarmServer(swarmserverid);
            // No endpoint is configured for this id, so the session drops back to Disconnected.
            if (ep == null) { Disconnect(); return; }

            MeshLogger.Trace("Messsage:LocalSwarmServer ConnectEx to swarm server #" + swarmserverid + ", " + ep.ToString(), SoftwareManager.EventSeverity.Information, "", "", null, 1);

            client = new TcpClient();
            try
            {
                // OnConnect continues once the TCP connect completes or fails.
                client.BeginConnect(ep.Address, ep.Port, OnConnect, null);
            }
            catch (Exception ex)
            {
                Disconnect();
                CentralManageabilityServer.Debug(0, SoftwareManager.EventSeverity.Warning, "Messsage:Connection cancelled", ex);
            }
        }

        public void CloseAllTunnels()
        {
            // A copy of the values is iterated so changes to TcpTunnels during Close cannot break
            // the enumeration.
            foreach (SerialTunnel tunnel in new ArrayList(TcpTunnels.Values)) { tunnel.Close(); }
            TcpTunnels.Clear();
        }

        void OnConnect(IAsyncResult asyncResult)
        {
            try
            {
                client.EndConnect(asyncResult);
                // leaveInnerStreamOpen is false, so closing the SslStream also closes the network
                // stream. The two callbacks check the server certificate and supply the client
                // certificate.
                stream = new SslStream(client.GetStream(), false, new RemoteCertificateValidationCallback(RemoteCertificateValidation), new LocalCertificateSelectionCallback(LocalCertificateSelection));

                X509CertificateCollection certificates = null;
                // A client certificate is offered only when mtlsCertificate is set; otherwise the
                // collection stays null.
                if (CentralManageabilityServer.mtlsCertificate != null)
                {
                    certificates = new X509Certificate2Collection();
                    certificates.Add(CentralManageabilityServer.mtlsCertificate);
                }

                // Revocation checking by SslStream is off here, because
                // RemoteCertificateValidation checks against CentralManageabilityServer.CRL
                // itself. OnAuthenticated runs when the handshake ends.
                stream.BeginAuthenticateAsClient(string.Empty, certificates, MeshUtils.GetSupportedSslProtocolType(true), false, OnAuthenticated, null);
            }
            catch (Exception)
            {
                // Dispose is used here rather than Disconnect, so event handlers are cleared and
                // the receive buffer goes back to the pool.
                Dispose();
            }
        }

        public void Dispose()
        {
            // Disconnect runs first so listeners still get the state change before the handlers
            // are removed.
            Disconnect();
            OnConnectionStateChanged = null;
            OnCommand = null;
            if (buffer != null) MeshUtils.RecycleByteArray(buffer);
            buffer = null;
        }

        void OnDisconnect(IAsyncResult asyncResult)
        {
            object[] st = (object[])asyncResult.AsyncState;
            TcpClient pclient = (TcpClient)st[0];
            SslStream pstream = (SslStream)st[1];
            // Tells whether the fields still refer to the session being torn down.
            bool current = (client == pclient);
            try { pclient.Client.EndDisconnect(asyncResult); }
            catch (Exception) {  }
            try { if (pstream != null) { pstream.Close(); pstream.Dispose(); } }
            catch (Exception) { }
            // PendingStream is closed only for the current session, because after a reconnect the
            // field belongs to the new one.
            try { if (current && PendingStream != null) { PendingStream.Close(); PendingStream.Dispose(); } }
            catch (Exception) {  }
            try { if (pclient != null) pclient.Close(); }
            catch (Exception) {  }
            // A newer session may already be in place; only fields still holding this one are cleared.
            Interlocked.CompareExchange(ref stream, null, pstream);
            if (current)
            {
                PendingStream = null;
                // client is set to null only if it still holds the torn-down client.
                Interlocked.CompareExchange(ref client, null, pclient);
            }
        }

        /// <summary>
        /// Example: a read leaves bufferptr at 10 and the first header says length 6, so
        /// ProcessCommand gets bytes 0 to 5 and ptr becomes 6. The next header says 8, and 6 + 8
        /// &gt; 10, so the loop stops. The remaining 4 bytes then move to the front, bufferptr
        /// becomes 4, and the next read appends after them.
        /// </summary>
        private void OnRead(IAsyncResult asyncResult)
        {
            // A null stream means the session has already been torn down.
            if (stream == null) return;
            int bytesRead;
            try { bytesRead = stream.EndRead(asyncResult); }
            catch (Exception) { Dispose(); return; }
            // A zero-byte read means the peer closed the connection.
            if (bytesRead == 0) { Dispose(); return; }
            BytesIn += bytesRead;
            bufferptr += bytesRead;

            int ptr = 0;
            try
            {
                while (true)
                {
                    // Read the header of the message
                    if (bufferptr - ptr < 4) break;
                    // Each block starts with a 2-byte type and a 2-byte length in network order.
                    // The length counts the 4 header bytes.
                    ProtocolBlocks btyp = (ProtocolBlocks)IPAddress.NetworkToHostOrder((short)BitConverter.ToUInt16(buffer, ptr));
                    ushort blen = (ushort)IPAddress.NetworkToHostOrder((short)BitConverter.ToUInt16(buffer, ptr + 2));

                    // If we don't recognise the command and we are not connected yet, close the connection.
                    if (
                        (state != State.Connected) &&
                        (btyp != ProtocolBlocks.USERAUTH) &&
                        (btyp != ProtocolBlocks.ERRORCODE))
                    {
                        // Before USERAUTH arrives, only USERAUTH and ERRORCODE blocks are accepted.
                        // Anything else ends the session.
                        Dispose(); return;
                    }

                    // If the message is smaller than its header or bigger than the buffer, close the connection
                    if ((blen < 4) || (blen >= buffer.Length)) { Dispose(); return; }

                    // If the message is bigger than what we have, exit for now
                    if (ptr + blen > bufferptr) break;

                    // Move to the next command
                    ptr += blen;

                    // Handle the commmand
                    ProcessCommand(btyp, buffer, ptr - blen, blen);
                }
            }
            catch (Exception ex) { MeshLogger.Log(MeshLogger.Message.Warning, ex.ToString(), "", "", 1, null); }

            // A handler may have disposed this instance, which returns the buffer to the pool.
            if (buffer == null) return;

            // Recover buffer space
            if (ptr == bufferptr) { bufferptr = 0; }
            else if ((ptr != 0) && (ptr < bufferptr))
            {
                // Shifts the unfinished block to the front so the next read continues it.
                Array.Copy(buffer, ptr, buffer, 0, bufferptr - ptr);
                bufferptr -= ptr;
            }

            // Because every accepted blen is below buffer.Length, a partial block always leaves
            // room in the buffer for more data.
            try { if (stream != null) { stream.BeginRead(buffer, bufferptr, buffer.Length - bufferptr, OnRead, null); } }
            catch { Dispose(); return; }
        }

        /// <summary>
        /// offset points at the block header and len is the full block length.
        /// </summary>
        private void ProcessCommand(ProtocolBlocks type, byte[] buffer, int offset, int len)
        {
            switch (type)
            {
                case ProtocolBlocks.USERAUTH:
                    if (state != State.Connected)
                    {
                        // Receiving USERAUTH is what marks the session as Connected. Only the first
                        // one raises the state event.
                        state = State.Connected; if (OnConnectionStateChanged != null) OnConnectionStateChanged(this);
                    }
                    return;
                case ProtocolBlocks.TCPRELAY:
                    {
                        // Layout: header, target port at offset 4, tunnel payload from offset 6.
                        // Blocks shorter than 8 bytes are dropped.
                        if (len < 8) return;
                        // An attached OnCommand handler takes the whole block instead of tunnel
                        // routing.
                        if (OnCommand != null) { OnCommand(this, buffer, offset, len); return; } // if using API

                        ushort port = (ushort)IPAddress.NetworkToHostOrder((short)BitConverter.ToUInt16(buffer, offset + 4)); // Port number this tunnel is targetting
                        SerialTunnel s = (SerialTunnel)TcpTunnels[port];
                        // A block whose port has no registered tunnel is dropped.
                        if (s == null) return;
                        s.ProcessCommand(buffer, offset + 6, len - 6);
                        return;
                    }
                case ProtocolBlocks.ERRORCODE:
                    {
                        if (len < 8) return;
                        if (OnCommand != null) { OnCommand(this, buffer, offset, len); return; } // if using API
                        return;
                    }
                case ProtocolBlocks.MESSAGE:
                    {
                        // The block is copied out so parsing does not depend on the shared receive
                        // buffer.
                        byte[] message = new byte[len];
                        Array.Copy(buffer, offset, message, 0, len);
                        ProcessMessage(message);
                        return;
                    }
            }
            // Block types not handled above reach OnCommand unchanged.
            if (OnCommand != null) { OnCommand(this, buffer, offset, len); } // if using API
        }

        /// <summary>
        /// Layout: length at offset 2, which must equal the whole block; two 32-byte ids at 4 and
        /// 36; flags at 68; ports at 80 and 82; payload from 84. The minimum of 88 is that 84-byte
        /// header plus one 4-byte sub-block header.
        /// </summary>
        private void ProcessMessage(byte[] buffer)
        {
            if (buffer.Length < 88) return;
            short size = IPAddress.NetworkToHostOrder((short)BitConverter.ToUInt16(buffer, 2));
            // A length field that differs from the actual block length drops the block.
            if (size != buffer.Length) { return; }

            byte[] source = new byte[32];
            Array.Copy(buffer, 4, source, 0, 32);

            byte[] target = new byte[32];
            Array.Copy(buffer, 36, target, 0, 32);

            int flags = IPAddress.NetworkToHostOrder((int)BitConverter.ToUInt32(buffer, 68));

            ushort sourceport = (ushort)IPAddress.NetworkToHostOrder((short)BitConverter.ToUInt16(buffer, 80));
            ushort targetport = (ushort)IPAddress.NetworkToHostOrder((short)BitConverter.ToUInt16(buffer, 82));

            byte[] message = new byte[buffer.Length - 84];
            Array.Copy(buffer, 84, message, 0, message.Length);

            // The 32 bytes from offset 36 become ProcessMessageEx's source argument, and the
            // events report them as the node id.
            ProcessMessageEx(message, target, targetport, sourceport, flags);
        }

        /// <summary>
        /// Walks the payload as consecutive sub-blocks with the same 4-byte header. A length below
        /// 4, or one reaching past the payload, stops the walk.
        /// </summary>
        private void ProcessMessageEx(byte[] message, byte[] source, ushort sourceport, ushort targetport, int flags)
        {
            // Process all sub-commands
            int ptr = 0;
            do
            {
                ushort typ;
                ushort len;

                // Read the block header
                {
                    typ = (ushort)IPAddress.NetworkToHostOrder((short)BitConverter.ToUInt16(message, ptr));
                    len = (ushort)IPAddress.NetworkToHostOrder((short)BitConverter.ToUInt16(message, ptr + 2));
                }

                // Check that the block length is valid
                if ((len < 4) || ((ptr + len) > message.Length)) return;

                // Process known blocks
                switch ((ProtocolBlocks)typ)
                {
                    case ProtocolBlocks.GETSTATE:
                        {
                            int action = IPAddress.NetworkToHostOrder((int)BitConverter.ToUInt32(message, ptr + 4));
                            int flag = 0;
                            // The flag is optional and read only from blocks of at least 12 bytes;
                            // otherwise it stays 0.
                            if (len >= 12) { flag = IPAddress.NetworkToHostOrder((int)BitConverter.ToUInt32(message, ptr + 8)); }
                            switch (action)
                            {
                                case (int)POWERMESSAGEAction.MEUNPROVISION: // Unprovision response
                                    {
                                        // An unprovision reply carries no credentials, so empty
                                        // strings are passed with the flag as the status.
                                        if (OnIntelMeAdminAccount != null) OnIntelMeAdminAccount(this, source, "", "", flag);
                                        break;
                                    }
                                case (int)POWERMESSAGEAction.SENDMEADMINACCOUNT: // Received ME admin account
                                    {
                                        // Username and password are 32-byte fields at ptr + 12 and
                                        // ptr + 45, with one byte between them. Trailing NUL
                                        // characters are trimmed.
                                        string username = Encoding.UTF8.GetString(message, ptr + 12, 32).TrimEnd((char)0);
                                        string password = Encoding.UTF8.GetString(message, ptr + 12 + 33, 32).TrimEnd((char)0);
                                        if (OnIntelMeAdminAccount != null) OnIntelMeAdminAccount(this, source, username, password, flag);
                                        break;
                                    }
                            }
                            break;
                        }
                }
                // Runs for every sub-block, and returns at once unless the type is
                // AMTPROVISIONING.
                AmtProvisioningSubCommandsResponseMessage((ProtocolBlocks)typ, message, ptr, len);
                // Lengths were already checked, so ptr never passes the payload end and the loop
                // stops exactly there.
                ptr += len;
            } while (ptr < message.Length);
        }

        private void AmtProvisioningSubCommandsResponseMessage(ProtocolBlocks btyp, byte[] message, int ptr, ushort blen)
        {
            if (btyp != ProtocolBlocks.AMTPROVISIONING) return;

            // default value is ErrorNoResponse
            SoftDisabledStateResponseCodes status = SoftDisabledStateResponseCodes.NoResponse;

            // Sub-command at ptr + 4. The status at ptr + 6 is read only when the block is at
            // least 8 bytes; otherwise it stays NoResponse.
            short subcommand = IPAddress.NetworkToHostOrder((short)BitConverter.ToUInt16(message, ptr + 4));
            if (blen >= 8) { status = (SoftDisabledStateResponseCodes)IPAddress.NetworkToHostOrder((short)BitConverter.ToInt16(message, ptr + 6)); }

            switch (subcommand)
            {
                case (short)AmtprovisioningSubcommands.ToggleSoftDisabledState://4:
                    OnSoftDisabledState?.Invoke(this, status);
                    break;
                // Other sub-commands are ignored.
                default:
                    break;
            }
        }

        /// <summary>
        /// nodeid is the 32-byte id taken from the MESSAGE header.
        /// </summary>
        public delegate void IntelMeAdminAccountHandler(ILocalSwarmServer sender, byte[] nodeid, string adminuser, string adminpass, int status);

        public event IntelMeAdminAccountHandler OnIntelMeAdminAccount;

        public delegate void IntelSoftDisabledStateHandler(ILocalSwarmServer sender, SoftDisabledStateResponseCodes response);

        public event IntelSoftDisabledStateHandler OnSoftDisabledState;


        /// <summary>
        /// Builds an 8-byte GETSTATE block (type, length 8, action) and relays it to port 0.
        /// GetBuffer with ms.Length passes only the bytes written.
        /// </summary>
        public void SendMeAdminAccountRequestMessage(byte[] node)
        {
            MemoryStream ms = MeshUtils.GetMemoryStream();
            ms.Write(BitConverter.GetBytes(IPAddress.HostToNetworkOrder((short)ProtocolBlocks.GETSTATE)), 0, 2); // Block type
            ms.Write(BitConverter.GetBytes(IPAddress.HostToNetworkOrder((short)8)), 0, 2); // Block length
            ms.Write(BitConverter.GetBytes(IPAddress.HostToNetworkOrder((int)POWERMESSAGEAction.SENDMEADMINACCOUNT)), 0, 4); // Action 14
            SendHopMessage(node, 0, ms.GetBuffer(), 0, (int)ms.Length);
            MeshUtils.RecycleMemoryStream(ms);
        }

        /// <summary>
        /// Same as the admin account request, but 12 bytes long, with the 4-byte mode after the
        /// action.
        /// </summary>
        public void SendMeUnprovisionRequestMessage(byte[] node, int mode)
        {
            MemoryStream ms = MeshUtils.GetMemoryStream();
            ms.Write(BitConverter.GetBytes(IPAddress.HostToNetworkOrder((short)ProtocolBlocks.GETSTATE)), 0, 2); // Block type
            ms.Write(BitConverter.GetBytes(IPAddress.HostToNetworkOrder((short)12)), 0, 2); // Block length
            ms.Write(BitConverter.GetBytes(IPAddress.HostToNetworkOrder((int)POWERMESSAGEAction.MEUNPROVISION)), 0, 4); // Action 13
            ms.Write(BitConverter.GetBytes(IPAddress.HostToNetworkOrder((int)mode)), 0, 4); // Mode (0 = Soft, 1 = Hard, 2 = Soft Preserve)
            SendHopMessage(node, 0, ms.GetBuffer(), 0, (int)ms.Length);
            MeshUtils.RecycleMemoryStream(ms);
        }

        /// <summary>
        /// Builds an 8-byte AMTPROVISIONING block: header, sub-command, then the requested state.
        /// </summary>
        public void SendMeToggleSoftDisabledStateRequestMessage(byte[] node, bool newState)
        {
            MemoryStream ms = MeshUtils.GetMemoryStream();

            ms.Write(BitConverter.GetBytes(IPAddress.HostToNetworkOrder((short)ProtocolBlocks.AMTPROVISIONING)), 0, 2);

            ms.Write(BitConverter.GetBytes(IPAddress.HostToNetworkOrder((short)8)), 0, 2);

            ms.Write(BitConverter.GetBytes(IPAddress.HostToNetworkOrder((short)AmtprovisioningSubcommands.ToggleSoftDisabledState)), 0, 2);

            // The requested state is sent as 1 for true and 0 for false.
            ms.Write(BitConverter.GetBytes(IPAddress.HostToNetworkOrder((short)(newState ? 1 : 0))), 0, 2);

            SendHopMessage(node, 0, ms.GetBuffer(), 0, (int)ms.Length);
            MeshUtils.RecycleMemoryStream(ms);
        }

        /// <summary>
        /// Wraps a block in MESSAGERELAY for the relay to forward to a node: header, 32-byte
        /// node id, 2-byte port, then the payload. For example, an 8-byte power block gives a
        /// length of 4 + 32 + 2 + 8 = 46.
        /// </summary>
        public void SendHopMessage(byte[] node, ushort port, byte[] message, int off, int len)
        {
            // Bad arguments throw, and the exception reaches the caller of the Send methods above.
            if ((node == null) || (node.Length != 32)) throw new Exception("Invalid node identifier");
            if ((message == null) || (message.Length < 4)) throw new Exception("Invalid message");
            MemoryStream ms = MeshUtils.GetMemoryStream();
            ms.Write(BitConverter.GetBytes(IPAddress.HostToNetworkOrder((short)ProtocolBlocks.MESSAGERELAY)), 0, 2);
            // The length counts the new header, node id, port and payload, as in the summary
            // example.
            ms.Write(BitConverter.GetBytes(IPAddress.HostToNetworkOrder((short)(4 + 32 + 2 + len))), 0, 2); // Block length
            ms.Write(node, 0, node.Length);
            ms.Write(BitConverter.GetBytes(IPAddress.HostToNetworkOrder((short)port)), 0, 2);
            ms.Write(message, off, len);
            // ToArray makes a copy that BeginWrite can hold while the pooled stream is recycled
            // right after.
            Write(ms.ToArray(), 0, (int)ms.Length);
            MeshUtils.RecycleMemoryStream(ms);
        }

        public void Write(byte[] data)
        {
            // Null or empty input is ignored.
            if ((data == null) || (data.Length == 0)) return;
            Write(data, 0, data.Length);
        }

        // Write bytes on the TLS session
        internal void Write(byte[] data, int offset, int len)
        {
            // With no active session, the data is silently dropped.
            if ((stream == null) || (data == null) || (data.Length == 0)) return;
            try
            {
                // Locking on the session's stream serializes this method with WriteEndSink, so
                // writes keep their order.
                lock (stream)
                {
                    if (PendingWrite)
                    {
                        // While a write is outstanding, data is appended here in call order.
                        // MemoryStream.Write copies it, so the caller may reuse its array.
                        if (PendingStream == null) { PendingStream = MeshUtils.GetMemoryStream(); }
                        PendingStream.Write(data, offset, len);
                    }
                    else
                    {
                        PendingWrite = true;
                        // BeginWrite uses the caller's array directly, so that array must not
                        // change until the write completes.
                        stream.BeginWrite(data, offset, len, WriteEndSink, this);
                    }
                }
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Completes the write and then sends any queued data as one write. The nested Write call
        /// takes the same lock again on this thread, which Monitor allows.
        /// </summary>
        private void WriteEndSink(IAsyncResult r)
        {
            try
            {
                lock (stream)
                {
                    // EndWrite failures are swallowed so that PendingWrite is still reset.
                    try { stream.EndWrite(r); }
                    catch (Exception) { }
                    PendingWrite = false;
                    if (PendingStream != null)
                    {
                        byte[] buf = PendingStream.ToArray();
                        MeshUtils.RecycleMemoryStream(PendingStream);
                        PendingStream = null;
                        Write(buf, 0, buf.Length);
                    }
                }
            }
            catch (Exception) { }
        }

        public SerialTunnel CreateSerialTunnel(byte[] node, bool oob, bool tls, ushort port, object user)
        {
            return new SerialTunnel(this, node, oob, tls, port, user);
        }

        /// <summary>
        /// Counts tunnels whose user field is the same reference as user. Enumeration happens under
        /// the table lock.
        /// </summary>
        public int GetTunnelCount(object user)
        {
            int i = 0;
            lock (TcpTunnels)
            {
                foreach (object o in TcpTunnels.Values)
                {
                    if (((SerialTunnel)o).user == user) i++;
                }
            }
            return i;
        }

        void OnAuthenticated(IAsyncResult asyncResult)
        {
            try
            {
                stream.EndAuthenticateAsClient(asyncResult);
                // A handshake without encryption, signing or mutual authentication is rejected
                // through the catch block below, which disconnects.
                if (!stream.IsEncrypted || !stream.IsSigned || !stream.IsMutuallyAuthenticated) { throw new Exception("The SSL stream does not meet security requirements."); }
                // Turns off Nagle batching so small protocol blocks are sent at once.
                client.NoDelay = true;

                // Send Username
                byte[] usernameutf8 = UTF8Encoding.UTF8.GetBytes(Username);
                // The cookie is a single zero byte.
                byte[] cookie = new byte[1];
                BinaryWriter writer = MeshUtils.GetBinaryWriter();
                writer.Write(IPAddress.HostToNetworkOrder((short)ProtocolBlocks.USERAUTH));
                // Example: the name "abc" gives 6 + 3 + 1 = 10, which is the 4-byte header, a
                // 1-byte name length, 3 name bytes, a 1-byte cookie length and 1 cookie byte.
                writer.Write(IPAddress.HostToNetworkOrder((short)(6 + usernameutf8.Length + cookie.Length)));
                // The name length is one byte, so the name must be under 256 UTF-8 bytes for this
                // field to match the bytes that follow.
                writer.Write((byte)usernameutf8.Length);
                writer.Write(usernameutf8, 0, usernameutf8.Length);
                writer.Write((byte)cookie.Length);
                writer.Write(cookie, 0, cookie.Length);
                Write(((MemoryStream)writer.BaseStream).ToArray(), 0, (int)((MemoryStream)writer.BaseStream).Length);
                MeshUtils.RecycleBinaryWriter(writer);

                // Starting receiving data
                stream.BeginRead(buffer, bufferptr, buffer.Length - bufferptr, OnRead, null);
            }
            catch (ObjectDisposedException) { Disconnect(); }
            catch (Exception ex)
            {
                CentralManageabilityServer.Debug(0, SoftwareManager.EventSeverity.Error, ex.Message, ex);
                Disconnect();
            }
        }

        /// <summary>
        /// Returns the configured client certificate, or null to send none.
        /// </summary>
        private X509Certificate LocalCertificateSelection(object sender, string targetHost, X509CertificateCollection localCertificates, X509Certificate remoteCertificate, string[] acceptableIssuers)
        {
            if (CentralManageabilityServer.mtlsCertificate != null) return CentralManageabilityServer.mtlsCertificate;
            return null;
        }

        private bool RemoteCertificateValidation(object sender, X509Certificate certificate, X509Chain chain, SslPolicyErrors sslPolicyErrors)
        {
            // A missing server certificate is logged and rejected.
            if (certificate == null) { MeshLogger.Log(MeshLogger.Message.Warning, "The remote TLS server certificate is not avaiable.", "", "", 1, null); return false; }
            X509Certificate2 cert = new X509Certificate2(certificate);
            // Acceptance depends on GetCertificateStatusWithCRL against
            // CentralManageabilityServer.rootCertificate and CRL, not on sslPolicyErrors.
            // CertificateOperations is built with null settings and a null database wrapper just
            // for this check.
            CertificateOperations.ValidationStatus status = ((ICertificateOperations)new CertificateOperations((IEmaSettings)null, (IMeshDatabaseWrapper)null)).GetCertificateStatusWithCRL(cert, CentralManageabilityServer.rootCertificate, CentralManageabilityServer.CRL);
            // Both NoError and NoCRL (issued by the root, no CRL to check against) are treated as success.
            if ((status.code != CertificateOperations.ValidationStatus.EnumCertificateStatus.NoError) && (status.code != CertificateOperations.ValidationStatus.EnumCertificateStatus.NoCRL))
            {
                // Any other status is logged with its message and rejects the handshake.
                MeshLogger.Log(MeshLogger.Message.Warning, "Error: " + status.message, "", "", 1, null);
                return false;
            }
            return true;
        }
    }
}
