using System;
using System.Security.Cryptography.X509Certificates;
using Intel.Manageability.Cim;
using ManageabilityStack;
using static ManageabilityStack.AmtSecurityAdmin;

namespace MeshManageabilityServer.code.WsMan
{
    /// <summary>
    /// Wrapper for Tls and Certificates using WS-Man protocol.
    /// </summary>
    public interface IWsManWrapperForTlsAndCerts
    {
        /// <summary>
        /// Disconnects from the device. Unlike most members here, it returns no AmtCallStatus, so a
        /// caller cannot tell from the return value whether the disconnect succeeded.
        /// </summary>
        void Disconnect();

        /// <summary>
        /// Is CIM_TLSSettingData.Enable value true?
        /// </summary>
        /// <returns> returns true if CIM_TLSSettingData.Enable is true;</returns>
        bool IsTlsUsed();

        /// <summary>
        /// Returns the endpoint Id used for mapping to device.
        /// </summary>
        byte[] GetEndpointId();

        /// <summary>
        /// Gets the AMT port to use in communication with the device.
        /// </summary>
        /// <returns>Returns the AMT port</returns>
        int GetAmtPort();

        /// <summary>
        /// Gets a TLS certificate stored in AMT
        /// </summary>
        /// <returns>TLS certificate</returns>
        X509Certificate2[] GetTlsCertificate();

        /// <summary>
        /// Gets the TLS certificate handle from trusted Certificate Authorities group.
        /// </summary>
        /// <returns>Handle number of the TLS cert</returns>
        uint GetTlsCertificateHandle();

        /// <summary>
        /// Gets the handle of the certificate store for PKI credentials for TLS.
        /// </summary>
        /// <param name="handle">Returns the handle number.</param>
        /// <param name="handleSpecified">States whether the handle is specified or not.</param>
        AmtCallStatus GetTlsCredentials(out uint handle, out bool handleSpecified);

        /// <summary>
        /// Sets the handle about certificate store for PKI credentials for TLS.
        /// </summary>
        /// <param name="handle">Handle of the stored certificated</param>
        /// <param name="handleSpecified">States whether the handle is specified or not</param>
        AmtCallStatus SetTlsCredentials(uint handle, bool handleSpecified);

        /// <summary>
        /// Gets all the device certificates.
        /// </summary>
        /// <param name="certificates">All the device certificates</param>
        AmtCallStatus CertStoreGetCertificates(out AmtStoredCert[] certificates);

        /// <summary>
        /// Gets all the device trusted certificates.
        /// </summary>
        /// <param name="certificates">All the trusted certificates</param>
        AmtCallStatus CertStoreGetTrustedCertificates(out AmtStoredCert[] certificates);

        /// <summary>
        /// Removes a certificate from the device.
        /// </summary>
        /// <param name="cert">the certificate to remove</param>
        AmtCallStatus CertStoreRemoveTrustedCertificate(AmtStoredCert cert);

        /// <summary>
        /// Adds a CA certificate to the device.
        /// </summary>
        /// <param name="cert">the certificate to add</param>
        AmtCallStatus CertStoreAddTrustedRootCertificate(X509Certificate2 cert);

        /// <summary>
        /// Removes a certificate from the device as public cert.
        /// </summary>
        /// <param name="handle">the handle of the certificate to remove</param>
        AmtCallStatus CertStoreRemoveCertificate(uint handle);

        /// <summary>
        /// Add a certificate to the device including its private key
        /// </summary>
        /// <param name="cert">the certificate with its private key</param>
        /// <param name="rsaPrivateKey">the csa private key to be converted into an &quot;BEGIN RSA PRIVATE KEY blob&quot;</param>
        /// <param name="handle">Handle of the added cert.</param>
        /// <param name="certificateRef">Reference to the certificate, stored in AMT.</param>
        AmtCallStatus CertStoreAddCertificate(X509Certificate2 cert, byte[] rsaPrivateKey, out uint handle, out CimReference certificateRef);

        /// <summary>
        /// Removes all private keys in device certificate store
        /// </summary>
        AmtCallStatus CertStoreRemoveAllPrivateKeys();

        /// <summary>
        /// Set High accuracy time in AMT for TLS to work.
        /// </summary>
        /// <param name="newTime">the time to set</param>
        AmtCallStatus SetHighAccuracyTimeSync(DateTime newTime);

        /// <summary>
        /// Enable TLS.
        /// </summary>
        /// <param name="localAuth">AMT &lt;-&gt; FW Connections</param>
        /// <param name="remoteAuth">AMT &lt;-&gt; Server Connections</param>
        /// <param name="fqdnSuffix">FQDN suffix from manageability knowledge</param>
        /// <param name="handle">TLS certificate handle from certificate store</param>
        /// <param name="handleSpecified">True if handle is specified</param>
        /// <param name="acceptNonSecureConnections">AMT should also allow non-secure connections</param>
        AmtCallStatus EnableTls(TlsAthenticationType localAuth, TlsAthenticationType remoteAuth, string[] fqdnSuffix, uint handle, bool handleSpecified, bool acceptNonSecureConnections);

        /// <summary>
        /// Updates TLS settings.
        /// </summary>
        /// <param name="localAuth">AMT &lt;-&gt; FW Connections</param>
        /// <param name="remoteAuth">AMT &lt;-&gt; Server Connections</param>
        /// <param name="fqdnSuffix">FQDN suffix from manageability knowladge</param>
        /// <param name="acceptNonSecureConnections">AMT should also allow non-secure connections</param>
        AmtCallStatus UpdateTlsSettings(TlsAthenticationType localAuth, TlsAthenticationType remoteAuth, string[] fqdnSuffix, bool acceptNonSecureConnections);

        /// <summary>
        /// Disable TLS.
        /// </summary>
        AmtCallStatus DisableTls();

        /// <summary>
        /// Disables TLS and removes TLS Certificate.
        /// </summary>
        AmtCallStatus DisableTlsAndRemoveTlsCertificate(uint certHandle);

        /// <summary>
        /// Remove all non root CA certificates from AMT.
        /// </summary>
        AmtCallStatus RemoveAllNonRootCertificates();

        /// <summary>
        /// Remove all root CA certs
        /// </summary>
        void RemoveAllRootCertificates();

        /// <summary>
        /// Used to clean the environment detection section during HMRF
        /// </summary>
        AmtCallStatus CleanEnvironmentDetection();

        /// <summary>
        /// Gets the Tls Options for the device
        /// </summary>
        /// <param name="localAuth">Tls authentication type for local communication</param>
        /// <param name="remoteAuth">Tls authentication type for remote communication</param>
        AmtCallStatus GetTlsOptions(out TlsAthenticationType localAuth, out TlsAthenticationType remoteAuth);

        /// <summary>
        /// Sends the AcceptNonSecureConnections value to be defined in TLS endpoint
        /// </summary>
        /// <param name="acceptNonSecureConnections">The value to define in TLS endpoint</param>
        /// <returns>AmtCallStatus based on operation result</returns>
        AmtCallStatus SetAcceptNonSecureConnections(bool acceptNonSecureConnections);
    }
}
