/*
 * Loads a tenant's certificates from the database as X509Certificate2 objects, with storage flags
 * defaulting to Exportable | PersistKeySet. It also offers cleanup calls for one certificate or
 * many.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography.X509Certificates;

namespace MeshServersCommon.code.CertificateManagement
{
    public interface ICachedDbCerts: IDisposable
    {
        X509Certificate2[] GetCertsInDb(Guid tenantId, X509KeyStorageFlags storageFlags = X509KeyStorageFlags.Exportable | X509KeyStorageFlags.PersistKeySet);
        void CleanupCerts(IEnumerable<X509Certificate2> certs);
        void CleanupCert(X509Certificate2 cert);
        
    }
}
