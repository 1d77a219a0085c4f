using System.Threading.Tasks;
using MeshWebCore.WebApi.Frameworks.AmtApiStack.DataModels;
using MeshWebCore.WebApi.Helpers;
using MeshServersCommon.code.AccessRight.Model;

namespace MeshWebCore.WebApi.Models.Repositories
{
    public interface IRemoteEraseRepository
    {
        /// <summary>
        /// Retrieves the BIOS boot status of the endpoint.
        /// </summary>
        /// <param name="callerInfo"></param>
        /// <param name="endpointId"></param>
        /// <param name="targetAccessRights"></param>
        /// <returns></returns>
        Task<System.Tuple<RemoteEraseStatus, BiosBootStatus>> GetBootStatus(CallerUserInfo callerInfo, string endpointId,
            AccessRights targetAccessRights);

        /// <summary>
        /// rsePassword arrives as a plain string, unlike the SecureString fields of setup records.
        /// </summary>
        Task<RemoteEraseStatus> StartSecureErase(CallerUserInfo callerInfo, string endpointId, string rsePassword);
        /// <summary>
        /// Same signature as IPlatformEraseRepository.ClearErase, but the two are separate
        /// contracts.
        /// </summary>
        Task<RemoteEraseStatus> ClearErase(CallerUserInfo callerInfo, string endpointId);
    }
}
