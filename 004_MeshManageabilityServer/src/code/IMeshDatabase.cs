/*
 * A single call that links an AMT certificate hash to an endpoint id.
 */
namespace MeshManageabilityServer.code
{
    public interface IMeshDatabase
    {
        void AddAmtCertMap(byte[] amtCertHash, byte[] endpointId);
    }
}
