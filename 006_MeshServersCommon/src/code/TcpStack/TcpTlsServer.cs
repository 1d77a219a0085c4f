/*
 * Runs a TLS listener that requires client certificates and passes each complete, non-keep-alive
 * message to the _onReadComplete callback. StartAsync accepts sockets in a loop and drops those
 * refused by the connection-count or pre-authentication rate checks. It hands the rest to a
 * background task, which does the handshake in ProcessClientAsync and then loops in
 * ProcessMessageAsync. There, ReadMessage assembles one MessageCapsule per call from reads of up
 * to 1024 bytes. Once a connection passes the count check, each of its exit paths reaches one
 * DecrementConnectionCountForIp call.
 */
using MeshInterface;
using System;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;
using MeshServersCommon.code.DoSMitigation;

namespace MeshServersCommon.code.TcpStack
{
    public class TcpTlsServer : ITcpTlsServer
    {
        private readonly X509Certificate2 _serverCert;
        private readonly X509Certificate2 _rootCert;
        private readonly ushort _port;
        private readonly Action<MessageCapsule> _onReadComplete;
        private TcpListener _tcpListener;
        private const int BufferSize = 1024;
        private readonly byte[] _crl;
        private bool _isStopped;
        private readonly code.DoSMitigation.DoSMitigationServices _dosMitigationServices;

        public TcpTlsServer(X509Certificate2 serverCert, X509Certificate2 rootCert, byte[] crl, ushort port, Action<MessageCapsule> onReadComplete, code.DoSMitigation.DoSMitigationServices dosMitigationServices)
        {
            _serverCert = serverCert;
            _rootCert = rootCert;
            _port = port;
            _onReadComplete = onReadComplete;
            _crl = crl;
            _dosMitigationServices = dosMitigationServices;
        }

        public async Task StartAsync()
        {
            _isStopped = false;
            _tcpListener = new TcpListener(IPAddress.Any, _port);
            _tcpListener.Start();

            // The cleanup timers of both rate limiters start with the listener and are stopped
            // again in Stop.
            _dosMitigationServices.RateLimitingPreAuthService.StartCleanupTimer();
            _dosMitigationServices.RateLimitingPostAuthService.StartCleanupTimer();

            while (!_isStopped)
            {
                var client = await _tcpListener.AcceptTcpClientAsync().ConfigureAwait(false);
                var ipStr = ((System.Net.IPEndPoint)client.Client.RemoteEndPoint).Address.ToString();

                // Early Connection Limits
                if (!_dosMitigationServices.ConnectionCountCheckingService.IsConnectionAcceptedFromIp(ipStr))
                {
                    // No decrement on this path, whereas every later rejection or close decrements
                    // the count for ipStr.
                    client.GetStream().Close();
                    client.Close();
                    continue;
                }

                // Pre-Authentication Rate Limiting
                if (!_dosMitigationServices.RateLimitingPreAuthService.IsPreAuthConnectionAcceptedFromIp(ipStr))
                {
                    // This connection already passed the count check, so its count is released
                    // before the socket is dropped.
                    _dosMitigationServices.ConnectionCountCheckingService.DecrementConnectionCountForIp(ipStr);
                    client.GetStream().Close();
                    client.Close();
                    MeshLogger.Trace($"Connection rejected. Client IP: {ipStr}", SoftwareManager.EventSeverity.Console);
                    continue;
                }

                // Handshake and reading run on a discarded background task, so a slow or idle
                // client does not hold up the accept loop.
                _ = Task.Run(async () => await AcceptTcpClientAsync(client).ConfigureAwait(false));
            }
        }

        public void Stop()
        {
            // The flag ends the accept loop and each per-client read loop at their next check.
            _isStopped = true;
            _tcpListener?.Stop();

            _dosMitigationServices.RateLimitingPreAuthService.StopCleanupTimer();
            _dosMitigationServices.RateLimitingPostAuthService.StopCleanupTimer();
        }

        private async Task AcceptTcpClientAsync(TcpClient client)
        {
            if (client == null)
            {
                return;
            }

            var stream = await ProcessClientAsync(client).ConfigureAwait(false);
            if (stream == null)
            {
                return;
            }

            await ProcessMessageAsync(stream, client).ConfigureAwait(false);
        }

        private async Task<SslStream> ProcessClientAsync(TcpClient client)
        {
            var clientIp = string.Empty;
            // returnSslStream stays null unless the handshake fully succeeds, so the finally block
            // can tell success from every failure, including the return null inside the try.
            IIdleTimeoutChecker idleChecker    = null;
            SslStream           returnSslStream = null;
            SslStream           sslStream      = null;

            try
            {
                clientIp = ((IPEndPoint)client.Client.RemoteEndPoint).Address.ToString();
                sslStream = new SslStream(client.GetStream(), false, IsValidServerCertificate);
                // The idle checker covers only the handshake: it starts before
                // AuthenticateAsServerAsync and is disposed in the finally whatever the outcome.
                idleChecker = _dosMitigationServices.IdleTimeoutCheckingService.GetIdleCheckerForTargetConnection();
                idleChecker.StartChecking(clientIp, sslStream, client);

                // true makes the client present a certificate, which IsValidServerCertificate then
                // judges; false turns off the platform revocation check, leaving revocation to the
                // CRL.
                await sslStream.AuthenticateAsServerAsync(_serverCert, true,
                    MeshUtils.GetSupportedSslProtocolType(true), false).ConfigureAwait(false);

                if (!sslStream.IsEncrypted || !sslStream.IsSigned || !sslStream.IsMutuallyAuthenticated)
                {
                    MeshLogger.Trace($"Client connection for {clientIp} for blast message port is dropped due to TLS handshaking not successful.",
                        SoftwareManager.EventSeverity.Information);
                    return null;
                }
                else
                {
                    returnSslStream = sslStream;
                    return sslStream;
                }
            }
            catch (Exception e)
            {
                MeshLogger.Trace($"Unexpected exception -Message: {e.Message} StackTrace: {e.StackTrace}",
                    SoftwareManager.EventSeverity.Warning);
                return null;
            }
            finally
            {
                idleChecker?.Dispose();

                // On failure the count is released and both stream and socket are closed here; on
                // success, ProcessMessageAsync takes them over and closes them itself.
                if (returnSslStream == null)
                {
                    _dosMitigationServices.ConnectionCountCheckingService.DecrementConnectionCountForIp(clientIp);
                    sslStream?.Close();
                    client.Close();
                }
            }
        }

