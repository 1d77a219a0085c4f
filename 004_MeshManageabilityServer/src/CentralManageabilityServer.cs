using System;
using System.Collections;
using System.IO;
using System.Net;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using MeshInterface;
using MeshManageabilityServer.code;
using MeshManageabilityServer.code.AmtSetup;
using MeshManageabilityServer.code.RedirectionSessionManager;
using MeshServersCommon;
using MeshServersCommon.code;
using MeshServersCommon.code.BlastMessage;
using MeshServersCommon.code.DB.Repositories;
using MeshServersCommon.code.DoSMitigation;
using MeshServersCommon.code.FileManagement;
using MeshServersCommon.code.Logging;
using MeshServersCommon.code.Manageability.AMT.Model;
using MeshServersCommon.code.Manageability.AMT.Repositories;
using MeshServersCommon.code.MiniRouter;
using MeshServersCommon.code.ServerSettings;
using MeshServersCommon.code.TcpStack;
using MeshManageabilityServer.code.WsMan;
using Intel.Manageability.WSManagement;
using ManageabilityStack;
using MeshServersCommon.Manageability.AMT.Provision;
using ManageabilityStack.code.AmtRedirect;
using static MeshServersCommon.SoftwareManager;

namespace MeshManageabilityServer
{
    /// <summary>
    /// The manageability server that the main window starts. It loads the settings and the TLS
    /// certificates, joins the message bus, runs Intel AMT setup in a fixed number of slots, opens
    /// mini routers to endpoints through the swarm servers and serves storage redirection sessions.
    /// </summary>
    public sealed class CentralManageabilityServer : ICentralManageabilityServer, IDisposable
    {
        /// <summary>
        /// Number of setups that run at the same time; the main window shows one task row for each.
        /// </summary>
        public const int maxSlots = 10;

        // Port the agents listen on for relayed messages, as used for the soft disabled state flow.
        private const int AgentPort = 16990;
        private const int SetupTimerPeriodInMilliseconds = 30000;
        private const int AgentRequestSendWaitInMilliseconds = 5000;
        private const int AgentAnswerWaitInMilliseconds = 60000;
        // Sub command of the AMTPROVISIONING block that asks the agent to stop remote configuration.
        private const short StopRemoteConfigurationSubcommand = 5;
        // A POWERACTION blast: type (4), power command (2), user id (16) and endpoint id (32).
        private const int PowerActionBlastLength = 54;

        // Shared with the routers, the swarm connections and the settings file.
        public static MainForm MainForm = null;
        public static CentralManageabilityServer Server = null;
        public static bool autoShowTraffic = false;
        public static bool autoHideTraffic = false;
        public static X509Certificate2 mtlsCertificate = null;
        public static X509Certificate2 rootCertificate = null;
        public static byte[] CRL = null;
        public static ICertificateOperations certOperation = new CertificateOperations(null, null);
        public static IEmaSettings meshSettings = new MeshSettings();
        public static string mgmtyCommonName = EmaServerComponentType.CertificateName[EmaServerComponentType.Type.Manageability] + Environment.MachineName;

        // Events
        public delegate void DebugHandler(CentralManageabilityServer sender, int slot, EventSeverity type, string message);
        public static event DebugHandler OnDebugMessage;
        public event EventHandler OnFatalError;
        public delegate void SignalHandler(CentralManageabilityServer sender, int signal);
        public event SignalHandler OnSignal;

        // Settings
        public Settings settings;
        public ManageabilityServerSettings ServerSettings { get; set; }
        public SecuritySettings SecuritySettings = null;
        public MessageManager MessageManager = null;

        // Options of the main window
        public bool DisableDirectRouting = false;
        public bool DisableMeshRouting = false;
        public bool DisableMeshOOBRouting = false;
        public bool DisablePhase1 = false;
        public bool DisablePhase2 = false;
        public bool DisableAgentPush = false;
        public bool DisableCiraSetup = false;
        public bool DisableKvmSetup = false;
        public bool LogRouterMessages = false;
        public bool AutomaticActions = true;
        public bool SkipNextActionHoldTime = false;
        public int ActionHoldTimeDelayMinutes = 5;

