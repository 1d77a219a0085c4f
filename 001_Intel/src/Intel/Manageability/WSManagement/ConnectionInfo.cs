using System;
using System.Net;
using System.Security.Cryptography.X509Certificates;

namespace Intel.Manageability.WSManagement
{
    /// <summary>
    /// Where and how a WS-Management client connects: the address it sends to (target and
    /// connection port, which may be a local tunnel), the Intel AMT port behind it, the
    /// credentials and the TLS options.
    /// </summary>
    public class ConnectionInfo
    {
        private const string DEFAULT_WSMAN_SERVICE = "/wsman";

        public enum AuthMethod
        {
            Digest,
            Kerberos
        }

        private readonly int _connectionPort;
        private readonly string _servicePath;

        /// <param name="target">Host name or address to connect to.</param>
        /// <param name="port">Port to connect to.</param>
        /// <param name="amtPort">Intel AMT port of the device (16992, or 16993 with TLS).</param>
        /// <param name="certificate">Text to find a client certificate by in the certificate stores.</param>
        /// <param name="clientCertificate">Client certificate for mutual TLS.</param>
        /// <param name="servicePath">Path of the WS-Management service; null for /wsman.</param>
        public ConnectionInfo(string target, int port, int amtPort, string userName, string password, bool secure,
            string certificate, X509Certificate2 clientCertificate, AuthMethod auth, IWebProxy proxy, string servicePath)
        {
            if (string.IsNullOrEmpty(target))
            {
                throw new ArgumentNullException("target");
            }
            Host = target;
            _connectionPort = port;
            Port = amtPort;
            UserName = userName;
            Password = password;
            Secure = secure;
            Certificate = certificate;
            ClientCertificate = clientCertificate;
            Auth = auth;
            Proxy = proxy;
            _servicePath = servicePath ?? DEFAULT_WSMAN_SERVICE;
        }

        public string Host { get; private set; }

        /// <summary>
        /// The Intel AMT port of the device.
        /// </summary>
        public int Port { get; private set; }

        public string UserName { get; private set; }

        public string Password { get; private set; }

        public bool Secure { get; set; }

        public string Certificate { get; private set; }

        public X509Certificate2 ClientCertificate { get; private set; }

        public AuthMethod Auth { get; private set; }

        public IWebProxy Proxy { get; private set; }

        /// <summary>
        /// Mutual TLS is used when a client certificate is given, as an object or by name, on a TLS
        /// connection, and on a local tunnel's port (connection port other than the Intel AMT port),
        /// whose mini router takes the traffic of a plain Intel AMT port over mutual TLS only.
        /// </summary>
        public bool SecureMTLS
        {
            get { return (Secure || _connectionPort != Port) && (ClientCertificate != null || !string.IsNullOrEmpty(Certificate)); }
        }

        /// <summary>
        /// The URI requests are posted to: https when Secure is set.
        /// </summary>
        public Uri HostUri
        {
            get { return new UriBuilder(Secure ? Uri.UriSchemeHttps : Uri.UriSchemeHttp, Host, _connectionPort, _servicePath).Uri; }
        }
    }
}
