using MeshServersCommon.code.FileManagement;
using static MeshServersCommon.code.Globals;
using MeshServersCommon.code.Logging;
using static MeshServersCommon.MeshDatabase;
using MeshServersCommon.UserRoleSystem.Repositories;
using MeshWebCore.WebApi.Filters;
using MeshWebCore.WebApi.Helpers;
using MeshWebCore.WebApi.Loggers;
using MeshWebCore.WebApi.Models;
using MeshWebCore.WebApi.Models.Repositories;
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using System.Web.Http;
using System.Web.Http.Description;

namespace MeshWebCore.WebApi.Controllers
{
    /// <summary>
    /// Controller that handles api calls related to retrieving UsbrImages.
    /// </summary>
    /// <remarks>
    /// Each controller method has a return type of IHttpActionResult instead of
    /// a void to be able to return different response messages.
    /// </remarks>
    [RouteMultiPrefix("api/v14/usbr/images")]
    [RouteMultiPrefix("api/latest/usbr/images")]
    public class UsbrImagesController : ApiController
    {
        /// <summary>
        /// Every dependency is injected, so file-system and repository access can be replaced as a
        /// whole.
        /// </summary>
        private readonly ICallerInfoHelper _callerInfoHelper;
        private readonly IUsbrManagementRepository _usbrManagementRepository;
        private readonly IEmaAuditLogger _emaAuditLogger;
        private readonly DateTime _execStartTime;
        private readonly IFileSystemUtils _fileSystemUtils;
        private readonly IFileUploadsRepository _fileUploadsRepository;

        /// <summary>
        /// UsbrImagesController constructor.
        /// </summary>
        /// <param name="callerInfoHelper">An instance of a callerInfo helper.</param>
        /// <param name="usbrManagementRepository">An instance of a IUsbrManagementRepository repository.</param>
        /// <param name="fileUploadsRepository">An instance of a IFileUploadsRepository repository.</param>
        /// <param name="emaAuditLogger">An instance of a EmaAuditLogger.</param>
        public UsbrImagesController(ICallerInfoHelper callerInfoHelper,
            IUsbrManagementRepository usbrManagementRepository,
            IFileUploadsRepository fileUploadsRepository,
            IEmaAuditLogger emaAuditLogger, IFileSystemUtils fileSystemUtils)
        {
            _callerInfoHelper = callerInfoHelper;
            _emaAuditLogger = emaAuditLogger;
            _usbrManagementRepository = usbrManagementRepository;
            _fileUploadsRepository = fileUploadsRepository;
            // Web API builds a new controller for each request, so this marks when the request
            // started. Both audit entries use it as ExecutionStartTimeUtc, so the logged duration
            // includes validation and disk work.
            _execStartTime = DateTime.UtcNow;
            _fileSystemUtils = fileSystemUtils;
        }

        #region GET
        /// <summary>
        /// Retrieves all the usbr images that the tenant has.
        /// </summary>
        /// <returns>
        /// 200(OK) with a message body containing Usbr images,
        /// 401(unauthorized) if the user is not logged in or token has expired,
        /// 500(InternalServerError) for unexpected errors.
        /// </returns>
        // GET: usbr/images/
        [Route("")]
        [HttpGet]
        [ResponseType(typeof(List<UsbrImageMetadata>))]
        [BuiltInRoleAuthorizationFilter(RolesRepository.RoleEnum.TenantAdministrator,
            RolesRepository.RoleEnum.EndpointGroupsCreator, RolesRepository.RoleEnum.EndpointGroupsUser)]
        [ScopeAuthorizationFilter(CC_ScopeEnum.TenantManager, CC_ScopeEnum.EndpointManager)]
        public async Task<IHttpActionResult> GetUsbrImages()
        {
            CallerUserInfo callerInfo = _callerInfoHelper.GetCallerUserInfo(RequestContext.Principal.Identity);

            // Call the repository to attempt to get the images.
            List<UsbrImageMetadata> usbrImages;
            try
            {
                // The list is always limited to the caller's tenant. An empty list still returns
                // 200.
                usbrImages = await _usbrManagementRepository.GetImageMetadataAsync((Guid)callerInfo.tenantId);
            }
            catch (Exception e)
            {
                // Errors are logged under the caller's user id. The client sees only a bare 500
                // with no details.
                WebApiLogger.GetNLogger(callerInfo.userId).Error(e,
                    "Unexpected error trying to get Usbr Images metadata");
                return InternalServerError();
            }
            // Return 200 OK status code along with the list of images.
            return Ok(usbrImages);
        }