        private readonly string managerAccount;
        private readonly Thread[] slots = new Thread[maxSlots];
        private readonly AmtSetupRecord[] slotRecords = new AmtSetupRecord[maxSlots];
        private readonly IEndpointRepository endpointRepository = new EndpointRepository();
        private readonly IEndpointAmtSetupRepository endpointAmtSetupRepository = new EndpointAmtSetupRepository();
        private readonly ITimeProvider timeProvider = new TimeProvider();
        private readonly IEmaAuditLogger emaAuditLogger = new EmaAuditLogger();
        private Timer setupTimer = null;
        private RedirectionSessionManager redirectionSessionManager = null;
        private bool closing = false;

        public CentralManageabilityServer(DebugHandler debugHandler, string manageraccount)
        {
            Server = this;
            managerAccount = manageraccount;
            // The handler is static, so one left from a server the main window dropped is not
            // added twice.
            if (debugHandler != null) { OnDebugMessage -= debugHandler; OnDebugMessage += debugHandler; }
            DBCore.SetDbCriticalFail(DatabaseCriticalError);
        }

        /// <summary>
        /// Startup order follows the other servers: CRL and settings certificate, server
        /// settings, certificates, message bus, then the setup timer and redirection.
        /// </summary>
        public void Start()
        {
            CRL = MeshServersCommon.MeshDatabase.GetCrl();
            if (certOperation.IsRevoked(CRL, meshSettings.GetSettingsCertificate())) throw new Exception("Settings Certificate is revoked");

            ServicePointManager.SecurityProtocol = MeshUtils.GetSupportedSecurityProtocolType(false);

            SoftwareManager.SetupManager("MeshManageabilityServer", managerAccount, false);
            SoftwareManager.Manager.OnConsoleCommand += new OnConsoleCommandhandler(manager_OnConsoleCommand);

            ServerSettings = new ManageabilityServerSettings();
            ServerSettings.GetServerSettingsAsync().Wait();
            SecuritySettings = new SecuritySettings();
            SecuritySettings.GetServerSettingsAsync().Wait();
            MeshUtils.LogFilePath = new DirectoryInfo(ServerSettings.LogFilePath).FullName;
            if (ServerSettings.MaxDbConnections.GetValueOrDefault() > 0) DBCore.DbMaxConnectionCount = ServerSettings.MaxDbConnections.Value;
            if (ServerSettings.RoutingKey == null) { ServerSettings.RoutingKey = MeshSettings.CreateAesGcmKey(); }

            // Also sets mtlsCertificate and rootCertificate.
            settings = SettingsFile.ParseSettings();
            // Setup cannot run without the TLS root; the main window reports it and drops the server.
            if (settings.amtsetup_tlsrootcert == null) return;

            emaAuditLogger.StartBatchLoggingTimer();
            InitializeMessageManagerAsync();
            StartRedirection();

            setupTimer = new Timer(setupTimer_Elapsed, null, SetupTimerPeriodInMilliseconds, SetupTimerPeriodInMilliseconds);

            MeshServersCommon.MeshDatabase.LogServerEvent(MeshServersCommon.MeshDatabase.LogEventSource.ManageabilityServer, Guid.Empty, MeshServersCommon.MeshDatabase.LogEventAction.Starting, 0, null, null, null, DBCore.ServerId.ToString(), "MANAGEABILITY ID", MeshServersCommon.MeshDatabase.LogResourceType.SERVERID);
            MeshLogger.Log(MeshLogger.Message.ServerStart, "Manageability Server started.");
        }

        private async void InitializeMessageManagerAsync()
        {
            MtlsSettings messageManagerTlsSettings = new MtlsSettings(EmaServerComponentType.Type.Manageability);
            await messageManagerTlsSettings.GetSettings(false);

            if (!messageManagerTlsSettings.MessagePorts.TryGetValue(EmaServerComponentType.Type.Manageability, out ushort port)) port = 0;

            MessageManager = new MessageManager(
                EmaServerComponentType.Type.Manageability,
                new Action<string, byte[]>(MessageManager_ReceivedMessage),
                messageManagerTlsSettings.TargetServerComponentsIps,
                messageManagerTlsSettings.MessagePorts,
                rootCertificate,
                mtlsCertificate,
                CRL,
                messageManagerTlsSettings.TcpConnRetrySeconds,
                messageManagerTlsSettings.TcpConnIdleSeconds,
                new TcpTlsGen(),
                new DoSMitigationServices(timeProvider, emaAuditLogger, SecuritySettings, MeshServersCommon.MeshDatabase.LogEventSource.ManageabilityServer, MeshServersCommon.MeshDatabase.LogEventResourceName.Blast, port));
            MessageManager.Start();

            if (MessageManager.GetStatus() == MessageManager.StatusCodes.Error) Debug(0, EventSeverity.Warning, "Warning:Unable to setup message manager correctly", null);
        }

