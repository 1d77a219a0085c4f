/*
 * Serves a tenant-scoped REST resource for uploaded image files and keeps their database metadata
 * and the stored file on disk in step. Each action resolves the caller through the caller-info
 * helper and uses the caller's tenant id in two ways: to scope repository queries and as the
 * directory name under the storage root. The single-item read returns metadata only when the file
 * is also on disk. An update may rename the file on disk before saving the new metadata, and a
 * delete removes the file before its metadata row. Successful updates and deletes write an audit
 * entry.
 */
using MeshWebCore.WebApi.Filters;
using MeshWebCore.WebApi.Helpers;
using MeshWebCore.WebApi.Loggers;
using MeshWebCore.WebApi.Models;
using MeshWebCore.WebApi.V13.Models;
using MeshWebCore.WebApi.V13.Models.Repositories;
using MeshServersCommon.UserRoleSystem.Repositories;
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using System.Web.Http;
using System.Web.Http.Description;
using static MeshServersCommon.code.Globals;
using MeshServersCommon.code.FileManagement;
using MeshServersCommon.code.Logging;
using Enums = MeshServersCommon.MeshDatabase;

namespace MeshWebCore.WebApi.V13.Controllers
{
    [RouteMultiPrefix("api/v13/usbr/images")]
    public class UsbrImagesV13Controller : ApiController
    {
        private readonly ICallerInfoHelper _callerInfoHelper;
        private readonly IUsbrManagementRepository _usbrManagementRepository;
        private readonly IEmaAuditLogger _emaAuditLogger;
        /// <summary>
        /// Captured once in the constructor and written as ExecutionStartTimeUtc in audit entries,
        /// so the logged duration runs from controller construction to the end of the action.
        /// </summary>
        private readonly DateTime _execStartTime;
        private readonly IFileSystemUtils _fileSystemUtils;
        private readonly IFileUploadsRepository _fileUploadsRepository;

        public UsbrImagesV13Controller(
            ICallerInfoHelper callerInfoHelper, 
            IUsbrManagementRepository usbrManagementRepository, 
            IFileUploadsRepository fileUploadsRepository, 
            IEmaAuditLogger emaAuditLogger, 
            IFileSystemUtils fileSystemUtils)
        {
            _callerInfoHelper = callerInfoHelper;
            _emaAuditLogger = emaAuditLogger;
            _usbrManagementRepository = usbrManagementRepository;
            _fileUploadsRepository = fileUploadsRepository;
            _execStartTime = DateTime.UtcNow;
            _fileSystemUtils = fileSystemUtils;
        }

        #region Get Methods

        [Route("")]
        [HttpGet]
        [Filters.BuiltInRoleAuthorizationFilter(RolesRepository.RoleEnum.TenantAdministrator,
            RolesRepository.RoleEnum.EndpointGroupsCreator,
            RolesRepository.RoleEnum.EndpointGroupsUser)]
        [Filters.ScopeAuthorizationFilter(CC_ScopeEnum.TenantManager, CC_ScopeEnum.EndpointManager)]
        [ResponseType(typeof(List<UsbrImageMetadata>))]
        public async Task<IHttpActionResult> GetUsbrImages()
        {
            CallerUserInfo callerInfo = _callerInfoHelper.GetCallerUserInfo(User.Identity);

            List<UsbrImageMetadata> usbrImages;
            try
            {
                // Only metadata rows are read here; unlike GetUsbrImage, nothing checks that each
                // listed file is still present on disk.
                usbrImages = await _usbrManagementRepository.GetImageMetadataAsync(callerInfo.tenantId.Value);
            }
            catch (Exception e)
            {
                // Any repository failure is logged under the caller's user id and becomes a bare
                // 500, so the exception details never reach the client.
                WebApiLogger.GetNLogger(callerInfo.userId).Error(e, "Unexpected error trying to get Usbr Images metadata");
                return InternalServerError();
            }
            return Ok(usbrImages);
        }

