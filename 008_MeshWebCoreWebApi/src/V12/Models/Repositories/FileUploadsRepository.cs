/*
 * Supplies USBR image upload limits and storage locations for a tenant, reading each value from
 * server settings under the ManageabilityServer section by the key constants declared here. The
 * maximum storage is the smaller of the per-tenant quota and the per-instance quota split evenly
 * across tenants. The remaining space subtracts what the tenant already uses, never going below
 * zero. Image files live at the configured root directory combined with the tenant id and file
 * name. The class also streams a multipart request body to disk through
 * MultipartFormDataStreamProvider and builds a stored image's URI from the request URI.
 */
using MeshServersCommon.code.DB.Managers;
using MeshServersCommon.code.FileManagement;
using MeshServersCommon.UserRoleSystem.Managers;
using MeshWebCore.WebApi.Loggers;
using MeshWebCore.WebApi.V12.Models.Wrappers;
using System;
using System.IO;
using System.Net.Http;
using System.Threading.Tasks;
using System.Web;
using MeshWebCore.WebApi.Models;

namespace MeshWebCore.WebApi.V12.Models.Repositories
{
    public class FileUploadsRepository : IFileUploadsRepository
    {
        private readonly IFileUploadMaxSizeWrapper _fileUploadMaxSizeWrapper;

        private readonly IServerSettingManager _serverSettingManager;

        private readonly IUsbrManagementRepository _usbrManagementRepository;

        private readonly ITenantManager _tenantManager;

        private readonly IFileSystemUtils _fileSystemUtils;

        public enum FileTypes
        {
            Usbr
        }

        public const string ManageabilityServer = "ManageabilityServer";

        /// <summary>
        /// Both capacity settings are read as whole gigabytes and converted to bytes by multiplying
        /// by 1024 three times.
        /// </summary>
        public const string MaxusbrStorageCapacityPerTenant = "maxUsbrImageStorageCapacityPerTenantInGigabytes";

        public const string MaxusbrStorageCapacityPerEmaInstance = "maxUsbrImageStorageCapacityPerEmaInstanceInGigabytes";

        /// <summary>
        /// Read as a whole number of days and reported as ResumableUploadValidityPeriodInDays.
        /// </summary>
        public const string FileUploadRetentionPeriod = "fileuploadretentionperiodindays";

        public const string UsbrImagesRootDirectory = "usbrimagesrootdirectory";

        public const long MinStorageCapacity = 0;

        public FileUploadsRepository(IFileUploadMaxSizeWrapper fileUploadMaxSizeWrapperInstance, IServerSettingManager serverSettingManager, IUsbrManagementRepository usbrManagementRepository,
            ITenantManager tenantManager, IFileSystemUtils fileSystemUtils)
        {
            _fileUploadMaxSizeWrapper = fileUploadMaxSizeWrapperInstance;
            _serverSettingManager = serverSettingManager;
            _usbrManagementRepository = usbrManagementRepository;
            _tenantManager = tenantManager;   
            _fileSystemUtils = fileSystemUtils;
        }

        /// <summary>
        /// Only Usbr fills the settings; any other value returns an object with default fields. The
        /// maximum capacity is read here and read again inside GetRemainingStorageCapacityAsync.
        /// </summary>
        public async Task<FileUploadsSettings> GetFileUploadsSettingsAsync(FileTypes fileType, Guid tenantId)
        {
            FileUploadsSettings fileUploadsSettings = new FileUploadsSettings();

            switch (fileType)
            {
                case FileTypes.Usbr:
                    fileUploadsSettings.MaxBytesPerUploadRequest = _fileUploadMaxSizeWrapper.GetMaxSizeForFileUpload(FileTypes.Usbr);
                    fileUploadsSettings.MaxStorageCapacityInBytes = await GetMaxStorageCapacityFromManageabilityServer();
                    fileUploadsSettings.RemainingStorageCapacityInBytes = await GetRemainingStorageCapacityAsync(tenantId, fileType);
                    fileUploadsSettings.ResumableUploadValidityPeriodInDays = await GetResumableUploadValidityPeriodFromManageabilityServer();
                    break;
                default:
                    break;
            }

            return fileUploadsSettings;
        }

        public async Task<string> GetUsbrImagePathFromDiskAsync(string tenantId, string fileName)
        {
            // ConfigureAwait(false) lets the rest run without resuming on the request context. The
            // path is the root directory, then the tenant id, then the file name.
            return Path.Combine(await GetFileStorageRootPath(FileTypes.Usbr).ConfigureAwait(false), tenantId, fileName);
        }


        protected async Task<long> GetMaxStorageCapacityFromManageabilityServer()
        {
            var maxUSBRStorageCapacityPerTenantInGB = await _serverSettingManager.GetSettingKeyValueAsync(ManageabilityServer, MaxusbrStorageCapacityPerTenant);
            // Parse returns a long, so the gigabyte-to-byte product stays in 64 bits, e.g. 50 GB
            // becomes 53,687,091,200 bytes. A missing or non-numeric setting makes Parse throw.
            long storageCapacityPerTenant = long.Parse(maxUSBRStorageCapacityPerTenantInGB) * 1024 * 1024 * 1024;

            var numberOfTenants = _tenantManager.GetTenantsCount();
            var maxUSBRStorageCapacityPerEmaInstanceInGB = await _serverSettingManager.GetSettingKeyValueAsync(ManageabilityServer, MaxusbrStorageCapacityPerEmaInstance);
            // The instance quota is split evenly across all tenants with integer division, and the
            // smaller figure wins: a 50 GB tenant quota against a 200 GB instance quota over 8
            // tenants returns 25 GB. A tenant count of zero makes this division throw.
            long maxStorageCapacityPerEmaInstanceDividedByTenant = (long.Parse(maxUSBRStorageCapacityPerEmaInstanceInGB) * 1024 * 1024 * 1024) / numberOfTenants;

            return storageCapacityPerTenant < maxStorageCapacityPerEmaInstanceDividedByTenant ? storageCapacityPerTenant : maxStorageCapacityPerEmaInstanceDividedByTenant;
        }

