/*
 * Declares reading the certificate revocation list as bytes and, for a caller, revoking one serial
 * with a reason code or resetting the list.
 */
using MeshWebCore.WebApi.Helpers;
using System.Threading.Tasks;

namespace MeshWebCore.WebApi.V13.Models.Repositories
{
    public interface ICRLRepository
    {
        Task<byte[]> GetCrl();
        Task RevokeCertificate(CallerUserInfo callerInfo, string serial, int reasonCode, bool restartEMAServices);
        Task ResetCRL(CallerUserInfo callerInfo, bool restartEMAServices);
    }
}
