/*
 * Drives 802.1X setup on an AMT device through WS-Management objects and the AmtSystem security
 * admin. It disables or rewrites the single wired 802.1X settings instance, builds wireless 802.1X
 * settings objects, clears WiFi profiles, generates a firmware key pair and a PKCS#10 request for
 * it, and adds, finds or removes certificates in the firmware stores. Most calls go through
 * _system, which ReplaceAmtSystem can swap. Reading certificate pairs back from firmware uses a
 * separate client instead, and InitWsManClient must build that client first. Failures are logged
 * and rethrown, or raised as Ieee8021XException carrying the firmware status code.
 */
using Intel.Manageability.Cim;
using Intel.Manageability.Cim.Typed;
using Intel.Manageability.WSManagement;
using ManageabilityStack;
using MeshServersCommon;
using MeshServersCommon.code;
using MeshServersCommon.code.AD;
using MeshServersCommon.code.DB.Wrappers;
using MeshServersCommon.code.Manageability.AMT.Profiles.ConfigurationItems;
using MeshServersCommon.Manageability.AMT.Profiles.ConfigurationItems;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Security.Cryptography.X509Certificates;
using static ManageabilityStack.AmtSecurityAdmin;
using static MeshManageabilityServer.code.IEEE802_1X.Ieee8021XService;

namespace MeshManageabilityServer.code.IEEE802_1X
{
    public class Amt8021XManager : IAmt8021XManager
    {
        /// <summary>
        /// Marks a credential context whose providing element is an 802.1X settings class. It is
        /// matched against the end of that element's resource URI.
        /// </summary>
        private const string Ieee8021XClassSuffix = "_IEEE8021xSettings";
        private const string InstanceIdStr = "InstanceID";
        private const string LoopBackIp = "127.0.0.1";
        /// <summary>
        /// Get8021XCertificatesFromFw gives each profile an array of MaxCertNum slots, with the
        /// root at index 0 and the client at index 1. The final projection reads the same positions
        /// with the literals 0 and 1, so these values must stay in step with it.
        /// </summary>
        private const int MaxCertNum = 2;
        private const int RootCertIndex = 0;
        private const int ClientCertIndex = 1;

        /// <summary>
        /// Used by almost every call. It is not readonly, so ReplaceAmtSystem can point later calls
        /// at another connection.
        /// </summary>
        private AmtSystem _system;
        /// <summary>
        /// Stays null until InitWsManClient runs. Only Get8021XCertificatesFromFw and
        /// GetKeyCertificateUsingHandler use it.
        /// </summary>
        private IWSManClient _wsManClient;
        /// <summary>
        /// Only the constructor that takes an AmtSystem sets this. GetCertSignedRequest depends on
        /// it.
        /// </summary>
        private readonly ICertificateOperations _certOps;

        public string ComputerNameAndId { get; set; }

        /// <summary>
        /// Leaves every field null. ReplaceAmtSystem can supply _system later, but _certOps stays
        /// null.
        /// </summary>
        public Amt8021XManager()
        {
        }

        public Amt8021XManager(AmtSystem system)
        {
            _system = system;
            // Built with two null arguments. Within this class it is only used to produce the CSR
            // subject string.
            _certOps = new MeshServersCommon.CertificateOperations(null, null);
        }

        #region IAmt8021XManager interface implementation

        /// <summary>
        /// First, this method will disable all wired 802.1x settings in the firmware.
        /// </summary>
        public void DisableWiredIeee8021X()
        {
            MeshLogger.Log(MeshLogger.Message.Information, "802.1x configuration. Disabling 802.1x setup in AMT.");

            try
            {
                // Works as read-modify-write. The fixed InstanceID selects the one wired instance,
                // and Get loads it before Enabled is changed. Put then writes the object back.
                IPS_IEEE8021xSettings wiredSettings = new IPS_IEEE8021xSettings(_system.WsMan.Client);
                wiredSettings.InstanceID = "Intel(r) AMT: 8021X Settings";
                wiredSettings.Get();
                wiredSettings.Enabled = 3;
                wiredSettings.Put(true);
            }
            catch (Exception exception)
            {
                // The exception is logged and rethrown unchanged, so the caller still sees the
                // original type and stack.
                MeshLogger.Log(MeshLogger.Message.Exception, "802.1x configuration. Wired 802.1x could not be disabled to start configuration. Error = " + exception.Message);
                throw;
            }
        }