        /// <summary>
        /// Gets the imageMetadata of the specified UsbrImageMetadataId.
        /// </summary>
        /// <param name="usbrImageId">An Int with the id of the Usbr Image.</param>
        /// <returns>
        /// 200(OK) with a message body containing an UsbrImage,
        /// 400(BadRequest) if the usbrImageId is invalid,
        /// 404(NotFound) if a image for the usbrImageId
        /// was not found for the tenant,
        /// 401(unauthorized) if the user is not logged in or token has expired,
        /// 500(InternalServerError) for unexpected errors.
        /// </returns>
        // GET: usbr/images/{usbrImageId}
        [Route("{usbrImageId?}")]
        [HttpGet]
        [ResponseType(typeof(UsbrImageMetadata))]
        [BuiltInRoleAuthorizationFilter(RolesRepository.RoleEnum.TenantAdministrator,
            RolesRepository.RoleEnum.EndpointGroupsCreator, RolesRepository.RoleEnum.EndpointGroupsUser)]
        [ScopeAuthorizationFilter(CC_ScopeEnum.TenantManager, CC_ScopeEnum.EndpointManager)]
        public async Task<IHttpActionResult> GetUsbrImage(int usbrImageId)
        {
            // Ids start at 1. Zero and negative values are rejected before the caller is resolved
            // or the database is queried.
            if (usbrImageId <= 0)
                return BadRequest(ExtendedError.Create(ErrorCode.USBRIMAGE_ID_INVALID_400).ToString());

            CallerUserInfo callerInfo = _callerInfoHelper.GetCallerUserInfo(RequestContext.Principal.Identity);

            UsbrImageMetadata usbrImage;
            try
            {
                // The lookup is filtered by the caller's tenant, so an id that belongs to another
                // tenant returns null and gets the same 404 as an id that does not exist.
                usbrImage = await _usbrManagementRepository.GetImageMetadataByIdAsync((Guid)callerInfo.tenantId, usbrImageId);
                if (usbrImage == null)
                    return NotFound();

                // Verify it is there
                if (!await _fileUploadsRepository.CheckIfUsbrImageExistsOnDiskAsync(callerInfo.tenantId.ToString(),
                    usbrImage.FileName).ConfigureAwait(false))
                {
                    // A record can exist while its file is missing from the tenant folder. This
                    // 404 carries FILE_NOT_ON_DISK so callers can tell it apart from an unknown
                    // id.
                    return ResponseMessage(
                      Request.CreateErrorResponse(HttpStatusCode.NotFound,
                      ExtendedError.Create(ErrorCode.FILE_NOT_ON_DISK_404).ToString()));
                }
            }
            catch (Exception e)
            {
                WebApiLogger.GetNLogger(callerInfo.userId).Error(e,
                    "Unexpected error trying to get the Usbr Image metadata");
                return InternalServerError();
            }
            // Return 200 OK status code along with the image metadata.
            return Ok(usbrImage);
        }
        #endregion GET

