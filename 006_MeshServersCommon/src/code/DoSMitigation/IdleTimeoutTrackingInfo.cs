/*
 * Holds one monitored connection: the client IP used in logs and audits, the time monitoring
 * began, and the stream and TCP client that are closed on timeout.
 */
using System;
using System.Net.Security;
using System.Net.Sockets;

namespace MeshServersCommon.code.DoSMitigation
{
    public class IdleTimeoutTrackingInfo
    {
        public string ClientIp { get; }
        public DateTime StartTime { get; }
        public SslStream ClientStream { get; }
        public TcpClient Client { get; }

        public IdleTimeoutTrackingInfo(string ip, DateTime time, SslStream targetStream, TcpClient targetClient)
        {
            ClientIp = ip;
            StartTime = time;
            ClientStream = targetStream;
            Client = targetClient;
        }
    }
}
