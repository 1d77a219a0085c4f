using System;
using System.IO;
using System.Net.Http;
using System.Web;
using System.Threading.Tasks;
using MeshServersCommon.code;
using MeshServersCommon.code.DB.Managers;
using MeshServersCommon.code.FileManagement;
using MeshServersCommon.UserRoleSystem.Managers;
using MeshWebCore.WebApi.Frameworks.AmtApiStack;
using MeshWebCore.WebApi.Loggers;
using MeshWebCore.WebApi.Models.Wrappers;

namespace MeshWebCore.WebApi.Models.Repositories
{
    /// <summary>
    /// Handles FileUpload data model.
    /// </summary>
    public class FileUploadsRepository : IFileUploadsRepository
    {
        private readonly IFileUploadMaxSizeWrapper _fileUploadMaxSizeWrapper;
        private readonly IServerSettingManager _serverSettingManager;
        private readonly IUsbrManagementRepository _usbrManagementRepository;
        private readonly ITenantManager _tenantManager;
        private readonly IFileSystemUtils _fileSystemUtils;

        public const string ManageabilityServer = "ManageabilityServer";
        public const string MaxusbrStorageCapacityPerTenant = "maxUsbrImageStorageCapacityPerTenantInGigabytes";
        public const string MaxusbrStorageCapacityPerEmaInstance = "maxUsbrImageStorageCapacityPerEmaInstanceInGigabytes";
        public const string FileUploadRetentionPeriod = "fileuploadretentionperiodindays";
        public const string UsbrImagesRootDirectory = "usbrimagesrootdirectory";
        public const long MinStorageCapacity = 0; // 0 bytes is the smallest value.

        /// <summary>
        /// FileTypes enumeraton
        /// </summary>
        public enum FileTypes
        {
            Usbr
        }

        public FileUploadsRepository(IFileUploadMaxSizeWrapper fileUploadMaxSizeWrapperInstance, 
            IServerSettingManager serverSettingManager, IUsbrManagementRepository usbrManagementRepository,
            ITenantManager tenantManager, IFileSystemUtils fileSystemUtils)
        {
            _fileUploadMaxSizeWrapper = fileUploadMaxSizeWrapperInstance;
            _serverSettingManager = serverSettingManager;
            _usbrManagementRepository = usbrManagementRepository;
            _tenantManager = tenantManager;
            _fileSystemUtils = fileSystemUtils;
        }

        /// <summary>
        /// Retrieves the FileUploads settings.
        /// </summary>
        /// <param name="fileType">FileUpload type.</param>
        /// <param name="tenantId">Tenant Id.</param> 
        /// <returns>Returns an instance of the FileUploadsSettings class.</returns>
        public async Task<FileUploadsSettings> GetFileUploadsSettingsAsync(FileTypes fileType, Guid tenantId)
        {
            // Only USBR uploads are configured. Any other file type gets the settings object with
            // its default values.
            var fileUploadsSettings = new FileUploadsSettings();

            if (fileType == FileTypes.Usbr) 
            {
                fileUploadsSettings.MaxBytesPerUploadRequest = _fileUploadMaxSizeWrapper.GetMaxSizeForFileUpload(FileTypes.Usbr);
                fileUploadsSettings.MaxStorageCapacityInBytes = await GetMaxStorageCapacityFromManageabilityServer();
                fileUploadsSettings.RemainingStorageCapacityInBytes = await GetRemainingStorageCapacityAsync(tenantId, fileType);
                fileUploadsSettings.ResumableUploadValidityPeriodInDays = await GetResumableUploadValidityPeriodFromManageabilityServer();
            }
            return fileUploadsSettings;
        }

        /// <summary>
        /// Returns the file location of a given USBR image. The file will be named following the convention {tenantId}_{imageId}
        /// </summary>
        /// <param name="tenantId"> Tenant id </param>
        /// <param name="fileName"> the name of the USBR Image file to be retrieved </param>
        /// <returns>Full path to the given USBR image</returns> 
        public async Task<string> GetUsbrImagePathFromDiskAsync(string tenantId, string fileName)
        {
            // Builds {root}\{tenantId}\{fileName}. Path.Combine drops the earlier segments when a
            // later one is rooted, so tenantId and fileName must be relative names.
            string filePath = Path.Combine(await this.GetFileStorageRootPath(FileTypes.Usbr).ConfigureAwait(false), tenantId, fileName);
            return filePath;
        }