        #region PUT
        /// <summary>
        /// Updates the Usbr Image for the specified UsbrImageMetadataId.
        ///
        /// This is done under the following constraints:
        ///
        /// A) Only an MSP administrator can call this method, other calls will
        /// receive a 401(unauthorized) result.
        /// B) All parameters Required, e.g., caller must update all 'fields' not
        /// just the one that they want to change.
        /// </summary>
        /// <param name="usbrImageId">The id of the existing Usbr Image metadata.</param>
        /// <param name="newUsbrImage">The model may include either new FileName, or both new
        /// FileName and VersionString.</param>
        /// <returns>
        /// 200(OK) with a message body containing the successfully updated tenant metadata,
        /// 400(BadRequest) if the id is invalid, or the model is null, or the model has invalid data,
        /// 404(NotFound) if the image or its file for the usbrImageId was not found for the tenant,
        /// 409(Conflict) if the file already exists on the tenant folder, or reserved for cloud server usbr,
        /// 409(Conflict) if the file is in use on the tenant folder,
        /// 401(unauthorized) if the user is not logged in,
        /// 500(InternalServerError) for unexpected errors.
        /// </returns>
        // PUT: usbr/images/{usbrImageId?}
        [Route("{usbrImageId?}")]
        [HttpPut]
        [ResponseType(typeof(UsbrImageMetadata))]
        [BuiltInRoleAuthorizationFilter(RolesRepository.RoleEnum.TenantAdministrator)]
        [ScopeAuthorizationFilter(CC_ScopeEnum.TenantManager)]
        public async Task<IHttpActionResult> UpdateUsbrImage(int usbrImageId, [FromBody] UsbrImageMetadata newUsbrImage)
        {
            // Validates if the URI have the correct format
            if (usbrImageId <= 0)
                return BadRequest(ExtendedError.Create(ErrorCode.USBRIMAGE_ID_INVALID_400).ToString());
            // Validates if the body of the message have a null
            if (newUsbrImage == null)
                return BadRequest(ExtendedError.Create(ErrorCode.MODEL_CANNOT_BE_NULL_400).ToString());

            // The null-body check runs before ModelState, so a missing body gets the specific
            // MODEL_CANNOT_BE_NULL error code.
            CallerUserInfo callerInfo = _callerInfoHelper.GetCallerUserInfo(RequestContext.Principal.Identity);

            // Validates if the model have the correct format
            if (!ModelState.IsValid)
                return BadRequest(ModelState);

            // Trim whitespace characters
            newUsbrImage.FileName = newUsbrImage.FileName.Trim();
            // Validates if the body of the message have the correct format
            if (!IsValidUsbrFileName(newUsbrImage.FileName, out ErrorCode validationError))
                return BadRequest(ExtendedError.Create(validationError).ToString());

            // Get old image metadata
            UsbrImageMetadata oldUsbrImage = await _usbrManagementRepository.GetImageMetadataByIdAsync((Guid)callerInfo.tenantId, usbrImageId);
            // A missing id and an id owned by another tenant both give 404.
            if (oldUsbrImage == null)
                return NotFound();

            // Verify it is there
            if (!await _fileUploadsRepository.CheckIfUsbrImageExistsOnDiskAsync(callerInfo.tenantId.ToString(), oldUsbrImage.FileName).ConfigureAwait(false))
            {
                // A rename needs the current file to exist, so a missing file is reported before
                // the name is checked for uniqueness or anything is moved.
                return ResponseMessage(
                  Request.CreateErrorResponse(HttpStatusCode.NotFound,
                  ExtendedError.Create(ErrorCode.FILE_NOT_ON_DISK_404).ToString()));
            }

            // If it is a new name we need to validate that the new fileName is unique
            if (oldUsbrImage.FileName != newUsbrImage.FileName)
            {
                // Check that new name is unique
                if (!await _usbrManagementRepository.IsFileNameUniquePerTenantAsync((Guid)callerInfo.tenantId, newUsbrImage.FileName))
                    // If it is not return conflict
                    return ResponseMessage(
                      Request.CreateErrorResponse(HttpStatusCode.Conflict,
                      ExtendedError.Create(ErrorCode.FILENAME_ALREADY_EXISTS_OR_RESERVED_409).ToString()));
            }

            // Attempt to update metadata in db.
            UsbrImageMetadata updatedUsbrImage;
            // Path building and the move sit inside this try, so an unexpected failure while
            // resolving the storage root returns 500 and not a 409.
            try
            {
                // Check if the file name is going to change
                if (oldUsbrImage.FileName != newUsbrImage.FileName)
                {
                    // If is a name change, get the storage root path
                    string tenantFolderPath = await _fileUploadsRepository.GetFileStorageRootPath(FileUploadsRepository.FileTypes.Usbr);
                    // Get USBR image old path
                    string oldUsbrImagePath = Path.Combine(tenantFolderPath, callerInfo.tenantId.ToString(), oldUsbrImage.FileName);
                    // Get USBR image new path
                    string newUsbrImagePath = Path.Combine(tenantFolderPath, callerInfo.tenantId.ToString(), newUsbrImage.FileName);
                    // Move file on disk
                    try
                    {
                        // The file is renamed on disk before the database record changes. If the
                        // move throws IOException, the method returns 409 and the stored metadata
                        // still holds the old name. The tenant folder is the Usbr storage root
                        // plus the tenant id, e.g. root\42\disk.iso to root\42\disk2.iso.
                        _fileSystemUtils.MoveFile(oldUsbrImagePath, newUsbrImagePath);
                    }
                    catch (IOException e)
                    {
                        WebApiLogger.GetNLogger(callerInfo.userId).Error(e,
                            "Unexpected error trying to move the Usbr Image, file may be in use");
                        // Only IOException from the move maps to 409 FILE_IN_USE. Any other
                        // exception from the move falls to the outer catch and returns 500.
                        return ResponseMessage(
                          Request.CreateErrorResponse(HttpStatusCode.Conflict,
                          ExtendedError.Create(ErrorCode.FILE_IN_USE_409).ToString()));
                    }
                }

                // The id from the URI always replaces any id sent in the body, so a request can
                // only update the record named in its route.
                newUsbrImage.UsbrImageId = usbrImageId;

                // The update is scoped by the caller's tenant id, just like the earlier lookup, so
                // the record found at the start is the one written here.
                updatedUsbrImage = await _usbrManagementRepository.UpdateImageMetadataByIdAsync((Guid)callerInfo.tenantId, newUsbrImage);
                
                var callerAudit = _emaAuditLogger.GetHttpCallerInfo(Request);
                // The audit entry is written only after the database update has returned. An
                // exception here still lands in the outer catch and returns 500.
                await _emaAuditLogger.LogAuditAsync(new EmaAuditLogEntry
                {
                    Source = LogEventSource.WebApi,
                    Action = LogEventAction.UsbrImageUpdated,
                    TenantId = callerInfo.tenantId,
                    Uri = callerAudit.Uri,
                    ResourceId = updatedUsbrImage.UsbrImageId.ToString(),
                    ResourceType = LogResourceType.USBR_IMAGE,
                    ResourceName = updatedUsbrImage.FileName,
                    // Caller info
                    CallerId = callerInfo.userId,
                    CallerName = callerInfo.userName,
                    CallerIpAddress = callerAudit.CallerIPAddress,
                    CallerUserAgent = callerAudit.CallerUserAgent,
                    // Description
                    Event = $"User '{callerInfo.userName}' Updated Usbr Image",
                    ExecutionStartTimeUtc = _execStartTime,
                    ExecutionEndTimeUtc = DateTime.UtcNow
                });
            }
            catch (Exception e)
            {
                WebApiLogger.GetNLogger(callerInfo.userId).Error(e,
                    "Unexpected error trying to update the Usbr Image");
                return InternalServerError();
            }

            // Return 200 OK status code along with the updated metadata.
            return Ok(updatedUsbrImage);
        }
        #endregion PUT

