/*
 * Imports PFX and CER certificate files into a tenant's certificate records in the database, reads
 * stored PEM AMT certificates back into objects, and reports whether a certificate is an AMT
 * activation certificate and whether a provisioning profile points at it. Each upload is first
 * test-loaded by TryCreatingCertObject, so a wrong password or an unreadable private key fails
 * before anything is written. The PFX path then deletes stored key-less copies of keyed
 * certificates, drops certificates already present in a stored chain, optionally requires an AMT
 * activation certificate, and adds the rest one by one together with the settings certificate.
 * Temporary certificate objects are released through CleanUpPrivateKeyAndDisposeCert or a using
 * block. The exception types at the end carry each failure back to the caller.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

using MeshServersCommon;
using MeshServersCommon.code;
using MeshServersCommon.code.DB.Wrappers;
using MeshServersCommon.code.DB.Managers;
using MeshServersCommon.UserRoleSystem.Managers;
using MeshServersCommon.UserRoleSystem.Models;
using MeshServersCommon.code.UserRoleSystem.Models;

using MeshWebCore.WebApi.Helpers;
using MeshWebCore.WebApi.Loggers;

using MeshServersCommon.code.UserRoleSystem.Enums;
using MeshWebCore.Common;

namespace MeshWebCore.WebApi
{
    public class AmtCertificateOperation : IAmtCertificateOperation
    {
        /// <summary>
        /// Supplies the settings certificate that every save passes to AddCertificate; without it
        /// both save methods refuse to run.
        /// </summary>
        private readonly IEmaSettings _emaSettings;
        private readonly ICertificateOperations _certificateOperations;
        private readonly ICertificateManager _certificateManager;
        private readonly IServerSettingManager _serverSettingManager;

        /// <summary>
        /// Default wiring with concrete collaborators; the server setting manager is the shared
        /// ServerSettingManager.Instance, not a new object.
        /// </summary>
        public AmtCertificateOperation()
        {
            _emaSettings = new MeshSettings();
            _certificateOperations = new CertificateOperations(
                null,
                null);
            _certificateManager = new CertificateManager();
            _serverSettingManager = ServerSettingManager.Instance;
        }
        
        /// <summary>
        /// Injection constructor; arguments are stored exactly as given, with no null checks.
        /// </summary>
        public AmtCertificateOperation(IEmaSettings emaSettings,
            ICertificateOperations certificateOperations,
            ICertificateManager certificateManager,
            IServerSettingManager serverSettingManager)
        {
            _emaSettings = emaSettings;
            _certificateOperations = certificateOperations;
            _certificateManager = certificateManager;
            _serverSettingManager = serverSettingManager;
        }

        /// <summary>
        /// Saves PFX certificates in database, including certificate chain and private keys
        /// </summary>
        public List<string> SavePfxCertificateInDb(byte[] buffer, string leafCertName, string password, CallerUserInfo callerInfo, bool checkIfAmtActivationCert = true)
        {
            // The tenant id must be present because the lookup, delete and insert calls below are
            // all scoped to that tenant.
            if (buffer == null)
            {
                throw new ArgumentNullException(nameof(buffer));
            }

            if (callerInfo == null)
            {
                throw new ArgumentNullException(nameof(callerInfo));
            }

            if (callerInfo.tenantId == null)
            {
                throw new ArgumentNullException(nameof(callerInfo), nameof(callerInfo.tenantId));
            }
            
            // The settings certificate stays alive for the whole import and is disposed when this
            // block exits, after the last insert.
            using (X509Certificate2 settingsCertificate = _emaSettings.GetSettingsCertificate())
            {
                if (settingsCertificate == null)
                {
                    throw new NoSettingsCertificateException("Cannot get settings certificate.");
                }

                // Validation pass only: it throws on a bad password or an unreadable key before
                // the collection import and before any database change.
                TryCreatingCertObject(buffer, password);

                X509Certificate2Collection certCollection = new X509Certificate2Collection();

                try
                {
                    // PersistKeySet with MachineKeySet writes the private keys to the machine
                    // store, which is why the finally block below cleans up every imported
                    // certificate.
                    certCollection.Import(buffer, password, X509KeyStorageFlags.MachineKeySet | X509KeyStorageFlags.Exportable | X509KeyStorageFlags.PersistKeySet);

                    // Must run before GetCertChainToImport: a stored copy of the same thumbprint
                    // without a private key is deleted here, so the keyed upload is not rejected
                    // as already existing.
                    DeleteCertsWithoutPkFromCollection(certCollection, callerInfo.tenantId.Value);

                    // The last certificate in import order is the one that receives leafCertName;
                    // it is captured before filtering so the name still goes to it by thumbprint.
                    X509Certificate2 lastCertificate = certCollection[certCollection.Count - 1];

                    // Throws when every certificate is already in a stored chain; otherwise only
                    // the certificates not found in any chain continue.
                    List<X509Certificate2> certsToImport = GetCertChainToImport(certCollection, callerInfo.tenantId.Value);
                    
                    if (checkIfAmtActivationCert)
                    {
                        // At least one of the remaining certificates must be an AMT activation
                        // certificate, otherwise the whole import is refused before any insert.
                        CheckIfAnyCertIsAmtActivationCert(certsToImport, leafCertName);
                    }

                    List<string> saveCertificateResult = new List<string>();
                    // Advances only after a successful insert and feeds fallback names; for
                    // example, a CN-less and OU-less certificate inserted after one success under
                    // leaf name "X" is saved as "X - 2".
                    int counter = 1;

                    foreach (X509Certificate2 targetCert in certsToImport)
                    {
                        string targetCertNameToSave = GetTargetCertNameToSaveInDb(targetCert, lastCertificate, leafCertName, counter);
                        // Inserts are separate calls; if a later one fails and
                        // ManageCertificateExceptions throws, the certificates already inserted
                        // remain in the database.
                        int result = _certificateManager.AddCertificate(targetCertNameToSave, targetCert, settingsCertificate, callerInfo.tenantId.Value, callerInfo.userId);
                        if (result == (int)CertificateErrorCode.SUCCESSFULLY_ADDED_TO_DATABASE)
                        {
                            saveCertificateResult.Add(targetCert.Thumbprint);
                            counter++;
                        }
                        else
                        {
                            // Error codes that ManageCertificateExceptions doesn't map return
                            // without throwing, so that certificate is skipped and the loop
                            // carries on with the next one.
                            ManageCertificateExceptions((CertificateErrorCode)result);
                        }
                    }

                    // Thumbprints of the certificates actually inserted, in collection order;
                    // skipped certificates are absent.
                    return saveCertificateResult;
                }
                finally //Avoid locking files containing the private key
                {
                    // Runs on success and on every exception, and also covers certificates that
                    // were filtered out or deleted as duplicates.
                    foreach (X509Certificate2 cert in certCollection)
                    {
                        _certificateOperations.CleanUpPrivateKeyAndDisposeCert(cert, false);
                    }
                }
            }
        }

        /// <summary>
        /// Turns an AddCertificate result into an exception; the export and encryption failures
        /// share one exception type, and any code not listed returns silently.
        /// </summary>
        private void ManageCertificateExceptions(CertificateErrorCode certificateErrorCode)
        {
            switch (certificateErrorCode)
            {
                // Placing default first has no effect on matching; the named cases are still
                // chosen by value.
                default:
                    break;
                case CertificateErrorCode.CANNOT_INSERT_IN_DATABASE:
                    throw new CertificateCannotBeInsertedInDatabaseException(CertificatesErrorMessages.Create(CertificateErrorCode.CANNOT_INSERT_IN_DATABASE).ToString());
                case CertificateErrorCode.PRIVATE_KEY_CANNOT_BE_OBTAINED:
                    throw new CertificatePrivateKeyCannotBeObtainedErrorException(CertificatesErrorMessages.Create(CertificateErrorCode.PRIVATE_KEY_CANNOT_BE_OBTAINED).ToString());
                case CertificateErrorCode.FAILED_TO_EXPORT_CERTIFICATE:
                case CertificateErrorCode.CANNOT_ENCRYPT_CERTIFICATE:
                    throw new CertificateCannotBeObtainedException(CertificatesErrorMessages.Create(certificateErrorCode).ToString());
            }
        }

        /// <summary>
        /// Saves CER certificates in database, including certificate chain
        /// </summary>
        public string SaveCerCertificateInDb(byte[] buffer, string certName, CallerUserInfo callerInfo)
        {
            if (buffer == null)
            {
                throw new ArgumentNullException(nameof(buffer));
            }

            if (callerInfo == null)
            {
                throw new ArgumentNullException(nameof(callerInfo));
            }

            // As with PFX, the tenant id scopes the duplicate lookup and the insert.
            if (callerInfo.tenantId == null)
            {
                throw new ArgumentNullException(nameof(callerInfo), nameof(callerInfo.tenantId));
            }
            
            using (X509Certificate2 settingsCertificate = _emaSettings.GetSettingsCertificate())
            {
                if (settingsCertificate == null)
                {
                    throw new NoSettingsCertificateException("Cannot get settings certificate.");
                }

                // Passing null takes the no-password branch: the bytes are loaded once with
                // default flags and any private key is checked.
                TryCreatingCertObject(buffer, null);

                // This object is released by the using block, not by
                // CleanUpPrivateKeyAndDisposeCert.
                using (X509Certificate2 certificateToInsert = new X509Certificate2(buffer))
                {
                    // Unlike the PFX path, a duplicate is found by a direct thumbprint lookup for
                    // the tenant rather than by scanning stored chains.
                    Certificate existingCert = _certificateManager.GetCertificateByThumbprint(certificateToInsert.Thumbprint, callerInfo.tenantId.Value);
                    if (existingCert != null)
                    {
                        // The stored record's certificate object is not used further, so it is
                        // disposed before the exception is thrown.
                        existingCert.X509Certificate2?.Dispose();
                        throw new CertificateThumbprintAlreadyExistsException("Certificate thumbprint already exists in the database: " + certificateToInsert.Thumbprint);
                    }

                    int result = _certificateManager.AddCertificate(certName, certificateToInsert, settingsCertificate, callerInfo.tenantId.Value, callerInfo.userId);
                    if (result == (int)CertificateErrorCode.SUCCESSFULLY_ADDED_TO_DATABASE)
                    {
                        return certificateToInsert.Thumbprint;
                    }
                    // Throws for the mapped error codes; for any other failure code execution
                    // falls through and the method returns an empty string instead of a
                    // thumbprint.
                    ManageCertificateExceptions((CertificateErrorCode)result);

                    return string.Empty;
                } //using (X509Certificate2 certificateToInsert = new X509Certificate2(buffer)) 
            } //using (X509Certificate2 settingsCertificate = _emaSettings.GetSettingsCertificate())
        }

        /// <summary>
        /// Gets the object of an AMT certificate; note that in most cases, the certificates process cannot be written to the database, if you will use the returned object to save it in the database, create a simple certificate
        /// </summary>
        public X509Certificate2 GetCertObject(string certString, int certId, CallerUserInfo callerInfo)
        {
            // Only callerInfo is checked; its userId picks the logger for both attempts.
            if (callerInfo == null)
            {
                throw new ArgumentNullException(nameof(callerInfo));
            }

            X509Certificate2 cert = null;

            try
            {
                // First attempt without the machine key store; an exception is only logged so the
                // second attempt can still run.
                cert = _certificateOperations.GetCertificateObjectFromCertificateString(certString, false);
            }
            catch (Exception ex)
            {
                WebApiLogger.GetNLogger(callerInfo.userId).Error(ex, $"Error occurred while reading decoded value of AMT certificate with ID {certId}");
            }

            // A null result without an exception also falls through to the machine-key attempt.
            if (cert != null)
            {
                return cert;
            }

            try
            {
                // Second attempt with useMachineKey true; its failure is logged and rethrown. The
                // caller owns the returned object and can release it through
                // CleanupAndDisposeCert.
                cert = _certificateOperations.GetCertificateObjectFromCertificateString(certString, true);
            }
            catch (Exception ex)
            {
                WebApiLogger.GetNLogger(callerInfo.userId).Error(ex, $"Error occurred while using machine key to read decoded value of AMT certificate with ID {certId}");
                throw;
            }

            return cert;
        }
        
        /// <summary>
        /// Reads the IsAmtActivationCert and IsInProvisioningCertStorage properties of an AMT certificate
        /// </summary>
        public (bool isAmtActivationCert, bool isInProvisioningCertStorage) GetAmtProperties(X509Certificate2 cert, string certName, string certStrippedName, CallerUserInfo callerInfo)
        {
            if (cert == null)
            {
                throw new ArgumentNullException(nameof(cert));
            }

            if (callerInfo == null)
            {
                throw new ArgumentNullException(nameof(callerInfo));
            }

            if (callerInfo.tenantId == null)
            {
                throw new ArgumentNullException(nameof(callerInfo), nameof(callerInfo.tenantId));
            }

            Guid tenantId = callerInfo.tenantId.Value;

            // Stored chains map a chain name to an inner dictionary whose values are thumbprints;
            // the boolean arguments are passed through unchanged.
            Dictionary<string, Dictionary<string, string>> amtCertificatesChains = _certificateManager.GetCertificatesChains(tenantId, false, true);
            if (amtCertificatesChains == null)
            {
                throw new GetCertificatesChainException("Cannot get certificate chain.");
            }

            // The certificate must be listed with its own thumbprint under certName or
            // certStrippedName, and must pass IsAmtActivationCert.
            if (!IsCertValidAmtActivationCert(amtCertificatesChains, cert, certName, certStrippedName, cert.Thumbprint))
            {
                // The storage flag is not computed for non-activation certificates; default here
                // is false.
                return (false, default);
            }
            
            return (true, IsCertUsedByAmtProfile(amtCertificatesChains, tenantId, certName, certStrippedName));
        }

        /// <summary>
        /// Gets a CER certificate in base64, from a PEM certificate
        /// </summary>
        public byte[] ConvertFromPemToCer(string pem, bool useMachineKey)
        {
            // The PEM is read with the caller's choice of key store, with no fallback; a null
            // object yields an empty array.
            X509Certificate2 cert = _certificateOperations.GetCertificateObjectFromCertificateString(pem, useMachineKey);
            if (cert == null)
            {
                return Array.Empty<byte>();
            }
            try
            {
                // X509ContentType.Cert exports only the public certificate bytes, without any
                // private key.
                return cert.Export(X509ContentType.Cert);
            }
            finally
            {
                // Runs after a successful export and after an export exception alike.
                _certificateOperations.CleanUpPrivateKeyAndDisposeCert(cert, false);
            }
        }

        /// <summary>
        /// Cleans up the private key from the host, and disposes the certificate
        /// </summary>
        public void CleanupAndDisposeCert(X509Certificate2 cert)
        {
            // Lets callers release objects returned by GetCertObject with the same private key
            // cleanup used internally.
            _certificateOperations.CleanUpPrivateKeyAndDisposeCert(cert, false);
        }

        /// <summary>
        /// Validation only: loads the buffer, confirms any private key is readable, then releases
        /// the object; it returns nothing and signals failure by throwing.
        /// </summary>
        private void TryCreatingCertObject(byte[] buffer, string password)
        {
            X509Certificate2 cert = null;

            // Null or empty password gets a single attempt with default flags, and its exceptions
            // reach the caller.
            if (string.IsNullOrEmpty(password))
            {
                try
                {
                    cert = new X509Certificate2(buffer);
                    CheckCertificatePrivateKey(cert);
                }
                finally
                {
                    _certificateOperations.CleanUpPrivateKeyAndDisposeCert(cert, false);
                }

                return;
            }

            //This is to check if the key is not password protected
            try
            {
                // With a password, the first try uses user key storage with Exportable; any
                // exception from the constructor or the key check is swallowed so the
                // machine-store attempt can run.
                cert = new X509Certificate2(buffer, password, X509KeyStorageFlags.Exportable);
                CheckCertificatePrivateKey(cert);

                //If the exportable flag was wrong it will have thrown an error.
                return;
            }
            catch
            {
                cert = null;
            }
            finally
            {
                // Runs after both the early return and the catch above.
                _certificateOperations.CleanUpPrivateKeyAndDisposeCert(cert, false);
            }
            //End of checking if the key is not password protected

            //If the exportable flag was wrong that will return an error. Now we try the machine flag.
            try
            {
                // Final attempt adds MachineKeySet; its exceptions, such as a wrong password,
                // reach the caller and stop the import.
                cert = new X509Certificate2(buffer, password, X509KeyStorageFlags.MachineKeySet | X509KeyStorageFlags.Exportable);
                CheckCertificatePrivateKey(cert);
            }
            finally
            {
                _certificateOperations.CleanUpPrivateKeyAndDisposeCert(cert, false);
            }
        }

        /// <summary>
        /// A certificate without a private key passes; one that claims a key but yields none
        /// through the RSA, DSA and ECDsa getters fails. Any exception inside, including the one
        /// thrown there, is rewrapped with only its message kept.
        /// </summary>
        private static void CheckCertificatePrivateKey(X509Certificate2 certificate)
        {
            //Important: the HasPrivateKey property won't throw any error.
            //The error will occur when the code calls the GetRSAPrivateKey, GetDSAPrivateKey, GetECDsaPrivateKey.
            try
            {
                if (certificate.HasPrivateKey && 
                    certificate.GetRSAPrivateKey() == null &&
                    certificate.GetDSAPrivateKey() == null &&
                    certificate.GetECDsaPrivateKey() == null)
                {
                    throw new CertificatePrivateKeyCannotBeObtainedErrorException(
                        CertificatesErrorMessages.Create(CertificateErrorCode.PRIVATE_KEY_CANNOT_BE_OBTAINED).ToString());
                }
            }
            catch (Exception ex)
            {
                throw new CertificatePrivateKeyCannotBeObtainedErrorException(ex.Message);
            }
        }

        /// <summary>
        /// For each uploaded certificate that has a private key, deletes by name every stored
        /// tenant certificate with the same thumbprint whose record has no private key. Uploaded
        /// certificates without a key cause no deletion.
        /// </summary>
        private void DeleteCertsWithoutPkFromCollection(X509Certificate2Collection certCollection, Guid tenantId)
        {
            if (certCollection == null)
            {
                throw new ArgumentNullException(nameof(certCollection));
            }

            List<Certificate> dbCerts = _certificateManager.GetCertificatesByTenantId(tenantId);
            List<CertificateInfo> dbCertsInfo = _certificateManager.GetCertInfoFromCerts(dbCerts);

            //Delete those certs in the database with the same Thumbprint, without PK (we are importing a cert with PK), so when we import the new cert, the new cert would be insert
            foreach (X509Certificate2 cert in certCollection)
            {
                if (cert.HasPrivateKey)
                {
                    // string.Equals here is an ordinal, case-sensitive comparison of the
                    // thumbprints.
                    foreach (CertificateInfo certInfo in dbCertsInfo.Where(certInfo => string.Equals(certInfo.Thumbprint, cert.Thumbprint) && !certInfo.HasPrivateKey))
                    {
                        _certificateManager.DeleteCertificateByName(certInfo.Name, tenantId);
                    }
                }
            }
        }

        /// <summary>
        /// Keeps only certificates whose thumbprint appears in no stored chain; partial overlaps
        /// are dropped silently, and only an empty result throws.
        /// </summary>
        private List<X509Certificate2> GetCertChainToImport(System.Collections.IEnumerable collection, Guid tenantId)
        {
            Dictionary<string, Dictionary<string, string>> chains = _certificateManager.GetCertificatesChains(tenantId, false, true);

            // Set inside the lambda whenever a match is found, so it holds the last duplicate
            // seen; used only in the exception message.
            string duplicateThumbprint = string.Empty;
            //No certificate from the collection has to exist in the DB, otherwise it means the certificate was already added
            List<X509Certificate2> certsToImport = collection.Cast<X509Certificate2>().Where(newCert => !chains.Any(entryChain => entryChain.Value.Any(entryChainCertKeyValue =>
            {
                if (entryChainCertKeyValue.Value == newCert.Thumbprint)
                {
                    duplicateThumbprint = entryChainCertKeyValue.Value;
                    return true;
                }
                return false;
            }))).ToList();

            if (certsToImport.Count < 1)
            {
                throw new CertificateThumbprintAlreadyExistsException("Certificate thumbprint already exists in the database: " + duplicateThumbprint);
            }

            return certsToImport;
        }

        /// <summary>
        /// Passes if any certificate, leaf or chain member, is an AMT activation certificate; the
        /// message always names leafCertName.
        /// </summary>
        private void CheckIfAnyCertIsAmtActivationCert(IEnumerable<X509Certificate2> certs, string leafCertName)
        {
            bool hasAnyAmtAmtCertsAssigned = certs.Any(newCert => _certificateOperations.IsAmtActivationCert(newCert));
            if(!hasAnyAmtAmtCertsAssigned)
            {
                throw new NotAmtProvisioningCertificateException(leafCertName + " is not an AMT provisioning certificate");
            }
        }

        /// <summary>
        /// The leaf keeps leafCertName; other certificates use their first CN, then their first OU,
        /// then "leafCertName - counter", for example an OU-less intermediate with CN "Root CA" is
        /// saved as "Root CA".
        /// </summary>
        private static string GetTargetCertNameToSaveInDb(X509Certificate2 currentCert, X509Certificate2 lastCertificate, string leafCertName, int currentCounter)
        {
            if (currentCert.Thumbprint == lastCertificate.Thumbprint)
            {
                return leafCertName;
            }

            string[] subjectToUse = CertificateOperations.GetCertificateSubjectAttribute("CN", currentCert);
            if (subjectToUse.Length != 0)
            {
                return subjectToUse.First();
            }

            subjectToUse = CertificateOperations.GetCertificateSubjectAttribute("OU", currentCert);
            if (subjectToUse.Length != 0)
            {
                return subjectToUse.First();
            }

            return leafCertName + " - " + currentCounter;
        }

        // Check if a key exists in the first dictionary and if a specific value is contained in the values of that key's dictionary
        private static bool IsValueInSecondDictionary(Dictionary<string, Dictionary<string, string>> myDictionary, string key, string targetValueInSecondDictionary)
        {
            return myDictionary.ContainsKey(key) && myDictionary[key].Values.Contains(targetValueInSecondDictionary);
        }

        /// <summary>
        /// Both conditions must hold: a name match with this thumbprint in the stored chains, and
        /// the activation check on the certificate itself.
        /// </summary>
        private bool IsCertValidAmtActivationCert(Dictionary<string, Dictionary<string, string>> amtCertificatesChains, X509Certificate2 cert, string certName, string certStrippedName, string certThumbprint)
        {
            return (IsValueInSecondDictionary(amtCertificatesChains, certName, certThumbprint)
                   || IsValueInSecondDictionary(amtCertificatesChains, certStrippedName, certThumbprint))
                   && _certificateOperations.IsAmtActivationCert(cert);
        }

        /// <summary>
        /// Reads the tenant's provisioning profile names, fetches each profile's stored certificate
        /// hash, and returns true at the first hash found in the chain under certName or
        /// certStrippedName; no profiles means false.
        /// </summary>
        private bool IsCertUsedByAmtProfile(Dictionary<string, Dictionary<string, string>> amtCertificatesChains, Guid tenantId, string certName, string certStrippedName)
        {
            List<string> amtProvisioningCertProfileNames = _serverSettingManager.GetProvisioningAmtCertificatesProfilesByTenantId(tenantId);

            bool isInProvisioningCertStorage = false;
            foreach (string profileName in amtProvisioningCertProfileNames)
            {
                string amtProvCertHash = _serverSettingManager.GetProvisioningAmtCertificateHash(profileName);

                if (IsValueInSecondDictionary(amtCertificatesChains, certName, amtProvCertHash)
                    || IsValueInSecondDictionary(amtCertificatesChains, certStrippedName, amtProvCertHash))
                {
                    isInProvisioningCertStorage = true;
                    break;
                }
            }
            return isInProvisioningCertStorage;
        }
    }

    /// <summary>
    /// Raised when an uploaded certificate already exists for the tenant, found by thumbprint
    /// lookup or chain membership.
    /// </summary>
    [Serializable]
    public class CertificateThumbprintAlreadyExistsException : Exception
    {
        public CertificateThumbprintAlreadyExistsException(string message) : base(message)
        {

        }

        /// <summary>
        /// Serialization constructor required by the [Serializable] exception pattern; the same
        /// shape repeats in the types below.
        /// </summary>
        protected CertificateThumbprintAlreadyExistsException(
            System.Runtime.Serialization.SerializationInfo info,
            System.Runtime.Serialization.StreamingContext context)
            : base(info, context)
        {

        }
    }

    /// <summary>
    /// Raised when a flagged private key can't be read during validation, or when an insert reports
    /// PRIVATE_KEY_CANNOT_BE_OBTAINED.
    /// </summary>
    [Serializable]
    public class CertificatePrivateKeyCannotBeObtainedErrorException : Exception
    {
        public CertificatePrivateKeyCannotBeObtainedErrorException(string message) : base(message)
        {

        }

        protected CertificatePrivateKeyCannotBeObtainedErrorException(
            System.Runtime.Serialization.SerializationInfo info,
            System.Runtime.Serialization.StreamingContext context)
            : base(info, context)
        {

        }
    }

    /// <summary>
    /// Raised when AddCertificate reports CANNOT_INSERT_IN_DATABASE.
    /// </summary>
    [Serializable]
    public class CertificateCannotBeInsertedInDatabaseException : Exception
    {
        public CertificateCannotBeInsertedInDatabaseException(string message) : base(message)
        {

        }

        protected CertificateCannotBeInsertedInDatabaseException(
            System.Runtime.Serialization.SerializationInfo info,
            System.Runtime.Serialization.StreamingContext context)
            : base(info, context)
        {

        }
    }

    /// <summary>
    /// Raised for the export and encryption failure codes from AddCertificate.
    /// </summary>
    [Serializable]
    public class CertificateCannotBeObtainedException : Exception
    {
        public CertificateCannotBeObtainedException(string message) : base(message)
        {

        }

        protected CertificateCannotBeObtainedException(
            System.Runtime.Serialization.SerializationInfo info,
            System.Runtime.Serialization.StreamingContext context)
            : base(info, context)
        {

        }
    }

    /// <summary>
    /// Raised by the PFX import when none of the new certificates is an AMT activation certificate.
    /// </summary>
    [Serializable]
    public class NotAmtProvisioningCertificateException : Exception
    {
        public NotAmtProvisioningCertificateException(string message) : base(message)
        {

        }

        protected NotAmtProvisioningCertificateException(
            System.Runtime.Serialization.SerializationInfo info,
            System.Runtime.Serialization.StreamingContext context)
            : base(info, context)
        {

        }
    }

    /// <summary>
    /// Raised by both save methods when the settings certificate can't be obtained.
    /// </summary>
    [Serializable]
    public class NoSettingsCertificateException : Exception
    {
        public NoSettingsCertificateException(string message) : base(message)
        {

        }

        protected NoSettingsCertificateException(
            System.Runtime.Serialization.SerializationInfo info,
            System.Runtime.Serialization.StreamingContext context)
            : base(info, context)
        {

        }
    }

    /// <summary>
    /// Raised by GetAmtProperties when the stored chains come back null.
    /// </summary>
    [Serializable]
    public class GetCertificatesChainException : Exception
    {
        public GetCertificatesChainException(string message) : base(message)
        {

        }

        protected GetCertificatesChainException(
            System.Runtime.Serialization.SerializationInfo info,
            System.Runtime.Serialization.StreamingContext context)
            : base(info, context)
        {

        }
    }
}
