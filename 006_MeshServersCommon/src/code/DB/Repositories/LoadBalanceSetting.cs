/*
 * Pairs a numeric server id with an endpoint string as a small value type whose constructor sets
 * both.
 */
namespace MeshServersCommon.code.DB.Repositories
{
    public struct LoadBalanceSetting
    {
        public int ServerID;
        public string EndPoint;

        public LoadBalanceSetting(int serverId, string endPoint)
        {
            ServerID = serverId;
            EndPoint = endPoint;
        }
    }
}
