/*
 * Stores, looks up and deletes tenant certificates through a repository, and groups a tenant's
 * certificates into chains of trust so that deletion can spare certificates still shared with
 * other chains. Adding encodes the certificate to a string, encrypts it with MeshSettings, removes
 * any same-named certificate of the tenant, then hands the record to the repository.
 * GetCertificatesChains decodes the tenant's certificates, builds a chain for each from that same
 * set, and maps member names to thumbprints. DeleteCertificate feeds those chains to
 * DeleteCertificatesAndChain, which refuses outright when a thumbprint matches a provisioning
 * profile's hash. Decoded X509Certificate2 objects are passed to CleanUpPrivateKeyAndDisposeCert
 * after use.
 */
using MeshServersCommon.code;
using MeshServersCommon.code.UserRoleSystem.Enums;
using MeshServersCommon.code.UserRoleSystem.Models;
using MeshServersCommon.UserRoleSystem.Models;
using MeshServersCommon.UserRoleSystem.Repositories;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography.X509Certificates;

namespace MeshServersCommon.UserRoleSystem.Managers
{
    public class CertificateManager : ICertificateManager
    {
        private ICertificatesRepository CertificatesRepository;
        private readonly code.DB.Managers.IServerSettingManager _ServerSettingManager;
        private readonly ICertificateOperations _certificateOperations;

        /// <summary>
        /// Takes all three collaborators from the caller instead of building defaults.
        /// </summary>
        public CertificateManager(ICertificatesRepository certificatesRepository, code.DB.Managers.IServerSettingManager serverSettingManager, ICertificateOperations certificateOperations)
        {
            CertificatesRepository = certificatesRepository;
            _ServerSettingManager = serverSettingManager;
            _certificateOperations = certificateOperations;
        }

        /// <summary>
        /// Builds default collaborators: a new repository, the shared ServerSettingManager
        /// instance, and CertificateOperations over new MeshSettings and database wrapper objects.
        /// </summary>
        public CertificateManager()
        {
            CertificatesRepository = new CertificatesRepository();
            _ServerSettingManager = code.DB.Managers.ServerSettingManager.Instance;
            _certificateOperations = new CertificateOperations(new MeshSettings(), new code.DB.Wrappers.MeshDatabaseWrapper());
        }

        /// <summary>
        /// Returns 0 when stored, 1 when the repository fails or throws, 3 when encoding or
        /// encryption throws (logged), and 4 when encryption yields an empty value (logged) or
        /// cryptoCertificate is null. cryptoCertificate is only checked for null; the stored value
        /// comes from x509Certificate2.
        /// </summary>
        public int AddCertificate(string name, X509Certificate2 x509Certificate2, X509Certificate2 cryptoCertificate, Guid tenantId, Guid userId)
        {
            Certificate certificate = new Certificate()
            {
                Name = name,
                X509Certificate2 = x509Certificate2,
                TenantId = tenantId,
                CreatedBy = userId,
                ModifiedBy = userId,
                Valid = true
            };

            try
            {
                // Encoding runs before the null check on cryptoCertificate, so an encoding
                // exception returns 3 even when cryptoCertificate is also null.
                certificate.Value = CertificateOperations.CertToStr(certificate.X509Certificate2, null);
                certificate.Value = MeshSettings.EncryptSettingValue(certificate.Value);

                if (string.IsNullOrEmpty(certificate.Value))
                {
                    string exceptionMessage = string.Format("CertificateManager.AddCertificate: {0}",
  CertificatesErrorMessages.Create(CertificateErrorCode.CANNOT_ENCRYPT_CERTIFICATE));
                    MeshLogger.Log(MeshLogger.Message.Exception, exceptionMessage,"","",1);
                    return 4;
                }
            }
            catch (Exception ex)
            {
                string exceptionMessage = "CertificateManager.AddCertificate: " + ex.Message;
                MeshLogger.Log(MeshLogger.Message.Exception, exceptionMessage,"","",1);
                return 3;
            }

            if (cryptoCertificate == null)
            {
                return 4;
            }

            // Delete existing certificate before attempting to add a new one
            DeleteCertificateByName(certificate.Name, certificate.TenantId);

            // The deletion result is ignored, so a missing old certificate does not block the add;
            // if the repository add then fails, the old certificate remains deleted.
            return AddCertificate(certificate, cryptoCertificate);
        }

