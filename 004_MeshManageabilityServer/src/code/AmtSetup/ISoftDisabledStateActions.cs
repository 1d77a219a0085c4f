/*
 * A single toggle call. SoftDisabledStateActions returns true from it only when the reply is
 * Success.
 */
namespace MeshManageabilityServer.code.AmtSetup
{
    public interface ISoftDisabledStateActions
    {
        bool CallSoftDisableStateFlow(bool newState);
    }
}