        public async Task<long> GetRemainingStorageCapacityAsync(Guid tenantId, FileTypes fileType)
        {
            var storageUsed = await _usbrManagementRepository.GetStorageUsedByTenantAsync(tenantId, fileType);
            var remainingStorageCapacity = await GetMaxStorageCapacityFromManageabilityServer() - storageUsed;

            // Usage above the quota, e.g. 30 GB used against 25 GB, reports 0 instead of a
            // negative number.
            return remainingStorageCapacity < 0 ? 0 : remainingStorageCapacity;
        }

        protected async Task<int> GetResumableUploadValidityPeriodFromManageabilityServer()
        {

            var fileUploadRetentionPeriodFromManageabilityServter = await _serverSettingManager.GetSettingKeyValueAsync(ManageabilityServer, FileUploadRetentionPeriod);

            int retentionPeriod;
            // An unparsable retention value is logged and raised as an exception instead of
            // falling back to a default.
            if (int.TryParse(fileUploadRetentionPeriodFromManageabilityServter, out retentionPeriod))
            {
                return retentionPeriod;

            }
            WebApiLogger.GetNLogger().Error("Unexpected failure getting Manageability Server Settings.");
            throw new Exception("Unexpected failure getting Manageability Server Settings.");
        }

        public async Task<string> GetFileStorageRootPath(FileTypes fileType)
        {
            switch (fileType)
            {
                // Usbr is the only supported type; any other value throws ArgumentException.
                case FileTypes.Usbr:
                    return await GetUsbrImageRootDirectory();
                default:
                    throw new ArgumentException(string.Format("File type {0} is not supported.", fileType));
            }
        }

        private async Task<string> GetUsbrImageRootDirectory()
        {
            return await _serverSettingManager.GetSettingKeyValueAsync(ManageabilityServer, UsbrImagesRootDirectory);        
        }

        public bool IsMimeMultipartContent(HttpRequestMessage httpRequest)
        {
            // A null request, or a request without content, reports false instead of throwing.
            if (httpRequest?.Content == null)
            {
                return false;
            }

            return httpRequest.Content.IsMimeMultipartContent();
        }

        public async Task<IMultipartFormDataStreamProviderWrapper> CreateMultipartFormDataStreamProviderWrapper(string rootPath, HttpContext httpContext, HttpRequestMessage httpRequestMessage)
        {
            var streamProvider = new MultipartFormDataStreamProvider(rootPath);

            // GetBufferlessInputStream(true) reads the body as a stream without ASP.NET buffering
            // it and with the maximum request length check disabled. The copied content headers
            // give ReadAsMultipartAsync the Content-Type and boundary it needs to split the parts,
            // and file parts are written under rootPath.
            using (var streamContent = new StreamContent(httpContext.Request.GetBufferlessInputStream(true)))
            {
                foreach (var header in httpRequestMessage.Content.Headers)
                {
                    streamContent.Headers.Add(header.Key, header.Value);
                }

                await streamContent.ReadAsMultipartAsync(streamProvider);
            }

            return new MultipartFormDataStreamProviderWrapper(streamProvider);
        }

        public bool TryCreateUsbrImageResourceUri(HttpRequestMessage httpRequestMessage, string imageId, out string usbrImageResourceUri)
        {
            try
            {
                // The version is the third element of the split path because the leading slash
                // yields an empty first element, so /api/v12/... gives v12. The result is the
                // authority plus /api/v12/usbr/Images/ and the image id. A shorter path or a null
                // RequestUri throws, and the catch turns that into false with a null URI.
                string baseUri = httpRequestMessage.RequestUri.GetLeftPart(UriPartial.Authority); //e.g. https://abc.com or https://abc.com:8443
                var requestUriArray = httpRequestMessage.RequestUri.AbsolutePath.Split('/'); //e.g. /api/v12/file/usbr/Images
                var emaApiVersion = requestUriArray[2]; //v12
                usbrImageResourceUri = baseUri + "/api/" + emaApiVersion + "/usbr/Images/" + imageId;
                return true;
            }
            catch
            {
                usbrImageResourceUri = null;
                return false;
            }
        }

        public async Task<bool> CheckIfUsbrImageExistsOnDiskAsync(string tenantId, string fileName)
        {
            // Builds the same root, tenant and file path as GetUsbrImagePathFromDiskAsync, then
            // asks the injected file system helper whether that file exists.
            var filePath = Path.Combine(await GetFileStorageRootPath(FileTypes.Usbr).ConfigureAwait(false), tenantId, fileName);
            return _fileSystemUtils.FileExists(filePath);
        }
    }
}
