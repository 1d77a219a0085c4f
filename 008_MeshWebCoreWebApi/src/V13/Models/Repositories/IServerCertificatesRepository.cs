/*
 * Declares server certificate access for a caller: listing certificates, fetching one by name,
 * exporting a PFX given a password and directory, and converting PEM text to CER bytes.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using MeshWebCore.WebApi.Helpers;
using MeshWebCore.WebApi.Models;

namespace MeshWebCore.WebApi.V13.Models.Repositories
{
    public interface IServerCertificatesRepository
    {
        Task<List<ServerCertificate>> GetServerCertificates(CallerUserInfo callerInfo);
        Task<ServerCertificate> GetServerCertificate(CallerUserInfo callerInfo, string certificateName);
        Task<byte[]> GetServerCertificatePfxAsync(CallerUserInfo callerInfo, string certificateName, string password, string directory);
        byte[] ConvertToCer(CallerUserInfo callerInfo, string pem);
    }
}
