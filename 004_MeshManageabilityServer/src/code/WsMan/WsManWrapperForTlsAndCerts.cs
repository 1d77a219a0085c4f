/*
 * Drives TLS and certificate-store changes on one AMT system through its SecurityAdmin and
 * NetworkTime interfaces. Most methods pass straight through and return the device's
 * AmtCallStatus, while a few writes retry with a three-second pause after each failure.
 * DisableTlsAndRemoveTlsCertificate chains the retrying steps in a fixed order and stops at the
 * first failure. The removal and cleanup methods can bring the certificate store and environment
 * detection back to an empty state.
 */
using System;
using System.Runtime.Remoting.Contexts;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using Intel.Manageability.Cim;
using ManageabilityStack;

namespace MeshManageabilityServer.code.WsMan
{
    public class WsManWrapperForTlsAndCerts : IWsManWrapperForTlsAndCerts
    {
        private readonly AmtSystem _system;

        public WsManWrapperForTlsAndCerts(AmtSystem system)
        {
            _system = system;
        }

        public void Disconnect()
        {
            _system.Disconnect();
        }

        public bool IsTlsUsed()
        {
            return _system.UseTls;
        }

        public byte[] GetEndpointId()
        {
            return _system.EndpointId;
        }

        public int GetAmtPort()
        {
            return _system.AmtPort;
        }

        public X509Certificate2[] GetTlsCertificate()
        {
            return _system.SecurityAdmin.GetTLSCertificate();
        }

        public uint GetTlsCertificateHandle()
        {
            return _system.SecurityAdmin.GetTLSCertificateHandle();
        }


        public AmtCallStatus GetTlsCredentials(out uint handle, out bool handleSpecified)
        {
            return _system.SecurityAdmin.GetTLSCredentials(out handle, out handleSpecified);
        }

        /// <summary>
        /// Makes up to four attempts. Each failure sleeps 3 seconds before the counter is checked,
        /// so four failures block about 12 seconds, and the last failing status is returned.
        /// </summary>
        public AmtCallStatus SetTlsCredentials(uint handle, bool handleSpecified)
        {
            AmtCallStatus status;
            var retries = 4;
            
            do
            {
                status = _system.SecurityAdmin.SetTlsCredentials(handle, handleSpecified);
                if (status == AmtCallStatus.SUCCESS) break;
                Thread.Sleep(3000);
            } while (--retries > 0);
            return status;
        }

        public AmtCallStatus CertStoreGetCertificates(out AmtSecurityAdmin.AmtStoredCert[] certificates)
        {
            return _system.SecurityAdmin.CertStoreGetCertificates(out certificates);
        }

        public AmtCallStatus CertStoreGetTrustedCertificates(out AmtSecurityAdmin.AmtStoredCert[] certificates)
        {
            return _system.SecurityAdmin.CertStoreGetTrustedCertificates(out certificates);
        }

        public AmtCallStatus CertStoreRemoveTrustedCertificate(AmtSecurityAdmin.AmtStoredCert cert)
        {
            return _system.SecurityAdmin.CertStoreRemoveTrustedCertificate(cert);
        }

        public AmtCallStatus CertStoreAddTrustedRootCertificate(X509Certificate2 cert)
        {
            return _system.SecurityAdmin.CertStoreAddTrustedRootCertificate(cert);
        }

        /// <summary>
        /// Uses the same pattern with three attempts: in the worst case, three failures and about 9
        /// seconds of sleeping. SUCCESS returns at once.
        /// </summary>
        public AmtCallStatus CertStoreRemoveCertificate(uint handle)
        {
            AmtCallStatus status;
            var retries = 3;
            do
            {
                status = _system.SecurityAdmin.CertStoreRemoveCertificate(handle);

                if (status == AmtCallStatus.SUCCESS) break;
                Thread.Sleep(3000);
            } while (--retries > 0);
            return status;
        }

        public AmtCallStatus CertStoreAddCertificate(X509Certificate2 cert, byte[] rsaPrivateKey, out uint handle, out CimReference certificateRef)
        {
            return _system.SecurityAdmin.CertStoreAddCertificate(cert, rsaPrivateKey, out handle, out certificateRef);
        }

        public AmtCallStatus CertStoreRemoveAllPrivateKeys()
        {
            AmtCallStatus status;
            var retries = 3;
            do
            {
                status = _system.SecurityAdmin.CertStoreRemoveAllPrivateKeys();
                if (status == AmtCallStatus.SUCCESS) break;
                Thread.Sleep(3000);
            } while (--retries > 0);
            return status;
        }

        /// <summary>
        /// Uses the NetworkTime interface instead of SecurityAdmin, with the same three-attempt,
        /// 3-second retry.
        /// </summary>
        public AmtCallStatus SetHighAccuracyTimeSync(DateTime newTime)
        {
            AmtCallStatus status;
            var retries = 3;
            do
            {
                status = _system.NetworkTime.SetHighAccuracyTimeSynch(newTime);
                if (status == AmtCallStatus.SUCCESS) break;
                Thread.Sleep(3000);
            } while (--retries > 0);
            return status;
        }

