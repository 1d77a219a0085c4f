/*
 * Declares the contract for one-click-recovery operations on an endpoint addressed by a string id.
 * Most operations report a RemoteEraseStatus; GetBootSourceSettingsAsync also returns the list of
 * OcrBootOption values.
 */
using MeshServersCommon.code.TcpStack;
using MeshWebCore.WebApi.Frameworks.AmtApiStack.DataModels;
using MeshWebCore.WebApi.Helpers;
using MeshWebCore.WebApi.V12.Models;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using MeshWebCore.WebApi.Models;

namespace MeshWebCore.WebApi.V12.Models.Repositories
{
    public interface IOneClickRecoveryRepository
    {
        /// <summary>
        /// Has a public setter, so the message manager can be replaced after construction. Every
        /// later call on the instance then uses the new one.
        /// </summary>
        IMessageManager MessageManager { get; set; }

        Task<RemoteEraseStatus> ClearOcr(CallerUserInfo callerInfo, string endpointId);

        Task<RemoteEraseStatus> StartAsync(
            CallerUserInfo callerInfo,
            string endpointId,
            bool isHttpsBoot,
            string bootOption
        );

        /// <summary>
        /// Takes the user name, user id and tenant id separately rather than as a CallerUserInfo.
        /// </summary>
        Task<Tuple<RemoteEraseStatus, List<OcrBootOption>>> GetBootSourceSettingsAsync(string userName, Guid userId, string endpointId, Guid tenantId);

        Task<bool> ValidateRecoveryPortIsEnabledAsync();

        Task<bool> IsHttpsBootRequestAsync(Guid tenantId, string bootOption, CallerUserInfo callerInfo);

        Task<RemoteEraseStatus> CheckUserAndEndpointAsync(Guid userId, string endpointId);
    }
}