        private async Task ProcessMessageAsync(SslStream stream, TcpClient client)
        {
            string clientIp = string.Empty;

            try
            {
                clientIp = ((IPEndPoint)client.Client.RemoteEndPoint).Address.ToString();

                do //Read until state changes to complete
                {
                    // Each call yields one message; null means the peer closed or parsing ended in
                    // the Error state, and either ends this connection.
                    var message = await ReadMessage(stream, client).ConfigureAwait(false);
                    if (message != null)
                    {
                        // Only label "a" with an empty body counts as a keep-alive; label "a" with
                        // a body goes to the callback like any other message.
                        if (message.Label != "a" || message.Message.Length != 0)
                        {
                            _onReadComplete.Invoke(message); //Call to handle full message
                        }
                        else
                        {
                            //Keep alive
                            MeshLogger.Trace("Keep alive received", SoftwareManager.EventSeverity.Console);
                        }
                    }
                    else //If message is null, it means the client has been disconnected
                    {
                        MeshLogger.Trace($"A client has disconnected ", SoftwareManager.EventSeverity.Console);
                        break;
                    }
                } while (!_isStopped);
            }
            catch (Exception e)
            {
                // Any exception, including the one ReadMessage raises for read, rate-check or
                // parse failures, ends only this client's loop.
                MeshLogger.Trace($"Unexpected exception -Message: {e.Message} StackTrace: {e.StackTrace}", SoftwareManager.EventSeverity.Console);
            }

            // Reached after both a normal exit and a logged exception, giving the connection its
            // one decrement and closing what ProcessClientAsync handed over.
            _dosMitigationServices.ConnectionCountCheckingService.DecrementConnectionCountForIp(clientIp);
            stream?.Close();
            client?.Close();
        }

        private async Task<MessageCapsule> ReadMessage(SslStream sslStream, TcpClient client)
        {
            // A fresh buffer and MessageCapsule per call mean no parse state carries over between
            // messages.
            var buffer = new byte[BufferSize];
            var messageCapsule = new MessageCapsule();
            try
            {
                do
                {
                    // A read returns up to 1024 decrypted bytes, and 0 means the peer closed its
                    // side; the rate check below runs once per read, not once per message.
                    var bytesRead = await sslStream.ReadAsync(buffer, 0, buffer.Length).ConfigureAwait(false);
                    if (bytesRead == 0)
                    {
                        return null;
                    }

                    // Post-Authentication Rate Limiting
                    _dosMitigationServices.RateLimitingPostAuthService.CheckPostAuthRequestFromIp(((IPEndPoint)client.Client.RemoteEndPoint).Address.ToString());

                    // Only the bytes actually read are copied, so stale bytes from an earlier,
                    // longer read never reach the parser; a 1500-byte message read as 1024 then
                    // 476 bytes gives two chunks of exactly those sizes.
                    var chunk = new byte[bytesRead];
                    Array.Copy(buffer, chunk, bytesRead);
                    messageCapsule.ParseMessageByChunks(chunk);
                } while (messageCapsule.State != MessageCapsule.MessageState.Complete
                         && messageCapsule.State != MessageCapsule.MessageState.Error);
            }
            catch (Exception)
            {
                // Any failure in the loop, from reading, the rate check or parsing, is replaced by
                // this generic exception, which ProcessMessageAsync logs before closing the
                // connection.
                throw new Exception("A client has disconnected");
                
            }

            // The loop exits only on Complete or Error, and Error maps to null, which the caller
            // treats like a disconnect.
            return messageCapsule.State == MessageCapsule.MessageState.Complete
                ? messageCapsule
                : null;
        }

        /// <summary>
        /// Here the certificate judged is the one the client presents. A missing certificate fails;
        /// otherwise the result holds only when IsCertIssuedByRoot accepts it against _rootCert
        /// and, when a CRL is set, IsRevoked reports it not revoked.
        /// </summary>
        private bool IsValidServerCertificate(object sender, X509Certificate cert, X509Chain chain,
                                              SslPolicyErrors sslPolicyErrors)
        {
            if (cert == null)
            {
                return false;
            }

            var certToCheck = new X509Certificate2(cert);
            ICertificateOperations cOps = new CertificateOperations();

            bool returnValue = cOps.IsCertIssuedByRoot(certToCheck, _rootCert);

            if (_crl != null)
            {
                returnValue &= !cOps.IsRevoked(_crl, certToCheck);
            }
            return returnValue;
        }
    }
}