        /// <summary>
        /// Storage redirection sessions reach the endpoints through mini routers built from the
        /// same routing key, swarm servers and certificates as the server's own routers.
        /// </summary>
        private void StartRedirection()
        {
            Hashtable swarmServers = new Hashtable();
            foreach (LoadBalanceSetting swarm in ServerSettings.SwarmServer)
            {
                IPEndPoint ep = ServerSettings.GetSwarmServer(swarm.ServerID);
                if (ep != null) swarmServers[(ushort)swarm.ServerID] = ep;
            }

            IEmaUtils emaUtils = new EmaUtils();
            IFileSystemUtils fileSystemUtils = new FileSystemUtils();
            var redirectionSettings = new RedirectionSessionManager.RedirectionSettings
            {
                MaxUsbrSlotCountPerTenant = ServerSettings.MaxUsbrSlotCountPerTenant.GetValueOrDefault(),
                MaxUsbrIdleTimeInMinutes = ServerSettings.MaxUsbrIdleTimeInMinutes.GetValueOrDefault(),
                UsbrRedirectionManagerLoopIntervalInSeconds = ServerSettings.UsbrRedirectionManagerLoopIntervalInSeconds.GetValueOrDefault(),
                UsbrRedirectionThrottlingRateInMilliseconds = ServerSettings.UsbrRedirectionThrottlingRateInMilliseconds.GetValueOrDefault(),
                UsbrImagesRootDirectory = ServerSettings.UsbrImagesRootDirectory,
                UsbrEmptyIsoPath = Path.Combine(System.Windows.Forms.Application.StartupPath, "empty.iso")
            };
            var repositories = new RedirectionSessionManager.RedirectionRepositories
            {
                EndpointRepository = endpointRepository,
                UserRepository = new UserRepository(),
                MiniRouterFactory = new MiniRouterFactory(ServerSettings.RoutingKey, swarmServers, mtlsCertificate, rootCertificate, CRL),
                UsbrSessionRepository = new UsbrSessionRepository(),
                UsbrImageRepository = new UsbrImageRepository(),
                EmaUtils = emaUtils,
                TimeProvider = timeProvider,
                FileSystemUtils = fileSystemUtils
            };
            var redirectionSession = new RedirectionSession(emaUtils, fileSystemUtils, new AmtDataRepository(), new AmtImrSdk(), rootCertificate, mtlsCertificate, CRL, redirectionSettings.UsbrRedirectionThrottlingRateInMilliseconds);
            redirectionSessionManager = new RedirectionSessionManager(redirectionSettings, redirectionSession, repositories);

            try
            {
                RedirSessionStatus status = redirectionSessionManager.Init().Result;
                if (status != RedirSessionStatus.Ok) Debug(0, EventSeverity.Warning, "Warning:Storage redirection not available, " + status + ".", null);
            }
            catch (Exception ex)
            {
                Debug(0, EventSeverity.Warning, "Warning:Storage redirection not available.", ex);
            }
        }

