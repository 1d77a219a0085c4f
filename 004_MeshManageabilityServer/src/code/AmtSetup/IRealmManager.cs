/*
 * Has the same members as IRealmBasicManager plus GetDigestRealm. Neither interface inherits the
 * other, so one cannot stand in for the other.
 */
namespace MeshManageabilityServer.code.AmtSetup
{
    public interface IRealmManager
    {
        string GetDigestRealm();
        bool IsShortRealm(string realm);
        bool WasRealmUsed(string realm);

        void StoreRealm(string realm);
        void StoreEndpointConnectRealm(byte[] endpointIdBytes, string realm);
        void RemoveEndpointConnectInfo(byte[] endpointIdBytes);
    }
}
