/*
 * Contract for clearing a certificate's private key and disposing it.
 */
using System.Security.Cryptography.X509Certificates;

namespace MeshInterface.code.Certificate
{
    interface ICertificateOperation
    {
        string CleanUpPrivateKeyAndDisposeCert(X509Certificate2 cert);
    }
}
