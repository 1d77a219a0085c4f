using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using Intel.Manageability.Cim;
using Intel.Manageability.Cim.Typed;

namespace ManageabilityStack
{
    /// <summary>
    /// Security administration of one managed machine over its WS-Man connection: the certificate
    /// store, the TLS settings and credential, the user access control list, environment
    /// detection and the power package. Each call returns the firmware's return value as an
    /// AmtCallStatus; a WS-Man failure surfaces as an exception.
    /// </summary>
    public class AmtSecurityAdmin
    {
        private const string CertificateInstanceID = "Intel(r) AMT Certificate: Handle: {0}";
        private const string LocalTlsSettingsInstanceID = "Intel(r) AMT LMS TLS Settings";
        private const uint NoHandle = uint.MaxValue;

        private readonly WsManCore WsMan;

        /// <summary>
        /// Key pair algorithms the firmware can generate.
        /// </summary>
        public enum KeyAlgorithm : ushort
        {
            RSA = 0,
            ECC = 1
        }

        /// <summary>
        /// Realms (groups of operations) a user access control entry can be granted.
        /// </summary>
        public enum AmtUserAclRealm : uint
        {
            Redirection = 2,
            AdminSetup = 3
        }

        /// <summary>
        /// A certificate in the firmware certificate store: its handle, the certificate and the
        /// reference to its store entry.
        /// </summary>
        public class AmtStoredCert
        {
            public uint Handle { get; private set; }

            public X509Certificate2 Certificate { get; private set; }

            public CimReference Endpoint { get; private set; }

            internal AmtStoredCert(AMT_PublicKeyCertificate certificate)
            {
                Handle = GetHandle(certificate.InstanceID);
                Certificate = new X509Certificate2(certificate.X509Certificate);
                Endpoint = certificate.Reference;
            }
        }

        /// <summary>
        /// A user access control entry. Handle is set for entries read from the firmware; the
        /// password digest is computed from the password when it is not given.
        /// </summary>
        public class AmtUserAcl
        {
            public AmtUserAcl(string username, string password, AccessPermissionType accessPermission, AmtUserAclRealm[] realms)
            {
                Username = username;
                Password = password;
                AccessPermission = accessPermission;
                Realms = realms;
            }

            public uint Handle { get; internal set; }

            public string Username { get; set; }

            public string Password { get; set; }

            public byte[] PasswordDigest { get; set; }

            public AccessPermissionType AccessPermission { get; set; }

            public AmtUserAclRealm[] Realms { get; set; }
        }

        /// <summary>
        /// A power package the firmware offers, identified by its scheme GUID.
        /// </summary>
        public class AmtPowerPackage
        {
            public Guid id { get; private set; }

            internal AMT_SystemPowerScheme Scheme { get; private set; }

            internal AmtPowerPackage(AMT_SystemPowerScheme scheme)
            {
                Scheme = scheme;
                id = ParseSchemeGuid(scheme.SchemeGUID);
            }
        }

        public AmtSecurityAdmin(WsManCore wsman)
        {
            WsMan = wsman ?? throw new NullReferenceException("wsman");
        }

        #region Certificate store

        public AmtCallStatus CertStoreGetCertificates(out AmtStoredCert[] certificates)
        {
            certificates = GetStoredCertificates(false);
            return AmtCallStatus.SUCCESS;
        }

        public AmtCallStatus CertStoreGetTrustedCertificates(out AmtStoredCert[] certificates)
        {
            certificates = GetStoredCertificates(true);
            return AmtCallStatus.SUCCESS;
        }

        private AmtStoredCert[] GetStoredCertificates(bool trustedRoots)
        {
            return AMT_PublicKeyCertificate.Enumerate(WsMan.Client)
                .Where(certificate => certificate.TrustedRootCertficateExist && certificate.TrustedRootCertficate == trustedRoots)
                .Select(certificate => new AmtStoredCert(certificate))
                .ToArray();
        }

        public AmtCallStatus CertStoreAddTrustedRootCertificate(X509Certificate2 cert)
        {
            return CertStoreAddTrustedRootCertificate(cert, out _);
        }

        public AmtCallStatus CertStoreAddTrustedRootCertificate(X509Certificate2 cert, out CimReference certificateRef)
        {
            var service = new AMT_PublicKeyManagementService(WsMan.Client);
            return (AmtCallStatus)service.AddTrustedRootCertificate(cert.RawData, out certificateRef);
        }

