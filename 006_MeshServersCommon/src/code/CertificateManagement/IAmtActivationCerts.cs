/*
 * Tenant-scoped AMT activation certificate lookup. It picks a leaf thumbprint from a Hashtable of
 * hashes and a DNS suffix, fetches that certificate, and builds its chain. The contract is
 * disposable.
 */
using System;
using System.Collections;
using System.Security.Cryptography.X509Certificates;

namespace MeshServersCommon.code.CertificateManagement
{
    public interface IAmtActivationCerts : IDisposable
    {
        string GetLeafAmtPkiCertThumbprint(Hashtable hashes, string dnsSuffix, Guid tenantId);
        X509Certificate2[] GetCertChain(X509Certificate2 cert, Guid tenantId);
        X509Certificate2 GetAmtActivationCert(string thumbprint, Guid tenantId);
    }
}
