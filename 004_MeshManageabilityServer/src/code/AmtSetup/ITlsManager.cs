/*
 * TLS operations on an AMT device. SetupTls takes the target setup, the CIRA choice, the port, a
 * retry sleep in milliseconds and a ProvisioningRound. RemoveAllCertificatesAndKeys returns a raw
 * AmtCallStatus.
 */
using ManageabilityStack;
using static ManageabilityStack.AmtSecurityAdmin;
using MeshServersCommon.code.Manageability.AMT.Model;
using System.Security.Cryptography.X509Certificates;

namespace MeshManageabilityServer.code.AmtSetup
{
    public interface ITlsManager
    {
        void CheckAndRemoveStaleRootCert(AmtStoredCert amtRootCert, X509Certificate2 emaRootCert, string subjectStartingNameToMatch);
        AmtSetupResult SetupTls(AmtSetupRecord.AmtTlsSetup targetTlsSetup, bool isCiraChosen, int amtPort, int retrySleepTimeInMilliSeconds, ProvisioningRound provisioningRound);
        AmtCallStatus RemoveAllCertificatesAndKeys();
    }
}
