/*
 * Realm bookkeeping: checks and stores realms, and records or removes a realm for each endpoint
 * id. IRealmManager repeats these members.
 */
namespace MeshManageabilityServer.code.AmtSetup
{
    public interface IRealmBasicManager
    {
        bool IsShortRealm(string realm);
        bool WasRealmUsed(string realm);

        void StoreRealm(string realm);
        void StoreEndpointConnectRealm(byte[] endpointIdBytes, string realm);
        void RemoveEndpointConnectInfo(byte[] endpointIdBytes);
    }
}
