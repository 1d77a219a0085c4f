/*
 * Runs a swarm server that accepts agent and admin TLS connections, tracks connected agents,
 * consoles and Intel AMT links in synchronized hashtables, and exchanges blast messages with other
 * server components over a message bus. The constructor loads settings, certificates and access
 * lists, then starts the listeners, a maintenance thread that pings agents in groups, and periodic
 * timers. Close undoes this: it sets the closing flag first, then shuts down every tracked
 * connection. Incoming bus messages are decoded by label and either handled here (wake, duplicate
 * drop, disconnect, settings reload) or relayed to a local agent through SendHopMessageWithSource,
 * which builds the relay header. WMI replies from agents flow from DeserializeWmiResponse through
 * ParseWmiData into per-step AMT pre-check components, which ProcessAMTPreCheckData merges and
 * saves.
 */
namespace MeshServer
{
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.Diagnostics.Eventing;
    using System.IO;
    using System.Linq;
    using System.Net;
    using System.Net.Sockets;
    using System.Security.Cryptography.X509Certificates;
    using System.Text;
    using System.Threading;
    using System.Threading.Tasks;
    using MeshInterface;
    using MeshServersCommon;
    using MeshServersCommon.code;
    using MeshServersCommon.code.DB;
    using MeshServersCommon.code.DB.Repositories;
    using MeshServersCommon.code.DB.Wrappers;
    using MeshServersCommon.code.DoSMitigation;
    using MeshServersCommon.code.Logging;
    using MeshServersCommon.code.Manageability.AMT.Repositories;
    using MeshServersCommon.code.ServerSettings;
    using MeshServersCommon.code.TcpStack;
    using MeshServer.code;
    using MeshServer.code.AmtClockSync;
    using MeshServer.code.BlastMessage;
    using MeshServer.code.ReceiveService;
    using Newtonsoft.Json;

    /// <summary>
    /// The constructor publishes the instance in the static Server field so static callbacks and
    /// handlers can reach it, and Close clears that field at its end; Dispose only releases the bus
    /// client and the server certificate.
    /// </summary>
    public sealed class CentralServer : IDisposable
    {
        // Security settings
        public byte[] CRL = null;
        /// <summary>
        /// Close sets this before any teardown. The accept loops, the maintenance loop and the
        /// three Shutdown callbacks check it, so they stop, or skip table updates, while Close
        /// empties the tables itself.
        /// </summary>
        internal bool closing = false;
        public SwarmServerSettings ServerSettings = null;
        public SecuritySettings SecuritySettings = null;
        public X509Certificate2 mtlsCertificate = null;
        public X509Certificate2 certificate = null;
        public static X509Certificate2 rootCertificate = null;
        /// <summary>
        /// Key hash of the server certificate, computed in the constructor;
        /// SendHopMessageWithSource writes it as the 32-byte source when the caller passes none.
        /// </summary>
        internal byte[] serverNodeId = null;
        internal bool DebugMode = false;
        /// <summary>
        /// Relay sequence number. The constructor seeds it from random bytes and each relay frame
        /// pre-increments it, so the first frame carries seed + 1 and the value wraps on int
        /// overflow.
        /// </summary>
        internal int HopCounter = 0;
        /// <summary>
        /// Switched at run time by the IGNOREDUPAGENTS console command with the argument 1 or 0.
        /// </summary>
        public bool IgnoreDuplicateClientCertConnections = false;

        // Certificate operations
        internal ICertificateOperations certOperation = new CertificateOperations(null, null);

        
        // Node White and Ban lists
        public SortedList NodeWhiteList = null;
        /// <summary>
        /// Built in the constructor from the agentipblocklist lines. Each entry is a two-element
        /// object array of address and subnet mask, which the IPBLOCKLIST command prints back; it
        /// stays null when there are no such lines.
        /// </summary>
        public ArrayList NodeIpAddressBlock = null;


        // Node management
        public bool MeshAgentRequirePing = false;
        /// <summary>
        /// Milliseconds per ping period. The maintenance loop sends nothing while it is zero or
        /// below and derives its sleep time from it; AGENTPINGTIME sets it in whole seconds.
        /// </summary>
        public int MeshAgentPingTime = 30000;
        
        // Node connections
        public Hashtable agents = Hashtable.Synchronized(new Hashtable());       // List of connected agents, keyed by node ID hex
        public Hashtable consoles = Hashtable.Synchronized(new Hashtable());     // List of Mesh Consoles, indexed by console ID
        public Hashtable amts = Hashtable.Synchronized(new Hashtable());         // List of Intel AMT MPS connections, keyed by target AMT certificate (Not Connection).
        public Hashtable amtnodes = Hashtable.Synchronized(new Hashtable());     // List of Intel AMT Node IDs connected to this server. These are NOT MPS connections
        /// <summary>
        /// Direct Intel AMT nodes keyed by node ID hex; Shutdown(MeshAmt) removes an entry from
        /// here, and not from amts, when the connection has DirectConnections.
        /// </summary>
        public Hashtable amtdirectnodes = Hashtable.Synchronized(new Hashtable());
        
        // Server access and management
        internal StatsKeeper stats = new StatsKeeper();
        /// <summary>
        /// Created in StartSwarmTimers and disposed in DisposeSwarmTimers. These threading timers
        /// call back on pool threads and can fire again while an earlier callback is still running.
        /// </summary>
        public System.Threading.Timer timer_update = null;
        public System.Threading.Timer timer_stats = null;
        public System.Threading.Timer timer_send_stats = null;
        /// <summary>
        /// One-shot timer (AutoReset false) that TimerUpdateAgent restarts when it finishes, so
        /// agent update runs never overlap; it exists only when agent auto update is enabled.
        /// </summary>
        private System.Timers.Timer _timerAgentUpdate;
        public Thread MaintenanceThread = null;

        // READONLY objects
        private readonly IDBCoreWrapper _dbCore = new DBCoreWrapper(); // Wrapper for static MeshDatabase object
        private readonly IEmaSettings _meshSettings = new MeshSettings();
        private readonly IEndpointAmtSetupRepository _endpointAmtSetupRepository = new EndpointAmtSetupRepository(null, null);
        /// <summary>
        /// Assigned late in the constructor, after the maintenance thread starts, and used by
        /// StartSwarmTimers and DisposeSwarmTimers; it stays null if the constructor returns early.
        /// </summary>
        private readonly IAmtClockSync _amtClockSync;
        private readonly IGeneralDbUtils _generalDbUtils = new GeneralDbUtils(new DBCoreWrapper());
        private readonly IEndpointReceiveService _endpointReceiveService;
        private readonly IAdminReceiveService _adminReceiveService;
        private readonly IEmaAuditLogger _emaAuditLogger = new EmaAuditLogger();
        private readonly ITimeProvider _timeProvider = new TimeProvider();


        // Message bus
        internal MessageManager messageManager = null;
        
        // Port listeners
        internal TcpListener listener = null;      // Agents
        internal TcpListener listener6 = null;
        internal TcpListener localListener = null; // Scripts & Consoles, local only
        internal TcpListener localListener6 = null;
        /// <summary>
        /// Bound to the rendezvous port in the constructor; WanWakeComputer sends through it and
        /// does nothing while it is null.
        /// </summary>
        internal UdpClient udpClient = null;
        internal MeshDatabase database = null;

        // Limiting
        private int PingGroupCount = 200;

        // Automatic agent update
        internal AgentVersionControl agentVersionControl = null;
        
        // Events
        public delegate void DebugHandler(CentralServer sender, SoftwareManager.EventSeverity type, MeshAgent agent, string message);
        public event DebugHandler OnDebugMessage;
        public event EventHandler OnFatalError;
        /// <summary>
        /// Static handle to the running instance, set first in the constructor and cleared at the
        /// end of Close; DatabaseCriticalError reaches the instance through it.
        /// </summary>
        public static CentralServer Server = null;
        public static DateTime ServerStartTime = DateTime.Now;
        /// <summary>
        /// Set at the very start of the constructor, before anything there can throw, and never
        /// reset here.
        /// </summary>
        public static bool LaunchAttempt = false;
        public delegate void SignalHandler(CentralServer sender, int signal);
        /// <summary>
        /// Raised with signal 1 by the RESTART command, and with any int decoded from a
        /// SwarmServerSignal or CRLSyncSignal bus message.
        /// </summary>
        public event SignalHandler OnSignal;

        public static byte[] NullNode = new byte[32];
        public static string rootCertificateHex = "";

        // Swarm to Admin server keep alive data
        public static Hashtable SwarmServerAdminConnections = new Hashtable();

        // Amt time sync
        public static QueueHash amtTimeSyncEndPoints = QueueHash.Instance;

        /// <summary>
        /// Port of the IPv4 agent listener, or 0 when none was started, Close has nulled it, or its
        /// endpoint cannot be read; the IPv6 listener uses the same configured port.
        /// </summary>
        public int Port
        {
            get
            {
                try { return (((listener == null) || (listener.LocalEndpoint == null)) ? 0 : ((IPEndPoint)listener.LocalEndpoint).Port); }
                catch (Exception) { return 0; }
            }
        }

        /// <summary>
        /// Same rule for the IPv4 admin listener: 0 when none is running.
        /// </summary>
        public int AdminPort
        {
            get
            {
                try { return (((localListener == null) || (localListener.LocalEndpoint == null)) ? 0 : ((IPEndPoint)localListener.LocalEndpoint).Port); }
                catch (Exception) { return 0; }
            }
        }

        /// <summary>
        /// True when there is no admin listener or its endpoint cannot be read; otherwise it tells
        /// whether the IPv4 admin listener is bound to loopback, which the constructor picks when
        /// AdminPortLocal is nonzero.
        /// </summary>
        public bool AdminPortLocal
        {
            get
            {
                try { return ((localListener == null) || (localListener.LocalEndpoint == null)) ? true : IPAddress.IsLoopback(((IPEndPoint)localListener.LocalEndpoint).Address); }
                catch (Exception) { return true; }
            }
        }

        public bool TestDatabaseConnection() => DBCore.TestDatabaseConnection(false, false);

        /// <summary>
        /// Agent-port DoS services, created in the constructor after the certificate checks. The
        /// agent accept loop consults their connection count and pre-auth rate limiter; they are
        /// null if the constructor returned early.
        /// </summary>
        public DoSMitigationServices DoSMitigationServicesAgentPort { get; }

        /// <summary>
        /// Admin-port counterpart, used the same way by AcceptLocalTcpClients and stopped in Close.
        /// </summary>
        public DoSMitigationServices DoSMitigationServicesAdminPort { get; }

        // Fixed common name for swarm servers
        private string swarmCommonName = EmaServerComponentType.CertificateName[EmaServerComponentType.Type.Swarm] + Environment.MachineName;

