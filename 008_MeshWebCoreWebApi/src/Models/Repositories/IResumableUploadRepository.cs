/*
 * Declares tracking of resumable uploads per tenant: recording first-chunk metadata, listing
 * results by file type, and fetching or deleting one result by Guid.
 */
using System;
using System.Threading.Tasks;
using System.Collections.Generic;

namespace MeshWebCore.WebApi.Models.Repositories
{
    public interface IResumableUploadRepository
    {
        /// <summary>
        /// Takes an IFileUploadsRepository from the caller rather than holding one.
        /// </summary>
        Task<List<ResumableResult>> GetResumableResultCollectionAsync(FileUploadsRepository.FileTypes fileType,
            IFileUploadsRepository fileUploadsRepository,
            Guid tenantId);
        
        /// <summary>
        /// Registers Resumable first chunk metadata persists to DB
        /// </summary>
        /// <param name="firstChunkMetadata"></param>
        /// <param name="tenantId"></param>
        /// <returns></returns>
        Task<ResumableResult> RecordFirstChunk(FirstChunkMetadata firstChunkMetadata, Guid tenantId);

        /// <summary>
        /// Returns a plain bool synchronously and, unlike the lookup by id, takes no tenant id.
        /// </summary>
        bool DeleteResumableByIdAsync(Guid resumableId);

        Task<ResumableResult> GetResumableResultByIdAsync(Guid resumableId, Guid tenantId);
    }
}