        public AmtCallStatus CertStoreAddCertificate(X509Certificate2 cert, out CimReference certificateRef)
        {
            var service = new AMT_PublicKeyManagementService(WsMan.Client);
            return (AmtCallStatus)service.AddCertificate(cert.RawData, out certificateRef);
        }

        /// <summary>
        /// Adds the private key (PKCS#1 DER) and then its certificate; handle is the certificate's
        /// store handle.
        /// </summary>
        public AmtCallStatus CertStoreAddCertificate(X509Certificate2 cert, byte[] rsaPrivateKey, out uint handle, out CimReference certificateRef)
        {
            handle = NoHandle;
            certificateRef = null;
            var service = new AMT_PublicKeyManagementService(WsMan.Client);
            var status = (AmtCallStatus)service.AddKey(rsaPrivateKey, out _);
            if (status != AmtCallStatus.SUCCESS && status != AmtCallStatus.DUPLICATE)
            {
                return status;
            }
            status = (AmtCallStatus)service.AddCertificate(cert.RawData, out certificateRef);
            if (status == AmtCallStatus.SUCCESS && certificateRef != null)
            {
                handle = GetHandle(GetSelector(certificateRef, "InstanceID"));
            }
            return status;
        }

        public AmtCallStatus CertStoreRemoveCertificate(uint handle)
        {
            var keys = new AMT_PublicKeyCertificate.CimKeys { InstanceID = string.Format(CultureInfo.InvariantCulture, CertificateInstanceID, handle) };
            CimBase.Delete<AMT_PublicKeyCertificate>(WsMan.Client, keys);
            return AmtCallStatus.SUCCESS;
        }

        public AmtCallStatus CertStoreRemoveCertificate(AmtStoredCert cert)
        {
            CimBase.Delete(WsMan.Client, cert.Endpoint);
            return AmtCallStatus.SUCCESS;
        }

        public AmtCallStatus CertStoreRemoveTrustedCertificate(AmtStoredCert cert)
        {
            return CertStoreRemoveCertificate(cert);
        }

        public void DeleteAllTrustedRootCertificates()
        {
            foreach (AmtStoredCert cert in GetStoredCertificates(true))
            {
                CertStoreRemoveTrustedCertificate(cert);
            }
        }

        public AmtCallStatus CertStoreRemoveAllPrivateKeys()
        {
            foreach (AMT_PublicPrivateKeyPair keyPair in AMT_PublicPrivateKeyPair.Enumerate(WsMan.Client))
            {
                CimBase.Delete(WsMan.Client, keyPair.Reference);
            }
            return AmtCallStatus.SUCCESS;
        }

        public AmtCallStatus GenerateKeyPair(KeyAlgorithm algorithm, uint keyLength, out CimReference keyPair)
        {
            var service = new AMT_PublicKeyManagementService(WsMan.Client);
            return (AmtCallStatus)service.GenerateKeyPair((ushort)algorithm, keyLength, out keyPair);
        }

        /// <summary>
        /// Has the firmware sign a null-signed PKCS#10 request (base64) with the key pair; csr is
        /// the signed request (base64). The request is signed with SHA-256.
        /// </summary>
        public AmtCallStatus GeneratePKCS10RequestEX(string nullSignedRequest, CimReference keyPair, out string csr)
        {
            var service = new AMT_PublicKeyManagementService(WsMan.Client);
            return (AmtCallStatus)service.GeneratePKCS10RequestEx(keyPair, nullSignedRequest, 1, out csr);
        }

        #endregion

        #region TLS

        /// <summary>
        /// The certificates bound to TLS by a TLS credential context.
        /// </summary>
        public X509Certificate2[] GetTLSCertificate()
        {
            var certificates = new List<X509Certificate2>();
            foreach (AMT_TLSCredentialContext context in AMT_TLSCredentialContext.Enumerate(WsMan.Client))
            {
                var certificate = new AMT_PublicKeyCertificate(WsMan.Client);
                certificate.Get(context.ElementInContext);
                certificates.Add(new X509Certificate2(certificate.X509Certificate));
            }
            return certificates.ToArray();
        }

        /// <summary>
        /// The store handle of the TLS certificate, or uint.MaxValue when none is bound.
        /// </summary>
        public uint GetTLSCertificateHandle()
        {
            GetTLSCredentials(out uint handle, out _);
            return handle;
        }