        /// <summary>
        /// Order matters here. Settings must load before certificates, access lists and database
        /// limits are applied. The receive and DoS services must exist before the accept loops
        /// start, and _amtClockSync must be set before StartSwarmTimers calls it. A revoked
        /// settings certificate throws out of the constructor. A missing server certificate, or one
        /// without a private key, logs and returns early, leaving listeners, timers and the
        /// maintenance thread unstarted.
        /// </summary>
        public CentralServer(DebugHandler debugHandler, string manageraccount)
        {
            // Publishing the instance first lets DatabaseCriticalError, registered a few lines
            // below, find it even if a database call fails later in construction.
            LaunchAttempt = true;
            Server = this;
            // Rendezvous UDP port; WanWakeComputer also uses the same value 5 as its destination
            // port.
            const int SwarmServerRendevousPort = 5;
            if (debugHandler != null) OnDebugMessage += debugHandler;
            DBCore.SetDbCriticalFail(DatabaseCriticalError);
            
            // Get the Certificate Revocation List
            CRL = MeshServersCommon.MeshDatabase.GetCrl();
            
            // The settings certificate is checked against the CRL just fetched; if it is revoked,
            // startup aborts before any listener exists.
            X509Certificate2 settingsCertificate = _meshSettings.GetSettingsCertificate();

            // Make sure the settings certificate is not revoked
            if (certOperation.IsRevoked(CRL, settingsCertificate)) 
                throw new Exception("Settings Certificate is revoked");

            // Set all supported versions of TLS, do not reset.
            System.Net.ServicePointManager.SecurityProtocol = MeshInterface.MeshUtils.GetSupportedSecurityProtocolType(false);

            // Initialise Watchdog and Console/SysTray communications
            SoftwareManager.SetupManager("MeshSwarmServer", manageraccount, false);

            // Console lines from the software manager arrive in manager_OnConsoleCommand; Close
            // removes this handler again.
            SoftwareManager.Manager.OnConsoleCommand += new SoftwareManager.OnConsoleCommandhandler(manager_OnConsoleCommand);

            // The three connection tables are still empty, so these counters start at 0. The
            // Shutdown callbacks and Close refresh the connection counts, and the maintenance loop
            // refreshes the database counts.
            SoftwareManager.Manager.SetTracking("ConAgents", agents.Count.ToString());
            SoftwareManager.Manager.SetTracking("ConConsoles", consoles.Count.ToString());
            SoftwareManager.Manager.SetTracking("ConIntelAmt", amts.Count.ToString());
            SoftwareManager.Manager.SetTracking("DbQueries", DBCore.QueryTotalCount.ToString());
            SoftwareManager.Manager.SetTracking("DbFails", DBCore.QueryTotalFailCount.ToString());

            // Read the settings file
            string sectxt;
            int sectxtver;
            // When the secure SwarmServer setting exists, its text becomes the settings line
            // array. Each CRLF pair is first folded to a single CR so that splitting on CR gives
            // one entry per line, e.g. text a CRLF b gives [a, b].
            if (MeshSettings.GetSecureSetting("SwarmServer", 1, out sectxt, out sectxtver, null)) MeshSettings.Settings = sectxt.Replace("\r\n", "\r").Split('\r');

            // Wait for the read the settings
            ServerSettings = new SwarmServerSettings();
            // Both settings loads are blocked on with Wait, because every following step reads
            // ServerSettings or SecuritySettings.
            ServerSettings.GetServerSettingsAsync().Wait();

            SecuritySettings = new SecuritySettings();
            SecuritySettings.GetServerSettingsAsync().Wait();

            // A relative log path is resolved to a full path against the current directory here.
            MeshUtils.LogFilePath = new DirectoryInfo(ServerSettings.LogFilePath).FullName;
            // Each database limit left unset in the settings is passed as 0.
            _dbCore.SetDbSettings(
                ServerSettings.MaxDbConnections ?? 0,
                ServerSettings.DbRetryMaxAttempts ?? 0,
                ServerSettings.DbRetryHoldTimeInMilliseconds ?? 0,
                ServerSettings.DbSetLockTimeoutInSeconds ?? 0,
                ServerSettings.DbConnectionWaitTimeInMinutes ?? 0);
            
            // Check if Agent IpBlockList is in database or text file
            string[] textFileLines = MeshSettings.GetTextFileLines("agentipblocklist", "AgentIpBlockList");
            // A line with no slash, or one that starts with a slash, is read as a single host and
            // gets a 32-bit mask. A line of the form address/8 is split at the slash into an
            // address and mask bits. Blank lines and parts that fail to parse are skipped without
            // a message, so a bad entry never stops startup.
            if (textFileLines != null)
            {
                NodeIpAddressBlock = new ArrayList();
                foreach (string line in textFileLines)
                {
                    int ii = line.IndexOf('/');
                    if (ii <= 0)
                    {
                        if (!string.IsNullOrWhiteSpace(line))
                        {
                            if (IPAddress.TryParse(line, out IPAddress addr))
                            {
                                IPAddress subnetMask = MeshUtils.CreateIpSubnetMaskByNetBitLength(32);
                                object[] block = { addr, subnetMask };
                                NodeIpAddressBlock.Add(block);
                            }
                        }
                    }
                    else
                    {
                        if (IPAddress.TryParse(line.Substring(0, ii), out IPAddress addr))
                        {
                            int maskbits = 0;
                            if (int.TryParse(line.Substring(ii + 1), out maskbits))
                            {
                                IPAddress subnetMask = MeshUtils.CreateIpSubnetMaskByNetBitLength(maskbits);
                                object[] block = { addr, subnetMask };
                                NodeIpAddressBlock.Add(block);
                            }
                        }
                    }
                }
            }

            // The server certificate must carry a private key. Without one, the constructor stops
            // here, before mTLS, database links, DoS services, listeners and timers are set up.
            certificate = _meshSettings.GetCertificateFromDatabase("cert", true);

            if (certificate == null || !certificate.HasPrivateKey) 
            {
                MeshLogger.Log(MeshLogger.Message.Exception, "Missing or invalid certificate.");
                return;
            }

            // The mTLS certificate is taken from the machine store by the swarm common name, which
            // is built from the component prefix and the machine name.
            mtlsCertificate = CertificateOperations.GetCertificateFromMachineStore(swarmCommonName).cert;

            rootCertificate = _meshSettings.GetEmaRootCert(false);
            // The mTLS certificate is validated against the root certificate and the CRL. A
            // failure does not stop startup, but it clears mtlsCertificate, which then reaches the
            // message manager and the AMT clock sync as null.
            CertificateOperations.ValidationStatus vs = certOperation.GetCertificateStatusWithCRL(mtlsCertificate, rootCertificate, CRL);

            // Proceed if the cert is valid
            if (vs.code != CertificateOperations.ValidationStatus.EnumCertificateStatus.NoError)
            {
                mtlsCertificate = null;
                MeshLogger.Log(MeshLogger.Message.Exception, $"Error: {vs.message}");
            }

            // Static hex form of the root certificate's raw data.
            rootCertificateHex = MeshUtils.BytesToHex(rootCertificate.GetRawCertData());

            // Check if Agent WhiteList is in database or text file
            textFileLines = MeshSettings.GetTextFileLines("agentwhitelist", "AgentWhiteList");
            // Whitelist file lines use their first 64 characters as the key, with true meaning
            // allowed, and are not upper-cased, while the allowedagent and deniedagent settings
            // below upper-case theirs; shorter lines are ignored.
            if (textFileLines != null)
            {
                NodeWhiteList = new SortedList();
                foreach (string line in textFileLines)
                {
                    if (line.Length >= 64) { NodeWhiteList.Add(line.Substring(0, 64), true); }
                }
            }
            
            // Add the allowed and denied agents from the settings to the access list
            foreach (string line in MeshSettings.GetLines("allowedagent"))
            {
                if (line.Length >= 64)
                {
                    if (NodeWhiteList == null) NodeWhiteList = new SortedList();
                    // SortedList.Add throws ArgumentException for a key already in the list, so
                    // each node ID may appear only once across the whitelist file and the
                    // allowedagent and deniedagent settings; ALLOWNODE and BANNODE use the
                    // indexer, which overwrites.
                    NodeWhiteList.Add(line.Substring(0, 64).ToUpper(), true);
                }
            }
            
            foreach (string line in MeshSettings.GetLines("deniedagent"))
            {
                if (line.Length >= 64)
                {
                    if (NodeWhiteList == null) NodeWhiteList = new SortedList();
                    // false marks a denied node; allowed and denied entries share the one
                    // NodeWhiteList, keyed by node ID hex.
                    NodeWhiteList.Add(line.Substring(0, 64).ToUpper(), false);
                }
            }

            // Setup the default routing key
            if (ServerSettings.RoutingKey == null) { ServerSettings.RoutingKey = MeshSettings.CreateAesGcmKey(); }

            // Start the database
            database = MeshDatabase.GetDatabase();

            // Clear the links for agents on this server and remove any PeerLinks
            database.ClearAllPeerLinks(DBCore.ServerId);
            // Together with ClearAllPeerLinks above, this removes every peer and AMT link stored
            // for this server id before any connection is accepted; Close repeats both on a
            // non-critical stop.
            database.WipeAmtLinks(DBCore.ServerId);


            // Setup server data
            serverNodeId = MeshUtils.GetKeyHash(certificate);

            // Check the database time
            double timeDriftInMin = Math.Floor(Math.Abs((database.GetDatabaseTime() - DateTime.UtcNow).TotalMinutes));            
            // Drift is the absolute difference in whole minutes, rounded down. A 2.9-minute gap
            // floors to 2 and stays quiet, while 3.1 floors to 3 and logs both warnings; startup
            // continues either way.
            if (timeDriftInMin > 2)
            {
                Debug(SoftwareManager.EventSeverity.Warning, $"Warning:Database: {database.GetDatabaseTime()}, Local: {DateTime.UtcNow}.");
                Debug(SoftwareManager.EventSeverity.Warning, $"Warning:Database UTC clock is more than {timeDriftInMin} minutes different from this machines UTC clock. Server may not run correctly.");
            }
 
            // Setup and start the MessageManager
            _emaAuditLogger.StartBatchLoggingTimer();
            // The constructor does not wait for this async call, so messageManager can still be
            // null after the constructor returns; PostServerEvent and TESTMESSAGE check for that.
            InitializeMessageManagerAsync(); 
            

            // Generate a pseudo-random hop counter starting number
            byte[] rnd = new byte[4];
            MeshUtils.CryptoRandom.GetBytes(rnd);
            // The four random bytes are read in host byte order, e.g. bytes 01 00 00 00 on a
            // little-endian host give a start value of 1.
            this.HopCounter = BitConverter.ToInt32(rnd, 0);

            agentVersionControl = new AgentVersionControl();
            
            //Setup the DoSMitigationServices
            DoSMitigationServicesAgentPort = new DoSMitigationServices(_timeProvider, _emaAuditLogger, SecuritySettings, MeshServersCommon.MeshDatabase.LogEventSource.SwarmServer, MeshServersCommon.MeshDatabase.LogEventResourceName.Agent, (ushort)ServerSettings.Port);
            DoSMitigationServicesAgentPort.RateLimitingPreAuthService.StartCleanupTimer();
            DoSMitigationServicesAgentPort.RateLimitingPostAuthService.StartCleanupTimer();

            DoSMitigationServicesAdminPort = new DoSMitigationServices(_timeProvider, _emaAuditLogger, SecuritySettings, MeshServersCommon.MeshDatabase.LogEventSource.SwarmServer, MeshServersCommon.MeshDatabase.LogEventResourceName.Admin, (ushort)ServerSettings.AdminPort);
            DoSMitigationServicesAdminPort.RateLimitingPreAuthService.StartCleanupTimer();
            DoSMitigationServicesAdminPort.RateLimitingPostAuthService.StartCleanupTimer();

            // Setup the receive services
            _endpointReceiveService = new EndpointReceiveService(this, _generalDbUtils);
            // The accept loops below hand every accepted client to one of these services, so both
            // are built before any listener starts.
            _adminReceiveService = new AdminReceiveService(this);
            
            // Start the agent connection listener
            if (ServerSettings.Port != 0)
            {
                // A port of 0 in the settings means no agent listener at all, and Port then
                // reports 0; both agent listeners keep up to 256 pending connections.
                listener = new TcpListener(IPAddress.Any, ServerSettings.Port);
                listener.Server.UseOnlyOverlappedIO = true;
                // AcceptTcpClients runs as a detached async loop until closing is set.
                listener.Start(256);
                AcceptTcpClients(listener);

                // Start the agent IPv6 connections
                listener6 = new TcpListener(IPAddress.IPv6Any, ServerSettings.Port);
                listener6.Server.UseOnlyOverlappedIO = true;
                listener6.Server.SetSocketOption(SocketOptionLevel.IPv6, SocketOptionName.IPv6Only, true); // IPv4 is the listener above's
                listener6.Start(256);
                AcceptTcpClients(listener6);
            }

            // Start the command line (Admin Port) listener
            if (ServerSettings.AdminPort != 0)
            {
                // A nonzero AdminPortLocal binds the admin port to loopback only, otherwise to all
                // interfaces. The IPv6 admin listener below makes the same choice, and both keep
                // up to 16 pending connections.
                localListener = new TcpListener(ServerSettings.AdminPortLocal != 0 ? IPAddress.Loopback : IPAddress.Any, ServerSettings.AdminPort.GetValueOrDefault());
                localListener.Server.UseOnlyOverlappedIO = true;
                localListener.Start(16);
                AcceptLocalTcpClients(localListener);

                localListener6 = new TcpListener(ServerSettings.AdminPortLocal != 0 ? IPAddress.IPv6Loopback : IPAddress.IPv6Any, ServerSettings.AdminPort.GetValueOrDefault());
                localListener6.Server.UseOnlyOverlappedIO = true;
                localListener6.Server.SetSocketOption(SocketOptionLevel.IPv6, SocketOptionName.IPv6Only, true);
                localListener6.Start(16);
                AcceptLocalTcpClients(localListener6);
            }
            
            // Create rendezvous udp client
            if (SwarmServerRendevousPort != 0)
            {
                // The rendezvous constant is nonzero, so this IPv4 UDP socket is always bound once
                // construction gets this far; the UdpClient constructor throws if the port is
                // already taken.
                udpClient = new UdpClient((int)SwarmServerRendevousPort, AddressFamily.InterNetwork);
            }

            // Start the maintenance thread
            MaintenanceThread = new Thread(MaintenanceThreadLoop);
            // The maintenance thread starts before _amtClockSync is assigned. StartSwarmTimers,
            // which calls into the clock sync, must come after that assignment.
            MaintenanceThread.Start();
            
            // Setup the clock sync 
            _amtClockSync = new AmtClockSync(amtTimeSyncEndPoints, _endpointAmtSetupRepository, mtlsCertificate, rootCertificate, CRL);

            // Setup timers
            StartSwarmTimers();

            // Log, Announce and save the current swarm id to the DB
            MeshServersCommon.MeshDatabase.LogServerEvent(MeshServersCommon.MeshDatabase.LogEventSource.SwarmServer, Guid.Empty, MeshServersCommon.MeshDatabase.LogEventAction.Starting, 0, null, null, null, DBCore.ServerId.ToString(), "SWARM ID", MeshServersCommon.MeshDatabase.LogResourceType.SERVERID);
            // STARTING reaches the bus only if the async initialiser has already created the
            // message manager; otherwise PostServerEvent drops it.
            PostServerEvent(MeshServerState.STARTING, null);
            MeshLogger.Log(MeshLogger.Message.ServerStart, DBCore.ServerId, System.Windows.Forms.Application.ProductVersion);
            // Called once here, then every 30 seconds by timer_update_Elapsed.
            UpdateServerSettingsLastModified();
        }

        /// <summary>
        /// Loads the mTLS settings for the swarm component, then builds and starts the bus client,
        /// with MessageManager_ReceivedMessage as its receive callback. The method is async void,
        /// so an exception after the first await cannot reach the constructor.
        /// </summary>
        private async void InitializeMessageManagerAsync()
        {
            MtlsSettings messageManagerTlsSettings = new MtlsSettings(EmaServerComponentType.Type.Swarm);
            await messageManagerTlsSettings.GetSettings(false);

            // The swarm entry of MessagePorts gives the port used to tag the bus DoS service; 0 is
            // used when that entry is missing.
            if (!messageManagerTlsSettings.MessagePorts.TryGetValue(EmaServerComponentType.Type.Swarm, out ushort port))
                port = 0;

            messageManager = new MessageManager(
                EmaServerComponentType.Type.Swarm,
                new Action<string, byte[]>(MessageManager_ReceivedMessage),
                messageManagerTlsSettings.TargetServerComponentsIps,
                messageManagerTlsSettings.MessagePorts,
                rootCertificate,
                mtlsCertificate,
                null,
                messageManagerTlsSettings.TcpConnRetrySeconds,
                messageManagerTlsSettings.TcpConnIdleSeconds,
                new TcpTlsGen(),
                new DoSMitigationServices(_timeProvider, _emaAuditLogger, SecuritySettings, MeshServersCommon.MeshDatabase.LogEventSource.SwarmServer, MeshServersCommon.MeshDatabase.LogEventResourceName.Blast, port));
            messageManager.Start();

            // An Error status only logs a warning; the manager stays assigned, and later sends
            // still go through it.
            if (messageManager.Status == MessageManager.StatusCodes.Error)
                Debug(SoftwareManager.EventSeverity.Warning, "Warning:Unable to setup message manager correctly");
        }

        /// <summary>
        /// Threading timers take the due time and then the period in milliseconds, so each timer
        /// first fires after one full period.
        /// </summary>
        private void StartSwarmTimers()
        {
            timer_update = new System.Threading.Timer(timer_update_Elapsed, null, 30000, 30000); // Elapsed every 30 seconds.
            timer_stats = new System.Threading.Timer(timer_stats_Elapsed, null, 900000, 900000); // Elapsed every 15 minutes.
            timer_send_stats = new System.Threading.Timer(timer_send_stats_Elapsed, null, 5000, 5000); // Elapsed every 5 seconds.

            // Only an explicit true creates the agent update timer; CheckAgentUpdateState applies
            // the same test.
            if (ServerSettings.EnableAgentAutoUpdate == true)
            {
                _timerAgentUpdate = new System.Timers.Timer
                {
                    Interval = 10000,
                    AutoReset = false,
                    Enabled = true
                };
                _timerAgentUpdate.Elapsed += TimerUpdateAgent;
            }

            // Batch clock syncing starts last and is stopped again in DisposeSwarmTimers.
            _amtClockSync.StartBatchSyncClocks();
        }        
        
        /// <summary>
        /// Only stops the bus client and releases the server certificate; closing listeners and
        /// connections is left to Close.
        /// </summary>
        public void Dispose()
        {
            messageManager?.Stop();
            certOperation.CleanUpPrivateKeyAndDisposeCert(certificate,false);
        }

