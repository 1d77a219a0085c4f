/*
 * Changes which screen an endpoint's KVM session uses by default, after a permission check.
 * SetDefaultScreen throws for a null callerInfo at once and then hands off to a private async
 * method. That method checks the user against the endpoint with KVM access rights and the Kvm
 * web-service permission flag, returns any non-Success status unchanged, and otherwise lets the
 * KVM manager apply the selection.
 */
using MeshInterface;
using MeshWebCore.WebApi.Frameworks.AmtApiStack;
using MeshWebCore.WebApi.Frameworks.AmtApiStack.DataModels;
using static MeshWebCore.WebApi.Frameworks.AmtApiStack.DataModels.Endpoint;
using MeshWebCore.WebApi.Frameworks.AmtApiStack.Manager;
using MeshWebCore.WebApi.Helpers;
using static MeshWebCore.WebApi.Frameworks.AmtApiStack.Manager.KvmManager;
using System;
using System.Threading.Tasks;
using static MeshWebCore.WebApi.Frameworks.AmtApiStack.Manager.AlarmClockManager;
using MeshServersCommon.code.AccessRight.Model;

namespace MeshWebCore.WebApi.Models.Repositories
{
    public class AmtKvmRepository : IAmtKvmRepository
    {
        private readonly IAmtHelper _amtHelper;
        private readonly IKvmManager _kvmManager;
        /// <summary>
        /// Built once per repository and reused for every check, with only HasKvmAccess set.
        /// </summary>
        private readonly AccessRights _accessRightsWithKvmAccess = new AccessRights { HasKvmAccess = true };

        public AmtKvmRepository(IAmtHelper amtHelper, IKvmManager kvmManager = null)
        {
            _amtHelper = amtHelper;
            // An omitted or null manager falls back to a new KvmManager.
            _kvmManager = kvmManager ?? new KvmManager();
        }

        public Task<EndpointOpStatus> SetDefaultScreen(CallerUserInfo callerInfo, string endpointId, AmtKvmScreenSelection selection)
        {
            if (callerInfo is null)
                throw new ArgumentNullException(nameof(callerInfo));

            return SetDefaultScreenInternal(callerInfo, endpointId, selection);
        }

        private async Task<EndpointOpStatus> SetDefaultScreenInternal(CallerUserInfo callerInfo, string endpointId, AmtKvmScreenSelection selection)
        {
            var statusCheck = await _amtHelper.CheckUserAndEndpointAsync(
                callerInfo.userId,
                endpointId,
                _accessRightsWithKvmAccess.ToInt(),
                MeshInterface.PolicyInfoBlock.WebServicePermissionFlags.Kvm
                ).ConfigureAwait(false);

            if (statusCheck != EndpointOpStatus.Success)
                return statusCheck;

            // Reached only on Success. The manager receives the caller's id and name with the
            // chosen screen.
            return _kvmManager.SetDefaultScreen(callerInfo.userId, callerInfo.userName, endpointId, selection);
        }
    }
}
