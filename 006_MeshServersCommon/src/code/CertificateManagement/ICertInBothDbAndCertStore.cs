/*
 * Answers whether a certificate is this web server's or the recovery server's.
 */
namespace MeshServersCommon.code.CertificateManagement
{
    public interface ICertInBothDbAndCertStore
    {
        bool IsThisWebServerOrRecoveryServerCert();
    }
}
