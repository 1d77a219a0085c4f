/*
 * Fetches the endpoint's CIM associated power management service and its IPS power management
 * service over a WS-Management client.
 */
using Intel.Manageability.Cim.Typed;
using Intel.Manageability.WSManagement;

namespace MeshWebCore.WebApi.Frameworks.AmtApiStack.Wrappers
{
	public interface IAmtPowerStateWsManWrapper
	{
		CIM_AssociatedPowerManagementService GetCimAssociatedPowerManagementService(IWSManClient wsManClient);
		IPS_PowerManagementService GetIpsPowerManagementService(IWSManClient wsManClient);
	}
}
