/*
 * Accepts ISO and IMG image uploads for the caller's tenant, either whole in one multipart request
 * or in chunks through a resumable session. Each finished file is moved into the tenant's folder
 * under the storage root for its file type, registered through the USBR repository and written to
 * the audit log. Every upload action reads the multipart body into a Temp folder beneath that
 * root, and the private helpers resolve the paths, read the stream, and check the single-file
 * rule, the name and the quota. A resumable session is a stored record plus one accumulating file
 * named BodyPart_{id}.temp in that Temp folder, and the status actions report that file's size on
 * disk as the uploaded bytes. The first POST creates both, each PUT appends until the size equals
 * the declared total, and DELETE or an expired PUT removes both.
 */
using MeshServersCommon.code.FileManagement;
using static MeshServersCommon.code.Globals;
using MeshServersCommon.code.Logging;
using static MeshServersCommon.MeshDatabase;
using MeshServersCommon.UserRoleSystem.Repositories;
using MeshWebCore.WebApi.Filters;
using MeshWebCore.WebApi.Helpers;
using MeshWebCore.WebApi.Loggers;
using MeshWebCore.WebApi.Models;
using MeshWebCore.WebApi.V13.Models;
using FirstChunkMetadata = MeshWebCore.WebApi.V13.Models.FirstChunkMetadata;
using MeshWebCore.WebApi.V13.Models.Repositories;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using System.Web;
using System.Web.Http;
using System.Web.Http.Description;

namespace MeshWebCore.WebApi.V13.Controllers
{
    /// <summary>
    /// Web API normally creates one controller instance per request, so the fields set in the
    /// constructor describe a single call.
    /// </summary>
    [RouteMultiPrefix("api/v13/fileUploads")]
    public class FileUploadsV13Controller : ApiController
    {
        /// <summary>
        /// Subfolder under each file type's storage root that receives multipart bodies and
        /// resumable .temp files. Every action rebuilds the Temp path from this value, so files
        /// written under an earlier value would no longer be found.
        /// </summary>
        public static readonly string TempDirectoryName = "Temp";
        /// <summary>
        /// Prefix of the accumulated session file. With the session Guid and TempFileExtension it
        /// forms BodyPart_{guid}.temp, which PUT, GET and DELETE rebuild from the id without
        /// storing the path anywhere.
        /// </summary>
        public static readonly string BodyPartString = "BodyPart_";
        /// <summary>
        /// Suffix the first POST adds when it renames a partial chunk. Later requests locate the
        /// session file by this same suffix, so the rename and the lookups must agree on it.
        /// </summary>
        public static readonly string TempFileExtension = ".temp";
        /// <summary>
        /// Upper bound on the characters in an image file name, checked in IsValidUsbrFileName
        /// after the character check: a 128-character name passes and 129 is rejected.
        /// </summary>
        public readonly int MaxFileNameLength = 128;
        /// <summary>
        /// Compared after Trim, so surrounding whitespace does not count: 250 characters followed
        /// by 10 trailing spaces pass.
        /// </summary>
        public readonly int MaxDescriptionLength = 256;

        /// <summary>
        /// Resolves the tenant and user ids from the request principal. Every action scopes its
        /// lookups, storage paths and audit entries by them.
        /// </summary>
        private readonly ICallerInfoHelper _callerInfoHelper;
        /// <summary>
        /// Supplies storage roots per file type, the remaining quota, the multipart content check,
        /// the multipart stream provider and resource URIs for registered images.
        /// </summary>
        private readonly IFileUploadsRepository _fileUploadsRepository;
        /// <summary>
        /// Wraps the disk operations the controller performs itself: size, hash, move, append,
        /// delete and directory creation.
        /// </summary>
        private readonly IFileSystemUtils _fileSystemUtils;
        /// <summary>
        /// Checks that a file name is unique within a tenant and registers finished images. The
        /// returned metadata's UsbrImageId becomes the resource id.
        /// </summary>
        private readonly IUsbrManagementRepository _usbrManagementRepository;
        /// <summary>
        /// Holds resumable session records. A record is created on the first chunk, read by id or
        /// by file type, and deleted on completion, expiry or cancel. The record's FileSize,
        /// FileName, Description and EnforceSecureBoot are what the final PUT registers.
        /// </summary>
        private readonly IResumableUploadRepository _resumableUploadRepository;
        /// <summary>
        /// Writes the audit entries for image registration and for resumable session create, append
        /// and delete.
        /// </summary>
        private readonly IEmaAuditLogger _emaAuditLogger;
        /// <summary>
        /// UTC time of construction, reported as ExecutionStartTimeUtc in every audit entry. The
        /// end time is taken when each entry is built.
        /// </summary>
        private readonly DateTime _execTimeStartUtc;

        public FileUploadsV13Controller(ICallerInfoHelper callerInfoHelper, IFileUploadsRepository fileUploadsRepository,
            IFileSystemUtils fileSystemUtils, IUsbrManagementRepository usbrManagementRepository,
            IResumableUploadRepository resumableUploadRepository, IEmaAuditLogger emaAuditLogger)
        {
            _callerInfoHelper = callerInfoHelper;
            _fileUploadsRepository = fileUploadsRepository;
            _fileSystemUtils = fileSystemUtils;
            _usbrManagementRepository = usbrManagementRepository;
            _resumableUploadRepository = resumableUploadRepository;
            _emaAuditLogger = emaAuditLogger;
            // Captured once here rather than in each action, so every audit entry from this
            // instance shares the same start time.
            _execTimeStartUtc = DateTime.UtcNow;
        }

        /// <summary>
        /// Gets file uploads settings based on given file type
        /// </summary>
        /// <response code="200">OK</response>
        /// <response code="400">File type not supported.</response>
        [Route("settings")]
        [HttpGet]
        [ResponseType(typeof(FileUploadsSettings))]
        [BuiltInRoleAuthorizationFilter(RolesRepository.RoleEnum.TenantAdministrator)]
        [ScopeAuthorizationFilter(CC_ScopeEnum.TenantManager)]
        public async Task<IHttpActionResult> GetSettings(string fileType = null)
        {
            CallerUserInfo callerInfo = _callerInfoHelper.GetCallerUserInfo(RequestContext.Principal.Identity);
            Guid tenantId = callerInfo.tenantId.Value;

            // Check the fileType parameter is valid
            if (!Enum.TryParse(fileType, true, out FileUploadsRepository.FileTypes selectedFileType))
                return BadRequest(ExtendedError.Create(ErrorCode.FILETYPE_NOT_SUPPORTED_400).ToString());

            // Reached only with a parsed file type. The case-insensitive TryParse above accepts
            // any casing of a FileTypes name, while a missing or unknown fileType returns 400
            // before the repository is queried.
            FileUploadsSettings fileUploadsSettings;

            try
            {
                fileUploadsSettings = await _fileUploadsRepository.GetFileUploadsSettingsAsync(selectedFileType, tenantId);
            }
            catch (Exception ex)
            {
                // Repository failures are logged under the caller's user id and reported as a bare
                // 500, so the exception details do not appear in the response.
                WebApiLogger.GetNLogger(callerInfo.userId).Error(ex, "Error retrieving file upload settings");
                return InternalServerError();
            }

            return Ok(fileUploadsSettings);
        }


