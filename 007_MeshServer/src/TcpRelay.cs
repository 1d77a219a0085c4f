using System;
using System.IO;
using System.Threading;
using System.Collections;
using System.Security.Cryptography.X509Certificates;
using System.Net;
using System.Net.Sockets;
using System.Net.Security;
using System.Diagnostics;
using MeshServersCommon;
using MeshServersCommon.code;

namespace MeshServer
{
    public class TcpRelay : Stream
    {
        public MeshAgent agent = null;
        public MeshAmt amt = null;
        public TcpClient swarmdirect = null;

        public MeshConsole console = null;
        public bool connected = false;
        public bool tryingconnect = false;
        public int amtChannel = 0;
        public int amtCredits = 0;
        public int amtAgentCreditsPending = 0;
        public int bytesToAgent = 0;
        public int bytesFromAgent = 0;
        public static int MESH_TCPRELAY_SOCKETCOUNT = 10;
        public static object TcpRelayMasterLock = new object();

        public IPEndPoint endpoint;
        public ushort consoleBindingId = 65535;
        public ushort agentBindingId = 65535;
        public string targetNodeId = null;
        private bool performssl = false;

        private int AgentFlowControl = int.MinValue;
        private int AgentFlowControlEx = int.MinValue;
        private int ConsoleFlowControl = int.MinValue;
        private int ConsoleFlowControlEx = int.MinValue;
        private object FlowControlLock = new object();

