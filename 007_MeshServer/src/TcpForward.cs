using System;
using System.IO;
using System.Net;
using MeshInterface;
using MeshServersCommon;
using static MeshInterface.MeshTcpTunnelStream;

namespace MeshServer
{
    /// <summary>
    /// A console tunnel to a device that is connected to another swarm server. The tunnel is
    /// asked for on that server's admin port, through the LocalSwarmServer link to it, as a
    /// console would ask; the link carries it under fakeRelayid, and this forwarder passes the
    /// tunnel commands between the link and the console, which knows it as consoleBindingId.
    /// </summary>
    public class TcpForward
    {
        public MeshConsole console;
        public LocalSwarmServer server;
        public ushort consoleBindingId;
        public ushort fakeRelayid;
        /// <summary>
        /// 0: waiting for the link to the other server, 1: tunnel asked for, 2: tunnel connected
        /// (data passes), 3: closed.
        /// </summary>
        public int state = 0;
        private byte[] nodeid;
        private bool oob;
        private bool tls;
        private int port;
        private IPEndPoint directEndPoint = null;

        public static TcpForward CreateBinding(MeshConsole console, byte[] nodeid, bool oob, bool tls, int port, ushort consoleBindingId, ref TcpDisconnectCodes errorcode, ushort targetServer)
        {
            if ((console == null) || (nodeid == null) || (nodeid.Length != 32)) { errorcode = TcpDisconnectCodes.ExceptionError; return null; }
            TcpForward forward = new TcpForward(console, nodeid, consoleBindingId);
            forward.oob = oob;
            forward.tls = tls;
            forward.port = port;
            return forward.Bind(targetServer, ref errorcode);
        }

        public static TcpForward CreateDirectBinding(MeshConsole console, byte[] nodeid, IPEndPoint ep, bool tls, ushort consoleBindingId, ref TcpDisconnectCodes errorcode, ushort targetServer)
        {
            // The direct request carries an IPv4 address only
            if ((console == null) || (nodeid == null) || (nodeid.Length != 32) || (ep == null) || (ep.AddressFamily != System.Net.Sockets.AddressFamily.InterNetwork)) { errorcode = TcpDisconnectCodes.TargetNodeNotFound; return null; }
            TcpForward forward = new TcpForward(console, nodeid, consoleBindingId);
            forward.tls = tls;
            forward.port = ep.Port;
            forward.directEndPoint = ep;
            return forward.Bind(targetServer, ref errorcode);
        }

        private TcpForward(MeshConsole console, byte[] nodeid, ushort consoleBindingId)
        {
            this.console = console;
            this.nodeid = nodeid;
            this.consoleBindingId = consoleBindingId;
        }

        // Join the link to the target server, opening one for this user if there is none.
        private TcpForward Bind(ushort targetServer, ref TcpDisconnectCodes errorcode)
        {
            if ((CentralServer.Server == null) || (CentralServer.Server.ServerSettings.GetSwarmServer((int)targetServer) == null)) { errorcode = TcpDisconnectCodes.NoLeaderNodeFound; return null; }
            lock (CentralServer.SwarmServerAdminConnections)
            {
                server = (LocalSwarmServer)CentralServer.SwarmServerAdminConnections[targetServer];
                if ((server == null) || (server.Username != console.AuthUser))
                {
                    // A link for another user is left to its own tunnels; this user gets a new one.
                    server = new LocalSwarmServer(console.AuthUser, targetServer);
                    CentralServer.SwarmServerAdminConnections[targetServer] = server;
                }
                lock (server.TcpForwarders)
                {
                    do { fakeRelayid = server.nextTunnelId++; if (server.nextTunnelId == 0) { server.nextTunnelId = 1; } } while (server.TcpForwarders.ContainsKey(fakeRelayid));
                    console.ForwardConnections[consoleBindingId] = this;
                    server.AddForwarder(this);
                }
            }
            if (MeshLogger.Tracing) { MeshLogger.Trace(String.Format("TcpForward Created, Server={0}, User={1}, ConsoleID={2}, RelayID={3}", targetServer, console.AuthUser, consoleBindingId, fakeRelayid), SoftwareManager.EventSeverity.Console); }
            TryLaunch();
            return this;
        }

        // Ask the other server for the tunnel once the link to it is up.
        public void TryLaunch()
        {
            if ((state != 0) || (server == null) || (server.CurrentState != LocalSwarmServer.State.Connected)) return;
            state = 1;
            BinaryWriter bw = MeshUtils.GetBinaryWriter();
            bw.Write(IPAddress.HostToNetworkOrder((short)ProtocolBlocks.TCPRELAY));
            if (directEndPoint == null)
            {
                bw.Write(IPAddress.HostToNetworkOrder((short)43));
                bw.Write(IPAddress.HostToNetworkOrder((short)fakeRelayid));
                bw.Write(IPAddress.HostToNetworkOrder((short)TcpRelayOperation.CONNECT));
                bw.Write(nodeid, 0, 32);
                bw.Write((byte)((oob ? 1 : 0) + (tls ? 2 : 0)));
                bw.Write(IPAddress.HostToNetworkOrder((short)port));
            }
            else
            {
                bw.Write(IPAddress.HostToNetworkOrder((short)47));
                bw.Write(IPAddress.HostToNetworkOrder((short)fakeRelayid));
                bw.Write(IPAddress.HostToNetworkOrder((short)TcpRelayOperation.DIRECTCONNECT4));
                bw.Write(nodeid, 0, 32);
                bw.Write(directEndPoint.Address.GetAddressBytes(), 0, 4);
                bw.Write(IPAddress.HostToNetworkOrder((short)port));
                bw.Write((byte)(tls ? 2 : 0));
            }
            server.Write(bw);
        }

