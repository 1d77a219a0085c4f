/*
 * Fetches the endpoint's KVM redirection setting data. SetDefaultScreen takes no client and acts
 * on that fetched object, so the fetch must come first.
 */
using MeshWebCore.WebApi.Frameworks.AmtApiStack.DataModels;
using Intel.Manageability.Cim.Typed;
using Intel.Manageability.WSManagement;

namespace MeshWebCore.WebApi.Frameworks.AmtApiStack.Wrappers
{
	public interface IAmtKvmWsManWrapper
	{
		void SetDefaultScreen(IPS_KVMRedirectionSettingData ipsKvmRedirectionSettingDataObject, AmtKvmScreenSelection selection);
		IPS_KVMRedirectionSettingData GetKvmRedirectionSettingDataObject(IWSManClient wsManClient);
	}
}
