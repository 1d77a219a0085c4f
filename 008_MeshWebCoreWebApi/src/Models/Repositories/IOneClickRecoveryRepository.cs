using MeshServersCommon.code.TcpStack;
using MeshWebCore.WebApi.Frameworks.AmtApiStack.DataModels;
using MeshWebCore.WebApi.Helpers;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using MeshServersCommon.UserRoleSystem.Models;

namespace MeshWebCore.WebApi.Models.Repositories
{
    /// <summary>
    /// Results use RemoteEraseStatus throughout, including for the recovery and boot-option
    /// queries.
    /// </summary>
    public interface IOneClickRecoveryRepository
    {
        /// <summary>
        /// The property is settable, so the message manager can be supplied after construction.
        /// </summary>
        IMessageManager MessageManager { get; set; }

        Task<RemoteEraseStatus> ClearOcr(CallerUserInfo callerInfo, string endpointId);

        /// <summary>
        /// isHttpsBoot is passed in rather than derived here. IsHttpsBootRequestAsync gives that
        /// value from the tenant and the boot option.
        /// </summary>
        Task<RemoteEraseStatus> StartAsync(CallerUserInfo callerInfo, string endpointId, bool isHttpsBoot, string bootOption);

        /// <summary>
        /// Retrieve the OCR boot option modes (and thumbprints for Https boot)
        /// </summary>
        /// <param name="userName">User name</param>
        /// <param name="userId">User identifier</param>
        /// <param name="endpointId">Endpoint identifier</param>
        /// <param name="tenantId">Tenant identifier</param>
        /// <returns>Task EndpointOpStatus and List OcrBootOption</returns>
        Task<Tuple<RemoteEraseStatus, List<OcrBootOption>>> GetBootSourceSettingsAsync(string userName, Guid userId, string endpointId, Guid tenantId);

        /// <summary>
        /// Validate if the EMA Recovery Port is Enabled.
        /// </summary>
        /// <returns></returns>
        Task<bool> ValidateRecoveryPortIsEnabledAsync();

        /// <summary>
        /// Check if the boot option is a Https boot request 
        /// </summary>
        /// <param name="tenantId">Tenant identifier</param>
        /// <param name="bootOption">OCR boot option</param>
        /// <param name="callerInfo">User caller information</param>
        /// <returns>True if is Https boot request, otherwise false</returns>
        Task<bool> IsHttpsBootRequestAsync(Guid tenantId, string bootOption, CallerUserInfo callerInfo);

        /// <summary>
        /// Check if an user have the appropriate permissions and securityRights to manage endpoint OCR
        /// </summary>
        /// <param name="userId">Caller user identifier</param>
        /// <param name="endpointId">Endpoint identfier</param>
        /// <returns>Remote Erase API status</returns>
        Task<RemoteEraseStatus> CheckUserAndEndpointAsync(Guid userId, string endpointId);
    }
}
