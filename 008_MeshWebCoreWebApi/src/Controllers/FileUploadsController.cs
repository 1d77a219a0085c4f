/*
 * Handles tenant uploads of .iso and .img image files sent as multipart HTTP, either in one
 * request or as a resumable series of chunks, and registers each finished file as an image record
 * for the tenant. Each upload endpoint resolves a storage root for the file type, lets a multipart
 * stream provider write the incoming part into that root's Temp folder, and checks the name,
 * description and size against the tenant's remaining capacity. It then hashes the file, moves it
 * to root\tenant\fileName, registers its metadata and writes an audit entry. A resumable upload
 * starts with a POST that either finishes at once or renames the part to BodyPart_<guid>.temp and
 * records the upload; later PUTs append chunks to that same .temp file until its size equals the
 * declared total. The GET and DELETE endpoints read progress from the .temp file's size on disk or
 * remove both the record and the file, and private helpers hold the shared validation, path,
 * stream and capacity steps.
 */
using MeshWebCore.WebApi.Filters;
using MeshWebCore.WebApi.Helpers;
using MeshWebCore.WebApi.Loggers;
using MeshWebCore.WebApi.Models;
using MeshWebCore.WebApi.Models.Repositories;
using MeshServersCommon.code;
using MeshServersCommon.code.FileManagement;
using static MeshServersCommon.code.Globals;
using MeshServersCommon.code.Logging;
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
using System.Web.Http;
using System.Web.Http.Description;
using static MeshServersCommon.MeshDatabase;

namespace MeshWebCore.WebApi.Controllers
{
    /// <summary>
    /// The controller carries two route prefix attributes, one versioned and one "latest", so each
    /// action's relative route below is declared once for both. Every action also carries the same
    /// scope filter and built-in role filter.
    /// </summary>
    [RouteMultiPrefix("api/v14/fileUploads")]
    [RouteMultiPrefix("api/latest/fileUploads")]
    public class FileUploadsController : ApiController
    {
        /// <summary>
        /// Resolves the caller's user id, user name and tenant id from the request principal;
        /// nearly every action reads tenantId.Value from its result.
        /// </summary>
        private readonly ICallerInfoHelper _callerInfoHelper;
        /// <summary>
        /// Supplies storage root paths per file type, remaining capacity, the multipart stream
        /// provider, the multipart content check and resource URI building.
        /// </summary>
        private readonly IFileUploadsRepository _fileUploadsRepository;
        /// <summary>
        /// All disk access goes through this abstraction (size, hash, move, append, delete,
        /// directory creation), so the actions never touch System.IO directly except Path.
        /// </summary>
        private readonly IFileSystemUtils _fileSystemUtils;
        private readonly IUsbrManagementRepository _usbrManagementRepository;
        /// <summary>
        /// Stores the in-progress resumable upload records (declared size, name, type, description,
        /// expiration) that tie a resumable id to its .temp file on disk.
        /// </summary>
        private readonly IResumableUploadRepository _resumableUploadRepository;
        private readonly IEmaAuditLogger _emaAuditLogger;
        /// <summary>
        /// Captured once in the constructor and written as the ExecutionStartTimeUtc of every audit
        /// entry, so the logged duration runs from controller creation to the moment the entry is
        /// built.
        /// </summary>
        private readonly DateTime _execTimeStartUtc;
        /// <summary>
        /// Upper bound on the image file name length in characters, enforced by
        /// IsValidUsbrFileName; a name of exactly 128 characters is accepted.
        /// </summary>
        public readonly int MaxFileNameLength = 128;
        /// <summary>
        /// Upper bound on the trimmed description length in characters; the check uses
        /// greater-than, so exactly 256 is accepted.
        /// </summary>
        public readonly int MaxDescriptionLength = 256;

        /// <summary>
        /// Name of the staging subfolder under each file type's storage root; GetStoragePaths and
        /// the GET and DELETE actions all join it to the root, so all of them must agree on it.
        /// </summary>
        public static readonly string TempDirectoryName = "Temp";
        /// <summary>
        /// Prefix of the staged part's file name; the resumable id is the text after the last
        /// underscore, and the staged file is rebuilt as BodyPart_ + guid + TempFileExtension.
        /// </summary>
        public static readonly string BodyPartString = "BodyPart_";
        /// <summary>
        /// Suffix given to the first chunk of a multi-chunk upload; its presence separates a
        /// persisted resumable file from a part the stream provider just wrote.
        /// </summary>
        public static readonly string TempFileExtension = ".temp";

        public FileUploadsController(ICallerInfoHelper callerInfoHelper, IFileUploadsRepository fileUploadsRepository, IFileSystemUtils fileSystemUtils, IUsbrManagementRepository usbrManagementRepository, IResumableUploadRepository resumableUploadRepository, IEmaAuditLogger emaAuditLogger)
        {
            _callerInfoHelper = callerInfoHelper;
            _fileUploadsRepository = fileUploadsRepository;
            _fileSystemUtils = fileSystemUtils;
            _usbrManagementRepository = usbrManagementRepository;
            _resumableUploadRepository = resumableUploadRepository;
            _emaAuditLogger = emaAuditLogger;
            // Recorded here rather than per action, so any work done before an action runs counts
            // toward the audited execution time.
            _execTimeStartUtc = DateTime.UtcNow;
        }

        /// <summary>
        /// Returns the upload settings for one file type and the caller's tenant.
        /// </summary>
        [Route("settings")]
        [HttpGet]
        [ResponseType(typeof(FileUploadsSettings))]
        [ScopeAuthorizationFilter(CC_ScopeEnum.TenantManager)]
        [BuiltInRoleAuthorizationFilter(RolesRepository.RoleEnum.TenantAdministrator)]
        public async Task<IHttpActionResult> GetSettings(string fileType = null)
        {
            // The caller is resolved before the file type is parsed, and its tenant id scopes the
            // settings lookup.
            var callerInfo = _callerInfoHelper.GetCallerUserInfo(this.RequestContext.Principal.Identity);
            var tenantId = callerInfo.tenantId.Value;

            // Parsing ignores case, so "iso" and "ISO" map to the same enum member; a null or
            // absent query value fails the parse and yields 400.
            if (!Enum.TryParse(fileType, true, out FileUploadsRepository.FileTypes filetype))
            {
                return BadRequest(ExtendedError.Create(ErrorCode.FILETYPE_NOT_SUPPORTED_400).ToString());
            }

            FileUploadsSettings settings;
            try
            {
                settings = await _fileUploadsRepository.GetFileUploadsSettingsAsync(filetype, tenantId);
            }
            catch (Exception ex)
            {
                WebApiLogger.GetNLogger(callerInfo.userId).Error(ex, $"Error retrieving file upload settings");
                // The exception is logged with the caller's user id, but the response carries no
                // details.
                return InternalServerError();
            }
            return Ok(settings);
        }

