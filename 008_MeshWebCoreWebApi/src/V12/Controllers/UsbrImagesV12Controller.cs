using MeshServersCommon;
using MeshServersCommon.code.FileManagement;
using static MeshServersCommon.code.Globals;
using MeshServersCommon.code.Logging;
using static MeshServersCommon.MeshDatabase;
using MeshServersCommon.UserRoleSystem.Repositories;
using MeshWebCore.WebApi.Filters;
using MeshWebCore.WebApi.Helpers;
using MeshWebCore.WebApi.Loggers;
using MeshWebCore.WebApi.V12.Models;
using MeshWebCore.WebApi.V12.Models.Repositories;
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using System.Web.Http;
using System.Web.Http.Description;
using MeshWebCore.WebApi.Models;

namespace MeshWebCore.WebApi.V12.Controllers
{
    /// <summary>
    /// Admin endpoints for one tenant's USB-redirection images. Each image has a metadata row and a
    /// file at root/tenantId/FileName, and these actions keep the two in step. Every route is
    /// marked obsolete, and the tenant always comes from the caller's identity, never from the
    /// request.
    /// </summary>
    [RouteMultiPrefix("api/v12/usbr/images")]
    public class UsbrImagesV12Controller : ApiController
    {
        private readonly ICallerInfoHelper _callerInfoHelper;
        private readonly IUsbrManagementRepository _usbrManagementRepository;

        private readonly IEmaAuditLogger _emaAuditLogger;

        // This is used to know the time of the action execution start w/o including the authorization filter
        private readonly DateTime _execStartTime;

        private readonly IFileSystemUtils _fileSystemUtils;

        private readonly IFileUploadsRepository _fileUploadsRepository;

        /// <summary>
        /// <para> Controller constructor that initializes the following: </para>
        /// <para>- System dependency injections</para>
        /// <para>- Repositories to abstract database/data persistence methods</para>
        /// <para>- Caller info parameter from the request's principle identity.</para>
        /// </summary>
        /// <param name="callerInfoHelper"> Gets the account username and tenantId from the request principle identity.</param>
        /// <param name="usbrManagementRepository"> A repository to CRUD Usbr images on the database. </param>
        /// <param name="fileUploadsRepository"> A repository to CRUD files on disk. Mainly used to access the locations where Usbr images lives. </param>
        /// <param name="emaAuditLogger"> Used for adding an audit log. </param>
        /// <param name="fileSystemUtils"> A way to abstract calls to System.IO </param>
        public UsbrImagesV12Controller(ICallerInfoHelper callerInfoHelper,
                                       IUsbrManagementRepository usbrManagementRepository,
                                       IFileUploadsRepository fileUploadsRepository,
                                       IEmaAuditLogger emaAuditLogger,
                                       IFileSystemUtils fileSystemUtils)
        {
            _callerInfoHelper = callerInfoHelper;
            _emaAuditLogger = emaAuditLogger;
            _usbrManagementRepository = usbrManagementRepository;
            _fileUploadsRepository = fileUploadsRepository;
            // Set per request, because Web API builds a new controller for each request. Both
            // audit entries use it as the start time.
            _execStartTime = DateTime.UtcNow;
            _fileSystemUtils = fileSystemUtils;
        }

        // GET /usbr/images
        /// <summary>
        /// Gets all the Usbr images within the same Tenant.
        /// </summary>
        /// <returns> A list of Usbr images Metadata within the calling user's Tenant.</returns>
        /// <response code="200">      Ok, Upon successfully querying the Usbr images,
        ///                            returns a list of all Usbr images including their metadata.</response>
        /// <response code="401">      Unauthorized, User needs to be authenticated
        ///                            as well as have (Administrator, Operator) roles to access this resource.</response>
        /// <response code="500">      Internal server error due to an unhandled exception.</response>
        [Obsolete]
        [HttpGet]
        [Route("")]
        [ResponseType(typeof(List<UsbrImageMetadata>))]
        [BuiltInRoleAuthorizationFilter(new[] { RolesRepository.RoleEnum.TenantAdministrator,
                                                                       RolesRepository.RoleEnum.EndpointGroupsCreator,
                                                                       RolesRepository.RoleEnum.EndpointGroupsUser, })]
        [ScopeAuthorizationFilter(new[] { CC_ScopeEnum.TenantManager, CC_ScopeEnum.EndpointManager })]
        public async Task<IHttpActionResult> GetUsbrImages()
        {
            CallerUserInfo callerInfo = _callerInfoHelper.GetCallerUserInfo(RequestContext.Principal.Identity);
            try
            {
                // The nullable tenant id is cast inside the try, so an identity without a tenant
                // returns 500 rather than escaping the action.
                var usbrImages = await _usbrManagementRepository.GetImageMetadataAsync((Guid)callerInfo.tenantId);
                return Ok(usbrImages);
            }
            catch (Exception ex)
            {
                // The user id keys the logger, so failures are recorded against the caller.
                WebApiLogger.GetNLogger(callerInfo.userId).Error(ex, "Unexpected error trying to get Usbr Images metadata");
                return InternalServerError();
            }
        }

