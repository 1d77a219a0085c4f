using System;

namespace MeshWebCore.WebApi.Models
{
    /// <summary>
    /// A server certificate stored as a server setting. The times are UTC. Pem is the certificate
    /// alone; PemWithKey is the stored value, which may carry the private key too.
    /// </summary>
    public class ServerCertificate
    {
        public string Name { get; set; }
        public string CommonName { get; set; }
        public DateTime NotBefore { get; set; }
        public DateTime NotAfter { get; set; }
        public bool HasPrivateKey { get; set; }
        public string Thumbprint { get; set; }
        public string Pem { get; set; }
        public string PemWithKey { get; set; }
        public DateTime LastModified { get; set; }
    }
}