        public static int CiraWindow = 32768;
        private MemoryStream pendingconnection = new MemoryStream();
        public static TcpRelay CreateBinding(MeshConsole console, string nodeidhex, bool oob, bool tls, int port, ushort consoleBindingId, out MeshInterface.MeshTcpTunnelStream.TcpDisconnectCodes errorcode)
        {
            errorcode = 0;
            TcpRelay tunnel = null;
            MeshAgent nodeagent = null;
            IPEndPoint relayep = null;
            ushort bindid = 65535;

            if (MeshLogger.Tracing)
            {
                if (nodeidhex != null) { MeshServersCommon.MeshLogger.Trace("Message:Attempting tunnel: " + nodeidhex.Substring(0, 8) + ", " + port + ", oob:" + oob + ", cBind:" + consoleBindingId, SoftwareManager.EventSeverity.Information); }
                if (nodeidhex != null) { MeshServersCommon.MeshLogger.Trace("Message:CreateBinding[0](consoleid=" + console.consoleidhex + ", nodeid=" + nodeidhex + ", oob=" + oob + ", tls=" + tls + ", port=" + port + ", consoleBindingId=" + consoleBindingId + ")", SoftwareManager.EventSeverity.Information); }
            }

            if (console == null || nodeidhex == null)
            {
                errorcode = MeshInterface.MeshTcpTunnelStream.TcpDisconnectCodes.ExceptionError;
                if (console != null && MeshLogger.Tracing) { MeshServersCommon.MeshLogger.Trace("Message:CreateBinding[1](consoleid=" + console.consoleidhex + ", nodeid=" + nodeidhex + ", oob=" + oob + ", tls=" + tls + ", port=" + port + ", consoleBindingId=" + consoleBindingId + ") = ExceptionError", SoftwareManager.EventSeverity.Information); }
                return null;
            }
            byte[] nodeid = MeshInterface.MeshUtils.HexToBytes(nodeidhex);

            lock (MeshServer.TcpRelay.TcpRelayMasterLock)
            {
                // Look for connection from agent on CIRA first. This is much faster then Intel AMT CIRA.
                if (oob || ((port >= 16992) && (port <= 16995)))
                {
                    // See of the node is Intel AMT connected.
                    MeshAmt amt;
                    lock (CentralServer.Server.amtnodes) { amt = (CentralServer.Server.amtnodes.ContainsKey(nodeidhex) ? ((MeshAmt)CentralServer.Server.amtnodes[nodeidhex]) : null); }
                    if ((amt != null) && (amt.BoundPorts.Contains(port)))
                    {
                        tunnel = new TcpRelay(amt, console);
                        tunnel.agentBindingId = bindid = amt.GetNextBindId();
                        tunnel.consoleBindingId = consoleBindingId;
                        tunnel.endpoint = relayep = new IPEndPoint(IPAddress.Loopback, port);
                        tunnel.performssl = tls;
                        tunnel.targetNodeId = nodeidhex;
                        if (amt.RelayConnections == null) { amt.RelayConnections = Hashtable.Synchronized(new Hashtable()); }
                        amt.RelayConnections[tunnel.agentBindingId] = tunnel;
                        console.RelayConnections[tunnel.consoleBindingId] = tunnel;
                        if (MeshLogger.Tracing) { MeshServersCommon.MeshLogger.Trace("Message:TcpRelay/CreateBinding: Using CIRA tunnel, AgentID=" + tunnel.agentBindingId + ", ConsoleID=" + tunnel.consoleBindingId + ", TLS=" + tunnel.performssl + ", Target=" + tunnel.targetNodeId, SoftwareManager.EventSeverity.Information); }
                        tunnel.WriteAgentConnect(tunnel.agentBindingId, relayep);
                        tunnel.tryingconnect = true;
                        tunnel.WriteConsoleCommand(tunnel.consoleBindingId, MeshInterface.TcpRelayOperation.TRYING);
                        if (MeshLogger.Tracing) { MeshServersCommon.MeshLogger.Trace("Message:CreateBinding[2](consoleid=" + console.consoleidhex + ", nodeid=" + nodeidhex + ", oob=" + oob + ", tls=" + tls + ", port=" + port + ", consoleBindingId=" + consoleBindingId + ") = CIRA TcpRelay", SoftwareManager.EventSeverity.Information); }
                        return tunnel;
                    }
                    else if (((CentralServer.Server.ServerSettings as MeshServersCommon.code.ServerSettings.SwarmServerPublicSettings).SwarmServer.Count) > 0)
                    {
                        // We are a swarm server, check if the agent is pointed to another swarm server that could be connected
                        long link = MeshServersCommon.MeshDatabase.GetAmtLink(nodeid, port);
                        if (link != 0)
                        {
                            if (MeshLogger.Tracing) { MeshServersCommon.MeshLogger.Trace("Message:CreateBinding[3](consoleid=" + console.consoleidhex + ", nodeid=" + nodeidhex + ", oob=" + oob + ", tls=" + tls + ", port=" + port + ", consoleBindingId=" + consoleBindingId + ") = NULL", SoftwareManager.EventSeverity.Information); }
                            return null;
                        }
                    }


                    // Look for nodes that are currently connected point-to-point (Intel AMT Host-based)
                    lock (CentralServer.Server.amtnodes) { amt = (CentralServer.Server.amtdirectnodes.ContainsKey(nodeidhex) ? ((MeshAmt)CentralServer.Server.amtdirectnodes[nodeidhex]) : null); }
                    if (amt != null)
                    {
                        if (amt.BoundPorts.Contains(port))
                        {
                            tunnel = new TcpRelay(amt, console);
                            tunnel.agentBindingId = bindid = amt.GetNextBindId();
                            tunnel.consoleBindingId = consoleBindingId;
                            tunnel.endpoint = relayep = new IPEndPoint(IPAddress.Loopback, port);
                            tunnel.performssl = tls;
                            tunnel.targetNodeId = nodeidhex;
                            if (amt.RelayConnections == null) { amt.RelayConnections = Hashtable.Synchronized(new Hashtable()); }
                            amt.RelayConnections[tunnel.agentBindingId] = tunnel;
                            console.RelayConnections[tunnel.consoleBindingId] = tunnel;
                            if (MeshLogger.Tracing) { MeshServersCommon.MeshLogger.Trace("Message:TcpRelay/CreateBinding: Using Reverse-CIRA direct connection, AgentID=" + tunnel.agentBindingId + ", ConsoleID=" + tunnel.consoleBindingId + ", TLS=" + tunnel.performssl + ", Target=" + tunnel.targetNodeId, SoftwareManager.EventSeverity.Information); }
                            tunnel.WriteAgentConnect(tunnel.agentBindingId, relayep);
                            tunnel.tryingconnect = true;
                            tunnel.WriteConsoleCommand(tunnel.consoleBindingId, MeshInterface.TcpRelayOperation.TRYING);
                            if (MeshLogger.Tracing) { MeshServersCommon.MeshLogger.Trace("Message:CreateBinding[3](consoleid=" + console.consoleidhex + ", nodeid=" + nodeidhex + ", oob=" + oob + ", tls=" + tls + ", port=" + port + ", consoleBindingId=" + consoleBindingId + ") = DIRECT CIRA TcpRelay", SoftwareManager.EventSeverity.Information); }
                            return tunnel;
                        }
                    }
                }

                // Search for the endpoint amongst agents directly connected.
                MeshAgent agent;
                lock (CentralServer.Server.agents) { agent = (MeshAgent)CentralServer.Server.agents[nodeidhex]; }
                if (agent != null)
                {
                    if (agent.SwarmDirectRouting == true) // Do SwarmDirectRouting if enabled on the agent
                    {
                        if ((CentralServer.Server.ServerSettings.SwarmDirectRouting == 1) || ((oob == true) && (CentralServer.Server.ServerSettings.SwarmDirectRouting == 2) && (agent.GetEndPoint().Address.AddressFamily == AddressFamily.InterNetwork))) // Client based routing
                        {
                            relayep = new IPEndPoint(agent.GetEndPoint().Address, port);
                            tunnel = new TcpRelay(relayep, console);
                            tunnel.consoleBindingId = consoleBindingId;
                            tunnel.performssl = tls;
                            tunnel.targetNodeId = nodeidhex;
                            tunnel.agentBindingId = 1;
                            console.RelayConnections[tunnel.consoleBindingId] = tunnel;
                            if (MeshLogger.Tracing) { MeshServersCommon.MeshLogger.Trace("Message:TcpRelay/CreateBinding: Creating direct tunnel, AgentID=" + tunnel.agentBindingId + ", ConsoleID=" + tunnel.consoleBindingId + ", TLS=" + tunnel.performssl + ", Target=" + tunnel.targetNodeId, SoftwareManager.EventSeverity.Information); }
                            tunnel.WriteConsoleCommand(tunnel.consoleBindingId, MeshInterface.TcpRelayOperation.TRYING);
                            tunnel.LaunchSwarmDirect();
                            tunnel.tryingconnect = true;
                            if (MeshLogger.Tracing) { MeshServersCommon.MeshLogger.Trace("Message:CreateBinding[4](consoleid=" + console.consoleidhex + ", nodeid=" + nodeidhex + ", oob=" + oob + ", tls=" + tls + ", port=" + port + ", consoleBindingId=" + consoleBindingId + ") = DIRECT TcpRelay", SoftwareManager.EventSeverity.Information); }
                            return tunnel;
                        }
                    }
                }

                // If this is Intel AMT, a specific agent must be chosen. Check the agent.
                if ((agent != null) && (oob == false))
                {
                    // See if the agent has tunnels available
                    for (bindid = 0; bindid < MESH_TCPRELAY_SOCKETCOUNT; bindid++)
                    {
                        TimeSpan ts = DateTime.Now.Subtract(agent.RelayConnectionsCooldown[bindid]);
                        if ((ts.TotalMilliseconds > 0) && ((agent.RelayConnections == null) || (agent.RelayConnections[bindid] == null))) { break; }
                    }

                    // Looks like we can connect thru this agent
                    if (bindid < MESH_TCPRELAY_SOCKETCOUNT)
                    {
                        nodeagent = agent;
                        relayep = new IPEndPoint(IPAddress.Loopback, port);
                    }
                }

                // If we don't have an agent, search the network for one. Relay is untrusted and we only target connections to specific nodes. 
                if (nodeagent == null)
                {
                    // Find the set of all relays to this device and get a connection on one of those relay servers.
                    ushort thisbindid = 65535;
                    Hashtable agents = MeshDatabase.DB.GetLeadersForIPv4Target(console.AuthUserId, console.AuthUser, nodeid, MeshServersCommon.DBCore.ServerId);
                    if ((agents == null) || (agents.Count == 0)) { errorcode = MeshInterface.MeshTcpTunnelStream.TcpDisconnectCodes.NoLeaderNodeFound; if (MeshLogger.Tracing) { MeshServersCommon.MeshLogger.Trace("Message:CreateBinding[5](consoleid=" + console.consoleidhex + ", nodeid=" + nodeidhex + ", oob=" + oob + ", tls=" + tls + ", port=" + port + ", consoleBindingId=" + consoleBindingId + ") = NoLeaderNodeFound", SoftwareManager.EventSeverity.Information); } return null; }
                    foreach (string nodeidkey in agents.Keys)
                    {
                        agent = (MeshAgent)CentralServer.Server.agents[nodeidkey];
                        if (agent != null)
                        {
                            IPAddress ipaddr = (IPAddress)agents[nodeidkey];
                            for (thisbindid = 0; thisbindid < MESH_TCPRELAY_SOCKETCOUNT; thisbindid++)
                            {
                                if ((DateTime.Now.Subtract(agent.RelayConnectionsCooldown[thisbindid]).TotalMilliseconds > 0) && ((agent.RelayConnections == null) || (agent.RelayConnections[thisbindid] == null))) { break; }
                            }
                            if (thisbindid < MESH_TCPRELAY_SOCKETCOUNT) { nodeagent = agent; relayep = new IPEndPoint(ipaddr, port); bindid = thisbindid; break; }
                        }
                    }
                }

                // Make sure we were able to find an agent
                if (nodeagent == null)
                {
                    if (MeshLogger.Tracing) { MeshServersCommon.MeshLogger.Trace("Message:CreateBinding[6](consoleid=" + console.consoleidhex + ", nodeid=" + nodeidhex + ", oob=" + oob + ", tls=" + tls + ", port=" + port + ", consoleBindingId=" + consoleBindingId + ") = NoLeaderNodeFound", SoftwareManager.EventSeverity.Information); }
                    errorcode = MeshInterface.MeshTcpTunnelStream.TcpDisconnectCodes.NoLeaderNodeFound;
                    return null;
                }

                // Check if we have enough available sockets to connect with
                if (bindid >= MESH_TCPRELAY_SOCKETCOUNT)
                {
                    if (MeshLogger.Tracing) { MeshServersCommon.MeshLogger.Trace("Message:CreateBinding[7](consoleid=" + console.consoleidhex + ", nodeid=" + nodeidhex + ", oob=" + oob + ", tls=" + tls + ", port=" + port + ", consoleBindingId=" + consoleBindingId + ") = MaxSocketsReached", SoftwareManager.EventSeverity.Information); }
                    errorcode = MeshInterface.MeshTcpTunnelStream.TcpDisconnectCodes.MaxSocketsReached;
                    return null;
                }

                if (relayep == null)
                {
                    if (MeshLogger.Tracing) { MeshServersCommon.MeshLogger.Trace("Message:CreateBinding[8](consoleid=" + console.consoleidhex + ", nodeid=" + nodeidhex + ", oob=" + oob + ", tls=" + tls + ", port=" + port + ", consoleBindingId=" + consoleBindingId + ") = TargetNodeNotFound", SoftwareManager.EventSeverity.Information); }
                    errorcode = MeshInterface.MeshTcpTunnelStream.TcpDisconnectCodes.TargetNodeNotFound;
                    return null;
                }

                tunnel = new TcpRelay(nodeagent, console);
                tunnel.agentBindingId = bindid;
                tunnel.consoleBindingId = consoleBindingId;
                tunnel.endpoint = relayep;
                tunnel.performssl = tls;
                tunnel.targetNodeId = nodeidhex;
                if (nodeagent.RelayConnections == null) { nodeagent.RelayConnections = Hashtable.Synchronized(new Hashtable()); }
                nodeagent.RelayConnections[tunnel.agentBindingId] = tunnel;
                console.RelayConnections[tunnel.consoleBindingId] = tunnel;
                if (MeshLogger.Tracing) { MeshServersCommon.MeshLogger.Trace("Message:TcpRelay/CreateBinding: Creating tunnel, AgentID=" + tunnel.agentBindingId + ", ConsoleID=" + tunnel.consoleBindingId + ", TLS=" + tunnel.performssl + ", Target=" + tunnel.targetNodeId, SoftwareManager.EventSeverity.Information); }
                tunnel.WriteAgentConnect(tunnel.agentBindingId, relayep);
                tunnel.tryingconnect = true;
                tunnel.WriteConsoleCommand(tunnel.consoleBindingId, MeshInterface.TcpRelayOperation.TRYING);
                if (MeshLogger.Tracing) { MeshServersCommon.MeshLogger.Trace("Message:CreateBinding[9](consoleid=" + console.consoleidhex + ", nodeid=" + nodeidhex + ", oob=" + oob + ", tls=" + tls + ", port=" + port + ", consoleBindingId=" + consoleBindingId + ") = TcpRelay", SoftwareManager.EventSeverity.Information); }
                return tunnel;
            }
        }