        /// <summary>
        /// Gets the maximum Usbr image storage capacity allowed in bytes.
        /// We will divide the storage capacity evenly across the number of tenants.
        /// </summary>
        /// <returns>Maximum storage capacity in bytes.</returns>
        protected async Task<long> GetMaxStorageCapacityFromManageabilityServer()
        {
            // Both caps are stored as gigabyte counts in the ManageabilityServer settings.
            string maxStorageCapacityPerTenantInGigabytesString =
                await _serverSettingManager.GetSettingKeyValueAsync(ManageabilityServer, MaxusbrStorageCapacityPerTenant);
        
            // Multiplies by 1024^3, so 10 becomes 10737418240 bytes. long.Parse throws if the
            // setting is missing or not a whole number. The multiplication is unchecked, so values
            // above 8589934591 wrap.
            long maxStorageCapacityPerTenant = long.Parse(maxStorageCapacityPerTenantInGigabytesString) * 1024 * 1024 * 1024;

            string maxStorageCapacityPerEmaInstanceInGigabytesString =
                await _serverSettingManager.GetSettingKeyValueAsync(ManageabilityServer, MaxusbrStorageCapacityPerEmaInstance);

            // Requires at least one tenant. A count of zero makes the division below throw
            // DivideByZeroException.
            int numberOfTenants = _tenantManager.GetTenantsCount();
            // The instance-wide cap is split evenly with integer division: 100 GB over 4 tenants
            // gives 26843545600 bytes each.
            long maxStorageCapacityPerEma = (long.Parse(maxStorageCapacityPerEmaInstanceInGigabytesString) * 1024 * 1024 * 1024) / numberOfTenants;
        
            // The smaller cap wins. With a 10 GB tenant cap and the 26843545600-byte share above,
            // the result is 10737418240.
            return maxStorageCapacityPerTenant < maxStorageCapacityPerEma ? maxStorageCapacityPerTenant : maxStorageCapacityPerEma;
        }

        /// <summary>
        /// Gets the remaining USBR image storage capacity in bytes for a tenant.
        /// </summary>
        /// <param name="tenantId">Tenant id to query.</param>
        /// <param name="fileType">File type to query</param>
        /// <returns>Remaining storage capacity in bytes.</returns>
        public async Task<long> GetRemainingStorageCapacityAsync(Guid tenantId, FileTypes fileType)
        {
            long storageUsed = await _usbrManagementRepository.GetStorageUsedByTenantAsync(tenantId, fileType);
            // The cap shrinks as tenants are added, so usage can exceed it. For example, 12 GB
            // used against a 10 GB cap is reported as 0 rather than a negative value.
            long tenantMaxStorageCapacity = await GetMaxStorageCapacityFromManageabilityServer();
            long remainingStorageCapacity = tenantMaxStorageCapacity - storageUsed;    

            // Make sure that there is always at least 0 bytes remaining.
            return remainingStorageCapacity < MinStorageCapacity ? MinStorageCapacity : remainingStorageCapacity;    
        }

        /// <summary>
        /// Gets the resumable upload validity period in days from manageability server.
        /// </summary>
        /// <returns>Resumable upload validity period in days</returns>
        protected async Task<int> GetResumableUploadValidityPeriodFromManageabilityServer()
        {
            // A missing or non-integer retention setting is logged and raised as an exception
            // rather than defaulted.
            if (int.TryParse(await _serverSettingManager.GetSettingKeyValueAsync(ManageabilityServer, FileUploadRetentionPeriod),
                out int fileUploadRetentionPeriodInDays))
            {
                return fileUploadRetentionPeriodInDays;
            }
            else
            {
                WebApiLogger.GetNLogger().Error("Unexpected failure getting Manageability Server Settings.");
                throw new Exception("Unexpected failure getting Manageability Server Settings.");
            }
        }

        /// <summary>
        /// Get the rootpath where the file will be saved on local storage
        /// </summary>
        /// <param name="fileType">Type of file</param>
        /// <returns>rootpath where the file will be saved on local storage</returns>
        public async Task<string> GetFileStorageRootPath(FileTypes fileType)
        {
            switch (fileType)
            {
                case FileTypes.Usbr:
                    return await GetUsbrImageRootDirectory();
                default:
                    // Only USBR has a storage root, so any other type is rejected here.
                    throw new ArgumentException($"File type {fileType} is not supported.");
            }
        }

