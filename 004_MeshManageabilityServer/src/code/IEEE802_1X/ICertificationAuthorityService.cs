/*
 * Works against a certification authority named by caName: gets its root, turns a CSR string into
 * a client certificate, and revokes by serial number with a reason.
 */
using System.Security.Cryptography.X509Certificates;

namespace MeshManageabilityServer.code.IEEE802_1X
{
    public interface ICertificationAuthorityService
    {
        X509Certificate2 GetRootCertificate(string caName);
        X509Certificate2 GetClientCertFromCsr(string csr, string caName);
        void RevokeCertificateFromCa(string caName, string serialNum, CertRevokeReason reason);
    }
}