        /// <summary>
        /// Overload for an already encoded record: returns 4 for a null cryptoCertificate, 0 when
        /// the repository reports success, and 1 on failure or on an exception, which is logged
        /// with its stack trace.
        /// </summary>
        public int AddCertificate(Certificate certificate, X509Certificate2 cryptoCertificate)
        {
            if (cryptoCertificate == null)
            {
                return 4;
            }

            try
            {
                OperationResult result = CertificatesRepository.AddCertificate(certificate);
                if (result.Success)
                {
                    return 0;
                }
                else
                {
                    return 1;
                }
            }
            catch (Exception ex)
            {
                string message = string.Format("CertificateManager.AddCertificate: Unexpected exception -Message: {0} StackTrace: {1}", ex.Message, ex.StackTrace);
                MeshLogger.Log(MeshLogger.Message.Exception, message,"","",1);
                return 1;
            }
        }

        /// <summary>
        /// Deletes by exact name within the tenant and returns only the OperationResult's Success
        /// flag.
        /// </summary>
        public bool DeleteCertificateByName(string name, Guid tenantId)
        {
            OperationResult result = CertificatesRepository.DeleteCertificateByName(name, tenantId);

            return result.Success;
        }

        /// <summary>
        /// Looks the name up among the tenant's chains, first as given and then as its
        /// StrippedName, so "Web-2" falls back to "Web". Returns NotDeleted when the chains cannot
        /// be read or neither key exists.
        /// </summary>
        public DeleteStatusEnum DeleteCertificate(string name, Guid tenantId, X509Certificate2 meshSettingCertificate)
        {
            Certificate cert = new Certificate()
            {
                Name = name,
                TenantId = tenantId
            };
            // Common names are used for chain members, and stripping is off so every certificate's
            // own name is a key, which lets both lookups below match.
            Dictionary<string, Dictionary<string, string>> chains = GetCertificatesChains(cert.TenantId, true, false);
            if (chains == null)
            {
                return DeleteStatusEnum.NotDeleted;
            }

            if (chains.ContainsKey(cert.Name))
            {
                return DeleteCertificatesAndChain(cert.Name, chains, meshSettingCertificate, cert.TenantId);
            }

            else if (chains.ContainsKey(cert.StrippedName))
            {
                return DeleteCertificatesAndChain(cert.StrippedName, chains, meshSettingCertificate, cert.TenantId);
            }

            else
            {
                return DeleteStatusEnum.NotDeleted;
            }
        }

        /// <summary>
        /// The name must be a key of certificateChains, whose first entry is the chain's own
        /// certificate as built by GetCertificatesChains. Returns NotDeletedProvisioned before
        /// deleting anything if a chain thumbprint equals a provisioning profile's hash,
        /// NotDeletedChainMember if every thumbprint is shared, and otherwise Deleted after
        /// removing the unshared ones.
        /// </summary>
        public DeleteStatusEnum DeleteCertificatesAndChain(string name,
    Dictionary<string, Dictionary<string, string>> certificateChains, X509Certificate2 meshSettingCertificate,
    Guid tenantId)
        {
            bool success;

            // A match between any of this tenant's provisioning profile hashes and any thumbprint
            // in the chain blocks the whole deletion; comparison is exact string equality.
            foreach (string profileName in _ServerSettingManager.GetProvisioningAmtCertificatesProfilesByTenantId(tenantId))
            {
                string hash = _ServerSettingManager.GetProvisioningAmtCertificateHash(profileName);
                if (certificateChains[name].Values.Contains(hash))
                {
                    return DeleteStatusEnum.NotDeletedProvisioned;
                }
            }

            success = false;

            //Go through the certificate Chain, if we find another chain that has the exact same certificate thumbprint (in the chain), we shouldn't delete that particular certificate, as it is used by other chains
            List<string> encounteredThumbprints = new List<string>();
            // Example: chains A {A: t1, A-1: t2} and B {B: t3, B-1: t2}. Deleting A, t1 is
            // recorded, A's first value t1 is now encountered so A is skipped, and t1 is deleted;
            // t2 is found in B, whose first value t3 was never encountered, so t2 is kept. The
            // result is Deleted.
            foreach (string thumbprint in certificateChains[name].Values)
            {
                encounteredThumbprints.Add(thumbprint);
                bool delete = true;
                // A chain counts as another user only while its first thumbprint is not among
                // those already walked, which also excludes the chain being deleted once its own
                // first thumbprint is recorded.
                foreach (Dictionary<string, string> chain in certificateChains.Values)
                {
                    if (!encounteredThumbprints.Contains(chain.First().Value) &&
                        chain.Values.Contains(thumbprint))
                    {
                        delete = false;
                    }
                }

                if (delete)
                {
                    // success turns true once any thumbprint is free to delete, even if no stored
                    // certificate carries that thumbprint.
                    success = true;
                    // Deletion uses the stored certificate's name, not the chain key, which may be
                    // a CN or a numbered name.
                    Certificate foundCert = GetCertificateByThumbprint(thumbprint, tenantId);

                    if (foundCert != null)
                    {
                        DeleteCertificateByName(foundCert.Name, tenantId);
                    }
                }
            }

            if (!success)
            {
                return DeleteStatusEnum.NotDeletedChainMember;
            }
            else
            {
                return DeleteStatusEnum.Deleted;
            }
        }

