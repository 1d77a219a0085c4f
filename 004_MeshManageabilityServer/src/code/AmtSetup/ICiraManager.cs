/*
 * CIRA setup steps on an AMT device. Most of them return an AmtSetupResult, while
 * CleanEnvironmentDetection returns a raw AmtCallStatus. Enable and SetupCiraCertificate both take
 * the existing stored root certificate and hand back a certificate handle.
 */
using ManageabilityStack;
using static ManageabilityStack.AmtRemoteAccessAdmin;
using static ManageabilityStack.AmtSecurityAdmin;
using MeshServersCommon.Manageability.AMT.Profiles;

namespace MeshManageabilityServer.code.AmtSetup
{
    public interface ICiraManager
    {
        AmtSetupResult Enable(AmtStoredCert existingRootCert, out uint ciraCertHandle);
        AmtSetupResult SetupCiraCertificate(AmtStoredCert existingRootCert, out uint ciraCertHandle);
        MpsPolicyType GetMpsPolicyType(AMTProfile amtProfile);
        AmtSetupResult RemoveRemoteAccessPolicies();
        AmtSetupResult RemoveRemoteAccessServers();
        AmtCallStatus CleanEnvironmentDetection();
        AmtSetupResult EnableUserInitiatedInterface();
    }
}
