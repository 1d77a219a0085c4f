using MeshServersCommon.code.DB.Wrappers;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography.X509Certificates;

namespace MeshServersCommon.code.CertificateManagement
{
    /// <summary>
    /// A class to retrieve the leaf certificate thumbprint from the setup certificates, based on the attributes in the common name
    /// </summary>
    public sealed class AmtActivationCerts : IAmtActivationCerts, IDisposable
    {
        /// <summary>
        /// Both collaborators may be injected, so they are not null-checked; a null one fails on
        /// first use.
        /// </summary>
        private readonly ICachedDbCerts _cachedDbCerts;
        private readonly ICertificateOperations _certificateOperations;

        /// <summary>
        /// Creates the class with the default certificate cache and certificate operations
        /// </summary>
        public AmtActivationCerts()
        {
            _cachedDbCerts = new CachedDbCerts();
            _certificateOperations = new CertificateOperations(new MeshSettings(), new MeshDatabaseWrapper());
        }

        /// <summary>
        /// Creates the class with the given certificate cache and certificate operations
        /// </summary>
        /// <param name="cachedDbCerts"></param>
        /// <param name="certificateOperations"></param>
        public AmtActivationCerts(ICachedDbCerts cachedDbCerts, ICertificateOperations certificateOperations)
        {
            _cachedDbCerts = cachedDbCerts;
            _certificateOperations = certificateOperations;
        }

        /// <summary>
        ///     Get common name and matching hashes from active setup cert, return all device cert thumbprints that:
        ///     have matching device hash
        ///     have MPS hostname as leaf common name
        /// </summary>
        /// <param name="hashes">device certificate hashes from PTHI call</param>
        /// <param name="dnsSuffix">Dns suffix of the domain</param>
        /// <param name="tenantId">tenant id of the device</param>
        /// <returns></returns>
        public string GetLeafAmtPkiCertThumbprint(Hashtable hashes, string dnsSuffix, Guid tenantId)
        {
            // Null or empty hashes or suffix give null before any certificate is loaded.
            if (!CheckInputForGetLeafAmtPkiCertThumbprint(hashes, dnsSuffix))
            {
                return null;
            }

            X509Certificate2[] setupCertificates = null;
            X509Certificate2[] allCertificates = null;
            try
            {
                setupCertificates = GetAmtPkiCertificates(tenantId);
                // Without a keyed activation certificate there is nothing to match, so the full
                // certificate set is never loaded.
                if (setupCertificates.Length == 0)
                {
                    return null;
                }

                allCertificates = _cachedDbCerts.GetCertsInDb(
                    tenantId,
                    X509KeyStorageFlags.Exportable | X509KeyStorageFlags.PersistKeySet);

                var trustedCerts = GetTrustedCertsWithMatchingThumbprint(hashes, allCertificates);

                // The result is a thumbprint string, not a certificate, so every loaded
                // certificate can be released below.
                return trustedCerts.Count == 0 ? null : GetAmtSetupCertThumbprintWithMatchingDnsSuffix(dnsSuffix, setupCertificates, allCertificates, trustedCerts);
            }
            finally
            {
                // Either array may still be null if loading threw; both are released on every
                // path.
                _cachedDbCerts.CleanupCerts(setupCertificates);
                _cachedDbCerts.CleanupCerts(allCertificates);
            }
        }

        /// <summary>
        ///     Returns an ordered array Starting from the leaf certificate passed up the chain. Leaf Cert First, then
        ///     intermediates in reverse order (so highest root is last element)
        /// </summary>
        /// <param name="cert">the leaf certificate, which will be first in the chain</param>
        /// <param name="tenantId">The tenant Id of the device</param>
        /// <returns>The certificate chain</returns>
        public X509Certificate2[] GetCertChain(X509Certificate2 cert, Guid tenantId)
        {
            if (cert == null)
            {
                return new X509Certificate2[] { };
            }

            var certificates = _cachedDbCerts.GetCertsInDb(tenantId, X509KeyStorageFlags.Exportable | X509KeyStorageFlags.PersistKeySet);
            var certChain = new List<X509Certificate2> { cert };

            // Walks issuer to subject until a self-signed certificate is reached.
            while (string.Compare(cert.Issuer, cert.Subject, StringComparison.OrdinalIgnoreCase) != 0)
            {
                var foundMatch = false;
                foreach (var possibleAuthority in certificates)
                {
                    if (string.Compare(cert.Issuer, possibleAuthority.Subject, StringComparison.OrdinalIgnoreCase) == 0)
                    {
                        cert = possibleAuthority;
                        certChain.Add(cert);
                        foundMatch = true;
                    }
                }

                if (!foundMatch)
                {
                    // A caller sees a broken chain as the leaf being absent; intermediates found
                    // so far stay in the result.
                    certChain.RemoveAt(0); // This chain is invalid, remove the leaf
                    break;
                }
            }

            // Certificates returned in the chain are not released here; the caller owns them.
            var unusedCerts = certificates.Where(x => !certChain.Contains(x)).ToArray();
            _cachedDbCerts.CleanupCerts(unusedCerts);
            return certChain.ToArray();
        }