        // GET /usbr/images/5
        /// <summary>
        /// Gets metadata for a specific Usbr Image based on its id.
        /// </summary>
        /// <param name="usbrImageId">Usbr image Id.</param>
        /// <returns> A specific Usbr image including its metadata.</returns>
        /// <response code="200">      Ok, Upon successfully querying the Usbr image, returns a specific Usbr image including its metadata.</response>
        /// <response code="400">      Bad request,
        ///                            The reason could vary from:
        ///                            - Invalid image id. ID must a positive integer.
        ///                            </response>
        /// <response code="404">      Not found, Usbr image is not found.</response>
        /// <response code="401">      Unauthorized, User needs to be authenticated
        ///                            as well as have (Administrator, Operator) roles to access this resource.</response>
        /// <response code="500">      Internal server error due to an unhandled exception.</response>
        [Obsolete]
        [HttpGet]
        [Route("{usbrImageId?}")]
        [ResponseType(typeof(UsbrImageMetadata))]
        [BuiltInRoleAuthorizationFilter(new[] { RolesRepository.RoleEnum.TenantAdministrator,
                                                                       RolesRepository.RoleEnum.EndpointGroupsCreator,
                                                                       RolesRepository.RoleEnum.EndpointGroupsUser, })]
        [ScopeAuthorizationFilter(new[] { CC_ScopeEnum.TenantManager, CC_ScopeEnum.EndpointManager })]
        public async Task<IHttpActionResult> GetUsbrImage(int usbrImageId)
        {
            // Ids of zero or less are rejected before the caller or the repository is consulted.
            if (usbrImageId <= 0)
            {
                return BadRequest(ExtendedError.Create(ErrorCode.USBRIMAGE_ID_INVALID_400).ToString());
            }

            CallerUserInfo callerInfo = _callerInfoHelper.GetCallerUserInfo(RequestContext.Principal.Identity);

            UsbrImageMetadata usbrImage;
            try
            {
                usbrImage = await _usbrManagementRepository.GetImageMetadataByIdAsync((Guid)callerInfo.tenantId, usbrImageId);
                if (usbrImage == null)
                {
                    return NotFound();
                }
                // A row whose file is absent on disk is still a 404. It carries the
                // FILE_NOT_ON_DISK code, which tells it apart from a plain 404 for a missing row.
                if (!await _fileUploadsRepository.CheckIfUsbrImageExistsOnDiskAsync(callerInfo.tenantId.ToString(), usbrImage.FileName).ConfigureAwait(false))
                {
                    // If file is not on disk, return Not found.
                    return ResponseMessage(Request.CreateErrorResponse(HttpStatusCode.NotFound, ExtendedError.Create(ErrorCode.FILE_NOT_ON_DISK_404).ToString()));
                }
            }
            catch (Exception ex)
            {
                WebApiLogger.GetNLogger(callerInfo.userId).Error(ex, "Unexpected error trying to get the Usbr Image metadata");
                return InternalServerError();
            }

            return Ok(usbrImage);
        }

