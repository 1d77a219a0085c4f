using System;
using System.Net.Security;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Collections;
using MeshInterface;


//
// The mini-router will forward traffic toward a MeshAgent. All data between the client and the agent
// will be passed through this mini-router, making sure it is routed to the right server.
//
// Usage: Construct using MiniRouterFactory or MiniRouter, call Start() and it will return a port number to use in a tcp() 
// connection to talk to the agent. Call Stop()/Dispose() when done and the port will no longer be valid.
//
namespace MeshServersCommon.code.MiniRouter
{
    public class MiniRouter : IMiniRouter
    {
        // Parent router info
        private string _cookie;                                                   // Cookie to send
        private string _serverHostName;
        private int _serverPort;

        // Current router info
        TcpListener _listener;                      // MiniRouter socket acceptor
        private bool _exit;                         // True if we are stopping
        private int _connectCounter = 0;
        private readonly ArrayList _routerClients = new ArrayList();   // Connection pairs of this router, closed by Stop()

        // Client connection info
        private readonly byte[] _endpointId;
        private readonly int _clientPort;
        private readonly string _userName;
        private readonly Guid _userId;
        private bool _isOob;

        // Target connection info
        private readonly string _routingKey;                                   // Routing key, domain + server ID of this CIRA server
        private readonly Hashtable _swarmServers;
        private readonly ICertificateOperations _certOperation = new CertificateOperations(null, null);

        // MTLS Authentication
        private X509Certificate2 _mtlsClientCertificate;                        // Client certificate used to connect to the CIRA server
        private readonly X509Certificate2 _mtlsRootCertificate;                 // Root certificate
        private readonly byte[] _crl;
        public bool SecureMtls = false;                                         // If true, communication to the agent will be protected with mutal authetnication TLS

        // Local port information to connect to this MiniRouter instance via 'tcp()'.
        public int LocalPort { get; private set; }

        // Log Method
        public event OnDebugHandler OnDebug;

        private void Debug(string msg) { if (OnDebug != null) { OnDebug.Invoke(this, msg); } }

        public delegate void OnDebugHandler(object sender, string message);

        public MiniRouter()
        {
            // Empty constructor
        }

        public MiniRouter(byte[] endpointId, int clientPort, string userName, Guid userId, bool isOob, string routingKey, Hashtable swarmServers, X509Certificate2 clientCertificate, X509Certificate2 rootCertificate, byte[] crl)
        {
            _endpointId = endpointId;
            _clientPort = clientPort;
            _userName = userName;
            _userId = userId;
            _isOob = isOob;
            _routingKey = routingKey;
            _swarmServers = swarmServers;
            _mtlsClientCertificate = clientCertificate;
            _mtlsRootCertificate = rootCertificate;
            _crl = crl;
        }