        [Route("{usbrImageId?}")]
        [HttpGet]
        [Filters.BuiltInRoleAuthorizationFilter(RolesRepository.RoleEnum.TenantAdministrator,
            RolesRepository.RoleEnum.EndpointGroupsCreator,
            RolesRepository.RoleEnum.EndpointGroupsUser)]
        [Filters.ScopeAuthorizationFilter(CC_ScopeEnum.TenantManager, CC_ScopeEnum.EndpointManager)]
        [ResponseType(typeof(UsbrImageMetadata))]
        public async Task<IHttpActionResult> GetUsbrImage(int usbrImageId)
        {
            // The id check runs before the caller is resolved, so an id of 0 or -3 returns 400
            // without touching any repository.
            if (usbrImageId <= 0)
            {
                return BadRequest(ExtendedError.Create(ErrorCode.USBRIMAGE_ID_INVALID_400).ToString());
            }

            CallerUserInfo callerInfo = _callerInfoHelper.GetCallerUserInfo(User.Identity);

            UsbrImageMetadata usbrImage;
            try
            {
                usbrImage = await _usbrManagementRepository.GetImageMetadataByIdAsync(callerInfo.tenantId.Value, usbrImageId);

                // The lookup is keyed by both tenant id and image id, so an id that belongs to
                // another tenant also yields null and a 404.
                if (usbrImage == null)
                {
                    return NotFound();
                }

                // verify the file exists on disk before returning it from the metadata repo
                bool doesUsbrImageExist = await _fileUploadsRepository
                                                      .CheckIfUsbrImageExistsOnDiskAsync(callerInfo.tenantId.ToString(), usbrImage.FileName)
                                                      .ConfigureAwait(false);

                if (!doesUsbrImageExist)
                {
                    // A metadata row whose file is missing on disk gets a 404 with a
                    // FILE_NOT_ON_DISK_404 body. A missing row gets a bare 404 instead, which lets
                    // clients tell the two cases apart.
                    return ResponseMessage(Request.CreateErrorResponse(HttpStatusCode.NotFound,
                                           ExtendedError.Create(ErrorCode.FILE_NOT_ON_DISK_404).ToString()));
                }
            }
            catch (Exception e)
            {
                WebApiLogger.GetNLogger(callerInfo.userId).Error(e, "Unexpected error trying to get the Usbr Image metadata");
                return InternalServerError();
            }

            return Ok(usbrImage);
        }

        #endregion Get Methods

        #region Put Methods

