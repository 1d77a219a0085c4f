/*
 * Toggles an AMT device's soft-disabled state by messaging it through a swarm server and waiting
 * for an event reply. CallSoftDisableStateFlow connects through ConnectToSwarm, sends the request,
 * and polls a response field that the OnSoftDisabledState handler writes. It always disconnects in
 * a finally block. Any reply other than Success marks the setup record RetryPhase2OnConnect and
 * returns false. Every wait blocks the thread with Thread.Sleep, so a single failed call can take
 * about 90 seconds.
 */
using System.Threading;
using MeshServersCommon.code.Manageability.AMT.Model;
using MeshServersCommon.code.Manageability.AMT.Repositories;
using MeshServersCommon.Manageability.AMT.Provision;
using static MeshServersCommon.SoftwareManager;
using MeshServersCommon.code.DB.Repositories;

namespace MeshManageabilityServer.code.AmtSetup
{
    public class SoftDisabledStateActions : ISoftDisabledStateActions
    {
        private readonly ICentralManageabilityServer _parent;
        /// <summary>
        /// Supplies Username, UserId and NodeId to find and address the swarm server and Pid for
        /// log messages. It is also the record updated on failure.
        /// </summary>
        private readonly AmtSetupRecord _key;
        private readonly int _slot;
        private readonly string _strEndpointString;
        private readonly IEndpointAmtSetupRepository _endpointAmtSetupRepository;
        /// <summary>
        /// This value is reset back to NoResponse before each send, so a reply from an earlier
        /// call on the same instance does not end the next wait.
        /// </summary>
        private SoftDisabledStateResponseCodes _softDisabledStateResponse = SoftDisabledStateResponseCodes.NoResponse;
        /// <summary>
        /// Comes from the constructor or from ConnectToSwarm. DisconnectSwarm sets it to null, so
        /// an injected server is used only by the first CallSoftDisableStateFlow call, and later
        /// calls build a new LocalSwarmServer.
        /// </summary>
        private ILocalSwarmServer _swarmServer;

        public int DhcpTimeoutInMilliSeconds { get; set; } = 500;

        public SoftDisabledStateActions
            (ICentralManageabilityServer parent,
             AmtSetupRecord key,
             int slot,
             string strEndpointString,
             IEndpointAmtSetupRepository endpointAmtSetupRepository,
             ILocalSwarmServer swarmServer = null)
        {
            _parent = parent;
            _key = key;
            _slot = slot;
            _strEndpointString = strEndpointString;
            _endpointAmtSetupRepository = endpointAmtSetupRepository;
            _swarmServer = swarmServer;
        }

        private ILocalSwarmServer ConnectToSwarm()
        {
            var local = false;
            var default_port = 16990;
            var endpointRepository = new EndpointRepository();

            if (_swarmServer == null)
                _swarmServer = new LocalSwarmServer(_parent, _key.Username, endpointRepository.FindBestSwarmServer(_key.UserId, null, _key.NodeId, ref local, default_port));
            _swarmServer.Connect();

            while (_swarmServer.CurrentState == LocalSwarmServer.State.Connecting) Thread.Sleep(100);
            // Any state other than Disconnected counts as connected.
            if (_swarmServer.CurrentState != LocalSwarmServer.State.Disconnected) return _swarmServer;

            CentralManageabilityServer.Debug(_slot, EventSeverity.Warning, "Unable to connect to a Swarm Server : " + _strEndpointString + ".");
            // The caller stores this null, so the send step then returns NoResponse at once.
            return null;
        }

        private void DisconnectSwarm()
        {
            _swarmServer?.Disconnect();
            _swarmServer = null;
        }

        private SoftDisabledStateResponseCodes SendToggleSoftDisabledStateMessage(bool newState)
        {
            if (_swarmServer == null) return SoftDisabledStateResponseCodes.NoResponse;

            _swarmServer.OnSoftDisabledState += SwarmServer_OnSoftDisabledState;
            var timesTried = 0;
            _softDisabledStateResponse = SoftDisabledStateResponseCodes.NoResponse;
            // timesTried++ < 3 passes for 0, 1 and 2, so the request is sent at most three times,
            // and only while no reply has arrived.
            while (_softDisabledStateResponse == SoftDisabledStateResponseCodes.NoResponse && timesTried++ < 3)
            {
                _swarmServer.SendMeToggleSoftDisabledStateRequestMessage(_key.NodeId, newState);
                int i;
                // i runs from 1 to 59, so each attempt waits at most 59 × 500 ms = 29.5 s, about
                // 88.5 s over three attempts. It leaves early once a reply is stored.
                for (i = 1; i < 60 && _softDisabledStateResponse == SoftDisabledStateResponseCodes.NoResponse; i++) Thread.Sleep(500);
            }

            if (_softDisabledStateResponse == SoftDisabledStateResponseCodes.Success) Thread.Sleep(10000); // Ugly, wait for the machine to finish activation

            return _softDisabledStateResponse;
        }

        private void SwarmServer_OnSoftDisabledState(ILocalSwarmServer sender, SoftDisabledStateResponseCodes response)
        {
            // Runs when the swarm server raises the event. The value it stores is what both
            // polling loops test.
            _softDisabledStateResponse = response;
        }

        /// <summary>
        /// Returns true only for Success. Error and NoResponse both update the record and log a
        /// warning before returning false. An exception from any step propagates after the finally
        /// block has disconnected.
        /// </summary>
        public bool CallSoftDisableStateFlow(bool newState)
        {
            try
            {
                _parent.State(EventSeverity.Information, _slot, "Toggling the Soft disabled state - " + _key.Pid + " : " + _strEndpointString + ".");

                // Connect the swarm server socket
                _swarmServer = ConnectToSwarm();

                // Send the message that toggles the soft disabled state
                if (SendToggleSoftDisabledStateMessage(newState) == SoftDisabledStateResponseCodes.Success) return true;

                // Failure - mark the setup record so that the configuration is retried on the next connection
                _endpointAmtSetupRepository.UpdateAmtSetupRecordStateAndExtra(_key, AmtProvisioningKeyState.RetryPhase2OnConnect, null);

                // Failure inform that we can try again
                _parent.State(EventSeverity.Warning, _slot, "Soft disabled state can not be toggled, will retry on reconnection - " + _key.Pid + " : " + _strEndpointString + ".");

                return false;
            }
            finally
            {
                // Runs on every exit path, including exceptions, and clears the field.
                DisconnectSwarm();
            }
        }
    }
}
