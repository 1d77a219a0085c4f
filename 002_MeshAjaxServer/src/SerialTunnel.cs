/*
 * Relays a TCP connection to a node through a LocalSwarmServer using TCPRELAY frames. Each frame
 * holds big-endian 16-bit fields for type, total length, relay id and operation, followed by a
 * payload. A tunnel registers itself in server.TcpTunnels under a relay id at construction. Start
 * sends the connect request, and ProcessCommand takes the node's replies, updates tryingconnect
 * and connected, and raises onConnectionStateChanged or onData. Send works only after a CONNECT
 * reply, and Close or a remote DISCONNECT or ERROR unregisters the tunnel.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using MeshInterface;

namespace MeshAjaxServer
{
    public class SerialTunnel
    {
        LocalSwarmServer server = null;
        /// <summary>
        /// Shared by all tunnels and starting at 1; each constructor takes the next value as its
        /// relay id and TcpTunnels key.
        /// </summary>
        private static UInt16 NextRelayId = 1;
        public delegate void OnConnectionStateChangedHandler(SerialTunnel sender, MeshTcpTunnelStream.TcpDisconnectCodes errorCode, byte[] leader);
        /// <summary>
        /// Set by a TRYING or CONNECT reply; cleared by a disconnect, an error or Close.
        /// </summary>
        public bool tryingconnect = false;
        /// <summary>
        /// Becomes true only on the node's CONNECT reply, and Send refuses data until then.
        /// </summary>
        public bool connected = false;
        internal UInt16 relayid;
        /// <summary>
        /// inbytes sums received DATA payloads and outbytes sums the lengths passed to Send; frame
        /// headers are not counted.
        /// </summary>
        public Int32 inbytes = 0;
        public Int32 outbytes = 0;
        public byte[] targetnode;
        public UInt16 port;
        public bool oob;
        public bool tls;
        public event OnConnectionStateChangedHandler onConnectionStateChanged = null;
        public object tag = null;
        public object tag2 = null;

        public delegate void OnDataHandler(SerialTunnel sender, byte[] data);
        public event OnDataHandler onData = null;
        public object user = null;
        public IPEndPoint ep;
        public DateTime creation;

        /// <summary>
        /// Registers the tunnel before Start is called, so replies can already find it by relay id.
        /// </summary>
        public SerialTunnel(LocalSwarmServer server, byte[] nodeid, bool oob, bool tls, UInt16 port, object user)
        {
            this.server = server;
            this.relayid = NextRelayId++;
            this.targetnode = nodeid;
            this.oob = oob;
            this.tls = tls;
            this.port = port;
            this.user = user;
            this.creation = DateTime.Now;
            server.TcpTunnels.Add(relayid, this);
        }

        /// <summary>
        /// Endpoint form: oob stays false and port is not set; Start picks DIRECTCONNECT4 because
        /// ep is set.
        /// </summary>
        public SerialTunnel(LocalSwarmServer server, byte[] nodeid, IPEndPoint ep, bool tls, object user)
        {
            this.server = server;
            this.relayid = NextRelayId++;
            this.targetnode = nodeid;
            this.user = user;
            this.tls = tls;
            this.ep = ep;
            this.creation = DateTime.Now;
            server.TcpTunnels.Add(relayid, this);
        }

        public void Start()
        {
            // With no endpoint, the node's own port is used; with an endpoint, the DIRECTCONNECT4 form
            // relays to another IPv4 address through the node.
            if (ep == null)
            {
                WriteAgentConnect(this.relayid, this.targetnode, this.oob, this.tls, this.port);
            }
            else
            {
                WriteAgentConnect(this.relayid, this.targetnode, ep, this.tls);
            }
        }

        public void Close()
        {
            // Returns early once the tunnel is no longer registered, so Close and a remote Close
            // do not both notify listeners. Unregistered before the callback, so a Close called
            // from the handler returns early.
            if (server.TcpTunnels.ContainsKey(relayid) == false) return;
            tryingconnect = false;
            connected = false;
            // The node is told first, then the tunnel is unregistered and listeners get Unknown
            // with no leader.
            WriteAgentCommand(this.relayid, TcpRelayOperation.DISCONNECT);
            server.TcpTunnels.Remove(relayid);
            if (onConnectionStateChanged != null) onConnectionStateChanged(this, MeshTcpTunnelStream.TcpDisconnectCodes.Unknown, null);
        }

        public bool Send(byte[] buffer, int offset, int len)
        {
            // Returns false and sends nothing until the connection is up.
            if (connected == false) return false;
            // The frame's 16-bit length field counts its 8-byte header too, so a longer buffer goes
            // out as several DATA frames of at most 65527 bytes.
            int sent = 0;
            // Example: 70000 bytes go out as frames of 65527 and 4473 bytes; a length of zero
            // still sends one empty DATA frame.
            do { WriteAgentData(this.relayid, buffer, offset + sent, Math.Min(len - sent, 65527)); } while ((sent += 65527) < len);
            this.outbytes += len;
            return true;
        }

        private void WriteAgentCommand(UInt16 relayid, TcpRelayOperation command)
        {
            // Eight-byte frame: type, length 8, relay id and operation, each a big-endian 16-bit
            // value.
            BinaryWriter writer = MeshUtils.GetBinaryWriter();
            writer.Write((IPAddress.HostToNetworkOrder((short)ProtocolBlocks.TCPRELAY)));
            writer.Write((IPAddress.HostToNetworkOrder((short)8)));
            writer.Write((IPAddress.HostToNetworkOrder((short)relayid)));
            writer.Write((IPAddress.HostToNetworkOrder((short)command)));
            server.Write(writer);
        }

        private void WriteAgentData(UInt16 relayid, byte[] buffer, int offset, int len)
        {
            BinaryWriter writer = MeshUtils.GetBinaryWriter();
            writer.Write((IPAddress.HostToNetworkOrder((short)ProtocolBlocks.TCPRELAY)));
            // The length field is 16 bits, read as unsigned: with a 100-byte payload it is 108.
            // Send keeps a frame within 65535 bytes.
            writer.Write((IPAddress.HostToNetworkOrder((short)(8 + len))));
            writer.Write((IPAddress.HostToNetworkOrder((short)relayid)));
            writer.Write((IPAddress.HostToNetworkOrder((short)TcpRelayOperation.DATA)));
            writer.Write(buffer, offset, len);
            server.Write(writer);
        }

        private void WriteAgentConnect(UInt16 relayid, byte[] nodeid, bool oob, bool tls, UInt16 port)
        {
            // Flag bits are 1 for oob and 2 for tls, so both together give 3.
            byte flags = 0;
            if (oob == true) flags += 1;
            if (tls == true) flags += 2;
            // A node id that is not 32 bytes long sends nothing and reports nothing.
            if (nodeid.Length != 32) return;
            BinaryWriter writer = MeshUtils.GetBinaryWriter();
            writer.Write((IPAddress.HostToNetworkOrder((short)ProtocolBlocks.TCPRELAY)));
            // 43 = 8-byte header + 32-byte node id + 1 flag byte + 2-byte port.
            writer.Write((IPAddress.HostToNetworkOrder((short)43)));
            writer.Write((IPAddress.HostToNetworkOrder((short)relayid)));
            writer.Write((IPAddress.HostToNetworkOrder((short)TcpRelayOperation.CONNECT)));
            writer.Write(nodeid, 0, 32);
            writer.Write(flags);
            writer.Write((IPAddress.HostToNetworkOrder((short)port)));
            server.Write(writer);
        }

        private void WriteAgentConnect(UInt16 relayid, byte[] nodeid, IPEndPoint ep, bool tls)
        {
            byte flags = 0;
            if (tls == true) flags += 2;
            if (nodeid.Length != 32) return;
            // Only IPv4 endpoints are sent; any other address family returns without sending.
            if (ep.AddressFamily != AddressFamily.InterNetwork) return;
            BinaryWriter writer = MeshUtils.GetBinaryWriter();
            writer.Write((IPAddress.HostToNetworkOrder((short)ProtocolBlocks.TCPRELAY)));
            // 47 = 8-byte header + 32-byte node id + 4 address bytes + 2-byte port + 1 flag byte;
            // in this form the flag comes after the port.
            writer.Write((IPAddress.HostToNetworkOrder((short)47)));
            writer.Write((IPAddress.HostToNetworkOrder((short)relayid)));
            writer.Write((IPAddress.HostToNetworkOrder((short)TcpRelayOperation.DIRECTCONNECT4)));
            writer.Write(nodeid, 0, 32);
            writer.Write(ep.Address.GetAddressBytes(), 0, 4);
            writer.Write((IPAddress.HostToNetworkOrder((short)ep.Port)));
            writer.Write(flags);
            server.Write(writer);
        }

        /// <summary>
        /// The buffer at offset begins with the 16-bit big-endian operation, and len counts from
        /// there, so any payload starts at offset + 2.
        /// </summary>
        internal void ProcessCommand(byte[] buffer, int offset, int len)
        {
            TcpRelayOperation command = (TcpRelayOperation)IPAddress.NetworkToHostOrder((short)BitConverter.ToUInt16(buffer, offset));
            switch (command)
            {
                case TcpRelayOperation.TRYING:
                    this.tryingconnect = true;
                    break;
                case TcpRelayOperation.CONNECT:
                    // A reply of at least 34 bytes carries a 32-byte leader right after the
                    // operation, and it is passed to listeners.
                    byte[] connectedLeader = null; if (len >= 34) { connectedLeader = new byte[32]; Array.Copy(buffer, offset + 2, connectedLeader, 0, 32); }
                    this.tryingconnect = true;
                    this.connected = true;
                    // A successful connect is reported with Unknown as its code.
                    if (onConnectionStateChanged != null) onConnectionStateChanged(this, MeshTcpTunnelStream.TcpDisconnectCodes.Unknown, connectedLeader);
                    break;
                case TcpRelayOperation.DISCONNECT:
                case TcpRelayOperation.ERROR:
                    byte[] closeLeader = null;
                    MeshTcpTunnelStream.TcpDisconnectCodes closeError = MeshTcpTunnelStream.TcpDisconnectCodes.Unknown;
                    // The error code and leader are optional; shorter messages report Unknown (no error) with
                    // no leader.
                    if (len >= 4) { closeError = (MeshTcpTunnelStream.TcpDisconnectCodes)IPAddress.NetworkToHostOrder((short)BitConverter.ToUInt16(buffer, offset + 2)); }
                    if (len >= 36) { closeLeader = new byte[32]; Array.Copy(buffer, offset + 4, closeLeader, 0, 32); }
                    this.tryingconnect = false;
                    this.connected = false;
                    // Unregistering here makes a later Close return early, so listeners hear of
                    // the disconnect once.
                    server.TcpTunnels.Remove(relayid);
                    if (onConnectionStateChanged != null) onConnectionStateChanged(this, closeError, closeLeader);
                    break;
                case TcpRelayOperation.DATA:
                    // The payload is len - 2 bytes (for example, len 102 gives 100 bytes), copied
                    // into a new array for the handler.
                    this.inbytes += (len - 2);
                    byte[] data = new byte[len - 2];
                    Array.Copy(buffer, offset + 2, data, 0, len - 2);
                    if (onData != null) { onData(this, data); }
                    break;
                // Flow control messages are accepted and ignored.
                case TcpRelayOperation.FLOWSET:
                case TcpRelayOperation.FLOWADD:
                    break;

            }
        }
    }
}
