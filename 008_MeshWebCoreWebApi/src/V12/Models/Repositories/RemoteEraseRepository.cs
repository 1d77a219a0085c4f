using MeshWebCore.WebApi.Frameworks.AmtApiStack;
using MeshWebCore.WebApi.Frameworks.AmtApiStack.DataModels;
using static MeshWebCore.WebApi.Frameworks.AmtApiStack.DataModels.Endpoint;
using MeshWebCore.WebApi.Frameworks.AmtApiStack.Helpers;
using MeshWebCore.WebApi.Frameworks.AmtApiStack.Manager;
using MeshWebCore.WebApi.Helpers;
using MeshWebCore.WebApi.Loggers;
using MeshWebCore.WebApi.V12.Models.Repositories.Mappers;
using NLog;
using Unity;
using System;
using System.Threading.Tasks;
using WebServicePermissionFlags = MeshInterface.PolicyInfoBlock.WebServicePermissionFlags;

namespace MeshWebCore.WebApi.V12.Models.Repositories
{
    /// <summary>
    /// Remote Erase Repository
    /// </summary>
    public class RemoteEraseRepository : IRemoteEraseRepository
    {
        private readonly IAmtHelper _amtHelper;
        private readonly IEndpointOpStatusToSecureEraseStatusMapper _endpointOpStatusToSecureEraseStatusMapper;
        private readonly IRemoteEraseManager _remoteEraseManager;
        /// <summary>
        /// A single rights mask asking only for secure erase access, used by the start and clear
        /// checks but not by GetBootStatus.
        /// </summary>
        private readonly AccessRights _accessRightsWithSecureEraseAccess = new AccessRights(false) { HasSecureEraseAccess = true };

        /// <summary>
        /// Initializes a new instance of the <see cref="RemoteEraseRepository"/> class.
        /// </summary>
        /// <param name="amtHelper">The amt helper.</param>
        /// <param name="endpointOpStatusToSecureEraseStatusMapper">endpoint op status to secure erase status mapper</param>
        /// <param name="remoteEraseManager">remote erase manager</param>
        public RemoteEraseRepository(IAmtHelper amtHelper, IEndpointOpStatusToSecureEraseStatusMapper endpointOpStatusToSecureEraseStatusMapper, IRemoteEraseManager remoteEraseManager = null)
        {
            _amtHelper = amtHelper;
            _endpointOpStatusToSecureEraseStatusMapper = endpointOpStatusToSecureEraseStatusMapper;
            _remoteEraseManager = remoteEraseManager ?? new RemoteEraseManager();
        }

        /// <summary>
        /// Checks the current boot status of the device
        /// </summary>
        /// <param name="callerInfo">The caller information.</param>
        /// <param name="endpointId">The endpoint identifier.</param>
        /// <param name="targetAccessRights">The target access rights.</param>
        public async Task<Tuple<RemoteEraseStatus, BiosBootStatus>> GetBootStatus(CallerUserInfo callerInfo, string endpointId, AccessRights targetAccessRights)
        {
            // The boot status check uses the rights supplied by the caller instead of the fixed
            // secure erase mask, and no web service permission flag.
            var userAndEndpointValidationStatus = await _amtHelper.CheckUserAndEndpointAsync(callerInfo.userId, endpointId, targetAccessRights.ToInt()).ConfigureAwait(false);
            // On a failed check the boot status part is null. On success the manager's tuple is
            // returned unchanged.
            return userAndEndpointValidationStatus != EndpointOpStatus.Success
                ? new Tuple<RemoteEraseStatus, BiosBootStatus>(_endpointOpStatusToSecureEraseStatusMapper.Map(userAndEndpointValidationStatus), null)
                : _remoteEraseManager.GetBiosBootStatus(callerInfo.userId, callerInfo.userName, endpointId);
        }
        /// <summary>
        /// Starts the secure erase.
        /// </summary>
        /// <param name="callerInfo">The caller information.</param>
        /// <param name="endpointId">The endpoint identifier.</param>
        /// <param name="rsePassword">The remote secure platform erase password</param>
        /// <returns></returns>
        /// <exception cref="System.ArgumentNullException">callerInfo</exception>
        public Task<RemoteEraseStatus> StartSecureErase(CallerUserInfo callerInfo, string endpointId, string rsePassword)
        {
            // The null check runs outside the async method, so callers get the exception at the
            // call itself.
            if (callerInfo == null) throw new ArgumentNullException("callerInfo");
            return StartSecureEraseInternal(callerInfo, endpointId, rsePassword);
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
        /// Starts the secure erase.
        /// </summary>
        /// <param name="callerInfo">The caller information.</param>
        /// <param name="endpointId">The endpoint identifier.</param>
        /// <param name="rsePassword">The remote secure platform erase password</param>
        /// <returns></returns>
        private async Task<RemoteEraseStatus> StartSecureEraseInternal(CallerUserInfo callerInfo, string endpointId, string rsePassword)
        {
            // Starting a secure erase also requires the Reset web service permission.
            var userAndEndpointValidationStatus = await _amtHelper.CheckUserAndEndpointAsync(
                                                callerInfo.userId, 
                                                endpointId, 
                                                _accessRightsWithSecureEraseAccess.ToInt(),
                                                WebServicePermissionFlags.Reset).ConfigureAwait(false);

            // The password is forwarded unchanged, and only after the user and endpoint check
            // succeeds.
            return userAndEndpointValidationStatus != EndpointOpStatus.Success
                ? _endpointOpStatusToSecureEraseStatusMapper.Map(userAndEndpointValidationStatus)
                : _remoteEraseManager.StartSecureErase(callerInfo, endpointId, rsePassword);
        }

        /// <summary>
        /// Clears the erase.
        /// </summary>
        /// <param name="callerInfo">The caller information.</param>
        /// <param name="endpointId">The endpoint identifier.</param>
        /// <returns></returns>
        private async Task<RemoteEraseStatus> ClearEraseInternal(CallerUserInfo callerInfo, string endpointId)
        {
            // Clearing needs only the rights mask, with no web service permission flag.
            var userAndEndpointValidationStatus = await _amtHelper.CheckUserAndEndpointAsync(
                                callerInfo.userId, endpointId, _accessRightsWithSecureEraseAccess.ToInt()).ConfigureAwait(false);

            return userAndEndpointValidationStatus != EndpointOpStatus.Success
                ? _endpointOpStatusToSecureEraseStatusMapper.Map(userAndEndpointValidationStatus)
                : _remoteEraseManager.ClearErase(callerInfo.userId, callerInfo.userName, endpointId, false);
        }
    }
}