        public int Start()
        {
            RoutingCookie routingCookie = new RoutingCookie
            {
                version = (_isOob == true) ? ((byte)1) : ((byte)2),
                address = IPAddress.Loopback,
                hostname = "x",
                nodeid = _endpointId,
                port = (ushort)_clientPort,
                oob = _isOob,
                tls = false,
                username = _userName
            };
            string routingCookieString = RoutingCookie.EncodeRoutingCookie(_routingKey, routingCookie, null);
            if (routingCookieString == null) { return 0; }

            // Set some default IP addresses and ports
            if (_clientPort == 16993 || _clientPort == 16995)
            {
                // Dirrect TCP connection is used
                SecureMtls = false;
            }
            else
            {
                // TLS connection is used
                SecureMtls = true;
            }

            // Start by looking up the best agent connections to use.
            IPEndPoint selectedIpEndPoint = null;
            // This call can change _isOob through ref, so the cookie is encoded again with the
            // updated oob and version.
            ushort switchToServerId = MeshDatabase.FindBestSwarmServer(_userId, null, _endpointId, ref _isOob, _clientPort);
            routingCookie.version = (_isOob == true) ? ((byte)1) : ((byte)2);
            routingCookie.oob = _isOob;
            routingCookieString = RoutingCookie.EncodeRoutingCookie(_routingKey, routingCookie, null);
            if (routingCookieString == null) { return 0; }
            // A server id of 0 means no route was found. Start returns 0 in place of a port in
            // every failure case.
            if (switchToServerId == 0) { return 0; } // No routing found, return zero.
            if (_swarmServers.ContainsKey(switchToServerId)) { selectedIpEndPoint = ((IPEndPoint)_swarmServers[switchToServerId]); }
            if (selectedIpEndPoint == null) { return 0; }

            // Check that the user session client certificate is valid
            CertificateOperations.ValidationStatus status = _certOperation.GetCertificateStatusWithCRL(_mtlsClientCertificate, _mtlsRootCertificate, _crl);
            // An invalid session certificate does not stop the start. The certificate is dropped,
            // so the outgoing TLS handshake is offered no client certificate, and server-side
            // local TLS has no certificate to present.
            if (status.code != CertificateOperations.ValidationStatus.EnumCertificateStatus.NoError) 
            {
                _mtlsClientCertificate = null;
                Debug("#Error: " + status.message); 
            }

            // Get a usable connection
            if (selectedIpEndPoint != null)
            {
                _serverHostName = selectedIpEndPoint.Address.ToString();
                _serverPort = selectedIpEndPoint.Port;

                // Save the routing cookie
                _cookie = routingCookieString;

                // Start the mini-router server
                return StartEx();
            }
            else
            {
                throw new NullReferenceException();
            }
        }


        // Dispose of this object and clean up resources
        public void Dispose()
        {
            Stop();
        }

        // Start the mini-router
        private int StartEx()
        {
            // If we are already running, return the existing port
            if (_listener != null) { return LocalPort; }
            _exit = false;
            // Port 0 lets the OS pick a free port, and only loopback clients can connect to it.
            _listener = new TcpListener(IPAddress.Loopback, 0);
            _listener.Start();
            _listener.BeginAcceptTcpClient(AcceptTcpClientSink, null);
            LocalPort = ((IPEndPoint)_listener.LocalEndpoint).Port;
            return LocalPort;
        }

        // Stop the mini-router
        public void Stop()
        {
            if (_listener == null) { return; }
            // _exit is shared by every connection on this router. Any callback that sees it set
            // tears down its own pair, so Stop() ends all relaying. The pairs are
            // closed here too: each holds its relay and the endpoint's channel open until closed.
            _exit = true;
            _listener.Stop();
            _listener = null;
            LocalPort = 0;
            lock (_routerClients) { foreach (MiniRouterClients routerClients in _routerClients) { ShutdownClients(routerClients); } _routerClients.Clear(); }
        }

        // Shutdown client connections
        public void ShutdownClients(MiniRouterClients routerClients)
        {
            Debug("#" + routerClients.Counter + ": ShutdownClients()");
            // Each side is closed only if its socket is still connected. Close calls are wrapped
            // one by one so a failure in one does not skip the rest. This can run more than once
            // for the same pair, from both read loops.
            if (routerClients.Client != null && routerClients.Client.Client != null && routerClients.Client.Client.Connected)
            {
                try { routerClients.Client.Client.Disconnect(false); } catch (Exception) { }
                try { routerClients.Client.Client.Close(); } catch (Exception) { }
                try { routerClients.CStream?.Close(); routerClients.CStream?.Dispose(); } catch (Exception) { }
                try { routerClients.Client.Close(); } catch (Exception) { }
            }
            if (routerClients.TClient != null && routerClients.TClient.Client != null && routerClients.TClient.Client.Connected)
            {
                try { routerClients.TClient.Client.Disconnect(false); } catch (Exception) { }
                try { routerClients.TClient.Client.Close(); } catch (Exception) { }
                try { routerClients.TStream?.Close(); routerClients.TStream?.Dispose(); } catch (Exception) { }
                try { routerClients.TClient.Close(); } catch (Exception) { }
            }
        }

