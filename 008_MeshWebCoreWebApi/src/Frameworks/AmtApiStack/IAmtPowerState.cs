using Intel.Manageability.WSManagement;
using MeshInterface;

namespace MeshWebCore.WebApi.Frameworks.AmtApiStack
{
    /// <summary>
    /// Interface describing services provided by the module responsible for
    /// getting target device's AMT power state
    /// </summary>
    public interface IAmtPowerState
    {
        /// <summary>
        /// Only the WS-Man client is passed, so that client must already be bound to the endpoint
        /// being queried.
        /// </summary>
        AmtPowerStates GetAmtPowerState(IWSManClient wsManClient);
    }
}