        private void MessageManager_ReceivedMessage(string label, byte[] message)
        {
            if ((message == null) || String.IsNullOrEmpty(label)) return;
            try
            {
                switch (label)
                {
                    case MessageLabels.ManageabilityServerSignal:
                    case MessageLabels.CRLSyncSignal:
                        {
                            // 1 restarts, 2 stops and 3 exits, as the main window reads them.
                            object data = MessageManager.ConvertToObject(message);
                            if ((OnSignal != null) && (data is int)) OnSignal(this, (int)data);
                            break;
                        }
                    case MessageLabels.SwarmAlertBlastGroup:
                        {
                            if (message.Length < 8) return;
                            MeshServerBlastType blastType = (MeshServerBlastType)BitConverter.ToInt32(message, 0);
                            if (blastType == MeshServerBlastType.TEST)
                            {
                                Debug(0, EventSeverity.Information, "Message:Received test blast " + BitConverter.ToInt32(message, 0) + " from " + BitConverter.ToInt32(message, 4) + ".", null);
                            }
                            else if ((blastType == MeshServerBlastType.POWERACTION) && (message.Length >= PowerActionBlastLength))
                            {
                                // The API writes the power command in network order, then the user id and the endpoint id.
                                MeshPowerCommands command = (MeshPowerCommands)IPAddress.NetworkToHostOrder(BitConverter.ToInt16(message, 4));
                                byte[] userid = new byte[16];
                                Array.Copy(message, 6, userid, 0, 16);
                                byte[] nodeid = new byte[32];
                                Array.Copy(message, 22, nodeid, 0, 32);
                                new Thread(() => PowerAction(nodeid, command, new Guid(userid))).Start();
                            }
                            break;
                        }
                    case MessageLabels.UsbrStart:
                        {
                            UsbrStartData start = UsbrStartData.HandleReceivedStartUsbrMessage(message);
                            RedirSessionStatus status = redirectionSessionManager.StartSession(start.UsbrSessionId, start.EndpointId, start.UserId, (AmtImrSdkTypes.SetOption)start.StartMode, start.UsbrImageIsoId, start.UsbrImageImgId).Result;
                            Debug(0, EventSeverity.Information, "Message:Storage redirection start " + start.UsbrSessionId + ", " + status + ".", null);
                            break;
                        }
                    case MessageLabels.UsbrStop:
                        {
                            UsbrStopData stop = UsbrStopData.HandleReceivedStopUsbrMessage(message);
                            RedirSessionStatus status = redirectionSessionManager.StopSession(stop.UsbrSessionId, stop.UserId).Result;
                            Debug(0, EventSeverity.Information, "Message:Storage redirection stop " + stop.UsbrSessionId + ", " + status + ".", null);
                            break;
                        }
                    default:
                        MeshLogger.Trace("Message label " + label + " not supported.", EventSeverity.Warning);
                        break;
                }
            }
            catch (Exception ex) { Debug(0, EventSeverity.Error, "Error:Message " + label + " failed.", ex); }
        }

        private void manager_OnConsoleCommand(SoftwareManager sender, pServer stream, string command)
        {
            if (stream == null) return;
            try
            {
                string[] cmdparts = command.Split(' ');
                cmdparts[0] = cmdparts[0].ToLower();
                if (HandleCommonCommands(stream, cmdparts)) return;
                switch (cmdparts[0])
                {
                    case "":
                    case "help":
                        stream.Console("HELP: Valid commands are HELP, " + HandledCommonCommands + ", SLOTS, SETUP, RESTART\r\n");
                        break;
                    case "slots":
                        for (int i = 0; i < maxSlots; i++) { stream.Console(String.Format("{0,2} : {1}\r\n", i + 1, (slots[i] == null) ? "Idle" : "Busy")); }
                        break;
                    case "setup":
                        SkipNextActionHoldTime = true;
                        AttemptSetup();
                        stream.Console("SETUP: Done\r\n");
                        break;
                    case "restart":
                        if (OnSignal != null) { stream.Console("Restarting...\r\n"); OnSignal(this, 1); }
                        break;
                    default:
                        stream.Console("Unknown command \"" + cmdparts[0] + "\", type \"help\" for possible commands.\r\n");
                        break;
                }
            }
            catch (Exception ex) { stream.Console(ex + "\r\n"); }
        }

        private void setupTimer_Elapsed(object state)
        {
            if (AutomaticActions) AttemptSetup();
        }

