/*
 * Declares a TLS TCP server that starts asynchronously and stops synchronously.
 */
using System.Net.Http;
using System.Threading.Tasks;

namespace MeshServersCommon.code.TcpStack
{
    public interface ITcpTlsServer
    {
        Task StartAsync();
        void Stop();
    }
}
