using ManageabilityStack.AmtRemoteControl;
using MeshInterface;
using Intel.Manageability.WSManagement;

namespace MeshWebCore.WebApi.Frameworks.AmtApiStack
{
    /// <summary>
    /// Interface describing services provided by the module responsible for
    /// AMT Power Action methods
    /// </summary>
    public interface IAmtPowerAction
    {
        /// <summary>
        /// The target is an AmtPowerStates value, while PerformPowerCycle takes MeshPowerCommands.
        /// The two types are distinct and not interchangeable.
        /// </summary>
        AmtPowerStatesResultCode PerformAction(string userName, System.Guid userId, string endpointId, AmtPowerStates amtPowerState, IWSManClient wsManClient);

        /// <summary>
        /// powercycle for IDER 
        /// </summary>
        /// <param name="userName">string containing name of the user in context of the request</param>
        /// <param name="userId">unique Guid identifying user making the request</param>
        /// <param name="endpointId">string containing ID identifying entity in context of the request</param>
        /// <param name="powerCommand">paramater defining the required power command</param>
        /// <param name="wsManClient">The WsMan client instance</param>
        /// <returns>true if the amt state is set to required state</returns>
        AmtPowerStatesResultCode PerformPowerCycle(string userName, System.Guid userId, string endpointId, MeshPowerCommands powerCommand, IWSManClient wsManClient);

        /// <summary>
        /// helper function for getting the boot capabilities, checking whether AMT is provisioned 
        /// and consent is ontained.
        /// When successful, it creates a socket connections.
        /// </summary>
        /// <param name="userName">string containing name of the user in context of the request</param>
        /// <param name="userId">unique Guid identifying user making the request</param>
        /// <param name="endpointId">string containing ID identifying entity in context of the request</param>
        /// <param name="powerCommand">paramater defining the required power command</param>
        /// <param name="wsManClient">The WsMan client instance</param>
        /// <returns>true if the amt state is set to required state</returns>
        bool SetBootToUsbrBootToBiosOrBootToPxeSettings(string userName, System.Guid userId, string endpointId, MeshPowerCommands powerCommand, IWSManClient wsManClient);
    }
}