        public void RemoveAllWifiProfiles()
        {
            // A device without a wireless interface has no profiles to remove, so the method
            // returns without a firmware call.
            if (_system.Wireless == null)
            {
                return;
            }

            var status = _system.Wireless.RemoveAllProfiles();
            if (status != AmtCallStatus.SUCCESS)
            {
                throw new Ieee8021XException(string.Format("Removing WiFi profiles failed. Status code: {0}.", status));
            }
        }

        public void ConfigureWiredIeee8021X(Ieee8021XSettings settings, NetworkCredential clientCredential, CimReference rootCertificate, CimReference clientCertificate)
        {
            MeshLogger.Log(MeshLogger.Message.Information, "802.1x configuration. Configuring 802.1x settings and applying them to AMT.");
            // Both arguments are checked before any firmware call, so null input changes nothing
            // on the device.
            if (settings == null)
            {
                throw new ArgumentNullException("settings");
            }
            if (clientCredential == null)
            {
                throw new ArgumentNullException("clientCredential");
            }

            IPS_IEEE8021xSettings ieee8021XSettings;
            try
            {
                IPS_IEEE8021xSettings wiredSettings = new IPS_IEEE8021xSettings(_system.WsMan.Client);
                wiredSettings.ElementName = settings.ProfileName;
                wiredSettings.InstanceID = "Intel(r) AMT: 8021X Settings";
                ieee8021XSettings = wiredSettings;
                // Get runs after InstanceID is set and loads the current wired instance. Every
                // field not assigned below keeps the value read from firmware when Put writes it
                // back.
                ieee8021XSettings.Get();

                ieee8021XSettings.AuthenticationProtocol = settings.AuthenticationProtocol;
                ieee8021XSettings.AvailableInS0 = settings.AvailableInS0;
                ieee8021XSettings.PxeTimeout = settings.PxeTimeout;
                ieee8021XSettings.Enabled = settings.Enabled;
                ieee8021XSettings.Username = clientCredential.UserName;
                ieee8021XSettings.Password = clientCredential.Password;

                // The comparison mode and server name are written only together, and only when a
                // name is supplied. Otherwise the values read from firmware stay in place.
                if (!string.IsNullOrEmpty(settings.ServerCertificateName))
                {
                    ieee8021XSettings.ServerCertificateNameComparison = settings.ServerCertificateNameComparison;
                    ieee8021XSettings.ServerCertificateName = settings.ServerCertificateName;
                }

                ieee8021XSettings.Put(true);
            }
            catch (Exception exception)
            {
                MeshLogger.Log(MeshLogger.Message.Exception, "802.1x configuration. Wired 802.1x configuration failed. Error = " + exception.Message);
                throw;
            }

            // Certificates are attached after Put and outside the try. A failing status here
            // therefore throws Ieee8021XException without the catch's log line, and the settings
            // already written stay on the device.
            AmtCallStatus status = (AmtCallStatus)ieee8021XSettings.SetCertificates(rootCertificate, clientCertificate);
            if (status != AmtCallStatus.SUCCESS)
            {
                throw new Ieee8021XException(string.Format("Setting 802.1x certificates failed. Status code: {0}.", status));
            }
        }

