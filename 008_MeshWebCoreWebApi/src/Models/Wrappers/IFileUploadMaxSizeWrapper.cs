using MeshWebCore.WebApi.Models.Repositories;

namespace MeshWebCore.WebApi.Models.Wrappers
{
    /// <summary>
    /// Helper enabling to retrieve correctly from a ConfigurationManager helper class.
    /// </summary>
    public interface IFileUploadMaxSizeWrapper
    {
        /// <summary>
        /// The maximum size is looked up per file type and returned as a long.
        /// </summary>
        long GetMaxSizeForFileUpload(FileUploadsRepository.FileTypes fileType);
    }
}