        /// <summary>
        /// Uploads one whole image in a single multipart request and returns 201 with the new
        /// image's resource URI.
        /// </summary>
        [Route("singleRequests")]
        [HttpPost]
        [ResponseType(typeof(SingleRequestResult))]
        [ScopeAuthorizationFilter(CC_ScopeEnum.TenantManager)]
        [BuiltInRoleAuthorizationFilter(RolesRepository.RoleEnum.TenantAdministrator)]
        public async Task<IHttpActionResult> PostSingleRequestAsync(string fileType = null)
        {
            //Verify file type
            if (!Enum.TryParse(fileType, true, out FileUploadsRepository.FileTypes fileTypeAux))
            {
                // The query file type is checked before any request body is read, so a bad type is
                // rejected without writing anything to disk.
                return BadRequest(ExtendedError.Create(ErrorCode.FILETYPE_NOT_SUPPORTED_400).ToString());
            }

            //Get Caller Info
            var callerInfo = _callerInfoHelper.GetCallerUserInfo(this.RequestContext.Principal.Identity);

            //If the request contained form data
            if (!_fileUploadsRepository.IsMimeMultipartContent(this.Request))
            {
                // Only multipart bodies are read by the stream provider; anything else gets 415
                // before any storage path is resolved.
                return StatusCode(HttpStatusCode.UnsupportedMediaType);
            }

            //Get folder root based on file type and Build folder path
            var (fileStorageRootPath, tempStoragePath, success) = await GetStoragePaths(fileTypeAux, callerInfo);
            // GetStoragePaths has already logged the cause; the action only turns the false flag
            // into a 500.
            if (!success)
            {
                return InternalServerError();
            }

            //Ensure storage directory exists
            try
            {
                // The Temp folder must exist before the stream provider writes the part into it,
                // so this has to run before GetStream.
                EnsureDirectoryExists(tempStoragePath);
            }
            catch (Exception ex)
            {
                WebApiLogger.GetNLogger(callerInfo.userId).Error(ex, $"Error occurred while ensuring directory exists: {tempStoragePath}");
                return InternalServerError();
            }

            //Read file, moved from temporal location into storage location
            var (streamProviderWrapper, isSuccess) = await GetStream(tempStoragePath, callerInfo);
            if (!isSuccess)
            {
                return InternalServerError();
            }

            //Validate file data
            var fileData = streamProviderWrapper.FileDataWrapper;
            // On zero parts nothing was written; on several parts the helper deletes each of them,
            // so this branch has nothing left to clean.
            if (!ValidateFileDataContainsOneFile(fileData.Count, callerInfo, fileData))
            {
                return BadRequest(ExtendedError.Create(ErrorCode.FILE_ONLY_ONE_PER_REQUEST_400).ToString());
            }
            var fileDataInfo = fileData.First();
            // In a single request the stored name is the file name sent with the multipart part,
            // not a form field as in the resumable POST.
            string fileName = fileDataInfo.FileName;
            string localFilePath = fileDataInfo.LocalFileName;

            //Validate form data
            var description = GetFormDataValue(streamProviderWrapper, "description").Trim();
            // Only a value equal to "true" after lowering counts: "TRUE" or "True" give true,
            // while a missing field (empty string), "yes" or "1" give false.
            var enforceSecureBoot = string.Compare(GetFormDataValue(streamProviderWrapper, "enforceSecureBoot").ToLower(), "true") == 0;

            if (description.Length > MaxDescriptionLength)
            {
                _fileSystemUtils.TryDeleteFile(localFilePath);
                return BadRequest(ExtendedError.Create(ErrorCode.DESCRIPTION_EXCEEDED_MAXLEN_400).ToString());
            }

            // IsValidUsbrFileName deletes the staged part itself when it fails, which is why this
            // branch returns without calling TryDeleteFile.
            if (!IsValidUsbrFileName(fileName, localFilePath, out ErrorCode isValidUsbrFileNameErrorCode))
            {
                return BadRequest(ExtendedError.Create(isValidUsbrFileNameErrorCode).ToString());
            }

            // The uniqueness check runs after the name format checks, so a database lookup is only
            // made for a well-formed .iso or .img name; a clash returns 409.
            if (!await _usbrManagementRepository.IsFileNameUniquePerTenantAsync(callerInfo.tenantId.Value, fileName))
            {
                _fileSystemUtils.TryDeleteFile(localFilePath);
                return ResponseMessage(Request.CreateErrorResponse(HttpStatusCode.Conflict, ExtendedError.Create(ErrorCode.FILENAME_ALREADY_EXISTS_OR_RESERVED_409).ToString()));
            }

            //Get file size in bytes
            long fileSizeInBytes;
            try
            {
                // The size is measured on the stored part rather than taken from the request, so
                // the capacity check uses the real byte count.
                fileSizeInBytes = _fileSystemUtils.GetFileSize(localFilePath);
            }
            catch (Exception ex)
            {
                _fileSystemUtils.TryDeleteFile(localFilePath);
                WebApiLogger.GetNLogger(callerInfo.userId).Error(ex, $"Error occurred while getting fileSize: {localFilePath}");
                return InternalServerError();
            }

            //Validate file size
            var (isFileSizeLessThanRemainingStorageCapacityErrorCode, isFileSizeLessThanRemainingStorageCapacityBool) = await IsFileSizeLessThanRemainingStorageCapacity(fileSizeInBytes, callerInfo, fileTypeAux);
            if (!isFileSizeLessThanRemainingStorageCapacityBool)
            {
                _fileSystemUtils.TryDeleteFile(localFilePath);
                return BadRequest(ExtendedError.Create(isFileSizeLessThanRemainingStorageCapacityErrorCode).ToString());
            }

            // Get file hash
            byte[] fileHash;
            try
            {
                // The hash is computed while the file is still in Temp, before the move, and is
                // stored with the metadata below.
                fileHash = _fileSystemUtils.ComputeFileHash(localFilePath);
            }
            catch (Exception ex)
            {
                _fileSystemUtils.TryDeleteFile(localFilePath);
                WebApiLogger.GetNLogger(callerInfo.userId).Error(ex, $"Error occurred while calculating hash of file: {localFilePath}");
                return InternalServerError();
            }

            //Move File to new location base on usbr image type
            string completedFilePath = null;
            try
            {
                // The final path is root\tenant\fileName, for example root\<tenant>\disk.iso, so
                // names are separated per tenant inside one storage root.
                completedFilePath = Path.Combine(fileStorageRootPath, callerInfo.tenantId.ToString(), fileName);
                _fileSystemUtils.MoveFile(localFilePath, completedFilePath);
            }
            catch (Exception ex)
            {
                // In this branch the destination path is deleted to remove anything the move may
                // have left there.
                _fileSystemUtils.TryDeleteFile(completedFilePath);
                WebApiLogger.GetNLogger(callerInfo.userId).Error(ex, $"Error occurred while moving the file into the final destination. Folder Path: {fileStorageRootPath}");
                return InternalServerError();
            }

            //Save usbr image in database
            UsbrImageMetadata usbrImage;
            try
            {
                var metadataObject = new UsbrImageMetadata()
                {
                    FileBytes = fileSizeInBytes,
                    FileDescription = description,
                    FileHash = fileHash,
                    FileName = fileName,
                    TenantId = callerInfo.tenantId.Value,
                    EnforceSecureBoot = enforceSecureBoot
                };
                // Registration happens only after the file is in its final place; if it throws,
                // the moved file is deleted so disk and database stay consistent.
                usbrImage = await _usbrManagementRepository.RegisterAsync(metadataObject);
            }
            catch (Exception ex)
            {
                _fileSystemUtils.TryDeleteFile(completedFilePath);
                WebApiLogger.GetNLogger(callerInfo.userId).Error(ex, $"Error occurred while registering the file into the database");
                return InternalServerError();
            }

            var usbrImageId = usbrImage.UsbrImageId.ToString();

            // The bool result is not used; resourceUri is whatever the out parameter receives.
            _fileUploadsRepository.TryCreateUsbrImageResourceUri(Request, usbrImageId, out var resourceUri);
            var singleRequestResult = new SingleRequestResult
            {
                ResourceUri = resourceUri
            };

            // Caller IP, user agent and URI come from the current request and are copied into the
            // audit entry.
            var httpCallerInfo = _emaAuditLogger.GetHttpCallerInfo(Request);
            await _emaAuditLogger.LogAuditAsync(new EmaAuditLogEntry
            {
                Source = LogEventSource.WebApi,
                Action = LogEventAction.FileUploadRegister,
                TenantId = callerInfo.tenantId,
                Uri = httpCallerInfo.Uri,
                ResourceId = usbrImageId,
                ResourceType = LogResourceType.USBR_IMAGE,
                ResourceName = fileName,
                CallerId = callerInfo.userId,
                CallerName = callerInfo.userName,
                CallerIpAddress = httpCallerInfo.CallerIPAddress,
                CallerUserAgent = httpCallerInfo.CallerUserAgent,
                Event = $"User '{callerInfo.userName}' uploaded an image file.",
                ExecutionStartTimeUtc = _execTimeStartUtc,
                ExecutionEndTimeUtc = DateTime.UtcNow
            });

            // 201 Created is returned together with the SingleRequestResult body rather than
            // through a Location-only response.
            return ResponseMessage(Request.CreateResponse(HttpStatusCode.Created, singleRequestResult));
        }