        /// <summary>
        /// Null both when the repository fails and when it returns no result.
        /// </summary>
        public Certificate GetCertificateByName(string name, Guid tenantId)
        {
            OperationResult result = CertificatesRepository.GetCertificateByName(name, tenantId);
            if (result.Success)
            {
                if (result.Result != null)
                {
                    return (Certificate)result.Result;
                }

                return null;
            }

            return null;
        }

        /// <summary>
        /// Null on repository failure, unlike GetCertificateStringsByTenantId, which returns an
        /// empty list.
        /// </summary>
        public List<Certificate> GetCertificatesByTenantId(Guid tenantId)
        {
            OperationResult result = CertificatesRepository.GetCertificatesByTenantId(tenantId);

            return result.Success ? (List<Certificate>)result.Result : null;
        }

        public List<string> GetCertificateStringsByTenantId(Guid tenantId)
        {
            OperationResult result = CertificatesRepository.GetCertificatesByTenantId(tenantId);

            // Entries are DecryptedValue, so a certificate that fails to decrypt appears as a null
            // entry.
            return result.Success ? ((List<Certificate>)result.Result).Select(cert => cert.DecryptedValue).ToList() : new List<string>();
        }

        public List<Certificate> GetAllCertificates()
        {
            OperationResult result = CertificatesRepository.GetCertificates();

            return result.Success ? (List<Certificate>)result.Result : null;
        }

        /// <summary>
        /// Passes straight to the repository, with no tenant filter.
        /// </summary>
        public Certificate GetCertificateById(int certificateId)
        {
            return CertificatesRepository.GetCertificateById(certificateId);
        }

        /// <summary>
        /// Decodes each tenant certificate and compares thumbprints ignoring case, so "ab12"
        /// matches "AB12". The matching Certificate record is returned, and its decoded object is
        /// disposed in the finally block like every other one in the loop. Null when the tenant
        /// list cannot be read or nothing matches.
        /// </summary>
        public Certificate GetCertificateByThumbprint(string thumbprint, Guid tenantId)
        {
            //get the certificates of this tenant
            List<Certificate> certificates = GetCertificatesByTenantId(tenantId);
            if (certificates == null)
            {
                return null;
            }

            foreach (Certificate cert in certificates)
            {
                X509Certificate2 x509 = CertificateOperations.StrToCertWithException(cert.DecryptedValue, true);
                try
                {
                    if (x509 != null && x509.Thumbprint != null &&
                        string.Equals(x509.Thumbprint, thumbprint, StringComparison.OrdinalIgnoreCase))
                    {
                        return cert;
                    }
                }
                finally
                {
                    _certificateOperations.CleanUpPrivateKeyAndDisposeCert(x509);
                }
            }

            return null;
        }

        /// <summary>
        /// Writes through the repository's AddCertificate and returns its result cast to int, or -1
        /// on failure.
        /// </summary>
        public int UpdateCertificate(Certificate certificate)
        {
            OperationResult result = CertificatesRepository.AddCertificate(certificate);

            return result.Success ? (int)result.Result : -1;
        }

