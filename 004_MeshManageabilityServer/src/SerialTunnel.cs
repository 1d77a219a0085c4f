using Intel.Manageability.WSManagement;
using MeshInterface;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using static MeshManageabilityServer.SerialTunnel;

namespace MeshManageabilityServer
{
    /// <summary>
    /// Relays one TCP connection to a managed node through its agent, multiplexed over the server
    /// link and keyed by relayid in server.TcpTunnels.
    /// </summary>
    public class SerialTunnel
    {
        private LocalSwarmServer server;
        /// <summary>
        /// Shared by every tunnel and incremented without a lock; after 65535 it wraps to 0, and a
        /// second Add for a relayid still in TcpTunnels throws.
        /// </summary>
        static private ushort NextRelayId = 1;
        public bool tryingconnect = false;
        public bool connected = false;

        internal ushort relayid;                    // Tunnel ID, unique for this server
        public int inbytes = 0;                     // Input bytes, data sent into this tunnel
        public int outbytes = 0;                    // Output bytes, data sent out of this tunnel
        public byte[] targetnode = null;            // Target nodeid
        public ushort port = 0;                     // TCP port number
        public bool oob = false;
        public bool tls = false;
        public object tag = null;
        public object tag2 = null;
        public object user = null;                  // User object, a way to identify this tunnel
        public IPEndPoint ep = null;
        public DateTime creation;

        // Called when the tunnel connection changes state
        public delegate void OnConnectionStateChangedHandler(SerialTunnel sender, MeshInterface.MeshTcpTunnelStream.TcpDisconnectCodes errorCode);
        public event OnConnectionStateChangedHandler onConnectionStateChanged;

        // Called when tunnel gets binary data
        public delegate void OnDataHandler(SerialTunnel sender, byte[] data);
        public event OnDataHandler onData;

        // Handles communication for a standard agent connection and out-of-band agent connection
        public SerialTunnel(LocalSwarmServer server, byte[] nodeid, bool oob, bool tls, ushort port, object user)
        {
            this.server = server;
            this.relayid = NextRelayId++;
            this.targetnode = nodeid;
            this.oob = oob;
            this.tls = tls;
            this.port = port;
            this.user = user;
            this.creation = DateTime.Now;
            // Registering in the constructor means a tunnel is routable as soon as it exists, even
            // before Start sends CONNECT.
            server.TcpTunnels.Add(this.relayid, this);
        }

        public SerialTunnel(LocalSwarmServer server, byte[] nodeid, IPEndPoint ep, bool tls, object user)
        {
            this.server = server;
            this.relayid = NextRelayId++;
            this.targetnode = nodeid;
            this.user = user;
            this.tls = tls;
            this.ep = ep;
            this.creation = DateTime.Now;
            server.TcpTunnels.Add(this.relayid, this);
        }

        // Start a new tunnel
        public void Start()
        {
            // A null endpoint selects the node-relative CONNECT form; a set endpoint selects the
            // DIRECT form that carries an IPv4 address.
            if (this.ep == null)
            {
                WriteAgentConnect(this.relayid, this.targetnode, oob, tls, port);
            }
            else
            {
                WriteAgentConnect(this.relayid, this.targetnode, ep, tls);
            }
        }

        // Close this tunnel
        public void Close()
        {
            // A tunnel already removed, by Close or by an agent DISCONNECT, returns here, so a second
            // Close sends no duplicate DISCONNECT and raises no event.
            if (!server.TcpTunnels.ContainsKey(relayid)) return;
            tryingconnect = false;
            connected = false;
            // DISCONNECT is sent to the agent, then the local entry is removed before the handlers
            // run, so a handler that calls Close finds no entry and sends nothing more.
            WriteAgentCommand(relayid, TcpRelayOperation.DISCONNECT);
            server.TcpTunnels.Remove(relayid);
            if (onConnectionStateChanged != null) { onConnectionStateChanged(this, MeshInterface.MeshTcpTunnelStream.TcpDisconnectCodes.Unknown); }
        }

        public bool Send(byte[] buffer, int offset, int len)
        {
            // Data is dropped until the agent has replied CONNECT; callers must check the return
            // value.
            if (connected == false) return false;
            // The frame's 16-bit length field counts its 8-byte header too, so a longer buffer goes
            // out as several DATA frames of at most 65527 bytes.
            int sent = 0;
            do { WriteAgentData(relayid, buffer, offset + sent, Math.Min(len - sent, 65527)); } while ((sent += 65527) < len);
            outbytes += len;
            return true;
        }

        /// <summary>
        /// Frame layout: command, total length, relayid, operation, each a big-endian 16-bit value.
        /// The length counts these 8 header bytes.
        /// </summary>
        private void WriteAgentCommand(ushort relayid, TcpRelayOperation command)
        {
            System.IO.BinaryWriter writer = MeshUtils.GetBinaryWriter();
            writer.Write(IPAddress.HostToNetworkOrder((short)ProtocolBlocks.TCPRELAY));
            writer.Write(IPAddress.HostToNetworkOrder((short)(8)));
            writer.Write(IPAddress.HostToNetworkOrder((short)relayid));
            writer.Write(IPAddress.HostToNetworkOrder((short)command));
            server.Write(((System.IO.MemoryStream)writer.BaseStream).ToArray());
            MeshUtils.RecycleBinaryWriter(writer);
        }