        /// <summary>
        /// Starts a resumable upload; the first chunk arrives as a multipart part with fileName,
        /// fileSize, description and enforceSecureBoot form fields.
        /// </summary>
        [Route("resumables")]
        [HttpPost]
        [ResponseType(typeof(ResumableResult))]
        [ScopeAuthorizationFilter(CC_ScopeEnum.TenantManager)]
        [BuiltInRoleAuthorizationFilter(RolesRepository.RoleEnum.TenantAdministrator)]
        public async Task<IHttpActionResult> PostResumableFirstRequestAsync(string fileType = null)
        {
            //Verify file type
            if (!Enum.TryParse(fileType, true, out FileUploadsRepository.FileTypes fileTypeAux))
            {
                return BadRequest(ExtendedError.Create(ErrorCode.FILETYPE_NOT_SUPPORTED_400).ToString());
            }

            //Get Caller Info
            var callerInfo = _callerInfoHelper.GetCallerUserInfo(this.RequestContext.Principal.Identity);

            //If the request contained form data
            if (!_fileUploadsRepository.IsMimeMultipartContent(this.Request))
            {
                return StatusCode(HttpStatusCode.UnsupportedMediaType);
            }

            //Get folder root based on file type and Build folder path
            var (fileStorageRootPath, tempStoragePath, success) = await GetStoragePaths(fileTypeAux, callerInfo);
            if (!success)
            {
                return InternalServerError();
            }

            //Ensure storage directory exists
            try
            {
                EnsureDirectoryExists(tempStoragePath);
            }
            catch (Exception ex)
            {
                WebApiLogger.GetNLogger(callerInfo.userId).Error(ex, $"Error occurred while ensuring directory exists: {tempStoragePath}");
                return InternalServerError();
            }

            //Read file, moved from temporal location into storage location
            var (streamProviderWrapper, isSuccess) = await GetStream(tempStoragePath, callerInfo);
            if (!isSuccess)
            {
                return InternalServerError();
            }

            //Validate file data
            var fileData = streamProviderWrapper.FileDataWrapper;
            if (!ValidateFileDataContainsOneFile(fileData.Count, callerInfo, fileData))
            {
                return BadRequest(ExtendedError.Create(ErrorCode.FILE_ONLY_ONE_PER_REQUEST_400).ToString());
            }
            // Only the local path is taken from the part; the image name comes from the "fileName"
            // form field instead of the part's own name.
            string localFilePath = fileData.First().LocalFileName;

            //Validate form data
            NameValueCollection formData = streamProviderWrapper.FormData;
            // GetValues returns null when the field is absent, so fileName stays null; with
            // several values only the first is kept and then trimmed.
            var fileNameList = formData.GetValues("fileName");
            var fileName = (fileNameList == null) ? null : fileNameList.First();
            fileName = fileName?.Trim();

            if (!IsValidUsbrFileName(fileName, localFilePath, out ErrorCode isValidUsbrFileNameErrorCode))
            {
                return BadRequest(ExtendedError.Create(isValidUsbrFileNameErrorCode).ToString());
            }

            long fileSize;
            // The declared total size must parse as a positive long: a missing field, "abc", "0"
            // or "-5" all give 400 and delete the stored chunk.
            if (!long.TryParse((formData.GetValues("fileSize") ?? Array.Empty<string>()).FirstOrDefault(), out fileSize) || fileSize <= 0)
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

            // Capacity is checked against the declared total size, not the first chunk, so a
            // 10,000,000-byte upload is refused up front when less than that remains.
            var (isFileSizeLessThanRemainingStorageCapacityErrorCode, isFileSizeLessThanRemainingStorageCapacityBool) =
                await IsFileSizeLessThanRemainingStorageCapacity(fileSize, callerInfo, fileTypeAux);
            if (!isFileSizeLessThanRemainingStorageCapacityBool)
            {
                _fileSystemUtils.TryDeleteFile(localFilePath);
                return BadRequest(ExtendedError.Create(isFileSizeLessThanRemainingStorageCapacityErrorCode).ToString());
            }

            // Uniqueness is checked at the start of the upload; the name is not checked again when
            // later chunks complete it.
            if (!await _usbrManagementRepository.IsFileNameUniquePerTenantAsync(callerInfo.tenantId.Value, fileName))
            {
                _fileSystemUtils.TryDeleteFile(localFilePath);
                return ResponseMessage(Request.CreateErrorResponse(HttpStatusCode.Conflict, ExtendedError.Create(ErrorCode.FILENAME_ALREADY_EXISTS_OR_RESERVED_409).ToString()));
            }

            // Get ResumableId
            Guid resumableId = Guid.Empty;
            // The resumable id is taken from the stored part's file name: for "BodyPart_<guid>"
            // the text after the last underscore is parsed as a GUID, and that GUID names the
            // .temp file for the rest of the upload.
            if (!Guid.TryParse(Path.GetFileName(localFilePath).Split('_').Last(), out resumableId))
            {
                _fileSystemUtils.TryDeleteFile(localFilePath);
                WebApiLogger.GetNLogger(callerInfo.userId).Error($"Error occurred trying to get guid from uploaded file: {localFilePath}");
                return InternalServerError();
            }

            //Get chunk size
            long chunkSize = 0;
            try
            {
                // The chunk size is the byte count actually stored for this part.
                chunkSize = _fileSystemUtils.GetFileSize(localFilePath);
            }
            catch (Exception ex)
            {
                _fileSystemUtils.TryDeleteFile(localFilePath);
                WebApiLogger.GetNLogger(callerInfo.userId).Error(ex, "Error occurred while getting the filesize of the uploaded chunk");
                return InternalServerError();
            }

            // A first chunk larger than the declared total is refused; equal sizes take the
            // one-shot branch below and smaller ones start a staged upload.
            if (chunkSize > fileSize)
            {
                _fileSystemUtils.TryDeleteFile(localFilePath);
                return BadRequest(ExtendedError.Create(ErrorCode.CHUNK_UPLOAD_INVALID_400).ToString());
            }

            ResumableResult resumableResult = null;

            byte[] fileHash = null;

            HttpStatusCode resumableResultHttpStatus;

            //You are uploading the full file in the first chunk (chunk size == filesize)
            if (chunkSize == fileSize)
            {
                // Get file hash
                try
                {
                    fileHash = _fileSystemUtils.ComputeFileHash(localFilePath);
                }
                catch (Exception ex)
                {
                    _fileSystemUtils.TryDeleteFile(localFilePath);
                    WebApiLogger.GetNLogger(callerInfo.userId).Error(ex, "Error occured computing file hash.");
                    return InternalServerError();
                }

                //Move File to new location base on file type
                string completedFilePath = null;
                try
                {
                    // The null-coalescing here only protects Path.Combine from a null name.
                    completedFilePath = Path.Combine(fileStorageRootPath, callerInfo.tenantId.ToString(), fileName ?? string.Empty);
                    _fileSystemUtils.MoveFile(localFilePath, completedFilePath);
                }
                catch (Exception ex)
                {
                    _fileSystemUtils.TryDeleteFile(completedFilePath);
                    WebApiLogger.GetNLogger(callerInfo.userId).Error(ex, $"Error occurred while moving the file into the final destination. Folder Path: {fileStorageRootPath}");
                    return InternalServerError();
                }

                // Register
                UsbrImageMetadata usbrImage;
                try
                {
                    var metadataObject = new UsbrImageMetadata()
                    {
                        FileBytes = fileSize,
                        FileDescription = description,
                        FileHash = fileHash,
                        FileName = fileName,
                        TenantId =  callerInfo.tenantId.Value,
                        EnforceSecureBoot = enforceSecureBoot
                    };
                    usbrImage = await _usbrManagementRepository.RegisterAsync(metadataObject);
                }
                catch (Exception ex)
                {
                    _fileSystemUtils.TryDeleteFile(completedFilePath);
                    WebApiLogger.GetNLogger(callerInfo.userId).Error(ex, $"Error occurred while registering the file into the database");
                    return InternalServerError();
                }

                //Get Resource Uri for single image
                var usbrImageId = usbrImage.UsbrImageId.ToString();
                _fileUploadsRepository.TryCreateUsbrImageResourceUri(Request, usbrImageId, out var resourceUri);

                // A finished upload returns only the resource URI and the secure boot flag; the
                // progress fields are null because no resumable upload remains.
                resumableResult = new ResumableResult
                {
                    ResumableId = null,
                    UploadedBytes = null,
                    FileType = null,
                    FileName = null,
                    FileSize = null,
                    Expiration = null,
                    ResourceUri = resourceUri,
                    EnforceSecureBoot = enforceSecureBoot
                };

                var httpCallerInfo = _emaAuditLogger.GetHttpCallerInfo(Request);
                await _emaAuditLogger.LogAuditAsync(new EmaAuditLogEntry()
                {
                    Source = LogEventSource.WebApi,
                    Action = LogEventAction.FileUploadRegister,
                    TenantId = callerInfo.tenantId,
                    Uri = httpCallerInfo.Uri,
                    ResourceId = usbrImageId,
                    ResourceType = LogResourceType.USBR_IMAGE,
                    ResourceName = resumableResult.FileName,
                    CallerId = callerInfo.userId,
                    CallerName = callerInfo.userName,
                    CallerIpAddress = httpCallerInfo.CallerIPAddress,
                    CallerUserAgent = httpCallerInfo.CallerUserAgent,
                    Event = $"User '{callerInfo.userName}' uploaded an image file.",
                    ExecutionStartTimeUtc = _execTimeStartUtc,
                    ExecutionEndTimeUtc = DateTime.UtcNow
                });

                // 201 marks a finished image; the staged branch below uses 202 instead.
                resumableResultHttpStatus = HttpStatusCode.Created;
            }
            else
            {
                string completedFilePath = null;
                try
                {
                    // Renaming the chunk to BodyPart_<guid>.temp gives it the exact name the PUT,
                    // GET and DELETE actions rebuild from the resumable id.
                    completedFilePath = localFilePath + TempFileExtension;
                    _fileSystemUtils.MoveFile(localFilePath, completedFilePath);
                }
                catch (Exception ex)
                {
                    _fileSystemUtils.TryDeleteFile(completedFilePath);
                    WebApiLogger.GetNLogger(callerInfo.userId).Error(ex, $"Error occurred while renaming the chunk with suffix .temp");
                    return InternalServerError();
                }

                try
                {
                    // The record stores the declared size, chunk size, name, type and description
                    // so later requests can finish the upload without resending them; the
                    // description and secure boot flag from this first request are the values
                    // registered at the end.
                    resumableResult = await _resumableUploadRepository.RecordFirstChunk(new FirstChunkMetadata()
                    {
                        ResumableId = resumableId,
                        FileName = fileName,
                        FileType = fileTypeAux,
                        Description = description,
                        FileSize = fileSize,
                        ChunkSize = chunkSize,
                        UploadedBy = callerInfo.userId,
                        TenantId = callerInfo.tenantId.Value,
                        EnforceSecureBoot = enforceSecureBoot
                    }, callerInfo.tenantId.Value);
                    // UploadedBytes reports the first chunk's size: with fileSize 10,000,000 and a
                    // 4,000,000-byte chunk the client gets 4,000,000 and 202.
                    resumableResult.UploadedBytes = chunkSize;
                }
                catch (Exception ex)
                {
                    // If recording fails, the renamed .temp file is deleted.
                    _fileSystemUtils.TryDeleteFile(completedFilePath);
                    WebApiLogger.GetNLogger(callerInfo.userId).Error(ex, "Error occurred while saving the Upload details into the database.");
                    return InternalServerError();
                }

                var httpCallerInfo = _emaAuditLogger.GetHttpCallerInfo(Request);
                await _emaAuditLogger.LogAuditAsync(new EmaAuditLogEntry
                {
                    Source = LogEventSource.WebApi,
                    Action = LogEventAction.ResumableUploadCreate,
                    TenantId = callerInfo.tenantId,
                    Uri = httpCallerInfo.Uri,
                    ResourceId = resumableResult.ResumableId.ToString(),
                    ResourceType = LogResourceType.RESUMABLE_UPLOAD,
                    ResourceName = resumableResult.FileName,
                    CallerId = callerInfo.userId,
                    CallerName = callerInfo.userName,
                    CallerIpAddress = httpCallerInfo.CallerIPAddress,
                    CallerUserAgent = httpCallerInfo.CallerUserAgent,
                    Event = $"User '{callerInfo.userName}' started a resumable upload.",
                    ExecutionStartTimeUtc = _execTimeStartUtc,
                    ExecutionEndTimeUtc = DateTime.UtcNow
                });

                // 202 tells the client more chunks are expected, to be sent by PUT with the
                // returned resumable id.
                resumableResultHttpStatus = HttpStatusCode.Accepted;
            }

            return ResponseMessage(Request.CreateResponse(resumableResultHttpStatus, resumableResult));
        }

