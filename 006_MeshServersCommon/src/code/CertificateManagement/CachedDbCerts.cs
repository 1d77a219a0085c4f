/*
 * Keeps one tenant's certificates in memory for 15 minutes and hands callers independent copies of
 * them. Every read and refresh runs under one lock, so checking the cache, loading and swapping
 * the cached array happen as one step. The cached originals belong to this object and are released
 * through ICertificateOperations when replaced or on Dispose. Each returned copy belongs to the
 * caller, who can release it with CleanupCert or CleanupCerts.
 */
using System;
using System.Security.Cryptography.X509Certificates;
using System.Collections.Generic;
using System.Linq;
using MeshServersCommon.code.CryptoEma;
using MeshServersCommon.UserRoleSystem.Managers;

namespace MeshServersCommon.code.CertificateManagement
{
    public sealed class CachedDbCerts : ICachedDbCerts, IDisposable
    {
        private readonly IEmaSettings _emaSettings;
        private readonly ICertificateManager _certificateManager;
        private readonly ICertificateOperations _certificateOperations;
        /// <summary>
        /// A set loaded at time t serves calls up to t plus 15 minutes inclusive; the next call
        /// after that reloads it.
        /// </summary>
        private const int CacheExpirationDurationInMinute = 15;
        private readonly object _cacheOperationLock = new object();
        private X509Certificate2[] _cachedCerts = null;
        private DateTime _cacheExpirationTime = DateTime.MinValue;
        /// <summary>
        /// Only one tenant is cached at a time, so asking for another tenant replaces the previous
        /// tenant's set.
        /// </summary>
        private Guid _targetTenantId = Guid.Empty;

        public CachedDbCerts()
        {
            _emaSettings = new MeshSettings();
            _certificateManager = new CertificateManager();
            _certificateOperations = new CertificateOperations(new MeshSettings(), new DB.Wrappers.MeshDatabaseWrapper());
        }

        public CachedDbCerts(IEmaSettings emaSettings, ICertificateManager certificateManager, ICertificateOperations certificateOperations)
        {
            _emaSettings = emaSettings;
            _certificateManager = certificateManager;
            _certificateOperations = certificateOperations;
        }
        
        public X509Certificate2[] GetCertsInDb(Guid tenantId, X509KeyStorageFlags storageFlags = X509KeyStorageFlags.Exportable | X509KeyStorageFlags.PersistKeySet)
        {
            lock (_cacheOperationLock)
            {
                var cacheCopy = CheckAndReturnCache(tenantId);
                // A hit still returns copies, so callers can dispose them without touching the
                // cache. An empty result counts as a miss, so a tenant with no certificates is
                // fetched again on every call.
                if (cacheCopy.Length > 0) return CreateDeepCopy(cacheCopy, storageFlags); //return cache

                var certs = new List<X509Certificate2>();
                try
                {
                    AddCertificatesFromTenant(certs, tenantId);
                }
                catch (Exception)
                {
                    // If the load fails, the partly built list is released and the previous cache
                    // stays as it was.
                    CleanupCerts(certs);
                    throw;
                }

                //cache
                CleanupCerts(_cachedCerts);
                // The old originals are released on the line above before this array replaces
                // them, and the expiry is counted from now in UTC.
                _cachedCerts = certs.ToArray();
                _cacheExpirationTime = DateTime.UtcNow.AddMinutes(CacheExpirationDurationInMinute);
                _targetTenantId = tenantId;
                return CreateDeepCopy(_cachedCerts, storageFlags);
            }

        }

        public void CleanupCerts(IEnumerable<X509Certificate2> certs)
        {
            if (certs == null)
                return;
            foreach (var cert in certs)
            {
                CleanupCert(cert);
            }
        }
		
        public void CleanupCert(X509Certificate2 cert)
        {
            _certificateOperations.CleanUpPrivateKeyAndDisposeCert(cert, false);
        }

        /// <summary>
        /// Copies already handed out are not affected. After this, the next GetCertsInDb call finds
        /// no cache and loads again.
        /// </summary>
        public void Dispose()
        {
            lock (_cacheOperationLock)
            {
                CleanupCerts(_cachedCerts);
                _cachedCerts = null;
            }
        }
        
        /// <summary>
        /// Returns the cached array itself rather than a copy, so it is read only under the lock.
        /// An empty array signals a miss.
        /// </summary>
        private X509Certificate2[] CheckAndReturnCache(Guid tenantId)
        {
            if (_cachedCerts != null 
                && _cacheExpirationTime.CompareTo(DateTime.UtcNow) >= 0
                && _targetTenantId == tenantId)
            {
                return _cachedCerts;
            }
            else
            {
                return new X509Certificate2[0];
            }
        }

        /// <summary>
        /// A certificate with a private key is exported as PFX under a fresh random 20-character
        /// password and imported again with the caller's storage flags. A certificate without a key
        /// is exported as a plain certificate, and the flags are not applied to it.
        /// </summary>
        private X509Certificate2[] CreateDeepCopy(X509Certificate2[] certs, X509KeyStorageFlags storageFlags)
        {
            if (certs == null)
                return new X509Certificate2[0];

            var copyCerts = new List<X509Certificate2>();
            X509Certificate2 copyCert = null;
            try
            {
                foreach (var cert in certs)
                {
                    // This is reset on each pass so the catch releases only a copy that has not
                    // yet been added to the list.
                    copyCert = null;
                    if (cert.HasPrivateKey)
                        {
                            var stringGenerator = new RandomStringGenerator();
                            var pass = stringGenerator.GenerateRandomString(20, false);

                            copyCert = new X509Certificate2(cert.Export(X509ContentType.Pfx, pass), pass, storageFlags);
                        }
                        else
                        {
                            copyCert = new X509Certificate2(cert.Export(X509ContentType.Cert));
                        }
                    copyCerts.Add(copyCert);
                }
            }
            catch (Exception)
            {
                CleanupCerts(copyCerts);
                CleanupCert(copyCert);
                throw;
            }

            return copyCerts.ToArray();
        }
		
        private void AddCertificatesFromTenant(ICollection<X509Certificate2> certs, Guid tenantId)
        {
            if (certs == null)
            {
                return;
            }
            // Null strings, and strings that cannot be turned into a certificate, are skipped, so
            // the result can hold fewer entries than the database returned.
            var emaServerCerts = _certificateManager.GetCertificateStringsByTenantId(tenantId);
            if (emaServerCerts.Count == 0)
            {
                return;
            }
            foreach (var emaServercert in emaServerCerts)
            {
                if (emaServercert == null)
                {
                    continue;
                }
                var emaServerCertObject = _emaSettings.CreateCertificateObjectFromCertString(emaServercert, true);
                if (emaServerCertObject == null)
                {
                    continue;
                }
                certs.Add(emaServerCertObject);
            }
        }
    }
}