        /// <summary>
        ///     Get the setup certificate corresponding to this thumbprint - either as the leaf certificate, or in the cert chain
        /// </summary>
        /// <param name="thumbprint">The thumbprint of the certificate in the chain</param>
        /// <param name="tenantId">The tenant Id of the device</param>
        /// <returns>The certificate, or null</returns>
        public X509Certificate2 GetAmtActivationCert(string thumbprint, Guid tenantId)
        {
            var baseCerts = GetAmtPkiCertificates(tenantId);
            X509Certificate2 activationCert = null;
            foreach (var baseCert in baseCerts)
            {
                // Spaces are stripped so a thumbprint typed with separators still matches.
                var certThumb = baseCert.Thumbprint?.Replace(" ", "");
                if (certThumb == null)
                {
                    _cachedDbCerts.CleanupCert(baseCert);
                    continue;
                }

                // Only the first match is kept and returned; every other certificate is released,
                // so the caller owns just the result.
                if (activationCert == null && string.Compare(certThumb, thumbprint, StringComparison.OrdinalIgnoreCase) == 0)
                {
                    activationCert = baseCert;
                }
                else
                {
                    _cachedDbCerts.CleanupCert(baseCert);
                }
            }

            return activationCert;
        }

        /// <summary>
        /// Dispose the class
        /// </summary>
        public void Dispose()
        {
            _cachedDbCerts?.Dispose();
        }

        private bool CheckInputForGetLeafAmtPkiCertThumbprint(ICollection hashes, string dnsSuffix)
        {
            // An empty suffix is refused because every common name would end with it.
            if (hashes == null || hashes.Count == 0 || dnsSuffix == null || dnsSuffix.Length == 0)
            {
                return false;
            }
            return true;
        }

        private string GetLeafCertThumbprintWithTrustedSetupRootCertAndMatchingDnsSuffix(string commonName, string dnsSuffix, X509Certificate2 cert, X509Certificate2[] allCertificates, ICollection<X509Certificate2> trustedCerts)
        {
            // Case-insensitive suffix test, e.g. CN "mps.example.com" matches suffix
            // "Example.com".
            if (!commonName.ToLower().EndsWith(dnsSuffix.ToLower()))
            {
                return null;
            }

            //Verify the root certificate is trusted
            var certChain = GetCertChain(cert, allCertificates);
            // An empty chain means no self-signed root was reached.
            if (certChain.Length == 0)
            {
                return null;
            }
            // The self-signed top of the chain must be one of the roots the device reported.
            if (!trustedCerts.Contains(certChain[certChain.Length - 1]))
            {
                return null;
            }

            if (certChain[0].Thumbprint == null)
            {
                return null;
            }
            return certChain[0].Thumbprint.Replace(" ", "");
        }

        private List<X509Certificate2> GetTrustedCertsWithMatchingThumbprint(IDictionary hashes, X509Certificate2[] allCertificates)
        {
            var trustedCertificates = new List<X509Certificate2>();
            foreach (var value in hashes.Values)
            {
                // Each value must be a byte array; another type throws an InvalidCastException.
                var hash = MeshInterface.MeshUtils.BytesToHex((byte[])value);

                foreach (var possibleRootCert in allCertificates)
                {
                    // Only certificates without a private key count as device roots; Contains
                    // keeps a repeated hash from adding the same root twice.
                    if (!possibleRootCert.HasPrivateKey
                        && string.Compare(hash, possibleRootCert.Thumbprint, StringComparison.OrdinalIgnoreCase) == 0
                        && !trustedCertificates.Contains(possibleRootCert))
                    {
                        trustedCertificates.Add(possibleRootCert);
                    }
                }
            }

            return trustedCertificates;
        }

