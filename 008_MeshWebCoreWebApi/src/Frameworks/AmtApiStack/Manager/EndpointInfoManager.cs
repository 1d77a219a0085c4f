/*
 * Reads management data from an endpoint over WS-Management for a user and returns it paired with
 * an operation status. Each public method follows the same sequence. It turns the hex endpoint id
 * into a byte node id and initialises the router-and-client wrapper for that user and node. It
 * then opens a mini router, builds a WS-Man client on the router's local port, and hands that
 * client to one of the injected query helpers. A failed initialisation returns InternalServerError
 * with a null payload before any router is opened.
 */
using System;
using System.Collections.Generic;
using MeshInterface;
using MeshServersCommon.code;
using MeshServersCommon.code.DB.Repositories;
using MeshWebCore.WebApi.Frameworks.AmtApiStack.DataModels;
using static MeshWebCore.WebApi.Frameworks.AmtApiStack.DataModels.Endpoint;
using MeshWebCore.WebApi.Frameworks.AmtApiStack.Helpers;
using MeshWebCore.WebApi.Frameworks.AmtApiStack.Wrappers;
using MeshWebCore.WebApi.UserRoleWrappers;

namespace MeshWebCore.WebApi.Frameworks.AmtApiStack.Manager
{
    public class EndpointInfoManager : IEndpointInfoManager
    {
        /// <summary>
        /// GetPlatformCapabilities compares the web UI state to this value. Any other value,
        /// including any other non-zero state, sets AmtWebUiEnabled to false.
        /// </summary>
        private const int EnabledState = 2;
        private readonly IAmtHwInfo _amtHwInfo;
        private readonly IAmtPlatformCapabilities _amtPlatformCapabilities;
        private readonly IAmtRouterAndClientWrapper _amtRouterAndClientWrapper;
        private readonly IWsManBrowser _wsManBrowser;
        private readonly IEmaUtils _emaUtils;

        /// <summary>
        /// A null dependency gets a default. Each default that needs an AmtHelper gets its own new
        /// one, with its own UserManagerWrapper and EndpointRepository, rather than a shared
        /// instance.
        /// </summary>
        public EndpointInfoManager(IAmtHwInfo amtHwInfo = null,
                                   IAmtPlatformCapabilities amtPlatformCapabilities = null,
                                   IAmtRouterAndClientWrapper amtRouterAndClientWrapper = null,
                                   IWsManBrowser wsManBrowser = null,
                                   IEmaUtils emaUtils = null) // Optional parameters for "test support"
        {
            _amtRouterAndClientWrapper = amtRouterAndClientWrapper ??
                 new AmtRouterAndClientWrapper(new AmtHelper(new UserManagerWrapper(), new EndpointRepository()));
            _amtHwInfo = amtHwInfo ??
                 new AmtHwInfo(new AmtHwInfoWsManWrapper(), new AmtHelper(new UserManagerWrapper(), new EndpointRepository()));
            _amtPlatformCapabilities = amtPlatformCapabilities ??
                 new AmtPlatformCapabilities(new AmtPlatformCapabilitiesWsManWrapper(), new AmtHelper(new UserManagerWrapper(), new EndpointRepository()));
            _wsManBrowser = wsManBrowser ??
                 new WsManBrowser(new WsManBrowserWrapper(), new AmtHelper(new UserManagerWrapper(), new EndpointRepository()));
            _emaUtils = emaUtils ?? new EmaUtils();
        }

        public Tuple<EndpointOpStatus, EndpointAmtHardwareInfo> GetHardwareInfo(Guid userId, string userName, string endpointId)
        {
            var endpointNodeId = _emaUtils.HexToByteArray(endpointId);
            if (!_amtRouterAndClientWrapper.Init(userId, endpointNodeId))
            {
                return new Tuple<EndpointOpStatus, EndpointAmtHardwareInfo>(EndpointOpStatus.InternalServerError, null);
            }
            
            // The using declaration disposes the mini router when the method returns, so every
            // call through wsManClient has to finish before then.
            using var miniRouter = _amtRouterAndClientWrapper.StartMiniRouter(userName, userId, endpointNodeId);
            var wsManClient = _amtRouterAndClientWrapper.GetDotNetWsManClient(endpointNodeId, miniRouter.LocalPort);
            // The helper's result is returned as it is with Success. Once initialisation has
            // passed, a null hardware info still reports Success.
            var amtHwInfo = _amtHwInfo.GetEndpointHwInfo(userName, userId, endpointId, wsManClient);
            return new Tuple<EndpointOpStatus, EndpointAmtHardwareInfo>(EndpointOpStatus.Success, amtHwInfo);
        }