        /// <summary>
        /// Appends the next chunk of a resumable upload; when the staged size reaches the declared
        /// total, the file is finalized and registered.
        /// </summary>
        [Route("resumables/{resumableId?}")]
        [HttpPut]
        [ResponseType(typeof(ResumableResult))]
        [ScopeAuthorizationFilter(CC_ScopeEnum.TenantManager)]
        [BuiltInRoleAuthorizationFilter(RolesRepository.RoleEnum.TenantAdministrator)]
        public async Task<IHttpActionResult> PutResumableSubsequentRequestAsync(string resumableId = null)
        {
            //Validate resumableId
            if (String.IsNullOrEmpty(resumableId))
            {
                // A missing id gives 400, while an id that is present but not a GUID gives 404.
                return BadRequest(ExtendedError.Create(ErrorCode.RESUMABLE_ID_INVALID_400).ToString());
            }
            if (!Guid.TryParse(resumableId, out Guid resumableIdGuid))
            {
                return NotFound();
            };

            var callerInfo = _callerInfoHelper.GetCallerUserInfo(this.RequestContext.Principal.Identity);
            ResumableResult resumableResult;
            try
            {
                // The lookup is already scoped by the caller's tenant.
                resumableResult = await _resumableUploadRepository.GetResumableResultByIdAsync(resumableIdGuid, callerInfo.tenantId.Value);
            }
            catch (Exception ex)
            {
                WebApiLogger.GetNLogger(callerInfo.userId).Error(ex, $"Error occured while getting resumable result by Id.");
                return InternalServerError();
            }

            if (resumableResult == null)
            {
                return NotFound();
            }
            // The tenant id of the record is compared again, and another tenant's record is
            // answered with 404 rather than 403, so its existence is not revealed.
            if (resumableResult.TenantId != callerInfo.tenantId)
            {
                return NotFound();
            }

            //If the request contained form data
            if (!_fileUploadsRepository.IsMimeMultipartContent(this.Request))
            {
                return StatusCode(HttpStatusCode.UnsupportedMediaType);
            }

            //Parse file type from ResumableResult
            if (!Enum.TryParse(resumableResult.FileType, out FileUploadsRepository.FileTypes fileType))
            {
                WebApiLogger.GetNLogger(callerInfo.userId).Error($"Unexpected error occurred converting {resumableResult.FileType} to FileTypes enum");
                return InternalServerError();
            }

            //Get folder root based on file type and Build folder path
            var (fileStorageRootPath, tempStoragePath, success) = await GetStoragePaths(fileType, callerInfo);
            if (!success)
            {
                return InternalServerError();
            }
            // Rebuilds the staged file path from the id, matching the name given by the rename in
            // the first request: Temp\BodyPart_<guid>.temp.
            var tempFileFileName = BodyPartString + resumableIdGuid.ToString() + TempFileExtension;
            var tempFilePath = Path.Combine(tempStoragePath, tempFileFileName);

            //Check for expiration
            if (resumableResult.Expiration != null && resumableResult.Expiration < DateTime.UtcNow)
            {
                try
                {
                    // The record and the staged file are both removed before answering 404.
                    _resumableUploadRepository.DeleteResumableByIdAsync(resumableIdGuid);
                    _fileSystemUtils.DeleteFile(tempFilePath);
                    return NotFound();
                }
                catch (Exception ex)
                {
                    _fileSystemUtils.TryDeleteFile(tempFilePath);
                    WebApiLogger.GetNLogger(callerInfo.userId).Error(ex, $"Error occurred while cleaning up expired resumable upload {resumableId}.");
                    return InternalServerError();
                }
            }

            //Read file, moved from temporal location into storage location
            var (streamProviderWrapper, isSuccess) = await GetStream(tempStoragePath, callerInfo);
            if (!isSuccess)
            {
                return InternalServerError();
            }

            //Validate file data
            var fileData = streamProviderWrapper.FileDataWrapper;
            // As in the other uploads, extra parts are deleted by the helper.
            if (!ValidateFileDataContainsOneFile(fileData.Count, callerInfo, fileData))
            {
                return BadRequest(ExtendedError.Create(ErrorCode.FILE_ONLY_ONE_PER_REQUEST_400).ToString());
            }
            var fileDataInfo = fileData.First();
            var localFilePath = fileDataInfo.LocalFileName;

            // validate chunk size
            long chunkSize = 0;
            try
            {
                chunkSize = _fileSystemUtils.GetFileSize(localFilePath);
            }
            catch (Exception ex)
            {
                _fileSystemUtils.TryDeleteFile(localFilePath);
                WebApiLogger.GetNLogger(callerInfo.userId).Error(ex, $"Error occurred while reading the file size of {localFilePath}");
                return InternalServerError();
            }

            //Get temporary file size
            long tempFileSize = 0;
            try
            {
                // The staged .temp file's size on disk is the count of bytes received so far.
                tempFileSize = _fileSystemUtils.GetFileSize(tempFilePath);
            }
            catch (Exception ex)
            {
                _fileSystemUtils.TryDeleteFile(localFilePath);
                WebApiLogger.GetNLogger(callerInfo.userId).Error(ex, $"Error occurred while getting size of {tempFilePath}");
                return InternalServerError();
            }
            // Example: 4,000,000 bytes staged plus a 4,000,000-byte chunk gives 8,000,000; against
            // a declared 10,000,000 the chunk is appended and 202 returned, and a final
            // 2,000,000-byte chunk reaches 10,000,000 and finalizes.
            var sizeFromAppendingChunkToTempFile = tempFileSize + chunkSize;

            // Overshooting the declared size (4,000,000 + 7,000,000 against 10,000,000) deletes
            // only the new chunk; the staged file is unchanged, so the client can resend a smaller
            // chunk.
            if (sizeFromAppendingChunkToTempFile > resumableResult.FileSize)
            {
                _fileSystemUtils.TryDeleteFile(localFilePath);
                return BadRequest(ExtendedError.Create(ErrorCode.CHUNK_UPLOAD_INVALID_400).ToString());
            }

            ResumableResult resumableStatus;
            // The upload is complete exactly when the appended size equals the declared total.
            if (sizeFromAppendingChunkToTempFile == resumableResult.FileSize)
            {
                // The final name comes from the record, so it is the name validated and checked
                // for uniqueness in the first request.
                string completedFilePath = Path.Combine(fileStorageRootPath, callerInfo.tenantId.ToString(), resumableResult.FileName);
                byte[] fileHash;
                try
                {
                    // Appends the chunk's bytes onto the staged .temp file; on failure only the
                    // chunk is deleted and the record and staged file remain.
                    await _fileSystemUtils.AppendFile(localFilePath, tempFilePath);
                }
                catch (Exception ex)
                {
                    _fileSystemUtils.TryDeleteFile(localFilePath);
                    WebApiLogger.GetNLogger(callerInfo.userId).Error(ex, $"Unexpected error occurred, while appending the file.");
                    return InternalServerError();
                }
                // The chunk file is removed once its bytes are in the staged file.
                _fileSystemUtils.TryDeleteFile(localFilePath);

                try
                {
                    // The staged file becomes the final image at root\tenant\fileName; if this
                    // fails, both the staged file and the record are discarded.
                    _fileSystemUtils.MoveFile(tempFilePath, completedFilePath);
                }
                catch (Exception ex)
                {
                    _fileSystemUtils.TryDeleteFile(tempFilePath);
                    _resumableUploadRepository.DeleteResumableByIdAsync(resumableIdGuid);
                    WebApiLogger.GetNLogger(callerInfo.userId).Error(ex, $"Unexpected error occurred while moving file.");
                    return InternalServerError();
                }

                try
                {
                    // Unlike the single request, the hash is computed after the move, on the file
                    // at its final path.
                    fileHash = _fileSystemUtils.ComputeFileHash(completedFilePath);
                }
                catch (Exception ex)
                {
                    _fileSystemUtils.TryDeleteFile(completedFilePath);
                    _resumableUploadRepository.DeleteResumableByIdAsync(resumableIdGuid);
                    WebApiLogger.GetNLogger(callerInfo.userId).Error(ex, $"Unexpected error occurred, while computing file hash.");
                    return InternalServerError();
                }

                UsbrImageMetadata usbrImage;
                try
                {
                    var metadataObject = new UsbrImageMetadata()
                    {
                        FileBytes = (long)resumableResult.FileSize,
                        FileDescription = resumableResult.Description,
                        FileHash = fileHash,
                        FileName = resumableResult.FileName,
                        TenantId = callerInfo.tenantId.Value,
                        EnforceSecureBoot = resumableResult.EnforceSecureBoot
                    };
                    // If registration fails, the final file is deleted.
                    usbrImage = await _usbrManagementRepository.RegisterAsync(metadataObject);
                }
                catch (Exception ex)
                {
                    _fileSystemUtils.TryDeleteFile(completedFilePath);
                    WebApiLogger.GetNLogger(callerInfo.userId).Error(ex, $"Error occurred while registering the file into the database");
                    return InternalServerError();
                }

                // delete from db
                _resumableUploadRepository.DeleteResumableByIdAsync(resumableIdGuid);

                //Get Resource Uri for single image
                var usbrImageId = usbrImage.UsbrImageId.ToString();
                _fileUploadsRepository.TryCreateUsbrImageResourceUri(Request, usbrImageId, out var resourceUri);

                // As in the one-shot first request, a finished upload reports only the resource
                // URI and secure boot flag.
                resumableStatus = new ResumableResult
                {
                    ResumableId = null,
                    FileName = null,
                    FileType = null,
                    UploadedBytes = null,
                    FileSize = null,
                    Expiration = null,
                    Created = null,
                    ResourceUri = resourceUri,
                    EnforceSecureBoot = resumableResult.EnforceSecureBoot
                };

                var httpCallerInfo = _emaAuditLogger.GetHttpCallerInfo(Request);
                await _emaAuditLogger.LogAuditAsync(new EmaAuditLogEntry()
                {
                    Source = LogEventSource.WebApi,
                    Action = LogEventAction.FileUploadRegister,
                    TenantId = callerInfo.tenantId,
                    Uri = httpCallerInfo.Uri,
                    ResourceId = usbrImageId,
                    ResourceType = LogResourceType.USBR_IMAGE,
                    ResourceName = resumableResult.FileName,
                    CallerId = callerInfo.userId,
                    CallerName = callerInfo.userName,
                    CallerIpAddress = httpCallerInfo.CallerIPAddress,
                    CallerUserAgent = httpCallerInfo.CallerUserAgent,
                    Event = $"User '{callerInfo.userName}' uploaded an image file.",
                    ExecutionStartTimeUtc = _execTimeStartUtc,
                    ExecutionEndTimeUtc = DateTime.UtcNow
                });
            }
            else
            {
                //Append chunk to temporary file
                try
                {
                    // Appends the chunk to the staged .temp file; the upload stays open for
                    // further PUTs.
                    await _fileSystemUtils.AppendFile(localFilePath, tempFilePath);
                }
                catch (Exception ex)
                {
                    _fileSystemUtils.TryDeleteFile(localFilePath);
                    WebApiLogger.GetNLogger(callerInfo.userId).Error(ex, $"Error occurred while appending the chunk.");
                    return InternalServerError();
                }
                // The chunk file is removed once its bytes are in the staged file.
                _fileSystemUtils.TryDeleteFile(localFilePath);

                // The response echoes the stored upload details with UploadedBytes set to the new
                // total, for example 8,000,000 of 10,000,000.
                resumableStatus = new ResumableResult()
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

                var httpCallerInfo = _emaAuditLogger.GetHttpCallerInfo(Request);
                await _emaAuditLogger.LogAuditAsync(new EmaAuditLogEntry
                {
                    Source = LogEventSource.WebApi,
                    Action = LogEventAction.ResumableUploadAppend,
                    TenantId = callerInfo.tenantId,
                    Uri = httpCallerInfo.Uri,
                    ResourceId = resumableResult.ResumableId.ToString(),
                    ResourceType = LogResourceType.RESUMABLE_UPLOAD,
                    ResourceName = resumableResult.FileName,
                    CallerId = callerInfo.userId,
                    CallerName = callerInfo.userName,
                    CallerIpAddress = httpCallerInfo.CallerIPAddress,
                    CallerUserAgent = httpCallerInfo.CallerUserAgent,
                    Event = $"User '{callerInfo.userName}' uploaded a resumable upload chunk.",
                    ExecutionStartTimeUtc = _execTimeStartUtc,
                    ExecutionEndTimeUtc = DateTime.UtcNow
                });
            }

            // The status repeats the completion test above: 201 when the total equals the declared
            // size, otherwise 202.
            return ResponseMessage(Request.CreateResponse(sizeFromAppendingChunkToTempFile == resumableResult.FileSize ? HttpStatusCode.Created : HttpStatusCode.Accepted, resumableStatus));
        }

