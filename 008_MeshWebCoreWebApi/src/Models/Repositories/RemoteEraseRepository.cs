/*
 * Gates secure erase, erase-clearing and BIOS boot status reads for an endpoint behind the
 * helper's user-and-endpoint check. Any non-success result goes through the status mapper;
 * otherwise the work goes to the remote erase manager. Start and clear use a fixed mask with only
 * the secure-erase right. Each has a synchronous null guard on the caller in front of an async
 * internal method. GetBootStatus instead takes its access mask from the caller and checks it
 * without the Reset flag.
 */
using System;
using System.Threading.Tasks;
using static MeshInterface.PolicyInfoBlock;
using MeshWebCore.WebApi.Frameworks.AmtApiStack;
using MeshWebCore.WebApi.Frameworks.AmtApiStack.DataModels;
using static MeshWebCore.WebApi.Frameworks.AmtApiStack.DataModels.Endpoint;
using MeshWebCore.WebApi.Frameworks.AmtApiStack.Manager;
using MeshWebCore.WebApi.Helpers;
using MeshWebCore.WebApi.Models.Repositories.Mappers;
using MeshServersCommon.code.AccessRight.Model;

namespace MeshWebCore.WebApi.Models.Repositories
{
    public class RemoteEraseRepository:IRemoteEraseRepository
    {
        private readonly IAmtHelper _amtHelper;
        private readonly IEndpointOpStatusToSecureEraseStatusMapper _endpointOpStatusToSecureEraseStatusMapper;
        private readonly IRemoteEraseManager _remoteEraseManager;

        /// <summary>
        /// Secure-erase-only mask used by the start and clear checks; GetBootStatus uses the mask
        /// its caller supplies instead.
        /// </summary>
        private readonly AccessRights _accessRightsWithSecureEraseAccess = new AccessRights { HasSecureEraseAccess = true };

        public RemoteEraseRepository(IAmtHelper amtHelper, 
            IEndpointOpStatusToSecureEraseStatusMapper endpointOpStatusToSecureEraseStatusMapper,
            IRemoteEraseManager remoteEraseManager = null)
        {
            this._amtHelper = amtHelper;
            this._endpointOpStatusToSecureEraseStatusMapper = endpointOpStatusToSecureEraseStatusMapper;
            // When the manager argument is omitted or null, a new RemoteEraseManager is created.
            this._remoteEraseManager = remoteEraseManager??new RemoteEraseManager();
        }

        /// <summary>
        /// The required right depends on the mask the caller passes. On a failed check the tuple
        /// holds the mapped status and a null BiosBootStatus. On success the manager's own tuple is
        /// returned as it is.
        /// </summary>
        public async Task<Tuple<RemoteEraseStatus, BiosBootStatus>> GetBootStatus(CallerUserInfo callerInfo, 
            string endpointId, AccessRights targetAccessRights)
        {
            var checkUserAndEndpointResult=await _amtHelper.CheckUserAndEndpointAsync(callerInfo.userId, endpointId, 
                targetAccessRights.ToInt()).ConfigureAwait(false);
            
            return checkUserAndEndpointResult != EndpointOpStatus.Success ? 
                new Tuple<RemoteEraseStatus, BiosBootStatus>(_endpointOpStatusToSecureEraseStatusMapper.Map(checkUserAndEndpointResult), null) : 
                _remoteEraseManager.GetBiosBootStatus(callerInfo.userId,callerInfo.userName,endpointId);
        }

        /// <summary>
        /// The password argument is handed through unchanged to the manager; only the caller is
        /// checked for null here.
        /// </summary>
        public Task<RemoteEraseStatus> StartSecureErase(CallerUserInfo callerInfo, string endpointId, string rsePassword)
        {
            if(callerInfo == null)
                throw new ArgumentNullException(nameof(callerInfo));

            return StartSecureEraseInternal(callerInfo, endpointId, rsePassword);
        }

        public Task<RemoteEraseStatus> ClearErase(CallerUserInfo callerInfo, string endpointId)
        {
            if(callerInfo == null)
                throw new ArgumentNullException(nameof(callerInfo));

            return ClearEraseInternal(callerInfo, endpointId);
        }

        private async Task<RemoteEraseStatus> StartSecureEraseInternal(CallerUserInfo callerInfo, string endpointId, string rsePassword)
        {
            // Starting adds the Reset permission flag to the check; clearing and boot status reads
            // do not.
            var checkUserAndEndpointResult=await _amtHelper.CheckUserAndEndpointAsync(callerInfo.userId, endpointId, 
                _accessRightsWithSecureEraseAccess.ToInt(), WebServicePermissionFlags.Reset).ConfigureAwait(false);
            
            // Only a Success result reaches the manager; every other check result is mapped and
            // returned.
            return checkUserAndEndpointResult != EndpointOpStatus.Success ? 
                _endpointOpStatusToSecureEraseStatusMapper.Map(checkUserAndEndpointResult) : 
                _remoteEraseManager.StartSecureErase(callerInfo,endpointId,rsePassword);
        }

        private async Task<RemoteEraseStatus> ClearEraseInternal(CallerUserInfo callerInfo, string endpointId)
        {
            var checkUserAndEndpointResult=await _amtHelper.CheckUserAndEndpointAsync(callerInfo.userId, endpointId, 
                _accessRightsWithSecureEraseAccess.ToInt()).ConfigureAwait(false);
            
            // Passes false as the last argument, where PlatformEraseRepository.ClearErase passes
            // true to the same manager method.
            return checkUserAndEndpointResult != EndpointOpStatus.Success ? 
                _endpointOpStatusToSecureEraseStatusMapper.Map(checkUserAndEndpointResult) : 
                _remoteEraseManager.ClearErase(callerInfo.userId,callerInfo.userName,endpointId,false);
        }
    }
}
