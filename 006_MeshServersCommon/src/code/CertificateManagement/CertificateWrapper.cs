/*
 * Wraps a possibly null certificate so that callers get an empty string or zero instead of
 * handling null themselves.
 */
using System.Security.Cryptography.X509Certificates;

namespace MeshServersCommon.code.CertificateManagement
{
    public class CertificateWrapper : ICertificateWrapper
    {
        private readonly X509Certificate2 _targetCertificate;

        public CertificateWrapper(X509Certificate2 targetCertificate)
        {
            _targetCertificate = targetCertificate;
        }

        public string GetSubject()
        {
            return _targetCertificate == null ? string.Empty : _targetCertificate.Subject;
        }

        public string GetNameInfo(X509NameType nameType, bool forIssuer)
        {
            return _targetCertificate == null ? string.Empty : _targetCertificate.GetNameInfo(nameType, forIssuer);
        }

        public int GetPublicKeySizeInBit()
        {
            // This is the key size in bits, for example 2048 for a 2048-bit RSA key.
            return _targetCertificate == null ? 0 : _targetCertificate.PublicKey.Key.KeySize;
        }
    }
}
