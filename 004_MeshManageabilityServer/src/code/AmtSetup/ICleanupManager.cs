/*
 * A cleanup call that takes an AMT profile and an LDAP port and reports an AmtSetupResult.
 */
using MeshServersCommon.Manageability.AMT.Profiles;

namespace MeshManageabilityServer.code.AmtSetup
{
    public interface ICleanupManager
    {
        AmtSetupResult CleanupAmtConfigurations(AMTProfile amtProfile, int ldapPort);
    }
}
