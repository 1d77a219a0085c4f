/*
 * Connection contract for a swarm server. SoftDisabledStateActions uses it in this order: Connect,
 * poll CurrentState until it leaves Connecting, subscribe to OnSoftDisabledState, call
 * SendMeToggleSoftDisabledStateRequestMessage for a node id, then Disconnect.
 */
namespace MeshManageabilityServer
{
    public interface ILocalSwarmServer
    {
        LocalSwarmServer.State CurrentState { get; set; }

        event LocalSwarmServer.OnConnectionStateChangedHandler OnConnectionStateChanged;
        event LocalSwarmServer.OnCommandHandler OnCommand;
        event LocalSwarmServer.IntelMeAdminAccountHandler OnIntelMeAdminAccount;
        event LocalSwarmServer.IntelSoftDisabledStateHandler OnSoftDisabledState;

        void Connect();
        void Disconnect();
        void SendMeToggleSoftDisabledStateRequestMessage(byte[] node, bool newState);
        void SendHopMessage(byte[] node, ushort port, byte[] message, int off, int len);
        void Write(byte[] data);
        SerialTunnel CreateSerialTunnel(byte[] node, bool oob, bool tls, ushort port, object user);
        int GetTunnelCount(object user);
        void SendMeAdminAccountRequestMessage(byte[] node);
    }
}
