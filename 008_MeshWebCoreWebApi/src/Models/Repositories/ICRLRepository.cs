/*
 * Declares fetching the CRL as bytes, revoking a certificate by serial and reason code, and
 * resetting the CRL. Revoke and reset also take a flag for restarting EMA services.
 */
using System.Threading.Tasks;
using MeshWebCore.WebApi.Helpers;

namespace MeshWebCore.WebApi.Models.Repositories
{
    public interface ICRLRepository
    {
        Task<byte[]> GetCrl();
        
        Task RevokeCertificate(CallerUserInfo callerInfo, string serial, int reasonCode,bool restartEMAServices);
        
        Task ResetCRL(CallerUserInfo callerInfo, bool restartEMAServices);
    }
}
