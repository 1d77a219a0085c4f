using System;
using MeshInterface;
using MeshWebCore.WebApi.Helpers;
using ManageabilityStack.AmtRemoteControl;

namespace MeshWebCore.WebApi.Frameworks.AmtApiStack.Manager
{
	/// <summary>
	/// ChangePowerState needs the endpoint id as both string and bytes, and both must name the same
	/// endpoint. GetAmtPowerState takes endpointId before userId and userName, unlike the other
	/// managers, so positional calls are easy to swap.
	/// </summary>
	public interface IPowerManager
	{
		/// <summary>
		/// Set the power state of the endpoint
		/// </summary>
		/// <param name="callerInfo"></param>
		/// <param name="endpointId">The endpoint's identifier</param>
		/// <param name="endpointIdBytes">The endpoint's identifier as a byte array</param>
		/// <param name="command">The mesh power command to use</param>
		/// <param name="amtPowerState">The desired power state for the endpoint</param>
		/// <returns></returns>
		AmtPowerStatesResultCode ChangePowerState(CallerUserInfo callerInfo, string endpointId, byte[] endpointIdBytes, MeshPowerCommands command, AmtPowerStates amtPowerState);

        /// <summary>
        /// Gets the endpoint's AMT Power State from the CIM_PowerManagementService instance and converts it 
        /// to the Mesh/AMT bitfield representation. 
        /// </summary>
        /// <param name="endpointId"></param>
        /// <param name="userId"></param>
        /// <param name="userName"></param>
        /// <returns></returns>
        int GetAmtPowerState(string endpointId, Guid userId, string userName);
    }
}