        // PUT /usbr/images/5
        /// <summary>
        /// Updates a specific Usbr image metadata based on its id..
        /// </summary>
        /// <param name="usbrImageId"> Usbr image Id. </param>
        /// <param name="newUsbrImage"> New Usbr image data.</param>
        /// <returns> Updated Usbr image as represented in the database including its id and creation/modification times.</returns>
        /// <response code="200">      Ok, Upon successfully updating the Usbr image. </response>
        /// <response code="400">      Bad request,
        ///                            The reason could vary from:
        ///                            - Usbr image id must be a positive integer.
        ///                            - Name length is either less than 1
        ///                            or exceeds the maximum number of characters allowed. (in the Usbr image Name)
        ///                            - Name includes special characters or spaces (in the Usbr image Name)
        ///                            - Usbr image Filetype is not supported
        ///                            - New Usbr image is null
        ///                            </response>
        /// <response code="401">      Unauthorized, User needs to be authenticated
        ///                            as well as have a (Administrator) role to access this resource.</response>
        /// <response code="404">      Not found, Usbr image is not found.</response>
        /// <response code="409">      Conflict, The reason could vary from:
        ///                            - File name is already used by another image.
        ///                            - File in use
        ///                            </response>
        /// <response code="500">      Internal server error due to an unhandled exception.</response>
        [Obsolete]
        [HttpPut]
        [Route("{usbrImageId?}")]
        [ResponseType(typeof(UsbrImageMetadata))]
        [BuiltInRoleAuthorizationFilter(new[] { RolesRepository.RoleEnum.TenantAdministrator })]
        [ScopeAuthorizationFilter(CC_ScopeEnum.TenantManager)]
        public async Task<IHttpActionResult> UpdateUsbrImage(int usbrImageId, [FromBody] UsbrImageMetadata newUsbrImage)
        {
            // The id is checked first, then the body for null, then ModelState. With several
            // problems, the first one in that order decides the 400.
            if (usbrImageId <= 0)
            {
                return BadRequest(ExtendedError.Create(ErrorCode.USBRIMAGE_ID_INVALID_400).ToString());
            }

            if (newUsbrImage == null)
            {
                return BadRequest(ExtendedError.Create(ErrorCode.MODEL_CANNOT_BE_NULL_400).ToString());
            }

            CallerUserInfo callerInfo = _callerInfoHelper.GetCallerUserInfo(RequestContext.Principal.Identity);

            if (!ModelState.IsValid)
            {
                return BadRequest(ModelState);
            }

            // The trimmed name is the one that is validated, compared with the stored name, used
            // as the rename target and saved. So " a.iso " and "a.iso" count as the same name.
            newUsbrImage.FileName = newUsbrImage.FileName.Trim();

            if (!IsValidUsbrFileName(newUsbrImage.FileName, out ErrorCode errCode))
            {
                return BadRequest(ExtendedError.Create(errCode).ToString());
            }

            UsbrImageMetadata oldUsbrImage = await _usbrManagementRepository.GetImageMetadataByIdAsync((Guid)callerInfo.tenantId, usbrImageId);
            if (oldUsbrImage == null)
            {
                return NotFound();
            }

            // The existence check uses the old name, because the file is still stored under that
            // name before any rename.
            if (!await _fileUploadsRepository.CheckIfUsbrImageExistsOnDiskAsync(callerInfo.tenantId.ToString(), oldUsbrImage.FileName).ConfigureAwait(false))
            {
                // If file is not on disk, return Not found.
                return ResponseMessage(Request.CreateErrorResponse(HttpStatusCode.NotFound, ExtendedError.Create(ErrorCode.FILE_NOT_ON_DISK_404).ToString()));
            }

            // Verify that name isn't duplicated since the DB doesn't have unique columns
            if (oldUsbrImage.FileName != newUsbrImage.FileName)
            {
                if (!await _usbrManagementRepository.IsFileNameUniquePerTenantAsync((Guid)callerInfo.tenantId, newUsbrImage.FileName))
                {
                    return ResponseMessage(Request.CreateErrorResponse(HttpStatusCode.Conflict, ExtendedError.Create(ErrorCode.FILENAME_ALREADY_EXISTS_OR_RESERVED_409).ToString()));
                }
            }

            try
            {
                // The file is moved before the metadata is updated. A locked file therefore stops
                // the request at the IOException catch below with 409, and the row keeps its old
                // name.
                if (oldUsbrImage.FileName != newUsbrImage.FileName)
                {
                    string webServerFilesPath = await _fileUploadsRepository.GetFileStorageRootPath(FileUploadsRepository.FileTypes.Usbr);
                    // Example: root R, tenant T and file "a.iso" combine to R\T\a.iso. Source and
                    // destination differ only in the file name, so a rename never leaves the
                    // tenant's folder.
                    string sourceFilePath = System.IO.Path.Combine(webServerFilesPath, callerInfo.tenantId.ToString(), oldUsbrImage.FileName);
                    string destinationFilePath = System.IO.Path.Combine(webServerFilesPath, callerInfo.tenantId.ToString(), newUsbrImage.FileName);
                    try
                    {
                        _fileSystemUtils.MoveFile(sourceFilePath, destinationFilePath);
                    }
                    catch (System.IO.IOException ioException)
                    {
                        WebApiLogger.GetNLogger(callerInfo.userId).Error(ioException, "Unexpected error trying to move the Usbr Image, file may be in use");
                        return ResponseMessage(Request.CreateErrorResponse(HttpStatusCode.Conflict, ExtendedError.Create(ErrorCode.FILE_IN_USE_409).ToString()));
                    }
                }

                // The id from the route overwrites any id in the body, so the body cannot redirect
                // the update to a different image.
                newUsbrImage.UsbrImageId = usbrImageId;
                var updatedUsbrImage = await _usbrManagementRepository.UpdateImageMetadataByIdAsync((Guid)callerInfo.tenantId, newUsbrImage);

                // Log Audit Trail
                HttpCallerInfo httpCallerInfo = _emaAuditLogger.GetHttpCallerInfo(Request);
                // The audit entry is written only after the update returns, and it records the
                // name as stored after the update.
                await _emaAuditLogger.LogAuditAsync(new EmaAuditLogEntry
                {
                    Source = LogEventSource.WebApi,
                    Action = LogEventAction.UsbrImageUpdated,
                    TenantId = callerInfo.tenantId,
                    Uri = httpCallerInfo.Uri,
                    ResourceId = updatedUsbrImage.UsbrImageId.ToString(),
                    ResourceType = LogResourceType.USBR_IMAGE,
                    ResourceName = updatedUsbrImage.FileName,
                    CallerId = callerInfo.userId,
                    CallerName = callerInfo.userName,
                    CallerIpAddress = httpCallerInfo.CallerIPAddress,
                    CallerUserAgent = httpCallerInfo.CallerUserAgent,
                    Event = "User '" + callerInfo.userName + "' Updated Usbr Image",
                    ExecutionStartTimeUtc = _execStartTime,
                    ExecutionEndTimeUtc = DateTime.UtcNow
                });

                return Ok(updatedUsbrImage);
            }
            catch (Exception ex)
            {
                WebApiLogger.GetNLogger(callerInfo.userId).Error(ex, "Unexpected error trying to update the Usbr Image");
                return InternalServerError();
            }
        }

