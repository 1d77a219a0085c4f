using System.Net;

namespace MeshInterface
{
    /// <summary>
    /// A network interface of the agent's machine, as carried in its node block.
    /// </summary>
    public class LocalInterfaceStruct
    {
        /// <summary>
        /// The 6-byte hardware address.
        /// </summary>
        public byte[] Mac { get; set; }
        public IPAddress Address { get; set; }
    }
}