        public (EndpointOpStatus, EndpointAmtBootCapabilities) GetPlatformCapabilities(Guid userId, string userName, string endpointId)
        {
            var endpointNodeId = _emaUtils.HexToByteArray(endpointId);
            if (!_amtRouterAndClientWrapper.Init(userId, endpointNodeId))
            {
                return (EndpointOpStatus.InternalServerError, null);
            }

            using var miniRouter = _amtRouterAndClientWrapper.StartMiniRouter(userName, userId, endpointNodeId);
            var wsManClient = _amtRouterAndClientWrapper.GetDotNetWsManClient(endpointNodeId, miniRouter.LocalPort);
            var amtPlatCap = _amtPlatformCapabilities.GetPlatformCapabilities(userName, userId, endpointId, wsManClient);

            // Web UI state and KVM encoding options are queried even when the capability read
            // above gave null. Only the second and third elements of the encoding tuple are used.
            var state = _amtPlatformCapabilities.GetWebUiState(userName, userId, endpointId, wsManClient);
            (_, bool kvmGrayscaleSupported, bool kvmZlibControlSupported) = _amtPlatformCapabilities.GetKvmModernEncodingOptions(userId, endpointId, wsManClient);

            // A missing capability object or interfaces section is replaced with an empty one, so
            // the three flags below can always be set and the caller still gets Success. For
            // example, a null capability result with state equal to EnabledState and both KVM
            // options true yields a fresh object with AmtWebUiEnabled, KvmGrayscaleSupported and
            // KvmZlibControlSupported all true.
            if (amtPlatCap == null)
            {
                amtPlatCap = new EndpointAmtBootCapabilities();
            }

            if (amtPlatCap.AmtManagementInterfaces == null)
            {
                amtPlatCap.AmtManagementInterfaces = new AmtManagementInterfaces();
            }

            amtPlatCap.AmtManagementInterfaces.AmtWebUiEnabled = state == EnabledState;
            amtPlatCap.AmtManagementInterfaces.KvmGrayscaleSupported = kvmGrayscaleSupported;
            amtPlatCap.AmtManagementInterfaces.KvmZlibControlSupported = kvmZlibControlSupported;

            return (EndpointOpStatus.Success, amtPlatCap);
        }

        public Tuple<EndpointOpStatus, List<List<KeyValuePair<string, string>>>> GetWsManClassData(Guid userId, string userName, string endpointId, WsManClass wsManClass)
        {
            var endpointNodeId = _emaUtils.HexToByteArray(endpointId);
            if (!_amtRouterAndClientWrapper.Init(userId, endpointNodeId))
            {
                return new Tuple<EndpointOpStatus, List<List<KeyValuePair<string, string>>>>(EndpointOpStatus.InternalServerError, null);
            }
            
            using var miniRouter = _amtRouterAndClientWrapper.StartMiniRouter(userName, userId, endpointNodeId);
            var wsManClient = _amtRouterAndClientWrapper.GetDotNetWsManClient(endpointNodeId, miniRouter.LocalPort);
            var result = _wsManBrowser.GetWsManClassData(userId, wsManClass, wsManClient);
            // Only a null result counts as failure. An empty list of instances is returned with
            // Success.
            if (result == null)
            {
                return new Tuple<EndpointOpStatus, List<List<KeyValuePair<string, string>>>>(EndpointOpStatus.InternalServerError, null);
            }

            return new Tuple<EndpointOpStatus, List<List<KeyValuePair<string, string>>>>(EndpointOpStatus.Success, result);
        }
    }
}