        [Route("{usbrImageId?}")]
        [HttpPut]
        [Filters.BuiltInRoleAuthorizationFilter(RolesRepository.RoleEnum.TenantAdministrator)]
        [Filters.ScopeAuthorizationFilter(CC_ScopeEnum.TenantManager)]
        [ResponseType(typeof(UsbrImageMetadata))]
        public async Task<IHttpActionResult> UpdateUsbrImage(int usbrImageId, [FromBody] UsbrImageMetadata newUsbrImage)
        {
            if (usbrImageId <= 0)
            {
                return BadRequest(ExtendedError.Create(ErrorCode.USBRIMAGE_ID_INVALID_400).ToString());
            }
            if (newUsbrImage == null)
            {
                return BadRequest(ExtendedError.Create(ErrorCode.MODEL_CANNOT_BE_NULL_400).ToString());
            }

            CallerUserInfo callerInfo = _callerInfoHelper.GetCallerUserInfo(User.Identity);

            // Model validation comes after the id and null-body checks, so those two cases report
            // their own error codes rather than ModelState errors.
            if (!ModelState.IsValid)
            {
                return BadRequest(ModelState);
            }

            // Trimming happens before validation, comparison and renaming, so " disk.iso " is
            // checked, compared and moved as "disk.iso".
            newUsbrImage.FileName = newUsbrImage.FileName.Trim();
            // Check output message in case of error
            if (!IsValidUsbrFileName(newUsbrImage.FileName, out ErrorCode errorCode))
            {
                return BadRequest(ExtendedError.Create(errorCode).ToString());
            }
            // get the old image from the database
            UsbrImageMetadata oldUsbrImage = await _usbrManagementRepository
                .GetImageMetadataByIdAsync(callerInfo.tenantId.Value, usbrImageId);

            // As in GetUsbrImage, a row that is missing or belongs to another tenant ends here
            // with a bare 404.
            if (oldUsbrImage == null)
            {
                return NotFound();
            }

            // verify the file exists on disk before updating its metadata
            bool doesUsbrImageExist = await _fileUploadsRepository
                                                  .CheckIfUsbrImageExistsOnDiskAsync(callerInfo.tenantId.ToString(), oldUsbrImage.FileName)
                                                  .ConfigureAwait(false);

            // Existence is checked under the old file name, because that is the file a rename
            // would move.
            if (!doesUsbrImageExist)
            {
                return ResponseMessage(Request.CreateErrorResponse(HttpStatusCode.NotFound,
                                       ExtendedError.Create(ErrorCode.FILE_NOT_ON_DISK_404).ToString()));
            }

            // check if the new Filename already exists in the database or is reserved
            // if there is no change in the filename then we don't need to check if it's unique
            if (oldUsbrImage.FileName != newUsbrImage.FileName)
            {
                if (!await _usbrManagementRepository.IsFileNameUniquePerTenantAsync(callerInfo.tenantId.Value, newUsbrImage.FileName))
                {
                    // A name already taken or reserved for this tenant is rejected with 409 before
                    // any file is moved.
                    return ResponseMessage(Request.CreateErrorResponse(HttpStatusCode.Conflict,
                                           ExtendedError.Create(ErrorCode.FILENAME_ALREADY_EXISTS_OR_RESERVED_409).ToString()));
                }
            }

            UsbrImageMetadata updatedUsbrImage;
            try
            {
                // check if the old filename is different from the new one, to change the file on the filesystem
                if (oldUsbrImage.FileName != newUsbrImage.FileName)
                {
                    // get the rootpath and the tenant directory
                    string rootPath = await _fileUploadsRepository
                                                         .GetFileStorageRootPath(FileUploadsRepository.FileTypes.Usbr);

                    // creates the full path to the image file in EMA server
                    string oldUsbrImagePath = Path.Combine(rootPath, callerInfo.tenantId.ToString(), oldUsbrImage.FileName);
                    // Both paths are rootPath/tenantId/fileName, so a rename always stays inside
                    // the caller's tenant directory. For example, root\5\a.iso is moved to
                    // root\5\b.iso.
                    string newUsbrImagePath = Path.Combine(rootPath, callerInfo.tenantId.ToString(), newUsbrImage.FileName);

                    try
                    {
                        // Only an IOException from the move is mapped to 409 FILE_IN_USE_409. Any
                        // other exception falls through to the outer catch and becomes a 500.
                        _fileSystemUtils.MoveFile(oldUsbrImagePath, newUsbrImagePath);
                    }
                    catch (IOException e)
                    {
                        WebApiLogger.GetNLogger(callerInfo.userId).Error(e, "Unexpected error trying to move the Usbr Image, file may be in use");
                        return ResponseMessage(Request.CreateErrorResponse(HttpStatusCode.Conflict,
                                               ExtendedError.Create(ErrorCode.FILE_IN_USE_409).ToString()));
                    }
                }

                // The id from the route overwrites whatever id the body carried, so the update
                // always targets the row named in the URL.
                newUsbrImage.UsbrImageId = usbrImageId;
                updatedUsbrImage = await _usbrManagementRepository.UpdateImageMetadataByIdAsync(callerInfo.tenantId.Value, newUsbrImage);

                // Audit Log
                HttpCallerInfo httpCallerInfo = _emaAuditLogger.GetHttpCallerInfo(Request);
                // The audit entry takes its id and name from the metadata returned by the update,
                // so it records the new file name after a rename.
                await _emaAuditLogger.LogAuditAsync(new EmaAuditLogEntry
                {
                    Source = Enums.LogEventSource.WebApi,
                    Action = Enums.LogEventAction.UsbrImageUpdated,
                    TenantId = callerInfo.tenantId,
                    Uri = httpCallerInfo.Uri,
                    ResourceId = updatedUsbrImage.UsbrImageId.ToString(),
                    ResourceType = Enums.LogResourceType.USBR_IMAGE,
                    ResourceName = updatedUsbrImage.FileName,
                    CallerId = callerInfo.userId,
                    CallerName = callerInfo.userName,
                    CallerIpAddress = httpCallerInfo.CallerIPAddress,
                    CallerUserAgent = httpCallerInfo.CallerUserAgent,
                    Event = $"User '{callerInfo.userName}' Updated Usbr Image",
                    ExecutionStartTimeUtc = _execStartTime,
                    ExecutionEndTimeUtc = DateTime.UtcNow
                });
            }
            catch (Exception e)
            {
                WebApiLogger.GetNLogger(callerInfo.userId).Error(e, "Unexpected error trying to update the Usbr Image");
                return InternalServerError();
            }

            return Ok(updatedUsbrImage);
        }

        #endregion Put Methods

        #region Delete Methods

