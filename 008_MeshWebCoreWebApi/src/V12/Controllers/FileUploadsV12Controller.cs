/*
 * Serves tenant file uploads under api/v12/fileUploads, behind role and scope filters. It reports
 * upload limits, accepts .iso or .img images in a single multipart request or in resumable chunks,
 * and registers each finished image through the USBR repository with an audit entry. Each upload
 * endpoint first streams the multipart body into a Temp folder under the storage root for the file
 * type. Only then does it validate name, description, size and capacity, deleting the saved part
 * when it rejects the request. A finished file is hashed, moved to root/tenantId/fileName and
 * registered. A resumable upload starts with a POST that records the declared total and keeps the
 * partial data as Temp/BodyPart_{id}.temp; PUT appends chunks until that file reaches the total,
 * and GET and DELETE rebuild the same path from the stored id.
 */
using MeshWebCore.WebApi.Filters;
using MeshWebCore.WebApi.Helpers;
using MeshWebCore.WebApi.Loggers;
using MeshWebCore.WebApi.V12.Models;
using MeshWebCore.WebApi.V12.Models.Repositories;
using MeshServersCommon.code.FileManagement;
using static MeshServersCommon.code.Globals;
using MeshServersCommon.code.Logging;
using static MeshServersCommon.MeshDatabase;
using MeshServersCommon.UserRoleSystem.Repositories;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using System.Web;
using System.Web.Http;
using System.Web.Http.Description;
using ResumableResult = MeshWebCore.WebApi.Models.ResumableResult;
using SingleRequestResult = MeshWebCore.WebApi.Models.SingleRequestResult;
using FileUploadsSettings = MeshWebCore.WebApi.Models.FileUploadsSettings;
using UsbrImageMetadata = MeshWebCore.WebApi.Models.UsbrImageMetadata;


namespace MeshWebCore.WebApi.V12.Controllers
{
    /// <summary>
    /// Every action shares this prefix; the resumable actions add "resumables" and an optional id
    /// segment, so a missing id reaches the action as null and is answered there with 400.
    /// </summary>
    [RouteMultiPrefix("api/v12/fileUploads")]
    public class FileUploadsV12Controller : ApiController
    {
        /// <summary>
        /// Injected collaborators. Disk access goes through _fileSystemUtils, storage roots and
        /// multipart parsing through _fileUploadsRepository, image registration through
        /// _usbrManagementRepository, and in-progress upload records through
        /// _resumableUploadRepository.
        /// </summary>
        private readonly ICallerInfoHelper _callerInfoHelper;
        private readonly IFileUploadsRepository _fileUploadsRepository;
        private readonly IFileSystemUtils _fileSystemUtils;
        private readonly IUsbrManagementRepository _usbrManagementRepository;
        private readonly IResumableUploadRepository _resumableUploadRepository;
        private readonly IEmaAuditLogger _emaAuditLogger;

        /// <summary>
        /// Taken once in the constructor and used as ExecutionStartTimeUtc in every audit entry, so
        /// the logged duration runs from controller construction to the moment each entry is built.
        /// </summary>
        private readonly DateTime _execTimeStartUtc;
        /// <summary>
        /// Inclusive limit, because the check rejects only when the length is greater: a
        /// 128-character name passes and a 129-character name fails with
        /// FILENAME_EXCEEDED_MAXLEN_400.
        /// </summary>
        public readonly int MaxFileNameLength = 128;
        /// <summary>
        /// Inclusive limit on the trimmed description: 256 characters pass and 257 give
        /// DESCRIPTION_EXCEEDED_MAXLEN_400.
        /// </summary>
        public readonly int MaxDescriptionLength = 256;
        /// <summary>
        /// Subfolder of a file type's storage root where multipart parts land and where partial
        /// resumable files are kept before they are moved to their final place.
        /// </summary>
        public static readonly string TempDirectoryName = "Temp";
        /// <summary>
        /// Prefix of the partial resumable file name. The PUT, GET and DELETE handlers rebuild the
        /// path as Temp/BodyPart_{resumableId}.temp, so the first-chunk handler must leave its file
        /// under exactly that name.
        /// </summary>
        public static readonly string BodyPartString = "BodyPart_";
        /// <summary>
        /// Appended to a first chunk's file name when the upload is incomplete. It marks the file
        /// as the accumulator that later chunks are appended to.
        /// </summary>
        public static readonly string TempFileExtension = ".temp";

        public FileUploadsV12Controller(ICallerInfoHelper callerInfoHelper, IFileUploadsRepository fileUploadsRepository, IFileSystemUtils fileSystemUtils, IUsbrManagementRepository usbrManagementRepository, IResumableUploadRepository resumableUploadRepository, IEmaAuditLogger emaAuditLogger)
        {
            _callerInfoHelper = callerInfoHelper;
            _fileUploadsRepository = fileUploadsRepository;
            _fileSystemUtils = fileSystemUtils;
            _usbrManagementRepository = usbrManagementRepository;
            _resumableUploadRepository = resumableUploadRepository;
            _emaAuditLogger = emaAuditLogger;

            // Set after the dependencies so that audit timing covers the whole request handling
            // that follows.
            _execTimeStartUtc = DateTime.UtcNow;
        }

