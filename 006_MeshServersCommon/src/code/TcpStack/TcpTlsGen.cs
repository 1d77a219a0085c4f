/*
 * Factory that builds the TLS client and server behind the ITcpTlsClient and ITcpTlsServer
 * interfaces, passing every argument straight to their constructors. It lets code outside this
 * assembly obtain the internal TcpTlsClient, and lets callers work through ITcpTlsGen instead of
 * the concrete types.
 */
using System;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Collections.Concurrent;

namespace MeshServersCommon.code.TcpStack
{
    public interface ITcpTlsGen
    {
        ITcpTlsClient CreateTlsTcpClient(string targetServer, ushort port, X509Certificate2 clientCert, X509Certificate2 rootCert, byte[] crl);

        ITcpTlsServer CreateTlsTcpServer(X509Certificate2 serverCert, X509Certificate2 rootCert, byte[] crl, ushort port, Action<MessageCapsule> onReadComplete, code.DoSMitigation.DoSMitigationServices dosMitigationServices);
    }

    public class TcpTlsGen : ITcpTlsGen
    {
        public ITcpTlsClient CreateTlsTcpClient(string targetServer, ushort port, X509Certificate2 clientCert, X509Certificate2 rootCert, byte[] crl)
        {
            return new TcpTlsClient(targetServer, port, clientCert, rootCert, crl);
        }

        /// <summary>
        /// Here crl comes before port, matching the TcpTlsServer constructor but not the order used
        /// by CreateTlsTcpClient.
        /// </summary>
        public ITcpTlsServer CreateTlsTcpServer(X509Certificate2 serverCert, X509Certificate2 rootCert, byte[] crl, ushort port, Action<MessageCapsule> onReadComplete, code.DoSMitigation.DoSMitigationServices dosMitigationServices)
        {
            return new TcpTlsServer(serverCert, rootCert, crl, port, onReadComplete, dosMitigationServices);
        }
    }
}
