/*
 * Represents one remote AMT device and runs its connect and disconnect sequence. Connect starts a
 * low-priority background thread. That thread builds a WS-Management client, proves the login by
 * reading general settings and checks that firmware version data comes back. It then creates the
 * subsystem objects, which share that client. Disconnect tears the connection down on a separate
 * thread, interrupting a pending connect and clearing references. State, launchThread and
 * connectlock are shared between the caller and these threads without locks, and together they
 * decide whether a new Connect may start.
 */
using System;
using System.Collections.ObjectModel;
using Intel.Manageability.Cim.Typed;
using System.Threading;
using ManageabilityStack.WSMAN.Framework;
using System.Security.Cryptography.X509Certificates;

namespace ManageabilityStack
{
    public class AmtSystem
    {
        /// <summary>
        /// Set true once a connect completes and reset by DisconnectEx; while it is true, Connect
        /// does nothing.
        /// </summary>
        private bool connectlock = false;

        /// <summary>
        /// The thread running ConnectEx; non-null means a connect is in progress, and ConnectEx
        /// clears it on every exit path except an interrupt.
        /// </summary>
        private Thread launchThread = null;
        public delegate void ObjectStateHandler(AmtSystem system);

        public int AmtPort { get; private set; }

        public string HostName { get; private set; }

        public string Name { get; private set; }

        public string NetworkName { get; private set; }

        public string Username { get; private set; }

        public string Password { get; private set; }

        public int Port { get; private set; }

        public bool UseTls { get; private set; }

        public X509Certificate2 MtlsServerCert { get; private set; }

        public byte[] EndpointId { get; private set; }

        public AmtSystem(string networkname, int port, int amtPort, string username, string password, bool useTls, X509Certificate2 mtlsCertificate, byte[] endpointId)
        {
            State = AmtSystemObjState.Disconnected;
            Port = port;
            AmtPort = amtPort;
            NetworkName = networkname;
            // HostName starts out equal to NetworkName; TryConnect connects using HostName.
            HostName = networkname;
            Username = username;
            Password = password;
            MtlsServerCert = mtlsCertificate;
            EndpointId = endpointId;
            UseTls = useTls;

            // ServicePointManager.SecurityProtocol is process-wide, so this setting applies to
            // every connection in the process, not just this device.
            System.Net.ServicePointManager.SecurityProtocol = MeshServersCommon.code.CommonUtils.GetSupportedSecurityProtocolType(false);
            
        }

        public AmtSystemObjState State
        {
            get;
            private set;
        }

        public WsManCore WsMan { get; private set; }

        public AmtNetworkAdmin Network { get; private set; }

        public AmtRedirect Redirection { get; private set; }

        public AmtSecurityAdmin SecurityAdmin { get; private set; }

        public AmtWireless Wireless { get; private set; }

        public AmtRemoteAccessAdmin RemoteAccessAdmin { get; private set; }

        public AmtNetworkTime NetworkTime { get; private set; }

        public AmtRemoteDesktop RemoteDesktop { get; private set; }

        public CIRAProxiesManager CiraProxiesManager { get; private set; }

        public AmtUserConsent UserConsent { get; private set; }

        public void Disconnect()
        {
            if (State == AmtSystemObjState.Disconnected)
            {
                return;
            }

            // Teardown runs on its own thread so the caller does not wait up to the five seconds
            // DisconnectEx may spend on a pending connect.
            new Thread(new ThreadStart(this.DisconnectEx)).Start();
        }

        private void DisconnectEx()
        {
            // Checked again because another Disconnect may have finished first.
            if (State == AmtSystemObjState.Disconnected)
            {
                return;
            }

            // Set before interrupting so ConnectEx, once past its blocking calls, sees
            // Disconnected at its next check and stops.
            State = AmtSystemObjState.Disconnected;
            if (launchThread != null)
            {
                // The connect thread may set launchThread to null between the check and these
                // calls; the resulting NullReferenceException is swallowed.
                try
                {
                    launchThread.Interrupt();
                    int count = 0;
                    // Polls for the connect thread to clear launchThread, up to 100 waits of 50 ms
                    // (about 5 seconds), then clears it regardless.
                    while (launchThread != null && count++ < 100)
                    {
                        Thread.Sleep(50);
                    } 
                    launchThread = null;
                }
                catch (NullReferenceException)
                {
                }

            }
            // Only these five references are cleared; SecurityAdmin, NetworkTime, UserConsent,
            // RemoteDesktop and CiraProxiesManager keep their last values.
            WsMan = null;
            Network = null;
            Redirection = null;
            RemoteAccessAdmin = null;
            Wireless = null;
            connectlock = false;
        }

