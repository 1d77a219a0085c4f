/*
 * Builds the Settings value from three root certificates read through the mesh settings database.
 * As a side effect, it also loads and checks the server's mTLS certificate into static fields of
 * CentralManageabilityServer. CleanUpSettings later disposes only the three certificates held in
 * the returned struct; the static mTLS and root certificates are left alone.
 */
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Windows.Forms;
using MeshInterface;

namespace MeshManageabilityServer
{
    public class SettingsFile
    {
        public static Settings ParseSettings()
        {
            MeshServersCommon.IEmaSettings meshSettings = new MeshServersCommon.MeshSettings();

            Settings settingsStruct = new Settings()
            {
                amtsetup_tlsrootcert = meshSettings.GetCertificateFromDatabase("amtsetup_tlsroot", true),

                ciraserver_cirarootcert = meshSettings.GetCertificateFromDatabase("ciraserver_ciraroot", true),

                amtsetup_activaterootcert = meshSettings.GetCertificateFromDatabase("amtsetup_activateroot", true),
            };

            CentralManageabilityServer.mtlsCertificate = MeshServersCommon.CertificateOperations.GetCertificateFromMachineStore(CentralManageabilityServer.mgmtyCommonName).cert;
            CentralManageabilityServer.rootCertificate = CentralManageabilityServer.meshSettings.GetEmaRootCert(false);

            // The machine-store certificate is checked against the EMA root and the CRL held on
            // CentralManageabilityServer. Any status other than NoError sets mtlsCertificate to
            // null and logs the message, but the settings are still returned, so callers must test
            // that field for null.
            var statusWithCRL = CentralManageabilityServer.certOperation.GetCertificateStatusWithCRL(CentralManageabilityServer.mtlsCertificate, CentralManageabilityServer.rootCertificate, CentralManageabilityServer.CRL);

            if (statusWithCRL.code != MeshServersCommon.CertificateOperations.ValidationStatus.EnumCertificateStatus.NoError)
            {
                CentralManageabilityServer.mtlsCertificate = null;
                // log error
                MeshServersCommon.MeshLogger.Log(MeshServersCommon.MeshLogger.Message.Exception, "Error: " + statusWithCRL.message);
            }

            return settingsStruct;
        }

        // Cleanup cetificates from the settings struct
        public static void CleanUpSettings(Settings settingsStruct)
        {
            MeshServersCommon.ICertificateOperations certificateOperations = new MeshServersCommon.CertificateOperations(null, null);
            certificateOperations.CleanUpPrivateKeyAndDisposeCert(settingsStruct.amtsetup_tlsrootcert, false);
            certificateOperations.CleanUpPrivateKeyAndDisposeCert(settingsStruct.ciraserver_cirarootcert, false);
            certificateOperations.CleanUpPrivateKeyAndDisposeCert(settingsStruct.amtsetup_activaterootcert, false);
        }
    }
}
