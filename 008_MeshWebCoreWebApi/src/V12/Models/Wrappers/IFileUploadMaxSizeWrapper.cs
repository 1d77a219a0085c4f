/*
 * Declares a lookup of the maximum upload size, as a long, for a FileTypes value.
 */
namespace MeshWebCore.WebApi.V12.Models.Wrappers
{
    public interface IFileUploadMaxSizeWrapper
    {
        long GetMaxSizeForFileUpload(Repositories.FileUploadsRepository.FileTypes fileType);
    }
}
