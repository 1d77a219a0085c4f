/*
 * Holds a certificate authority's DNS and CA names, template list, root certificate and root flag
 * as settable properties.
 */
using System.Collections.Generic;
using System.Security.Cryptography.X509Certificates;

namespace MeshServersCommon.code.AD
{
    public class CertificateAuthority
    {
        public CertificateAuthority()
        {
            Templates = new List<string>();
            // Starts as an empty certificate object rather than null, so RootCertificate is
            // non-null until reassigned.
            RootCertificate = new X509Certificate2();
        }

        public string DNSName { get; set; }
        public string CAName { get; set; }
        public List<string> Templates { get; set; }
        public X509Certificate2 RootCertificate { get; set; }
        public bool IsRoot { get; set; }
    }
}