        public AmtCallStatus GetTLSCredentials(out uint handle, out bool handleSpecified)
        {
            AMT_TLSCredentialContext context = AMT_TLSCredentialContext.Enumerate(WsMan.Client).FirstOrDefault();
            handleSpecified = context != null;
            handle = handleSpecified ? GetHandle(GetSelector(context.ElementInContext, "InstanceID")) : NoHandle;
            return AmtCallStatus.SUCCESS;
        }

        /// <summary>
        /// Binds the certificate with the handle to TLS, replacing the one bound before; with no
        /// handle specified the binding is only removed.
        /// </summary>
        public AmtCallStatus SetTlsCredentials(uint handle, bool handleSpecified)
        {
            foreach (AMT_TLSCredentialContext existing in AMT_TLSCredentialContext.Enumerate(WsMan.Client))
            {
                CimBase.Delete(WsMan.Client, existing.Reference);
            }
            if (!handleSpecified)
            {
                return AmtCallStatus.SUCCESS;
            }
            var certificate = new AMT_PublicKeyCertificate(WsMan.Client) { InstanceID = string.Format(CultureInfo.InvariantCulture, CertificateInstanceID, handle) };
            AMT_TLSProtocolEndpointCollection collection = AMT_TLSProtocolEndpointCollection.Enumerate(WsMan.Client).First();
            var context = new AMT_TLSCredentialContext(WsMan.Client)
            {
                ElementInContext = certificate.Reference,
                ElementProvidingContext = collection.Reference
            };
            context.Create();
            return AmtCallStatus.SUCCESS;
        }

        public AmtCallStatus GetTlsOptions(out TlsAthenticationType localAuth, out TlsAthenticationType remoteAuth)
        {
            localAuth = TlsAthenticationType.NoAuth;
            remoteAuth = TlsAthenticationType.NoAuth;
            foreach (AMT_TLSSettingData settings in AMT_TLSSettingData.Enumerate(WsMan.Client))
            {
                var auth = !settings.Enabled ? TlsAthenticationType.NoAuth
                    : settings.MutualAuthenticationExist && settings.MutualAuthentication ? TlsAthenticationType.MutualAuth
                    : TlsAthenticationType.ServerAuth;
                if (IsLocal(settings))
                {
                    localAuth = auth;
                }
                else
                {
                    remoteAuth = auth;
                }
            }
            return AmtCallStatus.SUCCESS;
        }

        /// <summary>
        /// Writes the TLS settings of both interfaces; the change takes effect on CommitChanges.
        /// </summary>
        public AmtCallStatus SetTlsOptions(TlsAthenticationType localAuth, TlsAthenticationType remoteAuth)
        {
            WriteTlsSettings(localAuth, remoteAuth, null, null);
            return AmtCallStatus.SUCCESS;
        }

        /// <summary>
        /// Binds the certificate to TLS, writes the TLS settings (fqdnSuffix are the trusted
        /// common names of mutual authentication) and commits them.
        /// </summary>
        public AmtCallStatus EnableTls(TlsAthenticationType localAuth, TlsAthenticationType remoteAuth, string[] fqdnSuffix, uint handle, bool handleSpecified, bool acceptNonSecureConnections)
        {
            AmtCallStatus status = SetTlsCredentials(handle, handleSpecified);
            if (status != AmtCallStatus.SUCCESS)
            {
                return status;
            }
            return UpdateTlsSettings(localAuth, remoteAuth, fqdnSuffix, acceptNonSecureConnections);
        }

        public AmtCallStatus UpdateTlsSettings(TlsAthenticationType localAuth, TlsAthenticationType remoteAuth, string[] fqdnSuffix, bool acceptNonSecureConnections)
        {
            WriteTlsSettings(localAuth, remoteAuth, fqdnSuffix, acceptNonSecureConnections);
            return CommitChanges();
        }

        public AmtCallStatus SetAcceptNonSecureConnections(bool acceptNonSecureConnections)
        {
            foreach (AMT_TLSSettingData settings in AMT_TLSSettingData.Enumerate(WsMan.Client).Where(settings => !IsLocal(settings)))
            {
                settings.AcceptNonSecureConnections = acceptNonSecureConnections;
                settings.Put(true);
            }
            return CommitChanges();
        }

