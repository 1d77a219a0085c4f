/*
 * Holds mutual TLS settings. These are target IPs and message ports per server component type,
 * retry and idle times in seconds, this component's type, and the root and component certificates.
 * GetSettings loads them asynchronously and takes a getCert flag that defaults to false.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;

namespace MeshServersCommon.code.TcpStack
{
    public interface IMtlsSettings
    {
        Dictionary<EmaServerComponentType.Type, List<string>> TargetServerComponentsIps { get; set; }
        Dictionary<EmaServerComponentType.Type, ushort> MessagePorts { get; set; }
        /// <summary>
        /// Retry seconds is a uint while idle seconds is a ushort, so the idle time can be at most
        /// 65535 seconds, about 18 hours.
        /// </summary>
        uint TcpConnRetrySeconds { get; set; }
        ushort TcpConnIdleSeconds { get; set; }
        EmaServerComponentType.Type ServerComponentType { get; set; }
        X509Certificate2 RootCert { get; set; }
        X509Certificate2 ServerComponentCert { get; set; }

        Task GetSettings(bool getCert = false);
    }
}