        // DELETE /usbr/images/5
        /// <summary>
        /// Deletes a specific Usbr image based on its id.
        /// </summary>
        /// <param name="usbrImageId"> Usbr image Id. </param>
        /// <response code="204">      No Content, Upon successfully deleting the requested Usbr image, no content is returned. </response>
        /// <response code="400">      Bad request,
        ///                            The reason could vary from:
        ///                            - Usbr image id must be a positive integer.
        ///                            </response>
        /// <response code="401">      Unauthorized, User needs to be authenticated
        ///                            as well as have a (Administrator) role to access this resource.</response>
        /// <response code="404">      Not found, Usbr image is not found.</response>
        /// <response code="409">      Conflict,
        ///                            - File is in use
        ///                            </response>
        /// <response code="500">      Internal server error due to an unhandled exception.</response>
        [Obsolete]
        [HttpDelete]
        [Route("{usbrImageId?}")]
        [ResponseType(typeof(void))]
        [BuiltInRoleAuthorizationFilter(new[] { RolesRepository.RoleEnum.TenantAdministrator })]
        [ScopeAuthorizationFilter(CC_ScopeEnum.TenantManager)]
        public async Task<IHttpActionResult> DeleteUsbrImage(int usbrImageId)
        {
            if (usbrImageId <= 0)
            {
                return BadRequest(ExtendedError.Create(ErrorCode.USBRIMAGE_ID_INVALID_400).ToString());
            }

            CallerUserInfo callerInfo = _callerInfoHelper.GetCallerUserInfo(RequestContext.Principal.Identity);
            var usbrImage = await _usbrManagementRepository.GetImageMetadataByIdAsync((Guid)callerInfo.tenantId, usbrImageId);
            if (usbrImage == null)
            {
                // A missing id and an id owned by another tenant both give the same plain 404.
                WebApiLogger.GetNLogger(callerInfo.userId).Error($"Error Image id \'{usbrImageId}\' doesn\'t exist or doesn\'t belong to Tenant '{callerInfo.tenantId.Value}\'");
                return NotFound();
            }

            try
            {
                // The file is removed before the metadata row. If the file is locked, both the
                // file and the row stay as they were and the caller gets 409.
                var targetFilePath = System.IO.Path.Combine(await _fileUploadsRepository.GetFileStorageRootPath(FileUploadsRepository.FileTypes.Usbr), callerInfo.tenantId.ToString(), usbrImage.FileName);
                _fileSystemUtils.DeleteFile(targetFilePath);
            }
            catch (System.IO.IOException ioException)
            {
                WebApiLogger.GetNLogger(callerInfo.userId).Error(ioException, "Unexpected error trying to move the Usbr Image, file may be in use");
                return ResponseMessage(Request.CreateErrorResponse(HttpStatusCode.Conflict, ExtendedError.Create(ErrorCode.FILE_IN_USE_409).ToString()));
            }

            try
            {
                // False means no row matched this tenant and id at delete time, and this is
                // reported as 404.
                bool result = await _usbrManagementRepository.DeleteImageMetadataByIdAsync((Guid)callerInfo.tenantId, usbrImageId);
                if (!result)
                {
                    WebApiLogger.GetNLogger(callerInfo.userId).Error($"File '{usbrImage.UsbrImageId}' not found on the database");
                    return NotFound();
                }

                // Log Audit Trail
                HttpCallerInfo httpCallerInfo = _emaAuditLogger.GetHttpCallerInfo(Request);
                // The resource name comes from the metadata read before deletion, because the row
                // is gone by now.
                await _emaAuditLogger.LogAuditAsync(new EmaAuditLogEntry
                {
                    Source = LogEventSource.WebApi,
                    Action = LogEventAction.UsbrImageDeleted,
                    TenantId = callerInfo.tenantId,
                    Uri = httpCallerInfo.Uri,
                    ResourceId = usbrImage.UsbrImageId.ToString(),
                    ResourceType = LogResourceType.USBR_IMAGE,
                    ResourceName = usbrImage.FileName,
                    CallerId = callerInfo.userId,
                    CallerName = callerInfo.userName,
                    CallerIpAddress = httpCallerInfo.CallerIPAddress,
                    CallerUserAgent = httpCallerInfo.CallerUserAgent,
                    Event = "User '" + callerInfo.userName + "' Deleted Usbr Image",
                    ExecutionStartTimeUtc = _execStartTime,
                    ExecutionEndTimeUtc = DateTime.UtcNow
                });

                // On success the delete returns 204 with no body.
                return StatusCode(HttpStatusCode.NoContent);
            }
            catch (Exception ex)
            {
                WebApiLogger.GetNLogger(callerInfo.userId).Error(ex, "Unexpected error trying to delete the Usbr Image");
                return InternalServerError();
            }
        }

