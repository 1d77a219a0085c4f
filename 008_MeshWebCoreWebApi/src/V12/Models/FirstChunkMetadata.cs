using MeshWebCore.WebApi.V12.Models.Repositories;

namespace MeshWebCore.WebApi.V12.Models
{
    /// <summary>
    /// What the first chunk of a V12 resumable upload records about the whole file; FileType is
    /// one of the V12 upload file types.
    /// </summary>
    public class FirstChunkMetadata
    {
        public System.Guid ResumableId { get; set; }
        public string FileName { get; set; }
        public FileUploadsRepository.FileTypes FileType { get; set; }
        public string Description { get; set; }
        public long FileSize { get; set; }
        public long ChunkSize { get; set; }
        public System.Guid UploadedBy { get; set; }
        public System.Guid TenantId { get; set; }
        public bool EnforceSecureBoot { get; set; }
    }
}
