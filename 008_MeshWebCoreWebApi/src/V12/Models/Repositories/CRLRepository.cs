/*
 * Manages the certificate revocation list (CRL) kept in the database: it reads the list, adds a
 * revoked serial to it, or replaces it with one built afresh from the root certificate.
 * RevokeCertificate and ResetCRL follow the same steps. Each loads the root certificate from
 * secure settings, builds the new CRL from it, stores the result and, if asked, sends a sync
 * message. Both always pass the certificate to cleanup in finally.
 */
using MeshServersCommon;
using MeshServersCommon.code.ServerSettings;

using System;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;
using MeshWebCore.WebApi;
using MeshWebCore.WebApi.Helpers;
using MeshWebCore.WebApi.Loggers;

namespace MeshWebCore.WebApi.V12.Models.Repositories
{
    /// <summary>
    /// CRL Repository.
    /// </summary>
    public class CRLRepository : ICRLRepository
    {
        /// <summary>
        /// Built with two null arguments; only its cleanup method is used here.
        /// </summary>
        private readonly ICertificateOperations _certificateOperations = new CertificateOperations(null, null);

        /// <inheritdoc />
        public async Task<byte[]> GetCrl()
        {
            return await MeshDatabase.GetCrlAsync();
        }

        /// <inheritdoc />
        public async Task RevokeCertificate(CallerUserInfo callerInfo, string serial, int reasonCode, bool restartEmaComponent)
        {
            X509Certificate2 rootcert = null;
            try
            {
                // A missing root certificate stops the operation before the stored CRL changes.
                rootcert = GetRootCert();
                if (rootcert == null)
                {
                    WebApiLogger.GetNLogger(callerInfo.userId).Error(new Exception(),
                        "Error occurred while getting the rootcert");
                    throw new Exception("rootcert is null, cannot perform revoke certificate operation");
                }

                // The bytes returned for this serial and reason code are stored first; the sync
                // message goes out only after the store has completed.
                await MeshDatabase.StoreCrlAsync(CertificateOperations.AddCrlEnrty(rootcert, serial, reasonCode));
                if (restartEmaComponent)
                {
                    restartServers();
                }

                return;
            }
            catch (Exception e)
            {
                WebApiLogger.GetNLogger(callerInfo.userId).Error(e,
                    "Error occurred while adding the crl entry - Message: " + e.Message + " ");
                throw e;
            }
            finally
            {
                // Runs on success and on failure alike, including when rootcert is still null.
                _certificateOperations.CleanUpPrivateKeyAndDisposeCert(rootcert, false);
            }
        }

        /// <inheritdoc />
        public async Task ResetCRL(CallerUserInfo callerInfo, bool restartEmaComponent)
        {
            X509Certificate2 rootcert = null;
            try
            {
                rootcert = GetRootCert();
                if (rootcert == null)
                {
                    WebApiLogger.GetNLogger(callerInfo.userId).Error(new Exception(),
                        "Error occurred while getting the rootcert");
                    throw new Exception("rootcert is null, cannot reset crl");
                }

                // Unlike RevokeCertificate, this method rethrows failures without logging them.
                await MeshDatabase.StoreCrlAsync(CertificateOperations.CreateCrl(rootcert));
                if (restartEmaComponent)
                {
                    restartServers();
                }

                return;
            }
            catch (Exception e)
            {
                throw e;
            }
            finally
            {
                _certificateOperations.CleanUpPrivateKeyAndDisposeCert(rootcert, false);
            }
        }

        private X509Certificate2 GetRootCert()
        {
            X509Certificate2 rootcert = null;
            string Settingvalue;
            int IssueDateUTCUnix;
            // Returns null when the secure setting cannot be read; the issue-date output is not
            // used.
            if (MeshSettings.GetSecureSetting("MeshRootCert", 3, out Settingvalue, out IssueDateUTCUnix, null))
            {
                rootcert = MeshSettings.StrToCert(Settingvalue, true);
            }

            return rootcert;
        }

        private void restartServers()
        {
            // Nothing is restarted directly here; the method only sends a CRLSyncSignal message
            // through the shared message manager.
            var bytes = WebApiGlobalConfiguration.Singleton.MessageManager.ConvertToByteArray(1);
            WebApiGlobalConfiguration.Singleton.MessageManager.SendMessage("CRLSyncSignal", bytes);
        }
    }
}