        /// <summary>
        /// Handles one console line. The first space-separated token, lower-cased, selects the
        /// command and the remaining tokens are its arguments. Common software manager commands are
        /// tried before the switch, and any exception is logged and its text echoed to the console.
        /// </summary>
        private void manager_OnConsoleCommand(SoftwareManager sender, SoftwareManager.pServer stream, string command)
        {
            // A null stream means there is no console to answer, so the text goes to the
            // OnDebugMessage subscribers as a warning instead.
            if (stream == null) { if (OnDebugMessage != null) { OnDebugMessage(this, SoftwareManager.EventSeverity.Warning, null, command); } return; }
            // Process software manager commands from console using this syntax {software command}
            StringBuilder builder = MeshUtils.GetStringBuilder();            
            try
            {
                string[] cmdparts = command.Split(' ');
                if (cmdparts.Length == 0) { return; }
                cmdparts[0] = cmdparts[0].ToLower();

                // Commands the software manager handles itself return here, before the switch sees
                // them.
                if (SoftwareManager.HandleCommonCommands(stream, cmdparts))
                {
                    return;
                }

                switch (cmdparts[0])
                {
                    // An empty first token, from an empty line or a leading space, shows help.
                    case "":
                    case "help":
                        {
                            stream.Console(
                                "HELP: Valid commands are HELP, " + SoftwareManager.HandledCommonCommands + ", " +
                                "STATS, TESTDB, SWARMCERT, SERVERCERT, TESTMESSAGE, " +
                                "RESETAGENTSTORE, FORCEDISCONNECT, RESTART, DBCOUNT, CONSOLES, DBSCHEMA, ALLOWNODE, " +
                                "BANNODE, CLEARNODEACCESS, NODEACCESSLIST, IPBLOCKLIST, SWARMID, AGENTPINGTIME, AGENTREQUIREPING, IGNOREDUPAGENTS, SWARMPEERS\r\n");
                            break;
                        }
                    case "swarmid":
                        {
                            builder.AppendFormat("SWARMID: #{0}\r\n", DBCore.ServerId);
                            stream.Console(builder.ToString());
                            break;
                        }
                    case "stats":
                        {
                            builder.Append("STATS:\r\n");                            
                            builder.AppendFormat("  Bytes In={0}, Out={1}\r\n", MeshUtils.GetKiloShortString((ulong)stats.CurrentStats.AgentInBytes), MeshUtils.GetKiloShortString((ulong)stats.CurrentStats.AgentOutBytes));
                            builder.AppendFormat("  GC={0}\r\n", MeshUtils.GetKiloShortString((ulong)GC.GetTotalMemory(false)));
                            builder.AppendFormat("  DB QueryCount={0}, ConnectCount={1}, FailCount={2}\r\n", DBCore.QueryCount, DBCore.DbConnectionCount, DBCore.QueryFailCount);
                            builder.AppendFormat("  Nodes={0}\r\n", agents.Count);                            
                            builder.AppendFormat("  MessageManager In={0}, Out={1}\r\n", messageManager.Inbound, messageManager.Outbound);
                            builder.AppendFormat("  DB Schema=v{0}\r\n", DBCore.SchemaVersion);
                            stream.Console(builder.ToString());
                            break;
                        }
                    case "testdb":
                        {                            
                            if (DBCore.TestDatabaseConnection(false, false)) builder.AppendFormat("TESTDB: check ok\r\n", new object[] { }); else builder.AppendFormat("TESTDB: check FAILED\r\n", new object[] { });
                            stream.Console(builder.ToString());
                            break;
                        }
                    case "swarmcert":
                        {                            
                            if (mtlsCertificate != null) builder.AppendFormat("SWARMCERT: {0}\r\n", mtlsCertificate.ToString()); else builder.AppendFormat("SWARMCERT: none\r\n", new object[] { });
                            stream.Console(builder.ToString());
                            break;
                        }
                    case "servercert":
                        {                  
                            if (certificate != null) builder.AppendFormat("SERVERCERT: {0}\r\n", certificate.ToString()); else builder.AppendFormat("SERVERCERT: none\r\n", new object[] { });
                            stream.Console(builder.ToString());
                            break;
                        }
                    case "testmessage":
                        {
                            if (messageManager != null)
                            {
                                BinaryWriter writer = MeshUtils.GetBinaryWriter();
                                writer.Write((int)MeshServerBlastType.TEST);
                                writer.Write((int)1);
                                messageManager.SendMessage("SwarmAlertBlast", ((MemoryStream)writer.BaseStream).ToArray());
                                stream.Console("TESTMESSAGE: Done\r\n");
                            }
                            else { stream.Console("TESTMESSAGE: Message manager is NULL\r\n"); }
                            break;
                        }
                    case "resetagentstore":
                        {
                            ResetAgentStore();
                            stream.Console(string.Format("RESETAGENTSTORE: Agent Store found {0} agents.\r\n", agentVersionControl.agentStore.Count));
                            break;
                        }
                    case "forcedisconnect":
                        {
                            // The ID must be 64 hex characters (32 bytes). It is looked up in
                            // agents, then Intel AMT connections, then consoles, and the first
                            // match is shut down with ForcedDisconnection.
                            if (cmdparts.Length == 1) { stream.Console("FORCEDISCONNECT: Use FORCEDISCONNECT [idhex]. Used to disconnect an agent, Intel AMT or console.\r\n"); break; }

                            byte[] id = MeshUtils.HexToBytes(cmdparts[1]);
                            if ((id == null) || (id.Length != 32)) { stream.Console("FORCEDISCONNECT: Invalid ID\r\n"); break; }

                            // Attempt to find the agent, Intel AMT or console to disconnect
                            MeshAgent agent = (MeshAgent)agents[MeshUtils.BytesToHex(id)];
                            // An agent entry without NodeInfo is passed over, and the search goes
                            // on to the AMT and console tables.
                            if ((agent != null) && (agent.NodeInfo != null)) { agent.Shutdown(MeshInterface.MeshTcpTunnelStream.TcpDisconnectCodes.ForcedDisconnection, false); stream.Console("FORCEDISCONNECT: Ema Agent disconnected\r\n"); break; }
                            
                            MeshAmt intelamt = (MeshAmt)amts[MeshUtils.BytesToHex(id)];
                            if (intelamt != null) { intelamt.Shutdown(MeshInterface.MeshTcpTunnelStream.TcpDisconnectCodes.ForcedDisconnection, false); stream.Console("FORCEDISCONNECT: Intel AMT disconnected\r\n"); break; }

                            MeshConsole console = (MeshConsole)consoles[MeshUtils.BytesToHex(id)];
                            if (console != null) { console.Shutdown(MeshInterface.MeshTcpTunnelStream.TcpDisconnectCodes.ForcedDisconnection); stream.Console("FORCEDISCONNECT: Console disconnected\r\n"); break; }

                            stream.Console("FORCEDISCONNECT: ID not found\r\n");                            
                            break;
                        }
                    case "restart":
                        {
                            // Without an OnSignal subscriber nothing happens and no reply is
                            // printed.
                            if (OnSignal != null) { stream.Console("Restarting...\r\n"); OnSignal(this, 1); }
                            break;
                        }
                    case "dbcount":
                        {
                            // Subcommands match case-insensitively; an unrecognised subcommand
                            // prints nothing.
                            if (cmdparts.Length != 1)
                            {
                                if (String.Compare(cmdparts[1], "start", true) == 0)
                                {
                                    if (DBCore.LogDbTraceCounterStart()) stream.Console("Database counters started.\r\n");
                                    else stream.Console("Database counters already started.\r\n");
                                }
                                else if (String.Compare(cmdparts[1], "save", true) == 0)
                                {
                                    if (DBCore.LogDbTraceCounterSave("SwarmServer", false)) stream.Console("Database counters saved.\r\n");
                                    else stream.Console("Database counters NOT saved.\r\n");
                                }
                                else if (String.Compare(cmdparts[1], "stop", true) == 0)
                                {
                                    if (DBCore.LogDbTraceCounterStop()) stream.Console("Database counters stopped.\r\n");
                                    else stream.Console("Database counters already stopped.\r\n");
                                }
                                else if (String.Compare(cmdparts[1], "count", true) == 0)
                                {
                                    stream.Console("Entries: " + DBCore.LogDbTraceCounterEntries + ".\r\n");
                                }
                                else if (String.Compare(cmdparts[1], "show", true) == 0)
                                {
                                    stream.Console(DBCore.LogDbTraceCounterGet());
                                }
                            }
                            else
                            {
                                if (DBCore.LogDbTraceCounterIsTracing) { stream.Console("Database transaction counters ENABLED\r\n"); } else { stream.Console("Database transaction counters DISABLED\r\n"); }
                                stream.Console("DBCOUNT [START|SAVE|STOP|COUNT|SHOW]\r\n");
                            }
                            break;
                        }
                    case "mcount":
                        {
                            if (cmdparts.Length != 1)
                            {
                                if (String.Compare(cmdparts[1], "clear", true) == 0)
                                {
                                    // MessageManagerCounters is static and also updated by the bus
                                    // callback, so both clearing and showing take its lock.
                                    lock (MessageManagerCounters) {
                                        MessageManagerCounters.Clear();
                                    }
                                }
                                else if (String.Compare(cmdparts[1], "show", true) == 0)
                                {
                                    lock (MessageManagerCounters)
                                    {
                                        // Keys are blast type numbers, plus 20000 for direct
                                        // labelled messages; casting a number that
                                        // MeshServerBlastType does not define prints the number
                                        // itself.
                                        if (MessageManagerCounters.Count == 0) { stream.Console("No message count\r\n"); }
                                        else { foreach (int type in MessageManagerCounters.Keys) { stream.Console(string.Format("{0,7} {1}\r\n", (int)MessageManagerCounters[type], (MeshServerBlastType)type)); } }
                                    }
                                }
                            }
                            else
                            {
                                stream.Console("MCOUNT [CLEAR|SHOW]\r\n");
                            }
                            break;
                        }
                    case "consoles":
                        {
                            lock (consoles)
                            {
                                if (consoles.Count == 0) { stream.Console("No connected consoles\r\n"); }
                                else
                                {
                                    foreach (MeshConsole c in consoles.Values)
                                    {
                                        // Only characters 8 to 15 of the console ID hex are shown,
                                        // and DirectCookie decides between the DIRECT and NORMAL
                                        // tags.
                                        if (c.DirectCookie != null) { stream.Console(string.Format("DIRECT: User={0}, ID={1}, EP={2}, Local={3}\r\n", c.AuthUser, c.consoleidhex.Substring(8, 8), c.EndPoint.ToString(), c.LocalConnection)); }
                                        else { stream.Console(string.Format("NORMAL: User={0}, ID={1}, EP={2}, Local={3}\r\n", c.AuthUser, c.consoleidhex.Substring(8, 8), c.EndPoint.ToString(), c.LocalConnection)); }
                                    }
                                }
                            }
                            break;
                        }
                    case "dbschema":
                        {
                            stream.Console("Database Schema v" + DBCore.SchemaVersion.ToString() + "\r\n");
                            break;
                        }
                    case "allownode":
                        {
                            // Only the length is checked, not that the text is hex. The key is
                            // upper-cased, and the indexer overwrites any earlier allow or ban for
                            // the same node; BANNODE works the same way with false.
                            if ((cmdparts.Length != 2) || (cmdparts[1].Length != 64)) { stream.Console("ALLOWNODE [NODEIDHEX]\r\n"); break; }
                            if (NodeWhiteList == null) NodeWhiteList = new SortedList();
                            lock (NodeWhiteList) { NodeWhiteList[cmdparts[1].ToUpper()] = true; }
                            stream.Console("ALLOWNODE Added\r\n");
                            break;
                        }
                    case "bannode":
                        {
                            if ((cmdparts.Length != 2) || (cmdparts[1].Length != 64)) { stream.Console("BANNODE [NODEIDHEX]\r\n"); break; }
                            if (NodeWhiteList == null) NodeWhiteList = new SortedList();
                            lock (NodeWhiteList) { NodeWhiteList[cmdparts[1].ToUpper()] = false; }
                            stream.Console("BANNODE Added\r\n");
                            break;
                        }
                    case "clearnodeaccess":
                        {
                            if ((cmdparts.Length != 2) || (cmdparts[1].Length != 64))
                            {
                                stream.Console("CLEARNODEACCESS [NODEIDHEX]\r\n");
                                break;
                            }
                            if (NodeWhiteList != null)
                            {
                                lock (NodeWhiteList)
                                {
                                    // Removing an absent key changes nothing, and the same
                                    // confirmation is printed either way.
                                    if (NodeWhiteList.ContainsKey(cmdparts[1].ToUpper())) NodeWhiteList.Remove(cmdparts[1].ToUpper());
                                }
                            }
                            stream.Console("CLEARNODEACCESS node removed from access list\r\n");
                            break;
                        }
                    case "nodeaccesslist":
                        {
                            if ((NodeWhiteList == null) || (NodeWhiteList.Count == 0))
                            {
                                stream.Console("NODEACCESSLIST is empty\r\n");
                                break;
                            }

                            lock (NodeWhiteList)
                            {
                                foreach (string key in NodeWhiteList.Keys)
                                {
                                    stream.Console(key + " " + NodeWhiteList[key].ToString() + "\r\n");
                                }
                            }
                            break;
                        }
                    case "ipblocklist":
                        {
                            if ((NodeIpAddressBlock == null) || (NodeIpAddressBlock.Count == 0))
                            {
                                stream.Console("IPBLOCKLIST is empty\r\n");
                                break;
                            }

                            // Each entry is the two-element address and mask array built in the
                            // constructor.
                            foreach (object[] block in NodeIpAddressBlock)
                            {
                                IPAddress blockaddr = (IPAddress)block[0];
                                IPAddress blockmask = (IPAddress)block[1];
                                stream.Console(blockaddr.ToString() + " / " + blockmask.ToString() + "\r\n");
                             }
                            break;
                        }
                    case "agentpingtime":
                        {
                            // With no argument the current value is shown in seconds, e.g. 30000
                            // ms prints 30.
                            if (cmdparts.Length != 2) { stream.Console(string.Format("AGENTPINGTIME, Currently set to {0} seconds.\r\n", Server.MeshAgentPingTime / 1000)); break; }
                            int seconds = 0;
                            if (int.TryParse(cmdparts[1], out seconds))
                            {
                                // A negative value is replaced by 240 seconds, while 0 is kept and
                                // stops ping broadcasts in the maintenance loop. A non-numeric
                                // argument changes nothing and prints nothing.
                                if (seconds < 0) { seconds = 240; }
                                Server.MeshAgentPingTime = seconds * 1000;
                                stream.Console(string.Format("AGENTPINGTIME, Now set to {0} seconds.\r\n", Server.MeshAgentPingTime / 1000));
                            }
                            break;
                        }
                    case "agentrequireping":
                        {
                            if (cmdparts.Length != 2) {stream.Console(string.Format("AGENTREQUIREPING, Currently set to {0}.\r\n", (Server.MeshAgentRequirePing ? '1' : '0')));break;}
                            // Only the exact strings 1 and 0 change the flag; any other argument
                            // leaves it as it is and echoes the current value.
                            if (string.Compare(cmdparts[1], "1") == 0) { Server.MeshAgentRequirePing = true; }
                            if (string.Compare(cmdparts[1], "0") == 0) { Server.MeshAgentRequirePing = false; }
                            stream.Console(string.Format("AGENTREQUIREPING, Now set to {0}.\r\n", (Server.MeshAgentRequirePing ? '1' : '0')));
                            break;
                        }
                    case "ignoredupagents":
                        {
                            if (cmdparts.Length != 2) { stream.Console(string.Format("IGNOREDUPAGENTS, Currently set to {0}.\r\n", (Server.IgnoreDuplicateClientCertConnections ? '1' : '0'))); break; }
                            if (string.Compare(cmdparts[1], "1") == 0) { Server.IgnoreDuplicateClientCertConnections = true; }
                            if (string.Compare(cmdparts[1], "0") == 0) { Server.IgnoreDuplicateClientCertConnections = false; }
                            stream.Console(string.Format("IGNOREDUPAGENTS, Now set to {0}.\r\n", (Server.IgnoreDuplicateClientCertConnections ? '1' : '0')));
                            break;
                        }
                    case "swarmpeers":
                        {
                            // Lists the load-balance entries read from the settings; the
                            // empty-list message has no line ending.
                            if (ServerSettings.SwarmServer.Count == 0) { stream.Console("No peer swarm servers."); break; }
                            foreach (LoadBalanceSetting entry in ServerSettings.SwarmServer)
                            {
                                stream.Console(string.Format("SwarmServer #{0} at {1}\r\n", entry.ServerID, entry.EndPoint));
                            }
                            break;
                        }
                    default:
                        {
                            stream.Console("Unknown command \"" + cmdparts[0] + "\", type \"help\" for possible commands.\r\n");                            
                            break;
                        }
                }
            }
            catch (Exception e)
            {
                // The full exception text, stack trace included, is written back to the console.
                string message = "Error: Error executing conole command. ";
                Debug(SoftwareManager.EventSeverity.Error, message, e);
                stream.Console(e.ToString() + "\r\n");
            }

            // Return the StringBuilder
            MeshUtils.RecycleStringBuilder(builder);
        }