        // TCP accept
        public void AcceptTcpClientSink(IAsyncResult ar)
        {
            // Stop() makes the pending accept complete with an exception, so this check keeps that
            // from being handled as a new client.
            if (_exit == true) return;
            MiniRouterClients routerClients = new MiniRouterClients { Client = null };
            try
            {
                routerClients.Client = _listener.EndAcceptTcpClient(ar);
                lock (_routerClients) { _routerClients.Add(routerClients); }
            }
            catch (Exception) { _exit = true; }

            try
            {
                if (routerClients.Client != null)
                {
                    if (SecureMtls == true)
                    {
                        SslStream sslClientStream = new SslStream(routerClients.Client.GetStream(), false, RemoteCertificateValidation);
                        // The second argument asks the local client for a certificate, which
                        // RemoteCertificateValidation then checks against the root and CRL.
                        sslClientStream.AuthenticateAsServer(_mtlsClientCertificate, true, MeshUtils.GetSupportedSslProtocolType(true), false);
                        // After a failed check, CStream is still assigned. The later step is
                        // skipped only because Client is now null.
                        if ((sslClientStream.IsEncrypted != true) || (sslClientStream.IsMutuallyAuthenticated != true) || (sslClientStream.IsSigned != true))
                        {
                            Debug("AcceptTcpClientSink() - MTLS Authentication Fail.");
                            ShutdownClients(routerClients); routerClients.Client = null;
                        }
                        routerClients.CStream = sslClientStream;
                    }
                }
                else
                {
                    _exit = true;
                }
            }
            catch (Exception ex) { Debug("AcceptTcpClientSink() - Exception: {0}" + ex.Message); ShutdownClients(routerClients); routerClients.Client = null; }

            try
            {
                if (routerClients.Client != null && _exit == false)
                {
                    routerClients.TClient = new TcpClient();
                    // The counter only tags debug lines so callbacks from the same connection pair
                    // can be matched up.
                    Debug("#" + (routerClients.Counter = (++_connectCounter)) + ": AcceptTcpClientSink() - Direct");
                    routerClients.TClient.BeginConnect(_serverHostName, _serverPort, AcceptTcpClientConnect, routerClients);
                }
            }
            catch (Exception ex) { Debug("AcceptTcpClientSink() - Exception: {0}" + ex.Message); ShutdownClients(routerClients); }

            // Re-arming the accept here keeps the listener taking new clients whatever happened to
            // this one.
            try { _listener.BeginAcceptTcpClient(AcceptTcpClientSink, null); }
            catch (Exception ex) { _exit = true; Debug("AcceptTcpClientSink() - Exception: {0}" + ex.Message); }
        }

        // TCP Connect
        public void AcceptTcpClientConnect(IAsyncResult ar)
        {
            MiniRouterClients routerClients = ar.AsyncState as MiniRouterClients;

            // The outgoing connect may finish after Stop(), so its socket is closed at once rather
            // than relayed.
            if (_exit == true) { ShutdownClients(routerClients); return; }

            Debug("#" + routerClients.Counter + ": AcceptTcpClientConnect()");

            try
            {
                routerClients.TClient.EndConnect(ar);
            }
            catch (Exception)
            {
                Debug("#" + routerClients.Counter + ": AcceptTcpClientConnect() - Exception");
                ShutdownClients(routerClients);
                return;
            }

            try
            {
                routerClients.TStream = new SslStream(routerClients.TClient.GetStream(), false, RemoteCertificateValidation);
                X509CertificateCollection cc = null;
                if (_mtlsClientCertificate != null) { cc = new X509Certificate2Collection { _mtlsClientCertificate }; }
                // The empty target host name is passed on purpose. Server identity is decided only
                // by RemoteCertificateValidation, not by name matching.
                routerClients.TStream.BeginAuthenticateAsClient(string.Empty, cc, MeshUtils.GetSupportedSslProtocolType(true), false, OnAuthenticated, routerClients);
            }
            catch (Exception)
            {
                Debug("#" + routerClients.Counter + ": AcceptTcpClientConnect() - Exception at sslstream creation.");
                routerClients.TStream?.Close();
                routerClients.TStream?.Dispose();
                ShutdownClients(routerClients);
            }
        }