        public void Connect()
        {
            // A connect starts only from Disconnected, with no thread running and no completed
            // connect, so ConnectionRefused blocks new attempts until Disconnect resets the state.
            if (connectlock || launchThread != null || State != AmtSystemObjState.Disconnected)
            {
                return;
            }

            // State is set before the thread starts, so a second Connect made right after this one
            // sees Connecting and returns.
            State = AmtSystemObjState.Connecting;
            launchThread = new Thread(new ParameterizedThreadStart(ConnectEx));
            launchThread.Priority = ThreadPriority.Lowest;
            launchThread.Start(this);
        }

        private bool TryConnect()
        {
            try
            {
                // Port is cast to ushort, so values above 65535 wrap; for example, 65536 becomes
                // 0.
                WsMan = WsManCore.CreateWsManCore(AmtPort, HostName, (ushort)Port, Username, Password, UseTls, MtlsServerCert, EndpointId);

                if (WsMan != null)
                {
                    // check to see if we authenticated using GeneralSettings class
                    try
                    {
                        AMT_GeneralSettings gs = new AMT_GeneralSettings(WsMan.Client);
                        gs.Get();
                    }
                    catch (System.Security.VerificationException)
                    {
                        // A verification failure on the first authenticated read is taken as
                        // refused credentials and recorded so that ConnectEx keeps this state
                        // instead of Disconnected.
                        State = AmtSystemObjState.ConnectionRefused;
                        return false;
                    }
                    catch (Exception)
                    {
                        return false;
                    }

                    // Check to see if the version was returned in what should be the version field
                    Collection<CIM_SoftwareIdentity> versions;
                    try
                    {
                        versions = CIM_SoftwareIdentity.Enumerate(WsMan.Client);
                    }
                    catch (Exception)
                    {
                        return false;
                    }
                    // An empty software-identity list or a null first version string counts as
                    // failure.
                    if (versions.Count == 0 || versions[0].VersionString == null)
                        return false;
                }
            }
            catch (System.Net.WebException)
            {
                return false;
            }
            return true;
        }

        private void ConnectEx(Object parameter)
        {
            try
            {
                bool connectSucceeded = TryConnect();

                // Checked before the success flag so that a refusal is not overwritten with
                // Disconnected.
                if (State == AmtSystemObjState.ConnectionRefused)
                {
                    launchThread = null;
                    return;
                }

                if (!connectSucceeded)
                {
                    State = AmtSystemObjState.Disconnected;
                    launchThread = null;
                    return;
                }

                // Disconnect may have run while TryConnect was blocking; if so, stop without
                // building subsystems.
                if (State == AmtSystemObjState.Disconnected)
                {
                    launchThread = null;
                    return;
                }

                // Establish subsystems
                try
                {
                    CiraProxiesManager = new CIRAProxiesManager(WsMan.Client);
                    SecurityAdmin = new AmtSecurityAdmin(WsMan);
                    Network = new AmtNetworkAdmin(WsMan);
                    Redirection = new AmtRedirect(WsMan);
                    NetworkTime = new AmtNetworkTime(WsMan);
                    UserConsent = new AmtUserConsent(WsMan);
                    Wireless = new AmtWireless(WsMan);
                    RemoteDesktop = new AmtRemoteDesktop(WsMan);
                    // RemoteAccessAdmin is created last because it takes the SecurityAdmin built
                    // above.
                    RemoteAccessAdmin = new AmtRemoteAccessAdmin(WsMan, SecurityAdmin);
                }
                catch (Exception)
                {
                    // Any constructor failure abandons the whole connect; launchThread is cleared
                    // here too, since Disconnect only starts its own thread.
                    Disconnect();
                    launchThread = null;
                    return;
                }

                // To check if remote access is provisioned
                AmtCallStatus rs = AmtCallStatus.FAILED_WEB_CALL;
                try
                {
                    bool bEnabled;
                    // Probes interface 0 only to learn whether remote access is provisioned; the
                    // returned enabled flag is not used.
                    rs = RemoteAccessAdmin.GetUserInitiatedInterfaceConfiguration(0, out bEnabled);
                }
                catch (Exception)
                {
                }

                // Any non-SUCCESS status, or an exception that leaves rs at FAILED_WEB_CALL,
                // leaves RemoteAccessAdmin null for the rest of the session.
                if (rs != AmtCallStatus.SUCCESS)
                {
                    RemoteAccessAdmin = null;
                }

                if (State == AmtSystemObjState.Disconnected)
                {
                    launchThread = null;
                    return;
                }

                // Connected is set before connectlock, and launchThread is cleared last.
                State = AmtSystemObjState.Connected;
                connectlock = true;

                // Clean up
                launchThread = null;            
            }
            catch (ThreadInterruptedException)
            {
            }
        }    
    }
}