        // Computes the Intel AMT status. This takes a Hashtable string,MeshAgent.AmtQueryResult
        // and computes the general status. This must be called on a regular basis.
        internal static OperationResult ProcessAMTPreCheckData(object arg)
        {
            // Merges the per-step results from ProcessAMTPreCheckWmiResponse into one
            // ExtraAMTInfo, stamps it with the current UTC time, serialises it to JSON and saves
            // it for the node. The node saved is taken from the last entry read. The returned
            // result reports Success with the input dictionary as its Result, even when an entry
            // failed or saving threw.
            ExtraAMTInfo amtInfo = new ExtraAMTInfo();
            Dictionary<string,OperationResult> results = arg as Dictionary<string,OperationResult>;
            byte[] nodeId = new byte[32];
            try
            {               
                string nodeIdHex = string.Empty;

                foreach(string key in results.Keys)
                {
                    // A failed entry ends the loop: entries already merged are still saved below,
                    // and entries after it are not read.
                    if(!results[key].Success)
                    {
                        string message = "Errors occurred during request processing on MeshSwarmServer.CentralServer.ProcessAMTPreCheckWmiResponse() - Message:" + results[key].Message + " NodeID: " + MeshUtils.BytesToHex(nodeId);
                        MeshLogger.Log(MeshLogger.Message.Exception, message);                        
                        break;
                    }

                    // Message has the form NODEHEX|STEP, e.g. an entry ending in |DNS is filed as
                    // the DNS step. Enum.Parse throws on an unknown step name, which lands in the
                    // catch and skips saving.
                    string[] requestDetails = results[key].Message.Split('|');
                    nodeIdHex = requestDetails[0];
                    MeshAgent.AmtPreCheckSteps step = (MeshAgent.AmtPreCheckSteps)Enum.Parse(typeof(MeshAgent.AmtPreCheckSteps),requestDetails[1]);

                    ConfigurableAMTComponent component = (ConfigurableAMTComponent)results[key].Result;

                    switch(step)
                    {
                        case MeshAgent.AmtPreCheckSteps.HECIDriver:
                            amtInfo.HECIDriver = component;
                            break;

                        case MeshAgent.AmtPreCheckSteps.UnconfiguredDevices:
                            // Only set the HECIDriver component if it is off because of this response
                            if(amtInfo.HECIDriver.Status == false)
                            {
                                // Uses the HECIDriver component already stored in amtInfo and,
                                // when its Status is false, replaces its Details with this step's
                                // Details or a default text; the rest of this step's component is
                                // discarded.
                                ConfigurableAMTComponent heciDriver = amtInfo.HECIDriver;
                                heciDriver.Details = component.Details != string.Empty ? component.Details : "Not found. Review the hardware or devices to find possible issues";
                                amtInfo.HECIDriver = heciDriver;
                            }
                            break;

                        case MeshAgent.AmtPreCheckSteps.DNS:
                            amtInfo.CorporateDNS = component;
                            break;
                        
                        case MeshAgent.AmtPreCheckSteps.VPN:
                            amtInfo.CorporateVPN = component;
                            break;
                        
                        case MeshAgent.AmtPreCheckSteps.IntelNICs:
                            amtInfo.IntelNic = component;
                            break;
                        default:
                            break;
                    }
                }

                amtInfo.LastUpdated = DateTime.UtcNow;

                nodeId = MeshUtils.HexToBytes(nodeIdHex);

                string stringRepresentation = Newtonsoft.Json.JsonConvert.SerializeObject(amtInfo);

                // The stored JSON is the whole ExtraAMTInfo, including LastUpdated.
                MeshServersCommon.MeshDatabase.SaveAMTExtraInfo(nodeId, stringRepresentation);
            }
            catch(Exception ex)
            {
                string message = "Error:Unhandled error NodeID: " + MeshUtils.BytesToHex(nodeId);
                MeshLogger.Log(MeshLogger.Message.Exception, message, "", "", 1, ex);
            }

            return new OperationResult{ Success = true, Result = results };
        }

        // Convert the byte array stream into a WMI response object.  Public because testable.
        internal static OperationResult ProcessAMTPreCheckWmiResponse(object requestDetails, object arg)
        {
            // Ready-made one-item JSON array name, used when the HECI device is not found and
            // always for the unconfigured devices step.
            const string hideOutput = "[\"Intel(R) Management Engine Interface\"]";
            const string deviceStatus = "Status";
            const string deviceDescription = "Description";

            OperationResult operationResult = new OperationResult();
            // Message starts as the node ID hex; each step below appends a bar and its step name,
            // giving the NODEHEX|STEP form that ProcessAMTPreCheckData splits.
            AgentQueryResponse agentResponse = (AgentQueryResponse)arg;
            operationResult.Message = MeshUtils.BytesToHex(agentResponse.NodeId);

            byte[] message = agentResponse.Response;
            
            try
            {
                // requestDetails carries the pre-check step the query was sent for. A reply with
                // zero columns, an error, or no usable WMI block gives a null parsedResponse,
                // which each step treats as nothing found.
                MeshAgent.AmtPreCheckSteps step = (MeshAgent.AmtPreCheckSteps)requestDetails;
                MeshSwarmServer.WmiData responseData = DeserializeWmiResponse(message);
                List<Dictionary<string, object>> parsedResponse = (responseData != null && responseData.colcount > 0) ? ParseWmiData(responseData) : null;
                
                ConfigurableAMTComponent configurableComponent = new ConfigurableAMTComponent();
                switch (step)
                {
                    case MeshAgent.AmtPreCheckSteps.HECIDriver:
                        // This step has a static response so the processing of the response is different
                        if (parsedResponse != null)
                        {
                            // Only the first row is used: its Description becomes a one-item JSON
                            // array name and its Status column becomes the details.
                            configurableComponent.Name = "[\""+ parsedResponse[0][deviceDescription]?.ToString() + "\"]";
                            configurableComponent.Status = true;
                            configurableComponent.Details = parsedResponse[0][deviceStatus].ToString();
                        }
                        else
                        {
                            configurableComponent.Name = hideOutput;
                            configurableComponent.Status = false;
                        }

                        operationResult.Message += "|" + MeshAgent.AmtPreCheckSteps.HECIDriver;
                        operationResult.Result = configurableComponent;
                        operationResult.Success = true;
                        break;

                    case MeshAgent.AmtPreCheckSteps.UnconfiguredDevices:
                        // This step leaves Status at its default and sets Details only when some
                        // row came back; ProcessAMTPreCheckData copies those Details onto the HECI
                        // driver entry when that entry's status is false.
                        configurableComponent.Name = hideOutput;

                        if (parsedResponse != null)
                        {                            
                            configurableComponent.Details = "Unknown device found: \"PCI Simple Communications Controller\", possible driver issue";
                        }

                        operationResult.Message += "|" + MeshAgent.AmtPreCheckSteps.UnconfiguredDevices;
                        operationResult.Result = configurableComponent;
                        operationResult.Success = true;
                        break;

                    case MeshAgent.AmtPreCheckSteps.DNS:

                        if (parsedResponse != null)
                        {
                            configurableComponent.Status = true;
                            StringBuilder sbName = new StringBuilder();
                            sbName.Append("[");
                            foreach (Dictionary<string, object> networkCard in parsedResponse)
                            {
                                // Each row becomes one quoted entry, e.g. MACAddress M, DNSDomain
                                // D and DHCPEnabled True give "MAC: M Domain: D DHCP Enabled:
                                // Yes". bool.Parse throws on any value other than True or False,
                                // and the catch below logs it.
                                sbName.Append($"\"MAC: {networkCard["MACAddress"]} Domain: {networkCard["DNSDomain"]} DHCP Enabled: {(bool.Parse(networkCard["DHCPEnabled"].ToString()) ? "Yes" : "No")}\"");

                                // Last() is compared by reference, so a comma follows every row
                                // except the final one: rows A, B and C give [A, B, C].
                                if (parsedResponse.Last() != networkCard)
                                {
                                    sbName.Append(", ");
                                }
                            }
                            sbName.Append("]");

                            configurableComponent.Name = sbName.ToString();
                            // Details keep every column of every row as JSON, while Name holds
                            // only the short summary.
                            configurableComponent.Details = JsonConvert.SerializeObject(parsedResponse);
                        }
                        else
                        {
                            configurableComponent.Status = false;
                            configurableComponent.Details = "No response received. Check for issues with the network adapters in the device";
                        }

                        operationResult.Message += "|" + MeshAgent.AmtPreCheckSteps.DNS;
                        operationResult.Result = configurableComponent;
                        operationResult.Success = true;
                        break;

                    case MeshAgent.AmtPreCheckSteps.VPN:

                        if (parsedResponse != null)
                        {
                            configurableComponent.Status = true;
                            StringBuilder sbName = new StringBuilder();
                            sbName.Append("[");
                            foreach (Dictionary<string, object> networkCard in parsedResponse)
                            {
                                // VPN rows are summarised by MAC address and Description, joined
                                // the same way as the DNS rows.
                                sbName.Append($"\"MAC: {networkCard["MACAddress"]} Name: {networkCard[deviceDescription]}\"");

                                if (parsedResponse.Last() != networkCard)
                                {
                                    sbName.Append(", ");
                                }
                            }
                            sbName.Append("]");

                            configurableComponent.Name = sbName.ToString();
                            configurableComponent.Details = JsonConvert.SerializeObject(parsedResponse);
                        }
                        else
                        {
                            configurableComponent.Status = false;
                            configurableComponent.Details = "No response received, either no VPN device is active or there are connectivity issues";
                        }

                        operationResult.Message += "|" + MeshAgent.AmtPreCheckSteps.VPN;
                        operationResult.Result = configurableComponent;
                        operationResult.Success = true;
                        break;

                    case MeshAgent.AmtPreCheckSteps.IntelNICs:

                        if (parsedResponse != null)
                        {
                            configurableComponent.Status = true;
                            StringBuilder sbName = new StringBuilder();
                            sbName.Append("[");
                            foreach(Dictionary<string,object> device in parsedResponse)
                            {
                                // Intel NIC rows are summarised by Description and MAC address,
                                // with the same comma rule.
                                sbName.Append($"\"Name: {device[deviceDescription]} MAC: {device["MACAddress"]}\"");

                                if(parsedResponse.Last() != device)
                                {
                                    sbName.Append(", ");
                                }
                            }
                            sbName.Append("]");

                            configurableComponent.Name = sbName.ToString();
                            configurableComponent.Details = JsonConvert.SerializeObject(parsedResponse);
                        }
                        else
                        {
                            configurableComponent.Status = false;
                            configurableComponent.Details = "No response received, check for possible device issues";
                        }

                        operationResult.Message += "|" + MeshAgent.AmtPreCheckSteps.IntelNICs;
                        operationResult.Result = configurableComponent;
                        operationResult.Success = true;
                        break;

                    default:
                        // An unknown step is written to both the server event log and the file
                        // log. On this path Success is never set, and no Result or step suffix is
                        // added.
                        string errorMessage = string.Format("Exception on MeshSwarmServer.CentralServer.ProcessAMTPreCheckWmiResponse() - Unexpected PreCheck step: {0}",step);
                        MeshServersCommon.MeshDatabase.LogServerEvent(MeshServersCommon.MeshDatabase.LogEventSource.SwarmServer, Guid.Empty, MeshServersCommon.MeshDatabase.LogEventAction.UnexpectedError, 0, null, errorMessage, null, "", "", MeshServersCommon.MeshDatabase.LogResourceType.INTEL_AMT_SETUP);
                        MeshLogger.Log(MeshLogger.Message.Exception, errorMessage);
                        break;

                }
            }
            catch (Exception e)
            {
                // Any exception, such as a malformed block or a missing column, is logged with the
                // node ID, and the partly filled operationResult is still returned.
                string errorMessage = "Error: Error processing Wmi response. Node:" + MeshUtils.BytesToHex(agentResponse.NodeId);
                MeshLogger.Log(MeshLogger.Message.Exception, errorMessage, "", "", 1, e);
            }

            return operationResult;
        }

        // Deserialize the union of Wmi query response from each Ema agent after AMT is found.  
        private static MeshSwarmServer.WmiData DeserializeWmiResponse(byte[] message)
        {
            // Processing more than 1 possible root element, but with a max of one Wmi response per command arg.
            int pos = 0;
            // Walks the message one block at a time. Each block starts with a 2-byte command and a
            // 2-byte total length in network order, and pos moves on by that length. The first
            // GETWMIDBVAL reply that is not an error is returned; other blocks are logged and
            // skipped.
            do
            {
                // Each ProtocolBlock has a command identifier and size                        
                ProtocolBlocks command = (ProtocolBlocks)IPAddress.NetworkToHostOrder(BitConverter.ToInt16(message, pos));                
                ushort blockLength = (ushort)IPAddress.NetworkToHostOrder(BitConverter.ToInt16(message, pos + 2));
                // A length below 4, or one running past the end, is logged. A zero length returns
                // null, because pos would never advance and the loop would not end.
                if ((blockLength < 4) || ((pos + blockLength) > message.Length)) { MeshLogger.Log(MeshLogger.Message.Exception, "Exception on MeshSwarmServer.CentralServer.DeserializeWmiResponse() - Message length mismatch"); if (blockLength == 0) { return null; } }

                // Process the command that the message is encoded with
                if (command == ProtocolBlocks.GETSTATE)
                {
                    // The 4-byte sub-command follows the header; 0xF is the same code that
                    // SendWmiQueryToNode writes.
                    int cmd = IPAddress.NetworkToHostOrder(BitConverter.ToInt32(message, pos + 4));
                    if (cmd == 0xF) // GETWMIDBVAL
                    {
                        // Response from a GETWMIDBVAL
                        if (blockLength < 17 || message.Length < 17) { return null; }
                        // Just grabbing the column count and size of column names
                        int agentcolcount = (int)(ushort)IPAddress.NetworkToHostOrder(BitConverter.ToInt16(message, pos + 16));
                        // The column count is read at block offset 16, after the header and three
                        // 4-byte fields. 0xFFFF marks an error, with a 4-byte error code at offset
                        // 18, after which the walk moves on to the next block.
                        if (agentcolcount == 0xFFFF) // Error
                        {
                            int errorCode = IPAddress.NetworkToHostOrder(BitConverter.ToInt32(message, pos + 18));
                            MeshLogger.Trace($"Exception on MeshSwarmServer.CentralServer.DeserializeWmiResponse() - WMI Query returned error: {errorCode}", SoftwareManager.EventSeverity.Error);
                        } 
                        else
                        {
                            // Column and row count is fine grab the union of rows from beginning of columns to end of data.
                            int blockSize = message.Length - 18;
                            // Everything from block offset 18 to the end of the whole message is
                            // copied as the value stream.
                            byte[] rows = new byte[blockSize];
                            Array.Copy(message, pos + 18, rows, 0, rows.Length);

                            // Each value is a 1-byte type, a 2-byte big-endian length and the
                            // data, so it takes length + 3 bytes. Values of length 5, 9 and 2 put
                            // walk at 0, 8 and 20, and the walk ends at 25.
                            int walk = 0;
                            int rowCount = 0; 
                            while (walk < rows.Length)
                            {
                                // Add 3 bytes for BYTE+SHORT preceding each column attribute. Captured data includes: name, data, isKey flag  
                                int rowlen = (ushort)IPAddress.NetworkToHostOrder(BitConverter.ToInt16(rows, walk + 1)) + 3;
                                // rowCount counts values, so with 2 columns and 6 values the
                                // reported rowcount is 6 / 2 = 3.
                                walk += rowlen;
                                rowCount++;
                            }

                            // The walk counts every value block, including the header row of
                            // column names, so rowcount includes that first row. A zero column
                            // count (nothing found) gives no rows.
                            return new MeshSwarmServer.WmiData(rows) { colcount = agentcolcount, rowcount = agentcolcount > 0 ? rowCount / agentcolcount : 0 };
                        }                       
                    }
                    else { MeshLogger.Log(MeshLogger.Message.Exception, $"Exception on MeshSwarmServer.CentralServer.DeserializeWmiResponse() - Unexpected GETSTATE command: {cmd}"); }
                }
                else { MeshLogger.Log(MeshLogger.Message.Exception, $"Exception on MeshSwarmServer.CentralServer.DeserializeWmiResponse() - Unexpected command: {command}"); }
                // Blocks that are not used fall through to here, and the next block is read.
                pos += blockLength;
            } while (pos < message.Length);
            // Reached when no block held a usable GETWMIDBVAL reply, including when the only reply
            // was an error.
            return null;
        }

