/*
 * Declares storage for resumable upload records. Records are created from first-chunk metadata and
 * read back per tenant, either by id or as a whole collection filtered by FileTypes.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using static MeshWebCore.WebApi.V12.Models.Repositories.FileUploadsRepository;
using MeshWebCore.WebApi.Models;

namespace MeshWebCore.WebApi.V12.Models.Repositories
{
    public interface IResumableUploadRepository
    {
        /// <summary>
        /// The file-uploads repository is passed in on each call rather than held by the
        /// implementer.
        /// </summary>
        Task<List<ResumableResult>> GetResumableResultCollectionAsync(FileTypes fileType, IFileUploadsRepository fileUploadsRepository, Guid tenantId);
        /// <param name="firstChunkMetadata">client resumable chunk metadata</param>
        Task<ResumableResult> RecordFirstChunk(FirstChunkMetadata firstChunkMetadata, Guid tenantId);
        /// <summary>
        /// Returns a plain bool, not a Task, so this call completes synchronously.
        /// </summary>
        bool DeleteResumableByIdAsync(Guid resumableId);
        Task<ResumableResult> GetResumableResultByIdAsync(Guid resumableId, Guid tenantId);
    }
}