        public static TcpRelay CreateDirectBinding(MeshConsole console, string nodeid, IPEndPoint ep, bool tls, ushort consoleBindingId, out MeshInterface.MeshTcpTunnelStream.TcpDisconnectCodes errorcode)
        {
            errorcode = 0;
            ushort bindid = 65535;
            TcpRelay tunnel = null;

            if ((ep != null) && (MeshLogger.Tracing))
            {
                if (nodeid != null) { MeshServersCommon.MeshLogger.Trace("Message:Attempting direct tunnel: " + nodeid.Substring(0, 8) + ", " + ep.ToString() + ", cBind:" + consoleBindingId + ", User:" + console.AuthUser, SoftwareManager.EventSeverity.Information); }
                if (nodeid != null) { MeshServersCommon.MeshLogger.Trace("Message:CreateBinding[0](consoleid=" + console.consoleidhex + ", nodeid=" + nodeid + ", ep=" + ep.ToString() + ", tls=" + tls + ", consoleBindingId=" + consoleBindingId + ") = " + errorcode.ToString(), SoftwareManager.EventSeverity.Information); }
            }

            lock (MeshServer.TcpRelay.TcpRelayMasterLock)
            {
                // Search for the endpoint amongst agents directly connected.
                MeshAgent agent = null;
                agent = (MeshAgent)CentralServer.Server.agents[nodeid];
                if (agent != null)
                {
                    // See if the agent has tunnels available
                    for (bindid = 0; bindid < MESH_TCPRELAY_SOCKETCOUNT; bindid++)
                    {
                        TimeSpan ts = DateTime.Now.Subtract(agent.RelayConnectionsCooldown[bindid]);
                        if ((ts.TotalMilliseconds > 0) && ((agent.RelayConnections == null) || (agent.RelayConnections[bindid] == null))) { break; }
                    }
                    if (bindid == MESH_TCPRELAY_SOCKETCOUNT) { agent = null; }
                }

                if ((agent == null) || (bindid >= MESH_TCPRELAY_SOCKETCOUNT) || (ep == null))
                {
                    if (agent == null) { errorcode = MeshInterface.MeshTcpTunnelStream.TcpDisconnectCodes.TargetNodeNotFound; }
                    else if (bindid >= MESH_TCPRELAY_SOCKETCOUNT) { errorcode = MeshInterface.MeshTcpTunnelStream.TcpDisconnectCodes.MaxSocketsReached; }
                    else if (ep == null) { errorcode = MeshInterface.MeshTcpTunnelStream.TcpDisconnectCodes.TargetNodeNotFound; }
                    if ((ep != null) && (MeshLogger.Tracing)) { MeshServersCommon.MeshLogger.Trace("Message:CreateBinding[1](consoleid=" + console.consoleidhex + ", nodeid=" + nodeid + ", ep=" + ep.ToString() + ", tls=" + tls + ", consoleBindingId=" + consoleBindingId + ") = " + errorcode.ToString(), SoftwareManager.EventSeverity.Information); }
                    return null;
                }

                tunnel = new TcpRelay(agent, console);
                tunnel.agentBindingId = bindid;
                tunnel.consoleBindingId = consoleBindingId;
                tunnel.endpoint = ep;
                tunnel.performssl = tls;
                if (agent.RelayConnections == null) { agent.RelayConnections = Hashtable.Synchronized(new Hashtable()); }
                agent.RelayConnections[tunnel.agentBindingId] = tunnel;
                console.RelayConnections[tunnel.consoleBindingId] = tunnel;
                if (MeshLogger.Tracing) { MeshServersCommon.MeshLogger.Trace("Message:TcpRelay/CreateDirectBinding: Creating tunnel, AgentID=" + tunnel.agentBindingId + ", ConsoleID=" + tunnel.consoleBindingId + ", TLS=" + tunnel.performssl + ", Target=" + tunnel.targetNodeId, SoftwareManager.EventSeverity.Information); }
                tunnel.WriteAgentConnect(tunnel.agentBindingId, ep);
                tunnel.tryingconnect = true;
                tunnel.WriteConsoleCommand(tunnel.consoleBindingId, MeshInterface.TcpRelayOperation.TRYING);
                if (MeshLogger.Tracing) { MeshServersCommon.MeshLogger.Trace("Message:CreateBinding[2](consoleid=" + console.consoleidhex + ", nodeid=" + nodeid + ", ep=" + ep.ToString() + ", tls=" + tls + ", consoleBindingId=" + consoleBindingId + ") = TcpRelay", SoftwareManager.EventSeverity.Information); }
                return tunnel;
            }
        }