        private void WriteTlsSettings(TlsAthenticationType localAuth, TlsAthenticationType remoteAuth, string[] trustedNames, bool? acceptNonSecureConnections)
        {
            // The network interface is written first: the firmware refuses TLS on the local
            // interface while the network interface has none.
            foreach (AMT_TLSSettingData settings in AMT_TLSSettingData.Enumerate(WsMan.Client).OrderBy(settings => IsLocal(settings)))
            {
                TlsAthenticationType auth = IsLocal(settings) ? localAuth : remoteAuth;
                settings.Enabled = auth != TlsAthenticationType.NoAuth;
                settings.MutualAuthentication = auth == TlsAthenticationType.MutualAuth;
                if (!IsLocal(settings))
                {
                    if (trustedNames != null && trustedNames.Length > 0)
                    {
                        settings.TrustedCN = trustedNames;
                    }
                    if (acceptNonSecureConnections.HasValue && settings.Enabled)
                    {
                        settings.AcceptNonSecureConnections = acceptNonSecureConnections.Value;
                    }
                }
                settings.Put(true);
            }
        }

        private static bool IsLocal(AMT_TLSSettingData settings)
        {
            return settings.InstanceID == LocalTlsSettingsInstanceID;
        }

        /// <summary>
        /// Applies the pending TLS and network changes.
        /// </summary>
        public AmtCallStatus CommitChanges()
        {
            return (AmtCallStatus)new AMT_SetupAndConfigurationService(WsMan.Client).CommitChanges();
        }

        #endregion

        #region Environment detection

        public AmtCallStatus GetEnvironmentDetection(out EnvironmentDetectionType environmentDetection)
        {
            AMT_EnvironmentDetectionSettingData settings = AMT_EnvironmentDetectionSettingData.Enumerate(WsMan.Client).First();
            environmentDetection = new EnvironmentDetectionType
            {
                LocalDomains = settings.DetectionStringsExist ? settings.DetectionStrings : Array.Empty<string>()
            };
            return AmtCallStatus.SUCCESS;
        }

        /// <summary>
        /// Sets the local domain suffixes; an empty list removes them.
        /// </summary>
        public AmtCallStatus SetEnvironmentDetection(EnvironmentDetectionType environmentDetection)
        {
            AMT_EnvironmentDetectionSettingData settings = AMT_EnvironmentDetectionSettingData.Enumerate(WsMan.Client).First();
            if (environmentDetection.LocalDomains == null || environmentDetection.LocalDomains.Length == 0)
            {
                settings.RemoveDetectionStrings();
            }
            else
            {
                settings.DetectionStrings = environmentDetection.LocalDomains;
            }
            settings.Put(true);
            return AmtCallStatus.SUCCESS;
        }

        #endregion

        #region User access control list

        public string GetDigestRealm()
        {
            var settings = new AMT_GeneralSettings(WsMan.Client);
            settings.Get();
            return settings.DigestRealm;
        }

        /// <summary>
        /// The digest the firmware keeps for a user: MD5 of "username:realm:password".
        /// </summary>
        public byte[] ComputerPasswordDigest(string username, string password)
        {
            using (MD5 md5 = MD5.Create())
            {
                return md5.ComputeHash(Encoding.UTF8.GetBytes(username + ":" + GetDigestRealm() + ":" + password));
            }
        }

        public string GetAdminAclEntry()
        {
            new AMT_AuthorizationService(WsMan.Client).GetAdminAclEntry(out string username);
            return username;
        }

        public AmtCallStatus SetAdminAclEntryEx(string username, string password)
        {
            var service = new AMT_AuthorizationService(WsMan.Client);
            return (AmtCallStatus)service.SetAdminAclEntryEx(username, ComputerPasswordDigest(username, password));
        }

        public AmtCallStatus GetUserAclEntries(out AmtUserAcl[] userAcls)
        {
            userAcls = null;
            var service = new AMT_AuthorizationService(WsMan.Client);
            AmtCallStatus status = GetUserAclHandles(service, out List<uint> handles);
            if (status != AmtCallStatus.SUCCESS)
            {
                return status;
            }
            var entries = new List<AmtUserAcl>();
            foreach (uint handle in handles)
            {
                status = (AmtCallStatus)service.GetUserAclEntryEx(handle, out string username, out _, out _, out uint accessPermission, out uint[] realms);
                if (status != AmtCallStatus.SUCCESS)
                {
                    return status;
                }
                entries.Add(new AmtUserAcl(username, null, (AccessPermissionType)accessPermission, (realms ?? Array.Empty<uint>()).Select(realm => (AmtUserAclRealm)realm).ToArray()) { Handle = handle });
            }
            userAcls = entries.ToArray();
            return AmtCallStatus.SUCCESS;
        }

