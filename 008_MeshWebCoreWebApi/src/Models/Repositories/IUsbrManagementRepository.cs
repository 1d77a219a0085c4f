/*
 * Declares asynchronous storage of USBR image metadata, scoped by tenant Guid. It covers
 * registering, listing, lookup by integer id or by name, update, delete, existence and per-tenant
 * file-name uniqueness checks, and storage used per file type.
 */
using System;
using System.Threading.Tasks;
using System.Collections.Generic;

namespace MeshWebCore.WebApi.Models.Repositories
{
    /// <summary>
    /// Repository to manage USB redirection images on the ED.
    /// </summary>
    public interface IUsbrManagementRepository
    {
        Task<UsbrImageMetadata> RegisterAsync(UsbrImageMetadata metadata);

        Task<List<UsbrImageMetadata>> GetImageMetadataAsync(Guid tenantId);

        Task<UsbrImageMetadata> GetImageMetadataByIdAsync(Guid tenantId, int usbrImageId);

        /// <summary>
        /// The image to update is identified by the metadata object itself, not by a separate id
        /// parameter.
        /// </summary>
        Task<UsbrImageMetadata> UpdateImageMetadataByIdAsync(Guid tenantId, UsbrImageMetadata imageMetadata);
        Task<UsbrImageMetadata> GetImageMetadataByNameAsync(Guid tenantId, string usbrImageName);

        Task<bool> DeleteImageMetadataByIdAsync(Guid tenantId, int usbrImageId);

        Task<bool> ImageIdAndTenantExistAsync(Guid tenantId, int usbrImageId);

        Task<bool> IsFileNameUniquePerTenantAsync(Guid tenantId, string fileName);

        Task<long> GetStorageUsedByTenantAsync(Guid tenantId, FileUploadsRepository.FileTypes fileType);
    }
}
