/*
 * Declares file-upload support keyed by FileUploadsRepository.FileTypes and tenant. It covers
 * upload settings, remaining capacity, storage root paths, USBR image lookup on disk, resource
 * URIs and multipart request parsing. Multipart handling goes through the two wrapper interfaces
 * below, so callers see form fields and uploaded files without a concrete
 * MultipartFormDataStreamProvider.
 */
using System;
using System.Net.Http;
using System.Threading.Tasks;
using System.Collections.Specialized;
using System.Collections.ObjectModel;
using System.Web;

namespace MeshWebCore.WebApi.Models.Repositories
{
    public interface IFileUploadsRepository
    {
        Task<FileUploadsSettings> GetFileUploadsSettingsAsync(FileUploadsRepository.FileTypes fileType,
            Guid tenantId);

        Task<long> GetRemainingStorageCapacityAsync(Guid tenantId, FileUploadsRepository.FileTypes fileType);
        /// <summary>
        /// Takes the tenant id as a string, as does CheckIfUsbrImageExistsOnDiskAsync, unlike the
        /// Guid used by the settings and capacity methods.
        /// </summary>
        Task<string> GetUsbrImagePathFromDiskAsync(string tenantId, string fileName);
        Task<string> GetFileStorageRootPath(FileUploadsRepository.FileTypes fileType);

        bool IsMimeMultipartContent(HttpRequestMessage httpRequest);

        // We need to abstract the base MultipartFormDataStreamProvider for testability purposes
        Task<IMultipartFormDataStreamProviderWrapper> CreateMultipartFormDataStreamProviderWrapper(string rootPath, HttpContext httpContext,
            HttpRequestMessage httpRequestMessage);

        /// <summary>
        /// Follows the Try pattern: the bool reports success and the URI comes back through the out
        /// parameter.
        /// </summary>
        bool TryCreateUsbrImageResourceUri(HttpRequestMessage httpRequestMessage, string imageId,
            out string usbrImageResourceUri);

        Task<bool> CheckIfUsbrImageExistsOnDiskAsync(string tenantId, string fileName);
    }
    
    /// <summary>
    /// Abstraction of our file data wrapper instance property
    /// </summary>
    public interface IMultipartFileDataWrapper
    {
        string FileName { get; }
        string LocalFileName { get; }
    }

    /// <summary>
    /// Abstraction of a class implementing MultipartFormDataStreamProvider instance
    /// </summary>
    public interface IMultipartFormDataStreamProviderWrapper
    {
        NameValueCollection FormData { get; }
        Collection<IMultipartFileDataWrapper> FileDataWrapper { get; }
    }
}
