/*
 * Gates platform erase and erase-clearing on an endpoint behind a user-and-endpoint check that
 * uses a mask with only the secure-erase right set. Each public method null-checks the caller
 * synchronously and returns an async internal task. A non-success check is mapped through the
 * status mapper; otherwise the remote erase manager does the work. StartPlatformErase and
 * UnconfigureCsme share one internal path, so they differ only in the PlatformErase value the
 * caller passes.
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
    public class PlatformEraseRepository:IPlatformEraseRepository
    {
        private readonly IAmtHelper _amtHelper;
        private readonly IEndpointOpStatusToSecureEraseStatusMapper _endpointOpStatusToSecureEraseStatusMapper;
        private readonly IRemoteEraseManager _remoteEraseManager;

        /// <summary>
        /// Mask with only the secure-erase right; both internal checks convert it with ToInt.
        /// </summary>
        private readonly AccessRights _accessRightsWithSecureEraseAccess = new AccessRights { HasSecureEraseAccess = true };

        public PlatformEraseRepository(IAmtHelper amtHelper,
            IEndpointOpStatusToSecureEraseStatusMapper endpointOpStatusToSecureEraseStatusMapper,
            IRemoteEraseManager remoteEraseManager=null)
        {
            this._amtHelper = amtHelper;
            this._endpointOpStatusToSecureEraseStatusMapper = endpointOpStatusToSecureEraseStatusMapper;
            // When the manager argument is omitted or null, a new RemoteEraseManager is created.
            this._remoteEraseManager = remoteEraseManager??new RemoteEraseManager();
        }

        public Task<RemoteEraseStatus> StartPlatformErase(CallerUserInfo callerInfo, string endpointId, PlatformErase platformErase)
        {
            if(callerInfo == null)
                throw new ArgumentNullException(nameof(callerInfo));

            return StartRemotePlatformEraseInternal(callerInfo, endpointId, platformErase);
        }

        public Task<RemoteEraseStatus> ClearErase(CallerUserInfo callerInfo, string endpointId)
        {
            if(callerInfo == null)
                throw new ArgumentNullException(nameof(callerInfo));

            return ClearEraseInternal(callerInfo, endpointId);
        }

        /// <summary>
        /// Runs the same check and the same manager call as StartPlatformErase; any difference in
        /// effect has to come from the PlatformErase value the caller builds.
        /// </summary>
        public Task<RemoteEraseStatus> UnconfigureCsme(CallerUserInfo callerInfo, string endpointId, PlatformErase platformErase)
        {
            if (callerInfo == null)
                throw new ArgumentNullException(nameof(callerInfo));

            return StartRemotePlatformEraseInternal(callerInfo, endpointId, platformErase);
        }

        private async Task<RemoteEraseStatus> StartRemotePlatformEraseInternal(CallerUserInfo callerInfo, string endpointId, PlatformErase platformErase)
        {
            // Starting adds the Reset permission flag to the access mask, unlike the clearing
            // check below.
            var checkUserAndEndpointResult=await _amtHelper.CheckUserAndEndpointAsync(callerInfo.userId, endpointId, 
                _accessRightsWithSecureEraseAccess.ToInt(),WebServicePermissionFlags.Reset).ConfigureAwait(false);
            
            // A failed check is mapped and returned, and the manager is called only on Success.
            return checkUserAndEndpointResult != EndpointOpStatus.Success ? 
                _endpointOpStatusToSecureEraseStatusMapper.Map(checkUserAndEndpointResult) : 
                _remoteEraseManager.StartPlatformErase(callerInfo,endpointId,platformErase);
        }

        private async Task<RemoteEraseStatus> ClearEraseInternal(CallerUserInfo callerInfo, string endpointId)
        {
            var checkUserAndEndpointResult=await _amtHelper.CheckUserAndEndpointAsync(callerInfo.userId, endpointId, 
                _accessRightsWithSecureEraseAccess.ToInt()).ConfigureAwait(false);
            
            // Passes true as the last argument, where RemoteEraseRepository.ClearErase passes
            // false to the same manager method.
            return checkUserAndEndpointResult != EndpointOpStatus.Success ? 
                _endpointOpStatusToSecureEraseStatusMapper.Map(checkUserAndEndpointResult) : 
                _remoteEraseManager.ClearErase(callerInfo.userId,callerInfo.userName,endpointId,true);
        }
    }
}