        /// <summary>
        /// Upload a file in storage and register the USB/USBR image
        /// </summary>
        /// <remarks>
        /// Use this API to upload image files e.g. *.ISO and *.IMG in a single request.
        /// Content-Type: multipart/form-data
        /// Form data: file, description, enforceSecureBoot
        /// </remarks>
        [Route("singleRequests")]
        [HttpPost]
        [ResponseType(typeof(SingleRequestResult))]
        [BuiltInRoleAuthorizationFilter(RolesRepository.RoleEnum.TenantAdministrator)]
        [ScopeAuthorizationFilter(CC_ScopeEnum.TenantManager)]
        public async Task<IHttpActionResult> PostSingleRequestAsync(String fileType = null)
        {
            // Check the fileType parameter is valid
            if (!Enum.TryParse(fileType, true, out FileUploadsRepository.FileTypes fileTypeAux))
                return BadRequest(ExtendedError.Create(ErrorCode.FILETYPE_NOT_SUPPORTED_400).ToString());

            // The flow is: check the media type, resolve paths, read the body into Temp, and
            // validate the single file and its form fields. Then it checks name uniqueness and
            // quota, hashes the file, moves it into the tenant folder, registers it, writes the
            // audit entry and answers 201 with the resource URI.
            CallerUserInfo callerInfo = _callerInfoHelper.GetCallerUserInfo(RequestContext.Principal.Identity);

            // Paths initialization 
            string fileStorageRootPath;
            string tempStoragePath;

            // Checked before GetStream, so a non-multipart body is refused with 415 before
            // anything is written to disk.
            if (!_fileUploadsRepository.IsMimeMultipartContent(Request))
            {
                return StatusCode(HttpStatusCode.UnsupportedMediaType);
            }

            // GetStoragePaths has already logged any failure, so a false success only needs to
            // become a 500 here.
            var pathsCreationResult = await GetStoragePaths(fileTypeAux, callerInfo);
            fileStorageRootPath = pathsCreationResult.fileStorageRootPath;
            tempStoragePath = pathsCreationResult.tempStoragePath;

            if (!pathsCreationResult.success)
            {

                return InternalServerError();
            }

            try
            {
                // Must run before GetStream, because the stream provider is given this folder for
                // the uploaded parts. The folder is created only when it is missing.
                EnsureDirectoryExists(tempStoragePath);
            }
            catch (Exception ex)
            {
                WebApiLogger.GetNLogger(callerInfo.userId).Error(ex, $"Error occurred while ensuring directory exists: {tempStoragePath}");
                return InternalServerError();
            }

            // Reads the whole multipart body. From here on the uploaded part exists as a file, and
            // the rejection branches below call TryDeleteFile on it.
            var getStreamResult = await GetStream(tempStoragePath, callerInfo);

            var streamProviderWrapper = getStreamResult.streamProviderWrapper;

            if (!getStreamResult.success)
            {
                return InternalServerError();
            }

            Collection<IMultipartFileDataWrapper> fileData = streamProviderWrapper.FileDataWrapper;

            // Zero files and more than one file both give 400. With more than one, the helper has
            // already deleted every part it received.
            if (!ValidateFileDataContainsOneFile(fileData.Count, callerInfo, fileData))
            {
                return BadRequest(ExtendedError.Create(ErrorCode.FILE_ONLY_ONE_PER_REQUEST_400).ToString());
            }

            // In this flow the image name comes from the multipart part itself. The resumable flow
            // reads it from the fileName form field instead.
            IMultipartFileDataWrapper uploadedFile = fileData.First();

            string fileName = uploadedFile.FileName;
            string localFilePath = uploadedFile.LocalFileName;

            // A missing form field reads as an empty string, so description defaults to empty and
            // Trim never sees null.
            string description = GetFormDataValue(streamProviderWrapper, "description").Trim();
            // Only a case-insensitive "true" turns secure boot on. "True" gives true, while "1",
            // "yes" or a missing field give false.
            bool enforceSecureBoot = String.Compare(GetFormDataValue(streamProviderWrapper, "enforceSecureBoot").ToLower(), "true") == 0;

            if (description.Length > MaxDescriptionLength)
            {
                // delete the single request file that was uploaded in Temp folder 
                _fileSystemUtils.TryDeleteFile(localFilePath);

                return BadRequest(ExtendedError.Create(ErrorCode.DESCRIPTION_EXCEEDED_MAXLEN_400).ToString());
            }

            // IsValidUsbrFileName deletes the uploaded file itself when it rejects the name, which
            // is why this branch does no cleanup.
            if (!IsValidUsbrFileName(fileName, localFilePath, out ErrorCode errorCode))
            {
                return BadRequest(ExtendedError.Create(errorCode).ToString());
            }

            // Validation FILE NAME ALREADY EXISTS
            if (!await _usbrManagementRepository.IsFileNameUniquePerTenantAsync(callerInfo.tenantId.Value, fileName))
            {
                // delete the single request file that was uploaded in Temp folder because it failed validation later
                _fileSystemUtils.TryDeleteFile(localFilePath);

                // Generate request failure response
                HttpResponseMessage errorConflictResponse = Request.CreateErrorResponse(
                    HttpStatusCode.Conflict,
                    ExtendedError.Create(ErrorCode.FILENAME_ALREADY_EXISTS_OR_RESERVED_409).ToString())
                    ;
                return ResponseMessage(errorConflictResponse);
            }

            long fileSizeInBytes;
            try
            {
                // The size is measured on the file actually written rather than taken from the
                // client, so the quota check below uses real bytes.
                fileSizeInBytes = _fileSystemUtils.GetFileSize(localFilePath);
            }
            catch (Exception e)
            {
                _fileSystemUtils.TryDeleteFile(localFilePath);
                WebApiLogger.GetNLogger(callerInfo.userId).Error(e, $"Error occurred while getting fileSize: {localFilePath}");
                return InternalServerError();
            }

            // The helper rejects only files larger than the remaining capacity, so a file exactly
            // equal to it still passes.
            var storageCapacityResult = await IsFileSizeLessThanRemainingStorageCapacity(
                fileSizeInBytes,
                callerInfo,
                fileTypeAux
                );

            if (!storageCapacityResult.success)
            {
                _fileSystemUtils.TryDeleteFile(localFilePath);
                return BadRequest(ExtendedError.Create(storageCapacityResult.errorCode).ToString());
            }

            byte[] fileHash;
            try
            {
                // The hash is computed on the Temp copy before the move, so a hashing failure
                // leaves nothing in the tenant folder.
                fileHash = _fileSystemUtils.ComputeFileHash(localFilePath);
            }
            catch (Exception e)
            {
                _fileSystemUtils.TryDeleteFile(localFilePath);
                WebApiLogger.GetNLogger(callerInfo.userId).Error(e, $"Error occurred while calculating hash of file: {localFilePath}");
                return InternalServerError();
            }

            string completedFilePath = null;
            try
            {
                // The final location is {storage root}/{tenant id}/{file name}. Uniqueness of the
                // name among the tenant's registered images was checked above.
                completedFilePath = Path.Combine(fileStorageRootPath, callerInfo.tenantId.ToString(), fileName);
                _fileSystemUtils.MoveFile(localFilePath, completedFilePath);
            }
            catch (Exception e)
            {
                // Cleanup targets the destination path, which is assigned before the move is
                // attempted.
                _fileSystemUtils.TryDeleteFile(completedFilePath);
                WebApiLogger.GetNLogger(callerInfo.userId).Error(e, $"Error occurred while moving the file into the final destination. Folder Path: {fileStorageRootPath}");
                return InternalServerError();
            }

            UsbrImageMetadata usbrImageMetadata;
            try
            {
                var newUsbrImage = new UsbrImageMetadata
                {
                    FileBytes = fileSizeInBytes,
                    FileDescription = description,
                    FileHash = fileHash,
                    FileName = fileName,
                    TenantId = callerInfo.tenantId.Value,
                    EnforceSecureBoot = enforceSecureBoot
                };

                // Registration runs only after a successful move, so the stored metadata refers to
                // a file that is already in place. If registration throws, the moved file is
                // deleted.
                usbrImageMetadata = await _usbrManagementRepository.RegisterAsync(newUsbrImage);
            }
            catch (Exception ex)
            {
                _fileSystemUtils.TryDeleteFile(completedFilePath);
                WebApiLogger.GetNLogger(callerInfo.userId).Error(ex, "Error occurred while registering the file into the database");
                return InternalServerError();
            }

            // The registered id, not the file name, is what the resource URI and the audit entry
            // use to identify the image.
            string fileId = usbrImageMetadata.UsbrImageId.ToString();

            // Builds the URI of the new image resource from the request and its id. It is the only
            // field of SingleRequestResult set here.
            _fileUploadsRepository.TryCreateUsbrImageResourceUri(Request, fileId, out string generatedUri);
            SingleRequestResult requestStatus = new SingleRequestResult
            {
                ResourceUri = generatedUri
            };

            HttpCallerInfo callerHttpInfo = _emaAuditLogger.GetHttpCallerInfo(Request);
            // The audit entry is written only after registration succeeds, with the end time taken
            // as the entry is built.
            await _emaAuditLogger.LogAuditAsync(new EmaAuditLogEntry
            {
                Source = LogEventSource.WebApi,
                Action = LogEventAction.FileUploadRegister,
                TenantId = callerInfo.tenantId,
                Uri = callerHttpInfo.Uri,
                ResourceId = fileId,
                ResourceType = LogResourceType.USBR_IMAGE,
                ResourceName = fileName,
                CallerId = callerInfo.userId,
                CallerName = callerInfo.userName,
                CallerIpAddress = callerHttpInfo.CallerIPAddress,
                CallerUserAgent = callerHttpInfo.CallerUserAgent,
                Event = $"User '{callerInfo.userName}' uploaded an image file.",
                ExecutionStartTimeUtc = _execTimeStartUtc,
                ExecutionEndTimeUtc = DateTime.UtcNow
            });

            // The 201 response carries the SingleRequestResult in its body.
            return ResponseMessage(Request.CreateResponse(HttpStatusCode.Created, requestStatus));

        }

