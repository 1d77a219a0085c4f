/*
 * Cleans up a tenant's uploaded files on disk: resumable upload body parts in the temp folder, and
 * USBR images together with the tenant's image directory. Each path is built from the storage root
 * that the file uploads repository reports for a file type. The lists of files come from the
 * resumable upload repository and the USBR management repository. Deletion goes through the file
 * system utility. The failures each method catches are logged as warnings under the caller's user
 * id and not rethrown, so one bad file does not stop the rest of a loop.
 */
using MeshServersCommon.code.FileManagement;
using MeshWebCore.WebApi.Helpers;
using MeshWebCore.WebApi.Loggers;
using MeshWebCore.WebApi.V12.Models.Repositories;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using static MeshWebCore.WebApi.V12.Models.Repositories.FileUploadsRepository;
using MeshWebCore.WebApi.Models;

namespace MeshWebCore.WebApi.V12.Models.Managers
{
    public class UsbrFileManager : IUsbrFileManager
    {
        private readonly IFileUploadsRepository _fileUploadsRepository;
        private readonly IFileSystemUtils _fileManager;
        private readonly IUsbrManagementRepository _usbrManagementRepository;
        private readonly IResumableUploadRepository _resumableUploadRepository;

        /// <summary>
        /// Together these build a resumable part's path: &lt;storage
        /// root&gt;/Temp/BodyPart_&lt;resumableId&gt;.temp.
        /// </summary>
        public static readonly string TempDirectoryName = "Temp";
        public static readonly string BodyPartString = "BodyPart_";
        public static readonly string TempFileExtension = ".temp";

        public UsbrFileManager(
            IFileUploadsRepository fileUploadsRepository,
            IFileSystemUtils fileManager,
            IUsbrManagementRepository usbrManagementRepository,
            IResumableUploadRepository resumableUploadRepository)
        {
            _fileUploadsRepository = fileUploadsRepository;
            _fileManager = fileManager;
            _usbrManagementRepository = usbrManagementRepository;
            _resumableUploadRepository = resumableUploadRepository;
        }
        /// <summary>
        /// Returns without doing anything when the listing failed (null) or is empty. Otherwise it
        /// deletes each resumable's temp body-part file, logging and skipping any item whose
        /// deletion throws.
        /// </summary>
        public async Task DeleteResumablesByTenantIdAsync(Guid tenantId, CallerUserInfo callerInfo)
        {
            var resumables = await GetResumableCollectionAsync(tenantId, callerInfo);
            if (resumables == null || resumables.Count == 0)
            {
                return;
            }
            // The file type of the first resumable chooses the storage root used for every item.
            // Enum.Parse throws if the stored text is not a FileTypes name, and since this line is
            // outside the loop's try, that exception reaches the caller.
            FileTypes fileType = (FileTypes)Enum.Parse(typeof(FileTypes), resumables[0].FileType);
            foreach (var resumable in resumables)
            {
                try
                {
                    var path = Path.Combine(await _fileUploadsRepository.GetFileStorageRootPath(fileType), TempDirectoryName);
                    var fileName = BodyPartString + resumable.ResumableId.ToString() + TempFileExtension;
                    var resumableFile = Path.Combine(path, fileName);
                    _fileManager.DeleteFile(resumableFile);
                }
                catch (Exception ex)
                {
                    WebApiLogger.GetNLogger(callerInfo.userId)
                        .Warn(ex, "Error occurred deleting resumable upload file.");
                }
            }
        }

        /// <summary>
        /// Returns null, not an empty list, when the repository call throws, so callers have to
        /// check for null.
        /// </summary>
        public async Task<List<ResumableResult>> GetResumableCollectionAsync(Guid tenantId, CallerUserInfo callerInfo, string fileType = null)
        {
            // The parse result is ignored: a null or unrecognised fileType leaves type at the
            // enum's default value, and that value is what goes to the repository.
            Enum.TryParse(fileType, true, out FileTypes type);

            List<ResumableResult> list;
            try
            {
                list = await _resumableUploadRepository.GetResumableResultCollectionAsync(type, _fileUploadsRepository, tenantId);
            }
            catch (Exception ex)
            {
                WebApiLogger.GetNLogger(callerInfo.userId)
                    .Warn(ex, "Error occurred while try to getting resumable files");
                return null;
            }
            return list;
        }

        /// <summary>
        /// Deletes every image file listed in the tenant's metadata, then removes the tenant folder
        /// recursively. Only IOException is caught around the deletions, so any other exception
        /// from the file utility propagates to the caller.
        /// </summary>
        public async Task DeleteTenantImages(Guid tenantId, CallerUserInfo callerInfo)
        {
            List<UsbrImageMetadata> usbrImages;
            try
            {
                usbrImages = await _usbrManagementRepository.GetImageMetadataAsync(tenantId);
            }
            catch (Exception ex)
            {
                WebApiLogger.GetNLogger(callerInfo.userId)
                    .Warn(ex, "Unexpected error trying to get Usbr Images metadata");
                return;
            }
            // Null metadata returns early, which also leaves the tenant directory in place.
            if (usbrImages == null)
            {
                return;
            }
            string fileStorageRootPath = await _fileUploadsRepository.GetFileStorageRootPath(FileTypes.Usbr);

            // Each image path is <Usbr storage root>/<tenantId>/<FileName>.
            foreach (var usbrImagePath in usbrImages.Select(usbrImage => Path.Combine(fileStorageRootPath, tenantId.ToString(), usbrImage.FileName)))
            {
                try
                {
                    _fileManager.DeleteFile(usbrImagePath);
                }
                catch (IOException ex)
                {
                    WebApiLogger.GetNLogger(callerInfo.userId)
                    .Warn(ex, "Unexpected error trying to delete the Usbr Image, file may be in use");
                }
            }
            // The recursive directory delete runs after the loop whatever the per-file outcomes
            // were. It also removes files under the tenant folder that the metadata did not list.
            try
            {
                var tenantDir = Path.Combine(fileStorageRootPath, tenantId.ToString());
                _fileManager.DeleteDirectory(tenantDir, true);
            }
            catch (IOException ex)
            {
                WebApiLogger.GetNLogger(callerInfo.userId)
                    .Warn(ex, "Unexpected error trying to delete the USBR file tenant directory");
            }
        }
    }
}