        public TcpRelay(MeshAgent agent, MeshConsole console)
        {
            this.agent = agent;
            this.console = console;
        }
        public TcpRelay(MeshAmt amt, MeshConsole console)
        {
            this.amt = amt;
            this.console = console;
        }
        public TcpRelay(IPEndPoint swarmdirect, MeshConsole console)
        {
            this.endpoint = swarmdirect;
            this.console = console;
        }
        public void AgentOperation(MeshAgent agent, ushort relayid, MeshInterface.TcpRelayOperation command, byte[] buffer, int offset, int len)
        {
            if ((agent != this.agent) || (console == null)) return;
            switch (command)
            {
                case MeshInterface.TcpRelayOperation.CONNECT:
                    {
                        tryingconnect = true;
                        if (performssl == false)
                        {
                            connected = true;
                            if (MeshLogger.Tracing) { MeshServersCommon.MeshLogger.Trace("essage:TcpRelay/AOP: CONNECT, ID=" + relayid + ", LEN=" + len, SoftwareManager.EventSeverity.Information); }
                            WriteConsoleCommand(consoleBindingId, MeshInterface.TcpRelayOperation.CONNECT);
                            lock (pendingconnection)
                            {
                                if (pendingconnection.Length > 0)
                                {
                                    // Send any pending data
                                    WriteAgentData(relayid, pendingconnection.GetBuffer(), 0, (int)pendingconnection.Length);
                                    pendingconnection.SetLength(0);
                                }
                            }
                        }
                        else
                        {
                            if (MeshLogger.Tracing) { MeshServersCommon.MeshLogger.Trace("Message:TcpRelay/AOP: SSL/CONNECT, ID=" + relayid + ", LEN=" + len, SoftwareManager.EventSeverity.Information); }
                            lock (transitbuffer) { transitbuffer.SetLength(0); }
                            sslstream = new SslStream(this, false, new RemoteCertificateValidationCallback(RemoteCertificateValidationCallback), new LocalCertificateSelectionCallback(LocalCertificateSelectionCallback));
                            sslstream.BeginAuthenticateAsClient((++tlscounter).ToString(), null, MeshInterface.MeshUtils.GetSupportedSslProtocolType(false), false, OnAuthenticateAsClient, this);
                        }
                    }
                    break;
                case MeshInterface.TcpRelayOperation.DISCONNECT:
                    {
                        if (MeshLogger.Tracing) { MeshServersCommon.MeshLogger.Trace("Message:TcpRelay/AOP: DISCONNECT, ID=" + relayid + ", LEN=" + len, SoftwareManager.EventSeverity.Information); }
                        if (len < 10) { Close(false, true, MeshInterface.MeshTcpTunnelStream.TcpDisconnectCodes.RemoteDisconnect, agent == null); }
                        else { if (BitConverter.ToInt64(buffer, offset + 2) == disconnectToken) { Close(false, true, MeshInterface.MeshTcpTunnelStream.TcpDisconnectCodes.RemoteDisconnect, false); } }
                    }
                    break;
                case MeshInterface.TcpRelayOperation.DISCONNECTBYREJECT:
                    {
                        if (MeshLogger.Tracing) { MeshServersCommon.MeshLogger.Trace("Message:TcpRelay/AOP: DISCONNECT BY USER REJECT OR TIMEOUT FOR IN-BAND KVM USER CONSENT, ID=" + relayid + ", LEN=" + len, SoftwareManager.EventSeverity.Information); }
                        MeshServersCommon.MeshDatabase.LogNodeEvent(agent.NodeId, "The remote endpoint closed the in-band KVM connection due to the user rejecting the connection or not responding in time.", MeshServersCommon.MeshDatabase.LogEventSource.SwarmServer, Guid.Empty, MeshServersCommon.MeshDatabase.LogEventAction.UserConsentCancel, 0, null, null);
                        if (len < 10) { Close(false, true, MeshInterface.MeshTcpTunnelStream.TcpDisconnectCodes.RemoteDisconnect, agent == null); }
                        else { if (BitConverter.ToInt64(buffer, offset + 2) == disconnectToken) { Close(false, true, MeshInterface.MeshTcpTunnelStream.TcpDisconnectCodes.RemoteDisconnect, false); } }
                    }
                    break;
                case MeshInterface.TcpRelayOperation.DATA:
                    {
                        bytesFromAgent += len;
                        if (AgentFlowControlEx != int.MinValue) { lock (FlowControlLock) { AgentFlowControlEx -= len; } }
                        if (MeshLogger.Tracing) { MeshServersCommon.MeshLogger.Trace("Message:TcpRelay/AOP: DATA, ID=" + relayid + ", LEN=" + len + ", AFLOWX=" + AgentFlowControlEx, SoftwareManager.EventSeverity.Information); }
                        WriteConsoleData(consoleBindingId, buffer, offset, len);
                    }
                    break;
                case MeshInterface.TcpRelayOperation.FLOWSET:
                    {
                        if (MeshLogger.Tracing) { MeshServersCommon.MeshLogger.Trace("Message:TcpRelay/AOP: FLOWSET, ID=" + relayid + ", LEN=" + len, SoftwareManager.EventSeverity.Information); }
                        WriteConsoleCommand(consoleBindingId, command, buffer, offset, len);
                    }
                    break;
                case MeshInterface.TcpRelayOperation.FLOWSTATE:
                    {
                        if ((len >= 4) && (sslstream != null))
                        {
                            lock (FlowControlLock) { ConsoleFlowControl = AgentFlowControlEx = IPAddress.NetworkToHostOrder(BitConverter.ToInt32(buffer, offset)); }
                            if (MeshLogger.Tracing) { MeshServersCommon.MeshLogger.Trace("Message:TcpRelay/AOP: SSL/FLOWSTATE, ID=" + relayid + ", LEN=" + len + ", CFLOW=" + ConsoleFlowControl, SoftwareManager.EventSeverity.Information); }
                        }
                        else
                        {
                            if (MeshLogger.Tracing) { MeshServersCommon.MeshLogger.Trace("Message:TcpRelay/AOP: FLOWSTATE, ID=" + relayid + ", LEN=" + len, SoftwareManager.EventSeverity.Information); }
                        }
                        WriteConsoleCommand(consoleBindingId, command, buffer, offset, len);
                    }
                    break;
                case MeshInterface.TcpRelayOperation.FLOWADD:
                    {
                        if (sslstream == null)
                        {
                            if (MeshLogger.Tracing) { MeshServersCommon.MeshLogger.Trace("Message:TcpRelay/AOP: FLOWADD, ID=" + relayid + ", LEN=" + len, SoftwareManager.EventSeverity.Information); }
                            WriteConsoleCommand(consoleBindingId, command, buffer, offset, len);
                        }
                        else
                        {
                            if (len >= 4)
                            {
                                lock (FlowControlLock)
                                {
                                    if (AgentFlowControl != int.MinValue) { AgentFlowControl += IPAddress.NetworkToHostOrder(BitConverter.ToInt32(buffer, offset)); }
                                }
                                if (MeshLogger.Tracing) { MeshServersCommon.MeshLogger.Trace("Message:TcpRelay/AOP: SSL/FLOWADD, ID=" + relayid + ", LEN=" + len + ", AFLOW=" + AgentFlowControl, SoftwareManager.EventSeverity.Information); }
                                SendCreditsToConsole();
                            }
                        }
                    }
                    break;
            }
        }