        /// <summary>
        /// Returns one resumable upload with its progress taken from the staged file on disk.
        /// </summary>
        [Route("resumables/{resumableId?}")]
        [HttpGet]
        [ResponseType(typeof(ResumableResult))]
        [ScopeAuthorizationFilter(CC_ScopeEnum.TenantManager)]
        [BuiltInRoleAuthorizationFilter(RolesRepository.RoleEnum.TenantAdministrator)]
        public async Task<IHttpActionResult> GetResumableByIdAsync(string resumableId = null)
        {
            //Validate resumableId
            if (String.IsNullOrEmpty(resumableId))
            {
                return BadRequest(ExtendedError.Create(ErrorCode.RESUMABLE_ID_INVALID_400).ToString());
            }

            if (!Guid.TryParse(resumableId, out Guid resumableIdGuid))
            {
                // As in PUT, a present but non-GUID id gives 404.
                return NotFound();
            };

            var callerInfo = _callerInfoHelper.GetCallerUserInfo(this.RequestContext.Principal.Identity);
            ResumableResult resumableResult;
            try
            {
                resumableResult = await _resumableUploadRepository.GetResumableResultByIdAsync(resumableIdGuid, callerInfo.tenantId.Value);
            }
            catch (Exception ex)
            {
                WebApiLogger.GetNLogger(callerInfo.userId).Error(ex, $"Unexpected error occurred.");
                return InternalServerError();
            }

            if (resumableResult == null)
            {
                return NotFound();
            }
            // Records of other tenants are answered with 404, as in PUT.
            if (resumableResult.TenantId != callerInfo.tenantId)
            {
                return NotFound();
            }
            string tempStoragePath = null;

            try
            {
                // The stored type is parsed with Enum.Parse, which throws on an unknown name; that
                // exception lands in the catch and gives 500.
                var fileType = (FileUploadsRepository.FileTypes)Enum.Parse(typeof(FileUploadsRepository.FileTypes), resumableResult.FileType);
                tempStoragePath = Path.Combine(await _fileUploadsRepository.GetFileStorageRootPath(fileType), TempDirectoryName);
            }
            catch (Exception ex)
            {
                WebApiLogger.GetNLogger(callerInfo.userId).Error(ex, $"Error occurred while getting destination folder for uploads.");
                return InternalServerError();
            }

            long currentTempFileSize = 0;
            // Concatenating the nullable GUID yields its usual string form, so this matches the
            // name built in PUT from the parsed GUID.
            var tempFileFileName = BodyPartString + resumableResult.ResumableId + TempFileExtension;
            string tempFilePath = Path.Combine(tempStoragePath, tempFileFileName);
            try
            {
                // Any failure reading the staged file's size, such as a missing file, gives 500
                // rather than 404.
                currentTempFileSize = _fileSystemUtils.GetFileSize(tempFilePath);
            }
            catch (Exception ex)
            {
                WebApiLogger.GetNLogger(callerInfo.userId).Error(ex, $"Unexpected error occurred while getting file size of {tempFilePath}.");
                return InternalServerError();
            }
            // UploadedBytes is replaced with the size on disk, so it reflects every appended chunk
            // and not the value stored when the upload began.
            resumableResult.UploadedBytes = currentTempFileSize;
            return Ok(resumableResult);
        }

