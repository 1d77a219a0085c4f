/*
 * Manages the stored certificate revocation list using the mesh root certificate taken from secure
 * settings. Revoking adds a serial entry, and resetting builds a new list from the root
 * certificate alone. Both store the result, can optionally broadcast a CRL sync signal, and always
 * clean up the loaded root certificate in a finally block.
 */
using MeshServersCommon;
using MeshWebCore.WebApi.Helpers;
using MeshWebCore.WebApi.Loggers;
using System;
using System.Threading.Tasks;

namespace MeshWebCore.WebApi.Models.Repositories
{
    public class CRLRepository : ICRLRepository
    {
        /// <summary>
        /// Used only to clean up the private key and dispose the root certificate after each
        /// operation.
        /// </summary>
        private readonly ICertificateOperations _certificateOperations = new CertificateOperations(null, null);

        public async Task<byte[]> GetCrl()
        {
               // Returns whatever bytes the database holds for the CRL, with no processing.
               return await MeshDatabase.GetCrlAsync();           
        }

        public async Task RevokeCertificate(CallerUserInfo callerInfo, string serial, int reasonCode, bool restartEmaComponent)
        {
            // Declared outside the try so the finally block can clean it up whether loading,
            // signing or storing fails.
            System.Security.Cryptography.X509Certificates.X509Certificate2 rootcert = null;
            try
            {
                rootcert = GetRootCert();
                if (rootcert == null)
                {
                    WebApiLogger.GetNLogger(callerInfo.userId).Error(new Exception(), $"Error occurred while getting the rootcert");
                    throw new Exception("rootcert is null, cannot perform revoke certificate operation");
                }
                // The new entry is built from the root certificate, the serial and the reason
                // code, and the result replaces the stored CRL.
                await MeshDatabase.StoreCrlAsync(CertificateOperations.AddCrlEnrty(rootcert, serial, reasonCode));
                if (restartEmaComponent == true)
                {
                    restartServers();
                }
            }
            catch (Exception ex)
            {
                WebApiLogger.GetNLogger(callerInfo.userId).Error(ex, $"Error occurred while adding the crl entry - Message: {ex.Message} ");
                throw ex;

            }
            finally
            {
                _certificateOperations.CleanUpPrivateKeyAndDisposeCert(rootcert);
            }

        }
        public async Task ResetCRL(CallerUserInfo callerInfo, bool restartEmaComponent)
        {
            System.Security.Cryptography.X509Certificates.X509Certificate2 rootcert = null;
            try
            {
                rootcert = GetRootCert();
                if (rootcert == null)
                {
                    WebApiLogger.GetNLogger(callerInfo.userId).Error(new Exception(), $"Error occurred while getting the rootcert");
                    throw new Exception("rootcert is null, cannot reset crl");
                }
                // Only the root certificate is passed in, so the stored list is replaced by a new
                // one with no added entries.
                await MeshDatabase.StoreCrlAsync(CertificateOperations.CreateCrl(rootcert));
                if (restartEmaComponent == true)
                {
                    restartServers();
                }
            }
            catch (Exception ex)
            {
                throw ex;

            }
            finally
            {
                _certificateOperations.CleanUpPrivateKeyAndDisposeCert(rootcert);
            }
        }
        private System.Security.Cryptography.X509Certificates.X509Certificate2 GetRootCert()
        {
            System.Security.Cryptography.X509Certificates.X509Certificate2 rootCert = null;

            // Returns null when the MeshRootCert setting cannot be read; both callers turn that
            // into an exception.
            if (MeshSettings.GetSecureSetting("MeshRootCert", (int)SettingType.Certificate, out var stringCertPfx, out var certLevel) == true)
            {
                rootCert = MeshSettings.StrToCert(stringCertPfx);
            }
            return rootCert;
        }

        /// <summary>
        /// Does not restart anything directly. It sends a CRLSyncSignal message whose payload is
        /// the value 1 converted to bytes.
        /// </summary>
        private void restartServers()
        {
            var bCrlSyncSignal = WebApiGlobalConfiguration.Singleton.MessageManager.ConvertToByteArray(1);
            WebApiGlobalConfiguration.Singleton.MessageManager.SendMessage("CRLSyncSignal", bCrlSyncSignal);

        }
    }
}