        /// <summary>
        /// Builds the wireless settings object in memory only. Nothing is read from or written to
        /// firmware here, so the caller must apply the result.
        /// </summary>
        public CIM_IEEE8021xSettings GetWirelessConfigIeee8021X(Ieee8021XSettings settings, NetworkCredential clientCredential)
        {
            MeshLogger.Log(MeshLogger.Message.Information, "802.1x configuration. Getting 802.1x settings to be applied to AMT.");

            if (settings == null)
            {
                throw new ArgumentNullException("settings");
            }
            if (clientCredential == null)
            {
                throw new ArgumentNullException("clientCredential");
            }

            CIM_IEEE8021xSettings ieee8021XSettings;
            try
            {
                CIM_IEEE8021xSettings wirelessSettings = new CIM_IEEE8021xSettings(_system.WsMan.Client);
                wirelessSettings.ElementName = settings.ProfileName;
                // The profile name is part of InstanceID, so each wireless profile gets its own
                // instance. For example, profile "Office" gives "Intel(r) AMT:IEEE 802.1x Settings
                // Office".
                wirelessSettings.InstanceID = "Intel(r) AMT:IEEE 802.1x Settings " + settings.ProfileName;
                wirelessSettings.AuthenticationProtocol = settings.AuthenticationProtocol;
                wirelessSettings.Username = clientCredential.UserName;
                wirelessSettings.Password = clientCredential.Password;
                ieee8021XSettings = wirelessSettings;

                // Without a server certificate name the object is returned at once, and both
                // server certificate fields stay unset.
                if (string.IsNullOrEmpty(settings.ServerCertificateName))
                {
                    return ieee8021XSettings;
                }

                ieee8021XSettings.ServerCertificateNameComparison = settings.ServerCertificateNameComparison;
                ieee8021XSettings.ServerCertificateName = settings.ServerCertificateName;
            }
            catch (Exception exception)
            {
                MeshLogger.Log(MeshLogger.Message.Exception, "802.1x configuration. Wireless 802.1x object configuration failed. Error = " + exception.Message);
                throw;
            }

            return ieee8021XSettings;
        }

        public Tuple<byte[], CimReference> CreateKeyPair()
        {
            string lastError = string.Empty;

            MeshLogger.Log(MeshLogger.Message.Information, "802.1x configuration. Creating public-private key.");

            // The list order decides preference: ECC 384 is tried first, and RSA 2048 only if ECC
            // fails by status or exception.
            List<Tuple<KeyAlgorithm, uint>> keyPairAlgorithmSettings = new List<Tuple<KeyAlgorithm, uint>>();
            keyPairAlgorithmSettings.Add(new Tuple<KeyAlgorithm, uint>(KeyAlgorithm.ECC, 384));
            keyPairAlgorithmSettings.Add(new Tuple<KeyAlgorithm, uint>(KeyAlgorithm.RSA, 2048));

            foreach (var keyPairAlgorithmSetting in keyPairAlgorithmSettings)
            {
                try
                {
                    CimReference keyPairHandle;
                    var status = _system.SecurityAdmin.GenerateKeyPair(
                        keyPairAlgorithmSetting.Item1, keyPairAlgorithmSetting.Item2, out keyPairHandle);

                    // The first successful generation ends the loop. The key pair is read back by
                    // its handle. If it carries no DER key the method returns null instead of
                    // trying the next algorithm, so callers must check for null.
                    if (status == AmtCallStatus.SUCCESS)
                    {
                        AMT_PublicPrivateKeyPair keyPair = new AMT_PublicPrivateKeyPair(_system.WsMan.Client);
                        keyPair.Get(keyPairHandle);
                        return keyPair.DERKeyExist ? new Tuple<byte[], CimReference>(keyPair.DERKey, keyPairHandle) : null;
                    }

                    // lastError is overwritten on each failure. The final exception therefore
                    // names only the last algorithm tried, and earlier failures appear only in the
                    // fallback log line.
                    lastError = string.Format(
                        "{0} key pair generation failed. Status code: {1}.", keyPairAlgorithmSetting.Item1, status);
                }
                catch (Exception exception)
                {
                    lastError = string.Format(
                        "{0} key pair generation failed. Error: {1}", keyPairAlgorithmSetting.Item1, exception);
                }

                MeshLogger.Log(MeshLogger.Message.Information, "Fall back to next key pair generation due to: " + lastError);
            }

            // Reached only after every algorithm in the list has failed.
            throw new Ieee8021XException("Certificate key pair generation failed due to: " + lastError + ".");
        }