        // Parse the response of a WmiQuery from Ema agent and put in to Key/Value pairs where key is the column name and value are attributes for a row
        public static List<Dictionary<string, object>> ParseWmiData(MeshSwarmServer.WmiData wmiData)
        {
            // Rebuilds the table from the flat value stream. The first colcount values are column
            // names, each with its final byte dropped, and each later group of colcount values
            // becomes one dictionary keyed by those names. With 2 columns, the values A, B, 1, 2,
            // 3, 4 give [{A:1, B:2}, {A:3, B:4}].
            int col = 0;
            int row = 0;
            List<string> columnNames = new List<string>();
            List<Dictionary<string, object>> results = new List<Dictionary<string, object>>();
            
            // Each GetNext step yields one value, read through valtype and valraw.
            while (wmiData.GetNext())
            { 
                // First row of data is generally column names and thus a value of 0
                if (row == 0)
                {
                    // Decode value
                    columnNames.Add(Encoding.UTF8.GetString(wmiData.valraw, 0, wmiData.valraw.Length - 1));
                }
                else
                {
                    // A new dictionary is added when the first column of a data row arrives. Data
                    // rows are counted from 1, hence the row - 1 index below.
                    if (results.Count < row)
                    {
                        results.Add(new Dictionary<string, object>());
                    }
                    
                    object colValue = null;
                    if ((int)wmiData.valtype == 130)
                    {
                        // strings are converted back to strings.
                        string tmpval1 = MeshSwarmServer.GetMeshWmiDBValue((int)wmiData.valtype, wmiData.valraw).ToString();
                        // A string starting with file: is cut to its last slash-separated segment,
                        // e.g. file:/a/b/c.txt becomes c.txt; shorter strings are kept whole.
                        if ((tmpval1.Length >= 5) && (tmpval1.Substring(0, 5) == "file:"))
                        {
                            string[] tmpval2 = tmpval1.Split('/');
                            colValue = tmpval2[tmpval2.Length - 1];
                        }
                        else
                        {
                            colValue = tmpval1;
                        }
                    }
                    else
                    {
                        // Other types are converted by GetMeshWmiDBValue, and an empty raw value
                        // becomes an empty string.
                        colValue = (wmiData.valraw.Length > 0) ? MeshSwarmServer.GetMeshWmiDBValue((int)wmiData.valtype, wmiData.valraw) : string.Empty;
                    }
                    results[row - 1][columnNames[col]] = colValue;
                }
                
                // After the last column of a row the position moves on to the next row, e.g. with
                // colcount 2, (row 0, col 1) is followed by (row 1, col 0).
                if ((++col) == wmiData.colcount)
                {
                    row++;
                    col = 0;
                }
            }
            return results;
        }

        // Main maintenance loop that pings the agents in groups and sleeps in between
        private void MaintenanceThreadLoop()
        {
            // Starting value only; every group pass below recomputes it.
            int sleepTime = 30000;

            // Setting up Ping and Pong messages
            byte[] ping = new byte[] { 0x00, 0x0F, 0x00, 0x04 };
            // Both byte blocks are sent exactly as built here: ping when replies are required,
            // pong otherwise.
            byte[] pong = new byte[] { 0x00, 0x15, 0x00, 0x08, 0, 0, 0, 0 };

            // Main Loop
            int broadcastcount = 0;
            // Each outer pass takes one snapshot of the agents table and works through it in
            // groups of PingGroupCount, sleeping between groups, then starts again with a fresh
            // snapshot.
            while (!closing)
            {
                broadcastcount = 0;

                // Advance the pong counter
                oldtimepongcounter = timepongcounter;
                // The pong counter rises once per outer pass, and the previous value is kept, so
                // an agent passes when its PongCounter equals either of the last two values. If
                // the increment overflows to a negative value, the counter restarts at 0.
                timepongcounter++;
                if (timepongcounter < 0) { timepongcounter = 0; }

                // Tell watch dog we are running
                try { SoftwareManager.Manager.SetWatchdog1(); } catch (Exception ex) { MeshLogger.Log(MeshLogger.Message.Exception, ex.ToString()); }
                // Closing is checked after every step that can take time, and MaintenanceThread is
                // nulled on the way out.
                if (closing) { MaintenanceThread = null; return; }

                // Update some statistics about database and connections
                SoftwareManager.Manager.SetTracking("DbQueries", DBCore.QueryCount.ToString());
                SoftwareManager.Manager.SetTracking("DbFails", DBCore.QueryFailCount.ToString());

                // Make a temporary copy of the agent list
                Hashtable TempagentsList = null;
                // The clone is taken under the table's lock, so agents connecting or leaving
                // during the sweep do not disturb the enumeration; if the clone fails, the thread
                // ends.
                try { lock (agents) { TempagentsList = (Hashtable)agents.Clone(); } } catch (Exception ex) { MeshLogger.Log(MeshLogger.Message.Exception, ex.ToString()); }
                if ((TempagentsList == null) || closing) { MaintenanceThread = null; return; } // Catch all, if Temp of agent list is null return ;     
                
                // Go thru all connected agents
                IEnumerator en = TempagentsList.Values.GetEnumerator();
                // fastbreak stays true while the enumerator still has agents. Once MoveNext
                // returns false the inner loop ends and the outer loop takes a new snapshot.
                bool fastbreak = true;
                do
                {
                    try
                    {
                        // Buffered agent start and stop events are sent once per group.
                        try { PostServerEventFlush(); } catch (Exception ex) { MeshLogger.Log(MeshLogger.Message.Exception, ex.ToString()); }

                        if (closing)
                        {
                            MaintenanceThread = null;
                            return;
                        }

                        // Ping Broadcast to layer 2 agents
                        if (MeshAgentPingTime > 0)
                        {
                            broadcastcount = 0;
                            // Counts down one group. Starting at 200, the while test lets exactly
                            // 200 agents through, with the counter going from 199 to 0. MoveNext
                            // is skipped after the 200th agent, so the next group's MoveNext above
                            // steps past that agent rather than skipping the one after it.
                            int tryToBroadcastPingToAgents = PingGroupCount;
                            fastbreak = en.MoveNext();
                            while (fastbreak && (--tryToBroadcastPingToAgents >= 0))
                            {
                                if (MeshAgentRequirePing)
                                {
                                    // Disconnect agents that did not answer, ping the others
                                    try
                                    {
                                        MeshAgent agent = (MeshAgent)en.Current;
                                        
                                        // An agent whose PongCounter matches neither this pass nor
                                        // the previous one is shut down with Timeout. With 7 and 8
                                        // as the last two values, an agent still at 6 is dropped,
                                        // while one at 7 or 8 gets another ping.
                                        if (agent.PongCounter != oldtimepongcounter && agent.PongCounter != timepongcounter)
                                        {
                                            agent.Shutdown(MeshTcpTunnelStream.TcpDisconnectCodes.Timeout, false);
                                        }
                                        else
                                        {
                                            agent.Write(ping);
                                        }
                                    }
                                    catch (Exception exception) { Server.Debug(SoftwareManager.EventSeverity.Information, exception.ToString()); }
                                }
                                else
                                {
                                    // Handle the Pong process
                                    try
                                    {
                                        MeshAgent agent = (MeshAgent)en.Current;
                                        // Without required replies the server stamps each agent
                                        // with the current pass itself, so turning
                                        // AGENTREQUIREPING on later does not drop agents on the
                                        // first check.
                                        agent.PongCounter = timepongcounter;
                                        agent.Write(pong);
                                    }
                                    catch (Exception exception) { Server.Debug(SoftwareManager.EventSeverity.Information, exception.ToString()); }
                                }
                                broadcastcount++;
                                if (tryToBroadcastPingToAgents > 0) { fastbreak = en.MoveNext(); }
                            }
                        }

                        // Schema versions below 8 keep a fixed 30-second gap; from version 8 on,
                        // the ping time sets the gap.
                        if (DBCore.SchemaVersion < 8)
                        {
                            sleepTime = 30000;
                        }
                        else
                        {
                            sleepTime = MeshAgentPingTime;
                        }
                        int agentCount = 0;
                        // maxSleepTime captures the ping time, so the sleep below ends early as
                        // soon as AGENTPINGTIME changes it.
                        int maxSleepTime = MeshAgentPingTime;
                        lock (agents)
                        {
                            agentCount = agents.Count;
                        }
                        if (agentCount < TempagentsList.Count)
                        {
                            agentCount = TempagentsList.Count;
                        }
                        // Spreads one ping period over the groups. 450 agents with 30000 ms give
                        // 450 / 200 = 2, plus 1, so 3 groups with 10000 ms after each, about one
                        // period per full sweep.
                        if ((TempagentsList.Count > 0) && (MeshAgentPingTime > 0) && (DBCore.SchemaVersion >= 8))
                        {
                            sleepTime = MeshAgentPingTime / ((TempagentsList.Count / PingGroupCount) + 1);
                        }
                        // Sleeps in slices of at most 2 seconds, so closing or a changed ping time
                        // is noticed within about 2 seconds.
                        while ((sleepTime > 0) && (!closing) && (maxSleepTime == MeshAgentPingTime))
                        {
                            if (sleepTime > 2000)
                            {
                                Thread.Sleep(2000);
                                sleepTime -= 2000;
                            }
                            else
                            {
                                Thread.Sleep(sleepTime);
                                sleepTime = 0;
                            }
                        }
                    }
                    catch (Exception exception) { Server.Debug(SoftwareManager.EventSeverity.Error, exception.ToString()); }                  
                } while (fastbreak && (closing == false));
            }
        }

        

        /// <summary>
        /// Agent update timer callback. It refreshes the agent store at most once an hour, then
        /// runs PerformTimerChecks on a snapshot of the agents. A failure for one agent is traced
        /// and the others continue, and the one-shot timer is restarted even if the whole body
        /// failed.
        /// </summary>
        private void TimerUpdateAgent(object sender, System.Timers.ElapsedEventArgs e)
        {
            try
            {
                // timerLastDbUpdate starts at DateTime.MinValue, so the first tick always resets
                // the store.
                if (timerLastDbUpdate < DateTime.Now)
                {
                    // Reset the agent store once every hour
                    ResetAgentStore();
                    timerLastDbUpdate = DateTime.Now.AddHours(1);
                }

                // Get the list of agents that need updates
                ArrayList agentUpdates;
                lock (agents)
                {
                    // The copy is made under the lock, so agents can connect or leave while the
                    // checks run.
                    agentUpdates = new ArrayList(agents.Values);
                }                

                // Run the timer checks on each agent
                foreach (MeshAgent agent in agentUpdates)
                {
                    try
                    {
                        agent.PerformTimerChecks();
                    }
                    catch (Exception)
                    {
                        MeshLogger.Trace("Failed to perform agent timer check");
                    }
                }
            }
            catch (Exception excpt) { string message = "Error:Error getting agent updates. "; Debug(SoftwareManager.EventSeverity.Error, message, excpt); }

            // Restart the timer
            _timerAgentUpdate.Start();
        }

        // Called repeatedly and handles all MeshSwarmServer.CentralServer housekeeping
        private void timer_update_Elapsed(object state)
        {
            // Guards against overlapping ticks: if the previous run is still active, this one
            // returns at once. The flag is cleared under the same lock when a run ends.
            lock (timerUpdateLock)
            {
                if (timerUpdateActive)
                {
                    return;
                }

                timerUpdateActive = true;
            }            
            
            // Refreshes the server settings last-modified value in the database every 30 seconds;
            // a failure is logged inside the call and does not prevent the watchdog restart below.
            UpdateServerSettingsLastModified();

            // Restart Watchdog timer #2
            try { SoftwareManager.Manager.SetWatchdog2(); } catch (Exception exception)
            {
                string message = "Error: Error restarting Watchdog2. ";
                Debug(SoftwareManager.EventSeverity.Error, message, exception);
            }

            lock (timerUpdateLock)
            {
                timerUpdateActive = false;
            }
        }

        /// <summary>
        /// Errors are logged and swallowed, so a failure here stops neither the constructor nor the
        /// timer.
        /// </summary>
        private void UpdateServerSettingsLastModified()
        {
            try
            {
                database.UpdateServerSettingsLastModified();
            }
            catch (Exception exception)
            {
                var message = "Error while updating swarm server last modified.";
                Debug(SoftwareManager.EventSeverity.Error, message, exception);
            }
        }

        /// <summary>
        /// Records a stats snapshot every 15 minutes; errors are only logged.
        /// </summary>
        private void timer_stats_Elapsed(object state)
        {
            try
            {
                if (stats != null) { stats.RecordStats(); }
            }
            catch (Exception exception)
            {
                string message = "Error:Error recording server stats.";
                Debug(SoftwareManager.EventSeverity.Error, message, exception);
            }
        }

        /// <summary>
        /// Sends stats every 5 seconds; errors are only logged.
        /// </summary>
        private void timer_send_stats_Elapsed(object state)
        {
            try
            {
                if (stats != null) { stats.SendStats(); }
            }
            catch (Exception exception)
            {
                string message = "Error: Error sendng server stats.";
                Debug(SoftwareManager.EventSeverity.Error, message, exception);
            }
        }

        // Attempts to find the MeshAmt object from the nodeid.
        public MeshAmt GetMeshAmt(byte[] nodeid)
        {
            // Find the Intel CIRA connection for this nodeid
            lock (amts)
            {
                // Linear search over the AMT connections by NodeId bytes, under the table's lock;
                // returns null when nothing matches. CIRAPOOLBOOST passes its 32-byte hash as
                // nodeid.
                foreach (MeshAmt r in amts.Values)
                {
                    if ((r.NodeId != null) && (MeshUtils.ByteArrayCompare(r.NodeId, nodeid))) return r;
                }
            }
            return null;
        }

