/*
 * Boot option step. The tuple's two flags match the parameters of GetOcrAndRpeNewState, which
 * returns an AdvancedBootOptions built from them.
 */
using MeshServersCommon.Manageability.AMT.Profiles.ConfigurationItems;

namespace MeshManageabilityServer.code.AmtSetup
{
    public interface IBootOptionManager
    {
        (bool rpeSupported, bool ocrSupported) GetRpeAndOcrSupportedPlatformCapabilities();
        AdvancedBootOptions GetOcrAndRpeNewState(AdvancedBootOptions bootOptions, bool rpeSupported, bool ocrSupported);
    }
}