        /// <summary>
        /// Fills each free slot with the next endpoint waiting for its second setup phase. The hold
        /// time keeps an endpoint that was just tried from being picked again at once;
        /// SkipNextActionHoldTime lifts it for one pass.
        /// </summary>
        public void AttemptSetup()
        {
            if (closing || (settings.amtsetup_tlsrootcert == null)) return;
            int holdTime = SkipNextActionHoldTime ? 0 : ActionHoldTimeDelayMinutes;
            SkipNextActionHoldTime = false;

            lock (slots)
            {
                for (int i = 0; i < maxSlots; i++)
                {
                    if ((slots[i] != null) && slots[i].IsAlive) continue;
                    slots[i] = null;

                    if (DisablePhase2) return;
                    // A record the server cannot use is dated and passed over; the next free slot reads on.
                    if (!endpointAmtSetupRepository.GetNextSetupAction(out AmtSetupRecord record, out IPEndPoint helloIp, out string extra, holdTime, AmtProvisioningKeyState.PendingPhase2)) continue;
                    // Records come oldest attempt first, so a record that a slot runs is only read
                    // again when no other is due.
                    if (IsRunning(record)) return;
                    // Dated as tried before its job starts, so the next free slot reads the next record.
                    endpointAmtSetupRepository.UpdateAmtSetupRecordAttempt(record);

                    int slot = i + 1;
                    slotRecords[i] = record;
                    AmtSetupJob job = new AmtSetupJob(this, slot, record, helloIp, endpointAmtSetupRepository);
                    slots[i] = new Thread(() => { job.Run(); State(EventSeverity.Information, slot, null); });
                    slots[i].Start();
                }
            }
        }

        private bool IsRunning(AmtSetupRecord record)
        {
            for (int i = 0; i < maxSlots; i++)
            {
                if ((slots[i] != null) && slots[i].IsAlive && MeshUtils.ByteArrayCompare(slotRecords[i].NodeId, record.NodeId) && (slotRecords[i].Pid == record.Pid)) return true;
            }
            return false;
        }

        /// <summary>
        /// Opens a loopback port that relays to an endpoint through the best swarm server for it,
        /// with a routing cookie for the given port. Returns null when that kind of routing is
        /// turned off or no route is found.
        /// </summary>
        public MiniMeshRouter StartRouter(int slot, byte[] nodeid, int port, string username, Guid userid, bool oob)
        {
            if (oob ? DisableMeshOOBRouting : DisableMeshRouting)
            {
                State(EventSeverity.Warning, slot, "Mesh routing is disabled.");
                return null;
            }

            // The lookup can change oob, which the cookie then carries.
            ushort serverId = endpointRepository.FindBestSwarmServer(userid, null, nodeid, ref oob, port);
            IPEndPoint swarm = (serverId == 0) ? null : ServerSettings.GetSwarmServer(serverId);
            if (swarm == null)
            {
                State(EventSeverity.Warning, slot, "No route to the endpoint.");
                return null;
            }

            RoutingCookie routingCookie = new RoutingCookie
            {
                version = oob ? (byte)1 : (byte)2,
                address = IPAddress.Loopback,
                hostname = "x",
                nodeid = nodeid,
                port = (ushort)port,
                oob = oob,
                tls = false,
                username = username
            };
            string cookie = RoutingCookie.EncodeRoutingCookie(ServerSettings.RoutingKey, routingCookie, null);
            if (cookie == null) return null;

            MiniMeshRouter router = new MiniMeshRouter(swarm.Address.ToString(), swarm.Port, cookie, port);
            if (LogRouterMessages) router.OnDebug += (sender, message) => Debug(slot, EventSeverity.Console, message + "\r\n", null);
            if (autoShowTraffic) router.ShowTrafficViewer();
            if (router.Start() == 0)
            {
                router.Dispose();
                return null;
            }
            return router;
        }

