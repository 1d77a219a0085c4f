namespace MeshManageabilityServer.code.RedirectionSessionManager
{
    using System;
    using System.Collections;
    using System.IO;
    using System.Net.Security;
    using System.Net.Sockets;
    using System.Security.Cryptography.X509Certificates;
    using System.Security.Authentication;
    using ManageabilityStack.code.AmtRedirect;
    using MeshServersCommon;
    using MeshServersCommon.code;
    using MeshServersCommon.code.DB.Wrappers;

    /// <summary>
    /// Structure that maintains the connection related information that used for IDER + SOL session
    /// It is intended to cope with socket connection between EMA server and Activated AMT devices.
    /// </summary>
    public struct ClientInformation
    {
        /// <summary>
        /// ImrSdk's client id for recognizing redirection session for a device
        /// </summary>
        public uint ImrSdkClientId { get; set; }

        /// <summary>
        /// The CIRA port or "Device IP" schema see EMA database definition.
        /// </summary>
        public UInt32 Port { get; set; }

        /// <summary>
        /// Client type. True for CIRA device and False for WIRED device.
        /// </summary>
        public bool IsCiraConnected { get; set; }

        /// <summary>
        /// The hash of the TLS certificate that was used to established redirect session
        /// over secure TCP channel (TLS protocol)
        /// </summary>
        public string AmtTlsServerCertHash { get; set; }
    }

    /// <summary>
    /// Structure that maintains the connection related information that used for IDER + SOL session
    /// It is intended to cope with socket connection between EMA server and Activated AMT devices.
    /// </summary>
    public class SocketInformation
    {
        /// <summary>
        /// Each SocketInformation creates its own EmaUtils, which is used only to hex-encode the
        /// remote certificate hash.
        /// </summary>
        private readonly IEmaUtils _emaUtils = new EmaUtils();

        /// <summary>
        /// ImrSdk's client id for recognizing redirection session for a device.
        /// </summary>
        public uint ImrSdkClientId { get; set; }

        /// <summary>
        /// Client that invokes ConnectAsync() or Bind() to start communication with OpenSink.
        /// </summary>
        public TcpClient Client { get; set; }

        /// <summary>
        /// A netwok stream that wraps the client socket.
        /// </summary>
        public Stream Stream { get; set; }

        /// <summary>
        /// When data can be forwarded to device, temporarily save it in the ReadBuffers,
        /// wait until Send is called, then send data to device.
        /// </summary>
        public ArrayList ReadBuffers { get; set; }

        /// <summary>
        /// A buffer to stage data when receiving data from local redirection components.
        /// </summary>
        public byte[] Buffer { get; set; }

        /// <summary>
        /// Flag that indicates whether client is CIRA device.
        /// True for CIRA device and False for Wired device.
        /// </summary>
        public bool IsCiraConnected { get; set; }

        /// <summary>
        /// The hash of the TLS certificate that was used to established redirect session
        /// over secure TCP channel (TLS protocol)
        /// </summary>
        public string AmtTlsServerCertHash { get; set; }

        /// <summary>
        /// Ema Client Tls Root Certificate 
        /// </summary>
        public X509Certificate2 EmaClientTlsRootCert { get; set; }

        /// <summary>
        /// Ema Client Tls Certificate 
        /// </summary>
        public X509Certificate2 EmaClientTlsCert { get; set; }

        /// <summary>
        /// CRL in byte arry
        /// </summary>
        public byte[] Crl { get; set; }

        /// <summary>
        /// Validate certificate
        /// </summary>
        /// <param name="sender">An object that contains state information for this validation.</param>
        /// <param name="certificate">The certificate used to authenticate the client.</param>
        /// <param name="chain">The certificate chain for the server certificate.</param>
        /// <param name="sslPolicyErrors">One or more errors associated with the certificate validation.</param>
        /// <returns>on success, return true; otherwise return false.</returns>
        public bool RemoteCertificateValidationSink(
            Object sender,
            X509Certificate certificate,
            X509Chain chain,
            SslPolicyErrors sslPolicyErrors)
        {
            X509Certificate2 remoteCert = null;
            try
            {
                remoteCert = new X509Certificate2(certificate);

                // Check FQDN or IP from AMT against subject name,
                // based on Active Management Technology User Guide (Document Number: 554410)

                // Step 1
                // In SSL and several other upper layer protocols that use X.509 certificates, 
                // if a fully-qualified host name or IP address appears in the Common Name
                // attribute,the identification process implement hostname matching checks. 
                // otherwise, if the type of the name id dNSName, implement matching checks. 
                // And if the certificate has an alternative name extension the identification 
                // process checks it first (in this process the identification process ignores the subject’s common name).

                // In our case, if the type of the name id dNSName, implement hash matching checks. 
                // And if the certificate has an alternative name extension the identification 
                // process checks it first (in this process the identification process ignores the subject’s common name).

                if (!string.IsNullOrEmpty(AmtTlsServerCertHash))
                {
                    string targetHash = this.AmtTlsServerCertHash.ToLowerInvariant();
                    // Both hashes are lower-cased, so a pinned value stored in either hex case
                    // matches the certificate's hash.
                    string remoteHash = _emaUtils.ByteArrayToHex(certificate.GetCertHash()).ToLowerInvariant();

                    if (string.Compare(targetHash, remoteHash, StringComparison.Ordinal) == 0)
                    {
                        remoteCert.Dispose();
                        return true;
                    }
                }

                // Step 2
                // We also need to validate the certificate by Building and Verifying the Chain of Trust.
                // In our case, we have set the EMA CIRA & Client TLS Root CAs since all AMT devices
                // should be under EMA's control.
                CertificateOperations.ValidationStatus validationStatus = new CertificateOperations((IEmaSettings)null, (IMeshDatabaseWrapper)null).
                    GetCertificateStatusWithCRL(remoteCert, this.EmaClientTlsRootCert, this.Crl);

                remoteCert.Dispose();
                // A certificate issued by the root with no CRL to check against is still accepted, and so is
                // NoPrivateKey, as a remote certificate never carries its key. Any other status, including
                // expired or revoked, rejects the handshake.
                return validationStatus.code == CertificateOperations.ValidationStatus.EnumCertificateStatus.NoError ||
                    validationStatus.code == CertificateOperations.ValidationStatus.EnumCertificateStatus.NoCRL ||
                    validationStatus.code == CertificateOperations.ValidationStatus.EnumCertificateStatus.NoPrivateKey;
            }
            catch (Exception e)
            {
                remoteCert?.Dispose();
                MeshLogger.Log(
                    MeshLogger.Message.Exception,
                    $"SocketInformation.RemoteCertificateValidationSink fails. {e}");
                // Any exception rejects the certificate. This fails the TLS handshake, so OpenSink
                // reports Failure.
                return false;
            }
        }

        /// <summary>
        /// Retrieve selected local certificate
        /// </summary>
        /// <param name="sender">An object that contains state information for this selection.</param>
        /// <param name="targetHost">The server site that will receive the Client connection.</param>
        /// <param name="localCertificates">The collection of certificates offered by the client.</param>
        /// <param name="remoteCertificate">The certificate offered by the remote server.</param>
        /// <param name="acceptableIssuers">Future use.</param>
        /// <returns></returns>
        public X509Certificate LocalCertificateSelectionSink(
            Object sender,
            string targetHost,
            X509CertificateCollection localCertificates,
            X509Certificate remoteCertificate,
            string[] acceptableIssuers)
        {
            // The client certificate is offered for both CIRA and wired connections.
            return this.EmaClientTlsCert;
        }
    }
}
