/*
 * Holds what a newly issued TLS certificate leaves behind: its store handle and hash.
 */
namespace MeshManageabilityServer.code.AmtSetup
{
    internal class TlsCertResult
    {
        public uint CertHandle { get; internal set; }
        public byte[] CertHash { get; internal set; }
    }
}
