using System.Threading.Tasks;
using MeshWebCore.WebApi.Frameworks.AmtApiStack.DataModels;
using MeshWebCore.WebApi.Helpers;

namespace MeshWebCore.WebApi.V12.Models.Repositories
{
    public interface IPlatformEraseRepository
    {
        /// <summary>
        /// A default of new PlatformErase() compiles only because PlatformErase is a value type.
        /// Omitting it passes a zero-initialized value.
        /// </summary>
        Task<RemoteEraseStatus> StartPlatformErase(CallerUserInfo callerInfo, string endpointId, PlatformErase platformErase=new PlatformErase());
        Task<RemoteEraseStatus> ClearErase(CallerUserInfo callerInfo, string endpointId);
        Task<RemoteEraseStatus> UnconfigureCsme(CallerUserInfo callerInfo, string endpointId, PlatformErase platformErase = new PlatformErase());
    }
}
