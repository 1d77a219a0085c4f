/*
 * Guards platform erase operations on managed endpoints. Each path first has the AMT helper check
 * that the caller holds secure erase access and the endpoint is reachable. A failed check is
 * mapped to a RemoteEraseStatus and returned, and only Success hands the request to the remote
 * erase manager. Starting an erase and unconfiguring CSME share one internal path that also
 * requests the Reset web service permission flag, while clearing does not request it.
 */
using System;
using System.Threading.Tasks;
using MeshWebCore.WebApi.Frameworks.AmtApiStack;
using MeshWebCore.WebApi.Frameworks.AmtApiStack.DataModels;
using static MeshWebCore.WebApi.Frameworks.AmtApiStack.DataModels.Endpoint;
using MeshWebCore.WebApi.Frameworks.AmtApiStack.Manager;
using MeshWebCore.WebApi.Helpers;
using MeshWebCore.WebApi.V13.Models.Repositories.Mappers;

namespace MeshWebCore.WebApi.V13.Models.Repositories
{
    public class PlatformEraseRepository : IPlatformEraseRepository
    {
        private readonly IAmtHelper _amtHelper;
        private readonly IEndpointOpStatusToSecureEraseStatusMapper _endpointOpStatusToSecureEraseStatusMapper;
        private readonly IRemoteEraseManager _remoteEraseManager;
        /// <summary>
        /// Built once with only secure erase access set; every check in this class converts it with
        /// ToInt.
        /// </summary>
        private readonly AccessRights _accessRightsWithSecureEraseAccess = new AccessRights(false) {HasSecureEraseAccess = true};

        public PlatformEraseRepository(IAmtHelper amtHelper, IEndpointOpStatusToSecureEraseStatusMapper endpointOpStatusToSecureEraseStatusMapper, IRemoteEraseManager remoteEraseManager = null)
        {
            _amtHelper = amtHelper;
            _endpointOpStatusToSecureEraseStatusMapper = endpointOpStatusToSecureEraseStatusMapper;
            // When no manager is injected, a concrete RemoteEraseManager is created.
            _remoteEraseManager = remoteEraseManager ?? new RemoteEraseManager();
        }

        /// <summary>
        /// The null check runs synchronously, so a null caller throws on the call rather than
        /// inside the returned task.
        /// </summary>
        public Task<RemoteEraseStatus> StartPlatformErase(CallerUserInfo callerInfo, string endpointId, PlatformErase platformErase)
        {
            if (callerInfo == null)
            {
                throw new ArgumentNullException("callerInfo");
            }

            return StartRemotePlatformEraseInternal(callerInfo, endpointId, platformErase);
        }

        public Task<RemoteEraseStatus> ClearErase(CallerUserInfo callerInfo, string endpointId)
        {
            if (callerInfo == null)
            {
                throw new ArgumentNullException("callerInfo");
            }

            return ClearEraseInternal(callerInfo, endpointId);
        }

        /// <summary>
        /// Runs the same internal path as StartPlatformErase, so what happens on the device is
        /// decided entirely by the PlatformErase payload passed through.
        /// </summary>
        public Task<RemoteEraseStatus> UnconfigureCsme(CallerUserInfo callerInfo, string endpointId, PlatformErase platformErase)
        {
            if (callerInfo == null)
            {
                throw new ArgumentNullException("callerInfo");
            }

            return StartRemotePlatformEraseInternal(callerInfo, endpointId, platformErase);
        }

        private async Task<RemoteEraseStatus> StartRemotePlatformEraseInternal(CallerUserInfo callerInfo, string endpointId, PlatformErase platformErase)
        {
            // Checks to see if user has permissions to view device and if endpoint is connected
            EndpointOpStatus result =
                await _amtHelper.CheckUserAndEndpointAsync(callerInfo.userId, endpointId, _accessRightsWithSecureEraseAccess.ToInt(),
                    MeshInterface.PolicyInfoBlock.WebServicePermissionFlags.Reset).ConfigureAwait(false);

            // On Success the payload goes to StartPlatformErase unchanged; any other result is
            // mapped and returned without contacting the device.
            return result != EndpointOpStatus.Success ? _endpointOpStatusToSecureEraseStatusMapper.Map(result) : _remoteEraseManager.StartPlatformErase(callerInfo, endpointId, platformErase);
        }

        private async Task<RemoteEraseStatus> ClearEraseInternal(CallerUserInfo callerInfo, string endpointId)
        {
            // Checks to see if user has permissions to view device and if endpoint is connected
            EndpointOpStatus result =
                await _amtHelper.CheckUserAndEndpointAsync(callerInfo.userId, endpointId, _accessRightsWithSecureEraseAccess.ToInt()).ConfigureAwait(false);

            // Passes true as the final ClearErase argument, whereas RemoteEraseRepository passes
            // false for its clear.
            return result != EndpointOpStatus.Success ? _endpointOpStatusToSecureEraseStatusMapper.Map(result) : _remoteEraseManager.ClearErase(callerInfo.userId, callerInfo.userName, endpointId, true);
        }
    }
}
