/*
 * Accepts TCP connections on the agent/CIRA port, runs a mutual-TLS handshake with the server
 * certificate, and routes each authenticated connection to a MeshAmt or a MeshAgent session. The
 * routing uses the client chain that the validation callback stored in _certificateTable. A leaf
 * subject containing either organisation marker means CIRA; otherwise a chain of two or more
 * certificates, or of one in DebugMode, means an agent. Before a session starts, an existing
 * session with the same key hash is shut down. Agents are also checked against the IP ban list and
 * the allow list, and a SwarmAlertBlast message announces the connection. Connections are closed
 * and their per-IP count decremented on handshake failure or when the session ends.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;
using MeshInterface;
using static MeshInterface.MeshTcpTunnelStream;
using MeshServersCommon;
using MeshServersCommon.code.DB;
using MeshServersCommon.code.DoSMitigation;
using static MeshServersCommon.SoftwareManager;
using System.Collections;

namespace MeshServer.code.ReceiveService;

public class EndpointReceiveService : IEndpointReceiveService
{
    /// <summary>
    /// Outcome of the agent admission checks. Unknown means neither list decided; Banned comes from
    /// the IP ban list or an allow-list entry set to false; NeedToDrop marks an endpoint id the
    /// agent map already holds.
    /// </summary>
    private enum AgentValidState
    {
        Unknown = 0,
        Ok = 1,
        Banned = 2,
        NeedToDrop = 3
    }

    /// <summary>
    /// Matched ordinally against the leaf subject. The leading and trailing ", " require the
    /// attribute to sit between other attributes, not at the very start or end of the subject
    /// string.
    /// </summary>
    private const string CiraCertOrgUnit = ", OU=Intel(R) Client Setup Certificate, ";
    private const string CiraCertOrg = ", O=Intel(R) Client Setup Certificate, ";
    /// <summary>
    /// 8 = 2-byte command + 2-byte size + 4-byte ban time in the reconnect frame; EndpointIdCutSize
    /// trims the logged id to its first 8 hex characters.
    /// </summary>
    private const short ReconnectCommandSize = 8;
    private const int EndpointIdCutSize = 8;
    private const short AmtConnectMessageSize = 36;
    private const short NodeConnectMessageSize = 36;
    private const int AmtCertHashSize = 32;
    private const int EndpointIdSize = 32;
    private const int DelayToSendAmtConnectBlastInMSec = 1000;
    /// <summary>
    /// 3600 seconds, one hour, is sent to a banned agent as its reconnect delay.
    /// </summary>
    private const int AgentDefaultBannedTimeInSeconds = 3600;

    private readonly CentralServer _server;
    private readonly IGeneralDbUtils _generalDbUtils;

    /// <summary>
    /// Same role as in the admin service: filled by the TLS callback and read by
    /// HandleEndpointReceiveLoopAsync, with the agent path removing its entry.
    /// </summary>
    private readonly Hashtable _certificateTable = Hashtable.Synchronized(new Hashtable());


    public EndpointReceiveService(CentralServer server, IGeneralDbUtils generalDbUtils)
    {
        _server = server;
        _generalDbUtils = generalDbUtils;
    }

    public async Task HandleTlsHandShakeAndReceiveAsync(TcpListener targetListener, TcpClient client)
    {
        var isTlsHandShakingSuccessful = false;
        var clientIp = string.Empty;
        IIdleTimeoutChecker idleChecker = null;
        SslStream stream = null;
        try
        {
            if (client == null) return;
            clientIp = ((System.Net.IPEndPoint)client.Client.RemoteEndPoint).Address.ToString();

            if (_server.certificate == null)
            {
                MeshLogger.Trace(
                    $"Client connection for {clientIp} for agent/CIRA port is dropped due to no server certificate.",
                    EventSeverity.Error);
                return;
            }

            stream = new SslStream(client.GetStream(), false, IsClientCertChainValid,
                null, EncryptionPolicy.RequireEncryption);
            idleChecker = _server.DoSMitigationServicesAgentPort.IdleTimeoutCheckingService
                .GetIdleCheckerForTargetConnection();
            idleChecker.StartChecking(clientIp, stream, client);
            await stream.AuthenticateAsServerAsync(_server.certificate, true,
                    MeshUtils.GetSupportedSslProtocolType(false),
                    false)
                .ConfigureAwait(false);
            if (!ReceiveServiceUtilities.IsTlsHandshakingStatusValid(stream))
            {
                MeshLogger.Trace(
                    $"Client connection for {clientIp} for agent/CIRA port is dropped due to TLS handshaking not successful.");
                return;
            }

            isTlsHandShakingSuccessful = true;
        }
        catch (Exception e)
        {
            MeshLogger.Trace($"Unexpected exception -Message: {e.Message} StackTrace: {e.StackTrace}",
                EventSeverity.Warning);
            return;
        }
        finally
        {
            idleChecker?.Dispose();
            // On success, client and stream stay open for HandleReceiveLoopAsync, which closes
            // them in its own finally.
            if (!isTlsHandShakingSuccessful)
                ReceiveServiceUtilities.CloseConnection(_server.DoSMitigationServicesAgentPort, client, stream,
                    clientIp);
        }

        await HandleReceiveLoopAsync(client, stream).ConfigureAwait(false);
    }

    private async Task HandleReceiveLoopAsync(TcpClient client, SslStream stream)
    {
        if (client == null || stream == null) return;
        var clientIp = string.Empty;
        try
        {
            clientIp = ((System.Net.IPEndPoint)client.Client.RemoteEndPoint).Address.ToString();
            await HandleEndpointReceiveLoopAsync(client, stream, clientIp).ConfigureAwait(false);
        }
        catch (Exception exception)
        {
            _server.Debug(EventSeverity.Error, "Failed to handle connection for agent and cira port.",
                exception);
        }
        finally
        {
            ReceiveServiceUtilities.CloseConnection(_server.DoSMitigationServicesAgentPort, client, stream,
                clientIp);
        }
    }

    private async Task HandleEndpointReceiveLoopAsync(TcpClient client, SslStream stream, string clientIp)
    {
        if (stream.RemoteCertificate == null) return;
        // The cast yields null when no chain was stored for this hash; IsThisCiraConnection and
        // the agent test below both tolerate null.
        var chain = _certificateTable[stream.RemoteCertificate.GetCertHashString() ?? string.Empty] as X509Certificate2[];
        if (IsThisCiraConnection(chain))
        {
            await HandleCiraReceiveLoopAsync(client, stream, chain).ConfigureAwait(false);
        }
        else if (chain != null && (chain.Length > 1 || CentralServer.Server.DebugMode)) //Client with chain more than 1 is a local agent connection
        {
            await HandleAgentReceiveLoopAsync(client, stream, chain).ConfigureAwait(false);
        }
        else
        {
            MeshLogger.Trace(
                $"The connection from {clientIp} for endpoint port is dropped due to not belong to CIRA or agent.",
                EventSeverity.Console);
        }
    }

    private async Task HandleCiraReceiveLoopAsync(TcpClient client, SslStream stream, X509Certificate2[] chain)
    {
        // The CIRA identity is the key hash of the leaf, and its hex form is the key into
        // _server.amts.
        var amtCertHash = MeshUtils.GetKeyHash(chain[0]);
        var amtCertHashHex = MeshUtils.BytesToHex(amtCertHash);
        var amt = (MeshAmt)_server.amts[amtCertHashHex];
        // A session already registered under this hash is shut down and removed before the new
        // MeshAmt is built, so the new connection takes over.
        HandleDuplicateCira(amt, amtCertHashHex, client);

        var amtToAdd = new MeshAmt(_server, client, stream, chain, amtCertHash, amtCertHashHex);
        // Returning with a null NodeId leaves the close to HandleReceiveLoopAsync's finally.
        if (amtToAdd.NodeId == null)
        {
            MeshLogger.Trace(
                $"Warning:Cannot pin this connection to an endpoint. Shutdown Intel AMT connection {client.Client.RemoteEndPoint}, {amtCertHashHex}.",
                EventSeverity.Warning);
            return;
        }

        // The connect blast runs on a separate task 1000 ms later and is not awaited, so
        // StartAsync begins right away.
        _ = Task.Run(async () =>
        {
            await Task.Delay(DelayToSendAmtConnectBlastInMSec).ConfigureAwait(false);
            SendAmtConnectBlastMessage(amtCertHash);
        });

        await amtToAdd.StartAsync(_server.DoSMitigationServicesAgentPort.RateLimitingPostAuthService).ConfigureAwait(false);
    }

    private async Task HandleAgentReceiveLoopAsync(TcpClient client, SslStream stream, X509Certificate2[] chain)
    {
        if (stream.RemoteCertificate != null)
        {
            // The chain is already in the local variable, so the table entry can be dropped before
            // any early return below.
            _certificateTable.Remove(stream.RemoteCertificate.GetCertHashString() ?? string.Empty);
        }

        // Example: a two-element chain yields the key hash of chain[1], the certificate above the
        // leaf; only a one-element chain in DebugMode uses the leaf itself.
        var keyHash = CentralServer.Server.DebugMode && chain.Length == 1
            ? MeshUtils.GetKeyHash(chain[0])
            : MeshUtils.GetKeyHash(chain[1]);
        var endpointIdHex = MeshUtils.BytesToHex(keyHash);
        var updateTimeline = true;

        var agent = (MeshAgent) _server.agents[endpointIdHex];
        // True means duplicates are ignored: the new connection is dropped and the existing agent
        // keeps running. False continues with this connection, after any old agent has been shut
        // down.
        if (HandleDuplicateAgent(agent, endpointIdHex, client, ref updateTimeline)) return;

        // The allow list is checked after the ban list and overrides it. A banned IP whose
        // endpoint id is listed true becomes Ok; an id listed false is Banned whatever its IP.
        var state = CheckAgentState(endpointIdHex, client);
        if (state == AgentValidState.Banned)
        {
            // The banned agent gets a reconnect command, and the caller's finally then closes the
            // connection.
            InformAgentToReconnect(endpointIdHex, stream);
            return;
        }

        // The blast goes out before the map insert, so it is sent even when the insert below
        // fails.
        SendAgentConnectBlastMessage(keyHash);
        var agentToAdd = new MeshAgent(_server, client, stream, chain, endpointIdHex, keyHash);
        try
        {
            lock (_server.agents)
            {
                // Add throws when the key is already present, which marks this connection
                // NeedToDrop instead of replacing the stored agent.
                _server.agents.Add(endpointIdHex, agentToAdd);
            }
        }
        catch (Exception)
        {
            state = AgentValidState.NeedToDrop;
        }

        SoftwareManager.Manager?.SetTracking("ConAgents", _server.agents.Count.ToString());

        // A dropped connection skips StartAsync and is closed by HandleReceiveLoopAsync's finally.
        if (state != AgentValidState.NeedToDrop)
            await agentToAdd.StartAsync(_server.DoSMitigationServicesAgentPort.RateLimitingPostAuthService).ConfigureAwait(false);
    }

    private bool IsClientCertChainValid(object sender, X509Certificate cert,
        X509Chain chain, SslPolicyErrors errors)
    {
        return ReceiveServiceUtilities.IsClientCertChainValid(_certificateTable, cert, chain);
    }

    private bool IsThisCiraConnection(X509Certificate2[] chain)
    {
        // A null or empty chain is never treated as CIRA.
        return chain != null && chain.Length != 0 &&
               (chain[0].Subject.IndexOf(CiraCertOrgUnit, StringComparison.Ordinal) >= 0 ||
                chain[0].Subject.IndexOf(CiraCertOrg, StringComparison.Ordinal) >= 0);
    }

    private void HandleDuplicateCira(MeshAmt amt, string amtCertHashHex, TcpClient client)
    {
        if (amt == null) return;
        _server.Debug(EventSeverity.Information,
            $"Message:Shutdown duplicate Intel AMT connection {client.Client.RemoteEndPoint}, {amtCertHashHex}.",
            null);
        // The old session is told the disconnect reason first and then handed to the server for
        // removal.
        amt.Shutdown(TcpDisconnectCodes.DuplicateAgent, false);
        _server.Shutdown(amt);
    }

    /// <summary>
    /// Returns true only when an agent already exists and duplicates are ignored. Otherwise it
    /// shuts the existing agent down, clears updateTimeline and returns false so the caller carries
    /// on.
    /// </summary>
    private bool HandleDuplicateAgent(MeshAgent agent, string endpointIdHex, TcpClient client, ref bool updateTimeline)
    {
        if (agent == null) return false;
        if (_server.IgnoreDuplicateClientCertConnections)
        {
            _server.Debug(EventSeverity.Information,
                $"Message:Ignored duplicate agent connection {client.Client.RemoteEndPoint}, {endpointIdHex}.", null);
            return true;
        }

        updateTimeline = false;
        _server.Debug(EventSeverity.Information,
            $"Message:Shutdown duplicate agent connection {client.Client.RemoteEndPoint}, {endpointIdHex}.", null);
        agent.Shutdown(TcpDisconnectCodes.DuplicateAgent, false);

        return false;
    }

    private AgentValidState CheckAgentState(string endpointIdHex, TcpClient client)
    {
        var state = AgentValidState.Unknown;
        // Order matters: the ban list sets the starting state, and the allow list may then
        // override it.
        state = CheckAgentStateForBannedList(state, client);
        state = CheckAgentStateForAllowedList(state, endpointIdHex);
        return state;
    }

    private AgentValidState CheckAgentStateForBannedList(AgentValidState originState, TcpClient client)
    {
        // The null-forgiving operator only silences the nullable warning; it adds no runtime
        // check.
        return !IsInIpBanList(((IPEndPoint)client.Client.RemoteEndPoint)!.Address)
            ? originState
            : AgentValidState.Banned;
    }

    private bool IsInIpBanList(IPAddress target)
    {
        if (_server.NodeIpAddressBlock == null || _server.NodeIpAddressBlock.Count == 0) return false;
        // Each entry is an object array with an address at index 0 and a mask at index 1; the
        // target is banned if it shares a subnet with any entry.
        foreach (object[] node in _server.NodeIpAddressBlock)
        {
            var address = (IPAddress)node[0];
            var mask = (IPAddress)node[1];
            if (MeshUtils.IsInSameSubnet(target, address, mask)) return true;
        }

        return false;
    }

    private AgentValidState CheckAgentStateForAllowedList(AgentValidState originState, string endpointIdHex)
    {
        if (_server.NodeWhiteList == null) return originState;
        var allowed = _server.NodeWhiteList[endpointIdHex];
        if (allowed == null) return originState;
        // A present entry decides the state: true gives Ok, false gives Banned. An absent entry
        // keeps the incoming state.
        return (bool)allowed ? AgentValidState.Ok : AgentValidState.Banned;
    }

    private void InformAgentToReconnect(string endpointIdHex, SslStream stream)
    {
        var tmpsb = MeshUtils.GetBinaryWriter();
        // Frame: command 20, then size 8, each as a 2-byte big-endian short, then 3600 as a 4-byte
        // big-endian int, 8 bytes in all.
        tmpsb.Write(IPAddress.HostToNetworkOrder((short)20));
        tmpsb.Write(IPAddress.HostToNetworkOrder(ReconnectCommandSize));
        tmpsb.Write(IPAddress.HostToNetworkOrder(AgentDefaultBannedTimeInSeconds));
        stream.Write(((MemoryStream)tmpsb.BaseStream).ToArray(), 0, (int)tmpsb.BaseStream.Length);
        MeshUtils.RecycleBinaryWriter(tmpsb);
        _server.Debug(EventSeverity.Information,
            $"Message:Disconnected BANNED agent {endpointIdHex.Substring(0, EndpointIdCutSize)}.", null);
    }

    private void SendAmtConnectBlastMessage(byte[] amtCertHash)
    {
        var tmpsb = MeshUtils.GetBinaryWriter();
        // 34 is an int literal, so BinaryWriter writes it as 4 little-endian bytes, unlike the
        // size field, which is converted to network order.
        tmpsb.Write(34);
        tmpsb.Write(DBCore.ServerId);
        tmpsb.Write(IPAddress.HostToNetworkOrder(AmtConnectMessageSize));
        // Exactly 32 bytes of the hash are copied; a shorter array makes Write throw.
        tmpsb.Write(amtCertHash, 0, AmtCertHashSize);
        _server.messageManager.SendMessage("SwarmAlertBlast", ((MemoryStream)tmpsb.BaseStream).ToArray());
        MeshUtils.RecycleBinaryWriter(tmpsb);
        MeshLogger.Trace(
            $"Sent AmtConnect from Swarm server id {DBCore.ServerId}, node {MeshUtils.BytesToHex(amtCertHash)}",
            EventSeverity.Console);
    }

    private void SendAgentConnectBlastMessage(byte[] endpointId)
    {
        var tmpsb = MeshUtils.GetBinaryWriter();
        // As in the CIRA message, the int literal 33 is written as 4 bytes, followed by the
        // 32-byte endpoint key hash.
        tmpsb.Write(33);
        tmpsb.Write(DBCore.ServerId);
        tmpsb.Write(IPAddress.HostToNetworkOrder(NodeConnectMessageSize));
        tmpsb.Write(endpointId, 0, EndpointIdSize);
        _server.messageManager.SendMessage("SwarmAlertBlast", ((MemoryStream)tmpsb.BaseStream).ToArray());
        MeshUtils.RecycleBinaryWriter(tmpsb);
        MeshLogger.Trace(
            $"Sent NodeConnect from Swarm server id {DBCore.ServerId}, node {MeshUtils.BytesToHex(endpointId)}",
            EventSeverity.Console);
    }
}
