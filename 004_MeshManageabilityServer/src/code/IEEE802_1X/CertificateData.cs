using System;
using System.Security.Cryptography.X509Certificates;

namespace MeshManageabilityServer.code.IEEE802_1X
{
    /// <summary>
    /// The parts of a certificate read from firmware that setup tracking keeps. The values are
    /// copied, so the certificate object is not held.
    /// </summary>
    public class CertificateData
    {
        public string Thumbprint { get; }
        public string SerialNumber { get; }
        public DateTime NotAfter { get; }

        public CertificateData(X509Certificate2 certificate)
        {
            if (certificate == null)
            {
                throw new ArgumentNullException(nameof(certificate));
            }

            Thumbprint = certificate.Thumbprint;
            SerialNumber = certificate.SerialNumber;
            NotAfter = certificate.NotAfter;
        }
    }
}