        /// <summary>
        /// Counts received blasts per type, with direct labelled messages under key 20000. The
        /// table is static, shared with the MCOUNT command, and locked on every access here.
        /// </summary>
        private static Hashtable MessageManagerCounters = new Hashtable();
        /// <summary>
        /// Bus receive callback. Nop and empty input are ignored, and SwarmAlertBlast payloads
        /// start with a 4-byte blast type. SwarmServerSignal and CRLSyncSignal carry an int signal,
        /// and any other label is a node address for direct delivery or relay. Exceptions are
        /// logged with the label and never reach the message manager.
        /// </summary>
        private void MessageManager_ReceivedMessage(string label, byte[] message)
        {
            try
            {
                if (String.Equals(label, "Nop", StringComparison.InvariantCultureIgnoreCase))
                {
                    return;
                }

                if (message == null || string.IsNullOrEmpty(label))
                {
                    return;
                }

                BlastMessageHelper blastMessageHelper = new BlastMessageHelper();
                
                // Pass on all to remote servers
                if (label.Equals("SwarmAlertBlast"))
                {
                    if(message == null || message.Length < 4)
                    {
                        return;
                    }

                    // BitConverter reads in host byte order, which on a little-endian host matches
                    // the BinaryWriter that PostServerEvent and TESTMESSAGE use to write the type.
                    MeshServerBlastType messageType = (MeshServerBlastType)BitConverter.ToInt32(message, 0);
                    
                    lock (MessageManagerCounters) {
                        if (MessageManagerCounters.ContainsKey((int)messageType)) { MessageManagerCounters[(int)messageType] = (int)MessageManagerCounters[(int)messageType] + 1; }
                        else { MessageManagerCounters[(int)messageType] = 1; }
                    }

                    switch ((MeshServerBlastType)messageType)
                    {
                        case MeshServerBlastType.WANWAKE:
                            // Layout is type (4 bytes) plus node ID (32 bytes), hence the 36-byte
                            // minimum.
                            if (message.Length < 36) break;
                            byte[] nodeid = new byte[32];
                            Array.Copy(message, 4, nodeid, 0, 32);
                            WanWakeComputer(nodeid);
                            break;

                        case MeshServerBlastType.REMOTEWAKE:
                            // Layout: type (4), sender server ID (32 at offset 4), machine GUID
                            // (32 at offset 36), then at offset 72 a 2-byte type and 2-byte length
                            // in network order; bytes 68 to 71 are not read.
                            if (message.Length < 76) break;
                            byte[] senderServerId = new byte[32];
                            Array.Copy(message, 4, senderServerId, 0, 32);
                            byte[] machineGuid = new byte[32];
                            Array.Copy(message, 36, machineGuid, 0, 32);
                            short blockType = (short)IPAddress.NetworkToHostOrder(BitConverter.ToInt16(message, 72));
                            ushort blockLen = (ushort)IPAddress.NetworkToHostOrder(BitConverter.ToInt16(message, 74));
                            // The block must be type 1, and its length must cover the message from
                            // offset 72 to the end, e.g. a 100-byte message needs length 28;
                            // otherwise the whole message is dropped with a warning.
                            if ((blockType != 1) || (blockLen != message.Length - 72)) { Debug(SoftwareManager.EventSeverity.Warning, "Warning:Received invalid node notification on trusted bus"); return; }
                            var machineAmtKey = MeshUtils.BytesToHex(machineGuid);
                            // Only an Intel AMT node already tracked in amtnodes under the machine
                            // GUID hex is notified.
                            if (amtnodes.ContainsKey(machineAmtKey))
                            {
                                MeshAmt meshAmtClient = (MeshAmt)amtnodes[machineAmtKey];
                                if (meshAmtClient != null)
                                {
                                    meshAmtClient.NodeBlockChanged();
                                }
                            }
                            break;

                        case MeshServerBlastType.TEST:
                            // TESTMESSAGE writes the value 1 at offset 4, and that value is logged
                            // as a MeshServerBlastId.
                            MeshServerBlastId testBlastId = (MeshServerBlastId)BitConverter.ToInt32(message, 4);
                            Debug(SoftwareManager.EventSeverity.Information, "Message:Received test blast from: " + testBlastId.ToString());
                            break;

                        case MeshServerBlastType.NODECONNECT:
                            // Layout: type (4), 2-byte sender swarm ID at offset 4, node ID (32 at
                            // offset 8), exactly 40 bytes; bytes 6 and 7 are not read. A blast
                            // this server sent itself is ignored, so only an agent held locally is
                            // dropped, with DuplicateAgent.
                            int senderSwarmServerId = (int)((ushort)BitConverter.ToUInt16(message, 4));
                            if (message.Length != 40 || senderSwarmServerId == DBCore.ServerId) break;
                            byte[] agentNodeId = new byte[32];
                            Array.Copy(message, 8, agentNodeId, 0, 32);
                            var agentNodeIdHex = MeshUtils.BytesToHex(agentNodeId);
                            MeshAgent agent = null;
                            lock (agents)
                            {
                                agent = (MeshAgent)agents[agentNodeIdHex];
                            }
                            if (agent != null)
                            {
                                agent.Shutdown(MeshTcpTunnelStream.TcpDisconnectCodes.DuplicateAgent, false);
                                Debug(SoftwareManager.EventSeverity.Information, "Message:Duplicate agent drop: " + agentNodeIdHex.Substring(0, 8));
                            }
                            if (MeshLogger.Tracing) // Convert to string if needed for trace to be evaluated
                            {
                                MeshLogger.Trace($"Swarm server {DBCore.ServerId} accepted incoming NODECONNECT from Swarm server id {senderSwarmServerId} for node {agentNodeIdHex}");
                            }
                            break;

                        case MeshServerBlastType.AMTCONNECT:
                            // Same layout and rules as NODECONNECT, applied to the amts table.
                            int senderAmtServerId = (int)((ushort)BitConverter.ToUInt16(message, 4));
                            if (message.Length != 40 || senderAmtServerId == DBCore.ServerId) break;
                            byte[] amtNodeId = new byte[32];
                            Array.Copy(message, 8, amtNodeId, 0, 32);
                            var amtnodeIdHex = MeshUtils.BytesToHex(amtNodeId);
                            MeshAmt meshAmt = null;
                            lock (amts)
                            {
                                meshAmt = (MeshAmt)amts[amtnodeIdHex];
                            }
                            if (meshAmt != null)
                            {
                                meshAmt.Shutdown(MeshTcpTunnelStream.TcpDisconnectCodes.DuplicateAgent, false);
                                // Besides closing the connection, Shutdown(MeshAmt) removes the
                                // entry from the tables straight away.
                                Server.Shutdown((MeshAmt)meshAmt);
                                Debug(SoftwareManager.EventSeverity.Information, "Message:Duplicate Intel AMT drop: " + amtnodeIdHex.Substring(0, 8));
                            }
                            if (MeshLogger.Tracing) // Convert to string if needed for trace to be evaluated
                            {
                                MeshLogger.Trace($"Swarm server {DBCore.ServerId} accepted incoming AMTCONNECT from Swarm server id {senderAmtServerId} for AMT hash {amtnodeIdHex}");
                            }
                            break;

                        case MeshServerBlastType.CIRAPOOLBOOST:
                            if (message.Length < 36) break;
                            byte[] mtlsHash = new byte[32];
                            Array.Copy(message, 4, mtlsHash, 0, 32);
                            int valueMs = -1;
                            // The 4-byte polling value after the hash is optional; without it, -1
                            // is passed.
                            if (message.Length >= 40) { valueMs = BitConverter.ToInt32(message, 36); }
                            MeshAmt amt = GetMeshAmt(mtlsHash);
                            if(amt == null)
                            {
                                break;
                            }
                            amt.BoostStatePollingRate(valueMs);
                            break;

                        case MeshServerBlastType.DISCONNECTAGENT:
                            {
                                // Every full 32-byte ID after the type is handled. A 70-byte
                                // message gives IDs at offsets 4 and 36, and its last 2 bytes are
                                // ignored; unknown IDs are skipped.
                                for (int ptr = 4; (message.Length >= ptr + 32); ptr += 32)
                                {
                                    var machineNodeIdHex = MeshUtils.BytesToHex(message, ptr, 32);
                                    MeshAgent targetAgent = (MeshAgent)agents[machineNodeIdHex];
                                    if (targetAgent != null)
                                    {
                                        var message_details = string.Format("Message:Forced disconnection of {0}.", targetAgent.Name);
                                        Debug(SoftwareManager.EventSeverity.Information, message_details);
                                        targetAgent.Shutdown(MeshTcpTunnelStream.TcpDisconnectCodes.ForcedDisconnection, false);
                                    }
                                }
                                break;
                            }
                        case MeshServerBlastType.EXTRASETTINGS:
                            {
                                // The short status at offset 8 must be zero; the text starts at
                                // offset 10 and must be at least one byte long.
                                if (BitConverter.ToInt16(message, 8) != 0)
                                    break; // Only a zero status is worth parsing

                                if (message.Length < 11)
                                    return;

                                string savedInformation = Encoding.UTF8.GetString(message, 10, message.Length - 10);
	                        	Debug(SoftwareManager.EventSeverity.Information, $"Message:Received server extra settings: {savedInformation}");
                                
                                // Settings are reloaded synchronously on the bus callback thread.
                                ServerSettings.GetServerSettingsAsync().Wait();
	                            break;
                            }
                        case MeshServerBlastType.SERVERSTATE:
                            {
                                if (message.Length < 10)
                                    return;

                                // Layout written by PostServerEvent: type (4), a short at offset 4
                                // that PostServerEvent always writes as 1, server ID at 6, state
                                // at 8, then any buffered data.
                                int senderServerType = (int)BitConverter.ToInt16(message, 4);
                                int serverId = (int)BitConverter.ToInt16(message, 6);
                                MeshServerState messageState = (MeshServerState)BitConverter.ToInt16(message, 8);
                                
                                // Get the list of Connection Endpoints suspended by this BlastMessage
                                string[] attemptedConnections = blastMessageHelper.GetEndpointListForServerStateTypeAndAgentStartStopState(messageType, messageState, message);
                                
                                // The endpoints affected by this state change are turned into one
                                // text for the log line.
                                string affectedEndpoints = blastMessageHelper.GetEndpointListInfoString(attemptedConnections);

                                Debug(SoftwareManager.EventSeverity.Information, $"Received ServerState for server type {senderServerType} id {serverId} with state {messageState}. {affectedEndpoints}");
                                break;
                            }
                        //handle future blast messages here if needed.
                        case MeshServerBlastType.WAKENOTIFYEX:
                        case MeshServerBlastType.RESETUSERACCESS:
                        case MeshServerBlastType.RESETAGENTSTORE:
                            // These types are accepted and only traced; types not listed here log
                            // a warning.
                            MeshLogger.Trace($"Received blast message {messageType}.", SoftwareManager.EventSeverity.Information);
                            break;
                        default:
                            Debug(SoftwareManager.EventSeverity.Warning, $"{messageType} is not supported.");
                            break;
                    }
                }
                else if (label.Equals("SwarmServerSignal") || label.Equals("CRLSyncSignal"))
                {
                    // The message manager decodes the payload; only an int result is forwarded to
                    // OnSignal, and anything else is ignored.
                    object signalmsg = messageManager.ConvertToObject(message);
                    if ((OnSignal != null) && (signalmsg is int))
                    {
                        OnSignal(this, (int)signalmsg);
                    }
                } else {
                    lock (MessageManagerCounters) {
                        if (MessageManagerCounters.ContainsKey((int)20000)) { MessageManagerCounters[(int)20000] = (int)MessageManagerCounters[(int)20000] + 1; }
                        else { MessageManagerCounters[(int)20000] = 1; }
                    }
                    // Direct messaging to agent, console, intel AMT or server, could be a livetunnel or relayed message. These direct messages are sent via the message bus if it is a remote connection.
                    if (label.Length == 64)
                    {
                        // Local direct messages
                        MeshAgent meshAgent = (MeshAgent)agents[label];                        
                        // A 64-character label is a local node ID hex, and if no such agent is
                        // connected the message is dropped. For the trace, the name falls back to
                        // 0x plus the first 8 hex characters.
                        string name = "0x" + label.Substring(0, 8);
                        if (meshAgent != null)
                        {
                            meshAgent.messageManager_ReceivedMessage(message);
                            if (meshAgent.NodeInfo != null) { name = meshAgent.NodeInfo.ComputerInfo.Name; }
                            if (MeshLogger.Tracing) { MeshLogger.Trace("Message:DIRECT-Sent message for " + name + " of length " + message.Length, SoftwareManager.EventSeverity.Information); }
                        }
                    }
                    else if (label.Length == 128)
                    {
                        // Relay messages that are one-time only and not connection or state related. Also used to direct session relays.
                        byte[] target = MeshUtils.HexToBytes(label.Substring(0, 64));
                        // A 128-character label is the target hex followed by the source hex. The
                        // payload starts with the source port and then the target port, each 2
                        // bytes in network order, and the rest is relayed with flags 0. A payload
                        // shorter than 4 bytes throws, and the outer catch logs it.
                        byte[] source = MeshUtils.HexToBytes(label.Substring(64, 64));
                        ushort targetport = (ushort)IPAddress.NetworkToHostOrder(BitConverter.ToInt16(message, 2));
                        ushort sourceport = (ushort)IPAddress.NetworkToHostOrder(BitConverter.ToInt16(message, 0));
                        byte[] message2 = new byte[message.Length - 4];
                        Array.Copy(message, 4, message2, 0, message.Length - 4);
                        SendHopMessageWithSource(target, targetport, source, sourceport, message2, 0, null, null);
                        Debug(SoftwareManager.EventSeverity.Information, "Message:HOP-Sent message for 0x" + label.Substring(0, 8) + " from 0x" + label.Substring(64, 8) + " of length " + message.Length);
                    }
                }
            }
            catch (Exception ex) { string message2 = "Error: Unhandled error processing message having label " + label; Debug(SoftwareManager.EventSeverity.Error, message2, ex); }
        }