        /// <summary>
        /// Validates Usbr file name.
        /// </summary>
        /// <param name="fileName"> File name.</param>
        /// <param name="errorCode"> Error code if any. Otherwise, it is SUCCESS (200).</param>
        /// <returns> True if file name is valid, otherwise returns false.</returns>
        private bool IsValidUsbrFileName(string fileName, out ErrorCode errorCode)
        {
            // Characters are checked before the extension. A name that fails both checks gets the
            // invalid-chars code.
            if (!_fileSystemUtils.IsFileNameValid(fileName))
            {
                errorCode = ErrorCode.FILENAME_INVALID_CHARS_400;
                return false;
            }

            // The suffix test is ordinal and ignores case. "DISK.ISO" and "disk.Img" pass, but
            // "disk.iso.bak" fails. Only the name is checked, never the file's contents.
            var isIso = fileName.EndsWith(".iso", StringComparison.OrdinalIgnoreCase);
            var isImg = fileName.EndsWith(".img", StringComparison.OrdinalIgnoreCase);

            if (!isIso && !isImg)
            {
                errorCode = ErrorCode.FILETYPE_NOT_SUPPORTED_400;
                return false;
            }

            // SUCCESS is set only on this path, and every false return sets the code that explains
            // why.
            errorCode = ErrorCode.SUCCESS;
            return true;
        }
    }
}
