/*
 * Declares storage of resumable uploads: recording the first chunk, listing results per file type
 * and tenant, looking one up by id, and deleting by id.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using MeshWebCore.WebApi.Models;

namespace MeshWebCore.WebApi.V13.Models.Repositories
{
    public interface IResumableUploadRepository
    {
        /// <summary>
        /// Receives an IFileUploadsRepository as an argument alongside the file type and tenant.
        /// </summary>
        Task<List<ResumableResult>> GetResumableResultCollectionAsync(
            FileUploadsRepository.FileTypes fileType,
            IFileUploadsRepository fileUploadsRepository, Guid tenantId);

        Task<ResumableResult> RecordFirstChunk(FirstChunkMetadata firstChunkMetadata, Guid tenantId);

        bool DeleteResumableByIdAsync(Guid resumableId);

        Task<ResumableResult> GetResumableResultByIdAsync(Guid resumableId,Guid tenantId);
    }
}
