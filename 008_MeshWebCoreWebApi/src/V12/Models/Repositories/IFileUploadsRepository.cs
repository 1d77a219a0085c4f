/*
 * Declares the contract for file-upload storage, keyed by FileTypes and a tenant. Note that the
 * Usbr image members take the tenant id as a string, while the others take a Guid.
 * IsMimeMultipartContent takes the same HttpRequestMessage type that
 * CreateMultipartFormDataStreamProviderWrapper needs, along with a root path such as the one
 * GetFileStorageRootPath returns. The resulting wrapper exposes the parsed upload as form fields
 * and file entries.
 */
using MeshWebCore.WebApi.V12.Models.Repositories;
using System;
using System.Collections.ObjectModel;
using System.Net.Http;
using System.Threading.Tasks;
using System.Web;
using static MeshWebCore.WebApi.V12.Models.Repositories.FileUploadsRepository;
using MeshWebCore.WebApi.Models;

namespace MeshWebCore.WebApi.V12.Models.Repositories
{
    public interface IFileUploadsRepository
    {
        Task<FileUploadsSettings> GetFileUploadsSettingsAsync(FileTypes fileType, Guid tenantId);
        Task<long> GetRemainingStorageCapacityAsync(Guid tenantId, FileTypes fileType);
        Task<string> GetUsbrImagePathFromDiskAsync(string tenantId, string fileName);
        Task<string> GetFileStorageRootPath(FileTypes fileType);
        bool IsMimeMultipartContent(HttpRequestMessage httpRequest);
        Task<IMultipartFormDataStreamProviderWrapper> CreateMultipartFormDataStreamProviderWrapper(string rootPath, HttpContext httpContext, HttpRequestMessage httpRequestMessage);
        /// <summary>
        /// Follows the Try pattern: returns a bool and must always assign the out URI string.
        /// </summary>
        bool TryCreateUsbrImageResourceUri(HttpRequestMessage httpRequestMessage, string imageId, out string usbrImageResourceUri);
        Task<bool> CheckIfUsbrImageExistsOnDiskAsync(string tenantId, string fileName);
    }

    public interface IMultipartFileDataWrapper
    {
        string FileName { get; }
        string LocalFileName { get; }
    }

    /// <summary>
    /// Reduces a multipart provider to plain form fields and a collection of per-file wrappers.
    /// </summary>
    public interface IMultipartFormDataStreamProviderWrapper
    {
        System.Collections.Specialized.NameValueCollection FormData { get; }
        Collection<IMultipartFileDataWrapper> FileDataWrapper { get; }
    }
}
