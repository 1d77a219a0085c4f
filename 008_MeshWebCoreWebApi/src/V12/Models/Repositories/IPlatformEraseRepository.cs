/*
 * Declares platform-erase and CSME unconfigure operations. Each takes the caller and a string
 * endpoint id and reports a RemoteEraseStatus.
 */
using System.Threading.Tasks;
using MeshWebCore.WebApi.Frameworks.AmtApiStack.DataModels;
using MeshWebCore.WebApi.Helpers;

namespace MeshWebCore.WebApi.V12.Models.Repositories
{
    public interface IPlatformEraseRepository
    {
        Task<RemoteEraseStatus> StartPlatformErase(CallerUserInfo callerInfo, string endpointId, PlatformErase platformErase);
        Task<RemoteEraseStatus> ClearErase(CallerUserInfo callerInfo, string endpointId);
        /// <summary>
        /// Receives the same PlatformErase settings object as StartPlatformErase.
        /// </summary>
        Task<RemoteEraseStatus> UnconfigureCsme(CallerUserInfo callerInfo, string endpointId, PlatformErase platformErase);
    }
}