        /// <summary>
        /// Lists the tenant's resumable uploads of one file type, each with its current progress
        /// from disk.
        /// </summary>
        [Route("resumables")]
        [HttpGet]
        [ResponseType(typeof(List<ResumableResult>))]
        [ScopeAuthorizationFilter(CC_ScopeEnum.TenantManager)]
        [BuiltInRoleAuthorizationFilter(RolesRepository.RoleEnum.TenantAdministrator)]
        public async Task<IHttpActionResult> GetResumableCollectionAsync(string fileType = null)
        {
            //Verify file type
            if (!Enum.TryParse(fileType, true, out FileUploadsRepository.FileTypes fileTypeAux))
            {
                return BadRequest(ExtendedError.Create(ErrorCode.FILETYPE_NOT_SUPPORTED_400).ToString());
            }

            //Get Caller Info
            var callerInfo = _callerInfoHelper.GetCallerUserInfo(this.RequestContext.Principal.Identity);

            //Build folder path
            string tempStoragePath;
            try
            {
                tempStoragePath = Path.Combine(await _fileUploadsRepository.GetFileStorageRootPath(fileTypeAux), TempDirectoryName);
            }
            catch (Exception ex)
            {
                WebApiLogger.GetNLogger(callerInfo.userId).Error(ex, $"Error occurred while defining the destination folder path based on the file extension");
                return InternalServerError();
            }

            List<ResumableResult> resumableDetailsCollection = null;
            try
            {
                // The repository instance is passed along, together with the file type and tenant
                // id.
                resumableDetailsCollection = await _resumableUploadRepository.GetResumableResultCollectionAsync(fileTypeAux, _fileUploadsRepository, callerInfo.tenantId.Value);
            }
            catch (Exception ex)
            {
                WebApiLogger.GetNLogger(callerInfo.userId).Error(ex, $"Error occurred while defining the destination folder path based on the file extension");
                return InternalServerError();
            }

            // Each entry's UploadedBytes is filled from its staged file; an empty list skips the
            // loop and returns 200 with an empty array.
            foreach (ResumableResult resumableResultObject in resumableDetailsCollection)
            {
                var tempFileFileName = BodyPartString + resumableResultObject.ResumableId.ToString() + TempFileExtension;
                string tempFilePath = Path.Combine(tempStoragePath, tempFileFileName);

                try
                {
                    long fileSize = _fileSystemUtils.GetFileSize(tempFilePath);
                    resumableResultObject.UploadedBytes = fileSize;
                }
                catch (Exception ex)
                {
                    WebApiLogger.GetNLogger().Error(ex, $"Error occurred getting file size of {tempFilePath}.");
                    // A single unreadable staged file fails the whole listing with 500 instead of
                    // skipping that entry.
                    return InternalServerError();
                }
            }

            return Ok(resumableDetailsCollection);
        }