        public void ConsoleOperation(MeshConsole console, ushort relayid, MeshInterface.TcpRelayOperation command, byte[] buffer, int offset, int len)
        {
            if ((console != this.console) || ((agent == null) && (amt == null) && (swarmdirect == null))) return;
            switch (command)
            {
                case MeshInterface.TcpRelayOperation.CONNECT:
                    {
                        if (MeshLogger.Tracing) { MeshServersCommon.MeshLogger.Trace("Message:TcpRelay/COP: CONNECT, ID=" + relayid + ", LEN=" + len, SoftwareManager.EventSeverity.Information); }
                        break;
                    }
                case MeshInterface.TcpRelayOperation.DISCONNECT:
                    {
                        if (MeshLogger.Tracing) { MeshServersCommon.MeshLogger.Trace("Message:TcpRelay/COP: DISCONNECT, ID=" + relayid + ", LEN=" + len, SoftwareManager.EventSeverity.Information); }
                        Close(true, false, MeshInterface.MeshTcpTunnelStream.TcpDisconnectCodes.RemoteDisconnect);
                        break;
                    }
                case MeshInterface.TcpRelayOperation.DATA:
                    {
                        bytesToAgent += len;
                        if (ConsoleFlowControlEx != int.MinValue) { lock (FlowControlLock) { ConsoleFlowControlEx -= len; } }
                        if (MeshLogger.Tracing) { MeshServersCommon.MeshLogger.Trace("Message:TcpRelay/COP: DATA, ID=" + relayid + ", LEN=" + len + ", CFLOWX=" + ConsoleFlowControlEx, SoftwareManager.EventSeverity.Information); }
                        WriteAgentData(agentBindingId, buffer, offset, len);
                        break;
                    }
                case MeshInterface.TcpRelayOperation.FLOWSET:
                    {
                        if (MeshLogger.Tracing) { MeshServersCommon.MeshLogger.Trace("Message:TcpRelay/COP: FLOWSET, ID=" + relayid + ", LEN=" + len, SoftwareManager.EventSeverity.Information); }
                        WriteAgentCommand(agentBindingId, command, buffer, offset, len);
                        break;
                    }
                case MeshInterface.TcpRelayOperation.FLOWSTATE:
                    {
                        if ((len >= 4) && (sslstream != null))
                        {
                            lock (FlowControlLock) { AgentFlowControl = ConsoleFlowControlEx = IPAddress.NetworkToHostOrder(BitConverter.ToInt32(buffer, offset)); }
                            if (MeshLogger.Tracing) { MeshServersCommon.MeshLogger.Trace("Message:TcpRelay/COP: SSL/FLOWSTATE, ID=" + relayid + ", LEN=" + len + ", AFLOW=" + AgentFlowControl, SoftwareManager.EventSeverity.Information); }
                        }
                        else
                        {
                            if (MeshLogger.Tracing) { MeshServersCommon.MeshLogger.Trace("Message:TcpRelay/COP: FLOWSTATE, ID=" + relayid + ", LEN=" + len, SoftwareManager.EventSeverity.Information); }
                        }
                        WriteAgentCommand(agentBindingId, command, buffer, offset, len);
                        break;
                    }
                case MeshInterface.TcpRelayOperation.FLOWADD:
                    {
                        if (sslstream == null)
                        {
                            if (MeshLogger.Tracing) { MeshServersCommon.MeshLogger.Trace("Message:TcpRelay/COP: FLOWADD, ID=" + relayid + ", LEN=" + len, SoftwareManager.EventSeverity.Information); }
                            WriteAgentCommand(agentBindingId, command, buffer, offset, len);
                        }
                        else
                        {
                            if (len >= 4)
                            {
                                lock (FlowControlLock)
                                {
                                    if (ConsoleFlowControl != int.MinValue) { ConsoleFlowControl += IPAddress.NetworkToHostOrder(BitConverter.ToInt32(buffer, offset)); }
                                }
                                if (MeshLogger.Tracing) { MeshServersCommon.MeshLogger.Trace("Message:TcpRelay/COP: SSL/FLOWADD, ID=" + relayid + ", LEN=" + len + ", CFLOW=" + ConsoleFlowControl, SoftwareManager.EventSeverity.Information); }
                                SendCreditsToAgent();
                            }
                        }
                        break;
                    }
            }
        }

        // Send TLS FlowControl update to agent if needed
        private void SendCreditsToAgent()
        {
            int flowadd = 0;
            lock (FlowControlLock)
            {
                if (ConsoleFlowControl > AgentFlowControlEx)
                {
                    flowadd = ConsoleFlowControl - AgentFlowControlEx;
                    if (flowadd > CiraWindow)
                    {
                        AgentFlowControlEx += flowadd;
                    }
                }
            }
            if (flowadd > CiraWindow)
            {
                if (MeshLogger.Tracing) { MeshServersCommon.MeshLogger.Trace("Message:TcpRelay/SendCreditsToAgent: FLOWADD, ID=" + agentBindingId + ", CREDITS=" + flowadd, SoftwareManager.EventSeverity.Information); }
                WriteAgentCommand(agentBindingId, MeshInterface.TcpRelayOperation.FLOWADD, BitConverter.GetBytes(IPAddress.HostToNetworkOrder(flowadd)), 0, 4);
            }
        }

        // Send TLS FlowControl update to console if needed
        private void SendCreditsToConsole()
        {
            int flowadd = 0;
            lock (FlowControlLock)
            {
                if (AgentFlowControl > ConsoleFlowControlEx)
                {
                    flowadd = AgentFlowControl - ConsoleFlowControlEx;
                    if (flowadd > CiraWindow)
                    {
                        ConsoleFlowControlEx += flowadd;
                    }
                }
            }
            if (flowadd > CiraWindow)
            {
                if (MeshLogger.Tracing) { MeshServersCommon.MeshLogger.Trace("Message:TcpRelay/SendCreditsToConsole: FLOWADD, ID=" + consoleBindingId + ", CREDITS=" + flowadd, SoftwareManager.EventSeverity.Information); }
                WriteConsoleCommand(consoleBindingId, MeshInterface.TcpRelayOperation.FLOWADD, BitConverter.GetBytes(IPAddress.HostToNetworkOrder(flowadd)), 0, 4);
            }
        }

        public void Close(bool sendagentclose, bool sendconsoleclose, MeshInterface.MeshTcpTunnelStream.TcpDisconnectCodes errorcode, bool doCoolDown = false)
        {
            MeshServersCommon.MeshLogger.Trace(
                $"Message:TcpRelay/Close: AC={sendagentclose}, CC={sendconsoleclose}, ERR={errorcode}, CoolDown={doCoolDown}" +
                $", EndpointId={targetNodeId ?? String.Empty}", SoftwareManager.EventSeverity.Information);

            // We need to make sure that the wh ManualResetEvent object is signaled only once
            // or else we can crash. We use a new var to make sure that we don't signal twice
            // as this maybe called from multiple places.

            if (doCoolDown && (agent != null)) { agent.RelayConnectionsCooldown[agentBindingId] = DateTime.Now.AddSeconds(5); }
            if ((performssl == true) && (connected == true))
            {
                // Wait to flush all the pending TLS data.
                for (int i = 0; i < 50; i++)
                {
                    lock (transitbuffer) { if (transitbuffer.Position == transitbuffer.Length) break; transitbuffer.Flush(); }
                    Thread.Sleep(100);
                }
            }

            // This part of teardown must happen here for correct ordering of messages
            if ((sendagentclose == true) && (sendconsoleclose == false))
            {
                lock (TcpRelayMasterLock)
                {
                    // Send close command to mesh agent
                    if (amt != null) WriteAgentDisconnectCommand(agentBindingId, MeshInterface.MeshTcpTunnelStream.TcpDisconnectCodes.RemoteDisconnect);
                    if (agent != null) WriteAgentDisconnectCommand(agentBindingId, MeshInterface.MeshTcpTunnelStream.TcpDisconnectCodes.RemoteDisconnect);
                    if (swarmdirect != null)
                    {
                        try
                        {
                            swarmdirect.Close();
                        }
                        catch (Exception) { }
                    }
                    tryingconnect = false;
                    connected = false;
                }
                return;
            }

            // Continue with normal full tunnel teardown
            if (sslstream != null)
            {
                sslstream.Close();
                sslstream = null;
            }
            lock (transitbuffer) { transitbuffer.SetLength(0); }
            ManualResetEvent wh0 = wh;
            wh = new ManualResetEvent(false);
            try
            {
                wh0.Set();
                wh0.Dispose();
            }
            catch (Exception err)
            {
                string msg = "Message:Connection already closed. ";
                CentralServer.Server?.Debug(SoftwareManager.EventSeverity.Information, msg, err);
            }
            sslReadBuffer = null;


            lock (TcpRelayMasterLock)
            {
                if ((console == null) || ((agent == null) && (amt == null) && (swarmdirect == null))) return;

                // Perform final teardown
                if (agentBindingId != 65535)
                {
                    if (amt != null)
                    {
                        // Send close command to mesh agent
                        if (sendagentclose) { WriteAgentDisconnectCommand(agentBindingId, errorcode); }

                        // Clean up
                        if (amt.RelayConnections != null)
                        {
                            amt.RelayConnections.Remove(agentBindingId);
                            if (amt.RelayConnections.Count == 0) { amt.RelayConnections = null; }
                        }
                    }
                    else if (agent != null)
                    {
                        // Send close command to mesh agent
                        if (sendagentclose) { WriteAgentDisconnectCommand(agentBindingId, errorcode); }

                        // Clean up
                        if (agent.RelayConnections != null)
                        {
                            agent.RelayConnections.Remove(agentBindingId);
                            if (agent.RelayConnections.Count == 0) { agent.RelayConnections = null; }
                        }
                    }
                    else if (swarmdirect != null)
                    {
                        try
                        {
                            swarmdirect.Close();
                        }
                        catch (Exception ex)
                        {
                            var msg = "Error:Error trying to close swarmredirect connection.";
                            CentralServer.Server?.Debug(SoftwareManager.EventSeverity.Error, msg, ex);
                        }
                    }
                }
                if (consoleBindingId != 65535)
                {
                    if (sendconsoleclose)
                    {
                        WriteConsoleDisconnectCommand(consoleBindingId, errorcode, agent == null ? null : agent.NodeId);
                    }
                    if (console != null) { console.RelayConnections.Remove(consoleBindingId); }
                }
                tryingconnect = false;
                connected = false;
                console = null;
                agent = null;
                amt = null;
                swarmdirect = null;
                consoleBindingId = 65535;
                agentBindingId = 65535;
            }
        }

