/*
 * Brings an AMT endpoint into its target TLS mode over WS-Management. SetupTls reads the current
 * TLS options and clears environment detection. It then makes up to three attempts, each syncing
 * the clock and calling SwitchToTls. SwitchToTls makes sure the configured CIRA root is trusted.
 * It reuses the TLS server certificate already on the device when that is the one recorded for
 * this endpoint. Otherwise it issues a new certificate signed by the configured TLS root, installs
 * it with its key, enables or updates TLS and saves the new hash. Status messages go to the
 * central server, tagged with the slot and endpoint string.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using ManageabilityStack;
using static ManageabilityStack.AmtSecurityAdmin;
using MeshInterface;
using MeshServersCommon;
using static MeshServersCommon.SoftwareManager;
using MeshServersCommon.code;
using MeshServersCommon.code.CryptoEma;
using MeshServersCommon.code.DataCast;
using MeshServersCommon.code.DB.Repositories;
using MeshServersCommon.code.DB.Wrappers;
using MeshServersCommon.code.Manageability.AMT.Model;
using MeshServersCommon.code.Manageability.AMT.Repositories;
using MeshServersCommon.code.ServerSettings;
using MeshManageabilityServer.code.WsMan;

namespace MeshManageabilityServer.code.AmtSetup
{
    public class TlsManager : ITlsManager
    {
        /// <summary>
        /// Receives every progress, warning and error message, always tagged with _slot and usually
        /// ending with _endpointString.
        /// </summary>
        private readonly ICentralManageabilityServer _centralManageabilityServer;
        private readonly ICertificateOperations _certificateOperations;
        /// <summary>
        /// Carries out the WS-Management calls on the device; certificate, key, TLS and time
        /// operations all go through it.
        /// </summary>
        private readonly IWsManWrapperForTlsAndCerts _wsManWrapperForTlsAndCerts;
        private readonly int _slot;
        private readonly Settings _settings;
        private readonly ManageabilityServerSettings _serverSettings;

        private readonly string _computerName;
        private readonly string _endpointString;
        private readonly IAmtDataRepository _amtDataRepo;
        private readonly AmtSystem _system;

        /// <summary>
        /// Identifies the endpoint when the adoption state is updated after a completed SetupTls.
        /// </summary>
        private readonly byte[] _endpointId;
        private readonly IEndpointAmtSetupRepository _endpointAmtSetupRepository;

        /// <summary>
        ///     Initiate the TLS manager
        /// </summary>
        /// <param name="commonData">commonData</param>
        /// <param name="settings">Settings of Manageability Server</param>
        /// <param name="serverSettings">ManageabilityServerSettings</param>
        /// <param name="certificateOperations">CertificateOperations</param>
        /// <param name="wsManWrapperForTlsAndCerts">IWsManWrapperForTlsAndCerts</param>
        /// <param name="amtDataRepository">Optional</param>
        /// <param name="endpointAmtSetupRepository">Optional</param>
        public TlsManager(AmtSetupCommonData commonData, Settings settings, ManageabilityServerSettings serverSettings,
            ICertificateOperations certificateOperations = null,
            IWsManWrapperForTlsAndCerts wsManWrapperForTlsAndCerts = null,
            IAmtDataRepository amtDataRepository = null, IEndpointAmtSetupRepository endpointAmtSetupRepository = null)
        {
            // Only commonData is checked; settings and serverSettings are stored as given, and
            // each optional dependency falls back to its concrete default.
            if (commonData == null)
            {
                throw new ArgumentNullException(nameof(commonData));
            }

            _certificateOperations = certificateOperations ?? new CertificateOperations();

            // The default wrapper is built on commonData.MyAmtSystem, the same object kept in
            // _system and disconnected when the TLS query throws.
            _wsManWrapperForTlsAndCerts = wsManWrapperForTlsAndCerts ??
                                          new WsManWrapperForTlsAndCerts(commonData.MyAmtSystem);
            _centralManageabilityServer = commonData.CentralManageabilityServer;
            _slot = commonData.Slot;
            _settings = settings;
            _serverSettings = serverSettings;
            _computerName = commonData.ComputerName;
            _endpointString = commonData.EndpointString;
            _endpointId = commonData.EndpointId;
            _amtDataRepo = amtDataRepository ?? new AmtDataRepository();
            _system = commonData.MyAmtSystem;

            _endpointAmtSetupRepository =
                endpointAmtSetupRepository ?? new EndpointAmtSetupRepository();
        }

        /// <summary>
        /// Removes an AMT trusted root only when three things hold. The GetCertificateString forms
        /// of both subjects must start with the prefix, compared case-insensitively. The two
        /// thumbprints must also differ. For example, an AMT root starting "MeshRoot" whose
        /// thumbprint differs from the configured CIRA root is removed, while a matching thumbprint
        /// or a root under another subject prefix returns here untouched.
        /// </summary>
        public void CheckAndRemoveStaleRootCert(AmtStoredCert amtRootCert, X509Certificate2 emaRootCert,
            string subjectStartingNameToMatch)
        {
            //Check if it is a stale Root Cert first
            if (!CertificateOperations.GetCertificateString(amtRootCert.Certificate.Subject)
                    .StartsWith(subjectStartingNameToMatch, StringComparison.CurrentCultureIgnoreCase)
                || !CertificateOperations.GetCertificateString(emaRootCert.Subject)
                    .StartsWith(subjectStartingNameToMatch, StringComparison.CurrentCultureIgnoreCase)
                || amtRootCert.Certificate.Thumbprint == emaRootCert.Thumbprint)
            {
                return;
            }

            _centralManageabilityServer.State(EventSeverity.Console, _slot,
                $"Removing stale trusted root certificate : {_endpointString}.");
            // A failed removal is only logged; nothing is returned or thrown, so the caller
            // continues with the remaining certificates.
            var ret = _wsManWrapperForTlsAndCerts.CertStoreRemoveTrustedCertificate(amtRootCert);
            if (ret != AmtCallStatus.SUCCESS)
            {
                _centralManageabilityServer.State(EventSeverity.Error, _slot,
                    $"CertStoreRemoveTrustedCertificate error = {ret} : {_endpointString}.");
            }
        }

        /// <summary>
        ///     Start the TLS setup process.
        ///     Mainly are setting up root, client certificates, and enable TLS mode.
        ///     Continue to setup or update target Tls settings.
        /// </summary>
        /// <param name="targetTlsSetup">the exisitng Tls Setup</param>
        /// <param name="isCiraChosen">is Cira chosen</param>
        /// <param name="amtPort">AMT WSMAN port</param>
        /// <param name="retrySleepTimeInMilliSeconds">wait time bettween each retry</param>
        /// <param name="provisioningRound">current round of provisioning</param>
        /// <returns>AmtSetupResult.Completed if setup completes successfully. Otherwise, return failure details.</returns>
        public AmtSetupResult SetupTls(AmtSetupRecord.AmtTlsSetup targetTlsSetup, bool isCiraChosen,
            int amtPort, int retrySleepTimeInMilliSeconds, ProvisioningRound provisioningRound)
        {
            // GetTlsOptions returns false only when the query threw. A non-success status still
            // returns true with both outputs left at NoAuth, which GetCurrentTlsState maps to
            // NoTls.
            if (!GetTlsOptions(amtPort, out var localAuth, out var remoteAuth))
            {
                // The caller gets this only when reading the TLS options threw; the session has
                // already been disconnected by GetTlsOptions.
                return AmtSetupResult.CannotConnectToAmt;
            }

            // Arguments are passed as (remote, local) to match GetCurrentTlsState's parameter
            // order.
            var currentTlsSetup = GetCurrentTlsState(remoteAuth, localAuth);
            var tlsString = currentTlsSetup == AmtSetupRecord.AmtTlsSetup.NoTls ? "AMT is not in TLS" : "AMT is in TLS";
            var ciraString = isCiraChosen
                ? "the target is CIRA. Non-secure port needs to be opened."
                : "the target is not CIRA. Non-secure port needs to be closed.";
            _centralManageabilityServer.State(EventSeverity.Console, _slot,
                $"{tlsString} and {ciraString} : {_endpointString}.");
            // Runs once before the retry loop, and its failure is logged but does not stop the
            // setup.
            CleanEnvironmentDetection();

            // The do/while gives at most three attempts. Each pass that neither returns nor sets
            // tlsAlreadySet decrements retries: 3 becomes 2, then 1, then 0, and the loop ends
            // with failure. When tlsAlreadySet is set, the short-circuit skips the decrement, so
            // retries stays above zero and the result is Completed.
            var retries = 3;
            var tlsAlreadySet = false;
            do
            {
                try
                {
                    _centralManageabilityServer.State(EventSeverity.Console, _slot,
                        $"In TLS conn?={_wsManWrapperForTlsAndCerts.IsTlsUsed()}, AMT Port={_wsManWrapperForTlsAndCerts.GetAmtPort()}, Current TLS state={currentTlsSetup} : {_endpointString}.");

                    // When the time sync fails, continue in a do/while jumps to the loop
                    // condition, so the failed sync still uses up one of the three attempts.
                    if (!PerformTimeSync(currentTlsSetup))
                    {
                        Thread.Sleep(retrySleepTimeInMilliSeconds);
                        continue;
                    }

                    var switchToTlsStatus = SwitchToTls(targetTlsSetup, isCiraChosen);
                    if (switchToTlsStatus == AmtCallStatus.VALID_TLS_CERT_EXISTS)
                    {
                        _centralManageabilityServer.State(EventSeverity.Console, _slot,
                            "Valid TLS Cert already exists. Using existing TLS cert : " + _endpointString + ".");
                    }

                    // The break statements below leave only the switch, not the loop; the loop
                    // condition then decides whether another attempt follows.
                    switch (switchToTlsStatus)
                    {
                        case AmtCallStatus.NEW_TLS_CERT_CREATED:
                        case AmtCallStatus.VALID_TLS_CERT_EXISTS:
                        {
                            //Existing TLS cert is already used on the TLS port, nothing left to switch
                            if (switchToTlsStatus == AmtCallStatus.VALID_TLS_CERT_EXISTS &&
                                _wsManWrapperForTlsAndCerts.IsTlsUsed() &&
                                amtPort == 16993)
                            {
                                tlsAlreadySet = true;
                                break;
                            }

                            tlsString = isCiraChosen
                                ? "Enabling non secure port is done."
                                : "Disabling non secure port is done.";
                            _centralManageabilityServer.State(EventSeverity.Console, _slot,
                                $"TLS is set. {tlsString}: {_endpointString}.");
                            // A new certificate, or a reused one reached over a non-TLS session or
                            // another port, means the connection must change. The session is
                            // dropped and ReRunInTls is returned, and the adoption state is not
                            // updated on this path.
                            _wsManWrapperForTlsAndCerts.Disconnect();
                            return AmtSetupResult.ReRunInTls;
                        }
                        default:
                        {
                            // Any other status, such as INTERNAL_ERROR from a failed certificate
                            // issue or non-secure-port change, waits and falls through to the next
                            // attempt.
                            _centralManageabilityServer.State(EventSeverity.Warning, _slot,
                                $"Switching to TLS error - {switchToTlsStatus} : {_endpointString}.");
                            Thread.Sleep(retrySleepTimeInMilliSeconds);
                            break;
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Exceptions are swallowed on every attempt and logged only on the last, when
                    // retries is 1, so earlier failures leave no trace.
                    if (retries == 1)
                    {
                        _centralManageabilityServer.State(EventSeverity.Error, _slot,
                            $"Error while setting up Tls in provisioning round {(int)provisioningRound} : {_endpointString}.", ex);
                    }
                }
            } while (!tlsAlreadySet && --retries > 0);

            // retries reaches 0 only after three unsuccessful passes, so any other value means the
            // loop ended through tlsAlreadySet.
            var result = retries == 0 ? AmtSetupResult.CannotUpdateAmtTlsStatus : AmtSetupResult.Completed;
            if (result == AmtSetupResult.Completed)
            {
                // The endpoint is marked OwnedByEma only when the existing TLS setup was confirmed
                // and left in place.
                _endpointAmtSetupRepository.UpdateAmtSetupRecordAdoptionState(_endpointId,
                    AmtSetupRecord.EndpointAdoptionState.OwnedByEma);
            }

            return result;
        }

        /// <summary>
        /// Applies isCiraChosen to the device's non-secure-port acceptance: true opens the port and
        /// false closes it. It returns true only when the call reports SUCCESS, and a failure is
        /// logged as a warning.
        /// </summary>
        private bool SetupNonSecurePort(bool isCiraChosen)
        {
            var ret = _wsManWrapperForTlsAndCerts.SetAcceptNonSecureConnections(isCiraChosen);
            if (ret != AmtCallStatus.SUCCESS)
            {
                _centralManageabilityServer.State(EventSeverity.Warning, _slot,
                    $"SetAcceptNonSecureConnections - error {ret} : {_endpointString}.");
            }
            else
            {
                return true;
            }

            return false;
        }

        private bool GetTlsOptions(int amtPort, out TlsAthenticationType localAuth, out TlsAthenticationType remoteAuth)
        {
            // Both outputs are preset so a failed status leaves them at NoAuth, which later maps
            // to NoTls.
            localAuth = TlsAthenticationType.NoAuth;
            remoteAuth = TlsAthenticationType.NoAuth;

            try
            {
                _centralManageabilityServer.State(EventSeverity.Console, _slot,
                    $"Checking TLS state : {_endpointString}.");

                var ret = _wsManWrapperForTlsAndCerts.GetTlsOptions(out localAuth, out remoteAuth);
                if (ret == AmtCallStatus.SUCCESS)
                {
                    _centralManageabilityServer.State(EventSeverity.Console, _slot,
                        $"Message:TLS State, Local={localAuth}, Remote={remoteAuth} : {_endpointString}.");
                }
                else
                {
                    _centralManageabilityServer.State(EventSeverity.Warning, _slot,
                        $"Warning:Unable to check TLS state - {ret} : {_endpointString}. ");
                }
            }
            catch (Exception ex)
            {
                // An exception drops the AMT session before reporting; the exception itself is not
                // included in either message.
                _system.Disconnect();
                _centralManageabilityServer.State(EventSeverity.Warning, _slot,
                    $"Warning:Unable to test connection to Intel AMT computer for round 2, {_endpointString} : {amtPort}");
                _centralManageabilityServer.State(EventSeverity.Error, _slot,
                    $"Error:SetupTls(Computer={_computerName}, Endpoint={_endpointString}");
                return false;
            }

            return true;
        }

        //Remove all non-root certificates (including trust store certificates) first, then remove all the root certs, and finally remove all the private keys.
        public AmtCallStatus RemoveAllCertificatesAndKeys()
        {
            try
            {
                _centralManageabilityServer.State(EventSeverity.Console, _slot,
                    $"Remove certificates and keys : {_endpointString}.");
                // Non-root certificates are removed first, and a failure here returns before any
                // root or key is touched, leaving the store unchanged beyond what was already
                // removed.
                var ret = _wsManWrapperForTlsAndCerts.RemoveAllNonRootCertificates();
                if (ret != AmtCallStatus.SUCCESS)
                {
                    _centralManageabilityServer.State(EventSeverity.Warning, _slot,
                        $"Failed to remove all non-root certs. An auto-retry later should work. Status = {ret} : {_endpointString}.");

                    return ret;
                }

                // The status of root removal is not checked, so key removal runs whatever happens
                // here.
                _wsManWrapperForTlsAndCerts.RemoveAllRootCertificates();

                ret = _wsManWrapperForTlsAndCerts.CertStoreRemoveAllPrivateKeys();
                if (ret != AmtCallStatus.SUCCESS)
                {
                    _centralManageabilityServer.State(EventSeverity.Error, _slot,
                        $"Failed to remove all private keys. Status = {ret} : {_endpointString}.");
                    return ret;
                }
            }
            catch (Exception ex)
            {
                _centralManageabilityServer.State(EventSeverity.Error, _slot,
                    $"Failed to RemoveAllCertificatesAndKeys : {_endpointString}.", ex);
                // Exceptions from any of the three removals are reported to the caller as
                // INTERNAL_ERROR instead of propagating.
                return AmtCallStatus.INTERNAL_ERROR;
            }
            return AmtCallStatus.SUCCESS;
        }

        /// <summary>
        /// Maps the engine's local/remote authentication pair to a setup mode. Any pair not listed,
        /// including NoAuth from a failed query, maps to NoTls.
        /// </summary>
        private static AmtSetupRecord.AmtTlsSetup GetCurrentTlsState(TlsAthenticationType remoteAuth,
            TlsAthenticationType localAuth)
        {
            // Example: local ServerAuth with remote MutualAuth falls through the first check and
            // matches the second, giving TlsLocalAuth.
            if (localAuth == TlsAthenticationType.MutualAuth && remoteAuth == TlsAthenticationType.MutualAuth)
            {
                return AmtSetupRecord.AmtTlsSetup.TlsAuth;
            }

            if (localAuth == TlsAthenticationType.ServerAuth &&
                remoteAuth == TlsAthenticationType.MutualAuth)
            {
                return AmtSetupRecord.AmtTlsSetup.TlsLocalAuth;
            }

            if (localAuth == TlsAthenticationType.MutualAuth &&
                remoteAuth == TlsAthenticationType.ServerAuth)
            {
                return AmtSetupRecord.AmtTlsSetup.TlsRemoteAuth;
            }

            if (localAuth == TlsAthenticationType.ServerAuth &&
                remoteAuth == TlsAthenticationType.ServerAuth)
            {
                return AmtSetupRecord.AmtTlsSetup.TlsNoAuth;
            }

            return AmtSetupRecord.AmtTlsSetup.NoTls;
        }

        private void CleanEnvironmentDetection()
        {
            _centralManageabilityServer.State(EventSeverity.Console, _slot,
                $"Clearing environment detection : {_endpointString}.");
            // The call's outcome is only logged, never returned, so SetupTls proceeds even if
            // detection could not be cleared.
            var ret = _wsManWrapperForTlsAndCerts.CleanEnvironmentDetection();
            if (ret != AmtCallStatus.SUCCESS)
            {
                _centralManageabilityServer.State(EventSeverity.Error, _slot,
                    $"Failed to clean environment detection. Status = {ret} : {_endpointString}.");
            }
        }

        /// <summary>
        ///     Perform Tls setup operations accordingly.
        ///     If current TLS state matches expected TLSsate, than TLS setup is done.
        ///     Otherwise, apply TLS mode with necessary TLS certificates.
        /// </summary>
        /// <param name="targetTlsSetup">target TLS mode</param>
        /// <param name="enableNonSecurePort">enable/disable non-secure port depending on CIRA</param>
        /// <returns>AmtCallStatus.VALID_TLS_CERT_EXISTS if current TLS mode matches target TLS mode, TlsConfigurationChanged if setup completes</returns>
        private AmtCallStatus SwitchToTls(AmtSetupRecord.AmtTlsSetup targetTlsSetup, bool enableNonSecurePort = false)
        {
            //Check and Add Root Cert if needed:
            CheckAndAddTlsRootCertIfNeeded(targetTlsSetup);

            // The root is ensured before the TLS certificate is examined, so both the reuse and
            // the new-certificate paths run with the CIRA root in the trusted store.
            var existingTlsCert = _wsManWrapperForTlsAndCerts.GetTlsCertificate();
            if (CheckExistingTlsCert(existingTlsCert))
            {
                // When the existing certificate is reused, only the non-secure port setting is
                // applied; the TLS authentication modes are not changed on this path.
                return SetupNonSecurePort(enableNonSecurePort)
                    ? AmtCallStatus.VALID_TLS_CERT_EXISTS
                    : AmtCallStatus.INTERNAL_ERROR;
            }

            // A null result means the certificate could not be issued, and SetupTls treats the
            // INTERNAL_ERROR as a failed attempt.
            var tlsCertResult = CreateNewTlsCert();
            if (tlsCertResult == null)
            {
                return AmtCallStatus.INTERNAL_ERROR;
            }

            var (remoteAuth, localAuth) = GetTlsAuthType(targetTlsSetup);

            // A non-success status from enabling TLS is returned unchanged, without saving the
            // hash, and SetupTls handles it in its default case.
            var ret = EnableTls(remoteAuth, localAuth, tlsCertResult.CertHandle, enableNonSecurePort);

            // store the TLS hash inside the database for later use:
            if (ret == AmtCallStatus.SUCCESS)
            {
                // The saved hash is what CheckExistingTlsCert later compares against to decide
                // whether this certificate can be reused.
                SaveEndpointTlsHash(tlsCertResult.CertHash);
                return AmtCallStatus.NEW_TLS_CERT_CREATED;
            }

            return ret;
        }

        /// <summary>
        /// This sync only runs when the current state is not NoTls. A false result means the
        /// caller should wait and retry.
        /// </summary>
        private bool PerformTimeSync(AmtSetupRecord.AmtTlsSetup currentTlsSetup)
        {
            // A device that is not yet in TLS is treated as synced without any call.
            if (currentTlsSetup == AmtSetupRecord.AmtTlsSetup.NoTls)
            {
                return true;
            }

            // The device clock is set from the server's current UTC time; the caller waits and
            // retries when this does not succeed.
            var ret = _wsManWrapperForTlsAndCerts.SetHighAccuracyTimeSync(DateTime.UtcNow);
            if (ret == AmtCallStatus.SUCCESS)
            {
                return true;
            }
            _centralManageabilityServer.State(EventSeverity.Warning, _slot,
                $"SetHighAccuracyTimeSync - error {ret} : {_endpointString}.");

            return false;
        }

        /// <summary>
        /// For any target other than NoTls, makes sure the configured CIRA root is trusted.
        /// Stale roots whose subjects start with "MeshRoot" are removed only while scanning, before
        /// the matching root has been found.
        /// </summary>
        private void CheckAndAddTlsRootCertIfNeeded(AmtSetupRecord.AmtTlsSetup targetTlsSetup)
        {
            // A NoTls target needs no trusted root, so the store is neither read nor changed.
            if (targetTlsSetup == AmtSetupRecord.AmtTlsSetup.NoTls)
            {
                return;
            }

            AmtStoredCert existingCertInCertStore = null;

            // When the trusted certificates cannot be read, the loop is skipped and the configured
            // root is added unconditionally below.
            if (_wsManWrapperForTlsAndCerts.CertStoreGetTrustedCertificates(out var amtRootCerts) == AmtCallStatus.SUCCESS)
            {
                foreach (var amtRootCert in amtRootCerts)
                {
                    // Roots are matched to the configured CIRA root by thumbprint equality alone.
                    if (amtRootCert.Certificate.Thumbprint == _settings.ciraserver_cirarootcert.Thumbprint)
                    {
                        existingCertInCertStore = amtRootCert;
                    }
                    else if (existingCertInCertStore == null)
                    {
                        CheckAndRemoveStaleRootCert(amtRootCert, _settings.ciraserver_cirarootcert, "MeshRoot");
                    }
                }
            }

            if (existingCertInCertStore == null)
            {
                // This runs whenever no stored root has the configured thumbprint, including when
                // reading the store failed.
                _wsManWrapperForTlsAndCerts.CertStoreAddTrustedRootCertificate(_settings.ciraserver_cirarootcert);
            }
        }

        /// <summary>
        /// Decides whether the device's current TLS certificate can be kept. It returns true only
        /// when exactly one certificate is present, its issuer matches the configured TLS root's
        /// subject, its common name equals the computer name, and its hash equals the one stored
        /// for this endpoint. A null list, an empty list or two certificates all return false,
        /// which leads to a new certificate.
        /// </summary>
        private bool CheckExistingTlsCert(IReadOnlyList<X509Certificate2> certs)
        {
            if (certs == null || certs.Count != 1)
            {
                return false;
            }

            var amtFirstTlsCert = certs[0];

            // Issuer and subject names are compared ordinally, ignoring case, so a certificate
            // from any other root is replaced.
            if (
                string.Compare(amtFirstTlsCert.IssuerName.Name, _settings.amtsetup_tlsrootcert.Subject,
                    StringComparison.OrdinalIgnoreCase) !=
                0)
            {
                _centralManageabilityServer.State(EventSeverity.Console, _slot,
                    $"Existing TLS cert issuer name {amtFirstTlsCert.IssuerName.Name} does not match the stored AMT TLS root cert subject {_settings.amtsetup_tlsrootcert.Subject} : {_endpointString}.");
                return false;
            }

            var certCommonNameAndSubjectAlternateNames =
                _certificateOperations.GetCommonNameAndSubjectAlternateNamesFromCertificate(amtFirstTlsCert);

            // Item1 of the returned pair is the common name; the alternate names in the second
            // item are not checked.
            var computerNameInCertCommonName = certCommonNameAndSubjectAlternateNames.Item1;
            if (!string.Equals(computerNameInCertCommonName,_computerName, StringComparison.OrdinalIgnoreCase))
            {
                _centralManageabilityServer.State(EventSeverity.Console, _slot,
                    $"Existing TLS cert common name {computerNameInCertCommonName} does not match the endpoint computer name {_computerName} : {_endpointString}.");
                return false;
            }

            var amtTlsServerCertHash =
                _amtDataRepo.GetAmtTlsServerCertificateHash(_wsManWrapperForTlsAndCerts.GetEndpointId());

            //only use the existing cert if it is the same cert set up before, or else create a new cert:
            if (string.IsNullOrWhiteSpace(amtTlsServerCertHash))
            {
                return false;
            }

            // Both sides are hex strings from MeshUtils.BytesToHex, the same form
            // SaveEndpointTlsHash writes, and they are compared with exact string equality.
            var remotecerthash = MeshUtils.BytesToHex(amtFirstTlsCert.GetCertHash());
            return amtTlsServerCertHash == remotecerthash;
        }

        private TlsCertResult CreateNewTlsCert()
        {
            _centralManageabilityServer.State(EventSeverity.Console, _slot,
                $"Creating new TLS Cert....: {_endpointString}.");

            // The name list holds only the computer name. The common name is therefore the
            // computer name, and the DNS list derived from the rest is empty.
            var certs = (string[])new ArrayList { _computerName }.ToArray(typeof(string));

            var certCommonName = certs[0];
            var certDnsNames = ToStringArrayOfDnsNames(certs);

            // Issues a TlsServer certificate signed by the configured TLS root with SHA256, using
            // the organization, country code and key size from server settings.
            var tlsCert = _certificateOperations.IssueSignedCertificate(_settings.amtsetup_tlsrootcert,
                certCommonName,
                certDnsNames,
                _serverSettings.AmtSetupIssueOrganization,
                _serverSettings.AmtSetupIssueCountryCode,
                _serverSettings.AmtSetupIssueKeySize,
                CertificateOperations.IssueCertType.TlsServer,
                CertificateOperations.SignatureAlgorithm.SHA256);
            if (tlsCert == null)
            {
                return null;
            }

            // The old credential handle is read before the new certificate is added so that it can
            // be removed after the device switches to the new one.
            GetOldTlsCredential(out var oldTlsCertHandle, out var hasOldTlsCert);

            var newTlsKey = _certificateOperations.GetPkcs1PrivateKeyFromCertificate(tlsCert);

            // All stored private keys are cleared before the new certificate and its key are
            // added.
            _wsManWrapperForTlsAndCerts.CertStoreRemoveAllPrivateKeys();
            var status =_wsManWrapperForTlsAndCerts.CertStoreAddCertificate(tlsCert, newTlsKey,
                out var newTlsCertHandle, out var cimCertRef);
            // The new certificate becomes the TLS credential only when adding it to the store
            // succeeded.
            if (status == AmtCallStatus.SUCCESS)
            {
                _wsManWrapperForTlsAndCerts.SetTlsCredentials(newTlsCertHandle, true);
            }

            // The old certificate is removed after the switch, and only when the device reported
            // one.
            ClearOldTlsCredential();

            // The hash is read before the certificate and its private key are cleaned up and
            // disposed in the next step.
            var certHash = tlsCert.GetCertHash();
            _certificateOperations.CleanUpPrivateKeyAndDisposeCert(tlsCert, false);

            return new TlsCertResult
            {
                CertHash = certHash,
                CertHandle = newTlsCertHandle
            };

            // Local helpers share the outer method's variables; ClearOldTlsCredential reads
            // hasOldTlsCert and oldTlsCertHandle set by GetOldTlsCredential.
            void GetOldTlsCredential(out uint oldTlsCertificateHandle1, out bool hasOldTlsCert1)
            {
                _wsManWrapperForTlsAndCerts.GetTlsCredentials(out oldTlsCertificateHandle1, out hasOldTlsCert1);
            }

            void ClearOldTlsCredential()
            {
                // Clean stale stuff with best effort, ignoring errors.
                if (hasOldTlsCert)
                {
                    _wsManWrapperForTlsAndCerts.CertStoreRemoveCertificate(oldTlsCertHandle);
                }
            }
        }

        private void SaveEndpointTlsHash(byte[] certHash)
        {
            try
            {
                // The endpoint id comes from the wrapper rather than _endpointId, matching the
                // lookup in CheckExistingTlsCert.
                _amtDataRepo.SetEndpointConnectTlsHash(_wsManWrapperForTlsAndCerts.GetEndpointId(),
                    MeshUtils.BytesToHex(certHash));
            }
            catch (Exception ex)
            {
                // A storage failure is logged and swallowed, so SwitchToTls still reports
                // NEW_TLS_CERT_CREATED. Without the stored hash, the next check cannot reuse this
                // certificate.
                _centralManageabilityServer.State(EventSeverity.Error, _slot,
                    $"Error storing TLS hash : {_endpointString}.", ex);
            }
        }

        /// <summary>
        /// Drops the first entry, used as the common name, and returns the rest as DNS names.
        /// Example: {"A","B","C"} gives {"B","C"}, {"A"} gives an empty array, and an empty input
        /// returns an empty array instead of trying to allocate a negative length.
        /// </summary>
        private static string[] ToStringArrayOfDnsNames(string[] certNames)
        {
            if (certNames.Length == 0)
            {
                return Array.Empty<string>();
            }

            var dnsList = new string[certNames.Length - 1];
            Array.Copy(certNames, 1, dnsList, 0, certNames.Length - 1);
            return dnsList;
        }

        /// <summary>
        /// Mutual is kept for a side unless the target relaxes it. TlsLocalAuth and TlsNoAuth relax the
        /// remote side; TlsRemoteAuth and TlsNoAuth relax the local side. The tuple is returned as (local,
        /// remote).
        /// </summary>
        private static (TlsAthenticationType, TlsAthenticationType) GetTlsAuthType(AmtSetupRecord.AmtTlsSetup targetTls)
        {
            //default is TLS
            var remoteAuth = TlsAthenticationType.MutualAuth;
            var localAuth = TlsAthenticationType.MutualAuth;

            if (targetTls == AmtSetupRecord.AmtTlsSetup.TlsLocalAuth || targetTls == AmtSetupRecord.AmtTlsSetup.TlsNoAuth)
            {
                remoteAuth = TlsAthenticationType.ServerAuth;
            }

            if (targetTls == AmtSetupRecord.AmtTlsSetup.TlsRemoteAuth || targetTls == AmtSetupRecord.AmtTlsSetup.TlsNoAuth)
            {
                localAuth = TlsAthenticationType.ServerAuth;
            }

            // Example: TlsNoAuth relaxes both sides and yields (ServerAuth, ServerAuth), while
            // TlsAuth keeps (MutualAuth, MutualAuth).
            return (localAuth, remoteAuth);
        }

        /// <summary>
        /// Enables TLS, or updates the settings of a device already in TLS, with the given
        /// authentication modes. The CIRA server host is added as an allowed FQDN when either side
        /// uses ServerAuth and the host is set. The wrapper's status is returned as is.
        /// </summary>
        private AmtCallStatus EnableTls(TlsAthenticationType remoteAuth, TlsAthenticationType localAuth,
            uint certHandle, bool enableNonSecurePort)
        {
            AmtCallStatus ret;

            var fqdnList = new List<string>();
            if (remoteAuth == TlsAthenticationType.ServerAuth ||
                localAuth == TlsAthenticationType.ServerAuth)
            {
                if (_serverSettings.CiraServerHost != null)
                {
                    fqdnList.Add(_serverSettings.CiraServerHost);
                }
            }

            // When the session is not TLS, or is on port 16992, TLS is enabled with the new
            // certificate handle. A TLS session on any other port only updates the settings, and
            // the certificate handle is not passed.
            if (!_wsManWrapperForTlsAndCerts.IsTlsUsed() || _wsManWrapperForTlsAndCerts.GetAmtPort() == 16992)
            {
                _centralManageabilityServer.State(EventSeverity.Console, _slot,
                    $"Enabling TLS... : {_endpointString}.");
                ret = _wsManWrapperForTlsAndCerts.EnableTls(localAuth, remoteAuth, fqdnList.ToArray(), certHandle,
                    handleSpecified: true, acceptNonSecureConnections: enableNonSecurePort);
            }
            else
            {
                _centralManageabilityServer.State(EventSeverity.Console, _slot,
                    $"Updating TLS... : {_endpointString}.");
                ret = _wsManWrapperForTlsAndCerts.UpdateTlsSettings(localAuth, remoteAuth, fqdnList.ToArray(),
                    enableNonSecurePort);
            }

            // Private keys are cleared after either call, whatever status it returned.
            _wsManWrapperForTlsAndCerts.CertStoreRemoveAllPrivateKeys();

            return ret;
        }
    }
}
