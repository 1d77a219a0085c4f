/*
 * Keeps the certificate revocation list stored in the Mesh database. RevokeCertificate and
 * ResetCRL both load the root certificate from the MeshRootCert secure setting and build a new CRL
 * from it: one with an added entry, the other fresh. Each then stores the list and can broadcast a
 * CRLSyncSignal message. Each also hands the certificate to the shared certificate-operations
 * helper in a finally block, whether or not the store succeeded.
 */
using MeshServersCommon;
using MeshWebCore.WebApi.Helpers;
using MeshWebCore.WebApi.Loggers;
using MeshWebCore.WebApi.V13.Models;
using MeshWebCore.WebApi.V13.Models.Repositories;
using Newtonsoft.Json.Linq;
using System;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;

namespace MeshWebCore.WebApi.V13.Models.Repositories
{
    public class CRLRepository : ICRLRepository
    {
        public async Task<byte[]> GetCrl()
        {
            return await MeshDatabase.GetCrlAsync();
        }

        /// <summary>
        /// serial and reasonCode go unchanged to AddCrlEnrty. Any failure, including a missing root
        /// certificate, is logged with the caller's id and rethrown.
        /// </summary>
        public async Task RevokeCertificate(CallerUserInfo callerInfo, string serial, int reasonCode, bool restartEmaComponent)
        {
            X509Certificate2 rootcert = null;

            try
            {
                rootcert = GetRootCert();
                if (rootcert == null)
                {
                    WebApiLogger.GetNLogger(callerInfo.userId).Error(new Exception(), $"Error occurred while getting the rootcert");
                    throw new Exception("rootcert is null, cannot perform revoke certificate operation");
                }

                // The signal is sent only after StoreCrlAsync completes, so a failed store sends
                // no signal.
                var updatedCrl = CertificateOperations.AddCrlEnrty(rootcert, serial, reasonCode);

                await MeshDatabase.StoreCrlAsync(updatedCrl);
                if (restartEmaComponent)
                {
                    restartServers();
                }
            }

            catch (Exception exc)
            {
                WebApiLogger.GetNLogger(callerInfo.userId).Error(exc, $"Error occurred while adding the crl entry - Message: {exc.Message} ");
                throw exc;
            }

            finally
            {
                // This runs on every path, including when rootcert is still null.
                _certificateOperations.CleanUpPrivateKeyAndDisposeCert(rootcert, false);
            }
        }

        /// <summary>
        /// Follows the same flow as RevokeCertificate but uses CreateCrl. Only the
        /// missing-root-certificate case is logged here; other exceptions are rethrown without a
        /// log entry from this method.
        /// </summary>
        public async Task ResetCRL(CallerUserInfo callerInfo, bool restartEmaComponent)
        {
            X509Certificate2 rootcert = null;


            try
            {

                rootcert = GetRootCert();
                if (rootcert == null)
                {
                    WebApiLogger.GetNLogger(callerInfo.userId).Error(new Exception(), $"Error occurred while getting the rootcert");
                    throw new Exception("rootcert is null, cannot reset crl");
                }
                var updatedCrl = CertificateOperations.CreateCrl(rootcert);

                await MeshDatabase.StoreCrlAsync(updatedCrl);
                if (restartEmaComponent)
                {
                    restartServers();
                }
            }

            catch (Exception exc)
            {
                throw exc;
            }

            finally
            {
                _certificateOperations.CleanUpPrivateKeyAndDisposeCert(rootcert, false);
            }
        }

        /// <summary>
        /// Returns null when GetSecureSetting reports that the setting could not be read.
        /// </summary>
        private X509Certificate2 GetRootCert()
        {
            X509Certificate2 rootcert = null;
            string rootCertStr;
            int filestoreAuthMethod;

            if (MeshSettings.GetSecureSetting("MeshRootCert", 3, out rootCertStr, out filestoreAuthMethod, null))
            {
                rootcert = MeshSettings.StrToCert(rootCertStr, true);
            }

            return rootcert;
        }

        /// <summary>
        /// Sends a single CRLSyncSignal message whose payload is the message manager's byte form of
        /// 1.
        /// </summary>
        private void restartServers()
        {
            byte[] data = WebApiGlobalConfiguration.Singleton.MessageManager.ConvertToByteArray(1);
            WebApiGlobalConfiguration.Singleton.MessageManager.SendMessage("CRLSyncSignal", data);
        }
        /// <summary>
        /// Used only to clean up the root certificate. It is initialised with each repository
        /// instance even though it is declared last.
        /// </summary>
        private readonly ICertificateOperations _certificateOperations = new CertificateOperations(null, null);
    }
}
