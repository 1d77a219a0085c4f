using System.Threading.Tasks;

namespace MeshManageabilityServer.code.RedirectionSessionManager
{
    /// <summary>
    /// Keeps resumable uploads, temporary files and USBR images consistent between the database and
    /// disk.
    /// </summary>
    public interface IFileCleanup
    {
        /// <summary>
        /// Deletes expired resumable uploads from database and filesystem.
        /// </summary>
        Task DeleteExpiredResumableUploadsFromDbAndFilesystemAsync();

        /// <summary>
        /// Delete temporary files that are not in the
        /// database.
        /// </summary>
        Task DeleteExpiredTempFilesNotInDbAsync();

        /// <summary>
        /// Deletes USBR images not in db.
        /// </summary>
        Task DeleteUsbrImagesNotInDbAsync();

        /// <summary>
        /// Checks database to ensure that all usbr are on disk, and
        /// prepares an error message if that is not the case.
        /// </summary>
        /// <returns>error message</returns>
        Task<string> ReturnErrorMessageForUsbrImagesNotOnDiskButIsInDBAsync();
    }
}