        /// <summary>
        /// Gets the Cert Sign Request from FW. It should be triggered after the CSR is created and sent to FW.
        /// </summary>
        /// <param name="amtComputer">The AMT ActiveDirectoryComputerObject.</param>
        /// <param name="certFields">The mapping of SubjectName fields and their values.</param>
        /// <param name="addAlternativeNames">Should alternative names (DNS, FQDN, etc) be added to the request?</param>
        /// <returns>The certificate signing request.</returns>
        public string GetCertSignedRequest(
            ClientCertificateProfile clientCertificateProfile,
            ActiveDirectoryComputerObject amtComputer,
            Dictionary<IEEE8021xSettings.CommonNameTypes, string> certFields,
            Tuple<byte[], CimReference> keyTuple,
            bool addAlternativeNames = true)
        {
            if (clientCertificateProfile == null)
            {
                throw new ArgumentNullException("clientCertificateProfile");
            }

            if (amtComputer == null)
            {
                throw new ArgumentNullException("amtComputer");
            }

            MeshLogger.Log(MeshLogger.Message.Information, "802.1x configuration. Creating a certificate signing request.");

            // keyTuple is expected to be the pair returned by CreateKeyPair. The DER key feeds the
            // subject string built by _certOps, and the handle tells firmware which key pair the
            // request is for.
            var (derKey, keyPairHandle) = keyTuple;
            var subjectName =
                _certOps.GenerateNullCsr(amtComputer.DistinguishedName, certFields, clientCertificateProfile.Template,
                                          clientCertificateProfile.DesignatedSubject, derKey, addAlternativeNames);
            // An empty subject stops the method before any firmware call.
            if (string.IsNullOrEmpty(subjectName))
            {
                throw new Ieee8021XException("802.1x configuration. Certificate signing request is null or empty.");
            }

            string csr;
            // Firmware builds the PKCS#10 request from the subject string and the stored key pair
            // named by the handle. The csr text is returned as firmware produced it.
            var status = _system.SecurityAdmin.GeneratePKCS10RequestEX(subjectName, keyPairHandle, out csr);
            if (status != AmtCallStatus.SUCCESS)
            {
                throw new Ieee8021XException(
                    string.Format("GeneratePKCS10RequestEx call wasn't successful. ErrorCode: {0}", status));
            }

            return csr;
        }

        /// <summary>
        /// Replaces AmtSystem. Useful if you need to connect to Amt using another account.
        /// </summary>
        /// <param name="system">The new AmtSystem.</param>
        public void ReplaceAmtSystem(AmtSystem system)
        {
            // Only _system changes. _certOps and any client built by InitWsManClient are kept as
            // they were.
            _system = system;
        }

        private CimReference RecoverCertRefFromFw(X509Certificate2 certificate, Ieee8021XCertificateType certificateType)
        {
            // Searches the store matching the certificate type for a stored certificate equal to
            // the given one. It returns the first match's reference, or null when nothing matches.
            return
                GetAmtStoredCerts(certificateType)
                    .Where(cert => cert.Certificate.Equals(certificate))
                    .Select(cert => cert.Endpoint)
                    .FirstOrDefault();
        }

        private AmtStoredCert[] GetAmtStoredCerts(Ieee8021XCertificateType certificateType)
        {
            AmtStoredCert[] amtCerts;
            // The Root type reads the trusted store, and any other type reads the non-trusted
            // store. A null result throws, while an empty array is returned as is and simply
            // yields no match.
            if (certificateType == Ieee8021XCertificateType.Root)
            {
                _system.SecurityAdmin.CertStoreGetTrustedCertificates(out amtCerts);
            }
            else // client
            {
                _system.SecurityAdmin.CertStoreGetCertificates(out amtCerts);
            }

            if (amtCerts == null)
            {
                throw new Ieee8021XException(string.Format("Certificate not found in FW. Type: {0}.", certificateType));
            }

            return amtCerts;
        }

        public CimReference AddTrustedRootCertificateToCertStore(X509Certificate2 certificate, out AmtCallStatus status)
        {
            MeshLogger.Log(MeshLogger.Message.Information, "802.1x configuration. Adding Root certificate to AMT CertStore.");

            CimReference certCimRef;
            // The raw store status goes back through the out parameter. On DUPLICATE the caller
            // therefore receives the recovered reference and can still tell the certificate was
            // already present.
            status = _system.SecurityAdmin.CertStoreAddTrustedRootCertificate(certificate, out certCimRef);
            return HandleAddCertStatusResult(status, certificate, certCimRef, Ieee8021XCertificateType.Root);
        }

