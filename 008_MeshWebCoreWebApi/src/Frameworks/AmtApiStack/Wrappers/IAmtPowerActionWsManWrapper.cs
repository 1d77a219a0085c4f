using ManageabilityStack.AmtRemoteControl;
using MeshInterface;
using Intel.Manageability.Cim.Typed;
using Intel.Manageability.WSManagement;
using System.Collections.ObjectModel;

namespace MeshWebCore.WebApi.Frameworks.AmtApiStack.Wrappers
{
	/// <summary>
	/// Some calls depend on state left by earlier ones. GetBootSource reads the source for the
	/// config and role set by SetBootConfigRole, so that call has to come first.
	/// </summary>
	public interface IAmtPowerActionWsManWrapper
	{
		Collection<CIM_PowerManagementCapabilities> EnumeratePowerManagementCapabilities(IWSManClient wsManClient);
		AMT_BootSettingData GetBootSettings(IWSManClient wsManClient);
		/// <summary>
		/// Unlike GetBootSettings, this takes no client, so the endpoint is known only through the
		/// data object passed in.
		/// </summary>
		void SetBootSettings(AMT_BootSettingData data);

		/// <summary>
		/// Sets the boot config role to target an AMT boot config setting
		/// </summary>
		/// <param name="wsManClient"></param>
		/// <param name="bootConfig">
		///  If a bootconfig is not passed into this function, the default bootconfig handle will be used.
		/// </param>
		/// <returns></returns>
		AmtPowerStatesResultCode SetBootConfigRole(IWSManClient wsManClient, CIM_BootConfigSetting bootConfig = null);

		/// <summary>
		/// Sets the boot config role to target the PXE boot configuration setting
		/// </summary>
		/// <param name="wsManClient"></param>
		/// <returns></returns>
		AmtPowerStatesResultCode SetPxeBootConfigRole(IWSManClient wsManClient);

		/// <summary>
		/// The out setting is assigned on every normal return, as C# requires; bootSourceSetting
		/// defaults to null.
		/// </summary>
		AmtPowerStatesResultCode ChangeBootOrder(IWSManClient wsManClient, out CIM_BootConfigSetting bootConfigSetting, CIM_BootSourceSetting bootSourceSetting = null);

		/// <summary>
		/// Get the bootsource currently associated with the bootconfig and role set in SetBootConfigRole
		/// </summary>
		/// <returns></returns>
		CIM_BootSourceSetting GetBootSource(IWSManClient wsManClient, string instanceId =  null);

		/// <summary>
		/// Change the power state of the endpoint
		/// </summary>
		/// <param name="wsManClient"></param>
		/// <param name="powerState">The power state to request</param>
		/// <param name="endpointId">The id of the endpoint; opt</param>
		/// <returns></returns>
		AmtPowerStatesResultCode RequestPowerStateChange(IWSManClient wsManClient, AmtPowerStates powerState, string endpointId = "");

		/// <summary>
		/// Gets an endpoint's power state from the CIM_AssociatedPowerManagementService. This is the power state
		/// that is viewable on the Power Control Tab of the Web UI
		/// </summary>
		/// <param name="wsManClient"></param>
		/// <returns></returns>
		AmtPowerStates GetAmtSystemPowerState(IWSManClient wsManClient);
	}
}
