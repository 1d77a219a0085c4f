/*
 * Declares tenant-wide asynchronous cleanup of resumable uploads and images, each given the tenant
 * id and the calling user's info.
 */
using MeshWebCore.WebApi.Helpers;
using System;
using System.Threading.Tasks;

namespace MeshWebCore.WebApi.V13.Models.Managers
{
    public interface IUsbrFileManager
    {
        Task DeleteResumablesByTenantIdAsync(Guid tenantId, CallerUserInfo callerInfo);
        Task DeleteTenantImages(Guid tenantId, CallerUserInfo callerInfo);
    }
}
