/*
 * Declares access to server certificates by name for a caller. It covers listing, fetching one,
 * exporting it as password-protected PFX bytes, and converting PEM text to CER bytes.
 */
using MeshWebCore.WebApi.Helpers;
using System.Collections.Generic;
using System.Threading.Tasks;
using MeshWebCore.WebApi.Models;

namespace MeshWebCore.WebApi.V12.Models.Repositories
{
    public interface IServerCertificatesRepository
    {
        Task<List<ServerCertificate>> GetServerCertificates(CallerUserInfo callerInfo);
        Task<ServerCertificate> GetServerCertificate(CallerUserInfo callerInfo, string certificateName);
        /// <summary>
        /// The directory parameter is optional and defaults to null when the caller omits it.
        /// </summary>
        Task<byte[]> GetServerCertificatePfxAsync(CallerUserInfo callerInfo, string certificateName, string password, string directory = null);
        byte[] ConvertToCer(CallerUserInfo callerInfo, string pem);
    }
}
