/*
 * Declares platform erase operations for one endpoint, identified by a string id and performed for
 * a caller: starting an erase, clearing it and UnconfigureCsme, each returning a
 * RemoteEraseStatus.
 */
using MeshWebCore.WebApi.Frameworks.AmtApiStack.DataModels;
using MeshWebCore.WebApi.Helpers;
using System.Threading.Tasks;

namespace MeshWebCore.WebApi.V13.Models.Repositories
{
    public interface IPlatformEraseRepository
    {
        Task<RemoteEraseStatus> StartPlatformErase(CallerUserInfo callerInfo, string endpointId, PlatformErase platformErase);
        Task<RemoteEraseStatus> ClearErase(CallerUserInfo callerInfo, string endpointId);
        Task<RemoteEraseStatus> UnconfigureCsme(CallerUserInfo callerInfo, string endpointId, PlatformErase platformErase);
    }
}