        /// <summary>
        /// Client-to-server direction. It reads from the local client stream, writes those bytes
        /// synchronously to the TLS stream, and then posts the next read with the same buffer and
        /// args. A read of zero bytes, a failed read, or a write error ends the whole pair.
        /// </summary>
        public void ClientEndRead(IAsyncResult ar)
        {
            object[] args = ar.AsyncState as object[];
            MiniRouterClients routerClients = args[0] as MiniRouterClients;
            byte[] buf = args[1] as byte[];
            // The stream is dynamic because it may be an SslStream (TLS mode) or a NetworkStream
            // (plain mode). The BeginRead and EndRead calls bind at run time.
            dynamic stream = GetClientStream(routerClients);
            SslStream tstream = routerClients.TStream;
            if (_exit == true) { ShutdownClients(routerClients); return; }

            int len = 0;
            // Any exception from EndRead leaves len at 0, which is treated like a clean close.
            try { if (routerClients.Client != null && routerClients.Client.Connected) { len = stream.EndRead(ar); } } catch (Exception) { }
            if (len > 0)
            {
                try
                {
                    tstream.Write(buf, 0, len);
                    stream.BeginRead(buf, 0, buf.Length, new AsyncCallback(ClientEndRead), args);
                }
                catch (Exception)
                {
                    ShutdownClients(routerClients);
                }
            }
            else
            {
                ShutdownClients(routerClients);
            }
        }

        /// <summary>
        /// Server-to-client direction, mirroring ClientEndRead. It reads from the TLS stream and
        /// writes to the local client stream.
        /// </summary>
        public void TClientEndRead(IAsyncResult ar)
        {
            object[] args = ar.AsyncState as object[];
            MiniRouterClients routerClients = args[0] as MiniRouterClients;
            byte[] buf = args[1] as byte[];
            dynamic stream = GetClientStream(routerClients);
            SslStream tstream = routerClients.TStream;
            if (_exit == true) { ShutdownClients(routerClients); return; }

            int len = 0;
            try { if (routerClients.TClient != null && routerClients.TClient.Connected) { len = tstream.EndRead(ar); } } catch (Exception) { }

            if (len > 0)
            {
                try
                {
                    stream.Write(buf, 0, len);
                    tstream.BeginRead(buf, 0, buf.Length, TClientEndRead, args);
                }
                catch (Exception)
                {
                    ShutdownClients(routerClients);
                }
            }
            else
            {
                ShutdownClients(routerClients);
            }
        }

