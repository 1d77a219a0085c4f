/*
 * Opens one outbound TCP connection and wraps it in an SslStream that presents a client
 * certificate and insists on a mutually authenticated, encrypted and signed session. Start
 * connects, records the local address and runs the handshake. During the handshake,
 * IsValidServerCertificate judges the server against the configured root and the optional CRL.
 * SendMessageAsync writes through the shared _sslStream after a successful Start, and Stop closes
 * both the stream and the socket.
 */
using MeshInterface;
using System;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;

namespace MeshServersCommon.code.TcpStack
{
    internal class TcpTlsClient : ITcpTlsClient
    {
        private readonly string _targetServer;
        private readonly ushort _port;
        private readonly X509Certificate2Collection _x509Certificate2Collection;
        private readonly X509Certificate2 _rootCert;
        private bool _isConnected;
        private SslStream _sslStream;
        private byte[] _crl;
        private string _localIp;
        private TcpClient _tcpClient;


        public string GetLocalIp()
        {
            return _localIp;
        }

        public string GetRemoteIp()
        {
            return _targetServer;
        }

        public ushort GetPort()
        {
            return _port;
        }

        public TcpTlsClient(string targetServer, ushort port, X509Certificate2 clientCert, X509Certificate2 rootCert, byte[] crl)
        {
            _targetServer = targetServer;
            _port = port;
            _rootCert = rootCert;
            _isConnected = false;
            _x509Certificate2Collection = new X509Certificate2Collection(clientCert);
            _crl = crl;
        }

        public async Task Start()
        {
            try
            {
                // This TcpClient constructor connects synchronously, so name-resolution or connect
                // failures throw here and reach the catch below.
                _tcpClient = new TcpClient(_targetServer, _port);
                _localIp = ((System.Net.IPEndPoint)_tcpClient.Client.LocalEndPoint).Address.ToString();
                _sslStream = new SslStream(_tcpClient.GetStream(), false, IsValidServerCertificate, null);
                // The final false turns off the platform's revocation checking; revocation is
                // tested only through the CRL in IsValidServerCertificate.
                await _sslStream.AuthenticateAsClientAsync(_targetServer, _x509Certificate2Collection,
                    MeshUtils.GetSupportedSslProtocolType(true), false).ConfigureAwait(false);

                // The exception thrown here is caught below, which logs it and also closes the
                // stream.
                if (!_sslStream.IsEncrypted || !_sslStream.IsSigned || !_sslStream.IsMutuallyAuthenticated)
                {
                    _tcpClient.Close();
                    throw new Exception($"The SSL stream does not meet security requirements.");
                }

                _isConnected = true;
            }
            catch (Exception e)
            {
                // Failures are logged, not rethrown, so a caller sees them only as IsConnected
                // returning false.
                MeshLogger.Trace($"Unexpected exception -Message: {e.Message} StackTrace: {e.StackTrace}", SoftwareManager.EventSeverity.Console);
                _tcpClient?.Close();
                _sslStream?.Close();
                _isConnected = false;
            }
        }

        public void Stop()
        {
            _isConnected = false;
            _sslStream?.Close();
            _tcpClient?.Close();
        }

        public bool IsConnected()
        {
            return _isConnected;
        }

        public async Task SendMessageAsync(byte[] message)
        {
            // Needs a successful Start first: before Start, _sslStream is null.
            await _sslStream.WriteAsync(message, 0, message.Length).ConfigureAwait(false);
            await _sslStream.FlushAsync().ConfigureAwait(false);
        }


        /// <summary>
        /// The result rests only on IsCertIssuedByRoot accepting the server certificate against
        /// _rootCert and, if a CRL was given, on IsRevoked reporting it not revoked.
        /// </summary>
        private bool IsValidServerCertificate(object sender, X509Certificate cert, X509Chain certChain,
                                              SslPolicyErrors sslPolicyErrors)
        {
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
