using MeshServersCommon.code;
using MeshServersCommon.code.TcpStack;
using System.Collections.Generic;
using System.Threading.Tasks;
using MeshWebCore.WebApi.Helpers;

namespace MeshWebCore.WebApi.Models.Repositories
{
    public interface IServerCertificatesRepository
    {
        /// <summary>
        /// Lists and single lookups are made on behalf of the caller passed in.
        /// </summary>
        Task<List<ServerCertificate>> GetServerCertificates(CallerUserInfo callerInfo);
        Task<ServerCertificate> GetServerCertificate(CallerUserInfo callerInfo, string certificateName);

        /// <summary>
        /// Get a PKCS#12 with certificate name, private key data, total certificate chain and
        /// optionally the public and private data.
        /// </summary>
        /// <param name="callerInfo"></param>
        /// <param name="certificateName">Name of the certificate to export</param>
        /// <param name="password">Password to decrypt private keys</param>
        /// <param name="directory">if set, the file path to save the PKCS#12. Otherwise MshControl server computes it.</param>
        /// <returns>The certificate in PKCS#12</returns>
        Task<byte[]> GetServerCertificatePfxAsync(CallerUserInfo callerInfo, string certificateName, string password, string directory);
        /// <summary>
        /// Takes caller info, unlike IAmtProvisioningCertificatesRepository.ConvertToCer, which
        /// takes a machine-key flag instead.
        /// </summary>
        byte[] ConvertToCer(CallerUserInfo callerInfo, string pem);
    }
}
