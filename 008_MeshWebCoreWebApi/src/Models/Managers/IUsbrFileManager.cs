using MeshWebCore.WebApi.Helpers;
using System;
using System.Threading.Tasks;

namespace MeshWebCore.WebApi.Models.Managers
{
    public interface IUsbrFileManager
    {
        /// <summary>
        /// Both deletions are asynchronous and take the caller, scoped by tenant id.
        /// </summary>
        Task DeleteResumablesByTenantIdAsync(Guid tenantId, CallerUserInfo callerInfo);

        Task DeleteTenantImages(Guid tenantId, CallerUserInfo callerInfo);
    }
}