        // Post a server state/event for the dashboard associated with server starting, stopping or crashing.
        public void PostServerEventBuffered(MeshServerState ev, byte[] data)
        {
            // Agent start and stop payloads are appended to in-memory buffers rather than sent, so
            // many events become one SERVERSTATE blast when the maintenance loop calls
            // PostServerEventFlush; other states are sent at once.
            if (ev == MeshServerState.AGENT_START)
            {
                lock (MeshServerAgentStartAccumulator) { MeshServerAgentStartAccumulator.Write(data, 0, data.Length); }
            }
            else if (ev == MeshServerState.AGENT_STOP)
            {
                lock (MeshServerAgentStopAccumulator) { MeshServerAgentStopAccumulator.Write(data, 0, data.Length); }
            }
            else
            {
                PostServerEvent(ev, data);
            }
        }
        /// <summary>
        /// Each buffer also serves as its own lock object.
        /// </summary>
        private MemoryStream MeshServerAgentStartAccumulator = new MemoryStream();
        private MemoryStream MeshServerAgentStopAccumulator = new MemoryStream();
        /// <summary>
        /// Each buffer is sent whole and then truncated under its own lock, so a concurrent append
        /// waits and cannot slip in between ToArray and SetLength.
        /// </summary>
        public void PostServerEventFlush()
        {
            lock (MeshServerAgentStartAccumulator) { if (MeshServerAgentStartAccumulator.Length > 0) { PostServerEvent(MeshServerState.AGENT_START, MeshServerAgentStartAccumulator.ToArray()); MeshServerAgentStartAccumulator.SetLength(0); } }
            lock (MeshServerAgentStopAccumulator) { if (MeshServerAgentStopAccumulator.Length > 0) { PostServerEvent(MeshServerState.AGENT_STOP, MeshServerAgentStopAccumulator.ToArray()); MeshServerAgentStopAccumulator.SetLength(0); } }
        }
        public void PostServerEvent(MeshServerState ev, byte[] data)
        {
            PostServerEvent(ev, data, 0, (data == null) ? 0 : data.Length);
        }
        /// <summary>
        /// Frame: 4-byte SERVERSTATE type, short 1, short server ID, short state, then the data,
        /// all little-endian through BinaryWriter; a STOPPING event with no data is 10 bytes. It is
        /// sent only when the bus client exists, so earlier events are dropped.
        /// </summary>
        public void PostServerEvent(MeshServerState ev, byte[] data, int off, int len)
        {
            BinaryWriter writer = MeshUtils.GetBinaryWriter();
            writer.Write((int)MeshServerBlastType.SERVERSTATE);
            writer.Write((short)1);
            writer.Write((short)DBCore.ServerId);
            writer.Write((short)ev);
            if (data != null) { writer.Write(data, 0, data.Length); }
            if (messageManager != null)
            {
                messageManager.SendMessage("SwarmAlertBlast", ((MemoryStream)writer.BaseStream).ToArray());
            }
            MeshUtils.RecycleBinaryWriter(writer);
        }

        // Create a debug and event
        public void Debug(SoftwareManager.EventSeverity type, string msg, Exception ex = null)
        {
            // Passes no agent and frame level 3, one more than the full overload's default of 2.
            Debug(type, null, msg, ex, 3);
        }

        // Create a debug and event
        public void Debug(SoftwareManager.EventSeverity type, MeshAgent agent, string msg, Exception ex = null, int traceFrameLevel = 2)
        {   
            // Each message goes to the trace log, the log file, the OnDebugMessage subscribers,
            // every software manager client, and the admin consoles selected below.
            MeshLogger.Trace(msg, type, "", "", ex, traceFrameLevel);
            MeshLogger.LogToFile(msg, type, ex, traceFrameLevel);
            
            if (OnDebugMessage != null) { OnDebugMessage(this, type, agent, msg); }
            if (SoftwareManager.Manager != null) 
            {
                SoftwareManager.Manager.SendEventAll(type, DateTime.UtcNow, msg); 
            }

            lock (consoles)
            {
                foreach (MeshConsole console in consoles.Values)
                {
                    // Only normal consoles, with neither a direct cookie nor a restriction cookie,
                    // that asked for debug events get the text; it is prefixed with ~ and made to
                    // end in CRLF.
                    if ((console.DirectCookie == null) && (console.restrictionCookie == null) && (console.SendDebugEvents))
                    {
                        if (agent != null) { msg = agent.Name + " - " + msg; }
                        if (!msg.EndsWith("\r\n")) { msg += "\r\n"; }
                        console.SendUserAdminResponse("~" + msg);
                    }
                }
            }
        }

        // Accept and handle new TCP clients
        private async void AcceptTcpClients(TcpListener targetListener)
        {
            // Runs until closing is set. Clients are awaited one at a time, and each accepted
            // connection goes to the endpoint receive service on a pool task, so a slow TLS
            // handshake does not hold up the next accept.
            while (!closing)
            {
                TcpClient client = null;
                
                try
                {
                    // Each new IP passes two checks in order, the concurrent connection count and
                    // then the pre-auth rate limiter; a refusal closes the socket without a reply.
                    client = await targetListener.AcceptTcpClientAsync().ConfigureAwait(false);
                    var connectingIp = ((IPEndPoint)client.Client.RemoteEndPoint).Address.ToString();

                    // Ensure this IP can make a connection
                    if (!DoSMitigationServicesAgentPort.ConnectionCountCheckingService.IsConnectionAcceptedFromIp(connectingIp))
                    {
                        client.GetStream().Close();
                        client.Close();
                        continue;
                    }

                    // Ensure this IP is not being rate limited
                    if (!DoSMitigationServicesAgentPort.RateLimitingPreAuthService.IsPreAuthConnectionAcceptedFromIp(connectingIp))
                    {
                        // DecrementConnectionCountForIp is called only on this path, where the IP
                        // has already passed the count check above.
                        DoSMitigationServicesAgentPort.ConnectionCountCheckingService.DecrementConnectionCountForIp(connectingIp);
                        client.GetStream().Close();
                        client.Close();
                        MeshLogger.Trace($"Connection rejected. Client IP: {connectingIp}");
                        continue;
                    }
                }
                catch (Exception ex)
                {
                    MeshLogger.Trace($"AcceptTcpClients failed with {ex}.");
                }

                _ = Task.Run(async () =>
                {
                    await _endpointReceiveService.HandleTlsHandShakeAndReceiveAsync(targetListener, client).ConfigureAwait(false);
                });
            }
        }

        /// <summary>
        /// Same flow as AcceptTcpClients, but for the admin port: it uses the admin DoS services
        /// and the admin receive service, which is not given the listener.
        /// </summary>
        private async void AcceptLocalTcpClients(TcpListener targetListener)
        {
            while (!closing)
            {
                TcpClient client = null;
                
                try
                {
                    client = await targetListener.AcceptTcpClientAsync().ConfigureAwait(false);
                    var connectingIp = ((IPEndPoint)client.Client.RemoteEndPoint).Address.ToString();

                    // Ensure this IP can make a connection
                    if (!DoSMitigationServicesAdminPort.ConnectionCountCheckingService.IsConnectionAcceptedFromIp(connectingIp))
                    {
                        client.GetStream().Close();
                        client.Close();
                        continue;
                    }
                    
                    // Ensure this IP is not being rate limited
                    if (!DoSMitigationServicesAdminPort.RateLimitingPreAuthService.IsPreAuthConnectionAcceptedFromIp(connectingIp))
                    {
                        DoSMitigationServicesAdminPort.ConnectionCountCheckingService.DecrementConnectionCountForIp(connectingIp);
                        client.GetStream().Close();
                        client.Close();
                        MeshLogger.Trace($"Connection rejected. Client IP: {connectingIp}");
                        continue;
                    }
                }
                catch (Exception ex)
                {
                    MeshLogger.Trace($"AcceptLocalTcpClients failed with {ex}.");
                }
                
                _ = Task.Run(async () =>
                {
                    await _adminReceiveService.HandleTlsHandShakeAndReceiveAsync(client).ConfigureAwait(false);
                });
            }
        }

        // Called from MeshAgent when the agent is removed from the agent list
        public void Shutdown(MeshAgent agent)
        {
            try
            {
                // While Close runs, the tables have already been emptied, so nothing is removed
                // here. An agent without NodeIdHex, or one no longer listed, leaves the table
                // unchanged.
                if(closing)
                {
                    return;
                }

                if (agent.NodeIdHex != null)
                {
                    lock (agents)
                    {
                        if ((agents == null) || (agents.ContainsKey(agent.NodeIdHex) == false)) return;
                        agents.Remove(agent.NodeIdHex);
                    }
                }
                SoftwareManager.Manager.SetTracking("ConAgents", agents.Count.ToString());
            }
            catch (Exception ex) { string message = string.Format("Error: Shutdown for agent failed with exception {0}", ex); Debug(SoftwareManager.EventSeverity.Error, message, ex); }
        }

        // Called from MeshConsole when the agent is removed from the agent list
        public void Shutdown(MeshConsole console)
        {
            try
            {
                // Same rule for consoles, which are keyed by console ID hex.
                if (closing || console == null) return;
                if (console.consoleidhex != null)
                {
                    lock (consoles)
                    {
                        if ((consoles.ContainsKey(console.consoleidhex) == false)) return;
                        consoles.Remove(console.consoleidhex);
                    }
                }
                SoftwareManager.Manager.SetTracking("ConConsoles", consoles.Count.ToString());
            }
            catch (Exception ex) { string message = string.Format("Error: Shutdown for console failed with exception {0}", ex); Debug(SoftwareManager.EventSeverity.Error, message, ex); }
        }

        // Called from MeshAmt when the agent is removed from the agent list
        public void Shutdown(MeshAmt amt)
        {
            if (closing || amt == null) return;           
            
            try
            {
                // Connections without DirectConnections are removed from amtnodes by node ID, and
                // from amts by certificate hash when one is set, otherwise by node ID. Direct
                // connections are removed only from amtdirectnodes.
                if (amt.DirectConnections == null)
                {
                    // If this is a connection from a Direct Intel AMT node, remove it.
                    // The AMT connection will be a node id or a machine guid. It depends which while in the process. Both are available so try both.
                    if (amt.NodeIdHex != null)
                    {
                        lock (amtnodes)
                        {
                            if (amtnodes.ContainsKey(amt.NodeIdHex)) { amtnodes.Remove(amt.NodeIdHex); }
                        }
                    }
                    lock (amts)
                    {
                        if (amt.AmtCertHashHex != null) {
                            if (amts.ContainsKey(amt.AmtCertHashHex) == false) return;
                            amts.Remove(amt.AmtCertHashHex);
                        } else if (amt.NodeIdHex != null) {
                            if (this.amts.ContainsKey(amt.NodeIdHex) == false) return;
                            amts.Remove(amt.NodeIdHex);
                        }
                    }
                    SoftwareManager.Manager.SetTracking("ConIntelAmt", amts.Count.ToString());
                }
                else 
                { // Cleanup direct node
                    if (amt.NodeIdHex != null)
                    {
                        lock (amtdirectnodes)
                        {
                            if (amtdirectnodes.ContainsKey(amt.NodeIdHex)) { amtdirectnodes.Remove(amt.NodeIdHex); }
                        }
                    }
                }
            }
            catch (Exception ex) { string message = string.Format("Error: Shutdown for AMT failed with exception {0}", ex); Debug(SoftwareManager.EventSeverity.Error, message, ex); }
        }
        
        // Close all connections and shutdown the server.
        public void Close(bool critical)
        {        
            // Shutdown management connections
            String msg = string.Format("Message: Stopping server. Critical = {0}.", critical);
            Debug(critical? SoftwareManager.EventSeverity.Error : SoftwareManager.EventSeverity.Information, msg);
            
            // closing is set before any teardown, so the accept loops, the maintenance thread and
            // the Shutdown callbacks stop touching the tables emptied below.
            closing = true;

            _emaAuditLogger.StopBatchLoggingTimer();

            // Stop the rate limiting services (not made when the constructor returned early)
            DoSMitigationServicesAgentPort?.RateLimitingPreAuthService.StopCleanupTimer();
            DoSMitigationServicesAgentPort?.RateLimitingPostAuthService.StopCleanupTimer();

            DoSMitigationServicesAdminPort?.RateLimitingPreAuthService.StopCleanupTimer();
            DoSMitigationServicesAdminPort?.RateLimitingPostAuthService.StopCleanupTimer();

            // Timers and clock sync stop before the database logging and the connection shutdown
            // below.
            DisposeSwarmTimers();
            
            // A critical stop skips this database write and the link cleanup further down.
            if (!critical && database != null) { MeshServersCommon.MeshDatabase.LogServerEvent(MeshServersCommon.MeshDatabase.LogEventSource.SwarmServer, Guid.Empty, MeshServersCommon.MeshDatabase.LogEventAction.Stopping, 0, null, null, null, DBCore.ServerId.ToString(), "SWARM ID", MeshServersCommon.MeshDatabase.LogResourceType.SERVERID); }
            // STOPPING is posted while the message manager is still running; it is stopped further
            // down.
            PostServerEvent(MeshServerState.STOPPING, null);            
           
            // Close listening ports
            if (listener != null) { listener.Stop(); }            
            if (listener6 != null) { listener6.Stop(); }
            if (localListener != null) { localListener.Stop(); }
            if (localListener6 != null) { localListener6.Stop(); }
            if (udpClient != null) { udpClient.Close(); }

            // Each table is copied and cleared under its lock, then each entry is shut down
            // outside the lock; since closing is set, any Shutdown callback into this class
            // returns early.
            ArrayList agents;
            lock (this.agents)
            {
                agents = new ArrayList(this.agents.Values);
                this.agents.Clear();
            }
            SoftwareManager.Manager.SetTracking("ConAgents", this.agents.Count.ToString());
            foreach (MeshAgent agent in agents) { agent.Shutdown(MeshTcpTunnelStream.TcpDisconnectCodes.ForcedDisconnection, critical); }
            
            ArrayList consoles;
            lock (this.consoles)
            {
                consoles = new ArrayList(this.consoles.Values);
                this.consoles.Clear();
            }
            SoftwareManager.Manager.SetTracking("ConConsoles", this.agents.Count.ToString());
            foreach (MeshConsole console in consoles) { console.Shutdown(MeshTcpTunnelStream.TcpDisconnectCodes.ForcedDisconnection); }

            ArrayList amt;
            lock (this.amts)
            {
                amt = new ArrayList(this.amts.Values);
                this.amts.Clear();
            }
            SoftwareManager.Manager.SetTracking("ConIntelAmt", this.amts.Count.ToString());
            foreach (MeshAmt r in amt) { r.Shutdown(MeshTcpTunnelStream.TcpDisconnectCodes.ForcedDisconnection, critical); }
            
            // Reset the connection count and connection state count for all node this server was managing
            if (!critical && database != null)
            {
                // A non-critical stop removes this server's peer and AMT links, as the constructor
                // does at startup.
                database.ClearAllPeerLinks(DBCore.ServerId);
                database.WipeAmtLinks(DBCore.ServerId);
            }

            // Close messaging
            if (messageManager != null) { messageManager.Stop(); }

            // Cleanup
            if (listener != null) { listener.Stop(); listener = null; }
            if (listener6 != null) { listener6.Stop(); listener6 = null; }
            if (localListener != null) { localListener.Stop(); localListener = null; }
            if (localListener6 != null) { localListener6.Stop(); localListener6 = null; }
            if (udpClient != null) { udpClient.Close(); udpClient = null; }

            // Close all database connections
            DBCore.CloseAllDbConnections();

            // Wipe all connections
            if (!critical)
            {
                // A further static peer link wipe, again only on a non-critical stop.
                MeshDatabase.ClearAllPeerLinksStatic(DBCore.ServerId);
            }

            // Finish tracing.
            if (DBCore.LogDbTraceCounterIsTracing) { DBCore.LogDbTraceCounterSave("SwarmServer", true); }
            if (SoftwareManager.Manager != null) { SoftwareManager.Manager.OnConsoleCommand -= new SoftwareManager.OnConsoleCommandhandler(manager_OnConsoleCommand); }
            // Clearing Server turns DatabaseCriticalError into a no-op from here on.
            Server = null;
            if (critical) { MeshLogger.Log(MeshLogger.Message.ServerFault, null); }
            else { MeshLogger.Log(MeshLogger.Message.ServerStop, null); }
        }

        /// <summary>
        /// DisposeSwarmTiemrs in this application
        /// </summary>
        private void DisposeSwarmTimers()
        {
            // Each timer is disposed and nulled, so a second call does nothing; the agent update
            // handler is unhooked before that timer is disposed.
            if (timer_update != null) { timer_update.Dispose(); timer_update = null; }
            if (timer_stats != null) { timer_stats.Dispose(); timer_stats = null; }
            if (timer_send_stats != null) { timer_send_stats.Dispose(); timer_send_stats = null; }
            if (_timerAgentUpdate != null) { _timerAgentUpdate.Elapsed -= TimerUpdateAgent; _timerAgentUpdate.Dispose(); _timerAgentUpdate = null; }
            if (_amtClockSync != null) { _amtClockSync.StopBatchSyncClocks(); }
        }

