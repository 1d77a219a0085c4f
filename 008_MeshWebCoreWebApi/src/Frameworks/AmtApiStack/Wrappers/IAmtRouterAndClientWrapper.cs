/*
 * Sets up access to an endpoint: initialise, start a mini router, then build a WS-Management
 * client on the router's local port.
 */
using MeshServersCommon.code.MiniRouter;
using Intel.Manageability.WSManagement;
using System;

namespace MeshWebCore.WebApi.Frameworks.AmtApiStack.Wrappers
{
	public interface IAmtRouterAndClientWrapper
	{
		bool Init(Guid userId, byte[] endpointIdBytes);
		IMiniRouter StartMiniRouter(string userName, Guid userId, byte[] endpointIdBytes);
		IWSManClient GetDotNetWsManClient(byte[] endpointIdBytes, int amtRouterLocalPort);
	}
}