        private void WriteAgentData(ushort relayid, byte[] buffer, int offset, int len)
        {
            System.IO.BinaryWriter writer = MeshUtils.GetBinaryWriter();
            writer.Write(IPAddress.HostToNetworkOrder((short)ProtocolBlocks.TCPRELAY));
            // The length field is 16 bits, so Send keeps len at 65527 or less; a longer len would
            // overflow the cast and the frame header would be wrong.
            writer.Write(IPAddress.HostToNetworkOrder((short)(8 + len)));
            writer.Write(IPAddress.HostToNetworkOrder((short)relayid));
            writer.Write(IPAddress.HostToNetworkOrder((short)TcpRelayOperation.DATA));
            writer.Write(buffer, offset, len);
            server.Write(((System.IO.MemoryStream)writer.BaseStream).ToArray());
            MeshUtils.RecycleBinaryWriter(writer);
        }

        private void WriteAgentConnect(ushort relayid, byte[] nodeid, bool oob, bool tls, ushort port)
        {
            byte flags = 0;
            if (oob) { flags += 1; }
            if (tls) { flags += 2; }
            // Node ids other than 32 bytes are dropped silently, so the tunnel stays registered
            // with no CONNECT sent.
            if (nodeid.Length != 32) { return; }
            System.IO.BinaryWriter writer = MeshUtils.GetBinaryWriter();
            writer.Write(IPAddress.HostToNetworkOrder((short)ProtocolBlocks.TCPRELAY));
            // 35 bytes of payload: 32-byte node id, 1 flag byte, 2-byte port. Total 43.
            writer.Write(IPAddress.HostToNetworkOrder((short)(8 + 35)));
            writer.Write(IPAddress.HostToNetworkOrder((short)relayid));
            writer.Write(IPAddress.HostToNetworkOrder((short)TcpRelayOperation.CONNECT));
            writer.Write(nodeid, 0, 32);
            writer.Write(flags);
            writer.Write(IPAddress.HostToNetworkOrder((short)port));
            server.Write(((System.IO.MemoryStream)writer.BaseStream).ToArray());
            MeshUtils.RecycleBinaryWriter(writer);
        }

        private void WriteAgentConnect(ushort relayid, byte[] nodeid, IPEndPoint ep, bool tls)
        {
            byte flags = 0;
            if (tls) { flags += 2; }
            // Only IPv4 endpoints are sent, because the address is written as exactly 4 bytes;
            // IPv6 returns silently.
            if ((nodeid.Length != 32) || (ep.AddressFamily != AddressFamily.InterNetwork)) { return; }
            System.IO.BinaryWriter writer = MeshUtils.GetBinaryWriter();
            writer.Write(IPAddress.HostToNetworkOrder((short)ProtocolBlocks.TCPRELAY));
            // 47 bytes: header 8, node id 32, flags 1, IPv4 address 4, port 2. The port comes
            // before flags here, unlike CONNECT.
            writer.Write(IPAddress.HostToNetworkOrder((short)(8 + 35 + 4)));
            writer.Write(IPAddress.HostToNetworkOrder((short)relayid));
            writer.Write(IPAddress.HostToNetworkOrder((short)TcpRelayOperation.DIRECTCONNECT4));
            writer.Write(nodeid, 0, 32);
            writer.Write(ep.Address.GetAddressBytes(), 0, 4);
            writer.Write(IPAddress.HostToNetworkOrder((short)ep.Port));
            writer.Write(flags);
            server.Write(((System.IO.MemoryStream)writer.BaseStream).ToArray());
            MeshUtils.RecycleBinaryWriter(writer);
        }

        /// <summary>
        /// buffer at offset holds the operation code followed by its payload; len includes the
        /// 2-byte operation.
        /// </summary>
        internal void ProcessCommand(byte[] buffer, int offset, int len)
        {
            MeshInterface.TcpRelayOperation command = (MeshInterface.TcpRelayOperation)IPAddress.NetworkToHostOrder((short)BitConverter.ToUInt16(buffer, offset));
            switch (command)
            {
                case TcpRelayOperation.TRYING:
                    tryingconnect = true;
                    break;
                case TcpRelayOperation.CONNECT:
                    tryingconnect = true;
                    connected = true;
                    if (onConnectionStateChanged != null) { onConnectionStateChanged(this, MeshInterface.MeshTcpTunnelStream.TcpDisconnectCodes.Unknown); }
                    break;
                case TcpRelayOperation.DISCONNECT:
                case TcpRelayOperation.DISCONNECTBYREJECT:
                    MeshInterface.MeshTcpTunnelStream.TcpDisconnectCodes errorCode = MeshInterface.MeshTcpTunnelStream.TcpDisconnectCodes.Unknown;
                    // An error code is read only when exactly 2 payload bytes follow the
                    // operation; any other length reports Unknown.
                    if (len == 4) { errorCode = (MeshInterface.MeshTcpTunnelStream.TcpDisconnectCodes)IPAddress.NetworkToHostOrder((short)BitConverter.ToUInt16(buffer, (offset + 2))); }
                    tryingconnect = false;
                    connected = false;
                    // Removed before the callback, so a handler that calls Close finds no entry
                    // and sends nothing back.
                    server.TcpTunnels.Remove(relayid);
                    if (onConnectionStateChanged != null) { onConnectionStateChanged(this, errorCode); }
                    break;
                case TcpRelayOperation.DATA:
                    // Payload is copied out so handlers may keep it after the receive buffer is
                    // reused.
                    inbytes += (len - 2);
                    byte[] data = new byte[len - 2];
                    Array.Copy(buffer, offset + 2, data, 0, len - 2);
                    if (onData != null) { onData(this, data); }
                    break;
                case TcpRelayOperation.FLOWSTATE:
                    break;
            }
        }

    }    

}