        /// <summary>
        /// Gets the Usbr image root directory from ManageabilityServer
        /// </summary>
        /// <returns>Usbr image root directory</returns>
        private async Task<string> GetUsbrImageRootDirectory()
        {
            return await _serverSettingManager.GetSettingKeyValueAsync(ManageabilityServer, UsbrImagesRootDirectory); ;
        }

        /// <summary>
        /// Checks whether the request content is mime multipart content
        /// </summary>
        /// <param name="httpRequest">Http request</param>
        /// <returns>True if the request content contains multipart data</returns>
        public bool IsMimeMultipartContent(HttpRequestMessage httpRequest)
        {
            // A null request or a request without content counts as not multipart.
            if (httpRequest?.Content == null)
            {
                return false;
            }
            return httpRequest.Content.IsMimeMultipartContent();
        }

        /// <summary>
        /// Creates multipart form data stream provider wrapper that contains information about file content(s) of multipart data
        /// </summary>
        /// <param name="rootPath">Path where the file is directed to be stored</param>
        /// <param name="httpContext">Http context</param>
        /// <param name="httpRequestMessage">Http request message</param> 
        /// <returns>Multipart form data stream provider</returns>
        public async Task<IMultipartFormDataStreamProviderWrapper> CreateMultipartFormDataStreamProviderWrapper(string rootPath
            , HttpContext httpContext, HttpRequestMessage httpRequestMessage)
        {
            // The provider writes each file part to disk under rootPath as the body is read.
            var streamProvider = new MultipartFormDataStreamProvider(rootPath);

            // Passing true to GetBufferlessInputStream lifts the configured maxRequestLength for
            // this stream. The raw body can be read this way only once, and HttpRequest.Form and
            // InputStream cannot be used afterwards.
            using (var streamContent = new StreamContent(httpContext.Request.GetBufferlessInputStream(true)))
            {
                // The bufferless stream carries no headers. Copying Content-Type with its boundary
                // lets ReadAsMultipartAsync split the parts, and the parse fails without it.
                foreach (var header in httpRequestMessage.Content.Headers)
                {
                    streamContent.Headers.Add(header.Key, header.Value);
                }

                await streamContent.ReadAsMultipartAsync(streamProvider);
            }

            return new MultipartFormDataStreamProviderWrapper(streamProvider);
        }

        /// <summary>
        /// Tries to create the Usbr Image resource Uri
        /// </summary>
        /// <param name="httpRequestMessage">Http request message</param>
        /// <param name="imageId">USBR Image Id</param>
        /// <param name="usbrImageResourceUri">USBR Image resource Uri</param> 
        /// <returns>true if the usbr image resource uri is created successfully</returns>
        public bool TryCreateUsbrImageResourceUri(HttpRequestMessage httpRequestMessage, string imageId, out string usbrImageResourceUri)
        {
            try
            {
                // Keeps scheme, host and any explicit port of the incoming request.
                string urlAuthority = httpRequestMessage.RequestUri.GetLeftPart(UriPartial.Authority);
                // Takes the second path segment as the API version: "/api/v1/usbr/images" splits
                // into "", "api", "v1", ... and gives "v1". A shorter path throws and is caught
                // below.
                string urlVersion = httpRequestMessage.RequestUri.AbsolutePath.Split('/')[2];
                usbrImageResourceUri = urlAuthority + "/api/" + urlVersion + "/usbr/Images/" + imageId;
            }
            catch
            {
                // Any failure, including a null RequestUri, leaves the out value null and returns
                // false.
                usbrImageResourceUri = null;
                return false;
            }
            return true;
        }

        /// <summary>
        /// Checks if the USBR image exists on disk at the specified path.
        /// </summary>
        /// <param name="tenantId">The tenant ID associated with the USBR image.</param>
        /// <param name="fileName">The name of the USBR image file.</param>
        /// <returns>
        /// True if the USBR image exists on disk at the specified path; otherwise, False.
        /// </returns>
        public async Task<bool> CheckIfUsbrImageExistsOnDiskAsync(string tenantId, string fileName)
        {
            // Get the file path of the USBR image.
            string filePath = Path.Combine(await this.GetFileStorageRootPath(FileTypes.Usbr).ConfigureAwait(false), tenantId, fileName);

            // Check if the file exists at the specified path.
            return _fileSystemUtils.FileExists(filePath);
        }
    }
}