        #region DELETE
        /// <summary>
        /// Deletes the Usbr Image for the specified UsbrImageMetadataId.
        /// This is done under the following constraints:
        ///
        /// A) Only an MSP admin can call this method.
        ///
        /// The file is deleted from the disk storage first, then its metadata
        /// is deleted from the database.
        ///
        /// </summary>
        /// <param name="usbrImageId">The id of the Usbr Image to be deleted.</param>
        /// <returns>
        /// 204(NoContent) if Image was successfully deleted,
        /// 400(BadRequest) if the UsbrImageMetadataId provided in the URI is invalid,
        /// 409(Conflict) if the file is in use.
        /// 404(NotFound) if a image for the usbrImageId
        /// was not found for the tenant.
        /// 401(unauthorized) if the user is not logged in or token has expired,
        /// 500(InternalServerError) for unexpected errors.
        /// </returns>
        // DELETE: usbr/images/{usbrImageId?}
        [Route("{usbrImageId?}")]
        [HttpDelete]
        [ResponseType(typeof(void))]
        [BuiltInRoleAuthorizationFilter(RolesRepository.RoleEnum.TenantAdministrator)]
        [ScopeAuthorizationFilter(CC_ScopeEnum.TenantManager)]
        public async Task<IHttpActionResult> DeleteUsbrImage(int usbrImageId)
        {
            // Zero and negative ids are rejected before any lookup or file access.
            if (usbrImageId <= 0)
                return BadRequest(ExtendedError.Create(ErrorCode.USBRIMAGE_ID_INVALID_400).ToString());

            CallerUserInfo callerInfo = _callerInfoHelper.GetCallerUserInfo(RequestContext.Principal.Identity);

            // Verify that the usbrImage exists for the tenant in the DB.
            UsbrImageMetadata usbrImage = await _usbrManagementRepository.GetImageMetadataByIdAsync((Guid)callerInfo.tenantId,
                usbrImageId);
            // If image does not exist, return status code 404(NotFound)
            if (usbrImage == null)
            {
                // Missing and foreign ids are both logged with the caller's tenant before
                // returning 404, so the log shows which tenant asked.
                WebApiLogger.GetNLogger(callerInfo.userId).Error(
                    $"Error Image id '{usbrImageId}' doesn't exist or doesn't belong to Tenant '{callerInfo.tenantId.Value}'");
                return NotFound();
            }


            // Deletion removes the file from disk first and the database record second. An
            // IOException here returns 409, and the metadata row is left in place.
            try
            {
                // Get the storage root path
                string tenantFolderPath = await _fileUploadsRepository.GetFileStorageRootPath(FileUploadsRepository.FileTypes.Usbr);
                // Get USBR image path
                string usbrImagePath = Path.Combine(tenantFolderPath, callerInfo.tenantId.ToString(), usbrImage.FileName);
                // Delete file on disk
                _fileSystemUtils.DeleteFile(usbrImagePath);
            }
            catch (IOException e)
            {
                WebApiLogger.GetNLogger(callerInfo.userId).Error(e,
                    "Unexpected error trying to move the Usbr Image, file may be in use");
                return ResponseMessage(
                    Request.CreateErrorResponse(HttpStatusCode.Conflict,
                    ExtendedError.Create(ErrorCode.FILE_IN_USE_409).ToString()));
            }

            // Attempt to delete image in db.
            try
            {
                // Attempt to delete image metadata in database
                if (! await _usbrManagementRepository.DeleteImageMetadataByIdAsync((Guid)callerInfo.tenantId, usbrImageId))
                {
                    // A false result means no row was removed for this tenant and id. The file on
                    // disk has already been deleted at this point.
                    WebApiLogger.GetNLogger(callerInfo.userId).Error($"File '{usbrImage.UsbrImageId}' not found on the database");
                    return NotFound();
                }

                // Get the info on the audit log
                var callerAudit = _emaAuditLogger.GetHttpCallerInfo(Request);
                // The audit entry records the name and id read before deletion, because the record
                // no longer exists here.
                await _emaAuditLogger.LogAuditAsync(new EmaAuditLogEntry
                {
                    Source = LogEventSource.WebApi,
                    Action = LogEventAction.UsbrImageDeleted,
                    TenantId = callerInfo.tenantId,
                    Uri = callerAudit.Uri,
                    ResourceId = usbrImage.UsbrImageId.ToString(),
                    ResourceType = LogResourceType.USBR_IMAGE,
                    ResourceName = usbrImage.FileName,
                    // Caller info
                    CallerId = callerInfo.userId,
                    CallerName = callerInfo.userName,
                    CallerIpAddress = callerAudit.CallerIPAddress,
                    CallerUserAgent = callerAudit.CallerUserAgent,
                    // Description
                    Event = $"User '{callerInfo.userName}' Deleted Usbr Image",
                    ExecutionStartTimeUtc = _execStartTime,
                    ExecutionEndTimeUtc = DateTime.UtcNow
                });
            }
            catch (Exception e)
            {
                WebApiLogger.GetNLogger(callerInfo.userId).Error(e,
                    "Unexpected error trying to delete the Usbr Image");
                return InternalServerError();
            }

            // Return 204 NoContent status code.
            return StatusCode(HttpStatusCode.NoContent);
        }

