/*
 * A plain struct with three public X509Certificate2 fields: two are used for AMT setup and one for
 * the CIRA server.
 */
using System.Security.Cryptography.X509Certificates;

namespace MeshManageabilityServer
{
    public struct Settings
    {
        public X509Certificate2 amtsetup_tlsrootcert;
        public X509Certificate2 amtsetup_activaterootcert;
        public X509Certificate2 ciraserver_cirarootcert;
    }
}
