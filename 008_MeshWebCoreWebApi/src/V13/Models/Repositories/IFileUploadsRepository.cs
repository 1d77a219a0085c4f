/*
 * Declares file-upload storage operations keyed by file type and tenant: settings, remaining
 * capacity, the storage root path, and Usbr image path lookup and existence checks, plus multipart
 * request handling. Multipart parsing returns a wrapper whose form fields and file entries are
 * exposed through two small interfaces, so callers work with uploaded files without depending on
 * the concrete provider.
 */
using System;
using System.Net.Http;
using System.Threading.Tasks;
using System.Web;
using System.Web.Http;
using MeshWebCore.WebApi.Models;

namespace MeshWebCore.WebApi.V13.Models.Repositories
{
    public interface IFileUploadsRepository
    {
        Task<FileUploadsSettings> GetFileUploadsSettingsAsync(FileUploadsRepository.FileTypes fileType,Guid tenantId);

        Task<long> GetRemainingStorageCapacityAsync(Guid tenantId, FileUploadsRepository.FileTypes fileType);

        /// <summary>
        /// The tenant id is a string here, while the settings and capacity members take a Guid.
        /// </summary>
        Task<string> GetUsbrImagePathFromDiskAsync(string tenantId, string fileName);

        Task<string> GetFileStorageRootPath(FileUploadsRepository.FileTypes fileType);

        bool IsMimeMultipartContent(HttpRequestMessage httpRequest);

        Task<IMultipartFormDataStreamProviderWrapper> CreateMultipartFormDataStreamProviderWrapper(string rootPath,
            HttpContext httpContext, HttpRequestMessage httpRequestMessage);

        /// <summary>
        /// Try-pattern: the bool result reports success and the URI comes back through the out
        /// parameter.
        /// </summary>
        bool TryCreateUsbrImageResourceUri(HttpRequestMessage httpRequestMessage, string imageId,
            out string usbrImageResourceUri);

        Task<bool> CheckIfUsbrImageExistsOnDiskAsync(string tenantId, string fileName);
    }

    public interface IMultipartFileDataWrapper
    {
        string FileName { get;}
        string LocalFileName { get;}
    }

    public interface IMultipartFormDataStreamProviderWrapper
    {
        System.Collections.Specialized.NameValueCollection FormData { get; }
        System.Collections.ObjectModel.Collection<IMultipartFileDataWrapper> FileDataWrapper { get;}
    }
}