        /// <summary>
        /// Carries out a power command of the API on an endpoint's Intel AMT, reached with the
        /// credentials of its setup record the way its setup job reaches it: directly at the
        /// address it said hello from, else through a mini router. TLS is used once the setup
        /// that its profile asks for TLS has completed.
        /// </summary>
        public void PowerAction(byte[] nodeid, MeshPowerCommands command, Guid userid)
        {
            string endpoint = MeshUtils.BytesToHex(nodeid).Substring(0, 8);
            AmtPowerStates target = GetAmtPowerState(command);
            string pid = null;
            AmtSetupRecord record = null;
            if (AMTProvision.GetAmtProvisioningRecord(ref pid, nodeid, out AmtProvisioningKeyState state, out string profile, out Guid setupUserId, out string helloAddress)) record = endpointAmtSetupRepository.GetAmtSetupRecord(nodeid, pid);
            if ((record == null) || (target == AmtPowerStates.Unknown))
            {
                Debug(0, EventSeverity.Warning, "Power action " + command + " not possible : " + endpoint + ".", null);
                return;
            }

            bool tls = (record.State == AmtProvisioningKeyState.Completed) && (AmtSetupJob.GetTargetTlsSetup(record.AmtProfile) != null);
            int amtPort = tls ? Globals.ManageabilityPorts.AMT_HTTPS : Globals.ManageabilityPorts.AMT_HTTP;
            IPEndPoint helloIp = EndpointAmtSetupRepository.ParseHelloIpString(helloAddress);
            MiniMeshRouter router = null;
            try
            {
                if ((helloIp == null) || DisableDirectRouting)
                {
                    router = StartRouter(0, nodeid, amtPort, record.Username, userid, true);
                    if (router == null) return;
                }
                DotNetWSManClient client = new DotNetWSManClient((router == null) ? helloIp.Address.ToString() : Globals.LoopBackIp, (router == null) ? amtPort : router.LocalPort, amtPort,
                    record.Credentials.UserName, record.Credentials.Password, tls, false, null, mtlsCertificate, null, nodeid);
                uint status = new WsManWrapperForPower().RequestPowerStateChange(client, target, endpoint);
                Debug(0, (status == 0) ? EventSeverity.Information : EventSeverity.Warning, "Power action " + command + ", status " + status + " : " + endpoint + ".", null);
            }
            catch (Exception ex) { Debug(0, EventSeverity.Error, "Error:Power action " + command + " failed : " + endpoint + ".", ex); }
            finally { if (router != null) router.Dispose(); }
        }

        /// <summary>
        /// The AMT power state of the API's power command of the same name; the power on and power
        /// cycle to a boot target commands power on or cycle, others give Unknown.
        /// </summary>
        public static AmtPowerStates GetAmtPowerState(MeshPowerCommands command)
        {
            switch (command)
            {
                case MeshPowerCommands.PowerOnToBios: return AmtPowerStates.PowerOn;
                case MeshPowerCommands.PowerCycleToBios:
                case MeshPowerCommands.PowerCycleToIderImgSol:
                case MeshPowerCommands.PowerCycleToIderIsoSol:
                case MeshPowerCommands.PowerCycleToPxe: return AmtPowerStates.PowerCycleOffHard;
            }
            return (Enum.TryParse(command.ToString(), out AmtPowerStates state) && Enum.IsDefined(typeof(AmtPowerStates), state)) ? state : AmtPowerStates.Unknown;
        }

        /// <summary>
        /// Asks the agent of a node to unprovision its Intel ME (host based provisioning, soft
        /// mode). The agent answers through the same handler as an admin account request, with the
        /// result in the status.
        /// </summary>
        public void TriggerMeHbpUnprovision(int slot, byte[] nodeid, string username, Guid userid, LocalSwarmServer.IntelMeAdminAccountHandler handler, string reason)
        {
            State(EventSeverity.Information, slot, "Requesting Intel ME unprovision, " + reason + ": " + MeshUtils.BytesToHex(nodeid).Substring(0, 8));
            ConnectToAgent(nodeid, username, userid, handler, swarm => swarm.SendMeUnprovisionRequestMessage(nodeid, 0));
        }

        /// <summary>
        /// Asks the agent of a node for the Intel ME admin account; the handler gets the account.
        /// </summary>
        public void RequestMeAdminAccount(byte[] nodeid, string username, Guid userid, LocalSwarmServer.IntelMeAdminAccountHandler handler)
        {
            ConnectToAgent(nodeid, username, userid, handler, swarm => swarm.SendMeAdminAccountRequestMessage(nodeid));
        }

        public void SendIntelAmtStopRemoteConfiguration(byte[] nodeid)
        {
            ConnectToAgent(nodeid, "admin", Guid.Empty, null, swarm =>
            {
                MemoryStream ms = MeshUtils.GetMemoryStream();
                ms.Write(BitConverter.GetBytes(IPAddress.HostToNetworkOrder((short)ProtocolBlocks.AMTPROVISIONING)), 0, 2);
                ms.Write(BitConverter.GetBytes(IPAddress.HostToNetworkOrder((short)6)), 0, 2);
                ms.Write(BitConverter.GetBytes(IPAddress.HostToNetworkOrder(StopRemoteConfigurationSubcommand)), 0, 2);
                swarm.SendHopMessage(nodeid, 0, ms.GetBuffer(), 0, (int)ms.Length);
                MeshUtils.RecycleMemoryStream(ms);
            });
        }

