using System.Net;

namespace MeshInterface
{
    /// <summary>
    /// A network interface of the agent's machine, as carried in its node block. An address the
    /// interface lacks is 0.0.0.0 (IPv4) or :: (IPv6).
    /// </summary>
    public class LocalInterfaceStruct
    {
        /// <summary>
        /// The 6-byte hardware address.
        /// </summary>
        public byte[] Mac { get; set; }
        public IPAddress Address { get; set; }
        public IPAddress Subnet { get; set; }
        public IPAddress Gateway { get; set; }
        public byte[] GatewayMac { get; set; }
        public IPAddress Address6 { get; set; }
        /// <summary>
        /// The DNS suffix of the interface; empty when it has none.
        /// </summary>
        public string Fqdn { get; set; }
    }
}
