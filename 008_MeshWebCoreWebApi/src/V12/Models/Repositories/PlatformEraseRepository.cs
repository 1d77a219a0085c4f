using MeshWebCore.WebApi.Frameworks.AmtApiStack;
using MeshWebCore.WebApi.Frameworks.AmtApiStack.DataModels;
using MeshWebCore.WebApi.Frameworks.AmtApiStack.Helpers;
using MeshWebCore.WebApi.Frameworks.AmtApiStack.Manager;
using MeshWebCore.WebApi.Helpers;
using MeshWebCore.WebApi.Loggers;
using MeshWebCore.WebApi.V12.Models.Repositories.Mappers;
using NLog;
using Unity;
using System;
using System.Threading.Tasks;
using static MeshWebCore.WebApi.Frameworks.AmtApiStack.DataModels.Endpoint;
using WebServicePermissionFlags = MeshInterface.PolicyInfoBlock.WebServicePermissionFlags;



namespace MeshWebCore.WebApi.V12.Models.Repositories
{
    /// <summary>
    /// PlatformEraseRepository class.
    /// </summary>
    public class PlatformEraseRepository : IPlatformEraseRepository 
    {
        private readonly IAmtHelper _amtHelper;
        private readonly IEndpointOpStatusToSecureEraseStatusMapper _endpointOpStatusToSecureEraseStatusMapper;
        private readonly IRemoteEraseManager _remoteEraseManager;
        /// <summary>
        /// A single rights mask asking only for secure erase access, shared by the start and clear
        /// checks.
        /// </summary>
        private readonly AccessRights _accessRightsWithSecureEraseAccess = new AccessRights(false) { HasSecureEraseAccess = true };

        /// <summary>
        /// Initializes a new instance of the <see cref="PlatformEraseRepository"/> class.
        /// </summary>
        /// <param name="amtHelper">The amt helper.</param>
        /// <param name="endpointOpStatusToSecureEraseStatusMapper"> endpoint op status to secure erase status mapper </param>
        /// <param name="remoteEraseManager"> remote erase manager </param>
        public PlatformEraseRepository(IAmtHelper amtHelper, IEndpointOpStatusToSecureEraseStatusMapper endpointOpStatusToSecureEraseStatusMapper, IRemoteEraseManager remoteEraseManager = null)
        {
            _amtHelper = amtHelper;
            _endpointOpStatusToSecureEraseStatusMapper = endpointOpStatusToSecureEraseStatusMapper;
            // With no manager injected, the repository creates its own RemoteEraseManager.
            _remoteEraseManager = remoteEraseManager ?? new RemoteEraseManager();
        }
        
        /// <summary>
        /// Starts the platform erase.
        /// </summary>
        /// <param name="callerInfo">The caller information.</param>
        /// <param name="endpointId">The endpoint identifier.</param>
        /// <param name="platformErase">platformErase combination of platform erase modes</param>
        /// <returns></returns>
        /// <exception cref="ArgumentNullException">callerInfo</exception>
        public Task<RemoteEraseStatus> StartPlatformErase(CallerUserInfo callerInfo, string endpointId, PlatformErase platformErase)
        {
            // The null check runs before the async method, so the exception is thrown
            // synchronously rather than through the task.
            if (callerInfo == null) throw new ArgumentNullException("callerInfo");
            return StartRemotePlatformEraseInternal(callerInfo, endpointId, platformErase);
        }

        /// <summary>
        /// Clears the erase.
        /// </summary>
        /// <param name="callerInfo">The caller information.</param>
        /// <param name="endpointId">The endpoint identifier.</param>
        /// <returns></returns>
        /// <exception cref="ArgumentNullException">callerInfo</exception>
        public Task<RemoteEraseStatus> ClearErase(CallerUserInfo callerInfo, string endpointId)
        {
            if (callerInfo == null) throw new ArgumentNullException("callerInfo");
            return ClearEraseInternal(callerInfo, endpointId);
        }
        
        /// <summary>
        /// Unconfigures the CSME.
        /// </summary>
        /// <param name="callerInfo">The caller information.</param>
        /// <param name="endpointId">Endpoint Id.</param>
        /// <param name="platformErase">platformErase combination of platform erase modes</param>
        public Task<RemoteEraseStatus> UnconfigureCsme(CallerUserInfo callerInfo, string endpointId, PlatformErase platformErase)
        {
            if (callerInfo == null) throw new ArgumentNullException("callerInfo");
            // Unconfiguring goes through the same platform erase path as StartPlatformErase. Only
            // the platformErase value the caller supplies sets them apart.
            return StartRemotePlatformEraseInternal(callerInfo, endpointId, platformErase);
        }

        /// <summary>
        /// Starts the remote platform erase.
        /// </summary>
        /// <param name="callerInfo">The caller information.</param>
        /// <param name="endpointId">The endpoint identifier.</param>
        /// <param name="platformErase">platformErase combination of platform erase modes</param>
        /// <returns></returns>
        private async Task<RemoteEraseStatus> StartRemotePlatformEraseInternal(CallerUserInfo callerInfo, string endpointId, PlatformErase platformErase)
        {
            // Starting requires the Reset web service permission on top of the rights
            // mask, while clearing below does not.
            var userAndEndpointValidationStatus = await _amtHelper.CheckUserAndEndpointAsync(
                                                callerInfo.userId,
                                                endpointId,
                                                _accessRightsWithSecureEraseAccess.ToInt(),
                                                WebServicePermissionFlags.Reset).ConfigureAwait(false);

            // If the check fails, the mapped status is returned and the erase manager is never
            // called.
            return userAndEndpointValidationStatus != EndpointOpStatus.Success
                ? _endpointOpStatusToSecureEraseStatusMapper.Map(userAndEndpointValidationStatus)
                : _remoteEraseManager.StartPlatformErase(callerInfo, endpointId, platformErase);
        }
        
        /// <summary>
        /// Clears the erase.
        /// </summary>
        /// <param name="callerInfo">The caller information.</param>
        /// <param name="endpointId">The endpoint identifier.</param>
        /// <returns></returns>
        private async Task<RemoteEraseStatus> ClearEraseInternal(CallerUserInfo callerInfo, string endpointId)
        {
            var userAndEndpointValidationStatus = await _amtHelper.CheckUserAndEndpointAsync(
                                callerInfo.userId, endpointId, _accessRightsWithSecureEraseAccess.ToInt()).ConfigureAwait(false);

            return userAndEndpointValidationStatus != EndpointOpStatus.Success
                ? _endpointOpStatusToSecureEraseStatusMapper.Map(userAndEndpointValidationStatus)
                : _remoteEraseManager.ClearErase(callerInfo.userId, callerInfo.userName, endpointId, true);
        }
    }
}
