/*
 * Sets the default KVM screen on an endpoint. It opens a per-call mini router and WS-Man client
 * for the user and endpoint, fetches the KVM redirection setting object, and then applies the
 * screen selection. A failure to initialise or to fetch maps to InternalServerError, while a
 * failed set maps to NotFound.
 */
using System;
using MeshInterface;
using MeshServersCommon.code;
using MeshServersCommon.code.DB.Repositories;
using MeshWebCore.WebApi.Frameworks.AmtApiStack.DataModels;
using static MeshWebCore.WebApi.Frameworks.AmtApiStack.DataModels.Endpoint;
using MeshWebCore.WebApi.Frameworks.AmtApiStack.Wrappers;
using MeshWebCore.WebApi.UserRoleWrappers;

namespace MeshWebCore.WebApi.Frameworks.AmtApiStack.Manager
{
    public class KvmManager : IKvmManager
    {
        private readonly IAmtKvm _amtKvm;
        private readonly IAmtRouterAndClientWrapper _amtRouterAndClientWrapper;
        private readonly IEmaUtils _emaUtils;

        public KvmManager(IAmtKvm amtKvm = null, IAmtRouterAndClientWrapper amtRouterAndClientWrapper = null, IEmaUtils emaUtils = null) // Optional parameters for "test support"
        {
            _amtKvm = amtKvm ?? new AmtKvm(new AmtKvmWsManWrapper(), new AmtHelper(new UserManagerWrapper(), new EndpointRepository()));
            _amtRouterAndClientWrapper = amtRouterAndClientWrapper ??
                 new AmtRouterAndClientWrapper(new AmtHelper(new UserManagerWrapper(), new EndpointRepository()));
            _emaUtils = emaUtils ?? new EmaUtils();
        }

        public EndpointOpStatus SetDefaultScreen(Guid userId, string userName, string endpointId, AmtKvmScreenSelection selection)
        {
            var endpointNodeId = _emaUtils.HexToByteArray(endpointId);
            if (!_amtRouterAndClientWrapper.Init(userId, endpointNodeId))
            {
                return EndpointOpStatus.InternalServerError;
            }

            // Disposed when the method returns, after both KVM calls have run.
            using var miniRouter = _amtRouterAndClientWrapper.StartMiniRouter(userName, userId, endpointNodeId);
            var wsManClient = _amtRouterAndClientWrapper.GetDotNetWsManClient(endpointNodeId, miniRouter.LocalPort);

            // Get the redirection setting here.
            if (!_amtKvm.GetKvmRedirectionSettingDataObject(userId, endpointId, wsManClient))
            {
                return EndpointOpStatus.InternalServerError;
            }

            // SetDefaultScreen takes no WS-Man client, and it runs only after the fetch through
            // that client has succeeded. A false result here is reported as NotFound, not as an
            // internal error.
            return _amtKvm.SetDefaultScreen(userId, endpointId, selection) ? EndpointOpStatus.Success : EndpointOpStatus.NotFound;
        }
    }
}