        // A tunnel command from the console, passed on to the other server.
        public void ConsoleOperation(MeshConsole console, ushort relayid, TcpRelayOperation command, byte[] buffer, int offset, int len)
        {
            if ((console != this.console) || (state == 3)) return;
            switch (command)
            {
                case TcpRelayOperation.DATA:
                    WriteServerData(fakeRelayid, buffer, offset, len);
                    break;
                case TcpRelayOperation.DISCONNECT:
                    Close(true, false, TcpDisconnectCodes.RemoteDisconnect);
                    break;
                default:
                    WriteServerCommand(fakeRelayid, command, buffer, offset, len);
                    break;
            }
        }

        // A tunnel command from the other server (operation, then its data), passed on to the console.
        public void ProcessSwarmCommand(byte[] buffer, int offset, int len)
        {
            if ((state == 3) || (len < 2)) return;
            TcpRelayOperation command = (TcpRelayOperation)IPAddress.NetworkToHostOrder((short)BitConverter.ToUInt16(buffer, offset));
            switch (command)
            {
                case TcpRelayOperation.CONNECT:
                    state = 2;
                    if (console.DirectCookie != null) { console.FlushPendingDirectWrites(); }
                    else { WriteConsoleCommand(command, buffer, offset + 2, len - 2); }
                    break;
                case TcpRelayOperation.DATA:
                    WriteConsoleData(buffer, offset + 2, len - 2);
                    break;
                case TcpRelayOperation.DISCONNECT:
                    TcpDisconnectCodes errorcode = TcpDisconnectCodes.RemoteDisconnect;
                    if (len >= 4) { errorcode = (TcpDisconnectCodes)IPAddress.NetworkToHostOrder((short)BitConverter.ToUInt16(buffer, offset + 2)); }
                    Close(false, true, errorcode);
                    break;
                default:
                    if (console.DirectCookie == null) { WriteConsoleCommand(command, buffer, offset + 2, len - 2); }
                    break;
            }
        }

        public void WriteServerData(ushort relayid, byte[] buffer, int offset, int len)
        {
            WriteServerCommand(relayid, TcpRelayOperation.DATA, buffer, offset, len);
        }

        private void WriteServerCommand(ushort relayid, TcpRelayOperation command, byte[] buffer, int offset, int len)
        {
            if (server == null) return;
            BinaryWriter bw = MeshUtils.GetBinaryWriter();
            bw.Write(IPAddress.HostToNetworkOrder((short)ProtocolBlocks.TCPRELAY));
            bw.Write(IPAddress.HostToNetworkOrder((short)(8 + len)));
            bw.Write(IPAddress.HostToNetworkOrder((short)relayid));
            bw.Write(IPAddress.HostToNetworkOrder((short)command));
            if (len > 0) { bw.Write(buffer, offset, len); }
            server.Write(bw);
        }

        private void WriteConsoleCommand(TcpRelayOperation command, byte[] buffer, int offset, int len)
        {
            BinaryWriter bw = MeshUtils.GetBinaryWriter();
            bw.Write(IPAddress.HostToNetworkOrder((short)ProtocolBlocks.TCPRELAY));
            bw.Write(IPAddress.HostToNetworkOrder((short)(8 + len)));
            bw.Write(IPAddress.HostToNetworkOrder((short)consoleBindingId));
            bw.Write(IPAddress.HostToNetworkOrder((short)command));
            if (len > 0) { bw.Write(buffer, offset, len); }
            console.Write(bw);
        }

        private void WriteConsoleData(byte[] buffer, int offset, int len)
        {
            if (len <= 0) return;
            if (console.DirectCookie != null)
            {
                // A cookie console gets the bare data
                BinaryWriter bw = MeshUtils.GetBinaryWriter();
                bw.Write(buffer, offset, len);
                console.WriteDirect(bw);
                return;
            }
            WriteConsoleCommand(TcpRelayOperation.DATA, buffer, offset, len);
        }

        // Close this tunnel, telling the other server and/or the console.
        public void Close(bool sendserverclose, bool sendconsoleclose, TcpDisconnectCodes errorcode)
        {
            if (state == 3) return;
            bool asked = (state != 0);
            state = 3;
            if (MeshLogger.Tracing) { MeshLogger.Trace(String.Format("TcpForward Close, ConsoleID={0}, RelayID={1}, SC={2}, CC={3}, ERR={4}", consoleBindingId, fakeRelayid, sendserverclose, sendconsoleclose, errorcode), SoftwareManager.EventSeverity.Console); }
            if (sendserverclose && asked)
            {
                byte[] code = BitConverter.GetBytes(IPAddress.HostToNetworkOrder((short)errorcode));
                WriteServerCommand(fakeRelayid, TcpRelayOperation.DISCONNECT, code, 0, 2);
            }
            if (sendconsoleclose)
            {
                if (console.DirectCookie != null) { console.Shutdown(TcpDisconnectCodes.RemoteDisconnect); }
                else
                {
                    byte[] code = BitConverter.GetBytes(IPAddress.HostToNetworkOrder((short)errorcode));
                    WriteConsoleCommand(TcpRelayOperation.DISCONNECT, code, 0, 2);
                }
            }
            if (server != null) { server.TcpForwarders.Remove(fakeRelayid); }
            console.ForwardConnections.Remove(consoleBindingId);
        }
    }
}
