/*
 * Turns server certificates stored as PEM text, either passed in or read from a Certificate-type
 * server setting, into X509Certificate2 objects and exports them as certificate bytes. Each read
 * first tries without the machine key store and retries with it when the first try throws or
 * returns null. Returned objects belong to the caller, who can release them, along with their
 * private key, through CleanupAndDisposeCert.
 */
using MeshServersCommon;
using MeshServersCommon.code.DB.Managers;
using System;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;

using MeshServersCommon.code.DB.Wrappers;
using MeshWebCore.WebApi.Helpers;
using MeshWebCore.WebApi.Loggers;
using MeshWebCore.Common;

namespace MeshWebCore.WebApi
{
    public class ServerCertificateOperation : IServerCertificateOperation
    {
        private readonly ICertificateOperations _certificateOperations;
        private readonly IServerSettingManager _serverSettingManager;

        /// <summary>
        /// Default wiring: here CertificateOperations receives real settings and database wrappers,
        /// unlike the null arguments used by AmtCertificateOperation.
        /// </summary>
        public ServerCertificateOperation()
        {
            _certificateOperations = new CertificateOperations(
                new MeshSettings(),
                new MeshDatabaseWrapper());
            _serverSettingManager = ServerSettingManager.Instance;
        }
        
        public ServerCertificateOperation(
            ICertificateOperations certificateOperations, 
            IServerSettingManager serverSettingManager)
        {
            _certificateOperations = certificateOperations;
            _serverSettingManager = serverSettingManager;
        }

        /// <summary>
        /// Gets the object of a server certificate
        /// </summary>
        public X509Certificate2 GetCertificateObjectFromPem(string pem, CallerUserInfo callerInfo)
        {
            if (callerInfo == null)
            {
                throw new ArgumentNullException(nameof(callerInfo));
            }
            
            X509Certificate2 cert = null;

            try
            {
                // A failure of the first attempt is logged only at Debug level, with message and
                // stack trace, and does not stop the retry.
                cert = _certificateOperations.GetCertificateObjectFromCertificateString(pem, false);
            }
            catch (Exception ex)
            {
                WebApiLogger.GetNLogger(callerInfo.userId).Debug(ex, "Error occurred while reading decoded value of sertver certificate - Message: " + ex.Message + " StackTrace: " + ex.StackTrace);
            }

            // The machine-key retry is not wrapped, so its exceptions go straight to the caller.
            return cert ?? _certificateOperations.GetCertificateObjectFromCertificateString(pem, true);
        }

        /// <summary>
        /// Gets the object of a server certificate from a database PEM value
        /// </summary>
        public async Task<X509Certificate2> GetCertificateFromDbAsync(string certificateName, CallerUserInfo callerInfo)
        {
            // The certificate name is the setting key, read with SettingType.Certificate; its
            // Value holds the PEM text.
            MeshServersCommon.code.DB.Repositories.ServerSettingTable serverSetting = await _serverSettingManager.GetSecureSettingAsync(certificateName, (int)SettingType.Certificate);
            return GetCertificateObjectFromPem(serverSetting.Value, callerInfo);
        }
        
        /// <summary>
        /// Gets a certificate in base64, from a PEM server certificate
        /// </summary>
        public byte[] ConvertFromPemToCer(string pem, CallerUserInfo callerInfo)
        {
            // An empty array comes back when no object is built; otherwise the object is cleaned
            // up after export, even if export throws.
            X509Certificate2 cert = GetCertificateObjectFromPem(pem, callerInfo);
            if (cert == null)
            {
                return Array.Empty<byte>();
            }
            try
            {
                return cert.Export(X509ContentType.Cert);
            }
            finally 
            {
                _certificateOperations.CleanUpPrivateKeyAndDisposeCert(cert, false);
            }
        }

        /// <summary>
        /// Cleans up the private key from the host, and disposes the certificate
        /// </summary>
        public void CleanupAndDisposeCert(X509Certificate2 cert)
        {
            _certificateOperations.CleanUpPrivateKeyAndDisposeCert(cert, false);
        }
    }
}
