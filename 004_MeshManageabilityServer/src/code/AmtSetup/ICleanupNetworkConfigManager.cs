/*
 * Takes the same inputs as ICleanupManager but returns no result code.
 */
using MeshServersCommon.Manageability.AMT.Profiles;

namespace MeshManageabilityServer.code.AmtSetup
{
    public interface ICleanupNetworkConfigManager
    {
        void CleanupAmtConfigurations(AMTProfile amtProfile, int ldapPort);
    }
}