        /// <summary>
        /// Connects to the swarm server that routes to the node and sends the request once the
        /// connection stands. The connection is dropped after the agent's answer, or after a wait
        /// that gives the request time to leave (and the agent time to answer, when awaited).
        /// </summary>
        private void ConnectToAgent(byte[] nodeid, string username, Guid userid, LocalSwarmServer.IntelMeAdminAccountHandler handler, Action<LocalSwarmServer> request)
        {
            bool oob = false;
            LocalSwarmServer swarm = new LocalSwarmServer(this, username, endpointRepository.FindBestSwarmServer(userid, null, nodeid, ref oob, AgentPort));
            swarm.OnIntelMeAdminAccount += (sender, node, adminuser, adminpass, status) =>
            {
                Debug(0, EventSeverity.Information, "Intel ME answer from " + MeshUtils.BytesToHex(node).Substring(0, 8) + ", status " + status + ".", null);
                handler?.Invoke(sender, node, adminuser, adminpass, status);
                swarm.Dispose();
            };
            swarm.OnConnectionStateChanged += sender =>
            {
                if (sender.CurrentState != LocalSwarmServer.State.Connected) return;
                request(sender);
                System.Threading.Tasks.Task.Delay((handler == null) ? AgentRequestSendWaitInMilliseconds : AgentAnswerWaitInMilliseconds).ContinueWith(t => sender.Dispose());
            };
            swarm.Connect();
        }

        public void State(EventSeverity severity, int slot, string message, Exception e = null)
        {
            Debug(slot, severity, message, e);
        }

        /// <summary>
        /// Reports a message for a slot (0 for the server) to the log, the main window and the
        /// remote consoles. A null message only marks the slot idle in the main window.
        /// </summary>
        public static void Debug(int slot, EventSeverity type, string msg, Exception ex = null)
        {
            if (msg != null)
            {
                MeshLogger.Trace(msg, type, "", "", ex, 2);
                MeshLogger.LogToFile(msg, type, ex, 2);
                if (SoftwareManager.Manager != null) SoftwareManager.Manager.SendEventAll(type, DateTime.UtcNow, msg);
            }
            if (OnDebugMessage != null) OnDebugMessage(Server, slot, type, ((msg != null) && (ex != null)) ? msg + " " + ex.Message : msg);
        }

        private void DatabaseCriticalError(object sender, EventArgs arg)
        {
            if (OnFatalError != null) OnFatalError(this, null);
        }

        public void Stop(bool critical)
        {
            closing = true;
            Debug(0, critical ? EventSeverity.Error : EventSeverity.Information, String.Format("Message: Stopping server. Critical = {0}.", critical), null);
            if (setupTimer != null) { setupTimer.Dispose(); setupTimer = null; }
            try { if (redirectionSessionManager != null) { redirectionSessionManager.StopAllSessions(); redirectionSessionManager.Close(critical); } } catch (Exception ex) { Debug(0, EventSeverity.Error, "Error:Closing storage redirection.", ex); }
            redirectionSessionManager = null;
            if (MessageManager != null) { MessageManager.Stop(); MessageManager = null; }
            emaAuditLogger.StopBatchLoggingTimer();
            if (!critical) { MeshServersCommon.MeshDatabase.LogServerEvent(MeshServersCommon.MeshDatabase.LogEventSource.ManageabilityServer, Guid.Empty, MeshServersCommon.MeshDatabase.LogEventAction.Stopping, 0, null, null, null, DBCore.ServerId.ToString(), "MANAGEABILITY ID", MeshServersCommon.MeshDatabase.LogResourceType.SERVERID); }
            DBCore.CloseAllDbConnections();
            if (DBCore.LogDbTraceCounterIsTracing) { DBCore.LogDbTraceCounterSave("ManageabilityServer", true); }
            if (SoftwareManager.Manager != null) { SoftwareManager.Manager.OnConsoleCommand -= new OnConsoleCommandhandler(manager_OnConsoleCommand); }
            MeshLogger.Log(critical ? MeshLogger.Message.ServerFault : MeshLogger.Message.ServerStop, "Manageability Server stopped.");
            if (Server == this) Server = null;
        }

        public void Dispose()
        {
            SettingsFile.CleanUpSettings(settings);
        }
    }
}
