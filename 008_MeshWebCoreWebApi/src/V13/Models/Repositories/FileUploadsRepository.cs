/*
 * Supplies settings and file-system paths for USB redirection image uploads, and helps the upload
 * endpoint parse multipart requests and build image URIs. Limits, retention and the storage root
 * are read as strings from the "ManageabilityServer" settings section through the injected setting
 * manager. The per-tenant storage cap is the smaller of a per-tenant limit and an even share of a
 * per-instance limit. The remaining capacity subtracts the tenant's used bytes from that cap and
 * never goes below zero. Image paths are built as root directory, tenant id, file name.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Threading.Tasks;
using System.Web;
using MeshServersCommon.code.DB.Managers;
using MeshServersCommon.UserRoleSystem.Managers;
using MeshWebCore.WebApi.V13.Models.Wrappers;
using MeshWebCore.WebApi.Loggers;
using MeshWebCore.WebApi.Models;
using MeshServersCommon.code.FileManagement;

namespace MeshWebCore.WebApi.V13.Models.Repositories
{
    public class FileUploadsRepository : IFileUploadsRepository
    {
        /// <summary>
        /// Usbr is the only value, and it is the only one the settings and path methods handle.
        /// </summary>
        public enum FileTypes
        {
            Usbr
        }

        private readonly IFileUploadMaxSizeWrapper _fileUploadMaxSizeWrapper;
        private readonly IServerSettingManager _serverSettingManager;
        private readonly IUsbrManagementRepository _usbrManagementRepository;
        private readonly ITenantManager _tenantManager;
        private readonly IFileSystemUtils _fileSystemUtils;

        /// <summary>
        /// Section and key names passed to the server setting manager.
        /// </summary>
        public const String ManageabilityServer = "ManageabilityServer";
        public const String MaxusbrStorageCapacityPerTenant = "maxUsbrImageStorageCapacityPerTenantInGigabytes";
        public const String MaxusbrStorageCapacityPerEmaInstance = "maxUsbrImageStorageCapacityPerEmaInstanceInGigabytes";
        public const String FileUploadRetentionPeriod = "fileuploadretentionperiodindays";
        public const String UsbrImagesRootDirectory = "usbrimagesrootdirectory";
        public const Int64 MinStorageCapacity = 0;

        public FileUploadsRepository(IFileUploadMaxSizeWrapper fileUploadMaxSizeWrapperInstance,
            IServerSettingManager serverSettingManager,
            IUsbrManagementRepository usbrManagementRepository,
            ITenantManager tenantManager,
            IFileSystemUtils fileSystemUtils
            )
        {
            _fileUploadMaxSizeWrapper = fileUploadMaxSizeWrapperInstance;
            _serverSettingManager = serverSettingManager;
            _usbrManagementRepository = usbrManagementRepository;
            _tenantManager = tenantManager;
            _fileSystemUtils = fileSystemUtils;
        }

        /// <summary>
        /// Unsupported file types get a settings object with all defaults instead of an error.
        /// </summary>
        public async Task<FileUploadsSettings> GetFileUploadsSettingsAsync(FileTypes fileType, Guid tenantId)
        {
            var fileUploadsSettings = new FileUploadsSettings();

            switch (fileType)
            {
                case FileTypes.Usbr: // USBR Image Uploads
                    fileUploadsSettings.MaxBytesPerUploadRequest = _fileUploadMaxSizeWrapper.GetMaxSizeForFileUpload(FileTypes.Usbr);
                    fileUploadsSettings.MaxStorageCapacityInBytes = await GetMaxStorageCapacityFromManageabilityServer();
                    fileUploadsSettings.RemainingStorageCapacityInBytes =
                        await GetRemainingStorageCapacityAsync(tenantId, fileType);
                    fileUploadsSettings.ResumableUploadValidityPeriodInDays = await GetResumableUploadValidityPeriodFromManageabilityServer();
                    break;
                default:
                    // Just return an empty instance
                    break;
            }

            return fileUploadsSettings;
        }

        public async Task<string> GetUsbrImagePathFromDiskAsync(string tenantId, string fileName)
        {
            return Path.Combine(
                await GetFileStorageRootPath(FileTypes.Usbr).ConfigureAwait(false),
                tenantId,
                fileName);
        }

        /// <summary>
        /// Takes the smaller of the per-tenant limit and the instance limit divided by the tenant
        /// count; e.g. 10 GB per tenant and 50 GB for 10 tenants gives 5 GB, 5368709120 bytes.
        /// </summary>
        protected async Task<Int64> GetMaxStorageCapacityFromManageabilityServer()
        {
            String maxStorageCapacityPerTenantInGigabytesString = await _serverSettingManager.GetSettingKeyValueAsync(ManageabilityServer, MaxusbrStorageCapacityPerTenant);
            // Int64.Parse throws if the setting is missing or not a number.
            Int64 maxStorageCapacityPerTenantInBytes = Int64.Parse(maxStorageCapacityPerTenantInGigabytesString) * 1024 * 1024 * 1024;

            int numberOfTenants = _tenantManager.GetTenantsCount();
            String maxStorageCapacityPerEmaInstanceInGigabytesString = await _serverSettingManager.GetSettingKeyValueAsync(ManageabilityServer,
                MaxusbrStorageCapacityPerEmaInstance);
            // Multiplying before dividing keeps the integer division exact for whole gigabytes; a
            // tenant count of zero throws DivideByZeroException.
            Int64 maxStorageCapacityPerTenantInBytesForEmaInstance = Int64.Parse(maxStorageCapacityPerEmaInstanceInGigabytesString) * 1024 * 1024 * 1024 / numberOfTenants;
            return (maxStorageCapacityPerTenantInBytes < maxStorageCapacityPerTenantInBytesForEmaInstance) ? maxStorageCapacityPerTenantInBytes : maxStorageCapacityPerTenantInBytesForEmaInstance;
            

        }

        public async Task<Int64> GetRemainingStorageCapacityAsync(Guid tenantId, FileTypes fileType)
        {
            Int64 storageUsed = await _usbrManagementRepository.GetStorageUsedByTenantAsync(tenantId, fileType);
            Int64 remainingStorage = await GetMaxStorageCapacityFromManageabilityServer() - storageUsed;
            // Clamped to zero, e.g. a 5 GB cap with 6 GB used reports 0 rather than a negative
            // number.
            return (remainingStorage < MinStorageCapacity) ? MinStorageCapacity : remainingStorage;
        }

        /// <summary>
        /// A value that is not an integer is logged and turned into an exception instead of a
        /// default.
        /// </summary>
        protected async Task<int> GetResumableUploadValidityPeriodFromManageabilityServer()
        {
            Int32 resumableUploadValidityPeriodInDays;
            string resumableUploadValidityPeriodInDaysString = await _serverSettingManager.GetSettingKeyValueAsync(ManageabilityServer, FileUploadRetentionPeriod);

            if (Int32.TryParse(resumableUploadValidityPeriodInDaysString, out resumableUploadValidityPeriodInDays))
            {
                return resumableUploadValidityPeriodInDays;
            }
            else
            {
                var logger = WebApiLogger.GetNLogger();
                logger.Error("Unexpected failure getting Manageability Server Settings.");
                throw new Exception("Unexpected failure getting Manageability Server Settings.");
            }
        }

        public async Task<string> GetFileStorageRootPath(FileTypes fileType)
        {
            switch (fileType)
            {
                case FileTypes.Usbr:
                    return await GetUsbrImageRootDirectory();
                default:
                    // Any type other than Usbr has no storage root and throws.
                    throw new ArgumentException($"File type {fileType} is not supported.");
            }
        }

        private async Task<string> GetUsbrImageRootDirectory()
        {
            return await _serverSettingManager.GetSettingKeyValueAsync(ManageabilityServer, UsbrImagesRootDirectory);
        }

        public bool IsMimeMultipartContent(HttpRequestMessage httpRequest)
        {
            // Returns false instead of throwing when the request or its content is null.
            return httpRequest?.Content != null && httpRequest.Content.IsMimeMultipartContent();
        }

        public async Task<IMultipartFormDataStreamProviderWrapper> CreateMultipartFormDataStreamProviderWrapper(string rootPath, HttpContext httpContext, HttpRequestMessage httpRequestMessage)
        {
            // The provider writes each uploaded file part to disk under rootPath while the body is
            // read.
            var streamProvider = new MultipartFormDataStreamProvider(rootPath);
            // Reads the raw request body without buffering, and the true argument lifts the
            // configured maximum request length for this stream.
            using (StreamContent streamContent = new StreamContent(httpContext.Request.GetBufferlessInputStream(true)))
            {
                foreach (var header in httpRequestMessage.Content.Headers)
                {
                    // The content headers, including the multipart boundary in Content-Type, must
                    // be copied or the multipart parser can't split the body.
                    streamContent.Headers.Add(header.Key, header.Value);
                }

                await streamContent.ReadAsMultipartAsync(streamProvider);
            }
            return new MultipartFormDataStreamProviderWrapper(streamProvider);
        }

        public bool TryCreateUsbrImageResourceUri(HttpRequestMessage httpRequestMessage, String imageId, out String usbrImageResourceUri)
        {
            try
            {
                string uriAuthority = httpRequestMessage.RequestUri.GetLeftPart(UriPartial.Authority);
                // Takes the second path segment as the API version, e.g. "/api/v1/usbr/Images"
                // gives "v1"; a shorter path throws and is caught below.
                string apiVersion = httpRequestMessage.RequestUri.AbsolutePath.Split('/')[2];
                usbrImageResourceUri = uriAuthority + "/api/" + apiVersion + "/usbr/Images/" + imageId;
                return true;
            }
            catch
            {
                // Any failure in building the URI, such as a missing RequestUri, is reported
                // through the false result.
                usbrImageResourceUri = null;
                return false;
            }
        }

        public async Task<bool> CheckIfUsbrImageExistsOnDiskAsync(string tenantId, string fileName)
        {
            var filePath = Path.Combine(
                await GetFileStorageRootPath(FileTypes.Usbr).ConfigureAwait(false),
                tenantId,
                fileName);
            // Checks the same root/tenant/file path that GetUsbrImagePathFromDiskAsync builds.
            return _fileSystemUtils.FileExists(filePath);
        }
    }
}
