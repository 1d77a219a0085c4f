/*
 * Certificate view: subject, a name of a chosen X509NameType taken from subject or issuer, and
 * public key size in bits.
 */
using System.Security.Cryptography.X509Certificates;

namespace MeshServersCommon.code.CertificateManagement
{
    public interface ICertificateWrapper
    {
        string GetSubject();
        string GetNameInfo(X509NameType nameType, bool forIssuer);
        int GetPublicKeySizeInBit();
    }
}
