/*
 * Accepts TCP connections on the admin port, runs a mutual-TLS handshake with the server's mtls
 * certificate, and hands each authenticated stream to a MeshConsole session. During the handshake,
 * the validation callback stores a copy of the client's chain in _certificateTable, keyed by
 * certificate hash. HandleReceiveLoopAsync then checks that this entry exists and that the leaf
 * passes a CRL status check. It removes the entry, registers the console in the server's console
 * map and awaits the session. The connection is closed and its per-IP count decremented when the
 * handshake fails or when the session ends.
 */
using System;
using System.Collections;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;
using MeshInterface;
using MeshServersCommon;
using MeshServersCommon.code.DoSMitigation;
using static MeshServersCommon.SoftwareManager;

namespace MeshServer.code.ReceiveService;

public class AdminReceiveService : IAdminReceiveService {
    readonly CentralServer _server;
    /// <summary>
    /// Shared by every concurrent connection on this port, hence the synchronized wrapper. The
    /// callback writes an X509Certificate2 array here, and HandleReceiveLoopAsync reads and then
    /// removes it.
    /// </summary>
    private readonly Hashtable _certificateTable = Hashtable.Synchronized(new Hashtable());

    public AdminReceiveService(CentralServer server) {
        _server = server;
    }

    public async Task HandleTlsHandShakeAndReceiveAsync(TcpClient client)
    {
        var isTlsHandShakingSuccessful = false;
        var clientIp = string.Empty;
        IIdleTimeoutChecker idleChecker = null;
        SslStream stream = null;
        try
        {
            if (client == null) return;
            clientIp = ((System.Net.IPEndPoint)client.Client.RemoteEndPoint).Address.ToString();

            if (_server.mtlsCertificate == null)
            {
                MeshLogger.Trace(
                    $"Client connection for {clientIp} for admin port is dropped due to no server certificate.",
                    EventSeverity.Error);
                return;
            }

            client.NoDelay = true;
            client.LingerState.Enabled = false;
            // The callback both judges the chain and records a copy of it. Passing true for
            // client-certificate-required below makes the client send one, and
            // leaveInnerStreamOpen false means closing the SslStream also closes the network
            // stream.
            stream = new SslStream(client.GetStream(), false, IsClientCertChainValid,
                null, EncryptionPolicy.RequireEncryption);
            idleChecker = _server.DoSMitigationServicesAdminPort.IdleTimeoutCheckingService
                .GetIdleCheckerForTargetConnection();
            // The idle checker covers only the handshake: the finally block disposes of it on
            // success or failure, before the receive loop starts.
            idleChecker.StartChecking(clientIp, stream, client);
            await stream.AuthenticateAsServerAsync(_server.mtlsCertificate, true,
                    MeshUtils.GetSupportedSslProtocolType(true), false)
                .ConfigureAwait(false);

            // A handshake that completes is still rejected unless the stream is encrypted, signed
            // and mutually authenticated.
            if (!ReceiveServiceUtilities.IsTlsHandshakingStatusValid(stream))
            {
                MeshLogger.Trace(
                    $"Client connection for {clientIp} for admin port is dropped due to TLS handshaking not successful.");
                return;
            }

            isTlsHandShakingSuccessful = true;
        }
        catch (Exception e)
        {
            MeshLogger.Trace($"Unexpected exception -Message: {e.Message} StackTrace: {e.StackTrace}",
                EventSeverity.Warning);
            // Returning here still runs the finally block, which closes the connection because the
            // success flag was never set.
            return;
        }
        finally
        {
            idleChecker?.Dispose();
            // Only a failed or aborted handshake closes here; on success, client and stream pass
            // to HandleReceiveLoopAsync, whose own finally closes them.
            if (!isTlsHandShakingSuccessful)
                ReceiveServiceUtilities.CloseConnection(_server.DoSMitigationServicesAdminPort, client, stream,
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
            if (!IsConnectionValid(stream, clientIp)) return;
            // IsConnectionValid must run before this line because it reads the same entry;
            // removing it afterwards stops the table from growing by one chain per connection.
            _certificateTable.Remove(stream.RemoteCertificate.GetCertHashString() ?? string.Empty);

            // This is a console session
            var con = new MeshConsole(client, stream, true);
            int connectedConsolesCount;
            // The count is read under the same lock as the insert, so the tracked value includes
            // this console. Indexer assignment replaces a console with the same id instead of
            // throwing.
            lock (_server.consoles)
            {
                _server.consoles[con.consoleidhex] = con;
                connectedConsolesCount = _server.consoles.Count;
            }

            SoftwareManager.Manager.SetTracking("ConConsoles",
                connectedConsolesCount.ToString());
            // Awaiting keeps the connection open for the whole console session; the finally block
            // closes it when StartAsync returns or throws.
            await con.StartAsync(_server.DoSMitigationServicesAdminPort.RateLimitingPostAuthService).ConfigureAwait(false);
        }
        catch (Exception exception)
        {
            _server.Debug(EventSeverity.Error, "Failed to handle connection for admin port.",
                exception);
        }
        finally
        {
            ReceiveServiceUtilities.CloseConnection(_server.DoSMitigationServicesAdminPort, client, stream,
                clientIp);
        }
    }

    private bool IsClientCertChainValid(object sender, X509Certificate cert,
        X509Chain chain, SslPolicyErrors errors)
    {
        return ReceiveServiceUtilities.IsClientCertChainValid(_certificateTable, cert, chain);
    }

    private bool IsConnectionValid(SslStream stream, string clientIp)
    {
        if (stream.RemoteCertificate == null)
        {
            _server.Debug(EventSeverity.Error,
                $"The incoming connection from {clientIp} for admin port does not have client certificate.", null);
            return false;
        }

        // Fails when the callback stored nothing for this certificate hash, or stored an empty
        // array.
        if (_certificateTable[stream.RemoteCertificate.GetCertHashString() ?? string.Empty] is not X509Certificate2[] chain || chain.Length == 0)
        {
            _server.Debug(EventSeverity.Error,
                $"The incoming connection from {clientIp} for admin port does not have client certificate chain.",
                null);
            return false;
        }

        var eeCert = new X509Certificate2(stream.RemoteCertificate);
        var status = _server.certOperation.GetCertificateStatusWithCRL(eeCert, CentralServer.rootCertificate, _server.CRL);
        // NoCRL and NoPrivateKey are accepted alongside NoError, so a missing revocation list or a
        // leaf without a private key still lets the console in; any other status rejects it.
        if (status.code != CertificateOperations.ValidationStatus.EnumCertificateStatus.NoError &&
            status.code != CertificateOperations.ValidationStatus.EnumCertificateStatus.NoCRL &&
            status.code != CertificateOperations.ValidationStatus.EnumCertificateStatus.NoPrivateKey)
        {
            _server.Debug(EventSeverity.Error,
                $"The incoming connection from {clientIp} for admin port does not have the matching client certificate.",
                null);
            return false;
        }

        return true;
    }
}
