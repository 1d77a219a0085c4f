/*
 * Declares a disposable checker that is started on one IP, SslStream and TcpClient. It has a
 * separate call that waits for its checking task.
 */
using System;
using System.Net.Http;
using System.Net.Security;
using System.Net.Sockets;

namespace MeshServersCommon.code.DoSMitigation
{
    public interface IIdleTimeoutChecker: IDisposable
    {
        void StartChecking(string ip, SslStream stream, TcpClient client);
        void WaitForCheckingTask();
    }
}