        #region Settings
        /// <summary>
        /// GET settings for file uploads.
        /// </summary>
        /// <remarks>
        /// This function will return the details about the limitations, such as maximum allowed allocation and current used storage.
        /// </remarks>
        /// <param name="fileType">file type to get settings for. ("image"|"usbrimage")</param>
        /// <returns></returns> 
        [Obsolete]
        [Route("settings")]
        [HttpGet]
        [ResponseType(typeof(FileUploadsSettings))]
        [BuiltInRoleAuthorizationFilter(RolesRepository.RoleEnum.TenantAdministrator)]
        [ScopeAuthorizationFilter(CC_ScopeEnum.TenantManager)]
        public async Task<IHttpActionResult> GetSettings(string fileType = null)
        {
            // Caller Info
            CallerUserInfo callerInfo = _callerInfoHelper.GetCallerUserInfo(RequestContext.Principal.Identity);
            Guid tenantId = callerInfo.tenantId!.Value;

            // Validate fileType
            if (!Enum.TryParse(fileType, true, out FileUploadsRepository.FileTypes fileTypeAux)) // Request validation - enum
            {
                // fileType is parsed case-insensitively, so "image" and "USBRIMAGE" both match; a
                // null or unknown value stops here with 400 before any repository call.
                return BadRequest(ExtendedError.Create(ErrorCode.FILETYPE_NOT_SUPPORTED_400).ToString());
            }

            FileUploadsSettings fileSettings;
            try
            {
                // The repository computes the limits and current usage for this tenant and file
                // type; any exception is logged under the caller's user id and turned into a bare
                // 500.
                fileSettings = await _fileUploadsRepository.GetFileUploadsSettingsAsync(fileTypeAux, tenantId);
            } catch (Exception e)
            {
                WebApiLogger.GetNLogger(callerInfo.userId).Error(e, "Error retrieving file upload settings");
                return InternalServerError();
            }
            
            return Ok(fileSettings);
        }
        #endregion
        #region Single
        /// <summary>
        /// Post a single file upload request.
        /// </summary>
        /// <remarks>
        /// This function will upload the file to the designated folder then, register
        /// the file parameters in the database.
        /// </remarks>
        /// </summary>
        /// <param name="fileType">file type to get settings for. ("image"|"usbrimage")</param> 
        /// <returns></returns>
        [Obsolete]
        [Route("singleRequests")]
        [HttpPost]
        [ResponseType(typeof(SingleRequestResult))]
        [BuiltInRoleAuthorizationFilter(RolesRepository.RoleEnum.TenantAdministrator)]
        [ScopeAuthorizationFilter(CC_ScopeEnum.TenantManager)]
        public async Task<IHttpActionResult> PostSingleRequestAsync(string fileType = null)
        {
            #region Inital Validation
            // Validate fileType
            if (!Enum.TryParse(fileType, true, out FileUploadsRepository.FileTypes fileTypeAux)) // Request validation - enum
            {
                // The file type is checked before the body is read, so an unsupported type costs
                // no disk write.
                return BadRequest(ExtendedError.Create(ErrorCode.FILETYPE_NOT_SUPPORTED_400).ToString());
            }
            // Caller Info
            CallerUserInfo callerInfo = _callerInfoHelper.GetCallerUserInfo(RequestContext.Principal.Identity);
            // Check if request is formatted correctly
            if (!_fileUploadsRepository.IsMimeMultipartContent(Request))
            {
                // A non-multipart body is refused with 415, again before anything is written to
                // disk.
                return StatusCode(HttpStatusCode.UnsupportedMediaType);
            }
            #endregion
            #region Create Folder Destination
            // Get Storage Paths
            var (fileStorageRootPath, tempStoragePath, success) = await GetStoragePaths(fileTypeAux, callerInfo);
            // GetStoragePaths has already logged the cause, so only the status is returned here.
            if (!success)
            {
                return InternalServerError();
            }
            try
            {
                // The temp folder must exist before GetStream, because the multipart provider
                // writes each file part into it.
                EnsureDirectoryExists(tempStoragePath!);
            }
            catch (Exception e) 
            {
                WebApiLogger.GetNLogger(callerInfo.userId).Error(e, "Error occurred while ensuring directory exists: " + tempStoragePath);
                return InternalServerError();
            }
            #endregion
            #region Create ImageUpload
            // Create ImageUpload
            var (streamProviderWrapper, success2) = await GetStream(tempStoragePath!, callerInfo);
            // At this point the whole body has been read and any file parts are already saved on
            // disk under tempStoragePath.
            if (!success2)
            {
                return InternalServerError();
            }

            // Each entry describes one saved part: FileName is the name the client sent, and
            // LocalFileName is the path of the file on disk.
            var fileData = streamProviderWrapper!.FileDataWrapper;

            // Zero or several file parts give 400; in the several case the helper has already
            // deleted every saved part.
            if (!ValidateFileDataContainsOneFile(fileData.Count, callerInfo, fileData))
            {
                return BadRequest(ExtendedError.Create(ErrorCode.FILE_ONLY_ONE_PER_REQUEST_400).ToString());
            }
            // Exactly one part remains. Its client-supplied name becomes the stored name
            // unchanged, so every check below works on that name.
            var fileBodyPart = fileData.First();
            string? fileName = fileBodyPart.FileName;
            string localFilePath = fileBodyPart.LocalFileName;
            #endregion
            #region Validate Form Data
            // Validate USBR Parameters
            var description = GetFormDataValue(streamProviderWrapper, "description").Trim();
            // Missing form fields read as empty strings. enforceSecureBoot is true only for "true"
            // in any letter case; "1", "yes" or an absent field all give false.
            var enforceSecureBoot = string.Compare(GetFormDataValue(streamProviderWrapper, "enforceSecureBoot").ToLower(), "true") == 0;
            // The description is measured after Trim, so surrounding spaces do not count toward
            // the 256 limit.
            if (description.Length > MaxDescriptionLength)
            {
                _fileSystemUtils.TryDeleteFile(localFilePath);
                return BadRequest(ExtendedError.Create(ErrorCode.DESCRIPTION_EXCEEDED_MAXLEN_400).ToString());
            }
            if (!IsValidUsbrFileName(fileName!, localFilePath!, out ErrorCode errorCode)) // Request Validation - fileName (since file upload is simple, we can't modify the filename)
            {
                return BadRequest(ExtendedError.Create(errorCode).ToString());
            }
            // The name must be unused within this tenant; a clash returns 409 and removes the
            // saved part so the temp folder does not fill with rejected uploads.
            if (!await _usbrManagementRepository.IsFileNameUniquePerTenantAsync(callerInfo.tenantId!.Value, fileName!))
            {
                _fileSystemUtils.TryDeleteFile(localFilePath!);
                return ResponseMessage(Request.CreateErrorResponse(HttpStatusCode.Conflict, ExtendedError.Create(ErrorCode.FILENAME_ALREADY_EXISTS_OR_RESERVED_409).ToString()));
            }
            // Get File Size
            long fileSizeInBytes;
            try
            {
                // The size is read from the saved file, not from any client field, so it is the
                // actual number of bytes received.
                fileSizeInBytes = _fileSystemUtils.GetFileSize(localFilePath);
            } 
            catch (Exception e)
            {
                _fileSystemUtils.TryDeleteFile(localFilePath!);
                WebApiLogger.GetNLogger(callerInfo.userId).Error(e, "Error occurred while getting fileSize: " + localFilePath);
                return InternalServerError();
            }
            // Validate that there is enough space left
            var (errorCode2, isFileSizeLessThanRemainingStorageCapacity) = await IsFileSizeLessThanRemainingStorageCapacity(fileSizeInBytes, callerInfo, fileTypeAux);
            // A file exactly equal to the remaining capacity is accepted; one byte more is
            // rejected with FILE_SIZE_EXCEEDS_REMAINING_STORAGE_400.
            if (!isFileSizeLessThanRemainingStorageCapacity)
            {
                _fileSystemUtils.TryDeleteFile(localFilePath!);
                return BadRequest(ExtendedError.Create(errorCode2).ToString());
            }
            #endregion
            #region File Acceptance
            // Hash the file
            byte[] hash;
            try
            {
                // The hash is taken while the file is still in the temp folder, after every
                // validation has passed, so rejected uploads are never hashed.
                hash = _fileSystemUtils.ComputeFileHash(localFilePath);
            }
            catch (Exception e)
            {
                _fileSystemUtils.TryDeleteFile(localFilePath!);
                WebApiLogger.GetNLogger(callerInfo.userId).Error(e, "Error occurred while calculating hash of file: " + localFilePath);
                return InternalServerError();
            }
            // At this point the file has been accepted, now move from password protected folder
            string? completedFilePath = null;
            try
            {
                // The final location is root/tenantId/fileName. Since names are unique per tenant,
                // each registered image maps to one path.
                completedFilePath = Path.Combine(fileStorageRootPath!, callerInfo.tenantId.ToString()!, fileName!);
                _fileSystemUtils.MoveFile(localFilePath, completedFilePath); ;
            }
            catch (Exception e)
            {
                // If the move fails, the destination is removed so no partial copy is left where a
                // registered image would be.
                _fileSystemUtils.TryDeleteFile(completedFilePath!);
                WebApiLogger.GetNLogger(callerInfo.userId).Error(e, "Error occurred while moving the file into the final destination. Folder Path: " + fileStorageRootPath);
                return InternalServerError();
            }
            UsbrImageMetadata usbrImageMetadata;
            try
            {
                var usbrMetadata = new UsbrImageMetadata()
                {
                    FileBytes = fileSizeInBytes,
                    FileDescription = description,
                    FileHash = hash,
                    FileName = fileName!,
                    TenantId = callerInfo.tenantId!.Value,
                    EnforceSecureBoot = enforceSecureBoot,
                };
                // Registration stores size, description, hash, name, tenant and the secure-boot
                // flag, and returns the metadata whose UsbrImageId becomes the resource id.
                usbrImageMetadata = await _usbrManagementRepository.RegisterAsync(usbrMetadata);
            }
            catch (Exception e)
            {
                // Registration failed after the move, so the final file is deleted to keep disk
                // and database in step.
                _fileSystemUtils.TryDeleteFile(completedFilePath!);
                WebApiLogger.GetNLogger(callerInfo.userId).Error(e, "Error occurred while registering the file into the database");
                return InternalServerError();
            }
            string usbrImageId = usbrImageMetadata.UsbrImageId.ToString()!;
            // Builds the URI of the new image resource from the request and the id; the response
            // exposes it as ResourceUri.
            _fileUploadsRepository.TryCreateUsbrImageResourceUri(Request, usbrImageId, out string? resourceUri);
            var singleRequestResult = new SingleRequestResult()
            {
                ResourceUri = resourceUri
            };
            // Audit Log
            var callerInformation = _emaAuditLogger.GetHttpCallerInfo(Request);
            await _emaAuditLogger.LogAuditAsync(
                new EmaAuditLogEntry()
                {
                    Source = LogEventSource.WebApi,
                    Action = LogEventAction.FileUploadRegister,
                    TenantId = callerInfo.tenantId,
                    Uri = callerInformation.Uri,
                    ResourceId = usbrImageId,
                    ResourceType = LogResourceType.USBR_IMAGE,
                    ResourceName = fileName,
                    CallerId = callerInfo.userId,
                    CallerName = callerInfo.userName,
                    CallerIpAddress = callerInformation.CallerIPAddress,
                    CallerUserAgent = callerInformation.CallerUserAgent,
                    Event = $"User '{callerInfo.userName}' uploaded an image file.",
                    ExecutionStartTimeUtc = _execTimeStartUtc,
                    ExecutionEndTimeUtc = DateTime.UtcNow
                });
            // 201 Created carries only the resource URI. The audit entry is written before this
            // response, so an audit failure would surface as an error even though the image is
            // already registered.
            return ResponseMessage(Request.CreateResponse(HttpStatusCode.Created, singleRequestResult));
            #endregion
        }
        /// <summary>
        /// Returns true only for exactly one file part. For zero parts there is nothing on disk to
        /// clean up; for two or more, every saved part is deleted before returning false, and the
        /// caller answers 400 in both cases.
        /// </summary>
        private bool ValidateFileDataContainsOneFile(int fileDataCount, CallerUserInfo callerInfo, Collection<IMultipartFileDataWrapper> fileData)
        {
            if (fileDataCount == 0)
            {
                WebApiLogger.GetNLogger(callerInfo.userId).Debug($"Upload request has {fileDataCount} files instead of 1.");
                return false;
            }
            else if (fileDataCount > 1)
            {
                // All parts go, including the first, because the request is rejected as a whole.
                foreach (var file in fileData)
                {
                    _fileSystemUtils.TryDeleteFile(file.LocalFileName);
                }
                WebApiLogger.GetNLogger(callerInfo.userId).Debug($"Upload request has {fileDataCount} files instead of 1.");
                return false;
            }
            return true;
        }
        /// <summary>
        /// Checks run in a fixed order: allowed characters, then length, then extension. The first
        /// failure deletes the saved upload and reports its own error code, so the caller only maps
        /// errorCode to a 400.
        /// </summary>
        private bool IsValidUsbrFileName(string fileName, string localFilePath, out ErrorCode errorCode)
        {
            if (!_fileSystemUtils.IsFileNameValid(fileName))
            {
                _fileSystemUtils.TryDeleteFile(localFilePath!);
                errorCode = ErrorCode.FILENAME_INVALID_CHARS_400;
                return false;
            }
            if (fileName!.Length > MaxFileNameLength)
            {
                _fileSystemUtils.TryDeleteFile(localFilePath!);
                errorCode = ErrorCode.FILENAME_EXCEEDED_MAXLEN_400;
                return false;
            }

            // The extension test ignores case, so "disk.ISO" and "disk.img" pass, while
            // "disk.iso.txt" fails because only the end of the name is compared.
            bool isISO = fileName!.EndsWith(".iso", StringComparison.OrdinalIgnoreCase);
            bool isIMG = fileName!.EndsWith(".img", StringComparison.OrdinalIgnoreCase);
            if (!isISO && !isIMG)
            {
                _fileSystemUtils.TryDeleteFile(localFilePath!);
                errorCode = ErrorCode.FILETYPE_NOT_SUPPORTED_400;
                return false;
            }

            errorCode = ErrorCode.SUCCESS;
            return true;
        }
        /// <summary>
        /// The temp path is the storage root for the file type plus "Temp". On any exception the
        /// error is logged and success is false, and callers must not use the paths then, since
        /// either may still be null.
        /// </summary>
        private async Task<(string? fileStorageRootPath, string? tempStoragePath, bool success)> GetStoragePaths(FileUploadsRepository.FileTypes fileType, CallerUserInfo callerInfo)
        {
            string? fileStorageRootPath = null;
            string? tempStoragePath = null;
            bool success = true;
            try {
                fileStorageRootPath = await _fileUploadsRepository.GetFileStorageRootPath(fileType);
                // Path.Combine only joins strings; whether the folder exists is handled later by
                // EnsureDirectoryExists.
                tempStoragePath = Path.Combine(fileStorageRootPath, TempDirectoryName);
            } catch (Exception e) {
                WebApiLogger.GetNLogger(callerInfo.userId).Error(e, "Error occurred while defining the destination folder path based on the file extension");
                success = false;
            }
            return (fileStorageRootPath, tempStoragePath, success);
        }
        /// <summary>
        /// Parses the multipart body with a provider rooted at tempStoragePath, so each file part
        /// is written there as it is read. On failure the wrapper returned is null and success is
        /// false, which callers check before dereferencing.
        /// </summary>
        private async Task<(IMultipartFormDataStreamProviderWrapper? streamProviderWrapper, bool success)> GetStream(string tempStoragePath, CallerUserInfo callerInfo)
        {
            IMultipartFormDataStreamProviderWrapper? streamProviderWrapper = null;
            try
            {
                streamProviderWrapper = await _fileUploadsRepository.CreateMultipartFormDataStreamProviderWrapper(tempStoragePath, HttpContext.Current, Request);
            } 
            catch (Exception e)
            {
                WebApiLogger.GetNLogger(callerInfo.userId).Error(e, "Unexpected error occurred.");
                return (streamProviderWrapper, false);
            }
            return (streamProviderWrapper, true);
        }
        /// <summary>
        /// Compares a byte count with the tenant's remaining capacity for the file type. It returns
        /// SUCCESS and true when the size is less than or equal to the remaining bytes, otherwise
        /// the capacity error code and false.
        /// </summary>
        private async Task<(ErrorCode errorCode, bool isFileSizeLessThanRemainingStorageCapacity)> IsFileSizeLessThanRemainingStorageCapacity(long fileSizeInBytes, CallerUserInfo callerInfo, FileUploadsRepository.FileTypes fileType)
        {
            long remainingStorageCapacityBytes = await _fileUploadsRepository.GetRemainingStorageCapacityAsync(callerInfo.tenantId!.Value, fileType);
            // Example: with 1,000 bytes remaining, a 1,000-byte file passes and a 1,001-byte file
            // fails, because only strictly greater sizes are rejected.
            if (fileSizeInBytes > remainingStorageCapacityBytes)
            {
                return (ErrorCode.FILE_SIZE_EXCEEDS_REMAINING_STORAGE_400, false);
            }
            return (ErrorCode.SUCCESS, true);
        }
        /// <summary>
        /// Creates the folder only when it is missing, and only then sets it to inherit
        /// permissions; an existing folder keeps its permissions as they are.
        /// </summary>
        private void EnsureDirectoryExists(string directoryPath)
        {
            if (!_fileSystemUtils.DirectoryExists(directoryPath))
            {
                // Permissions are set right after creation, so a newly created temp folder
                // inherits from its parent before any file is written into it.
                _fileSystemUtils.CreateDirectory(directoryPath!);
                _fileSystemUtils.SetPermissionsToInherit(directoryPath!);
            }
        }
        
