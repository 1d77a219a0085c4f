/*
 * Declares a TLS TCP client with async start and send, a connection check and stop, plus accessors
 * for the remote IP, local IP and port.
 */
using System.Net.Http;
using System.Threading.Tasks;

namespace MeshServersCommon.code.TcpStack
{
    public interface ITcpTlsClient
    {
        Task Start();
        bool IsConnected();
        Task SendMessageAsync( byte[] message );
        void Stop();
        string GetRemoteIp();
        string GetLocalIp();
        ushort GetPort();
    }
}
