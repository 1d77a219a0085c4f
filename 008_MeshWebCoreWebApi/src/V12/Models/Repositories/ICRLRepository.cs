/*
 * Declares retrieval of CRL bytes, revocation by serial and reason code, and CRL reset, each
 * optionally restarting EMA services.
 */
using MeshWebCore.WebApi.Helpers;
using System.Threading.Tasks;

namespace MeshWebCore.WebApi.V12.Models.Repositories
{
    public interface ICRLRepository
    {
        Task<byte[]> GetCrl();
        Task RevokeCertificate(CallerUserInfo callerInfo, string serial, int reasonCode, bool restartEMAServices);
        Task ResetCRL(CallerUserInfo callerInfo, bool restartEMAServices);
    }
}