        private string GetAmtSetupCertThumbprintWithMatchingDnsSuffix(string dnsSuffix, X509Certificate2[] setupCertificates, X509Certificate2[] allCertificates, ICollection<X509Certificate2> trustedCerts)
        {
            // Only the activation certificates are candidates; the full set supplies their chains.
            // The first in database order whose common name and chain both qualify wins.
            foreach (var setupCertificate in setupCertificates)
            {
                var commonNames = GetCertificateSubjectAttribute("CN", setupCertificate);
                foreach (var commonName in commonNames)
                {
                    var thumbprint = GetLeafCertThumbprintWithTrustedSetupRootCertAndMatchingDnsSuffix(commonName, dnsSuffix, setupCertificate, allCertificates, trustedCerts);
                    if (!string.IsNullOrEmpty(thumbprint))
                    {
                        return thumbprint;
                    }
                }
            }

            return null;
        }

        private X509Certificate2[] GetAmtPkiCertificates(Guid tenantId)
        {
            var vaultCerts = _cachedDbCerts.GetCertsInDb(tenantId, X509KeyStorageFlags.Exportable | X509KeyStorageFlags.PersistKeySet);
            var activationCerts = new List<X509Certificate2>();
            foreach (var vaultCert in vaultCerts)
            {
                // Self-signed certificates and those without a key are released at once, before
                // the more costly activation check.
                if (!vaultCert.HasPrivateKey || string.Compare(vaultCert.Issuer, vaultCert.Subject, StringComparison.OrdinalIgnoreCase) == 0)
                {
                    _cachedDbCerts.CleanupCert(vaultCert); // only interested in intermediates with keys
                }
                else if (_certificateOperations.IsAmtActivationCert(vaultCert))
                {
                    activationCerts.Add(vaultCert);
                }
                else
                {
                    _cachedDbCerts.CleanupCert(vaultCert);
                }
            }

            return activationCerts.ToArray();
        }

        private string[] GetCertificateSubjectAttribute(string attribute, X509Certificate2 cert)
        {
            var subject = cert.Subject;
            var al = new ArrayList();
            var iIndex = subject.IndexOf(attribute + "=", StringComparison.Ordinal);
            while (iIndex >= 0)
            {
                // Skipping three characters fits the two-letter "CN" prefix plus "=".
                subject = subject.Substring(iIndex + 3);

                iIndex = subject.IndexOf(",", StringComparison.Ordinal);

                // With no following comma, the value runs to the end of the subject.
                al.Add(iIndex > 0 ? subject.Substring(0, iIndex) : subject);

                iIndex = subject.IndexOf(attribute + "=", StringComparison.Ordinal);
            }

            return (String[])al.ToArray(typeof(String));
        }

        /// <summary>
        /// Unlike the public overload, this one releases nothing, because the array belongs to the
        /// caller, and it returns no partial chain.
        /// </summary>
        private X509Certificate2[] GetCertChain(X509Certificate2 cert, X509Certificate2[] allCertificates)
        {
            if (cert == null)
            {
                return new X509Certificate2[] { };
            }

            var certChain = new List<X509Certificate2> { cert };

            while (string.Compare(cert.Issuer, cert.Subject, StringComparison.OrdinalIgnoreCase) != 0)
            {
                var foundMatch = false;
                foreach (var authority in allCertificates)
                {
                    if (string.Compare(cert.Issuer, authority.Subject, StringComparison.OrdinalIgnoreCase) == 0)
                    {
                        cert = authority;
                        certChain.Add(cert);
                        foundMatch = true;
                    }
                }

                if (!foundMatch)
                {
                    break;
                }
            }

            // A chain that stops at a missing issuer is rejected as a whole.
            if (string.Compare(cert.Issuer, cert.Subject, StringComparison.OrdinalIgnoreCase) != 0)
            {
                return new X509Certificate2[] { }; // The chain does not end in a root certificate
            }

            return certChain.ToArray();
        }
    }
}
