/*
 * Builds TLS TCP clients and servers from certificates, a root certificate and crl bytes. Clients
 * also take a target server and port. Servers take a port, a callback that receives a
 * MessageCapsule when a read completes, and the DoS mitigation services.
 */
using System;
using System.Net.Http;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;

namespace MeshServersCommon.code.TcpStack
{
    public interface ITcpTlsGen
    {
        ITcpTlsClient CreateTlsTcpClient(string targetServer, ushort port, X509Certificate2 clientCert, X509Certificate2 rootCert, byte[] crl);
        ITcpTlsServer CreateTlsTcpServer( X509Certificate2 serverCert, X509Certificate2 rootCert, byte[] crl, ushort port, Action<MessageCapsule> onReadComplete, DoSMitigation.DoSMitigationServices dosMitigationServices);
    }
}