        /// <summary>
        /// Returns the first value posted under the given form key, or an empty string when the key
        /// is absent. This lets callers Trim or ToLower the result without a null check.
        /// </summary>
        private string GetFormDataValue(IMultipartFormDataStreamProviderWrapper streamProviderWrapper, string value) {
            if (streamProviderWrapper.FormData.GetValues(value) is null) { return string.Empty; }
            return streamProviderWrapper.FormData.GetValues(value)!.First();
        }
        #endregion
        #region Resumable
        /// <summary>
        /// Post a resumable first chunk upload request.
        /// </summary>
        /// <remarks>
        /// This function will upload the the chunk and, if enough, register it in the database.
        /// </remarks>
        /// </summary>
        /// <param name="fileType">file type to get settings for. ("image"|"usbrimage")</param> 
        /// <returns></returns>
        [Obsolete]
        [Route("resumables")]
        [HttpPost]
        [ResponseType(typeof(ResumableResult))]
        [BuiltInRoleAuthorizationFilter(RolesRepository.RoleEnum.TenantAdministrator)]
        [ScopeAuthorizationFilter(CC_ScopeEnum.TenantManager)]
        public async Task<IHttpActionResult> PostResumableFirstRequestAsync(string fileType = null)
        {
            #region Inital Validation
            // Validate fileType
            if (!Enum.TryParse(fileType, true, out FileUploadsRepository.FileTypes fileTypeAux)) // Request validation - enum
            {
                // The same case-insensitive file type check as the single upload; the parsed type
                // is later stored with the resumable record, so later chunks can find the same
                // storage root.
                return BadRequest(ExtendedError.Create(ErrorCode.FILETYPE_NOT_SUPPORTED_400).ToString());
            }
            // Caller Info
            CallerUserInfo callerInfo = _callerInfoHelper.GetCallerUserInfo(RequestContext.Principal.Identity);
            // Check if request is formatted correctly
            if (!_fileUploadsRepository.IsMimeMultipartContent(Request))
            {
                return StatusCode(HttpStatusCode.UnsupportedMediaType);
            }
            #endregion
            #region Create Folder Destination
            // The paths are declared outside the inner block so the tuple names can be reused
            // without clashing with the later success2 variable.
            string? fileStorageRootPath;
            string? tempStoragePath;
            {
                var (fileStorageRootPathAux, tempStoragePathAux, success) = await GetStoragePaths(fileTypeAux, callerInfo);
                if (!success)
                {
                    return InternalServerError();
                }
                fileStorageRootPath = fileStorageRootPathAux;
                tempStoragePath = tempStoragePathAux;
            }
            try
            {
                // The temp folder must exist before the first chunk is streamed into it; later PUT
                // chunks are also written to this folder.
                EnsureDirectoryExists(tempStoragePath!);
            }
            catch (Exception e)
            {
                WebApiLogger.GetNLogger(callerInfo.userId).Error(e, "Error occurred while ensuring directory exists: " + tempStoragePath);
                return InternalServerError();
            }
            #endregion
            # region Create Chunk
            // Reads the multipart body; the first chunk is saved as a file in the temp folder, and
            // its file name later yields the resumable id.
            var (streamProviderWrapper, success2) = await GetStream(tempStoragePath!, callerInfo);
            if (!success2)
            {
                return InternalServerError();
            }

            var fileData = streamProviderWrapper!.FileDataWrapper;

            if (!ValidateFileDataContainsOneFile(fileData.Count, callerInfo, fileData))
            {
                return BadRequest(ExtendedError.Create(ErrorCode.FILE_ONLY_ONE_PER_REQUEST_400).ToString());
            }

            // Only one file part is allowed per chunk request, enforced just above.
            var file = fileData.First()!;
            string localFilePath = file.LocalFileName!;

            // The form fields carry the upload's metadata: fileName, total fileSize, description
            // and enforceSecureBoot.
            NameValueCollection? formData = streamProviderWrapper.FormData;

            // Get FileName
            string? fileName = formData!.GetValues("fileName")?.First();
            // Unlike the single upload, the stored name comes from the "fileName" form field,
            // trimmed, not from the part's own file name.
            fileName = fileName?.Trim();

            // Validate USBR Parameters
            if (!IsValidUsbrFileName(fileName!, localFilePath!, out ErrorCode errorCode)) // Request Validation - fileName (since file upload is simple, we can't modify the filename)
            {
                return BadRequest(ExtendedError.Create(errorCode).ToString());
            }
            // fileSize is the declared total of the whole upload and must parse as a positive
            // long: "0", "-5", "abc" or an absent field all give
            // RESUMABLE_FILE_SIZE_REQUESTED_INVALID_400 after the chunk is deleted.
            if (!long.TryParse(formData!.GetValues("fileSize")?.FirstOrDefault(), out long fileSize) || fileSize <= 0) // Request Validation - fileSize
            {
                _fileSystemUtils.TryDeleteFile(localFilePath);
                return BadRequest(ExtendedError.Create(ErrorCode.RESUMABLE_FILE_SIZE_REQUESTED_INVALID_400).ToString());
            }
            var description = GetFormDataValue(streamProviderWrapper, "description").Trim();
            var enforceSecureBoot = string.Compare(GetFormDataValue(streamProviderWrapper, "enforceSecureBoot").ToLower(), "true") == 0;
            if (description.Length > MaxDescriptionLength)
            {
                _fileSystemUtils.TryDeleteFile(localFilePath);
                return BadRequest(ExtendedError.Create(ErrorCode.DESCRIPTION_EXCEEDED_MAXLEN_400).ToString());
            }
            // Capacity is checked against the declared total, not the first chunk, so an upload
            // that could never fit is refused before any chunk is recorded.
            var (errorCode2, isFileSizeLessThanRemainingStorageCapacity) = await IsFileSizeLessThanRemainingStorageCapacity(fileSize, callerInfo, fileTypeAux);
            if (!isFileSizeLessThanRemainingStorageCapacity)
            {
                _fileSystemUtils.TryDeleteFile(localFilePath);
                return BadRequest(ExtendedError.Create(errorCode2).ToString());
            }
            // Name uniqueness is checked once, here; later chunks take the name from the stored
            // record.
            if (!await _usbrManagementRepository.IsFileNameUniquePerTenantAsync(callerInfo.tenantId!.Value, fileName!))
            {
                _fileSystemUtils.TryDeleteFile(localFilePath);
                return ResponseMessage(Request.CreateErrorResponse(HttpStatusCode.Conflict, ExtendedError.Create(ErrorCode.FILENAME_ALREADY_EXISTS_OR_RESERVED_409).ToString()));
            }

            // Record new resumable upload transaction in database.
            Guid resumableId = Guid.Empty;
            // The resumable id is the part after the last underscore in the saved file's name.
            // Later requests rebuild Temp/BodyPart_{id}.temp from it, so a name that does not end
            // in a GUID aborts with 500 after the chunk is deleted.
            if (!Guid.TryParse(Path.GetFileName(localFilePath).Split('_').Last(), out resumableId))
            {
                _fileSystemUtils.TryDeleteFile(localFilePath);
                WebApiLogger.GetNLogger(callerInfo.userId).Error("Error occurred trying to get guid from uploaded file: " + localFilePath);
                return InternalServerError();
            }

            long chunkSize = 0;
            try {
                // The chunk size is the number of bytes actually saved, which decides below
                // whether the upload is over, complete or partial.
                chunkSize = _fileSystemUtils.GetFileSize(localFilePath);
            } catch (Exception e) {
                _fileSystemUtils.TryDeleteFile(localFilePath);
                WebApiLogger.GetNLogger(callerInfo.userId).Error(e, "Error occurred while getting the filesize of the uploaded chunk");
                return InternalServerError();
            }
            // A first chunk larger than the declared total is inconsistent and is refused with
            // CHUNK_UPLOAD_INVALID_400.
            if (chunkSize > fileSize)
            {
                _fileSystemUtils.TryDeleteFile(localFilePath);
                return BadRequest(ExtendedError.Create(ErrorCode.CHUNK_UPLOAD_INVALID_400).ToString());
            }
            // When the first chunk already holds the whole file, the upload finishes here exactly
            // like a single upload, and no resumable record is created.
            if (chunkSize == fileSize) // it's single

            {
                // Hash the file
                byte[]? hash = null;
                try {
                    hash = _fileSystemUtils.ComputeFileHash(localFilePath);
                } catch (Exception e) {
                    _fileSystemUtils.TryDeleteFile(localFilePath);
                    WebApiLogger.GetNLogger(callerInfo.userId).Error(e, "Error occured computing file hash.");
                    return InternalServerError();
                }
                // At this point the file has been accepted, now move from password protected folder
                string? completedFilePath = null;
                try
                {
                    // Example: root "R", tenant T and name "a.iso" give R/T/a.iso, the same layout
                    // the single and PUT paths use.
                    completedFilePath = Path.Combine(fileStorageRootPath!, callerInfo.tenantId.ToString()!, fileName ?? string.Empty);
                    _fileSystemUtils.MoveFile(localFilePath, completedFilePath);
                }
                catch (Exception e)
                {
                    _fileSystemUtils.TryDeleteFile(completedFilePath!);
                    WebApiLogger.GetNLogger(callerInfo.userId).Error(e, "Error occurred while moving the file into the final destination. Folder Path: " + fileStorageRootPath);
                    return InternalServerError();
                }

                UsbrImageMetadata usbrImageMetadata;
                try
                {
                    // FileBytes uses the declared fileSize, which equals chunkSize in this branch.
                    var usbrMetadata = new UsbrImageMetadata()
                    {
                        FileBytes = fileSize,
                        FileDescription = description,
                        FileHash = hash!,
                        FileName = fileName!,
                        TenantId = callerInfo.tenantId!.Value,
                        EnforceSecureBoot = enforceSecureBoot,
                    };
                    usbrImageMetadata = await _usbrManagementRepository.RegisterAsync(usbrMetadata);
                } catch (Exception e) {
                    _fileSystemUtils.TryDeleteFile(completedFilePath!);
                    WebApiLogger.GetNLogger(callerInfo.userId).Error(e, "Error occurred while registering the file into the database");
                    return InternalServerError();
                }

                string usbrImageId = usbrImageMetadata.UsbrImageId.ToString()!;
                _fileUploadsRepository.TryCreateUsbrImageResourceUri(Request, usbrImageId, out string? resourceUri);
                // A finished upload has no resumable state, so only ResourceUri and
                // EnforceSecureBoot are filled; the id, sizes and expiration stay null.
                var resumableResult = new ResumableResult() { ResumableId = null, UploadedBytes = null, FileType = null, FileName = null, FileSize = null, Expiration = null, ResourceUri = resourceUri, EnforceSecureBoot = enforceSecureBoot };
                var callerInformation = _emaAuditLogger.GetHttpCallerInfo(Request);
                await _emaAuditLogger.LogAuditAsync(
                    new EmaAuditLogEntry()
                    {
                        Source = LogEventSource.WebApi,
                        Action = LogEventAction.FileUploadRegister,
                        TenantId = callerInfo.tenantId,
                        Uri = callerInformation.Uri,
                        ResourceId = usbrImageId,
                        ResourceType = LogResourceType.USBR_IMAGE,
                        ResourceName = resumableResult.FileName,
                        CallerId = callerInfo.userId,
                        CallerName = callerInfo.userName,
                        CallerIpAddress = callerInformation.CallerIPAddress,
                        CallerUserAgent = callerInformation.CallerUserAgent,
                        Event = $"User '{callerInfo.userName}' uploaded an image file.",
                        ExecutionStartTimeUtc = _execTimeStartUtc,
                        ExecutionEndTimeUtc = DateTime.UtcNow
                    });

                // CREATED
                return ResponseMessage(Request.CreateResponse(HttpStatusCode.Created, resumableResult));
            }
            else
            {
                // Change File Name
                string? completedFilePath = null;
                try {
                    // The .temp suffix turns the saved chunk into BodyPart_{id}.temp, the
                    // accumulator that PUT, GET and DELETE look for under the same id.
                    completedFilePath = localFilePath + TempFileExtension;
                    _fileSystemUtils.MoveFile(localFilePath, completedFilePath);
                } catch (Exception e) {
                    _fileSystemUtils.TryDeleteFile(completedFilePath!);
                    WebApiLogger.GetNLogger(callerInfo.userId).Error(e, "Error occurred while renaming the chunk with suffix .temp");
                    return InternalServerError();
                }

                ResumableResult resumableResult;
                // The record holds the name, type, description, declared total, first chunk size,
                // uploader, tenant and secure-boot flag. Afterwards UploadedBytes is set to the
                // first chunk's size, so the client sees how many bytes to skip; if recording
                // fails, the .temp file is deleted so no file is left without a record.
                try {
                    // Commit
                    resumableResult = await _resumableUploadRepository.RecordFirstChunk(
                        new FirstChunkMetadata()
                        {
                            ResumableId = resumableId,
                            FileName = fileName,
                            FileType = fileTypeAux,
                            Description = description,
                            FileSize = fileSize,
                            ChunkSize = chunkSize,
                            UploadedBy = callerInfo.userId,
                            TenantId = callerInfo.tenantId!.Value,
                            EnforceSecureBoot = enforceSecureBoot,
                        }, callerInfo.tenantId!.Value);
                    // Set Uploaded Bytes
                    resumableResult.UploadedBytes = chunkSize;
                } catch (Exception e) {
                    _fileSystemUtils.TryDeleteFile(completedFilePath!);
                    WebApiLogger.GetNLogger(callerInfo.userId).Error(e, "Error occurred while saving the Upload details into the database.");
                    return InternalServerError();
                }

                // The audit entry records the start of a resumable upload under its id. The 202
                // Accepted that follows tells the client more chunks are expected.
                var callerInformation = _emaAuditLogger.GetHttpCallerInfo(Request);
                await _emaAuditLogger.LogAuditAsync(
                    new EmaAuditLogEntry()
                    {
                        Source = LogEventSource.WebApi,
                        Action = LogEventAction.ResumableUploadCreate,
                        TenantId = callerInfo.tenantId,
                        Uri = callerInformation.Uri,
                        ResourceId = resumableResult.ResumableId.ToString(),
                        ResourceType = LogResourceType.TENANT,
                        ResourceName = resumableResult.FileName, // USBR file name
                        CallerId = callerInfo.userId,
                        CallerName = callerInfo.userName,
                        CallerIpAddress = callerInformation.CallerIPAddress,
                        CallerUserAgent = callerInformation.CallerUserAgent,
                        Event = $"User '{callerInfo.userName}' started a resumable upload.",
                        ExecutionStartTimeUtc = _execTimeStartUtc,
                        ExecutionEndTimeUtc = DateTime.UtcNow
                    });

                // ACCEPTED
                return ResponseMessage(Request.CreateResponse(HttpStatusCode.Accepted, resumableResult));
            }

            #endregion
        }
        /// <summary>
        /// Put a resumable subsequent chunk upload request.
        /// </summary>
        /// <remarks>
        /// This function will upload the the chunk and, if complete, register it in the database.
        /// </remarks>
        /// </summary>
        /// <param name="resumableId"></param> 
        /// <returns></returns>
        [Obsolete]
        [Route("resumables/{resumableId?}")]
        [HttpPut]
        [ResponseType(typeof(ResumableResult))]
        [BuiltInRoleAuthorizationFilter(RolesRepository.RoleEnum.TenantAdministrator)]
        [ScopeAuthorizationFilter(CC_ScopeEnum.TenantManager)]
        public async Task<IHttpActionResult> PutResumableSubsequentRequestAsync(string resumableId = null)
        {
            // An empty or missing id is a bad request, while a non-GUID id is answered as not
            // found, matching the GET and DELETE actions.
            if (string.IsNullOrEmpty(resumableId))
            {
                return BadRequest(ExtendedError.Create(ErrorCode.RESUMABLE_ID_INVALID_400).ToString());
            }
            if (!Guid.TryParse(resumableId, out Guid resumableIdGuid))
            {
                return NotFound();
            }

            // Get Caller Info
            CallerUserInfo callerInfo = _callerInfoHelper.GetCallerUserInfo(RequestContext.Principal.Identity);

            // Query To See if there's a db stub related to the subsequent chunk
            ResumableResult? resumableResult;
            try
            {
                // The lookup is scoped by tenant, and the TenantId is compared again below, so a
                // record of another tenant is reported as 404 rather than revealing that it
                // exists.
                resumableResult = await _resumableUploadRepository.GetResumableResultByIdAsync(resumableIdGuid, callerInfo.tenantId!.Value);
            } catch (Exception e)
            {
                WebApiLogger.GetNLogger(callerInfo.userId).Error(e, "Error occured while getting resumable result by Id.");
                return InternalServerError();
            }

            if (resumableResult is null)
            {
                return NotFound();
            }
            if (resumableResult.TenantId != callerInfo.tenantId!.Value)
            {
                return NotFound();
            }

            // Check if request is formatted correctly
            if (!_fileUploadsRepository.IsMimeMultipartContent(Request))
            {
                // The MIME check comes after the record lookup, so an unknown id gives 404 even
                // for a malformed body.
                return StatusCode(HttpStatusCode.UnsupportedMediaType);
            }

            // Get Destination Path from resumableResult (in the DB we know it) 
            if (!Enum.TryParse(resumableResult.FileType, out FileUploadsRepository.FileTypes fileTypeEnum))
            {
                // The stored FileType must parse back to the enum with case-sensitive parsing; a
                // value that does not gives 500 because the storage root cannot be chosen.
                WebApiLogger.GetNLogger(callerInfo.userId).Error($"Unexpected error occurred converting {resumableResult.FileType} to FileTypes enum");
                return InternalServerError();
            }

            string? fileStorageRootPath;
            string? tempStoragePath;
            {
                // The storage root is derived from the stored type, so every chunk lands in the
                // same Temp folder as the first.
                var (fileStorageRootPathAux, tempStoragePathAux, success) = await GetStoragePaths(fileTypeEnum, callerInfo);
                if (!success)
                {
                    return InternalServerError();
                }
                fileStorageRootPath = fileStorageRootPathAux;
                tempStoragePath = tempStoragePathAux;
            }

            // Build path to find temp file
            string tempFilePath = Path.Combine(tempStoragePath!, $"{BodyPartString}{resumableIdGuid}{TempFileExtension}");

            // Check if expired
            if (resumableResult.Expiration < DateTime.UtcNow)
            {
                // An expired upload is removed on this request: the record first, then the .temp
                // file, and the client gets 404 as if it never existed. A cleanup failure still
                // tries to remove the file and returns 500.
                try
                {
                    _resumableUploadRepository.DeleteResumableByIdAsync(resumableIdGuid);
                    _fileSystemUtils.DeleteFile(tempFilePath);
                    return NotFound();
                }
                catch (Exception e)
                {
                    _fileSystemUtils.TryDeleteFile(tempFilePath);
                    WebApiLogger.GetNLogger(callerInfo.userId).Error(e, "Error occurred while cleaning up expired resumable upload " + resumableId + ".");
                    return InternalServerError();
                }
            }

            // Create ImageUpload
            var (streamProviderWrapper, success2) = await GetStream(tempStoragePath!, callerInfo);
            // The new chunk is streamed into the temp folder as a separate file next to the
            // accumulator; it is appended to the accumulator only after the size checks below.
            if (!success2)
            {
                return InternalServerError();
            }
            #region Validating
            var fileData = streamProviderWrapper!.FileDataWrapper;
            // Only one file part per chunk is allowed.
            if (!ValidateFileDataContainsOneFile(fileData.Count, callerInfo, fileData))
            {
                return BadRequest(ExtendedError.Create(ErrorCode.FILE_ONLY_ONE_PER_REQUEST_400).ToString());
            }
            var fileBodyPart = fileData.First();
            string localFilePath = fileBodyPart.LocalFileName!;
            // Get File Size
            long chunkSize = 0;
            try
            {
                // Size of the incoming chunk as saved on disk.
                chunkSize = _fileSystemUtils.GetFileSize(localFilePath);
            }
            catch (Exception e)
            {
                _fileSystemUtils.TryDeleteFile(localFilePath);
                WebApiLogger.GetNLogger(callerInfo.userId).Error(e, "Error occurred while reading the file size of " + localFilePath);
                return InternalServerError();
            }
            // Get File Size of temp file
            long tempFileSize = 0;
            try
            {
                // Size of the data accumulated so far. If the .temp file cannot be read, the new
                // chunk is discarded and 500 returned.
                tempFileSize = _fileSystemUtils.GetFileSize(tempFilePath);
            }
            catch (Exception e)
            {
                _fileSystemUtils.TryDeleteFile(localFilePath);
                WebApiLogger.GetNLogger(callerInfo.userId).Error(e, "Error occurred while getting size of " + tempFilePath);
                return InternalServerError();
            }

            // Check if this new chunk bricks the final size
            var sizeFromAppendingChunkToTempFile = chunkSize + tempFileSize;
            // Example with a declared total of 10 bytes and 4 already stored: a 3-byte chunk gives
            // 7 and is appended, a 6-byte chunk gives 10 and completes, a 7-byte chunk gives 11
            // and is refused with CHUNK_UPLOAD_INVALID_400 and deleted.
            if (sizeFromAppendingChunkToTempFile > resumableResult.FileSize)
            {
                _fileSystemUtils.TryDeleteFile(localFilePath);
                return BadRequest(ExtendedError.Create(ErrorCode.CHUNK_UPLOAD_INVALID_400).ToString());
            }
            #endregion
            // Complete File Upload
            if (sizeFromAppendingChunkToTempFile == resumableResult.FileSize)
            {
                // Save final file
                string completedFilePath = Path.Combine(fileStorageRootPath!, callerInfo.tenantId.ToString()!, resumableResult.FileName!);

                // This chunk makes the accumulated size equal the declared total; the name and
                // total were checked against uniqueness and capacity when the first chunk was
                // recorded.
                try
                {
                    // The chunk is appended onto the .temp file, after which the .temp file holds
                    // the complete upload.
                    await _fileSystemUtils.AppendFile(localFilePath, tempFilePath);
                }
                catch (Exception e)
                {
                    _fileSystemUtils.TryDeleteFile(localFilePath);
                    WebApiLogger.GetNLogger(callerInfo.userId).Error(e, "Unexpected error occurred, while appending the file.");
                    return InternalServerError();
                }
                // Delete temp file from disk and database
                _fileSystemUtils.TryDeleteFile(localFilePath);
                // The chunk file is no longer needed once appended, so it is removed before the
                // completed file is moved.
                try
                {
                    // Moves the completed .temp file to root/tenantId/fileName using the name
                    // stored with the record.
                    _fileSystemUtils.MoveFile(tempFilePath, completedFilePath);
                } 
                catch (Exception e)
                {
                    // On a failed move both the partial data and the record are removed, so the
                    // upload must be restarted from its first chunk.
                    _fileSystemUtils.TryDeleteFile(tempFilePath);
                    _resumableUploadRepository.DeleteResumableByIdAsync(resumableIdGuid);
                    WebApiLogger.GetNLogger(callerInfo.userId).Error(e, "Unexpected error occurred while moving file.");
                    return InternalServerError();
                }

                // Hash the file
                byte[] hash;
                try
                {
                    // Hashing happens after the move, on the final file; a failure deletes the
                    // final file and the record.
                    hash = _fileSystemUtils.ComputeFileHash(completedFilePath);
                } 
                catch (Exception e)
                {
                    _fileSystemUtils.TryDeleteFile(completedFilePath);
                    _resumableUploadRepository.DeleteResumableByIdAsync(resumableIdGuid);
                    WebApiLogger.GetNLogger(callerInfo.userId).Error(e, "Unexpected error occurred, while computing file hash.");
                    return InternalServerError();
                }

                // Register in db
                UsbrImageMetadata usbrImageMetadata;
                try
                {
                    // Every field except the hash comes from the stored record, so the metadata
                    // matches what was declared with the first chunk.
                    var usbrMetadata = new UsbrImageMetadata()
                    {
                        FileBytes = resumableResult.FileSize!.Value,
                        FileDescription = resumableResult.Description,
                        FileHash = hash,
                        FileName = resumableResult.FileName!,
                        TenantId = callerInfo.tenantId!.Value,
                        EnforceSecureBoot = resumableResult.EnforceSecureBoot
                    };
                    usbrImageMetadata = await _usbrManagementRepository.RegisterAsync(usbrMetadata);
                }
                catch (Exception e)
                {
                    _fileSystemUtils.TryDeleteFile(completedFilePath);
                    WebApiLogger.GetNLogger(callerInfo.userId).Error(e, "Error occurred while registering the file into the database");
                    return InternalServerError();
                }
                // The resumable record is removed after the image is registered. A failed move or
                // hash removes it with the file; a failed registration leaves it in place.
                _resumableUploadRepository.DeleteResumableByIdAsync(resumableIdGuid);

                string usbrImageId = usbrImageMetadata.UsbrImageId.ToString()!;
                _fileUploadsRepository.TryCreateUsbrImageResourceUri(Request, usbrImageId, out string? resourceUri);
                // The finished upload has no resumable state left, so the response carries only
                // the resource URI and the secure-boot flag, with 201 Created.
                var resumableStatus = new ResumableResult() { ResumableId = null, FileName = null, FileType = null, UploadedBytes = null, FileSize = null, Expiration = null, Created = null, ResourceUri = resourceUri, EnforceSecureBoot = resumableResult.EnforceSecureBoot };

                var callerInformation = _emaAuditLogger.GetHttpCallerInfo(Request);
                await _emaAuditLogger.LogAuditAsync(
                    new EmaAuditLogEntry()
                    {
                        Source = LogEventSource.WebApi,
                        Action = LogEventAction.FileUploadRegister,
                        TenantId = callerInfo.tenantId,
                        Uri = callerInformation.Uri,
                        ResourceId = usbrImageId,
                        ResourceType = LogResourceType.USBR_IMAGE,
                        ResourceName = resumableResult.FileName,
                        CallerId = callerInfo.userId,
                        CallerName = callerInfo.userName,
                        CallerIpAddress = callerInformation.CallerIPAddress,
                        CallerUserAgent = callerInformation.CallerUserAgent,
                        Event = $"User '{callerInfo.userName}' uploaded an image file.",
                        ExecutionStartTimeUtc = _execTimeStartUtc,
                        ExecutionEndTimeUtc = DateTime.UtcNow
                    });
                // CREATED
                return ResponseMessage(Request.CreateResponse(HttpStatusCode.Created, resumableStatus));
            }

            // SAVE IT
            try
            {
                // A partial chunk is appended to the .temp file; on failure only the chunk is
                // deleted, leaving the accumulated data and record as they were so the client can
                // retry this chunk.
                await _fileSystemUtils.AppendFile(localFilePath, tempFilePath);
            } catch (Exception e)
            {
                _fileSystemUtils.TryDeleteFile(localFilePath);
                WebApiLogger.GetNLogger(callerInfo.userId).Error(e, "Error occurred while appending the chunk.");
                return InternalServerError();
            }
            // The chunk file is removed once its bytes are in the accumulator.
            _fileSystemUtils.TryDeleteFile(localFilePath);

            // UploadedBytes is the new accumulated size, computed as chunk plus previous size,
            // which tells the client the offset of its next chunk; the record itself is not
            // updated here.
            var resumableInfo = new ResumableResult()
            {
                FileName = resumableResult.FileName,
                FileType = resumableResult.FileType,
                ResumableId = resumableIdGuid,
                UploadedBytes = sizeFromAppendingChunkToTempFile,
                FileSize = resumableResult.FileSize,
                Expiration = resumableResult.Expiration,
                Description = resumableResult.Description,
                ResourceUri = null,
                EnforceSecureBoot = resumableResult.EnforceSecureBoot
            };

            // Each appended chunk is audited separately before the 202 Accepted response.
            var callerInformation2 = _emaAuditLogger.GetHttpCallerInfo(Request);
            await _emaAuditLogger.LogAuditAsync(
                new EmaAuditLogEntry()
                {
                    Source = LogEventSource.WebApi,
                    Action = LogEventAction.ResumableUploadAppend,
                    TenantId = callerInfo.tenantId,
                    Uri = callerInformation2.Uri,
                    ResourceId = resumableResult.ResumableId.ToString(),
                    ResourceType = LogResourceType.TENANT,
                    ResourceName = resumableResult.FileName, // USBR file name
                    CallerId = callerInfo.userId,
                    CallerName = callerInfo.userName,
                    CallerIpAddress = callerInformation2.CallerIPAddress,
                    CallerUserAgent = callerInformation2.CallerUserAgent,
                    Event = $"User '{callerInfo.userName}' uploaded a resumable upload chunk.",
                    ExecutionStartTimeUtc = _execTimeStartUtc,
                    ExecutionEndTimeUtc = DateTime.UtcNow
                });

            // ACCEPTED
            return ResponseMessage(Request.CreateResponse(HttpStatusCode.Accepted, resumableInfo));
        }
        /// <summary>
        /// GET recorded Resumable Result from the given ID.
        /// </summary>
        /// <remarks>
        /// This function will return the recorded Resumable Result from the given ID.
        /// </remarks>
        /// <param name="resumableId"></param> 
        /// <returns></returns>
        [Obsolete]
        [Route("resumables/{resumableId?}")]
        [HttpGet]
        [ResponseType(typeof(ResumableResult))]
        [BuiltInRoleAuthorizationFilter(RolesRepository.RoleEnum.TenantAdministrator)]
        [ScopeAuthorizationFilter(CC_ScopeEnum.TenantManager)]
        public async Task<IHttpActionResult> GetResumableByIdAsync(string resumableId = null)
        {
            // Same id handling as PUT: missing gives 400, malformed gives 404.
            if (string.IsNullOrEmpty(resumableId))
            {
                return BadRequest(ExtendedError.Create(ErrorCode.RESUMABLE_ID_INVALID_400).ToString());
            }
            if (!Guid.TryParse(resumableId, out Guid resumableIdGuid))
            {
                return NotFound();
            }
            CallerUserInfo callerInfo = _callerInfoHelper.GetCallerUserInfo(RequestContext.Principal.Identity);
            ResumableResult? resumableResult;
            try
            {
                // Tenant-scoped lookup plus the explicit TenantId check hide other tenants'
                // uploads behind 404.
                resumableResult = await _resumableUploadRepository.GetResumableResultByIdAsync(resumableIdGuid, callerInfo.tenantId!.Value);
            } catch (Exception e)
            {
                WebApiLogger.GetNLogger(callerInfo.userId).Error(e, "Unexpected error occurred.");
                return InternalServerError();
            }
            if (resumableResult is null)
            {
                return NotFound();
            }
            if (resumableResult.TenantId != callerInfo.tenantId!.Value)
            {
                return NotFound();
            }
            // Get File Destination Folder
            string tempStoragePath = null;
            try
            {
                // Enum.Parse throws on a stored type it does not know, which the catch turns into
                // 500.
                var fileTypeEnum = (FileUploadsRepository.FileTypes)Enum.Parse(typeof(FileUploadsRepository.FileTypes), resumableResult.FileType);
                string fileStorageRootPath = await _fileUploadsRepository.GetFileStorageRootPath(fileTypeEnum);
                tempStoragePath = Path.Combine(fileStorageRootPath, TempDirectoryName);
            }
            catch (Exception e)
            {
                WebApiLogger.GetNLogger(callerInfo.userId).Error(e, "Error occurred while getting destination folder for uploads.");
                return InternalServerError();
            }
            // Get File size of current saved temp file
            long sizeOfAppendedFile = 0;
            // Rebuilds Temp/BodyPart_{id}.temp, the same name the first-chunk handler created by
            // adding the .temp suffix.
            string tempFilePath = BodyPartString + resumableResult.ResumableId + TempFileExtension;
            tempFilePath = Path.Combine(tempStoragePath, tempFilePath);
            try
            {
                // Progress is measured from the file on disk, so it reflects every chunk appended
                // so far; any failure reading it gives 500.
                sizeOfAppendedFile = _fileSystemUtils.GetFileSize(tempFilePath);
            }
            catch (Exception e)
            {
                WebApiLogger.GetNLogger(callerInfo.userId).Error(e, "Unexpected error occurred while getting file size of " + tempFilePath + ".");
                return InternalServerError();
            }

            // The stored UploadedBytes is replaced by the measured size before the record is
            // returned.
            resumableResult.UploadedBytes = sizeOfAppendedFile;
            return Ok(resumableResult);
        }
        /// <summary>
        /// GET resumable result collection for the specified fileType.
        /// </summary>
        /// <remarks>
        /// This function will return the resumable result collection for the specified fileType for that tenant.
        /// </remarks>
        /// <returns></returns>
        [Obsolete]
        [Route("resumables")]
        [HttpGet]
        [ResponseType(typeof(List<ResumableResult>))]
        [BuiltInRoleAuthorizationFilter(RolesRepository.RoleEnum.TenantAdministrator)]
        [ScopeAuthorizationFilter(CC_ScopeEnum.TenantManager)]
        public async Task<IHttpActionResult> GetResumableCollectionAsync(string fileType = null)
        {
            // Validate fileType
            if (!Enum.TryParse(fileType, true, out FileUploadsRepository.FileTypes fileTypeAux)) // Request validation - enum
            {
                // Same case-insensitive file type check as the other list and upload actions.
                return BadRequest(ExtendedError.Create(ErrorCode.FILETYPE_NOT_SUPPORTED_400).ToString());
            }

            // Caller Info
            CallerUserInfo callerInfo = _callerInfoHelper.GetCallerUserInfo(RequestContext.Principal.Identity);

            #region Create Folder Destination
            string tempStoragePath;
            try
            {
                // The Temp folder for this type is where each listed upload's .temp file is
                // expected.
                string fileStorageRootPath = await _fileUploadsRepository.GetFileStorageRootPath(fileTypeAux);
                tempStoragePath = Path.Combine(fileStorageRootPath, TempDirectoryName);
            }
            catch (Exception e)
            {
                WebApiLogger.GetNLogger(callerInfo.userId).Error(e, "Error occurred while defining the destination folder path based on the file extension");
                return InternalServerError();
            }
            #endregion
            // Get Resumable Collection 
            List<ResumableResult> resumableResultCollection = null;
            try
            {
                // The repository returns this tenant's resumable records for the type; it also
                // receives _fileUploadsRepository as an argument.
                resumableResultCollection = await _resumableUploadRepository.GetResumableResultCollectionAsync(fileTypeAux, _fileUploadsRepository, callerInfo.tenantId!.Value);
            } catch (Exception e) {
                WebApiLogger.GetNLogger(callerInfo.userId).Error(e, "Error occurred while defining the destination folder path based on the file extension");
                return InternalServerError();
            }
            // Each record's UploadedBytes is replaced by the size of its .temp file on disk, as in
            // the single-record GET.
            foreach (var resumableResult in resumableResultCollection)
            {
                string tempFileName = BodyPartString + resumableResult.ResumableId.ToString() + TempFileExtension;
                string tempFilePath = Path.Combine(tempStoragePath, tempFileName);
                try
                {
                    // The size is read as a long and the cast leaves it unchanged.
                    var sizeOfAppendedFile = _fileSystemUtils.GetFileSize(tempFilePath);
                    resumableResult.UploadedBytes = (long)sizeOfAppendedFile;
                }
                catch (Exception e)
                {
                    // One unreadable .temp file fails the whole listing with 500 rather than
                    // skipping that record.
                    WebApiLogger.GetNLogger().Error(e, "Error occurred getting file size of " + tempFilePath + ".");
                    return InternalServerError();
                }
            }
            return Ok(resumableResultCollection);
        }
        /// <summary>
        /// DELETE recorded Resumable Upload from the given ID.
        /// </summary>
        /// <remarks>
        /// This function will delete the recorded Resumable Result from the given ID.
        /// </remarks>
        /// <param name="resumableId"></param> 
        /// <returns></returns>
        [Obsolete]
        [Route("resumables/{resumableId?}")]
        [HttpDelete]
        [BuiltInRoleAuthorizationFilter(RolesRepository.RoleEnum.TenantAdministrator)]
        [ScopeAuthorizationFilter(CC_ScopeEnum.TenantManager)]
        public async Task<IHttpActionResult> DeleteResumableByIdAsync(string resumableId = null)
        {
            // Same id handling as PUT and GET: missing gives 400, malformed gives 404.
            if (string.IsNullOrEmpty(resumableId))
            {
                return BadRequest(ExtendedError.Create(ErrorCode.RESUMABLE_ID_INVALID_400).ToString());
            }
            if (!Guid.TryParse(resumableId, out Guid resumableIdGuid))
            {
                return NotFound();
            }
            CallerUserInfo callerInfo = _callerInfoHelper.GetCallerUserInfo(RequestContext.Principal.Identity);
            ResumableResult? resumableResult;
            try
            {
                // The record is fetched first so ownership can be checked and its FileType used to
                // locate the .temp file.
                resumableResult = await _resumableUploadRepository.GetResumableResultByIdAsync(resumableIdGuid, callerInfo.tenantId!.Value);
            }
            catch (Exception e)
            {
                WebApiLogger.GetNLogger(callerInfo.userId).Error(e, "Unexpected error occurred.");
                return InternalServerError();
            }
            if (resumableResult is null)
            {
                return NotFound();
            }
            if (resumableResult.TenantId != callerInfo.tenantId!.Value)
            {
                return NotFound();
            }
            try
            {
                // The record is deleted before the file; a false result, meaning nothing was
                // removed, is treated as a failure and returns 500.
                if (!_resumableUploadRepository.DeleteResumableByIdAsync(resumableResult.ResumableId!.Value))
                {
                    WebApiLogger.GetNLogger(callerInfo.userId).Error($"Resumable record {resumableResult.ResumableId} did not get deleted from the database after validating that it exists.");
                    return InternalServerError();
                }
            }
            catch (Exception e)
            {
                WebApiLogger.GetNLogger(callerInfo.userId).Error(e, $"Error occurred trying to delete resumable upload {resumableResult.ResumableId}.");
                return InternalServerError();
            }
            // The file is deleted after the record. If this step fails, the record is already
            // gone, so the response is 500 while later GET or PUT calls for the id give 404.
            try
            {
                var fileTypeEnum = (FileUploadsRepository.FileTypes)Enum.Parse(typeof(FileUploadsRepository.FileTypes), resumableResult.FileType);
                string fileStorageRootPath = await _fileUploadsRepository.GetFileStorageRootPath(fileTypeEnum);
                string tempStoragePath = Path.Combine(fileStorageRootPath, TempDirectoryName);

                // Delete file 
                var tempFilePath = BodyPartString + resumableResult.ResumableId + TempFileExtension;
                tempFilePath = Path.Combine(tempStoragePath, tempFilePath);
                // The path is rebuilt from the stored type and id as Temp/BodyPart_{id}.temp.
                _fileSystemUtils.DeleteFile(tempFilePath);
            }
            catch (Exception e)
            {
                WebApiLogger.GetNLogger(callerInfo.userId).Error(e, "Error occurred deleting resumable upload file.");
                return InternalServerError();
            }

            // The audit entry uses the id string exactly as given in the route, together with the
            // stored file name.
            var callerInformation = _emaAuditLogger.GetHttpCallerInfo(Request);
            await _emaAuditLogger.LogAuditAsync(
                new EmaAuditLogEntry()
                {
                    Source = LogEventSource.WebApi,
                    Action = LogEventAction.ResumableUploadDelete,
                    TenantId = callerInfo.tenantId,
                    Uri = callerInformation.Uri,
                    ResourceId = resumableId,
                    ResourceType = LogResourceType.TENANT,
                    ResourceName = resumableResult.FileName, // USBR file name
                    CallerId = callerInfo.userId,
                    CallerName = callerInfo.userName,
                    CallerIpAddress = callerInformation.CallerIPAddress,
                    CallerUserAgent = callerInformation.CallerUserAgent,
                    Event = $"User '{callerInfo.userName}' cancelled a resumable upload.",
                    ExecutionStartTimeUtc = _execTimeStartUtc,
                    ExecutionEndTimeUtc = DateTime.UtcNow
                });

            // A successful cancel returns 204 with no body.
            return StatusCode(HttpStatusCode.NoContent);
        }
        #endregion
    }
}