        /// <summary>
        /// Begins a resumable upload session
        /// </summary>
        /// <remarks>
        /// Content-Type: multipart/form-data
        /// Form data: file (first chunk), fileName, fileSize, description, enforceSecureBoot
        /// If the first chunk holds the whole file, the image is registered and 201 is returned.
        /// Otherwise a resumable session is created and 202 is returned with its `ResumableId`;
        /// subsequent chunks are sent with PUT /api/v13/fileUploads/resumables/{resumableId}
        /// and the progress can be read with GET /api/v13/fileUploads/resumables/{resumableId}.
        /// </remarks>
        /// <response code="201">Created</response>
        /// <response code="202">Accepted</response>
        /// <response code="400">Bad Request</response>
        [Route("resumables")]
        [HttpPost]
        [ResponseType(typeof(ResumableResult))]
        [BuiltInRoleAuthorizationFilter(RolesRepository.RoleEnum.TenantAdministrator)]
        [ScopeAuthorizationFilter(CC_ScopeEnum.TenantManager)]
        public async Task<IHttpActionResult> PostResumableFirstRequestAsync(String fileType = null)
        {
            // Check the fileType parameter is valid
            if (!Enum.TryParse(fileType, true, out FileUploadsRepository.FileTypes fileTypeAux))
                return BadRequest(ExtendedError.Create(ErrorCode.FILETYPE_NOT_SUPPORTED_400).ToString());

            // This flow uses the same path, stream and single-file steps as the single request.
            // Then the declared fileSize decides the outcome: finish at once with 201, or open a
            // session with 202.
            CallerUserInfo callerInfo = _callerInfoHelper.GetCallerUserInfo(RequestContext.Principal.Identity);

            // Refused with 415 before any body bytes are written to Temp.
            if (!_fileUploadsRepository.IsMimeMultipartContent(Request))
            {
                return StatusCode(HttpStatusCode.UnsupportedMediaType);
            }

            // Paths initialization
            string fileStorageRootPath;
            string tempStoragePath;

            var pathsCreationResult = await GetStoragePaths(fileTypeAux, callerInfo);
            fileStorageRootPath = pathsCreationResult.fileStorageRootPath;
            tempStoragePath = pathsCreationResult.tempStoragePath;

            if (!pathsCreationResult.success)
            {
                return InternalServerError();
            }

            try
            {
                // The Temp folder must exist before the provider writes the first chunk into it.
                EnsureDirectoryExists(tempStoragePath);
            }
            catch (Exception ex)
            {
                WebApiLogger.GetNLogger(callerInfo.userId).Error(ex, $"Error occurred while ensuring directory exists: {tempStoragePath}");
                return InternalServerError();
            }

            // After this read, the first chunk is a file in Temp named by the provider. The Guid
            // at the end of that name becomes the session id.
            var getStreamResult = await GetStream(tempStoragePath, callerInfo);

            var streamProviderWrapper = getStreamResult.streamProviderWrapper;

            if (!getStreamResult.success)
            {
                return InternalServerError();
            }

            Collection<IMultipartFileDataWrapper> fileData = streamProviderWrapper.FileDataWrapper;

            if (!ValidateFileDataContainsOneFile(fileData.Count, callerInfo, fileData))
            {
                return BadRequest(ExtendedError.Create(ErrorCode.FILE_ONLY_ONE_PER_REQUEST_400).ToString());
            }

            IMultipartFileDataWrapper uploadedFile = fileData.First();

            // This is the only handle on the chunk on disk, and each rejection below deletes it.
            string localFilePath = uploadedFile.LocalFileName;

            // Content validation
            NameValueCollection formDataProperties = streamProviderWrapper.FormData;
            // Unlike the single request, the image name is the trimmed fileName form field. A
            // missing field leaves it null for IsValidUsbrFileName to judge.
            string fileName = formDataProperties.GetValues("fileName")?.First();
            fileName = fileName?.Trim();

            // A rejected name has its chunk deleted inside the helper.
            if (!IsValidUsbrFileName(fileName, localFilePath, out ErrorCode errorCode))
            {
                return BadRequest(ExtendedError.Create(errorCode).ToString());
            }

            // Parse file size and validate
            if (!long.TryParse(formDataProperties.GetValues("fileSize")?.FirstOrDefault(), out var fileSize) ||
                fileSize <= 0)
            {
                // Reached when fileSize is missing, not a whole number, zero or negative. For
                // example, "0", "-5" and "abc" all land here, while "1048576" does not.
                _fileSystemUtils.TryDeleteFile(localFilePath);
                return BadRequest(ExtendedError.Create(ErrorCode.RESUMABLE_FILE_SIZE_REQUESTED_INVALID_400).ToString());
            }

            // Same empty-string defaults and "true" rule as in the single request.
            string description = GetFormDataValue(streamProviderWrapper, "description").Trim();
            bool enforceSecureBoot = String.Compare(GetFormDataValue(streamProviderWrapper, "enforceSecureBoot").ToLower(), "true") == 0;

            if (description.Length > MaxDescriptionLength)
            {
                _fileSystemUtils.TryDeleteFile(localFilePath);
                return BadRequest(ExtendedError.Create(ErrorCode.DESCRIPTION_EXCEEDED_MAXLEN_400).ToString());
            }

            // The quota is checked against the declared total, not against this chunk, and only in
            // this first request. The PUT action does not check it again.
            var storageCapacityResult = await IsFileSizeLessThanRemainingStorageCapacity(
                fileSize,
                callerInfo,
                fileTypeAux
                );

            if (!storageCapacityResult.success)
            {
                _fileSystemUtils.TryDeleteFile(localFilePath);
                return BadRequest(ExtendedError.Create(storageCapacityResult.errorCode).ToString());
            }

            // Validate if file name exists
            if (!await _usbrManagementRepository.IsFileNameUniquePerTenantAsync(callerInfo.tenantId.Value, fileName))
            {
                // A name clash within the tenant gives 409 with the chunk removed, before any
                // session exists.
                _fileSystemUtils.TryDeleteFile(localFilePath);
                HttpResponseMessage errorConflictResponse = Request.CreateErrorResponse(
                    HttpStatusCode.Conflict,
                    ExtendedError.Create(ErrorCode.FILENAME_ALREADY_EXISTS_OR_RESERVED_409).ToString())
                    ;
                return ResponseMessage(errorConflictResponse);
            }

            // parse the guid from the file name
            Guid resumableId = Guid.Empty;
            // The session id is the text after the last underscore in the provider's file name, so
            // a file BodyPart_{guid} yields {guid}. Later requests rebuild BodyPart_{guid}.temp
            // from that id, so the rename below only matches them when the provider names chunks
            // this way.
            if (!Guid.TryParse(Path.GetFileName(localFilePath).Split('_').Last(), out resumableId))
            {
                _fileSystemUtils.TryDeleteFile(localFilePath);
                WebApiLogger.GetNLogger(callerInfo.userId).Error($"Error occurred trying to get guid from uploaded file: {localFilePath}");
                return InternalServerError();
            }

            long chunkSize = 0;
            try
            {
                // The chunk size is measured on disk and compared with the declared fileSize
                // below.
                chunkSize = _fileSystemUtils.GetFileSize(localFilePath);
            }
            catch (Exception ex)
            {
                _fileSystemUtils.TryDeleteFile(localFilePath);
                WebApiLogger.GetNLogger(callerInfo.userId).Error(ex, $"Error occurred while getting the filesize of the uploaded chunk");
                return InternalServerError();
            }

            // A first chunk larger than the declared total is refused. With fileSize 100, a
            // 120-byte chunk gives 400, a 100-byte chunk completes at once, and a 40-byte chunk
            // opens a session.
            if (chunkSize > fileSize)
            {
                _fileSystemUtils.TryDeleteFile(localFilePath);
                return BadRequest(ExtendedError.Create(ErrorCode.CHUNK_UPLOAD_INVALID_400).ToString());
            }

            // Determine the upload result to return back based off the chunk size given
            // If the chunksize is = to file size, single chunk
            // If the chunk size is < file size, multiple chunks are to be expected
            ResumableResult resumableResult;
            HttpStatusCode uploadStatusCode;

            byte[] fileHash = null;
            if (chunkSize == fileSize)
            {
                //SINGLE CHUNK UPLOAD
                //CONTINUE ON WITH UPLOAD COMPLETE PROCESS

                try
                {
                    // The single-chunk branch repeats the single-request completion: hash the Temp
                    // file, move it, register it and write the audit entry.
                    fileHash = _fileSystemUtils.ComputeFileHash(localFilePath);
                }
                catch (Exception e)
                {
                    _fileSystemUtils.TryDeleteFile(localFilePath);
                    WebApiLogger.GetNLogger(callerInfo.userId).Error(e, "Error occured computing file hash.");
                    return InternalServerError();
                }

                // Move file
                string completedFilePath = null;
                try
                {
                    // fileName has already passed IsValidUsbrFileName. The ?? keeps Path.Combine
                    // from receiving null, which it rejects with an exception.
                    completedFilePath = Path.Combine(fileStorageRootPath, callerInfo.tenantId.ToString(), fileName ?? string.Empty);
                    _fileSystemUtils.MoveFile(localFilePath, completedFilePath);
                }
                catch (Exception ex)
                {
                    // Deletes whatever may have reached the destination path, which is assigned
                    // before the move is tried.
                    _fileSystemUtils.TryDeleteFile(completedFilePath);
                    WebApiLogger.GetNLogger(callerInfo.userId).Error(ex, $"Error occurred while moving the file into the final destination. Folder Path: {fileStorageRootPath}");
                    return InternalServerError();
                }

                // Upload to db

                UsbrImageMetadata usbrImageMetadata;

                try
                {
                    // FileBytes uses the declared fileSize, which in this branch equals the
                    // chunk's measured size.
                    UsbrImageMetadata newUsbrImage = new UsbrImageMetadata
                    {
                        FileBytes = fileSize,
                        FileDescription = description,
                        FileHash = fileHash,
                        FileName = fileName,
                        TenantId = callerInfo.tenantId.Value,
                        EnforceSecureBoot = enforceSecureBoot
                    };

                    usbrImageMetadata = await _usbrManagementRepository.RegisterAsync(newUsbrImage);

                }
                catch (Exception ex)
                {
                    // If registration fails, the moved file is removed, so no unregistered image
                    // stays in the tenant folder.
                    _fileSystemUtils.TryDeleteFile(completedFilePath);
                    WebApiLogger.GetNLogger(callerInfo.userId).Error(ex, "Error occurred while registering the file into the database");
                    return InternalServerError();
                }

                string fileId = usbrImageMetadata.UsbrImageId.ToString();

                _fileUploadsRepository.TryCreateUsbrImageResourceUri(Request, fileId, out string generatedUri);

                // No session exists in this branch, so every session field is nulled. Only
                // ResourceUri and EnforceSecureBoot describe the result.
                resumableResult = new ResumableResult();
                resumableResult.ResumableId = null;
                resumableResult.UploadedBytes = null;
                resumableResult.FileType = null;
                resumableResult.FileName = null;
                resumableResult.FileSize = null;
                resumableResult.Expiration = null;
                resumableResult.ResourceUri = generatedUri;
                resumableResult.EnforceSecureBoot = enforceSecureBoot;

                HttpCallerInfo callerHttpInfo = _emaAuditLogger.GetHttpCallerInfo(Request);
                await _emaAuditLogger.LogAuditAsync(new EmaAuditLogEntry
                {
                    Source = LogEventSource.WebApi,
                    Action = LogEventAction.FileUploadRegister,
                    TenantId = callerInfo.tenantId,
                    Uri = callerHttpInfo.Uri,
                    ResourceId = fileId,
                    ResourceType = LogResourceType.USBR_IMAGE,
                    ResourceName = fileName,
                    CallerId = callerInfo.userId,
                    CallerName = callerInfo.userName,
                    CallerIpAddress = callerHttpInfo.CallerIPAddress,
                    CallerUserAgent = callerHttpInfo.CallerUserAgent,
                    Event = $"User '{callerInfo.userName}' uploaded an image file.",
                    ExecutionStartTimeUtc = _execTimeStartUtc,
                    ExecutionEndTimeUtc = DateTime.UtcNow
                });

                // 201 tells the client the upload is complete and no PUT follows.
                uploadStatusCode = HttpStatusCode.Created;

            }
            else
            {
                // MULTIPLE CHUNKS UPLOADED
                // File has more chunks to upload, rename the chunk to .temp 
                // Create EF record for the resumable upload
                string initialTempFilePath = null;
                try
                {
                    // Renames the chunk to BodyPart_{guid}.temp in the same folder. That is the
                    // accumulated file which every later PUT, GET and DELETE looks up.
                    initialTempFilePath = localFilePath + TempFileExtension;
                    _fileSystemUtils.MoveFile(localFilePath, initialTempFilePath);
                }
                catch (Exception ex)
                {
                    // Removes whatever exists under the .temp name before answering 500.
                    _fileSystemUtils.TryDeleteFile(initialTempFilePath);
                    WebApiLogger.GetNLogger(callerInfo.userId).Error(ex, "Error occurred while renaming the chunk with suffix .temp");
                    return InternalServerError();
                }

                //attempt to store status of the first chunk uploaded 
                try
                {
                    // The record keeps everything the final PUT needs to register the image: name,
                    // description, declared size, secure boot flag, tenant and uploader. Later PUT
                    // requests read no form fields, only the chunk bytes.
                    var chunkMetadata = new FirstChunkMetadata();
                    chunkMetadata.ResumableId = resumableId;
                    chunkMetadata.FileName = fileName;
                    chunkMetadata.FileType = fileTypeAux;
                    chunkMetadata.Description = description;
                    chunkMetadata.FileSize = fileSize;
                    chunkMetadata.ChunkSize = chunkSize;
                    chunkMetadata.UploadedBy = callerInfo.userId;
                    chunkMetadata.TenantId = callerInfo.tenantId.Value;
                    chunkMetadata.EnforceSecureBoot = enforceSecureBoot;

                    // The object returned by the repository is what the client receives. Its
                    // UploadedBytes is then set to the first chunk's size.
                    resumableResult = await _resumableUploadRepository.RecordFirstChunk(
                        chunkMetadata,
                        callerInfo.tenantId.Value
                        );

                    resumableResult.UploadedBytes = chunkSize;
                }
                catch (Exception ex)
                {
                    // If the record cannot be saved, the .temp file is removed, so no accumulated
                    // file remains without a session.
                    _fileSystemUtils.TryDeleteFile(initialTempFilePath);
                    WebApiLogger.GetNLogger(callerInfo.userId).Error(ex, "Error occurred while saving the Upload details into the database.");
                    return InternalServerError();
                }
                HttpCallerInfo callerHttpInfo = _emaAuditLogger.GetHttpCallerInfo(Request);

                // Audited as a session creation keyed by the session id, not as an image
                // registration.
                await _emaAuditLogger.LogAuditAsync(new EmaAuditLogEntry
                {
                    Source = LogEventSource.WebApi,
                    Action = LogEventAction.ResumableUploadCreate,
                    TenantId = callerInfo.tenantId,
                    Uri = callerHttpInfo.Uri,
                    ResourceId = resumableResult.ResumableId.ToString(),
                    ResourceType = LogResourceType.RESUMABLE_UPLOAD,
                    ResourceName = resumableResult.FileName,
                    CallerId = callerInfo.userId,
                    CallerName = callerInfo.userName,
                    CallerIpAddress = callerHttpInfo.CallerIPAddress,
                    CallerUserAgent = callerHttpInfo.CallerUserAgent,
                    Event = $"User '{callerInfo.userName}' started a resumable upload.",
                    ExecutionStartTimeUtc = _execTimeStartUtc,
                    ExecutionEndTimeUtc = DateTime.UtcNow
                });

                // 202 tells the client to continue with PUT using the returned ResumableId.
                uploadStatusCode = HttpStatusCode.Accepted;
            }

            // Output status
            return ResponseMessage(Request.CreateResponse(uploadStatusCode, resumableResult));
        }


