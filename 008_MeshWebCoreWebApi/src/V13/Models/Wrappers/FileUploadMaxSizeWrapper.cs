using MeshWebCore.WebApi.V13.Models.Repositories;

namespace MeshWebCore.WebApi.V13.Models.Wrappers
{
    /// <summary>
    /// The V13 API's upload limit, read from web.config by the current API's wrapper. Both APIs
    /// know the same file types.
    /// </summary>
    internal class FileUploadMaxSizeWrapper : MeshWebCore.WebApi.Models.Wrappers.FileUploadMaxSizeWrapper, IFileUploadMaxSizeWrapper
    {
        public long GetMaxSizeForFileUpload(FileUploadsRepository.FileTypes fileType)
        {
            return base.GetMaxSizeForFileUpload((MeshWebCore.WebApi.Models.Repositories.FileUploadsRepository.FileTypes)fileType);
        }
    }
}