        public void WriteAgentCommand(ushort relayid, MeshInterface.TcpRelayOperation command, byte[] data, int off, int len)
        {
            if ((amt != null) || (swarmdirect != null) || (agent == null)) return;
            BinaryWriter Writer = MeshInterface.MeshUtils.GetBinaryWriter();
            Writer.Write(IPAddress.HostToNetworkOrder((short)0x0022));
            Writer.Write(IPAddress.HostToNetworkOrder((short)(8 + len)));
            Writer.Write(IPAddress.HostToNetworkOrder((short)relayid));
            Writer.Write(IPAddress.HostToNetworkOrder((short)command));
            if (len > 0) { Writer.Write(data, off, len); }
            if (agent != null) { agent.Write(Writer); }
            else { MeshInterface.MeshUtils.RecycleBinaryWriter(Writer); }
        }

        private long disconnectToken = 0;
        public void WriteAgentDisconnectCommand(ushort relayid, MeshInterface.MeshTcpTunnelStream.TcpDisconnectCodes errorcode)
        {
            if (tryingconnect == false) return;

            if (swarmdirect != null)
            {
                swarmdirect.Close();
                return;
            }

            if (amt != null) { amt.SendChannelClose(relayid, amtChannel); return; }
            if (agent == null) return;

            // Generate the authentication token
            while (disconnectToken == 0) { disconnectToken = MeshInterface.MeshUtils.GetRandomLong(); }

            BinaryWriter Writer = MeshInterface.MeshUtils.GetBinaryWriter();
            Writer.Write(IPAddress.HostToNetworkOrder((short)0x0022));
            Writer.Write(IPAddress.HostToNetworkOrder((short)18));
            Writer.Write(IPAddress.HostToNetworkOrder((short)relayid));
            Writer.Write(IPAddress.HostToNetworkOrder((short)MeshInterface.TcpRelayOperation.DISCONNECT));
            Writer.Write(IPAddress.HostToNetworkOrder((short)errorcode));
            Writer.Write(disconnectToken);
            if (agent != null) { agent.Write(Writer); }
            else { MeshInterface.MeshUtils.RecycleBinaryWriter(Writer); }
        }

        public void WriteAgentData(ushort relayid, byte[] buffer, int offset, int len)
        {
            if (connected == false) { lock (pendingconnection) { pendingconnection.Write(buffer, offset, len); } }
            else
            {
                try
                {
                    if (sslstream != null)
                    {
                        // This could throw exceptions
                        sslstream.Write(buffer, offset, len);
                    }
                    else
                    {
                        WriteAgentDataEx(relayid, buffer, offset, len);
                    }
                }
                catch (ObjectDisposedException) { return; }
            }
        }

        public void WriteAgentDataEx(ushort relayid, byte[] buffer, int offset, int len)
        {
            if (swarmdirect != null)
            {
                swarmdirect.GetStream().WriteAsync(buffer, offset, len);
                return;
            }

            // This could throw exceptions
            if (amt != null) { amt.SendChannelData(this, buffer, offset, len); return; }

            if (agent == null) return;
            BinaryWriter Writer = MeshInterface.MeshUtils.GetBinaryWriter();
            Writer.Write(IPAddress.HostToNetworkOrder((short)0x0022));
            Writer.Write(IPAddress.HostToNetworkOrder((short)(8 + len)));
            Writer.Write(IPAddress.HostToNetworkOrder((short)relayid));
            Writer.Write(IPAddress.HostToNetworkOrder((short)MeshInterface.TcpRelayOperation.DATA));
            Writer.Write(buffer, offset, len);
            if (agent != null)
            {
                if (AgentFlowControl != int.MinValue) { lock (FlowControlLock) { AgentFlowControl -= len; } SendCreditsToConsole(); }
                agent.Write(Writer);
            }
            else { MeshInterface.MeshUtils.RecycleBinaryWriter(Writer); }
        }

        public void WriteAgentConnect(ushort relayid, IPEndPoint target)
        {
            if (amt != null) { amt.SendChannelOpen(false, relayid, CiraWindow, "1.2.3.4", target.Port, "1.2.3.5", relayid); return; }

            // Create the address block
            BinaryWriter bw = MeshInterface.MeshUtils.GetBinaryWriter();
            if (target.AddressFamily == AddressFamily.InterNetwork)
            {
                bw.Write(BitConverter.GetBytes((short)AddressFamily.InterNetwork), 0, 2);
                bw.Write(BitConverter.GetBytes(IPAddress.HostToNetworkOrder((Int16)target.Port)), 0, 2);
                byte[] addrbytes = target.Address.GetAddressBytes();
                bw.Write(addrbytes, 0, addrbytes.Length);
                byte[] padding = new byte[8];
                bw.Write(padding, 0, padding.Length);
            }
            else if (target.AddressFamily == AddressFamily.InterNetworkV6)
            {
                // IPv6 is not supported
                return;
            }

            // Encode the address block and free the memory stream
            byte[] addressblock = ((MemoryStream)bw.BaseStream).ToArray();
            ((MemoryStream)bw.BaseStream).SetLength(0);

            bw.Write(IPAddress.HostToNetworkOrder((short)0x0022));
            bw.Write(IPAddress.HostToNetworkOrder((short)(8 + addressblock.Length)));
            bw.Write(IPAddress.HostToNetworkOrder((short)relayid));
            bw.Write(IPAddress.HostToNetworkOrder((short)MeshInterface.TcpRelayOperation.CONNECT));
            bw.Write(addressblock, 0, addressblock.Length);
            try
            {
                MeshInterface.PolicyInfoBlock policy = MeshDatabase.DB.GetPolicy(agent.NodeInfo.TrustedPolicy);
                if ((policy != null) && (policy.IsWebServiceAllowed(MeshInterface.PolicyInfoBlock.WebServicePermissionFlags.Kvm)))
                {
                    agent.Write(bw);
                }
            }
            catch(Exception ex) {
                var msg = "Error:Error getting/sending admin rights.";
                CentralServer.Server?.Debug(SoftwareManager.EventSeverity.Error, msg, ex);
            }
}