        [Route("{usbrImageId?}")]
        [HttpDelete]
        [Filters.BuiltInRoleAuthorizationFilter(RolesRepository.RoleEnum.TenantAdministrator)]
        [Filters.ScopeAuthorizationFilter(CC_ScopeEnum.TenantManager)]
        [ResponseType(typeof(void))]
        public async Task<IHttpActionResult> DeleteUsbrImage(int usbrImageId)
        {
            if (usbrImageId <= 0)
            {
                return BadRequest(ExtendedError.Create(ErrorCode.USBRIMAGE_ID_INVALID_400).ToString());
            }

            CallerUserInfo callerInfo = _callerInfoHelper.GetCallerUserInfo(User.Identity);

            // This lookup sits outside the try blocks below, so an exception it throws is not
            // turned into a logged 500 by this action.
            UsbrImageMetadata usbrImage = await _usbrManagementRepository
                .GetImageMetadataByIdAsync(callerInfo.tenantId.Value, usbrImageId);

            if (usbrImage == null)
            {
                // The log line includes both the image id and the tenant id, because a 404 here
                // can mean either that the row is absent or that it belongs to another tenant.
                WebApiLogger.GetNLogger(callerInfo.userId).Error($"Error Image id '{usbrImageId}' doesn't exist or doesn't belong to Tenant '{callerInfo.tenantId.Value}'");
                return NotFound();
            }

            try
            {
                // get the rootpath and the tenant directory
                string rootPath = await _fileUploadsRepository.GetFileStorageRootPath(FileUploadsRepository.FileTypes.Usbr);

                // create the full path to the image file in EMA server
                string usbrImagePath = Path.Combine(rootPath, callerInfo.tenantId.ToString(), usbrImage.FileName);

                // The file is removed before the metadata row. If this throws an IOException, the
                // action returns 409 and the row is left untouched.
                _fileSystemUtils.DeleteFile(usbrImagePath);
            }
            catch (IOException e)
            {
                // Any exception other than IOException from the path lookup or the delete is not
                // caught by this block.
                WebApiLogger.GetNLogger(callerInfo.userId).Error(e, "Unexpected error trying to move the Usbr Image, file may be in use");
                return ResponseMessage(Request.CreateErrorResponse(HttpStatusCode.Conflict,
                                       ExtendedError.Create(ErrorCode.FILE_IN_USE_409).ToString()));
            }

            try
            {
                // The repository returns false when no row was deleted, and the action reports
                // that as 404.
                if (! await _usbrManagementRepository.DeleteImageMetadataByIdAsync(callerInfo.tenantId.Value, usbrImageId))
                {
                    WebApiLogger.GetNLogger(callerInfo.userId).Error($"File '{usbrImage.UsbrImageId}' not found on the database");
                    return NotFound();
                }

                HttpCallerInfo httpCallerInfo = _emaAuditLogger.GetHttpCallerInfo(Request);
                // The row is already gone at this point, so the audit entry uses the metadata read
                // before the delete for its id and file name.
                await _emaAuditLogger.LogAuditAsync(new EmaAuditLogEntry
                {
                    Source = Enums.LogEventSource.WebApi,
                    Action = Enums.LogEventAction.UsbrImageDeleted,
                    TenantId = callerInfo.tenantId,
                    Uri = httpCallerInfo.Uri,
                    ResourceId = usbrImage.UsbrImageId.ToString(),
                    ResourceType = Enums.LogResourceType.USBR_IMAGE,
                    ResourceName = usbrImage.FileName,
                    CallerId = callerInfo.userId,
                    CallerName = callerInfo.userName,
                    CallerIpAddress = httpCallerInfo.CallerIPAddress,
                    CallerUserAgent = httpCallerInfo.CallerUserAgent,
                    Event = $"User '{callerInfo.userName}' Deleted Usbr Image",
                    ExecutionStartTimeUtc = _execStartTime,
                    ExecutionEndTimeUtc = DateTime.UtcNow
                });
            }
            catch (Exception e)
            {
                WebApiLogger.GetNLogger(callerInfo.userId).Error(e, "Unexpected error trying to delete the Usbr Image");
                return InternalServerError();
            }

            // Success returns 204 with no body, which matches the ResponseType(void) declared on
            // the action.
            return StatusCode(HttpStatusCode.NoContent);
        }

        #endregion Delete Methods

        /// <summary>
        /// Checks a trimmed file name in two steps and reports the first failing rule through
        /// errorCode. Character validity comes before the extension check, so a name failing both
        /// reports FILENAME_INVALID_CHARS_400.
        /// </summary>
        private bool IsValidUsbrFileName(string fileName, out ErrorCode errorCode)
        {
            // contains invalid characters
            if (!_fileSystemUtils.IsFileNameValid(fileName))
            {
                errorCode = ErrorCode.FILENAME_INVALID_CHARS_400;
                return false;
            }
            // The extension match ignores case, so "disk.ISO" and "boot.Img" pass. "disk.iso.txt"
            // fails with FILETYPE_NOT_SUPPORTED_400 because only the final suffix is tested.
            if (!(fileName.EndsWith(".iso", StringComparison.OrdinalIgnoreCase) ||
                  fileName.EndsWith(".img", StringComparison.OrdinalIgnoreCase)))
            {
                errorCode = ErrorCode.FILETYPE_NOT_SUPPORTED_400;
                return false;
            }

            // An out parameter must be assigned on every path, so success sets SUCCESS. The caller
            // reads errorCode only when the method returns false.
            errorCode = ErrorCode.SUCCESS;
            return true;
        }
    }
}
