/*
 * Declares remote secure-erase operations for an endpoint: reading boot status, starting a secure
 * erase with a password argument, and clearing the erase.
 */
using System.Threading.Tasks;
using MeshWebCore.WebApi.Frameworks.AmtApiStack.DataModels;
using MeshWebCore.WebApi.Helpers;

namespace MeshWebCore.WebApi.V13.Models.Repositories
{
    public interface IRemoteEraseRepository
    {
        /// <summary>
        /// Returns the erase status and the BiosBootStatus together in one tuple.
        /// </summary>
        Task<System.Tuple<RemoteEraseStatus, BiosBootStatus>> GetBootStatus(CallerUserInfo callerInfo, string endpointId, AccessRights targetAccessRights);
        Task<RemoteEraseStatus> StartSecureErase(CallerUserInfo callerInfo, string endpointId, string rsePassword);
        Task<RemoteEraseStatus> ClearErase(CallerUserInfo callerInfo, string endpointId);
    }
}