        /// <summary>
        /// Cancels a resumable upload by removing its record and its staged .temp file, then
        /// answers 204.
        /// </summary>
        [Route("resumables/{resumableId?}")]
        [HttpDelete]
        [ScopeAuthorizationFilter(CC_ScopeEnum.TenantManager)]
        [BuiltInRoleAuthorizationFilter(RolesRepository.RoleEnum.TenantAdministrator)]
        public async Task<IHttpActionResult> DeleteResumableByIdAsync(string resumableId = null)
        {
            //Validate resumableId
            if (String.IsNullOrEmpty(resumableId))
            {
                return BadRequest(ExtendedError.Create(ErrorCode.RESUMABLE_ID_INVALID_400).ToString());
            }

            if (!Guid.TryParse(resumableId, out Guid resumableIdGuid))
            {
                return NotFound();
            };

            var callerInfo = _callerInfoHelper.GetCallerUserInfo(this.RequestContext.Principal.Identity);
            ResumableResult resumableResult;

            try
            {
                resumableResult = await _resumableUploadRepository.GetResumableResultByIdAsync(resumableIdGuid, callerInfo.tenantId.Value);
            }
            catch (Exception ex)
            {
                WebApiLogger.GetNLogger(callerInfo.userId).Error(ex, $"Unexpected error occurred.");
                return InternalServerError();
            }

            if (resumableResult == null)
            {
                return NotFound();
            }
            // Records of other tenants are answered with 404, as in PUT and GET.
            if (resumableResult.TenantId != callerInfo.tenantId)
            {
                return NotFound();
            }
            try
            {
                //delete resumable record from db
                if (!_resumableUploadRepository.DeleteResumableByIdAsync(resumableResult.ResumableId.Value))
                {
                    WebApiLogger.GetNLogger(callerInfo.userId).Error($"Resumable record {resumableResult.ResumableId} did not get deleted from the database after validating that it exists.");
                    return InternalServerError();
                }
            }
            catch (Exception ex)
            {
                WebApiLogger.GetNLogger(callerInfo.userId).Error(ex, $"Error occurred trying to delete resumable upload {resumableResult.ResumableId}.");
                return InternalServerError();
            }

            // cleanup staged file
            try
            {
                // The staged path is rebuilt from the stored file type and id in the same way as
                // in GET; since the record is already gone, a failure here returns 500 with only
                // the file left.
                var fileType = (FileUploadsRepository.FileTypes)Enum.Parse(typeof(FileUploadsRepository.FileTypes), resumableResult.FileType);
                var tempStoragePath = Path.Combine(await _fileUploadsRepository.GetFileStorageRootPath(fileType), TempDirectoryName);
                var tempFileFileName = BodyPartString + resumableResult.ResumableId + TempFileExtension;
                string tempFilePath = Path.Combine(tempStoragePath, tempFileFileName);
                _fileSystemUtils.DeleteFile(tempFilePath);
            }
            catch (Exception ex)
            {
                WebApiLogger.GetNLogger(callerInfo.userId).Error(ex, $"Error occurred deleting resumable upload file.");
                return InternalServerError();
            }

            var httpCallerInfo = _emaAuditLogger.GetHttpCallerInfo(Request);
            await _emaAuditLogger.LogAuditAsync(new EmaAuditLogEntry
            {
                Source = LogEventSource.WebApi,
                Action = LogEventAction.ResumableUploadDelete,
                TenantId = callerInfo.tenantId,
                Uri = httpCallerInfo.Uri,
                ResourceId = resumableId,
                ResourceType = LogResourceType.RESUMABLE_UPLOAD,
                ResourceName = resumableResult.FileName,
                CallerId = callerInfo.userId,
                CallerName = callerInfo.userName,
                CallerIpAddress = httpCallerInfo.CallerIPAddress,
                CallerUserAgent = httpCallerInfo.CallerUserAgent,
                Event = $"User '{callerInfo.userName}' cancelled a resumable upload.",
                ExecutionStartTimeUtc = _execTimeStartUtc,
                ExecutionEndTimeUtc = DateTime.UtcNow
            });

            // 204 carries no body on success.
            return StatusCode(HttpStatusCode.NoContent);
        }

