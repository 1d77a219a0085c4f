/*
 * Declares tenant-scoped Usbr image metadata storage: registering, listing, fetching by id or
 * name, updating and deleting, plus checks that an id exists for a tenant and that a file name is
 * unique within it.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using MeshWebCore.WebApi.Models;

namespace MeshWebCore.WebApi.V13.Models.Repositories
{
    public interface IUsbrManagementRepository
    {
        Task<UsbrImageMetadata> RegisterAsync(UsbrImageMetadata metadata);

        Task<List<UsbrImageMetadata>> GetImageMetadataAsync(Guid tenantId);

        Task<UsbrImageMetadata> GetImageMetadataByIdAsync(Guid tenantId, int usbrImageId);

        Task<UsbrImageMetadata> UpdateImageMetadataByIdAsync(Guid tenantId, UsbrImageMetadata imageMetadata);

        Task<UsbrImageMetadata> GetImageMetadataByNameAsync(Guid tenantId, string usbrImageName);

        Task<bool> DeleteImageMetadataByIdAsync(Guid tenantId, int usbrImageId);

        Task<bool> ImageIdAndTenantExistAsync(Guid tenantId, int usbrImageId);

        Task<bool> IsFileNameUniquePerTenantAsync(Guid tenantId, string fileName);

        /// <summary>
        /// Reports storage used by a tenant for one file type as a long, the same type
        /// IFileUploadsRepository uses for remaining capacity.
        /// </summary>
        Task<long> GetStorageUsedByTenantAsync(Guid tenantId, FileUploadsRepository.FileTypes fileType);
    }
}
