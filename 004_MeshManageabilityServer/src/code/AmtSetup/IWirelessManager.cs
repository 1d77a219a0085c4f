/*
 * Implemented by WirelessManager. There, cleanup returns SUCCESS when no wireless is present, and
 * apply logs and rethrows its errors.
 */
using ManageabilityStack;
using MeshServersCommon.Manageability.AMT.Profiles;

namespace MeshManageabilityServer.code.AmtSetup
{
    public interface IWirelessManager
    {
        void ApplyWirelessConfiguration(AMTProfile amtProfile);
        AmtCallStatus CleanupExistingWirelessProfiles();
    }
}
