/*
 * Holds the details sent with the first chunk of a resumable upload: file identity, type,
 * description, total and chunk sizes, uploader, tenant and secure-boot flag.
 */
using MeshWebCore.WebApi.Models.Repositories;

namespace MeshWebCore.WebApi.Models
{
    public class FirstChunkMetadata
    {
        public System.Guid ResumableId { get; set; }
        public string? FileName { get; set; }
        public FileUploadsRepository.FileTypes FileType { get; set; }
        public string? Description { get; set; }
        public long FileSize { get; set; }
        public long ChunkSize { get; set; }
        public System.Guid UploadedBy { get; set; }
        public System.Guid TenantId { get; set; }
        public bool EnforceSecureBoot { get; set; }
    }
}
