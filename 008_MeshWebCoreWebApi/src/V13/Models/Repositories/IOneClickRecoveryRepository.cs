/*
 * Declares one-click recovery operations on an endpoint: starting and clearing recovery, reading
 * boot source options, and checks on the recovery port, HTTPS-boot requests and user/endpoint
 * validity. A settable IMessageManager is part of the contract.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using MeshWebCore.WebApi.Frameworks.AmtApiStack.DataModels;
using MeshServersCommon.code.TcpStack;
using MeshWebCore.WebApi.Helpers;
using MeshWebCore.WebApi.Models;

namespace MeshWebCore.WebApi.V13.Models.Repositories
{
    public interface IOneClickRecoveryRepository
    {
        IMessageManager MessageManager { get; set; }
        Task<RemoteEraseStatus> ClearOcr(CallerUserInfo callerInfo, string endpointId);
        Task<RemoteEraseStatus> StartAsync(CallerUserInfo callerInfo, string endpointId, bool isHttpsBoot, string bootOption);
        /// <summary>
        /// Returns the status and the list of boot options together in one tuple.
        /// </summary>
        Task<Tuple<RemoteEraseStatus, List<OcrBootOption>>>
            GetBootSourceSettingsAsync(string userName, Guid userId, string endpointId, Guid tenantId);
        Task<bool> ValidateRecoveryPortIsEnabledAsync();
        Task<bool> IsHttpsBootRequestAsync(Guid tenantId, string bootOption, CallerUserInfo callerInfo);
        Task<RemoteEraseStatus> CheckUserAndEndpointAsync(Guid userId, string endpointId);
    }
}
