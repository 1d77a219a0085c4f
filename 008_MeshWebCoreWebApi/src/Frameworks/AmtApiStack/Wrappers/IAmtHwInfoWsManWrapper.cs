/*
 * Reads hardware inventory over a WS-Management client. Platform, base board and BIOS come back as
 * single records; processors, memory modules and storage media come back as arrays.
 */
using MeshWebCore.WebApi.Frameworks.AmtApiStack.DataModels;
using Intel.Manageability.WSManagement;

namespace MeshWebCore.WebApi.Frameworks.AmtApiStack.Wrappers
{
	public interface IAmtHwInfoWsManWrapper
	{
		PlatformInfo GetEndpointPlatformInfo(IWSManClient wsManClient);
		BaseBoardInfo GetEndpointBaseBoardInfo(IWSManClient wsManClient);
		BiosInfo GetEndpointBiosInfo(IWSManClient wsManClient);
		ProcessorInfo[] GetEndpointProcessorInfo(IWSManClient wsManClient);
		MemoryModuleInfo[] GetEndpointMemoryModuleInfo(IWSManClient wsManClient);
		StorageMediaInfo[] GetEndpointStorageMediaInfo(IWSManClient wsManClient);
	}
}