        #endregion DELETE

        #region Utils
        /// <summary>
        /// Validates is a usbr image name is valid.
        /// It can't have invalid characters.
        /// The extension can't be different from *.img or *.iso.
        /// </summary>
        /// <param name="fileName">The image file name to validate.</param>
        /// <returns>
        /// True if the file name is valid, 
        /// false otherwise with the error in the errorCode out parameter.
        /// </returns>
        private bool IsValidUsbrFileName(string fileName, out ErrorCode errorCode)
        {
            // Validate that a fileName it is free of characters that are not valid
            if (!_fileSystemUtils.IsFileNameValid(fileName))
            {
                // Invalid characters are checked before the extension, so a name that fails both
                // checks reports FILENAME_INVALID_CHARS.
                errorCode = ErrorCode.FILENAME_INVALID_CHARS_400;
                return false;
            }
            // Validate that a fileName has a valid extension
            bool res = fileName.EndsWith(".iso", StringComparison.OrdinalIgnoreCase);
            // Both extension checks ignore case, so "Disk.ISO" and "boot.Img" are accepted, while
            // "disk.iso.bak" is rejected because only the final suffix counts.
            bool res2 = fileName.EndsWith(".img", StringComparison.OrdinalIgnoreCase);
            // The name is rejected only when it ends in neither .iso nor .img.
            if (!res && !res2)
            {
                errorCode = ErrorCode.FILETYPE_NOT_SUPPORTED_400;
                return false;
            }
            // errorCode is assigned on every path, as an out parameter requires. SUCCESS goes with
            // a true return.
            errorCode = ErrorCode.SUCCESS;
            return true;
        }
        #endregion Utils
    }
}