        public AmtCallStatus AddUserAclEntry(AmtUserAcl userAcl)
        {
            var service = new AMT_AuthorizationService(WsMan.Client);
            var status = (AmtCallStatus)service.AddUserAclEntryEx(userAcl.Username, GetDigest(userAcl), null, (uint)userAcl.AccessPermission, GetRealms(userAcl), out uint handle);
            if (status == AmtCallStatus.SUCCESS)
            {
                userAcl.Handle = handle;
            }
            return status;
        }

        public AmtCallStatus UpdateUserAclEntry(AmtUserAcl userAcl)
        {
            var service = new AMT_AuthorizationService(WsMan.Client);
            return (AmtCallStatus)service.UpdateUserAclEntryEx(userAcl.Handle, userAcl.Username, GetDigest(userAcl), null, (uint)userAcl.AccessPermission, GetRealms(userAcl));
        }

        public AmtCallStatus RemoveAllUserAclEntries()
        {
            var service = new AMT_AuthorizationService(WsMan.Client);
            AmtCallStatus status = GetUserAclHandles(service, out List<uint> handles);
            foreach (uint handle in handles)
            {
                if (status != AmtCallStatus.SUCCESS)
                {
                    break;
                }
                status = (AmtCallStatus)service.RemoveUserAclEntry(handle);
            }
            return status;
        }

        /// <summary>
        /// Reads the entry handles page by page; the firmware numbers entries from 1.
        /// </summary>
        private static AmtCallStatus GetUserAclHandles(AMT_AuthorizationService service, out List<uint> handles)
        {
            handles = new List<uint>();
            uint total;
            do
            {
                var status = (AmtCallStatus)service.EnumerateUserAclEntries((uint)handles.Count + 1, out total, out uint count, out uint[] page);
                if (status != AmtCallStatus.SUCCESS)
                {
                    return status;
                }
                if (count == 0 || page == null || page.Length == 0)
                {
                    break;
                }
                handles.AddRange(page);
            }
            while (handles.Count < total);
            return AmtCallStatus.SUCCESS;
        }

        private byte[] GetDigest(AmtUserAcl userAcl)
        {
            return userAcl.PasswordDigest ?? ComputerPasswordDigest(userAcl.Username, userAcl.Password);
        }

        private static uint[] GetRealms(AmtUserAcl userAcl)
        {
            return (userAcl.Realms ?? Array.Empty<AmtUserAclRealm>()).Select(realm => (uint)realm).ToArray();
        }

        #endregion

        #region Power packages

        public AmtPowerPackage[] GetPowerPackages()
        {
            return AMT_SystemPowerScheme.Enumerate(WsMan.Client).Select(scheme => new AmtPowerPackage(scheme)).ToArray();
        }

        public AmtCallStatus SetActivePowerPackage(AmtPowerPackage package)
        {
            return (AmtCallStatus)package.Scheme.SetPowerScheme();
        }

        public AmtCallStatus SetIdleWakeTimeout(uint idleWakeTimeout)
        {
            var settings = new AMT_GeneralSettings(WsMan.Client);
            settings.Get();
            settings.IdleWakeTimeout = idleWakeTimeout;
            settings.Put(true);
            return AmtCallStatus.SUCCESS;
        }

        #endregion

        /// <summary>
        /// The handle that ends an instance ID such as "Intel(r) AMT Certificate: Handle: 3".
        /// </summary>
        private static uint GetHandle(string instanceID)
        {
            return uint.Parse(instanceID.Substring(instanceID.LastIndexOf(':') + 1).Trim(), CultureInfo.InvariantCulture);
        }

        private static string GetSelector(CimReference reference, string name)
        {
            Key key = reference.GetKeys().First(selector => selector.Name == name);
            return WebUtility.HtmlDecode(key.Value);
        }

        /// <summary>
        /// The firmware gives a scheme GUID as base64 of its 16 bytes; the text form is read too.
        /// </summary>
        private static Guid ParseSchemeGuid(string text)
        {
            return Guid.TryParse(text, out Guid guid) ? guid : new Guid(Convert.FromBase64String(text));
        }
    }
}
