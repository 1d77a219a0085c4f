/*
 * Deletes a tenant's files from storage roots that the file-uploads repository supplies: the
 * temporary part files of resumable uploads, and the USBR images listed in the tenant's metadata
 * along with the tenant's image directory. Records are looked up through the resumable-upload and
 * USBR repositories, and the disk work goes through IFileSystemUtils. Failures are logged as
 * warnings under the caller's user id and not rethrown, so each cleanup is best effort and can
 * leave files behind.
 */
using MeshServersCommon.code.FileManagement;
using MeshWebCore.WebApi.Helpers;
using MeshWebCore.WebApi.Loggers;
using MeshWebCore.WebApi.Models;
using MeshWebCore.WebApi.V13.Models.Repositories;

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace MeshWebCore.WebApi.V13.Models.Managers
{
    /// <summary>
    /// Manager class for functions dealing with file management
    /// </summary>
    public class UsbrFileManager : IUsbrFileManager
    {
        private readonly IFileUploadsRepository _fileUploadsRepository;
        private readonly IFileSystemUtils _fileManager;
        private readonly IUsbrManagementRepository _usbrManagementRepository;
        private readonly IResumableUploadRepository _resumableUploadRepository;

        /// <summary>
        /// These three parts name a resumable part file on disk as root/Temp/BodyPart_id.temp.
        /// </summary>
        public static readonly string TempDirectoryName = "Temp";
        public static readonly string BodyPartString = "BodyPart_";
        public static readonly string TempFileExtension = ".temp";

        /// <summary>
        /// Constructor injecting the file and USBR repositories.
        /// </summary>
        /// <param name="fileUploadsRepository"></param>
        /// <param name="fileManager"></param>
        /// <param name="usbrManagementRepository"></param>
        /// <param name="resumableUploadRepository"></param>
        public UsbrFileManager(IFileUploadsRepository fileUploadsRepository, IFileSystemUtils fileManager, IUsbrManagementRepository usbrManagementRepository,
            IResumableUploadRepository resumableUploadRepository)
        {
            this._fileUploadsRepository = fileUploadsRepository;
            this._fileManager = fileManager;
            this._usbrManagementRepository = usbrManagementRepository;
            this._resumableUploadRepository = resumableUploadRepository;
        }

        /// <summary>
        /// Deletes Resumable files for a given Tenant Id
        /// </summary>
        /// <param name="tenantId">tenantId</param>
        /// <param name="callerInfo">Information about the caller</param>
        /// <returns>Async Task</returns>
        public async Task DeleteResumablesByTenantIdAsync(Guid tenantId, CallerUserInfo callerInfo)
        {
            // The collection is fetched without a file type, and a failed lookup comes back as
            // null, which is treated like an empty list.
            var resumableRecs = await GetResumableCollectionAsync(tenantId, callerInfo);
            if (resumableRecs == null || resumableRecs.Count == 0)
            {
                return;
            }

            // The first record's file type picks the storage root for every record, and it is
            // parsed outside the per-record try, so a parse failure is not caught here.
            var fileType = (FileUploadsRepository.FileTypes)Enum.Parse(typeof(FileUploadsRepository.FileTypes), resumableRecs[0].FileType);

            foreach (ResumableResult resumable in resumableRecs)
            {
                try
                {
                    // Get the file path and delete the resumable upload file.
                    string tempDirPath = Path.Combine(await _fileUploadsRepository.GetFileStorageRootPath(fileType), TempDirectoryName);
                    // Example: a record whose ResumableId prints as 17 maps to BodyPart_17.temp
                    // under the Temp folder of that root.
                    string resFileName = BodyPartString + resumable.ResumableId.ToString() + TempFileExtension;
                    string resFilePath = Path.Combine(tempDirPath, resFileName);
                    this._fileManager.DeleteFile(resFilePath);
                }
                catch (Exception e)
                {
                    // An exception for one record is only logged, and the loop goes on to the next
                    // record.
                    WebApiLogger.GetNLogger(callerInfo.userId).Warn(e, "Error occurred deleting resumable upload file.");
                }
            }
        }

        /// <summary>
        /// Gets the list of ResumableResult objects for the given UploadType & TenantId
        /// </summary>
        /// <param name="tenantId">TenantId</param>
        /// <param name="callerInfo">Information about the caller</param>
        /// <param name="fileType">FileType</param>
        /// <returns>Resumable Collection</returns>
        public async Task<List<ResumableResult>> GetResumableCollectionAsync(Guid tenantId, CallerUserInfo callerInfo, string fileType = null)
        {
            // The parse ignores case, and a null or unknown fileType leaves file at the enum's
            // default value, which is then passed to the repository.
            Enum.TryParse(fileType, true, out FileUploadsRepository.FileTypes file);

            List<ResumableResult> resumableCollection;
            try
            {
                resumableCollection = await _resumableUploadRepository.GetResumableResultCollectionAsync(
                    file, _fileUploadsRepository, tenantId);
            }
            catch (Exception e)
            {
                // Lookup errors become a null return, so callers must handle null as well as an
                // empty list.
                WebApiLogger.GetNLogger(callerInfo.userId).Warn(e, "Error occurred while try to getting resumable files");
                return null;
            }

            return resumableCollection;
        }

        public async Task DeleteTenantImages(Guid tenantId, CallerUserInfo callerInfo)
        {
            List<UsbrImageMetadata> usbrImages;
            try
            {
                // If the metadata cannot be read, nothing is deleted.
                usbrImages = await _usbrManagementRepository.GetImageMetadataAsync(tenantId);
            }
            catch (Exception e)
            {
                WebApiLogger.GetNLogger(callerInfo.userId).Warn(e, "Unexpected error trying to get Usbr Images metadata");
                return;
            }

            if (usbrImages == null)
            {
                return;
            }
            string fileStorageRootPath = await _fileUploadsRepository.GetFileStorageRootPath(FileUploadsRepository.FileTypes.Usbr);

            // delete all usbr images for this tenant.
            IEnumerable<string> usbrImagePathsToDelete = usbrImages.Select(usbrImage => Path.Combine(fileStorageRootPath, tenantId.ToString(), usbrImage.FileName));

            // Each path is root/tenantId/FileName, and the lazy Select is only evaluated as this
            // loop runs.
            foreach (string imagePath in usbrImagePathsToDelete)
            {
                try
                {
                    this._fileManager.DeleteFile(imagePath);
                }
                catch (IOException e)
                {
                    // Only IOException is caught per file, so any other exception type leaves the
                    // loop and the method.
                    WebApiLogger.GetNLogger(callerInfo.userId).Warn(e, "Unexpected error trying to delete the Usbr Image, file may be in use");
                    continue;
                }
            }

            // delete the tenant's directory.
            try
            {
                string tenantPath = Path.Combine(fileStorageRootPath, tenantId.ToString());
                // The recursive delete runs after the per-file loop and also removes whatever is
                // still left in the tenant's folder.
                this._fileManager.DeleteDirectory(tenantPath, true);
            }
            catch (IOException e)
            {
                WebApiLogger.GetNLogger(callerInfo.userId).Warn(e, "Unexpected error trying to delete the USBR file tenant directory");
                return;
            }
        }
    }
}
