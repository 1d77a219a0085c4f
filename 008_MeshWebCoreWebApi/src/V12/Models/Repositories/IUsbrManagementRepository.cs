/*
 * Declares storage for Usbr image metadata. Every member is scoped by a tenant Guid except
 * RegisterAsync, which receives only the metadata object. Images are addressed by an integer id or
 * by name. The interface also offers file-name uniqueness checks and a per-tenant storage total
 * for a FileTypes value.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using static MeshWebCore.WebApi.V12.Models.Repositories.FileUploadsRepository;
using MeshWebCore.WebApi.Models;

namespace MeshWebCore.WebApi.V12.Models.Repositories
{
    public interface IUsbrManagementRepository
    {

        Task<UsbrImageMetadata> RegisterAsync(UsbrImageMetadata metadata);
        Task<List<UsbrImageMetadata>> GetImageMetadataAsync(Guid tenantId);
        Task<UsbrImageMetadata> GetImageMetadataByIdAsync(Guid tenantId, int usbrImageId);
        /// <summary>
        /// Takes the tenant separately from the metadata; the image id is not a separate parameter.
        /// </summary>
        Task<UsbrImageMetadata> UpdateImageMetadataByIdAsync(Guid tenantId, UsbrImageMetadata imageMetadata);
        Task<UsbrImageMetadata> GetImageMetadataByNameAsync(Guid tenantId, string usbrImageName);
        Task<bool> DeleteImageMetadataByIdAsync(Guid tenantId, int usbrImageId);
        Task<bool> ImageIdAndTenantExistAsync(Guid tenantId, int usbrImageId);
        Task<bool> IsFileNameUniquePerTenantAsync(Guid tenantId, string fileName);
        /// <summary>
        /// Returns a long total, the same type GetRemainingStorageCapacityAsync returns.
        /// </summary>
        Task<long> GetStorageUsedByTenantAsync(Guid tenantId, FileTypes fileType);
    }
}