        public CimReference AddCertificateToCertStore(X509Certificate2 certificate, IEEE8021xSettings.CertificateSource source, out AmtCallStatus status)
        {
            MeshLogger.Log(MeshLogger.Message.Information, "802.1x configuration. Adding Client certificate to AMT CertStore.");

            CimReference certCimRef;

            // For PickFromDatabase, the private key is extracted from the certificate in PKCS#1
            // form and uploaded with it, and the returned key handle is discarded. Every other
            // source adds only the certificate.
            if (source == IEEE8021xSettings.CertificateSource.PickFromDatabase)
            {
                // Builds its own CertificateOperations instead of using _certOps, so this path
                // does not depend on which constructor was used.
                var privateKey = ((ICertificateOperations)new MeshServersCommon.CertificateOperations(null, null)).GetPkcs1PrivateKeyFromCertificate(certificate);
                status = _system.SecurityAdmin.CertStoreAddCertificate(certificate, privateKey, out uint keyHandle, out certCimRef);
            }
            else
            {
                status = _system.SecurityAdmin.CertStoreAddCertificate(certificate, out certCimRef);
            }

            return HandleAddCertStatusResult(status, certificate, certCimRef, Ieee8021XCertificateType.Client);
        }

        private CimReference HandleAddCertStatusResult(AmtCallStatus status, X509Certificate2 certificate, CimReference certificateCimRef, Ieee8021XCertificateType certificateType)
        {
            // Maps the store result to a reference or an exception. For example, adding a root
            // that is already stored gives DUPLICATE, and the existing copy's reference is
            // returned. A full store and any other status throw.
            switch (status)
            {
                case AmtCallStatus.SUCCESS:
                    return certificateCimRef;
                case AmtCallStatus.DUPLICATE:
                    {
                        var recoveredCertCimRef = RecoverCertRefFromFw(certificate, certificateType);
                        if (recoveredCertCimRef == null)
                        {
                            throw new Ieee8021XException("Certificate is duplicated and firmware reference could not be retrieved.");
                        }

                        MeshLogger.Log(MeshLogger.Message.Information, "802.1x configuration. Certificate obtained from AMT CertStore.");
                        return recoveredCertCimRef;
                    }
                case AmtCallStatus.MAX_LIMIT_REACHED:
                    throw new Ieee8021XException("Certificate Store in firmware is full and no more certificates can be added.");
                default:
                    throw new Ieee8021XException(string.Format("Certificate could not be added. Status code: {0}.", status));
            }
        }

        public void InitWsManClient(AmtConnectionInfo connInfo)
        {
            if (connInfo == null)
            {
                throw new ArgumentNullException("connInfo");
            }

            // Each call replaces any earlier client. It targets the loopback address with the
            // router and AMT ports from connInfo, Kerberos disabled, TLS as connInfo says, and
            // connInfo's TLS certificate and endpoint id.
            _wsManClient = new Intel.Manageability.WSManagement.DotNetWSManClient(
                LoopBackIp, connInfo.RouterPort, connInfo.AmtPort, connInfo.AmtCredential.UserName, connInfo.AmtCredential.Password,
                connInfo.UsesTls, kerberos: false, clientCert: null, clientCert2: connInfo.TlsCertificate, HttpProxy: null, endpointId: connInfo.EndpointId);
        }

        // Returns all IEEE 802.1X type certificate pairs either paired what is in FW. Order is: ROOT, CLIENT.
        public List<Tuple<CertificateData, CertificateData>> Get8021XCertificatesFromFw()
        {
            // Keyed by the 802.1X settings InstanceID, so certificates linked to the same profile
            // end up in one two-slot array.
            Dictionary<String, CertificateData[]> certificatesMap = new Dictionary<String, CertificateData[]>();
            // Each credential context links a settings element, which provides the context, to a
            // certificate, which is in the context. Contexts lacking either an 802.1X profile id
            // or a certificate InstanceID are skipped.
            foreach (CIM_CredentialContext credentialContext in CIM_CredentialContext.Enumerate(_wsManClient))
            {
                string profile = Get8021XProfileFromCredentialContext(credentialContext);
                if (string.IsNullOrEmpty(profile))
                {
                    continue;
                }

                string keyCertHandler = Get8021XKeyCertHandlerFromCredentialContext(credentialContext);
                if (string.IsNullOrEmpty(keyCertHandler))
                {
                    continue;
                }

                // The profile entry is created before the certificate is checked for X509 data. A
                // profile whose certificates all lack data still yields a (null, null) pair.
                if (!certificatesMap.ContainsKey(profile))
                {
                    certificatesMap.Add(profile, new CertificateData[MaxCertNum]);
                }

                AMT_PublicKeyCertificate keyCertificate = GetKeyCertificateUsingHandler(keyCertHandler);
                if (!keyCertificate.X509CertificateExist)
                {
                    continue;
                }

                // Trusted roots go to slot 0 and all other certificates to slot 1. A profile with
                // only a client certificate yields (null, client), and a second certificate of the
                // same kind overwrites the first.
                int certificateIndex = keyCertificate.TrustedRootCertficate ? RootCertIndex : ClientCertIndex;
                certificatesMap[profile][certificateIndex] = new CertificateData(new X509Certificate2(keyCertificate.X509Certificate));
            }

            return certificatesMap.Values.Select(certPair => new Tuple<CertificateData, CertificateData>(certPair[0], certPair[1])).ToList();
        }

