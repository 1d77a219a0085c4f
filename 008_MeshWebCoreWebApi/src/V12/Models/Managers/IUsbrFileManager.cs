/*
 * Declares asynchronous tenant-wide deletion of resumables and images, each done on behalf of a
 * CallerUserInfo.
 */
using MeshWebCore.WebApi.Helpers;
using System;
using System.Threading.Tasks;

namespace MeshWebCore.WebApi.V12.Models.Managers
{
    public interface IUsbrFileManager
    {
        Task DeleteResumablesByTenantIdAsync(Guid tenantId, CallerUserInfo callerInfo);
        Task DeleteTenantImages(Guid tenantId, CallerUserInfo callerInfo);

    }
}
