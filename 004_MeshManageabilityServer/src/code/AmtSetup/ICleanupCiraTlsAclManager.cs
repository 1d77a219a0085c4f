/*
 * A single parameterless cleanup call that reports its outcome as an AmtSetupResult.
 */
namespace MeshManageabilityServer.code.AmtSetup
{
    public interface ICleanupCiraTlsAclManager
    {
        AmtSetupResult CleanupAmtConfigurations();
    }
}