        public void WriteConsoleCommand(ushort relayid, MeshInterface.TcpRelayOperation command)
        {
            if ((console != null) && (console.DirectCookie != null))
            {
                if (command == MeshInterface.TcpRelayOperation.CONNECT) { console.FlushPendingDirectWrites(); }
                return;
            }
            BinaryWriter Writer = MeshInterface.MeshUtils.GetBinaryWriter();
            Writer.Write(IPAddress.HostToNetworkOrder((short)0x0022));
            Writer.Write(IPAddress.HostToNetworkOrder((short)8));
            Writer.Write(IPAddress.HostToNetworkOrder((short)relayid));
            Writer.Write(IPAddress.HostToNetworkOrder((short)command));
            if (console != null) { console.Write(Writer); }
            else { MeshInterface.MeshUtils.RecycleBinaryWriter(Writer); }
        }

        public void WriteConsoleCommand(ushort relayid, MeshInterface.TcpRelayOperation command, byte[] data, int off, int len)
        {
            if ((console != null) && (console.DirectCookie != null))
            {
                if (command == MeshInterface.TcpRelayOperation.CONNECT) { console.FlushPendingDirectWrites(); }
                return;
            }
            BinaryWriter Writer = MeshInterface.MeshUtils.GetBinaryWriter();
            Writer.Write(IPAddress.HostToNetworkOrder((short)0x0022));
            Writer.Write(IPAddress.HostToNetworkOrder((short)(8 + len)));
            Writer.Write(IPAddress.HostToNetworkOrder((short)relayid));
            Writer.Write(IPAddress.HostToNetworkOrder((short)command));
            if (len > 0) { Writer.Write(data, off, len); }
            if (console != null) { console.Write(Writer); }
            else { MeshInterface.MeshUtils.RecycleBinaryWriter(Writer); }
        }

        public void WriteConsoleDisconnectCommand(ushort relayid, MeshInterface.MeshTcpTunnelStream.TcpDisconnectCodes errorcode, byte[] leaderid)
        {
            if ((console != null) && (console.DirectCookie != null)) { console.Shutdown(MeshInterface.MeshTcpTunnelStream.TcpDisconnectCodes.RemoteDisconnect); return; }
            BinaryWriter Writer = MeshInterface.MeshUtils.GetBinaryWriter();
            Writer.Write(IPAddress.HostToNetworkOrder((short)0x0022));
            Writer.Write(IPAddress.HostToNetworkOrder((short)(leaderid == null ? 10 : (10 + leaderid.Length))));
            Writer.Write(IPAddress.HostToNetworkOrder((short)relayid));
            Writer.Write(IPAddress.HostToNetworkOrder((short)MeshInterface.TcpRelayOperation.DISCONNECT));
            Writer.Write(IPAddress.HostToNetworkOrder((short)errorcode));
            if (leaderid != null) { Writer.Write(leaderid); }
            if (console != null) { console.Write(Writer); }
            else { MeshInterface.MeshUtils.RecycleBinaryWriter(Writer); }
        }

        public void WriteConsoleData(ushort relayid, byte[] buffer, int offset, int len)
        {
            if (len == 0) return;
            if (sslstream != null)
            {
                lock (transitbuffer)
                {
                    long pos = transitbuffer.Position;
                    transitbuffer.Position = transitbuffer.Length;
                    transitbuffer.Write(buffer, offset, len);
                    transitbuffer.Position = pos;
                    wh.Set();
                }
            }
            else
            {
                WriteConsoleDataEx(relayid, buffer, offset, len);
            }
        }

        public void WriteConsoleDataEx(ushort relayid, byte[] buffer, int offset, int len)
        {
            if (console == null) return;
            BinaryWriter Writer = MeshInterface.MeshUtils.GetBinaryWriter();
            if ((console != null) && (console.DirectCookie != null))
            {
                Writer.Write(buffer, offset, len);
                console.WriteDirect(Writer);
                return;
            }
            Writer.Write(IPAddress.HostToNetworkOrder((short)0x0022));
            Writer.Write(IPAddress.HostToNetworkOrder((short)(8 + len)));
            Writer.Write(IPAddress.HostToNetworkOrder((short)relayid));
            Writer.Write(IPAddress.HostToNetworkOrder((short)MeshInterface.TcpRelayOperation.DATA));
            Writer.Write(buffer, offset, len);
            if (console != null)
            {
                if (ConsoleFlowControl != int.MinValue) { lock (FlowControlLock) { ConsoleFlowControl -= len; } SendCreditsToAgent(); }
                console.Write(Writer);
            }
            else { MeshInterface.MeshUtils.RecycleBinaryWriter(Writer); }
        }

        public override bool CanRead { get { return true; } }
        public override bool CanSeek { get { return false; } }
        public override bool CanWrite { get { return true; } }
        public override long Length { get { return transitbuffer.Length; } }
        public override long Position { get { return transitbuffer.Position; } set { } }
        public override void Flush() { }

        private MemoryStream transitbuffer = new MemoryStream();
        ManualResetEvent wh = new ManualResetEvent(false);

        public override int Read(byte[] buffer, int offset, int count)
        {
            int available;
            int Result = 0;
            do
            {
                lock (transitbuffer)
                {
                    available = (int)(transitbuffer.Length - transitbuffer.Position);
                    if (available < count) { available = 0; }
                }
                if (available == 0)
                {
                    // Wait for more buffer to become available
                    // Note that if there is a connection issue, the wh will change, so we capture it to a local variable to be sure we are waiting on the right one.
                    ManualResetEvent localwh = wh;
                    wh.WaitOne();
                    if (localwh != wh) return 0;
                    wh.Reset();
                }
                else
                {
                    lock (transitbuffer)
                    {
                        Result = transitbuffer.Read(buffer, offset, count);
                        if (transitbuffer.Length == transitbuffer.Position) { transitbuffer.SetLength(0); }
                        else
                        {
                            // Move buffer down
                            if (transitbuffer.Position > 16384)
                            {
                                int buflen = (int)(transitbuffer.Length - transitbuffer.Position);
                                byte[] buf = transitbuffer.GetBuffer();
                                Array.Copy(buf, (int)transitbuffer.Position, buf, 0, buflen);
                                transitbuffer.SetLength(buflen);
                                transitbuffer.Position = 0;
                            }
                        }
                    }
                }
            } while (Result == 0);
            return Result;
        }

        public override long Seek(long offset, SeekOrigin origin) { return 0; }
        public override void SetLength(long value) { }
        public override void Write(byte[] buffer, int offset, int count) { WriteAgentDataEx(agentBindingId, buffer, offset, count); }


        SslStream sslstream = null;
        private static int tlscounter = 0;
        private byte[] sslReadBuffer = null;

