/*
 * The same handshake-and-receive contract for endpoint clients, which is also given the listener
 * that accepted the client.
 */
using System.Net.Sockets;
using System.Threading.Tasks;

namespace MeshServer.code.ReceiveService
{
    public interface IEndpointReceiveService
    {
        Task HandleTlsHandShakeAndReceiveAsync(TcpListener targetListener, TcpClient client);
    }
}