        /// <summary>
        /// Null when the tenant's certificates cannot be read; otherwise maps each certificate name
        /// to an ordered map of member name to thumbprint, starting with the certificate itself.
        /// getCommonName selects CN or OU names for later members; getStrippedNames also skips a
        /// certificate whose stripped root name is already a key.
        /// </summary>
        public Dictionary<string, Dictionary<string, string>> GetCertificatesChains(Guid tenantId, bool getCommonName,
    bool getStrippedNames = true)
        {
            Dictionary<string, Dictionary<string, string>> chains = new Dictionary<string, Dictionary<string, string>>();

            List<Certificate> tenantCerts = GetCertificatesByTenantId(tenantId);
            if (tenantCerts == null)
            {
                return null;
            }

            List<X509Certificate2> allTenantCertsAsObjects = new List<X509Certificate2>();

            try
            {
                foreach (Certificate tenantCert in tenantCerts)
                {
                    // Each record's X509Certificate2 is set here, and the same object is collected
                    // for the chain search and for disposal in the finally block, so after return
                    // these properties refer to disposed objects.
                    tenantCert.X509Certificate2 = _certificateOperations
                        .GetCertificateObjectFromCertificateString(tenantCert.DecryptedValue, true);
                    allTenantCertsAsObjects.Add(tenantCert.X509Certificate2);
                }

                // Sorting by name decides which certificate claims a key first when stripped names
                // collide, so the result does not depend on repository order.
                tenantCerts = tenantCerts.OrderBy(c => c.Name).ToList<Certificate>();

                foreach (Certificate tenantCert in tenantCerts)
                {
                    // Chains are built only from this tenant's certificates.
                    List<X509Certificate2> chain =
                        CertificateOperations.GetChainOfTrustFromCertList(tenantCert.X509Certificate2,
                            allTenantCertsAsObjects);

                    if (NeedToAddTenantCertInChain(getStrippedNames, chains, tenantCert))
                    {
                        chains.Add(tenantCert.Name, GetNameAndThumbprintForEachCertInChain(getCommonName, tenantCert, chain));
                    }
                }

                return chains;
            }
            finally
            {
                // Runs after the chains are built; the returned maps hold only strings, so they
                // stay usable after disposal.
                foreach (X509Certificate2 certAsObject in allTenantCertsAsObjects)
                {
                    _certificateOperations.CleanUpPrivateKeyAndDisposeCert(certAsObject);
                }
            }

        }

        /// <summary>
        /// Null input gives an empty list. Each certificate is decoded, read for its thumbprint and
        /// whether it has a private key, and disposed before the next one.
        /// </summary>
        public List<CertificateInfo> GetCertInfoFromCerts(List<Certificate> certificates)
        {
            List<CertificateInfo> ret = new List<CertificateInfo>();
            if(certificates == null) { return ret; }

            foreach (Certificate cert in certificates)
            {
                X509Certificate2 x509 = _certificateOperations.GetCertificateObjectFromCertificateString(cert.DecryptedValue, true);
                ret.Add(new CertificateInfo()
                {
                    Thumbprint = x509.Thumbprint,
                    Name = cert.Name,
                    HasPrivateKey = x509.HasPrivateKey
                });
                _certificateOperations.CleanUpPrivateKeyAndDisposeCert(x509);
            }
            return ret;
        }

        private static bool NeedToAddTenantCertInChain(bool getStrippedNames, Dictionary<string, Dictionary<string, string>> certificateChains,
    Certificate tenantCert)
        {
            // With getStrippedNames false only exact-name duplicates are skipped; with true a
            // certificate is also skipped when its stripped root name is already a key.
            string strippedName = CertificateOperations.GetStrippedCertificateRootName(tenantCert.Name);

            return getStrippedNames ? 
                !certificateChains.Keys.Contains(tenantCert.Name) && !certificateChains.Keys.Contains(strippedName) 
                : !certificateChains.Keys.Contains(tenantCert.Name);
        }

        /// <summary>
        /// Keys are member names in chain order and values are their thumbprints; because of
        /// Dictionary.Add, two members resolving to the same name raise an ArgumentException.
        /// </summary>
        private static Dictionary<string, string> GetNameAndThumbprintForEachCertInChain(bool getCommonName, Certificate tenantCert,
    IReadOnlyList<X509Certificate2> chain)
        {
            Dictionary<string, string> certificates = new Dictionary<string, string>();
            for (int i = 0; i < chain.Count; i++)
            {
                string targetName = GetTargetName(getCommonName, tenantCert, i, chain);

                certificates.Add(targetName, chain[i].Thumbprint);
            }

            return certificates;
        }

        /// <summary>
        /// Index 0 is always the tenant certificate's own name. When getCommonName is set, later
        /// members use the first CN of their subject, then the first OU. Otherwise, or when neither
        /// exists, the name plus the index is used, so "Web" at index 2 gives "Web-2".
        /// </summary>
        private static string GetTargetName(bool getCommonName, Certificate tenantCert, int currentIndex,
    IReadOnlyList<X509Certificate2> chain)
        {
            string targetName = tenantCert.Name;
            if (currentIndex == 0)
            {
                return targetName;
            }

            if (getCommonName)
            {
                string[] resultString = CertificateOperations.GetCertificateSubjectAttribute("CN", chain[currentIndex]);
                if (!resultString.Any())
                {
                    resultString =
                        CertificateOperations.GetCertificateSubjectAttribute("OU", chain[currentIndex]);
                }

                if (!resultString.Any())
                {
                    targetName = tenantCert.Name + "-" + currentIndex.ToString();
                }
                else
                {
                    targetName = resultString.First();
                }
            }
            else
            {
                targetName = tenantCert.Name + "-" + currentIndex.ToString();
            }

            return targetName;
        }
    }
}
