using System.Net;
using System.Security.Cryptography.X509Certificates;

namespace MeshManageabilityServer.code.IEEE802_1X
{
    /// <summary>
    /// How to reach an endpoint's Intel AMT through a local router port: the AMT port behind it,
    /// the account, and whether TLS with a client certificate is used.
    /// </summary>
    public class AmtConnectionInfo
    {
        public byte[] EndpointId { get; set; }
        public int RouterPort { get; set; }
        public int AmtPort { get; set; }
        public NetworkCredential AmtCredential { get; set; }
        public bool UsesTls { get; set; }
        public X509Certificate2 TlsCertificate { get; set; }
    }
}
