/*
 * Clears a certificate's private key and disposes the certificate, returning an empty string on
 * success and the exception text on failure instead of throwing.
 */
using System.Security.Cryptography.X509Certificates;
using System;
using System.Security.Cryptography;

namespace MeshInterface.code.Certificate
{
    class CertificateOperation : ICertificateOperation
    {
        public string CleanUpPrivateKeyAndDisposeCert(X509Certificate2 cert)
        {
            try
            {
                if (cert == null)
                {
                    return string.Empty;
                }

                // PersistKeyInCsp false lets the key container go when the key is cleared. A
                // non-RSA key fails the cast, and that text is returned.
                if (cert.PrivateKey != null)
                {
                    ((RSACryptoServiceProvider)cert.PrivateKey).PersistKeyInCsp = false;
                    cert.PrivateKey.Clear();
                    cert.Reset();
                }

                cert.Dispose();

                return string.Empty;
            }
            catch (Exception e)
            {
                return e.ToString();
            }
        }
    }
}