        private void OnAuthenticateAsClient(IAsyncResult a)
        {
            if (sslstream == null) return;
            try
            {
                sslstream.EndAuthenticateAsClient(a);
            }
            catch (ObjectDisposedException) { return; }
            catch (Exception ex)
            {
                Close(true, true, MeshInterface.MeshTcpTunnelStream.TcpDisconnectCodes.TlsSecurityFailed, false);

                var msg = "Error:User authentication failed. ";
                CentralServer.Server?.Debug(SoftwareManager.EventSeverity.Error, msg, ex);
            }

            if (sslstream == null) { Close(true, true, MeshInterface.MeshTcpTunnelStream.TcpDisconnectCodes.TlsSecurityFailed, false); return; }
            connected = true;
            WriteConsoleCommand(consoleBindingId, MeshInterface.TcpRelayOperation.CONNECT);
            lock (pendingconnection)
            {
                if (pendingconnection.Length > 0)
                {
                    // Send any pending data
                    WriteAgentData(agentBindingId, pendingconnection.GetBuffer(), 0, (int)pendingconnection.Length);
                    pendingconnection.SetLength(0);
                }
            }
            try
            {
                sslReadBuffer = new byte[65535];
                sslstream.BeginRead(sslReadBuffer, 0, 65535, OnSslRead, this);
            }
            catch (Exception ex)
            {
                Close(true, true, MeshInterface.MeshTcpTunnelStream.TcpDisconnectCodes.TlsSecurityFailed, false);

                var msg = "Error:Error reading stream data. ";
                CentralServer.Server?.Debug(SoftwareManager.EventSeverity.Error, msg, ex);
            }
        }

        private void OnSslRead(IAsyncResult a)
        {
            if (sslstream == null) return;
            int len = 0;
            try
            {
                len = sslstream.EndRead(a);
            }
            catch (System.ObjectDisposedException) { return; }
            catch (System.IO.IOException) { Close(true, true, MeshInterface.MeshTcpTunnelStream.TcpDisconnectCodes.TlsSecurityFailed, false); }
            catch (Exception) { Close(true, true, MeshInterface.MeshTcpTunnelStream.TcpDisconnectCodes.TlsSecurityFailed, false); }
            try
            {
                WriteConsoleDataEx(consoleBindingId, sslReadBuffer, 0, len);
            }
            catch (Exception) { Close(true, true, MeshInterface.MeshTcpTunnelStream.TcpDisconnectCodes.TlsSecurityFailed, false); }
            try
            {
                sslstream.BeginRead(sslReadBuffer, 0, sslReadBuffer.Length, OnSslRead, this);
            }
            catch (Exception) { Close(true, true, MeshInterface.MeshTcpTunnelStream.TcpDisconnectCodes.TlsSecurityFailed, false); return; }
        }

        private X509Certificate LocalCertificateSelectionCallback(object sender, string targetHost, X509CertificateCollection localCertificates, X509Certificate remoteCertificate, string[] acceptableIssuers)
        {
            if (endpoint != null)
            {
                if ((endpoint.Port == 16991) || (endpoint.Port == 16990))
                {
                    return CentralServer.Server.certificate;
                }
            }
            return null;
        }

        // The following method is invoked by the RemoteCertificateValidationDelegate.
        private bool RemoteCertificateValidationCallback(object sender, X509Certificate certificate, X509Chain chain, SslPolicyErrors sslPolicyErrors)
        {
            if ((endpoint != null) && (targetNodeId != null))
            {
                if ((endpoint.Port == 16991) || (endpoint.Port == 16990))
                {
                    // The first element of the chain should contain the Intel AMT certificate.
                    if (chain.ChainElements.Count < 2) return false;
                    return MeshInterface.MeshUtils.BytesToHex(MeshInterface.MeshUtils.GetKeyHash(chain.ChainElements[1].Certificate)).Equals(targetNodeId);
                }
                else if ((endpoint.Port == 16993) || (endpoint.Port == 16995))
                {
                    string tlshash = null;
                    try { tlshash = MeshServersCommon.MeshDatabase.GetEndpointConnectTlsHash(MeshInterface.MeshUtils.HexToBytes(targetNodeId)); }
                    catch (Exception) { tlshash = null; }
                    if ((string.IsNullOrEmpty(tlshash) == false) && (MeshInterface.MeshUtils.BytesToHex(certificate.GetCertHash()) != tlshash))
                    {
                        CentralServer.Server.Debug(SoftwareManager.EventSeverity.Error, "Connection rejected due TLS Cert hash mismatch : " + endpoint.ToString());
                        return false;
                    }
                }
            }
            return true;
        }

        public void AmtConnectOperation(MeshAmt amt)
        {
            if ((amt != this.amt) || (console == null)) return;
            tryingconnect = true;
            if (performssl == false)
            {
                connected = true;
                lock (pendingconnection)
                {
                    if (pendingconnection.Length > 0)
                    {
                        // Send any pending data
                        WriteAgentData(agentBindingId, pendingconnection.GetBuffer(), 0, (int)pendingconnection.Length);
                        pendingconnection.SetLength(0);
                    }
                }
                WriteConsoleCommand(consoleBindingId, MeshInterface.TcpRelayOperation.CONNECT);
            }
            else
            {
                lock (transitbuffer) { transitbuffer.SetLength(0); }
                sslstream = new SslStream(this, false, new RemoteCertificateValidationCallback(RemoteCertificateValidationCallback), new LocalCertificateSelectionCallback(LocalCertificateSelectionCallback));
                sslstream.BeginAuthenticateAsClient((++tlscounter).ToString(), null, MeshInterface.MeshUtils.GetSupportedSslProtocolType(false), false, OnAuthenticateAsClient, this);
            }
        }

        void LaunchSwarmDirect()
        {
            swarmdirect = new TcpClient(endpoint.Address.AddressFamily);
            swarmdirect.BeginConnect(endpoint.Address, endpoint.Port, new AsyncCallback(SwarmDirectOnConnect), this);
        }

        async private void SwarmDirectOnConnect(IAsyncResult ar)
        {
            if (swarmdirect == null) return;
            try
            {
                swarmdirect.EndConnect(ar);
            }
            catch (Exception) { Close(false, true, MeshInterface.MeshTcpTunnelStream.TcpDisconnectCodes.TargetNodeNotFound); return; }

            lock (pendingconnection)
            {
                if (pendingconnection.Length > 0)
                {
                    // Send any pending data
                    WriteAgentData(agentBindingId, pendingconnection.GetBuffer(), 0, (int)pendingconnection.Length);
                    pendingconnection.SetLength(0);
                }
            }

            if (CentralServer.Server != null) { CentralServer.Server.Debug(SoftwareManager.EventSeverity.Information, "Message:SwarmDirectConnect: " + endpoint.ToString()); }
            if (performssl == false)
            {
                tryingconnect = true;
                connected = true;
                WriteConsoleCommand(consoleBindingId, MeshInterface.TcpRelayOperation.CONNECT);
            }
            else
            {
                tryingconnect = true;
                lock (transitbuffer) { transitbuffer.SetLength(0); }
                sslstream = new SslStream(this, false, new RemoteCertificateValidationCallback(RemoteCertificateValidationCallback), new LocalCertificateSelectionCallback(LocalCertificateSelectionCallback));
                sslstream.BeginAuthenticateAsClient((++tlscounter).ToString(), null, MeshInterface.MeshUtils.GetSupportedSslProtocolType(false), false, OnAuthenticateAsClient, this);
            }

            byte[] buf = new byte[2048];
            try
            {
                while (true)
                {
                    int readBytes = await swarmdirect.GetStream().ReadAsync(buf, 0, buf.Length).ConfigureAwait(false);
                    if (readBytes == 0)
                    {
                        Close(false, true, MeshInterface.MeshTcpTunnelStream.TcpDisconnectCodes.RemoteDisconnect);
                        return;
                    }
                    WriteConsoleData(consoleBindingId, buf, 0, readBytes);
                }
            }
            catch (Exception ex) {
                var msg = "Error:Error reading TCP client data.";
                CentralServer.Server?.Debug(SoftwareManager.EventSeverity.Error, msg, ex);
                Close(false, true, MeshInterface.MeshTcpTunnelStream.TcpDisconnectCodes.ExceptionError); 
            }
        }
    }
}
