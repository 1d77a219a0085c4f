/*
 * Guards remote secure erase requests and BIOS boot status queries. Each path asks the AMT helper
 * whether the caller holds the needed rights on the connected endpoint, maps a failed check to a
 * RemoteEraseStatus, and calls the remote erase manager only on Success. Starting an erase also
 * requests the Reset web service permission flag. Clearing and status queries do not request it.
 */
using System;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;
using MeshWebCore.WebApi.Frameworks.AmtApiStack;
using MeshWebCore.WebApi.Frameworks.AmtApiStack.DataModels;
using static MeshWebCore.WebApi.Frameworks.AmtApiStack.DataModels.Endpoint;
using MeshWebCore.WebApi.Frameworks.AmtApiStack.Manager;
using MeshWebCore.WebApi.Helpers;
using MeshWebCore.WebApi.V13.Models.Repositories.Mappers;

namespace MeshWebCore.WebApi.V13.Models.Repositories
{
    public class RemoteEraseRepository : IRemoteEraseRepository
    {
        private readonly IAmtHelper _amtHelper;
        private readonly IEndpointOpStatusToSecureEraseStatusMapper _endpointOpStatusToSecureEraseStatusMapper;
        private readonly IRemoteEraseManager _remoteEraseManager;
        /// <summary>
        /// Secure-erase-only mask, converted with ToInt for the start and clear checks;
        /// GetBootStatus uses the caller's rights instead.
        /// </summary>
        private readonly AccessRights _accessRightsWithSecureEraseAccess = new AccessRights(false) {HasSecureEraseAccess = true};

        public RemoteEraseRepository(IAmtHelper amtHelper, IEndpointOpStatusToSecureEraseStatusMapper endpointOpStatusToSecureEraseStatusMapper, IRemoteEraseManager remoteEraseManager = null)
        {
            _amtHelper = amtHelper;
            _endpointOpStatusToSecureEraseStatusMapper = endpointOpStatusToSecureEraseStatusMapper;
            // When no manager is injected, a concrete RemoteEraseManager is created.
            _remoteEraseManager = remoteEraseManager ?? new RemoteEraseManager();
        }

        /// <summary>
        /// The rights to check come from the caller rather than from the fixed secure erase mask.
        /// On a failed check the tuple carries the mapped status and a null BiosBootStatus.
        /// </summary>
        public async Task<Tuple<RemoteEraseStatus, BiosBootStatus>> GetBootStatus(
            CallerUserInfo callerInfo,
            string endpointId,
            AccessRights targetAccessRights)
        {
            // Checks to see if user has permissions to view device and if endpoint is connected
            EndpointOpStatus result =
                await _amtHelper.CheckUserAndEndpointAsync(callerInfo.userId, endpointId, targetAccessRights.ToInt()).ConfigureAwait(false);

            return result != EndpointOpStatus.Success ? new Tuple<RemoteEraseStatus, BiosBootStatus>(_endpointOpStatusToSecureEraseStatusMapper.Map(result), null) : _remoteEraseManager.GetBiosBootStatus(callerInfo.userId, callerInfo.userName, endpointId);
        }

        /// <summary>
        /// Validates the caller synchronously; rsePassword is passed unchanged to the manager only
        /// after the permission check succeeds.
        /// </summary>
        public Task<RemoteEraseStatus> StartSecureErase(CallerUserInfo callerInfo, string endpointId, string rsePassword)
        {
            if (callerInfo == null)
            {
                throw new ArgumentNullException("callerInfo");
            }

            return StartSecureEraseInternal(callerInfo, endpointId, rsePassword);
        }

        public Task<RemoteEraseStatus> ClearErase(CallerUserInfo callerInfo, string endpointId)
        {
            if (callerInfo == null)
            {
                throw new ArgumentNullException("callerInfo");
            }

            return ClearEraseInternal(callerInfo, endpointId);
        }

        private async Task<RemoteEraseStatus> StartSecureEraseInternal(CallerUserInfo callerInfo, string endpointId, string rsePassword)
        {
            // Checks to see if user has permissions to view device and if endpoint is connected
            EndpointOpStatus result =
                await _amtHelper.CheckUserAndEndpointAsync(callerInfo.userId, endpointId, _accessRightsWithSecureEraseAccess.ToInt(),
                    MeshInterface.PolicyInfoBlock.WebServicePermissionFlags.Reset).ConfigureAwait(false);

            // Only a Success result reaches StartSecureErase; every other result is mapped and
            // returned as is.
            return result != EndpointOpStatus.Success ? _endpointOpStatusToSecureEraseStatusMapper.Map(result) : _remoteEraseManager.StartSecureErase(callerInfo, endpointId, rsePassword);
        }

        private async Task<RemoteEraseStatus> ClearEraseInternal(CallerUserInfo callerInfo, string endpointId)
        {
            // Checks to see if user has permissions to view device and if endpoint is connected
            EndpointOpStatus result =
                await _amtHelper.CheckUserAndEndpointAsync(callerInfo.userId, endpointId, _accessRightsWithSecureEraseAccess.ToInt()).ConfigureAwait(false);

            // Passes false as the final ClearErase argument, whereas PlatformEraseRepository's
            // clear passes true.
            return result != EndpointOpStatus.Success ? _endpointOpStatusToSecureEraseStatusMapper.Map(result) : _remoteEraseManager.ClearErase(callerInfo.userId, callerInfo.userName, endpointId, false);
        }
    }
}
