/*
 * The round number passed to ITlsManager.SetupTls. Its members are 1 and 2, with no zero value.
 */
namespace MeshManageabilityServer.code.AmtSetup
{
    public enum ProvisioningRound
    {
        One = 1,
        Two = 2
    }
}