        private void OnAuthenticated(IAsyncResult asyncResult)
        {
            MiniRouterClients routerClients = asyncResult.AsyncState as MiniRouterClients;
            dynamic stream = GetClientStream(routerClients);
            SslStream sslStream = routerClients.TStream;
            try
            {
                // End the authentication process
                if (_exit == true) { ShutdownClients(routerClients); return; }
                sslStream.EndAuthenticateAsClient(asyncResult);
                // Mutual authentication is required on the peer link as well. A handshake without
                // a client certificate fails here and closes the pair.
                if ((sslStream.IsEncrypted == false) || (sslStream.IsSigned == false) || (sslStream.IsMutuallyAuthenticated == false))
                    throw new Exception("The SSL stream does not meet security requirements.");

                // Send the routing cookie
                byte[] cookie = Encoding.UTF8.GetBytes(_cookie);
                using (System.IO.MemoryStream writer = new System.IO.MemoryStream())
                {
                    // Every frame to the peer server starts with a 2-byte big-endian type, then a
                    // 2-byte big-endian length. The length counts the 4 header bytes too, so a
                    // 100-byte cookie gives a length of 104.
                    writer.Write(BitConverter.GetBytes((IPAddress.HostToNetworkOrder((short)1012))), 0, 2);
                    // The length is cast to short, so a cookie longer than 32763 bytes would
                    // overflow the 2-byte field.
                    writer.Write(BitConverter.GetBytes((IPAddress.HostToNetworkOrder((short)(cookie.Length + 4)))), 0, 2);
                    writer.Write(cookie, 0, cookie.Length);
                    byte[] cookieWithHeader = writer.ToArray();
                    sslStream.Write(cookieWithHeader, 0, cookieWithHeader.Length);
                }
                
                // Relay data between Agent and CIRA server
                byte[] clientBuf = new byte[32000];
                // Two independent read loops start here, one for each direction. Each loop owns
                // its own 32000-byte buffer, so the two directions never share a buffer.
                stream.BeginRead(clientBuf, 0, clientBuf.Length, new AsyncCallback(ClientEndRead), new object[] { routerClients, clientBuf });
                byte[] xbuf = new byte[32000];
                sslStream.BeginRead(xbuf, 0, xbuf.Length, TClientEndRead, new object[] { routerClients, xbuf });
            }
            catch (Exception)
            {
                Debug("#" + routerClients.Counter + ": OnAuthenticated() - Exception.");
                ShutdownClients(routerClients);
            }
        }

        // Server side check agent to CIRA server connection
        private bool RemoteCertificateValidation(object sender, X509Certificate certificate, X509Chain chain, SslPolicyErrors sslPolicyErrors)
        {
            if (certificate == null)
            {
                Debug("The remote TLS server certificate is not available.");
                return false;
            }

            X509Certificate2 cert = new X509Certificate2(certificate);
            CertificateOperations.ValidationStatus status = _certOperation.GetCertificateStatusWithCRL(cert, _mtlsRootCertificate, _crl);
            // NoPrivateKey counts as success because a remote certificate never carries its
            // private key.
            if (status.code == CertificateOperations.ValidationStatus.EnumCertificateStatus.NoError || status.code == CertificateOperations.ValidationStatus.EnumCertificateStatus.NoPrivateKey) { return true; }
            Debug("#Error: " + status.message);
            return false;
        }

        // Return the correct client stream based on type.
        private dynamic GetClientStream(MiniRouterClients routerClients)
        {
            try
            {
                if (SecureMtls == true) return routerClients.CStream; // Return a TLS stream for agent connections
                return routerClients.Client.GetStream(); // Return a plain TCP stream for MPS connections
            }
            catch (Exception ex)
            {
                Debug("GetClientStream - Exception: {0}" + ex.Message);
                ShutdownClients(routerClients);
                return null;
            }
        }
    }

    /// <summary>
    /// This holds the values shared by every session so that each GetMiniRouter call only needs the
    /// per-session details.
    /// </summary>
    public class MiniRouterFactory : IMiniRouterFactory
    {
        // Target connection information
        private readonly string _routingKey;                                   // Routing key, domain + server ID of this CIRA server
        private readonly Hashtable _swarmServers;

        // MTLS
        private readonly X509Certificate2 _clientCertificate;
        private readonly X509Certificate2 _rootCertificate;
        private readonly byte[] _crl;

        public MiniRouterFactory(string routingKey, Hashtable swarmServers, X509Certificate2 clientCertificate, X509Certificate2 rootCertificate, byte[] crl)
        {
            _routingKey = routingKey;
            _swarmServers = swarmServers;
            _clientCertificate = clientCertificate;
            _rootCertificate = rootCertificate;
            _crl = crl;
        }

        public IMiniRouter GetMiniRouter(byte[] endpointId, int clientPort, string userName, Guid userId, bool isOob)
        {
            return new MiniRouter(endpointId, clientPort, userName, userId, isOob, _routingKey, _swarmServers, _clientCertificate, _rootCertificate, _crl);
        }
    }
}
