/*
 * Declares secure-erase operations on an endpoint given by a string id. Each call reports a
 * RemoteEraseStatus.
 */
using System;
using System.Threading.Tasks;
using MeshWebCore.WebApi.Frameworks.AmtApiStack.DataModels;
using MeshWebCore.WebApi.Helpers;

namespace MeshWebCore.WebApi.V12.Models.Repositories
{
    public interface IRemoteEraseRepository
    {
        /// <summary>
        /// The caller passes the AccessRights to check, and gets the BiosBootStatus paired with the
        /// status.
        /// </summary>
        Task<Tuple<RemoteEraseStatus, BiosBootStatus>> GetBootStatus(CallerUserInfo callerInfo, string endpointId, AccessRights targetAccessRights);
        Task<RemoteEraseStatus> StartSecureErase(CallerUserInfo callerInfo, string endpointId, string rsePassword);
        Task<RemoteEraseStatus> ClearErase(CallerUserInfo callerInfo, string endpointId);
    }
}
