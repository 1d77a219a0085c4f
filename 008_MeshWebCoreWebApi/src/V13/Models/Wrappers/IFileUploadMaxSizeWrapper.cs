/*
 * Declares lookup of the maximum upload size, as a long, for each file type.
 */
using MeshWebCore.WebApi.V13.Models.Repositories;

namespace MeshWebCore.WebApi.V13.Models.Wrappers
{
    public interface IFileUploadMaxSizeWrapper
    {
        long GetMaxSizeForFileUpload(FileUploadsRepository.FileTypes fileType);
    }
}
