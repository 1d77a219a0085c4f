/*
 * Removes a tenant's leftover files: the temporary parts of resumable uploads and the USBR image
 * files together with the tenant's image directory. Each method asks a repository for the records
 * first and then builds the file paths from the storage root for that file type. Failures are
 * logged as warnings through a logger that carries the caller's tenant and are otherwise
 * swallowed, so a partial cleanup does not stop the caller.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using MeshServersCommon.code.FileManagement;
using MeshWebCore.WebApi.Helpers;
using MeshWebCore.WebApi.Loggers;
using MeshWebCore.WebApi.Models.Repositories;

namespace MeshWebCore.WebApi.Models.Managers
{
    public class UsbrFileManager : IUsbrFileManager
    {
        /// <summary>
        /// Used together they give a resumable part's path as
        /// root/Temp/BodyPart_&lt;ResumableId&gt;.temp.
        /// </summary>
        public static readonly string TempDirectoryName = "Temp";
        public static readonly string BodyPartString = "BodyPart_";
        public static readonly string TempFileExtension = ".temp";

        private readonly IFileUploadsRepository _fileUploadsRepository;
        private readonly IFileSystemUtils _fileManager;
        private readonly IUsbrManagementRepository _usbrManagementRepository;
        private readonly IResumableUploadRepository _resumableUploadRepository;

        public UsbrFileManager(IFileUploadsRepository fileUploadsRepository, IFileSystemUtils fileManager, IUsbrManagementRepository usbrManagementRepository, IResumableUploadRepository resumableUploadRepository)
        {
            _fileUploadsRepository = fileUploadsRepository;
            _fileManager = fileManager;
            _usbrManagementRepository = usbrManagementRepository;
            _resumableUploadRepository = resumableUploadRepository;
        }

        //Delete the tenant specific resumable files
        public async Task DeleteResumablesByTenantIdAsync(Guid tenantId, CallerUserInfo callerInfo)
        {
            var resumableResults = await GetResumableCollectionAsync(tenantId, callerInfo);
            // A null result means the lookup failed and was already logged, so it is treated the
            // same as no resumables.
            if (resumableResults == null || resumableResults.Count == 0)
            {
                return;
            }

            // The file type is taken from the first result and used for every entry. This parse is
            // outside the try, so a value that is not a FileTypes name throws out of the method.
            var fileType = (FileUploadsRepository.FileTypes)Enum.Parse(typeof(FileUploadsRepository.FileTypes), resumableResults[0].FileType);

            foreach (var resumable in resumableResults)
            {
                try
                {
                    // The storage root is looked up again for each entry, inside the try, so a
                    // failed lookup skips only that file.
                    var fileStorageRootPath = await _fileUploadsRepository.GetFileStorageRootPath(fileType);
                    var resumableUploadPath = System.IO.Path.Combine(fileStorageRootPath, TempDirectoryName);
                    var resumableFileName = BodyPartString + resumable.ResumableId.ToString() + TempFileExtension;
                    var destinationFilePath = System.IO.Path.Combine(resumableUploadPath, resumableFileName);
                    _fileManager.DeleteFile(destinationFilePath);
                }
                catch (Exception e)
                {
                    WebApiLogger.GetNLogger(callerInfo.userId).Warn(e, "Error occurred deleting resumable upload file.");
                    continue;
                }
            }
        }

        //This method collects resumable file names and ids assiciated only with tenantid
        public async Task<System.Collections.Generic.List<ResumableResult>> GetResumableCollectionAsync(Guid tenantId, CallerUserInfo callerInfo, string fileType = null)
        {
            // fileType is parsed ignoring case. If it is null or not a FileTypes name, TryParse
            // fails and resumableType keeps the enum's default value, which is what gets queried.
            Enum.TryParse(fileType, true, out FileUploadsRepository.FileTypes resumableType);
            System.Collections.Generic.List<ResumableResult> resumableResults;
            try
            {
                resumableResults = await _resumableUploadRepository.GetResumableResultCollectionAsync(resumableType, _fileUploadsRepository, tenantId);
            }
            catch (Exception e)
            {
                WebApiLogger.GetNLogger(callerInfo.userId).Warn(e, "Error occurred while try to getting resumable files");
                // Returning null rather than an empty list lets callers tell that the lookup
                // failed.
                return null;
            }

            return resumableResults;
        }

        //Deletes USBR tenant directory and containing files.
        public async Task DeleteTenantImages(Guid tenantId, CallerUserInfo callerInfo)
        {
            System.Collections.Generic.List<UsbrImageMetadata> usbrImages;
            try
            {
                usbrImages = await _usbrManagementRepository.GetImageMetadataAsync(tenantId);
            }
            catch (Exception ex)
            {
                WebApiLogger.GetNLogger(callerInfo.userId).Warn(ex, "Unexpected error trying to get Usbr Images metadata");
                // If the metadata cannot be read, nothing is deleted, not even the directory.
                return;
            }

            if (usbrImages == null)
            {
                return;
            }

            var fileStorageRootPath = await _fileUploadsRepository.GetFileStorageRootPath(FileUploadsRepository.FileTypes.Usbr);

            // Each image is expected at root/<tenantId>/<FileName>.
            var imageFilePaths = usbrImages.Select(usbrImage => System.IO.Path.Combine(fileStorageRootPath, tenantId.ToString(), usbrImage.FileName));
            foreach (var imageFilePath in imageFilePaths)
            {
                try
                {
                    _fileManager.DeleteFile(imageFilePath);
                }
                catch (System.IO.IOException ex)
                {
                    WebApiLogger.GetNLogger(callerInfo.userId).Warn(ex, "Unexpected error trying to delete the Usbr Image, file may be in use");
                }
            }

            try
            {
                var tenantDir = System.IO.Path.Combine(fileStorageRootPath, tenantId.ToString());
                // Runs after the single files are deleted and removes the folder recursively, so
                // it also takes any file that was not listed in the metadata.
                _fileManager.DeleteDirectory(tenantDir, true);
            }
            catch (System.IO.IOException ex)
            {
                WebApiLogger.GetNLogger(callerInfo.userId).Warn(ex, "Unexpected error trying to delete the USBR file tenant directory");
            }
        }
    }
}