        public AmtCallStatus EnableTls(TlsAthenticationType localAuth, TlsAthenticationType remoteAuth, string[] fqdnSuffix, uint handle, bool handleSpecified, bool acceptNonSecureConnections)
        {
            return _system.SecurityAdmin.EnableTls(localAuth, remoteAuth, fqdnSuffix, handle, handleSpecified, acceptNonSecureConnections);
        }

        public AmtCallStatus UpdateTlsSettings(TlsAthenticationType localAuth, TlsAthenticationType remoteAuth, string[] fqdnSuffix, bool acceptNonSecureConnections)
        {
            return _system.SecurityAdmin.UpdateTlsSettings(localAuth, remoteAuth, fqdnSuffix, acceptNonSecureConnections);
        }

        /// <summary>
        /// Sets both local and remote authentication to NoAuth, then commits; on that branch the
        /// commit status is what gets returned. The 3-second sleep after the commit runs before
        /// returning, and a failed commit is not retried because the loop breaks.
        /// </summary>
        public AmtCallStatus DisableTls()
        {
            AmtCallStatus status;
            var retries = 3;
            do
            {
                status = _system.SecurityAdmin.SetTlsOptions(TlsAthenticationType.NoAuth, TlsAthenticationType.NoAuth);
                if (status == AmtCallStatus.SUCCESS)
                {
                    status = _system.SecurityAdmin.CommitChanges();
                    Thread.Sleep(3000);
                    break;
                }

                Thread.Sleep(3000);
            } while (--retries > 0);
            return status;
        }

        /// <summary>
        /// Order matters here. TLS is disabled first, then the credentials are cleared with
        /// uint.MaxValue and handleSpecified false, then the certificate and all private keys are
        /// removed. Each step has its own retries, so the chain can sleep for tens of seconds. The
        /// first non-SUCCESS status is returned and the later steps are skipped.
        /// </summary>
        public AmtCallStatus DisableTlsAndRemoveTlsCertificate(uint certHandle)
        {
            AmtCallStatus status = DisableTls();
            if (status != AmtCallStatus.SUCCESS) return status;
            status = SetTlsCredentials(uint.MaxValue, false);
            if (status != AmtCallStatus.SUCCESS) return status;
            status = CertStoreRemoveCertificate(certHandle);
            if (status != AmtCallStatus.SUCCESS) return status;
            status = CertStoreRemoveAllPrivateKeys();
            if (status != AmtCallStatus.SUCCESS) return status;
            return AmtCallStatus.SUCCESS;
        }

        /// <summary>
        /// Removes every certificate listed by CertStoreGetCertificates, each through the retrying
        /// CertStoreRemoveCertificate. The result for each certificate does not change the outcome,
        /// so SUCCESS means only that the list was read.
        /// </summary>
        public AmtCallStatus RemoveAllNonRootCertificates()
        {
            AmtCallStatus status;

            status = _system.SecurityAdmin.CertStoreGetCertificates(out var certificates);
            if (status != AmtCallStatus.SUCCESS) return status;
            foreach (var cert in certificates)
            {
                CertStoreRemoveCertificate(cert.Handle);
            }

            return AmtCallStatus.SUCCESS;
        }

        /// <summary>
        /// Clears the trusted roots in one call, with no retry, and passes no status to the caller.
        /// </summary>
        public void RemoveAllRootCertificates()
        {
            _system.SecurityAdmin.DeleteAllTrustedRootCertificates();
        }

        /// <summary>
        /// Nothing is written when the device has no local domains. Otherwise the domain list is
        /// emptied, the external circuit breaker policy is set to 0 and marked unspecified, and the
        /// object is written back, returning the status of that write.
        /// </summary>
        public AmtCallStatus CleanEnvironmentDetection()
        {
            AmtCallStatus status;
            status = _system.SecurityAdmin.GetEnvironmentDetection(out EnvironmentDetectionType environmentDetectionObj);
            if (status != AmtCallStatus.SUCCESS) return status;

            if (environmentDetectionObj.LocalDomains == null || environmentDetectionObj.LocalDomains.Length == 0) return AmtCallStatus.SUCCESS;
            environmentDetectionObj.ExternalCircuitBreakerPolicy = 0;
            environmentDetectionObj.ExternalCircuitBreakerPolicySpecified = false;
            environmentDetectionObj.LocalDomains = Array.Empty<string>();
            status = _system.SecurityAdmin.SetEnvironmentDetection(environmentDetectionObj);

            return status;
        }

        public virtual AmtCallStatus GetTlsOptions(out TlsAthenticationType localAuth, out TlsAthenticationType remoteAuth)
        {
            return _system.SecurityAdmin.GetTlsOptions(out localAuth, out remoteAuth);
        }

        public AmtCallStatus SetAcceptNonSecureConnections(bool acceptNonSecureConnections)
        {
            return _system.SecurityAdmin.SetAcceptNonSecureConnections(acceptNonSecureConnections);
        }
    }
}
