/*
 * Declares server-certificate helpers that load an X509Certificate2 from PEM text, or
 * asynchronously from the database by name, convert PEM to CER bytes, and dispose certificates.
 */
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;
using MeshWebCore.WebApi.Helpers;

namespace MeshWebCore.Common
{
    public interface IServerCertificateOperation
    {
        X509Certificate2 GetCertificateObjectFromPem(string pem, CallerUserInfo callerInfo);
        Task<X509Certificate2> GetCertificateFromDbAsync(string certificateName, CallerUserInfo callerInfo);
        byte[] ConvertFromPemToCer(string pem, CallerUserInfo callerInfo);
        void CleanupAndDisposeCert(X509Certificate2 cert);
    }
}