        // Called from MeshAgent when an agent first connects
        public void AgentUpdate(MeshAgent agent)
        {            
            // Runs the same check as CheckAgentUpdateState for a newly connected agent.
            CheckAgentUpdateState(agent);            
        }

        // Called periodically or when an agent version check is changed, check agent update states.
        public void CheckAllAgentUpdateState()
        {
            // The values are copied into a list before the loop, so the checks run on a snapshot.
            ArrayList agentsList = new ArrayList(agents.Values);
            foreach (MeshAgent agent in agentsList) { CheckAgentUpdateState(agent); }
        }

        // Called when MeshCentral2.exe update it setup or a node is connecting, this function checks if an agent needs to update
        public void CheckAgentUpdateState(MeshAgent agent)
        {
            // If there is no agent store or no agent, do nothing.
            if ((agentVersionControl == null) || (agent == null) || (agent.AgentUpdateAction != MeshAgent.UpdateAction.None)) return;

            // Check if version upgrade is disabled
            if (ServerSettings.EnableAgentAutoUpdate != true)
            {
                // With auto update switched off, an agent is left at None.
                agent.AgentUpdateAction = MeshAgent.UpdateAction.None;
                return;
            }

            // Check if the agent needs to update, if so, get the update binary.
            byte[] agentUpdateBin = null;
            // CheckAgentUpdate decides outside the lock, and only its result is applied under the
            // agentVersionControl lock. An agent whose action was already set returned above, so a
            // download in progress is never restarted.
            MeshAgent.UpdateAction action = agentVersionControl.CheckAgentUpdate(agent.NodeInfo, out agentUpdateBin);
            lock (agentVersionControl)
            {
                if (action == MeshAgent.UpdateAction.PendingDownload)
                {
                    agent.AgentUpdateAction = MeshAgent.UpdateAction.PendingDownload;
                    // A PendingDownload starts now (zero minutes added), with the file pointer at
                    // 0 and the length of the whole binary, e.g. a 500000-byte binary gives
                    // AgentFileLen 500000.
                    agent.AgentUpdateActionStart = DateTime.UtcNow.AddMinutes(0);
                    agent.AgentUpdateBin = agentUpdateBin;
                    agent.AgentFilePtr = 0;
                    agent.AgentFileLen = agentUpdateBin.Length;
                    return;
                }
                else { agent.AgentUpdateAction = MeshAgent.UpdateAction.None; }
            }
        }

        // Reset the cache afer a fixed amount of time with no update (1 hour). This is used to update the agents when a new version comes out without restarting the server.
        DateTime timerLastDbUpdate = DateTime.MinValue;
        /// <summary>
        /// Reloads the agent store, then rechecks every connected agent; TimerUpdateAgent calls it
        /// hourly, and so does the RESETAGENTSTORE command.
        /// </summary>
        public void ResetAgentStore()
        {
            agentVersionControl.UpdateAgentStore();
            CheckAllAgentUpdateState();
        }

        /// <summary>
        /// Six 0xFF bytes that open each Wake-on-LAN magic packet.
        /// </summary>
        static byte[] magicheader = new byte[] { 255, 255, 255, 255, 255, 255 };
        /// <summary>
        /// Reads the node's stored interface list and sends a Wake-on-LAN packet for each usable
        /// interface. Nothing is sent when the UDP client is missing, the node block is absent, or
        /// it lists no interfaces; errors are logged.
        /// </summary>
        public void WanWakeComputer(byte[] nodeId)
        {
            if (udpClient == null) return;
            try
            {
                byte[] nodeInfoBin = database.GetNodeBlock(nodeId);
                if (nodeInfoBin == null) return;

                NodeInfoBlock nodeInfo = NodeInfoBlock.Unserialize(nodeInfoBin);
                if (nodeInfo == null || nodeInfo.LocalInterfaces == null || nodeInfo.LocalInterfaces.Length == 0) return;
                BinaryWriter writer = MeshUtils.GetBinaryWriter();
                foreach (LocalInterfaceStruct nic in nodeInfo.LocalInterfaces)
                {
                    // An interface is used only if it has a 6-byte MAC and an IPv4 address that
                    // IsAddressPrivate does not flag; failing any test skips it.
                    if ((nic.Mac == null) || (nic.Mac.Length != 6) || (nic.Address == null) || (nic.Address.AddressFamily != AddressFamily.InterNetwork) || IsAddressPrivate(nic.Address)) continue;
                    writer.Write(magicheader, 0, magicheader.Length);
                    // The packet is the 6-byte header followed by the MAC 16 times: 6 + 16 × 6 =
                    // 102 bytes.
                    for (int i = 0; i < 16; i++)
                    {
                        writer.Write(nic.Mac, 0, nic.Mac.Length);
                    }
                    byte[] magicPacket = ((MemoryStream)writer.BaseStream).ToArray();
                    // Each packet goes twice to the interface's own address on port 5; the stream
                    // is emptied before the next interface.
                    udpClient.Send(magicPacket, magicPacket.Length, new IPEndPoint(nic.Address, 5));
                    udpClient.Send(magicPacket, magicPacket.Length, new IPEndPoint(nic.Address, 5));
                    ((MemoryStream)writer.BaseStream).SetLength(0);
                }
                MeshUtils.RecycleBinaryWriter(writer);
            }
            catch (Exception exception) { string message = "Error:Error building Wake-on-LAN packet."; Debug(SoftwareManager.EventSeverity.Error, message, exception); }
        }

        /// <summary>
        /// Prefix test on the address text: any address written 10.x.x.x, 172.16.x.x or 192.168.x.x
        /// counts as private, and every other address does not.
        /// </summary>
        private bool IsAddressPrivate(IPAddress addr)
        {
            string addrstr = addr.ToString();
            if (addrstr.StartsWith("10.")) { return true; }
            if (addrstr.StartsWith("172.16.")) { return true; }
            if (addrstr.StartsWith("192.168.")) { return true; }
            return false;
        }

        // Start a message over a server hop. This will route a message to a specific agent at a specific port located ANYWHERE in the mesh system.
        public bool SendHopMessage(byte[] target, ushort targetport, byte[] message, int flags, X509Certificate2 targetcert, byte[] cookie = null) { return SendHopMessageWithSource(target, targetport, null, 0, message, flags, targetcert, cookie); }
        /// <summary>
        /// Builds a relay frame and writes it to the target agent only if that agent is connected
        /// here, returning true. A target that is unknown or not 32 bytes long, or an empty
        /// message, returns false, and nothing is sent.
        /// </summary>
        public bool SendHopMessageWithSource(byte[] target, ushort targetport, byte[] source, ushort sourceport, byte[] message, int flags, X509Certificate2 targetcert, byte[] cookie)
        {
            // Make sure's it all correct
            if ((target == null) || (target.Length != 32) || (message == null) || (message.Length == 0)) return false;
            // Disable encrypted for now
            BinaryWriter writer = MeshUtils.GetBinaryWriter();
            // Flag bits 4 and 256 are cleared and bit 2 is set, e.g. flags 260 become 260 − 4 −
            // 256 = 0, then 2.
            if ((flags & 4) != 0) { flags -= 4; }
            if ((flags & 256) != 0) { flags -= 256; }
            flags |= 2;
            DateTime dt = DateTime.UtcNow;
            dt = dt.AddYears(-1969);
            // Ticks are 100 ns units, so dividing by 10,000,000 gives whole seconds; moving the
            // date back 1969 years first keeps the count small enough for the 4-byte int field.
            long signaturetime = dt.Ticks / 10000000;
            ((MemoryStream)writer.BaseStream).SetLength(0);
            // The header is 2 + 2 + 32 + 32 + 4 + 4 + 4 + 2 + 2 = 84 bytes, so a 16-byte message
            // gives a total of 100.
            int PacketLength = 84 + message.Length;
            writer.Write(BitConverter.GetBytes(IPAddress.HostToNetworkOrder((short)ProtocolBlocks.MESSAGERELAY)), 0, 2);
            writer.Write(BitConverter.GetBytes(IPAddress.HostToNetworkOrder((short)PacketLength)), 0, 2);
            writer.Write(target, 0, 32);
            // Without a source, the server's own key hash is written.
            if (source == null) { writer.Write(serverNodeId, 0, 32); } else { writer.Write(source, 0, 32); }
            writer.Write(BitConverter.GetBytes(IPAddress.HostToNetworkOrder(flags)), 0, 4);
            // Pre-increment, so every frame gets a new hop counter value.
            writer.Write(BitConverter.GetBytes(IPAddress.HostToNetworkOrder(++HopCounter)), 0, 4);
            writer.Write(BitConverter.GetBytes(IPAddress.HostToNetworkOrder((int)signaturetime)), 0, 4);
            writer.Write(BitConverter.GetBytes(IPAddress.HostToNetworkOrder((short)targetport)), 0, 2);
            writer.Write(BitConverter.GetBytes(IPAddress.HostToNetworkOrder((short)sourceport)), 0, 2);
            writer.Write(message, 0, message.Length);

            // Delivery is local only: the target is looked up by ID hex in the agents table.
            MeshAgent ema = (MeshAgent)agents[MeshUtils.BytesToHex(target)];
            if (ema != null)
            {
                // Here, we have found the targeted agent, send it.                
                ema.Write(writer);
                return true;
            }
            return false;
        }

        // Critical errors from database
        public static void DatabaseCriticalError(object sender, EventArgs arg)
        {
            // The constructor registers this with DBCore. While an instance is published, it
            // raises OnFatalError with null event args.
            if (CentralServer.Server != null)
            {
                if (CentralServer.Server.OnFatalError != null) { CentralServer.Server.OnFatalError(CentralServer.Server, null); }
            }
        }

        // Build a WMI "query all" command and send over a hop to a specific agent
        public void SendWmiQueryToNode(byte[] node, byte[] source, int requestid, int skipcount, string initString, string actionname, string methodname = null, Hashtable arguments = null)
        {
            // Encodes the optional arguments first, then the GETSTATE frame with sub-command 0xF,
            // skip count, request ID, and null-terminated init string, action name and optional
            // method name. The frame is relayed to the node with ports 0 and flags 0, and one
            // writer serves both passes.
            BinaryWriter writer = MeshUtils.GetBinaryWriter();
            byte[] argumentsdata = null;

            // Arguments may be nulll
            if (arguments != null)
            {
                // Each argument is a length-prefixed, null-terminated key followed by its value:
                // strings as length-prefixed, null-terminated UTF-8, ints as length 4 plus 4
                // bytes, bools as a single byte with no length. A value of any other type is
                // skipped, key included.
                foreach (string key in arguments.Keys)
                {
                    object obj = arguments[key];
                    byte[] keyraw = UTF8Encoding.UTF8.GetBytes(key);
                    if (obj.GetType() == typeof(string))
                    {
                        writer.Write(IPAddress.HostToNetworkOrder((short)(keyraw.Length + 1)));
                        writer.Write(keyraw);
                        writer.Write((byte)0); // null terminator
                        byte[] objraw = UTF8Encoding.UTF8.GetBytes((string)obj);
                        writer.Write(IPAddress.HostToNetworkOrder((short)(objraw.Length + 1)));
                        writer.Write(objraw);
                        writer.Write((byte)0); // null terminator                        
                    }
                    else if (obj.GetType() == typeof(int))
                    {
                        writer.Write(IPAddress.HostToNetworkOrder((short)(keyraw.Length + 1)));
                        writer.Write(keyraw);
                        writer.Write((byte)0); // null terminator
                        writer.Write(IPAddress.HostToNetworkOrder((short)4));
                        writer.Write(IPAddress.HostToNetworkOrder((int)obj));
                    }
                    else if (obj.GetType() == typeof(bool))
                    {
                        writer.Write(IPAddress.HostToNetworkOrder((short)(keyraw.Length + 1)));
                        writer.Write(keyraw);
                        writer.Write((byte)0); // null terminator
                        if ((bool)obj) { writer.Write((byte)1); } else { writer.Write((byte)0); }
                    }
                }
                // argumentsdata holds only the encoded arguments; the stream is then emptied and
                // reused for the frame.
                argumentsdata = ((MemoryStream)writer.BaseStream).ToArray();
            }

            // Compute the size of the packet
            ((MemoryStream)writer.BaseStream).SetLength(0);
            // Size is the 16-byte fixed part (command, length, sub-command, skip count, request
            // ID) plus 3 bytes per string for its length and terminator. A 10-character init
            // string and a 20-character action give 19 + 10 + 3 + 20 = 52; a method name adds 3
            // plus its length, and the argument bytes are added too.
            int PacketSize = 19 + initString.Length + 3 + actionname.Length;
            if (methodname != null) PacketSize += 3 + methodname.Length;
            if (argumentsdata != null) PacketSize += argumentsdata.Length;
            // Put the WMI command together
            byte[] initStringRaw = UTF8Encoding.UTF8.GetBytes(initString);
            byte[] actionnameRaw = UTF8Encoding.UTF8.GetBytes(actionname);
            // Every field goes through HostToNetworkOrder, and DeserializeWmiResponse decodes the
            // matching reply with the same byte order.
            writer.Write(IPAddress.HostToNetworkOrder((short)ProtocolBlocks.GETSTATE));
            writer.Write(IPAddress.HostToNetworkOrder((short)PacketSize));
            writer.Write(IPAddress.HostToNetworkOrder((int)0xF)); // GETWMIDBVAL:
            writer.Write(IPAddress.HostToNetworkOrder(skipcount));
            writer.Write(IPAddress.HostToNetworkOrder(requestid));
            writer.Write(IPAddress.HostToNetworkOrder((short)(initStringRaw.Length + 1)));
            writer.Write(initStringRaw);
            writer.Write((byte)0); // null terminator
            writer.Write(IPAddress.HostToNetworkOrder((short)(actionnameRaw.Length + 1)));
            writer.Write(actionnameRaw);
            writer.Write((byte)0); // null terminator
            if (methodname != null)
            {
                byte[] methodnameRaw = UTF8Encoding.UTF8.GetBytes(methodname);
                writer.Write(IPAddress.HostToNetworkOrder((short)(methodnameRaw.Length + 1)));
                writer.Write(methodnameRaw);
                writer.Write((byte)0); // null terminator
            }
            if (argumentsdata != null) writer.Write(argumentsdata);
            // Delivery happens only if the node is connected here, and the result of
            // SendHopMessageWithSource is not passed back.
            SendHopMessageWithSource(node, 0, source, 0, ((MemoryStream)writer.BaseStream).ToArray(), 0, null, null);
            MeshUtils.RecycleBinaryWriter(writer);
        }

        /// <summary>
        /// Pass counter advanced by the maintenance loop, with its previous value in the next
        /// field; agents' PongCounter values are compared against both.
        /// </summary>
        public int timepongcounter = 0;
        public int oldtimepongcounter = 0;
        public MemoryStream timepongmem = new MemoryStream();
        /// <summary>Agent Timer management</summary>
        #region Timer Management
        private bool timerUpdateActive = false;
        /// <summary>
        /// Lock and flag used only by timer_update_Elapsed, to skip a tick while the previous one
        /// is still running.
        /// </summary>
        private object timerUpdateLock = new object();
        #endregion
    }
}