        /// <summary>
        /// Writes a chunk to a resumable upload session
        /// </summary>
        /// <remarks>
        /// Send a PUT request with the `resumableId` in the URL to append the next chunk of the file.
        /// Content-Type: multipart/form-data
        /// </remarks>
        [Route("resumables/{resumableId?}")]
        [HttpPut]
        [ResponseType(typeof(ResumableResult))]
        [BuiltInRoleAuthorizationFilter(RolesRepository.RoleEnum.TenantAdministrator)]
        [ScopeAuthorizationFilter(CC_ScopeEnum.TenantManager)]
        public async Task<IHttpActionResult> PutResumableSubsequentRequestAsync(string resumableId = null)
        {
            // Check the resumableId parameter is valid
            if (string.IsNullOrEmpty(resumableId))
                return BadRequest(ExtendedError.Create(ErrorCode.RESUMABLE_ID_INVALID_400).ToString());

            // An empty id gives 400, but a non-Guid id gives 404, the same answer as an unknown
            // session.
            if (!Guid.TryParse(resumableId, out Guid resumableIdGuid))
            {
                return NotFound();
            }

            CallerUserInfo callerInfo = _callerInfoHelper.GetCallerUserInfo(RequestContext.Principal.Identity);

            ResumableResult resumableResult;
            try
            {
                // The session is looked up before the body is read, so an unknown id is refused
                // without writing the chunk to disk.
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

            // A session belonging to another tenant is answered with 404, the same response as a
            // session that does not exist.
            if (resumableResult.TenantId != callerInfo.tenantId)
            {
                return NotFound();
            }

            // The media type is checked only after the session is known, so an unknown id gives
            // 404 even when the content type is wrong.
            if (!_fileUploadsRepository.IsMimeMultipartContent(Request))
            {
                return StatusCode(HttpStatusCode.UnsupportedMediaType);
            }

            // The stored FileType string is parsed case-sensitively. A value that matches no
            // FileTypes name is logged and answered with 500.
            if (!Enum.TryParse(resumableResult.FileType, out FileUploadsRepository.FileTypes fileType))
            {
                WebApiLogger.GetNLogger(callerInfo.userId).Error($"Unexpected error occurred converting {resumableResult.FileType} to FileTypes enum");
                return InternalServerError();
            }

            // Paths initialization
            string fileStorageRootPath;
            string tempStoragePath;

            // The storage root follows the session's stored file type rather than a query
            // parameter, so every chunk of one session uses the same Temp folder.
            var pathsCreationResult = await GetStoragePaths(fileType, callerInfo);
            fileStorageRootPath = pathsCreationResult.fileStorageRootPath;
            tempStoragePath = pathsCreationResult.tempStoragePath;

            if (!pathsCreationResult.success)
            {
                return InternalServerError();
            }

            // Rebuilds the accumulated file's path from the session id. It must match the name
            // produced by the first POST's rename.
            string tempFileName = $"{BodyPartString}{resumableIdGuid}{TempFileExtension}";
            string tempFilePath = Path.Combine(tempStoragePath, tempFileName);

            //check for expiration
            if (resumableResult.Expiration != null && resumableResult.Expiration < DateTime.UtcNow)
            {
                // A session whose Expiration is earlier than the current UTC time loses both its
                // record and its file and is answered with 404. A null Expiration never expires
                // through this check.
                try
                {
                    _resumableUploadRepository.DeleteResumableByIdAsync(resumableIdGuid);
                    // Any failure in this block falls to the catch, which tries the file delete
                    // once more and answers 500.
                    _fileSystemUtils.DeleteFile(tempFilePath);

                    return NotFound();
                }
                catch (Exception ex)
                {
                    // clean up temp file
                    _fileSystemUtils.TryDeleteFile(tempFilePath);

                    WebApiLogger.GetNLogger(callerInfo.userId).Error(ex, $"Error occurred while cleaning up expired resumable upload {resumableId}.");
                    return InternalServerError();
                }
            }


            // Only now is the new chunk read into the Temp folder, as a separate file beside the
            // accumulated one.
            var getStreamResult = await GetStream(tempStoragePath, callerInfo);

            var streamProviderWrapper = getStreamResult.streamProviderWrapper;

            if (!getStreamResult.success)
            {

                return InternalServerError();
            }

            Collection<IMultipartFileDataWrapper> fileData = streamProviderWrapper.FileDataWrapper;

            if (!ValidateFileDataContainsOneFile(fileData.Count, callerInfo, fileData))
            {
                return BadRequest(ExtendedError.Create(ErrorCode.FILE_ONLY_ONE_PER_REQUEST_400).ToString());
            }

            IMultipartFileDataWrapper uploadedFile = fileData.First();
            // localFilePath is the new chunk, and tempFilePath is the accumulated file it will be
            // appended to.
            string localFilePath = uploadedFile.LocalFileName;

            //get the size of the uploaded chunk
            long chunkFileSize = 0;
            try
            {
                chunkFileSize = _fileSystemUtils.GetFileSize(localFilePath);
            }
            catch (Exception ex)
            {
                _fileSystemUtils.TryDeleteFile(localFilePath);
                WebApiLogger.GetNLogger(callerInfo.userId).Error(ex, $"Error occurred while reading the file size of {localFilePath}");
                return InternalServerError();
            }

            long tempFileSize = 0;
            try
            {
                // The bytes already received are the accumulated file's size on disk. Any error
                // reading it gives 500 after the new chunk is deleted.
                tempFileSize = _fileSystemUtils.GetFileSize(tempFilePath);
            }
            catch (Exception ex)
            {
                _fileSystemUtils.TryDeleteFile(localFilePath);
                WebApiLogger.GetNLogger(callerInfo.userId).Error(ex, $"Error occurred while getting size of {tempFilePath}");
                return InternalServerError();
            }

            // Combine chunks to get total final size
            // Record the size to be the new uploaded amount
            long sizeFromAppendingChunkToTempFile = chunkFileSize + tempFileSize;
            // With FileSize 100 and 40 bytes already stored: a 30-byte chunk gives 70 and
            // continues, a 60-byte chunk gives exactly 100 and completes, and a 70-byte chunk
            // gives 110 and is refused.
            if (sizeFromAppendingChunkToTempFile > resumableResult.FileSize)
            {
                _fileSystemUtils.TryDeleteFile(localFilePath);
                // The sum of the uploaded bytes is bigger than file size, something wrong happened
                return BadRequest(ExtendedError.Create(ErrorCode.CHUNK_UPLOAD_INVALID_400).ToString());
            }

            // Determine the upload result to return back based off the chunk size given
            // If the sizeFromAppendingChunkToTempFile is = to file size, this is the last chunk
            // If the sizeFromAppendingChunkToTempFile is < file size, more chunks are to be expected
            ResumableResult resumableStatus;
            HttpStatusCode uploadStatusCode;
            if (sizeFromAppendingChunkToTempFile == resumableResult.FileSize)
            {
                //Final path intent
                string completedFilePath = Path.Combine(fileStorageRootPath, callerInfo.tenantId.ToString(), resumableResult.FileName);

                //Attempt to append the file before moving it
                try
                {
                    // The last chunk is appended before the move so the completed file holds every
                    // byte. If the append fails, only the new chunk is deleted, and the session
                    // record and accumulated file are left as they were.
                    await _fileSystemUtils.AppendFile(localFilePath, tempFilePath);
                }
                catch (Exception ex)
                {
                    _fileSystemUtils.TryDeleteFile(localFilePath);
                    WebApiLogger.GetNLogger(callerInfo.userId).Error(ex, "Unexpected error occurred, while appending the file.");
                    return InternalServerError();
                }

                //Delete last chunk 
                _fileSystemUtils.TryDeleteFile(localFilePath);

                try
                {
                    // The accumulated file is moved to {storage root}/{tenant id}/{stored file
                    // name}, so after this the .temp path no longer exists.
                    _fileSystemUtils.MoveFile(tempFilePath, completedFilePath);
                }
                catch (Exception e)
                {
                    // A failed move removes both the accumulated file and the session record, so
                    // the client has to start a new upload.
                    _fileSystemUtils.TryDeleteFile(tempFilePath);
                    _resumableUploadRepository.DeleteResumableByIdAsync(resumableIdGuid);
                    WebApiLogger.GetNLogger(callerInfo.userId).Error(e, "Unexpected error occurred while moving file.");
                    return InternalServerError();
                }

                //Compute fille hash
                byte[] fileHash;
                try
                {
                    // In this flow the hash is taken after the move, on the completed file.
                    fileHash = _fileSystemUtils.ComputeFileHash(completedFilePath);
                }
                catch (Exception ex)
                {
                    // A hash failure deletes the completed file and the session record, which ends
                    // the upload.
                    _fileSystemUtils.TryDeleteFile(completedFilePath);
                    _resumableUploadRepository.DeleteResumableByIdAsync(resumableIdGuid);
                    WebApiLogger.GetNLogger(callerInfo.userId).Error(ex, "Unexpected error occurred, while computing file hash.");
                    return InternalServerError();
                }

                UsbrImageMetadata usbrImageMetadata;
                //Store file records
                try
                {
                    // The metadata comes from the session record saved by the first POST.
                    // FileBytes is its declared FileSize, which equals the bytes on disk at this
                    // point.
                    var newUsbrImage = new UsbrImageMetadata
                    {
                        FileBytes = resumableResult.FileSize.Value,
                        FileDescription = resumableResult.Description,
                        FileHash = fileHash,
                        FileName = resumableResult.FileName,
                        TenantId = callerInfo.tenantId.Value,
                        EnforceSecureBoot = resumableResult.EnforceSecureBoot
                    };
                    usbrImageMetadata = await _usbrManagementRepository.RegisterAsync(newUsbrImage);
                }
                catch (Exception ex)
                {
                    // On a registration failure, the completed file is removed before answering
                    // 500.
                    _fileSystemUtils.TryDeleteFile(completedFilePath);
                    WebApiLogger.GetNLogger(callerInfo.userId).Error(ex, "Error occurred while registering the file into the database");
                    return InternalServerError();
                }

                // The session record is removed after the image has been registered. A failed move
                // or hash has already removed it with the file.
                _resumableUploadRepository.DeleteResumableByIdAsync(resumableIdGuid);

                //create image creation resource URI
                string fileId = usbrImageMetadata.UsbrImageId.ToString();

                _fileUploadsRepository.TryCreateUsbrImageResourceUri(Request, fileId, out string generatedUri);
                // The session fields, Created included, are nulled in the response. Only the new
                // resource URI and the secure boot flag are reported.
                resumableStatus = new ResumableResult
                {
                    ResumableId = null,
                    FileName = null,
                    FileType = null,
                    UploadedBytes = null,
                    FileSize = null,
                    Expiration = null,
                    Created = null,
                    ResourceUri = generatedUri,
                    EnforceSecureBoot = resumableResult.EnforceSecureBoot
                };

                HttpCallerInfo callerHttpInfo = _emaAuditLogger.GetHttpCallerInfo(Request);
                // Completion is audited as an image registration rather than as a session append.
                await _emaAuditLogger.LogAuditAsync(new EmaAuditLogEntry
                {
                    Source = LogEventSource.WebApi,
                    Action = LogEventAction.FileUploadRegister,
                    TenantId = callerInfo.tenantId,
                    Uri = callerHttpInfo.Uri,
                    ResourceId = fileId,
                    ResourceType = LogResourceType.USBR_IMAGE,
                    ResourceName = resumableResult.FileName,
                    CallerId = callerInfo.userId,
                    CallerName = callerInfo.userName,
                    CallerIpAddress = callerHttpInfo.CallerIPAddress,
                    CallerUserAgent = callerHttpInfo.CallerUserAgent,
                    Event = $"User '{callerInfo.userName}' uploaded an image file.",
                    ExecutionStartTimeUtc = _execTimeStartUtc,
                    ExecutionEndTimeUtc = DateTime.UtcNow
                });

                uploadStatusCode = HttpStatusCode.Created;
            }
            else
            {
                //Append the chunk to the temp file
                try
                {
                    // For a middle chunk, the chunk is appended to the accumulated file and its
                    // own file is deleted afterwards. The session record is not updated, because
                    // progress is read from the accumulated file's size.
                    await _fileSystemUtils.AppendFile(localFilePath, tempFilePath);
                }
                catch (Exception ex)
                {
                    _fileSystemUtils.TryDeleteFile(localFilePath);
                    WebApiLogger.GetNLogger(callerInfo.userId).Error(ex, "Error occurred while appending the chunk.");
                    return InternalServerError();
                }

                _fileSystemUtils.TryDeleteFile(localFilePath);

                // UploadedBytes is the new total: 40 bytes stored plus a 30-byte chunk reports 70.
                // The session fields are echoed back for the next PUT.
                resumableStatus = new ResumableResult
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

                HttpCallerInfo callerHttpInfo = _emaAuditLogger.GetHttpCallerInfo(Request);
                // Each middle chunk writes its own audit entry keyed by the session id.
                await _emaAuditLogger.LogAuditAsync(new EmaAuditLogEntry
                {
                    Source = LogEventSource.WebApi,
                    Action = LogEventAction.ResumableUploadAppend,
                    TenantId = callerInfo.tenantId,
                    Uri = callerHttpInfo.Uri,
                    ResourceId = resumableResult.ResumableId.ToString(),
                    ResourceType = LogResourceType.RESUMABLE_UPLOAD,
                    ResourceName = resumableResult.FileName,
                    CallerId = callerInfo.userId,
                    CallerName = callerInfo.userName,
                    CallerIpAddress = callerHttpInfo.CallerIPAddress,
                    CallerUserAgent = callerHttpInfo.CallerUserAgent,
                    Event = $"User '{callerInfo.userName}' uploaded a resumable upload chunk.",
                    ExecutionStartTimeUtc = _execTimeStartUtc,
                    ExecutionEndTimeUtc = DateTime.UtcNow
                });

                // 202 means more bytes are still expected.
                uploadStatusCode = HttpStatusCode.Accepted;
            }

            return ResponseMessage(Request.CreateResponse(uploadStatusCode, resumableStatus));
        }

        /// <summary>
        /// Gets a resume status for a resumable upload
        /// </summary>
        /// <remarks>
        /// Checks the status of a resumable upload session.
        /// </remarks>
        [Route("resumables/{resumableId?}")]
        [HttpGet]
        [ResponseType(typeof(ResumableResult))]
        [BuiltInRoleAuthorizationFilter(RolesRepository.RoleEnum.TenantAdministrator)]
        [ScopeAuthorizationFilter(CC_ScopeEnum.TenantManager)]
        public async Task<IHttpActionResult> GetResumableByIdAsync(string resumableId = null)
        {
            // Check the resumableId parameter is valid
            if (string.IsNullOrEmpty(resumableId))
                return BadRequest(ExtendedError.Create(ErrorCode.RESUMABLE_ID_INVALID_400).ToString());

            // Same id rules as PUT: an empty id gives 400 and a non-Guid id gives 404.
            if (!Guid.TryParse(resumableId, out Guid resumableIdGuid))
                return NotFound();

            CallerUserInfo callerInfo = _callerInfoHelper.GetCallerUserInfo(RequestContext.Principal.Identity);

            ResumableResult resumableResult;
            try
            {
                resumableResult = await _resumableUploadRepository.GetResumableResultByIdAsync(
                    resumableIdGuid,
                    callerInfo.tenantId.Value
                    );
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

            // A session from another tenant is answered as if it did not exist.
            if (resumableResult.TenantId != callerInfo.tenantId)
            {
                return NotFound();
            }

            string tempFolderPath = null;
            try
            {
                // Enum.Parse throws on a stored FileType that is not a FileTypes name, which lands
                // in the catch as 500. Unlike the upload actions, nothing is created on disk here.
                FileUploadsRepository.FileTypes fileType = (FileUploadsRepository.FileTypes)Enum.Parse(typeof(FileUploadsRepository.FileTypes), resumableResult.FileType);
                string baseStoragePath = await _fileUploadsRepository.GetFileStorageRootPath(fileType);
                tempFolderPath = Path.Combine(baseStoragePath, TempDirectoryName);
            }
            catch (Exception e)
            {

                WebApiLogger.GetNLogger(callerInfo.userId).Error(e, "Error occurred while getting destination folder for uploads.");

                return InternalServerError();
            }

            long tempStorageSize = 0;
            // Progress comes from the accumulated file's size on disk rather than the stored
            // record, so it reflects every appended chunk.
            string appenderFileName = $"{BodyPartString}{resumableResult.ResumableId}{TempFileExtension}";
            string localFilePath = Path.Combine(tempFolderPath, appenderFileName);
            try
            {
                tempStorageSize = _fileSystemUtils.GetFileSize(localFilePath);
            }
            catch (Exception ex)
            {
                // If the accumulated file cannot be sized, the whole request answers 500 even
                // though the record exists.
                WebApiLogger.GetNLogger(callerInfo.userId).Error(ex, $"Unexpected error occurred while getting file size of " + localFilePath + ".");
                return InternalServerError();
            }

            // Overwrites whatever UploadedBytes the repository returned with the on-disk figure.
            resumableResult.UploadedBytes = tempStorageSize;

            return Ok(resumableResult);
        }

        /// <summary>
        /// Gets a collection of all ongoing resumable uploads
        /// </summary>
        /// <remarks>
        /// Gets all the current resumable uploads operations.
        /// </remarks>
        [Route("resumables")]
        [HttpGet]
        [ResponseType(typeof(List<ResumableResult>))]
        [BuiltInRoleAuthorizationFilter(RolesRepository.RoleEnum.TenantAdministrator)]
        [ScopeAuthorizationFilter(CC_ScopeEnum.TenantManager)]
        public async Task<IHttpActionResult> GetResumableCollectionAsync(String fileType = null)
        {

            // Check the fileType parameter is valid
            if (!Enum.TryParse(fileType, true, out FileUploadsRepository.FileTypes fileTypeAux))
                return BadRequest(ExtendedError.Create(ErrorCode.FILETYPE_NOT_SUPPORTED_400).ToString());

            CallerUserInfo callerInfo = _callerInfoHelper.GetCallerUserInfo(RequestContext.Principal.Identity);

            string tempStoragePath;

            try
            {
                // Temp folder for the requested file type. Every session returned below is looked
                // up in this one folder.
                string fileStorageRootPath = await _fileUploadsRepository.GetFileStorageRootPath(fileTypeAux);
                tempStoragePath = Path.Combine(fileStorageRootPath, TempDirectoryName);
            }
            catch (Exception ex)
            {
                WebApiLogger.GetNLogger(callerInfo.userId).Error(ex, "Error occurred while defining the destination folder path based on the file extension");

                return InternalServerError();
            }

            List<ResumableResult> resumables = null;
            try
            {
                // The repository is given the parsed file type, the file uploads repository itself
                // and the caller's tenant id. The list it returns is what the loop below fills in.
                resumables = await _resumableUploadRepository.GetResumableResultCollectionAsync(
                        fileTypeAux,
                        _fileUploadsRepository,
                        callerInfo.tenantId.Value
                        );
            }
            catch (Exception ex)
            {

                WebApiLogger.GetNLogger(callerInfo.userId).Error(ex, "Error occurred while defining the destination folder path based on the file extension");

                return InternalServerError();
            }

            // Each session's progress is filled in from its .temp file size. One file that cannot
            // be sized fails the whole listing with 500 instead of leaving that entry out.
            foreach (ResumableResult resumable in resumables)
            {
                string appenderFileName = $"{BodyPartString}{resumable.ResumableId}{TempFileExtension}";
                string localFilePath = Path.Combine(tempStoragePath, appenderFileName);
                try
                {
                    long uploadedBytes = _fileSystemUtils.GetFileSize(localFilePath);
                    resumable.UploadedBytes = uploadedBytes;
                }
                catch (Exception ex)
                {
                    WebApiLogger.GetNLogger().Error(ex, $"Error occurred getting file size of {localFilePath}.");
                    return InternalServerError();
                }
            }

            // The sessions go back as a 200 list, each with its on-disk UploadedBytes.
            return Ok(resumables);
        }

        /// <summary>
        /// Cancels a resumable upload and deletes any identifiable chunks
        /// </summary>
        /// <remarks>
        /// Removes a resumable upload entry from the database and removes any remaining chunk written to file system.
        /// </remarks>
        [Route("resumables/{resumableId?}")]
        [HttpDelete]
        [BuiltInRoleAuthorizationFilter(RolesRepository.RoleEnum.TenantAdministrator)]
        [ScopeAuthorizationFilter(CC_ScopeEnum.TenantManager)]
        public async Task<IHttpActionResult> DeleteResumableByIdAsync(string resumableId = null)
        {
            // Check the resumableId parameter is valid
            if (string.IsNullOrEmpty(resumableId))
                return BadRequest(ExtendedError.Create(ErrorCode.RESUMABLE_ID_INVALID_400).ToString());

            // Same id rules as GET and PUT: an empty id gives 400 and a non-Guid id gives 404.
            if (!Guid.TryParse(resumableId, out Guid resumableIdGuid))
                return NotFound();

            CallerUserInfo callerInfo = _callerInfoHelper.GetCallerUserInfo(RequestContext.Principal.Identity);

            ResumableResult resumableResult;
            try
            {
                resumableResult = await _resumableUploadRepository.GetResumableResultByIdAsync(
                    resumableIdGuid,
                    callerInfo.tenantId.Value
                    );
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

            // Ids belonging to another tenant get 404 before anything is deleted.
            if (resumableResult.TenantId != callerInfo.tenantId)
            {
                return NotFound();
            }
            try
            {
                // The record is removed first. A false return, logged as the record not being
                // deleted after it was found, is answered with 500 and the file is left in place.
                if (!_resumableUploadRepository.DeleteResumableByIdAsync(resumableResult.ResumableId.Value))
                {
                    WebApiLogger.GetNLogger(callerInfo.userId).Error(
                        $"Resumable record {resumableResult.ResumableId} did not get deleted from the database after validating that it exists."
                    );
                    return InternalServerError();
                }
            }
            catch (Exception ex)
            {
                WebApiLogger
                    .GetNLogger(callerInfo.userId)
                    .Error(
                        ex,
                        $"Error occurred trying to delete resumable upload {resumableResult.ResumableId}."
                    );

                return InternalServerError();
            }

            try
            {
                // The file path is rebuilt from the session's stored file type and id, the same
                // way PUT and GET build it.
                FileUploadsRepository.FileTypes fileType = (FileUploadsRepository.FileTypes)Enum.Parse(typeof(FileUploadsRepository.FileTypes), resumableResult.FileType);
                string baseStoragePath = await _fileUploadsRepository.GetFileStorageRootPath(fileType);

                string tempFolderPath = Path.Combine(baseStoragePath, TempDirectoryName);

                string appenderFileName = $"{BodyPartString}{resumableResult.ResumableId}{TempFileExtension}";
                string localFilePath = Path.Combine(tempFolderPath, appenderFileName);

                // A failure here reaches the catch as 500, and by then the record has already been
                // deleted.
                _fileSystemUtils.DeleteFile(localFilePath);
            }
            catch (Exception ex)
            {
                WebApiLogger.GetNLogger(callerInfo.userId).Error(ex, "Error occurred deleting resumable upload file.");
                return InternalServerError();
            }

            HttpCallerInfo callerHttpInfo = _emaAuditLogger.GetHttpCallerInfo(Request);
            // The audit entry uses the id string exactly as the client sent it.
            await _emaAuditLogger.LogAuditAsync(new EmaAuditLogEntry
            {
                Source = LogEventSource.WebApi,
                Action = LogEventAction.ResumableUploadDelete,
                TenantId = callerInfo.tenantId,
                Uri = callerHttpInfo.Uri,
                ResourceId = resumableId,
                ResourceType = LogResourceType.RESUMABLE_UPLOAD,
                ResourceName = resumableResult.FileName,
                CallerId = callerInfo.userId,
                CallerName = callerInfo.userName,
                CallerIpAddress = callerHttpInfo.CallerIPAddress,
                CallerUserAgent = callerHttpInfo.CallerUserAgent,
                Event = $"User '{callerInfo.userName}' cancelled a resumable upload.",
                ExecutionStartTimeUtc = _execTimeStartUtc,
                ExecutionEndTimeUtc = DateTime.UtcNow
            });

            // Success answers 204 with no body.
            return StatusCode(HttpStatusCode.NoContent);
        }

        private bool ValidateFileDataContainsOneFile(int fileDataCount, CallerUserInfo callerInfo, Collection<IMultipartFileDataWrapper> fileData)
        {
            var webApiNLogger = WebApiLogger.GetNLogger(callerInfo.userId);

            // With zero parts nothing was written, so there is nothing to delete.
            if (fileDataCount == 0)
            {
                webApiNLogger.Debug($"Upload request has {fileDataCount} files instead of 1.");
                return false;
            }

            if (fileDataCount > 1)
            {
                // With several parts, every written file is deleted here, because the callers
                // return 400 without touching any of them.
                foreach (IMultipartFileDataWrapper fileD in fileData)
                {
                    _fileSystemUtils.TryDeleteFile(fileD.LocalFileName);
                }

                webApiNLogger.Debug($"Upload request has {fileDataCount} files instead of 1.");
                return false;
            }
            // Exactly one part passes. Every caller passes fileData.Count as the count.
            return true;
        }

        private bool IsValidUsbrFileName(string fileName, string localFilePath, out ErrorCode errorCode)
        {
            // Content validation
            if (!_fileSystemUtils.IsFileNameValid(fileName))
            {
                // Each rejection deletes the uploaded file here, so callers only turn errorCode
                // into a 400.
                _fileSystemUtils.TryDeleteFile(localFilePath);

                errorCode = ErrorCode.FILENAME_INVALID_CHARS_400;
                return false;
            }
            // The length is counted in characters and checked only after IsFileNameValid accepts
            // the name.
            if (fileName.Length > MaxFileNameLength)
            {
                _fileSystemUtils.TryDeleteFile(localFilePath);

                errorCode = ErrorCode.FILENAME_EXCEEDED_MAXLEN_400;
                return false;
            }

            // The extension check ignores case: "disk.ISO" and "boot.Img" pass, while
            // "disk.iso.zip" and "disk.vhd" do not.
            bool isIso = fileName.EndsWith(".iso", StringComparison.OrdinalIgnoreCase);
            bool isImg = fileName.EndsWith(".img", StringComparison.OrdinalIgnoreCase);
            if (!isIso && !isImg)
            {
                _fileSystemUtils.TryDeleteFile(localFilePath);

                errorCode = ErrorCode.FILETYPE_NOT_SUPPORTED_400;
                return false;
            }

            // SUCCESS is assigned so the out parameter is set on every path. Callers read it only
            // when the method returns false.
            errorCode = ErrorCode.SUCCESS;
            return true;
        }

        private async Task<(string fileStorageRootPath, string tempStoragePath, bool success)> GetStoragePaths(
            FileUploadsRepository.FileTypes fileType,
            CallerUserInfo callerInfo)
        {
            // Resolves the storage root for the file type and its Temp subfolder. Any failure is
            // logged here and returned as success false with both paths null, so callers only
            // answer 500.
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
                WebApiLogger.GetNLogger(callerInfo.userId).Error(ex, "Error occurred while defining the destination folder path based on the file extension");
                success = false;
            }
            return (fileStorageRootPath, tempStoragePath, success);
        }

        private async Task<(IMultipartFormDataStreamProviderWrapper streamProviderWrapper, bool success)> GetStream(string tempStoragePath, CallerUserInfo callerInfo)
        {
            IMultipartFormDataStreamProviderWrapper streamProviderWrapper = null;
            try
            {
                // Passes the Temp folder, the current HttpContext and the request to the
                // repository, which reads the multipart body and returns a wrapper over its form
                // fields and file parts.
                streamProviderWrapper = await _fileUploadsRepository.CreateMultipartFormDataStreamProviderWrapper(tempStoragePath, HttpContext.Current, Request);
            }
            catch (Exception ex)
            {
                // On an exception the wrapper stays null, and callers check success before
                // touching it.
                WebApiLogger.GetNLogger(callerInfo.userId).Error(ex, $"Unexpected error occurred.");
                return (streamProviderWrapper, false);
            }
            return (streamProviderWrapper, true);
        }

        private async Task<(ErrorCode errorCode, bool success)> IsFileSizeLessThanRemainingStorageCapacity(
            long fileSizeInBytes,
            CallerUserInfo callerInfo,
            FileUploadsRepository.FileTypes fileType)
        {
            //Validate that the file size is less than the tenant quota available
            var remainingStorageCapacity = await _fileUploadsRepository.GetRemainingStorageCapacityAsync(callerInfo.tenantId.Value, fileType);

            // Equal sizes pass. With 500 bytes remaining, a 500-byte file succeeds, and a 501-byte
            // file returns FILE_SIZE_EXCEEDS_REMAINING_STORAGE_400.
            if (fileSizeInBytes > remainingStorageCapacity)
            {
                return (ErrorCode.FILE_SIZE_EXCEEDS_REMAINING_STORAGE_400, false);
            }
            return (ErrorCode.SUCCESS, true);
        }

        private void EnsureDirectoryExists(string directoryPath)
        {
            // The folder is created and set to inherit permissions only when it is missing. An
            // existing folder's permissions are left as they are.
            if (!_fileSystemUtils.DirectoryExists(directoryPath))
            {
                _fileSystemUtils.CreateDirectory(directoryPath);
                _fileSystemUtils.SetPermissionsToInherit(directoryPath);
            }
        }

        private string GetFormDataValue(IMultipartFormDataStreamProviderWrapper streamProviderWrapper, string value)
        {
            // Returns the first value of a form field, or an empty string when the field is
            // absent, so callers can Trim and ToLower without a null check.
            if (streamProviderWrapper.FormData.GetValues(value) == null)
            {
                return "";
            }
            return streamProviderWrapper.FormData.GetValues(value)?.First() ?? "";
        }
    }
}
