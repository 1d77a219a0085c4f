/*
 * Sets up IEEE 802.1X on an AMT endpoint. It resolves or creates an Active Directory computer
 * object and gets root and client certificates from the database or a CA. It loads those
 * certificates into the AMT certificate store and builds network credentials, then applies wired
 * settings or returns a wireless profile. RootCertificates and ClientCertificates cache CIM
 * references across calls, so a repeated path or profile id reuses the cached reference instead of
 * calling AMT again. `_configurationStatus` records what the current configuration changed so
 * RollBack can undo only that, while `_amt8021XSetupWithCertExp` accumulates AD names, certificate
 * sets and the earliest expiry for InsertSetupTrackingData. CleanUpExistingSetup reverses a
 * previously stored setup record.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;
using Intel.Manageability.Cim;
using Intel.Manageability.Cim.Typed;
using ManageabilityStack;
using MeshServersCommon;
using MeshServersCommon.code;
using MeshServersCommon.code.AD;
using MeshServersCommon.code.CertificateManagement;
using MeshServersCommon.code.CryptoEma;
using MeshServersCommon.code.Manageability.AMT.Model;
using MeshServersCommon.code.Manageability.AMT.Profiles.ConfigurationItems;
using MeshServersCommon.code.Manageability.AMT.Repositories;
using static MeshServersCommon.SoftwareManager;
using static MeshServersCommon.code.Manageability.AMT.Profiles.ConfigurationItems.IEEE8021xSettings;

namespace MeshManageabilityServer.code.IEEE802_1X
{
    /// <summary>
    /// One instance serves one computer (`_computerNameAndId`), and its caches and tracking data
    /// grow across every configure call made on it.
    /// </summary>
    public sealed class Ieee8021XService : IIeee8021XService, IDisposable
    {
        /// <summary>
        /// Compared against `settings.AuthenticationProtocol`: value 0 selects certificate-based
        /// TLS, which needs a client certificate, and 2 selects MSCHAPv2, which uses the AD
        /// computer account password instead.
        /// </summary>
        private const ushort TlsProtocol = 0; // EAP-TLS
        private const ushort MsChapV2Protocol = 2; // 8021X MSCHAP V2

        private readonly IAmt8021XManager _amt8021XManager;
        private readonly ICachedDbCerts _cachedDbCerts;
        private readonly ICertificationAuthorityService _certificationAuthority;
        private readonly IEndpointAmtSetupRepository _endpointAmtSetupRepository;
        /// <summary>
        /// Created once in the constructor and never replaced, so AD names and certificate sets
        /// from every configuration on this instance pile up here until InsertSetupTrackingData
        /// persists them.
        /// </summary>
        private readonly Amt8021XSetupWithCertExpiration _amt8021XSetupWithCertExp;
        private readonly ITimeProvider _timeProvider;
        private readonly int _ldapPort;
        /// <summary>
        /// Days added to the current UTC time; a database certificate expiring on or before that
        /// point is refused.
        /// </summary>
        private readonly int _ieee8021XCertificateRenewalWindowDays;
        /// <summary>
        /// Null until ConfigureWiredSettings or ConfigureWirelessSettings runs, and replaced by a
        /// fresh object at the start of each of them, so it only describes the latest
        /// configuration.
        /// </summary>
        private Ieee8021XConfigurationStatus _configurationStatus;
        private readonly string _computerNameAndId;
        private readonly AdAbstraction _adAbstraction;

        // path and cim reference; path can be thumbprint or ca path
        public Dictionary<string, CertificateEntry> RootCertificates { get; }

        // profile id and cim reference
        public Dictionary<int, CertificateEntry> ClientCertificates { get; }

        /// <summary>
        /// Copies the injected dependencies and settings; the AD helper is built here with this
        /// computer's name/id and a random string generator.
        /// </summary>
        public Ieee8021XService(Ieee8021XServiceInputs inputs)
        {
            _computerNameAndId = inputs.ComputerNameAndId;
            _ldapPort = inputs.LdapPort;
            _amt8021XManager = inputs.Amt8021XManager;
            _cachedDbCerts = inputs.CachedDbCerts;
            _certificationAuthority = inputs.CertificationAuthorityService;
            _endpointAmtSetupRepository = inputs.EndpointAmtSetupRepository;
            _ieee8021XCertificateRenewalWindowDays = inputs.Ieee8021XCertificateRenewalWindowDays;
            RootCertificates = new Dictionary<string, CertificateEntry>();
            ClientCertificates = new Dictionary<int, CertificateEntry>();
            _amt8021XSetupWithCertExp = new Amt8021XSetupWithCertExpiration();
            _timeProvider = inputs.TimeProvider;
            _adAbstraction = new AdAbstraction(inputs.ActiveDirectoryService, _computerNameAndId, new RandomStringGenerator());
        }

        /// <summary>
        /// Dispatches on the profile's source; `tenantId` matters only for the database branch,
        /// where null is rejected.
        /// </summary>
        private X509Certificate2 GetRootCertificate(CertificateSource source, string path, Guid? tenantId = null)
        {
            switch (source)
            {
                case CertificateSource.PickFromDatabase:
                    return GetCertificateFromDb(path, tenantId);
                case CertificateSource.RequestFromCA:
                    return GetRootCertificateFromCa(path);
                case CertificateSource.None:
                    throw new NotSupportedException("source");
                default:
                    throw new ArgumentOutOfRangeException(nameof(source), source, null);
            }
        }

        private X509Certificate2 GetRootCertificateFromCa(string caName)
        {
            var rootCertificate = _certificationAuthority.GetRootCertificate(caName);

            if (rootCertificate == null)
            {
                throw new Ieee8021XException($"{_computerNameAndId}: CA {caName} could not return Root Certificate.");
            }

            return rootCertificate;
        }

        /// <summary>
        /// Loads every certificate stored for the tenant and keeps the first one whose thumbprint
        /// matches case-insensitively. It hands every other loaded certificate back to CleanupCert.
        /// The kept certificate is then refused if it expires within the renewal window. Example:
        /// with three certs A, B, A' where A and A' both match, A is returned and B and A' are
        /// cleaned up.
        /// </summary>
        private X509Certificate2 GetCertificateFromDb(string thumbprint, Guid? tenantId)
        {
            if (string.IsNullOrEmpty(thumbprint))
            {
                throw new ArgumentNullException(nameof(thumbprint));
            }

            if (tenantId == null)
            {
                throw new ArgumentNullException(nameof(tenantId));
            }

            X509Certificate2 certificateFromDb = null;

            // The flags are passed to the loader so the returned certificate keeps an exportable,
            // persisted private key, which AMT needs when a client certificate comes from the
            // database.
            foreach (var certificate1 in _cachedDbCerts.GetCertsInDb(tenantId.Value, X509KeyStorageFlags.Exportable | X509KeyStorageFlags.PersistKeySet))
            {
                // The `certificateFromDb == null` guard means only the first match is kept; any
                // later duplicate match falls into the cleanup branch.
                if (certificateFromDb == null && thumbprint.Equals(certificate1.Thumbprint, StringComparison.OrdinalIgnoreCase))
                {
                    certificateFromDb = certificate1;
                }
                else
                {
                    _cachedDbCerts.CleanupCert(certificate1);
                }
            }

            if (certificateFromDb == null)
            {
                throw new Ieee8021XException($"{_computerNameAndId}: DB could not return Certificate for Tenant Id {tenantId}.");
            }

            // The matched certificate is released before throwing, so the caller never receives a
            // certificate that is about to expire.
            if (IsCertWithinRenewalWindow(certificateFromDb))
            {
                _cachedDbCerts.CleanupCert(certificateFromDb);
                throw new Ieee8021XException($"{_computerNameAndId}: Certificate from DB is within renewal window.");
            }

            return certificateFromDb;
        }

        /// <summary>
        /// Compares the certificate's UTC expiry with now plus the window; equality counts as
        /// inside. Example: with a 30-day window, a cert expiring in 20 days returns true and one
        /// expiring in 45 days returns false; with a window of 0, only already-expired certs return
        /// true.
        /// </summary>
        private bool IsCertWithinRenewalWindow(X509Certificate2 certificate)
        {
            DateTime certNotAfter = certificate.NotAfter.ToUniversalTime();
            DateTime renewalWindowStart = _timeProvider.UtcNow().AddDays(_ieee8021XCertificateRenewalWindowDays);
            return certNotAfter <= renewalWindowStart;
        }

        /// <summary>
        /// `caPath` stays empty for database certificates and is set to the CA path only after a
        /// successful CA request. Later revocation relies on that empty value to skip certificates
        /// that no CA issued.
        /// </summary>
        private X509Certificate2 GetClientCertificate(CertificateSource source, string path, ActiveDirectoryComputerObject computer, ClientCertificateProfile certProfile, Guid? tenantId, out string caPath, bool addAlternativeNames = true)
        {
            caPath = string.Empty;

            switch (source)
            {
                case CertificateSource.PickFromDatabase:
                    return GetCertificateFromDb(path, tenantId);
                case CertificateSource.RequestFromCA:
                    // `addAlternativeNames` is forwarded to the CSR builder;
                    // GenerateClientCertCimRef passes false when no OU is configured.
                    var cert = GetClientCertificateFromCa(path, computer, certProfile, addAlternativeNames);
                    caPath = path;
                    return cert;
                case CertificateSource.None:
                    throw new NotSupportedException("source");
                default:
                    throw new ArgumentOutOfRangeException(nameof(source), source, null);
            }
        }

        /// <summary>
        /// Builds the subject fields, asks the AMT manager for a key pair, and has it produce a
        /// signing request from the fields and key. The CA named by `caName` then signs that
        /// request.
        /// </summary>
        private X509Certificate2 GetClientCertificateFromCa(string caName, ActiveDirectoryComputerObject amtComputer, ClientCertificateProfile certProfile, bool addAlternativeNames = true)
        {
            var certFields = CreateCertFields(amtComputer, certProfile);

            var keyPairData = _amt8021XManager.CreateKeyPair();

            var csr = _amt8021XManager.GetCertSignedRequest(certProfile, amtComputer, certFields, keyPairData, addAlternativeNames);

            var clientCertificate = _certificationAuthority.GetClientCertFromCsr(csr, caName);

            if (clientCertificate == null)
            {
                throw new Ieee8021XException($"{_computerNameAndId}: CA {caName} could not return Client Certificate.");
            }

            // Set only after the CA actually returned a certificate, so RollBack revokes from the
            // CA only when a certificate was really issued in this run.
            _configurationStatus.IsClientCertRequested = true;

            return clientCertificate;
        }

        /// <summary>
        /// Collects values from the AD computer object for each common-name type enabled in the
        /// profile. The AMT service-principal entries are added afterward, whatever the profile
        /// contains.
        /// </summary>
        private Dictionary<CommonNameTypes,string> CreateCertFields(ActiveDirectoryComputerObject amtComputer, ClientCertificateProfile certProfile)
        {
            var certFields = new Dictionary<CommonNameTypes, string>();

            // The Default (CA-configured) option replaces the profile's CommonNames set in place, which changes the
            // caller's settings object and not just this request.
            if (certProfile.CommonNamesSource == CommonNamesSource.Default)
            {
                certProfile.CommonNames = new HashSet<CommonNameTypes>
                {
                    CommonNameTypes.UserPrincipalName,
                    CommonNameTypes.DNSFQDN,
                    CommonNameTypes.Hostname,
                    CommonNameTypes.SAMAccountName,
                    CommonNameTypes.UUID,
                    CommonNameTypes.DistinguishedName,
                };
            }

            if (certProfile.CommonNames.Contains(CommonNameTypes.UserPrincipalName))
            {
                certFields.Add(CommonNameTypes.UserPrincipalName, amtComputer.UserPrincipalName);
            }

            if (certProfile.CommonNames.Contains(CommonNameTypes.DNSFQDN))
            {
                certFields.Add(CommonNameTypes.DNSFQDN, amtComputer.DnsFqdn);
            }

            if (certProfile.CommonNames.Contains(CommonNameTypes.Hostname))
            {
                certFields.Add(CommonNameTypes.Hostname, amtComputer.HostName);
            }

            if (certProfile.CommonNames.Contains(CommonNameTypes.SAMAccountName))
            {
                certFields.Add(CommonNameTypes.SAMAccountName, amtComputer.SamAccountName);
            }

            // An empty UUID is left out of the fields rather than sent as all zeros.
            if (certProfile.CommonNames.Contains(CommonNameTypes.UUID))
            {
                if (!amtComputer.Uuid.Equals(Guid.Empty))
                {
                    certFields.Add(CommonNameTypes.UUID, amtComputer.Uuid.ToString());
                }
            }

            if (certProfile.CommonNames.Contains(CommonNameTypes.DistinguishedName))
            {
                certFields.Add(CommonNameTypes.DistinguishedName, amtComputer.DistinguishedName);
            }

            // Each AMT entry is "HTTP/" plus the computer's DNS FQDN plus a per-service suffix;
            // these seven are added for every profile.
            certFields.Add(CommonNameTypes.AMTHTTP, "HTTP/" + amtComputer.DnsFqdn + LdapObjectRef.AmtServicePrincipalNames.Http);
            certFields.Add(CommonNameTypes.AMTHTTPS, "HTTP/" + amtComputer.DnsFqdn + LdapObjectRef.AmtServicePrincipalNames.Https);

            certFields.Add(CommonNameTypes.AMTRMCP, "HTTP/" + amtComputer.DnsFqdn + LdapObjectRef.AmtServicePrincipalNames.Rmcp);
            certFields.Add(CommonNameTypes.AMTSecureRMCP, "HTTP/" + amtComputer.DnsFqdn + LdapObjectRef.AmtServicePrincipalNames.SecureRmcp);
            certFields.Add(CommonNameTypes.AMTTCPRedirect, "HTTP/" + amtComputer.DnsFqdn + LdapObjectRef.AmtServicePrincipalNames.TcpRedirect);
            certFields.Add(CommonNameTypes.AMTTLSRedirect, "HTTP/" + amtComputer.DnsFqdn + LdapObjectRef.AmtServicePrincipalNames.TlsRedirect);
            certFields.Add(CommonNameTypes.AMTVNCKVM, "HTTP/" + amtComputer.DnsFqdn + LdapObjectRef.AmtServicePrincipalNames.VncKvm);

            return certFields;
        }

        /// <summary>
        /// Logs a warning with this computer's id and rethrows with `throw;`, so callers and the
        /// rollback path see the original exception.
        /// </summary>
        private CimReference AddRootCertToAmt(X509Certificate2 rootCert, out AmtCallStatus status)
        {
            try
            {
                return  _amt8021XManager.AddTrustedRootCertificateToCertStore(rootCert,out status);
            }
            catch (Exception e)
            {
                MeshLogger.Log(MeshLogger.Message.Warning, $"802.1x configuration {_computerNameAndId}. Add Root certificate to AMT failed. Error = {e.Message}");
                throw;
            }
        }

        /// <summary>
        /// Same log-and-rethrow wrapper as for the root certificate; `source` is forwarded so the
        /// AMT manager knows whether the certificate came from the database or a CA.
        /// </summary>
        private CimReference AddClientCertToAmt(X509Certificate2 clientCert, CertificateSource source, out AmtCallStatus status)
        {
            try
            {
                return _amt8021XManager.AddCertificateToCertStore(clientCert, source, out status);
            }
            catch (Exception e)
            {
                MeshLogger.Log(MeshLogger.Message.Warning, $"802.1x configuration {_computerNameAndId}. Add Client certificate to AMT failed. Error = {e.Message}");
                throw;
            }
        }

        /// <summary>
        /// Returns the cached CIM reference if this profile id was already handled. Otherwise it
        /// gets the certificate, maps it into AD when an OU is set, and adds it to AMT. It then
        /// caches the result and fills the client fields of `certificateSet` for later revocation
        /// and removal.
        /// </summary>
        private CimReference GenerateClientCertCimRef(Ieee8021XSettings settings, ActiveDirectoryComputerObject computer, Amt8021XCertificateSet certificateSet)
        {
            MeshLogger.Log(MeshLogger.Message.Information, $"802.1x configuration {_computerNameAndId}. Generating Client certificate.");

            CimReference cimReference;

            if (!ClientCertificates.ContainsKey(settings.ProfileId))
            {
                bool isAdEnabled = !string.IsNullOrWhiteSpace(settings.OrgUnitDistinguishedName);
                bool canUseCertTemplate = true;

                // Without an OU there is no AD object for a CA template to draw from. The profile
                // is forced to a Hostname subject with the default common names, and alternative
                // names are turned off. This mutates the caller's settings object.
                if (!isAdEnabled && settings.ClientCertificateProfile.Source == CertificateSource.RequestFromCA)
                {
                    settings.ClientCertificateProfile.DesignatedSubject = CommonNameTypes.Hostname;
                    settings.ClientCertificateProfile.CommonNamesSource = CommonNamesSource.Default;
                    canUseCertTemplate = false;
                }

                string caPath;

                X509Certificate2 clientCertificate = GetClientCertificate(settings.ClientCertificateProfile.Source,
                    settings.ClientCertificateProfile.Path,
                    computer,
                    settings.ClientCertificateProfile,
                    settings.TenantId,
                    out caPath,
                    canUseCertTemplate);

                if (isAdEnabled)
                {
                    _adAbstraction.MapClientCertToAdComputer(clientCertificate, computer.DistinguishedName);
                }

                AmtCallStatus status;
                cimReference = AddClientCertToAmt(clientCertificate, settings.ClientCertificateProfile.Source, out status);
                // A DUPLICATE status means AMT already held this certificate, so the flag stays
                // false and RollBack leaves the certificate in AMT.
                _configurationStatus.IsClientCertAddedInFw = status != AmtCallStatus.DUPLICATE;

                // The profile id is cached even when AMT reported a duplicate; RollBack removes
                // this entry only when the flag above is true.
                ClientCertificates.Add(settings.ProfileId, new CertificateEntry(cimReference));
                _configurationStatus.ClientCertKey = settings.ProfileId;

                // These values feed RevokeClientCertsFromCa and RemoveClientCertsFromAmt; `caPath`
                // is empty for database certificates, so revocation later skips them.
                certificateSet.CaPathForClient = caPath;
                certificateSet.ClientCertThumbprint = clientCertificate.Thumbprint;
                certificateSet.ClientCertSerialNum = clientCertificate.SerialNumber;

                _amt8021XSetupWithCertExp.UpdateEarliestCertificateExpiration(clientCertificate.NotAfter);

                // Recorded so RollBack can find the thumbprints and serial number of what this run
                // added.
                _configurationStatus.CurrentCertificateSet = certificateSet;

                // Everything needed from the certificate has been copied out, so the certificate
                // object is handed back to the cache helper.
                _cachedDbCerts.CleanupCert(clientCertificate);
            }
            else
            {
                MeshLogger.Log(MeshLogger.Message.Information, $"802.1x configuration {_computerNameAndId}. Client certificate already exists.");
                // The cached branch leaves the status flags false, so a rollback after a cache hit
                // does not remove a certificate an earlier configuration added.
                cimReference = ClientCertificates[settings.ProfileId].CimReferenceObj;
            }

            return cimReference;
        }

        // 802.1x configuration request may include Idempotent refresh request for existing root certificate with 'Path' (Thumbprint/CA path) as key in cert store,
        // if the root certificate is added to the cert store successfully earlier.
        // This does not lead to any AMT call as Path gets matched, if it is in cert store already.

        private CimReference GenerateRootCertCimRef(Ieee8021XSettings settings, Amt8021XCertificateSet certificateSet)
        {
            // Runs the same way as the client case but keyed by the profile path, a thumbprint or
            // a CA name. Two configurations naming the same CA therefore share one root entry.
            MeshLogger.Log(MeshLogger.Message.Information, $"802.1x configuration {_computerNameAndId}. Generating Root certificate.");

            CimReference cimReference;

            if (!RootCertificates.ContainsKey(settings.RootCertificateProfile.Path))
            {
                var tenantId = settings.TenantId;

                X509Certificate2 rootCertificate = GetRootCertificate(settings.RootCertificateProfile.Source, settings.RootCertificateProfile.Path, tenantId);

                AmtCallStatus status;
                cimReference = AddRootCertToAmt(rootCertificate, out status);
                // AMT answering DUPLICATE leaves the flag false, so rollback will not remove a
                // root that was already present before this run.
                _configurationStatus.IsRootCertAddedInFw = status != AmtCallStatus.DUPLICATE;

                RootCertificates.Add(settings.RootCertificateProfile.Path, new CertificateEntry(cimReference));
                _configurationStatus.RootCertKey = settings.RootCertificateProfile.Path;

                // Only the thumbprint is recorded for a root; roots are removed from AMT by
                // thumbprint and never revoked.
                certificateSet.RootCertThumbprint = rootCertificate.Thumbprint;

                _amt8021XSetupWithCertExp.UpdateEarliestCertificateExpiration(rootCertificate.NotAfter);

                _configurationStatus.CurrentCertificateSet = certificateSet;

                // The certificate object is released once its thumbprint and expiry have been
                // read.
                _cachedDbCerts.CleanupCert(rootCertificate);
            }
            else
            {
                MeshLogger.Log(MeshLogger.Message.Information, $"802.1x configuration {_computerNameAndId}. Root certificate already exists.");
                cimReference = RootCertificates[settings.RootCertificateProfile.Path].CimReferenceObj;
            }

            return cimReference;
        }

        /// <summary>
        /// Resolves the computer representation, then adds the root certificate, then the client
        /// certificate for TLS only. It returns the computer together with both CIM references. The
        /// cert set is added to tracking only after both steps succeed; if the client step throws,
        /// the root is already in AMT and the cache, and the status flags let RollBack undo it.
        /// </summary>
        private AdComputerAndCertificates GetAdObjectNameAndCertificatesBeforeSetup(string computerName, Ieee8021XSettings settings)
        {
            ActiveDirectoryComputerObject amtActiveDirectoryComputerObject = _adAbstraction.ConstructAmtAdComputerRepresentation(computerName, settings.OrgUnitDistinguishedName);

            // The AD computer object is created and added to the security groups only when an OU
            // is configured. Its DN is tracked so CleanUpExistingSetup can delete it later.
            if (!string.IsNullOrWhiteSpace(settings.OrgUnitDistinguishedName))
            {
                amtActiveDirectoryComputerObject = _adAbstraction.CreateAdComputer(amtActiveDirectoryComputerObject, settings.OrgUnitDistinguishedName);
                _adAbstraction.AddComputerToSecurityGroups(amtActiveDirectoryComputerObject.DistinguishedName, settings.SecurityGroupDistinguishedNames);
                _amt8021XSetupWithCertExp.SetupDataInProfiles.AddUniqueAdComputerFullName(amtActiveDirectoryComputerObject.DistinguishedName);
            }

            var adComputerAndCertificates = new AdComputerAndCertificates
            {
                Computer = amtActiveDirectoryComputerObject
            };

            // 802.1x configuration request may include both root and client certificates.
            // However, CimReference will be empty for client certificate, if authentication protocol is MSCHAPv2 (value: 2)

            // only one cert set per configuration

            var certSet = new Amt8021XCertificateSet();
            adComputerAndCertificates.RootCertificate = GenerateRootCertCimRef(settings, certSet);

            switch (settings.AuthenticationProtocol)
            {
                case TlsProtocol:
                    // Passes the computer returned above, which is the created AD object when an
                    // OU is set, so the certificate fields and mapping use its final DN and names.
                    adComputerAndCertificates.ClientCertificate = GenerateClientCertCimRef(settings, adComputerAndCertificates.Computer, certSet);
                    break;
                case MsChapV2Protocol:
                    adComputerAndCertificates.ClientCertificate = null;
                    break;
                default:
                    // Reached after the root is already added; the wired path's catch then rolls
                    // that back.
                    throw new NotSupportedException($"Authentication protocol: {settings.AuthenticationProtocol} is not supported");
            }

            _amt8021XSetupWithCertExp.SetupDataInProfiles.AddUniqueCertSet(certSet);

            return adComputerAndCertificates;
        }

        /// <summary>
        /// Best-effort: a failure is traced and swallowed so rollback and cleanup can continue with
        /// their remaining steps.
        /// </summary>
        private void DisableWiredIeee8021X()
        {
            try
            {
                _amt8021XManager.DisableWiredIeee8021X();
            }
            catch (Exception e)
            {
                MeshLogger.Trace($"DisableWiredIeee8021X failed with {e}", EventSeverity.Error);
            }
        }

        /// <summary>
        /// Best-effort like the wired disable; used only by CleanUpExistingSetup.
        /// </summary>
        private void RemoveAllWifiProfiles()
        {
            try
            {
                _amt8021XManager.RemoveAllWifiProfiles();
            }
            catch (Exception e)
            {
                MeshLogger.Trace($"RemoveAllWifiProfiles failed with {e}", EventSeverity.Error);
            }
        }

        /// <summary>
        /// Revokes each set's client certificate at the CA that issued it, with reason
        /// "superseded". Sets without a CA path or serial number are skipped, such as database
        /// certificates or sets imported from firmware. Each set has its own try, so one failure
        /// does not stop the rest.
        /// </summary>
        private void RevokeClientCertsFromCa(List<Amt8021XCertificateSet> certificateSets)
        {
            foreach (var certSet in certificateSets)
            {
                try
                {
                    if (string.IsNullOrWhiteSpace(certSet.CaPathForClient) || string.IsNullOrWhiteSpace(certSet.ClientCertSerialNum))
                    {
                        continue;
                    }

                    _certificationAuthority.RevokeCertificateFromCa(certSet.CaPathForClient, certSet.ClientCertSerialNum, CertRevokeReason.CrlReasonSuperseded);
                }
                catch (Exception e)
                {
                    MeshLogger.Trace($"RevokeClientCertsFromCa failed with {e}", EventSeverity.Error);
                }
            }
        }

        /// <summary>
        /// Removes each client certificate from AMT by thumbprint. A set with an empty thumbprint,
        /// such as an MSCHAPv2 set, is skipped, and per-item errors are only traced.
        /// </summary>
        private void RemoveClientCertsFromAmt(List<Amt8021XCertificateSet> certificateSets)
        {
            foreach (var certSet in certificateSets)
            {
                try
                {
                    if (string.IsNullOrWhiteSpace(certSet.ClientCertThumbprint))
                    {
                        continue;
                    }

                    _amt8021XManager.RemoveCertificateFromAmt(certSet.ClientCertThumbprint, Ieee8021XCertificateType.Client);
                }
                catch (Exception e)
                {
                    MeshLogger.Trace($"RemoveClientCertsFromAmt failed with {e}", EventSeverity.Error);
                }
            }
        }

        /// <summary>
        /// Removes each root certificate from AMT by thumbprint. Firmware-imported sets that share
        /// a root carry the root thumbprint only once, so each root is removed once.
        /// </summary>
        private void RemoveRootCertsFromAmt(List<Amt8021XCertificateSet> certificateSets)
        {
            foreach (var certSet in certificateSets)
            {
                try
                {
                    if (string.IsNullOrWhiteSpace(certSet.RootCertThumbprint))
                    {
                        continue;
                    }

                    _amt8021XManager.RemoveCertificateFromAmt(certSet.RootCertThumbprint, Ieee8021XCertificateType.Root);
                }
                catch (Exception e)
                {
                    MeshLogger.Trace($"RemoveRootCertsFromAmt failed with {e}", EventSeverity.Error);
                }
            }
        }

        /// <summary>
        /// Persists a record only when it holds at least one certificate set; AD names alone do not
        /// trigger an insert here.
        /// </summary>
        private async Task InsertSetupTrackingDataAsync(byte[] endpointId, Amt8021XSetupWithCertExpiration amt8021XSetupWithCertExp)
        {
            if (amt8021XSetupWithCertExp.SetupDataInProfiles.CertificateSets.Count > 0)
            {
                await _endpointAmtSetupRepository.Insert8021XSetupAsync(endpointId, amt8021XSetupWithCertExp).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Returns null before any configure call; afterwards it is the live object that later
        /// steps keep mutating.
        /// </summary>
        public Ieee8021XConfigurationStatus GetConfigurationStatus()
        {
            return _configurationStatus;
        }

        /// <summary>
        /// Undoes the current configuration in a fixed order. It deletes the AD object, revokes the
        /// issued client certificate, disables wired 802.1X if this was a wired run, and then
        /// removes the root and client certificates that were newly added. Everything runs in one
        /// try, so an exception outside the per-item helpers (for example from AD removal) skips
        /// the remaining steps. Errors are traced and never rethrown.
        /// </summary>
        public void RollBack()
        {
            try
            {
                if (_adAbstraction.IsAdComputerAdded)
                {
                    _adAbstraction.RemoveAdComputerObjects(new HashSet<string>() { _adAbstraction.ComputerDistinguishedName }, _ldapPort);
                }

                if (_configurationStatus.IsClientCertRequested)
                {
                    RevokeClientCertsFromCa(new List<Amt8021XCertificateSet>() { _configurationStatus.CurrentCertificateSet });
                }

                // IsWired is set only by ConfigureWiredSettings, so a wireless rollback never
                // disables the wired configuration.
                if (_configurationStatus.IsWired)
                {
                    DisableWiredIeee8021X();
                }

                // No Need to perform roll back for below operations, if AMT returns status "already exists", as AMT is not modified
                // 1. Root cert add to AMT
                // 2. Client cert add to AMT

                if (_configurationStatus.IsRootCertAddedInFw)
                {
                    RemoveRootCertsFromAmt(new List<Amt8021XCertificateSet>() { _configurationStatus.CurrentCertificateSet });
                    // The cache entry is dropped as well, so a retry with the same path requests
                    // and adds the root again instead of reusing a reference AMT no longer has.
                    RootCertificates.Remove(_configurationStatus.RootCertKey);
                }

                if (_configurationStatus.IsClientCertAddedInFw)
                {
                    RemoveClientCertsFromAmt(new List<Amt8021XCertificateSet>() { _configurationStatus.CurrentCertificateSet });
                    // Cleared for the same reason, so a retry for this profile id requests a fresh
                    // client certificate.
                    ClientCertificates.Remove(_configurationStatus.ClientCertKey);
                }
            }
            catch (Exception)
            {
                MeshLogger.Trace($"Error performing 802.1X rollback on {_computerNameAndId}.", EventSeverity.Error);
            }
        }

        /// <summary>
        /// Starts a fresh status marked as wired and checks the OU if one is given. It disables any
        /// current wired 802.1X, prepares the AD object and certificates, builds the credentials
        /// and applies the wired settings. Any failure after the settings check triggers RollBack
        /// and rethrows the original exception.
        /// </summary>
        public void ConfigureWiredSettings(string computerName, Ieee8021XSettings settings)
        {
            MeshLogger.Log(MeshLogger.Message.Information, $"802.1x configuration {_computerNameAndId}. Configuring wired settings.");

            if (settings == null)
            {
                throw new ArgumentNullException(nameof(settings));
            }

            try
            {
                _configurationStatus = new Ieee8021XConfigurationStatus { IsWired = true };

                // Called even when the OU is blank; the AD helper receives the OU string and the
                // configured LDAP port.
                _adAbstraction.SetLdapServerAndPort(settings.OrgUnitDistinguishedName, (uint)_ldapPort);

                bool isAdEnabled = !string.IsNullOrWhiteSpace(settings.OrgUnitDistinguishedName);

                if (isAdEnabled)
                {
                    if (!_adAbstraction.AdOrgUnitExists(settings.OrgUnitDistinguishedName))
                    {
                        throw new Ieee8021XException($"{_computerNameAndId}: Organization unit was not found in Active Directory.");
                    }
                }

                // Called directly, not through the swallowing wrapper, so a failure to disable
                // aborts the run and rolls back.
                _amt8021XManager.DisableWiredIeee8021X();

                var certs = GetAdObjectNameAndCertificatesBeforeSetup(computerName, settings);

                NetworkCredential credential = GetUserCredentials(settings.AuthenticationProtocol, certs.Computer,
                    settings.ClientCertificateProfile?.DesignatedSubject, isAdEnabled);

                _amt8021XManager.ConfigureWiredIeee8021X(settings, credential, certs.RootCertificate, certs.ClientCertificate);
            }
            catch (Exception)
            {
                // RollBack swallows its own errors, so the caller always receives the
                // configuration failure rather than a rollback failure.
                RollBack();
                throw;
            }
        }

        /// <summary>
        /// Carries the resolved computer and the two CIM references from preparation to the
        /// settings call; ClientCertificate is null for MSCHAPv2.
        /// </summary>
        private class AdComputerAndCertificates
        {
            public ActiveDirectoryComputerObject Computer { get; set; }
            public CimReference RootCertificate { get; set; }
            public CimReference ClientCertificate { get; set; }
        }

        /// <summary>
        /// For TLS the username comes from the designated subject when AD is used, and from the SAM
        /// account name otherwise; no password is set. MSCHAPv2 requires AD and takes both the
        /// username and password from the computer object. Example: TLS with an OU and subject
        /// Hostname gives the computer's host name.
        /// </summary>
        private NetworkCredential GetUserCredentials(uint protocol, ActiveDirectoryComputerObject computer,
                                                                            CommonNameTypes? designatedSubject,
                                                                            bool canUseActiveDirectory)
        {
            var credential = new NetworkCredential();

            switch (protocol)
            {
                case TlsProtocol:
                    if (designatedSubject == null)
                    {
                        throw new ArgumentNullException(nameof(designatedSubject));
                    }
                    credential.UserName = canUseActiveDirectory ? GetUserNameFromDesignatedSubject((CommonNameTypes)designatedSubject, computer) // AD enabled
                        : computer.SamAccountName; // AD disabled
                    break;
                case MsChapV2Protocol:
                    if (!canUseActiveDirectory)
                    {
                        throw new Ieee8021XException($"{_computerNameAndId}: Cannot use MS-CHAPv2 protocol with empty OU.");
                    }

                    credential.UserName = computer.SamAccountName;
                    credential.Password = computer.Password;
                    break;
                default:
                    throw new NotSupportedException($"Authentication protocol: {protocol} is not supported");
            }

            return credential;
        }

        /// <summary>
        /// Maps a subject type to the matching computer property. UUID is formatted with
        /// Guid.ToString and is not filtered for an empty value the way it is in CreateCertFields.
        /// </summary>
        private string GetUserNameFromDesignatedSubject(CommonNameTypes designatedSubject, ActiveDirectoryComputerObject computer)
        {
            switch (designatedSubject)
            {
                case CommonNameTypes.DNSFQDN:
                    return computer.DnsFqdn;
                case CommonNameTypes.Hostname:
                    return computer.HostName;
                case CommonNameTypes.SAMAccountName:
                    return computer.SamAccountName;
                case CommonNameTypes.UserPrincipalName:
                    return computer.UserPrincipalName;
                case CommonNameTypes.UUID:
                    return computer.Uuid.ToString();
                case CommonNameTypes.DistinguishedName:
                    // AMT cannot use a distinguished name as the 802.1X username, so this subject
                    // type is rejected outright.
                    throw new Ieee8021XException("Distinguished name as username is not supported in FW");
                default:
                    throw new ArgumentOutOfRangeException(nameof(designatedSubject), designatedSubject, null);
            }
        }

        /// <summary>
        /// Prepares certificates and credentials like the wired path but applies nothing. It
        /// returns the root and client references with the settings built by the AMT manager. It
        /// has no try/RollBack of its own, so failures propagate with `_configurationStatus`
        /// describing whatever was done.
        /// </summary>
        public Wireless8021XProfile ConfigureWirelessSettings(string computerName, Ieee8021XSettings settings)
        {
            MeshLogger.Log(MeshLogger.Message.Information, $"802.1x configuration {_computerNameAndId}. Configuring wireless settings.");

            if (settings == null)
            {
                throw new ArgumentNullException(nameof(settings));
            }

            // A new status without IsWired, so a later RollBack leaves wired 802.1X alone.
            _configurationStatus = new Ieee8021XConfigurationStatus();

            _adAbstraction.SetLdapServerAndPort(settings.OrgUnitDistinguishedName, (uint)_ldapPort);

            bool isAdEnabled = !string.IsNullOrWhiteSpace(settings.OrgUnitDistinguishedName);

            if (isAdEnabled)
            {
                if (!_adAbstraction.AdOrgUnitExists(settings.OrgUnitDistinguishedName))
                {
                    throw new Ieee8021XException($"{_computerNameAndId}: Organization unit was not found in Active Directory.");
                }
            }

            var certs = GetAdObjectNameAndCertificatesBeforeSetup(computerName, settings);

            NetworkCredential credential = GetUserCredentials(settings.AuthenticationProtocol, certs.Computer, settings.ClientCertificateProfile?.DesignatedSubject, isAdEnabled);

            var wirelessSettings = _amt8021XManager.GetWirelessConfigIeee8021X(settings, credential);

            return new Wireless8021XProfile
            {
                RootCertCimRef = certs.RootCertificate,
                ClientCertCimRef = certs.ClientCertificate,
                Settings = wirelessSettings
            };
        }

        /// <summary>
        /// Reverses a stored setup. It deletes the tracked AD computer objects and always revokes
        /// the client certificates at the CA. It clears AMT only when asked, then deletes the
        /// database record. The async repository calls are waited on synchronously, so their
        /// exceptions arrive wrapped in AggregateException. A throwing AD removal stops the cleanup
        /// before the record is deleted.
        /// </summary>
        public void CleanUpExistingSetup(byte[] endpointId, bool isAmtToBeCleanedUp)
        {
            var setup = _endpointAmtSetupRepository.Get8021XSetupAsync(endpointId).Result;

            if (setup == null)
            {
                return;
            }

            _adAbstraction.RemoveAdComputerObjects(setup.SetupDataInProfiles.AdComputerNames, _ldapPort);

            var certSets = setup.SetupDataInProfiles.GetCertSets();

            RevokeClientCertsFromCa(certSets);

            // AMT-side cleanup is optional and best-effort: wired disable, removal of all Wi-Fi
            // profiles, then client certificates before roots.
            if (isAmtToBeCleanedUp)
            {
                DisableWiredIeee8021X();
                RemoveAllWifiProfiles();
                RemoveClientCertsFromAmt(certSets);
                RemoveRootCertsFromAmt(certSets);
            }

            _endpointAmtSetupRepository.Delete8021XSetupAsync(endpointId).Wait();
        }

        /// <summary>
        /// Persists the accumulated tracking data when it holds any AD name or certificate set.
        /// This is looser than InsertSetupTrackingDataAsync, which requires certificate sets, so an
        /// AD-only setup is still recorded here.
        /// </summary>
        public void InsertSetupTrackingData(byte[] endpointId)
        {
            if (_amt8021XSetupWithCertExp.SetupDataInProfiles.AdComputerNames.Count > 0
                || _amt8021XSetupWithCertExp.SetupDataInProfiles.CertificateSets.Count > 0)
            {
                _endpointAmtSetupRepository.Insert8021XSetupAsync(endpointId, _amt8021XSetupWithCertExp).Wait();
            }
        }

        /// <summary>
        /// Only marks stored setup records as pending renewal via the repository; it takes its own
        /// window argument rather than `_ieee8021XCertificateRenewalWindowDays`.
        /// </summary>
        public void RenewCertificates(int renewalWindowInDays)
        {
            _endpointAmtSetupRepository.UpdateAmtSetupRecordToPendingPhase2For8021XCertRenewal(renewalWindowInDays);
        }

        /// <summary>
        /// Rebuilds tracking data from certificates already in firmware. Only pairs where both
        /// certificates are present are recorded, and each root thumbprint is stored once. Example:
        /// pairs (R, C1) and (R, C2) become sets (C1, R) and (C2, ""), so later removal deletes R
        /// once. The earliest expiry covers every client certificate and each distinct root.
        /// </summary>
        public async Task AddAmt8021XCertSetupToDbFromFwAsync(AmtConnectionInfo connInfo)
        {
            var uniqueCertThumbprints = new HashSet<string>();

            // The WS-Man client must be initialised with this connection before the firmware can
            // be queried.
            _amt8021XManager.InitWsManClient(connInfo);

            var certSets = _amt8021XManager.Get8021XCertificatesFromFw();

            var setup = new Amt8021XSetupWithCertExpiration();

            foreach (var (rootCert, tlsCert) in certSets)
            {
                if (rootCert != null && tlsCert != null)
                {
                    var rootThumbprint = string.Empty;
                    if (!uniqueCertThumbprints.Contains(rootCert.Thumbprint))
                    {
                        rootThumbprint = rootCert.Thumbprint;
                        setup.UpdateEarliestCertificateExpiration(rootCert.NotAfter);
                        uniqueCertThumbprints.Add(rootThumbprint);
                    }

                    // There is no CA path available as data model in cert set is not supported to fetch key identifier of client certificate
                    var certSet = new Amt8021XCertificateSet(string.Empty, tlsCert.SerialNumber, tlsCert.Thumbprint, rootThumbprint);
                    setup.SetupDataInProfiles.AddUniqueCertSet(certSet);
                    setup.UpdateEarliestCertificateExpiration(tlsCert.NotAfter);
                }
            }

            // The serial number and thumbprint come from the firmware certificate, but the CA path
            // is empty, so RevokeClientCertsFromCa will skip these sets.
            await InsertSetupTrackingDataAsync(connInfo.EndpointId, setup).ConfigureAwait(false);
        }

        /// <summary>
        /// Swaps the AMT system the manager talks to; the caches in this class are not cleared.
        /// </summary>
        public void ReplaceAmtSystem(AmtSystem system)
        {
            _amt8021XManager.ReplaceAmtSystem(system);
        }

        /// <summary>
        /// Disposes the certificate cache only; the cast throws InvalidCastException if the cache
        /// is not disposable, and that error, like any dispose error, is traced and swallowed.
        /// </summary>
        public void Dispose()
        {
            try
            {
                ((IDisposable)_cachedDbCerts)?.Dispose();
            }
            catch (Exception e)
            {
                MeshLogger.Trace($"Ieee8021XService.Dispose failed with {e}", EventSeverity.Error);
            }
        }

        /// <summary>
        /// Immutable wrapper around the CIM reference returned when a certificate was added to AMT;
        /// stored in the two cache dictionaries.
        /// </summary>
        public class CertificateEntry
        {
            public CimReference CimReferenceObj { get; }

            public CertificateEntry(CimReference cimRefObj)
            {
                CimReferenceObj = cimRefObj;
            }
        }

        /// <summary>
        /// Passed to RemoveCertificateFromAmt so the manager knows which kind of certificate the
        /// thumbprint refers to.
        /// </summary>
        public enum Ieee8021XCertificateType
        {
            Root,
            Client
        }
    }
}