        private AMT_PublicKeyCertificate GetKeyCertificateUsingHandler(string keyCertHandler)
        {
            // Queries through _wsManClient, not _system, so InitWsManClient must have run.
            AMT_PublicKeyCertificate keyCertificate = new AMT_PublicKeyCertificate(_wsManClient);
            AMT_PublicKeyCertificate.CimKeys keycertCimKeys = new AMT_PublicKeyCertificate.CimKeys
            {
                InstanceID = keyCertHandler
            };
            keyCertificate.Get(keycertCimKeys);
            return keyCertificate;
        }

        private string Get8021XKeyCertHandlerFromCredentialContext(CIM_CredentialContext credentialContext)
        {
            ReferenceParameters keyCertRefParams = credentialContext.ElementInContext.referenceParameters;
            // Only the first key is examined. It must be named InstanceID, otherwise the empty
            // result makes the caller skip this context.
            if (keyCertRefParams.keys.Count == 0)
            {
                return string.Empty;
            }

            return keyCertRefParams.keys[0].Name == InstanceIdStr ? keyCertRefParams.keys[0].Value : string.Empty;
        }

        private string Get8021XProfileFromCredentialContext(CIM_CredentialContext credentialContext)
        {
            ReferenceParameters profileRefParams = credentialContext.ElementProvidingContext.referenceParameters;
            // The providing element must have a resource URI ending in the 802.1X settings suffix
            // and a first key named InstanceID. Any other shape returns empty, and the caller
            // skips the context.
            if (string.IsNullOrEmpty(profileRefParams.ResourceURI))
            {
                return string.Empty;
            }

            if (!profileRefParams.ResourceURI.EndsWith(Ieee8021XClassSuffix))
            {
                return string.Empty;
            }

            if (profileRefParams.keys.Count == 0)
            {
                return string.Empty;
            }

            return profileRefParams.keys[0].Name == InstanceIdStr ? profileRefParams.keys[0].Value : string.Empty;
        }

        public void RemoveCertificateFromAmt(string thumbprint, Ieee8021XCertificateType certificateType)
        {
            // An empty thumbprint is rejected the same way as null.
            if (string.IsNullOrEmpty(thumbprint))
            {
                throw new ArgumentNullException("thumbprint");
            }

            // Thumbprints are compared ignoring case, entries without a thumbprint are skipped,
            // and the first match is used.
            var cert =
                GetAmtStoredCerts(certificateType)
                    .Where(amtCert => amtCert.Certificate.Thumbprint != null && amtCert.Certificate.Thumbprint.Equals(thumbprint, StringComparison.OrdinalIgnoreCase))
                    .FirstOrDefault();

            if (cert == null)
            {
                throw new Ieee8021XException(string.Format("Certificate could not be removed from AMT, since it was not found in FW. Type: {0}.", certificateType));
            }

            // A root is removed from the trusted store. For a client, the certificate is removed
            // and then every private key in the store is removed, not only the one for this
            // certificate.
            if (certificateType == Ieee8021XCertificateType.Root)
            {
                _system.SecurityAdmin.CertStoreRemoveTrustedCertificate(cert);
            }
            else //client
            {
                _system.SecurityAdmin.CertStoreRemoveCertificate(cert);
                _system.SecurityAdmin.CertStoreRemoveAllPrivateKeys();
            }
        }
        #endregion
    }
}