        /// <summary>
        /// Returns true only when the request held exactly one file part. With zero parts nothing
        /// needs deleting; with two or more, every stored part is deleted so the caller can return
        /// 400 without cleanup. The count comes in separately from the collection it describes.
        /// </summary>
        private bool ValidateFileDataContainsOneFile(int fileDataCount, CallerUserInfo callerInfo, Collection<IMultipartFileDataWrapper> fileData)
        {
            if (fileDataCount == 0)
            {
                WebApiLogger.GetNLogger(callerInfo.userId).Debug($"Upload request has {fileDataCount} files instead of 1.");
                return false;
            }
            if (fileDataCount > 1)
            {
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
        /// Checks the name in order: allowed characters, length at most MaxFileNameLength, then an
        /// .iso or .img ending in any case, so "Disk.ISO" passes and "disk.vhd" fails with
        /// FILETYPE_NOT_SUPPORTED_400. Each failure deletes the staged part at localFilePath before
        /// returning, so callers only turn the error code into a 400; on success the code is
        /// SUCCESS.
        /// </summary>
        private bool IsValidUsbrFileName(string fileName, string localFilePath, out ErrorCode errorCode)
        {
            if (!_fileSystemUtils.IsFileNameValid(fileName))
            {
                _fileSystemUtils.TryDeleteFile(localFilePath);
                errorCode = ErrorCode.FILENAME_INVALID_CHARS_400;
                return false;
            }
            if (fileName.Length > MaxFileNameLength)
            {
                _fileSystemUtils.TryDeleteFile(localFilePath);
                errorCode = ErrorCode.FILENAME_EXCEEDED_MAXLEN_400;
                return false;
            }

            bool endsWithIso = fileName.EndsWith(".iso", StringComparison.OrdinalIgnoreCase);
            bool endsWithImg = fileName.EndsWith(".img", StringComparison.OrdinalIgnoreCase);

            if (!endsWithIso && !endsWithImg)
            {
                _fileSystemUtils.TryDeleteFile(localFilePath);
                errorCode = ErrorCode.FILETYPE_NOT_SUPPORTED_400;
                return false;
            }

            errorCode = ErrorCode.SUCCESS;
            return true;
        }

        /// <summary>
        /// Resolves the storage root for a file type and its Temp subfolder, e.g. root and
        /// root\Temp. Exceptions are logged and turned into success = false with null paths, so
        /// callers check the flag instead of catching.
        /// </summary>
        private async Task<(string fileStorageRootPath, string tempStoragePath, bool success)> GetStoragePaths(FileUploadsRepository.FileTypes fileType, CallerUserInfo callerInfo)
        {
            string fileStorageRootPath = null;
            string tempStoragePath = null;
            bool success = true;

            try
            {
                fileStorageRootPath = await _fileUploadsRepository.GetFileStorageRootPath(fileType);
                tempStoragePath = Path.Combine(fileStorageRootPath, TempDirectoryName);
            }
            catch (Exception ex)
            {
                WebApiLogger.GetNLogger(callerInfo.userId).Error(ex, $"Error occurred while defining the destination folder path based on the file extension");
                success = false;
            }
            return (fileStorageRootPath, tempStoragePath, success);
        }

        /// <summary>
        /// Reads the multipart body through the repository's provider, which writes the file part
        /// into tempStoragePath and collects form fields; it is passed the current HttpContext and
        /// the request. On failure the error is logged and the pair (null, false) returned, so
        /// callers must check the flag before touching the provider.
        /// </summary>
        private async Task<(IMultipartFormDataStreamProviderWrapper, bool)> GetStream(string tempStoragePath, CallerUserInfo callerInfo)
        {
            IMultipartFormDataStreamProviderWrapper streamProviderWrapper = null;
            try
            {
                streamProviderWrapper = await _fileUploadsRepository.CreateMultipartFormDataStreamProviderWrapper(tempStoragePath, System.Web.HttpContext.Current, Request);
            }
            catch (Exception ex)
            {
                WebApiLogger.GetNLogger(callerInfo.userId).Error(ex, "Unexpected error occurred.");
                return (streamProviderWrapper, false);
            }
            return (streamProviderWrapper, true);
        }

        /// <summary>
        /// Compares a byte count with the tenant's remaining capacity for the file type. Equality
        /// passes, so with 2,000,000 bytes left a 2,000,000-byte file succeeds and a 2,000,001-byte
        /// file returns FILE_SIZE_EXCEEDS_REMAINING_STORAGE_400 with false; exceptions from the
        /// capacity lookup are not caught here.
        /// </summary>
        private async Task<(ErrorCode, bool)> IsFileSizeLessThanRemainingStorageCapacity(long fileSizeInBytes, CallerUserInfo callerInfo, FileUploadsRepository.FileTypes fileType)
        {
            //Get remaining storage capacity and validate file size
            var remainingStorageCapacity = await _fileUploadsRepository.GetRemainingStorageCapacityAsync(callerInfo.tenantId.Value, fileType);

            if (fileSizeInBytes > remainingStorageCapacity)
            {
                return (ErrorCode.FILE_SIZE_EXCEEDS_REMAINING_STORAGE_400, false);
            }
            else
            {
                return (ErrorCode.SUCCESS, true);
            }
        }

        /// <summary>
        /// Creates the folder only when it is missing, and sets permissions to inherit only on a
        /// folder it just created, so an existing folder's permissions stay as they are.
        /// </summary>
        private void EnsureDirectoryExists(string directoryPath)
        {
            //Create temp folder if it does not exist already
            if (!_fileSystemUtils.DirectoryExists(directoryPath))
            {
                _fileSystemUtils.CreateDirectory(directoryPath);
                _fileSystemUtils.SetPermissionsToInherit(directoryPath);
            }
        }

        /// <summary>
        /// Returns the first value of a form field, or an empty string when the field is absent, so
        /// callers can Trim or ToLower the result without a null check; extra values for the same
        /// field are ignored.
        /// </summary>
        private string GetFormDataValue(IMultipartFormDataStreamProviderWrapper streamProviderWrapper, string value)
        {
            if (streamProviderWrapper.FormData.GetValues(value) == null)
                return string.Empty;

            return (streamProviderWrapper.FormData.GetValues(value) ?? Array.Empty<string>()).First();
        }

    }
}
