/*
 * Completes a TLS handshake with an admin TCP client, then receives from it.
 */
using System.Net.Sockets;
using System.Threading.Tasks;

namespace MeshServer.code.ReceiveService
{
    public interface IAdminReceiveService
    {
        Task HandleTlsHandShakeAndReceiveAsync(TcpClient client);
    }
}
