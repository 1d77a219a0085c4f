/*
 * Declares a disposable TCP component with start, stop, a local port and four handlers shaped as
 * AsyncCallback for accepting clients and ending reads. Start returns an int.
 */
using System;
using System.Net.Http;
using System.Net.Sockets;

namespace MeshServersCommon.code.MiniRouter
{
    public interface IMiniRouter : IDisposable
    {
        int LocalPort { get; }
        int Start();
        void Stop();
        void AcceptTcpClientSink(IAsyncResult ar);
        void AcceptTcpClientConnect(IAsyncResult ar);
        void ClientEndRead(IAsyncResult ar);
        void TClientEndRead(IAsyncResult ar);
    }
}
