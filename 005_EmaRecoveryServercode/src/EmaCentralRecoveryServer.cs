/*
 * Runs the recovery server component inside a host that calls Start and Stop. Start calls
 * Initialize, which checks the database, loads the CRL and settings, hooks database failure to
 * FatalError, starts audit batching and starts the mTLS message manager. Start then registers
 * console commands, starts an idle background task and opens the HTTP recovery listener unless the
 * settings turn it off. Received messages are routed by label: signals go to Signal, test blasts
 * are logged and OcrStart is handed to a thread-pool worker and then to the HTTP listener service.
 * Stop cancels the task, releases the database, audit, message and HTTP resources, and leaves the
 * object ready for another Start.
 */
using System;
using System.IO;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using MeshServersCommon;
using MeshServersCommon.code;
using MeshServersCommon.code.DB;
using MeshServersCommon.code.DB.Managers;
using MeshServersCommon.code.DB.Repositories;
using MeshServersCommon.code.DB.Wrappers;
using MeshServersCommon.code.DoSMitigation;
using MeshServersCommon.code.Logging;
using MeshServersCommon.code.Logging.Wrappers;
using MeshServersCommon.code.NamedPipe;
using MeshServersCommon.code.ServerSettings;
using MeshServersCommon.code.TcpStack;
using EmaRecoveryServer.code.HttpProtocolListener;
using EmaRecoveryServer.code.OneClickRecovery;
using MeshInterface;
using MeshServersCommon.code.BlastMessage;
using MeshServersCommon.code.FileManagement;

namespace EmaRecoveryServer.code
{
    public class EmaCentralRecoveryServer : ICentralServer
    {
        /// <summary>
        /// Passed to Signal by the "restart" console command; EmaServerLoader treats the value 1 as
        /// a restart request.
        /// </summary>
        private const int RestartServiceSignal = 1;

        #region Injection variables

        private readonly ISoftwareManagerWrapper _softwareManagerWrapper;
        private readonly ICertificateOperations _certificateOperations;
        private readonly IServerCommonDb _serverCommonDb;
        private readonly IServerSettingManager _serverSettingManager;
        private readonly IEmaLogger _emaLogger;
        /// <summary>
        /// Handed to SetupManager on each Start; Program passes the "-pipe:" command-line value
        /// here.
        /// </summary>
        private readonly string _managerUser;
        private readonly IEmaAuditLogger _emaAuditLogger;
        private readonly IMtlsSettings _mtlsSettings;
        private readonly IHttpListenerService _httpListenerService;

        #endregion Injection variables

        #region Task variables

        private Task _processTask;
        private CancellationToken _processTaskCancellationToken;

        #endregion Task variables

        /// <summary>
        /// Loaded in Initialize and reused for the settings certificate check, the mTLS certificate
        /// revocation check and the MessageManager constructor, so it must be set before
        /// StartMessageManager runs.
        /// </summary>
        public byte[] Crl;
        /// <summary>
        /// May arrive null from the constructor, as Program passes it; StartMessageManager builds
        /// one when null, and Stop sets it back to null so the next Start builds a fresh one.
        /// </summary>
        private IMessageManager _messageManager;
        /// <summary>
        /// Null until InitializeServerSettings runs, so StartHttpListener depends on Initialize
        /// having run first.
        /// </summary>
        public RecoveryServerSettings ServerSettings;
        private SecuritySettings _securitySettings;

        public string CentralServerName => "EmaRecoveryServer";

        /// <summary>
        /// Replaced on every Start; cancelling it ends the Process loop.
        /// </summary>
        public CancellationTokenSource TokenSource { get; set; }

        /// <summary>
        /// Supplies both timestamps for RecordDbAuditLog entries.
        /// </summary>
        private readonly ITimeProvider _timeProvider = new TimeProvider();

        public EmaCentralRecoveryServer(ISoftwareManagerWrapper softwareManagerWrapper, ICertificateOperations certificateOperations, IServerCommonDb serverCommonDb, IServerSettingManager serverSettingManager, IEmaLogger emaLogger, IEmaAuditLogger emaAuditLogger, IMtlsSettings mtlsSettings, IMessageManager messageManager, IHttpListenerService httpListenerService, string managerUser)
        {
            _softwareManagerWrapper = softwareManagerWrapper;
            _certificateOperations = certificateOperations;
            _serverCommonDb = serverCommonDb;
            _serverSettingManager = serverSettingManager;
            _emaLogger = emaLogger;
            _managerUser = managerUser;
            _httpListenerService = httpListenerService;
            _emaAuditLogger = emaAuditLogger;
            _mtlsSettings = mtlsSettings;
            _messageManager = messageManager;
        }

        /// <summary>
        /// Set by the host loader; an int received here with value 1 makes the loader restart the
        /// server.
        /// </summary>
        public SignalHandler Signal { get; set; }
        public EventHandler FatalError { get; set; }
        public DebugHandler DebugMessage { get; set; }

        /// <summary>
        /// Handles a console line from the software manager: the first space-separated word is
        /// lowercased, the wrapper gets first chance at common commands, and only unhandled words
        /// reach the switch. Any exception is printed back to the console instead of being
        /// rethrown.
        /// </summary>
        public void ConsoleCommandHandler(SoftwareManager sender, SoftwareManager.pServer stream, string command)
        {
            try
            {
                string[] split = command.Split(' ');
                if (split.Length == 0) { return; }

                if (_softwareManagerWrapper == null) { return; }

                split[0] = split[0].ToLower();

                if (_softwareManagerWrapper.HandleCommonCommands(stream, split))
                {
                    return;
                }

                switch (split[0])
                {
                    // An empty command splits into a single empty string, so it lands here and
                    // prints help.
                    case "":
                    case "help":
                        stream.Console("HELP: Valid commands are HELP, " + SoftwareManager.HandledCommonCommands +
                                       ", RESTART, TESTMESSAGE\r\n");
                        break;
                    case "restart":
                        // Nothing happens unless a Signal handler is attached; with the loader
                        // attached this stops the server and Run is called again.
                        if (Signal != null) { stream.Console("Restarting...\r\n"); Signal(RestartServiceSignal); }
                        break;
                    case "testmessage":
                        if (_messageManager != null)
                        {
                            // Builds an 8-byte payload of two Int32 values, blast type then sender
                            // id, which is the layout the "SwarmAlertBlast" case reads back at
                            // offsets 0 and 4.
                            var blastMessage = MeshUtils.GetBinaryWriter();
                            blastMessage.Write((int)MeshServerBlastType.TEST);
                            blastMessage.Write((int)MeshServerBlastId.RECOVERYSERVER);
                            // The cast assumes the writer's base stream is a MemoryStream; any
                            // failure is caught and printed to the console.
                            _messageManager.SendMessage("SwarmAlertBlast", ((MemoryStream)blastMessage.BaseStream).ToArray());
                            stream.Console("TESTMESSAGE: Done\r\n");
                        }
                        else { stream.Console("TESTMESSAGE: Message manager is NULL\r\n"); }
                        break;
                    default:
                        stream.Console("Unknown command \"" + split[0] + "\", type \"help\" for possible commands.\r\n");
                        break;
                }
            }
            catch (Exception ex) { stream.Console(ex + "\r\n"); }
        }

        private void Process()
        {
            // WaitOne returns as soon as the token is cancelled because Cancel signals its wait
            // handle, so Stop ends this loop at once rather than after the full timeout.
            while (!TokenSource.Token.IsCancellationRequested)
            {
                // This is this thread message pump 
                // Not actually doing anything for now. It will wake up and sleep.
                TokenSource.Token.WaitHandle.WaitOne(600000); // 10 mins
            }
        }

        public void Start()
        {
            // Must come first: it sets ServerSettings, which the Debug line below and
            // StartHttpListener read.
            Initialize();

            _softwareManagerWrapper?.SetupManager(CentralServerName, _managerUser);
            _softwareManagerWrapper?.SubscribeConsoleCommandHandler(ConsoleCommandHandler);
            Debug(SoftwareManager.EventSeverity.Information, $@"MaxDbConnections: {ServerSettings?.MaxDbConnections}");

            // Start runs again on the same instance after a restart, so the source from the
            // previous run is disposed before a new one is made.
            TokenSource?.Dispose();
            TokenSource = new CancellationTokenSource();
            _processTaskCancellationToken = TokenSource.Token;
            _processTask = new Task(Process, _processTaskCancellationToken); _processTask.Start();

            _emaLogger.Log(MeshLogger.Message.ServerStart, "Recovery Server starting.");
            // Called after the start log line, so the audit record for the listener comes after
            // the server-start log entry.
            StartHttpListener(); 
        }

        /// <summary>
        /// Cancels the idle task, then releases console, database, audit, message and HTTP
        /// resources in that order. An exception at any step is logged and the remaining steps are
        /// skipped.
        /// </summary>
        public void Stop(bool isCritical = false)
        {
            try
            {
                TokenSource?.Cancel();

                _softwareManagerWrapper?.UnsubscribeConsoleCommandHandler(ConsoleCommandHandler);
                DBCore.CloseAllDbConnections();

                _emaAuditLogger.StopBatchLoggingTimer();

                _messageManager?.Stop();
                // Cleared so that StartMessageManager builds a new manager, with the current CRL
                // and mTLS settings, on the next Start.
                _messageManager = null;

                StopHttpListener();
            }
            catch (Exception ex) { _emaLogger.Log(MeshLogger.Message.Exception, ex.Message); }
        }

        public void Dispose()
        {
            // Stop runs here as well as from the loader, so every step it takes is written to
            // tolerate a second call through null-conditional access.
            Stop();
            _processTask?.Dispose();
            TokenSource?.Dispose();
        }

        /// <summary>
        /// Sends each message to four sinks: software manager event clients, the DebugMessage
        /// subscriber (the loader prints it when interactive), the trace log and the log file.
        /// </summary>
        public void Debug(SoftwareManager.EventSeverity type, string msg, Exception ex = null)
        {
            _softwareManagerWrapper?.SendEventAll(type, DateTime.UtcNow, msg);
            DebugMessage?.Invoke(this, type, msg);
            _emaLogger.Trace(msg, type, string.Empty, string.Empty, ex, StackTraceFrame.Index1);
            _emaLogger.LogToFile(msg, type, ex, StackTraceFrame.Index1);
        }

        public void Initialize()
        {
            // Runs before anything that reads settings or the CRL, so a missing connection string
            // or an unreachable database stops startup here.
            _serverCommonDb.CheckDbConnectionStringIsSet();
            _serverCommonDb.TestDbConnection();

            // Fetched before the settings certificate check and before StartMessageManager, both
            // of which use it.
            Crl = _certificateOperations.GetCrl();
            _certificateOperations.CheckSettingsCertificateIsValid(Crl);

            InitializeServerSettings();

            // Routes a critical database failure to DatabaseShutdown and then FatalError, which
            // the loader handles as a critical stop followed by a restart.
            DBCore.SetDbCriticalFail(DatabaseShutdown);
            _emaAuditLogger.StartBatchLoggingTimer();
            // StartMessageManager is async void, so this call returns at its first incomplete
            // await and the manager may finish starting after Start has moved on.
            StartMessageManager();
        }

        private void DatabaseShutdown(object sender, EventArgs e)
        {
            // The loader's handler sets IsRestartRequested and stops the server with isCritical
            // true.
            FatalError?.Invoke(this, null);
        }

        private void InitializeServerSettings()
        {
            _securitySettings = new SecuritySettings(_serverSettingManager);
            // Loaded first because both the DoS mitigation services and the HTTP listener receive
            // this object; Wait blocks until the settings are read.
            _securitySettings.GetServerSettingsAsync().Wait();

            ServerSettings = new RecoveryServerSettings(_serverSettingManager);
            ServerSettings.GetServerSettingsAsync().Wait();

            SetLogFilePath(ServerSettings.LogFilePath);
            // A null setting becomes 0, and SetMaxDbConnections ignores 0, so DBCore keeps its
            // current limit; a setting of 20 sets the limit to 20.
            SetMaxDbConnections(ServerSettings.MaxDbConnections.GetValueOrDefault());
        }

        private static void SetLogFilePath(string logFilePath)
        {
            // A relative path such as "logs" is resolved against the process working directory
            // into an absolute path.
            MeshUtils.LogFilePath = new DirectoryInfo(logFilePath).FullName;
        }

        private static void SetMaxDbConnections(int maxDbConnections)
        {
            // Zero or negative values leave DBCore.DbMaxConnectionCount unchanged.
            if (maxDbConnections > 0)
            {
                DBCore.DbMaxConnectionCount = maxDbConnections;
            }
        }

        /// <summary>
        /// Refreshes the mTLS settings, refuses a revoked component certificate, builds the message
        /// manager only if none exists, then starts it. An Error status after Start is only
        /// reported as a warning and does not stop the server.
        /// </summary>
        private async void StartMessageManager()
        {
            await _mtlsSettings.GetSettings(true);

            if (_certificateOperations.IsRevoked(Crl, _mtlsSettings.ServerComponentCert)) { throw new Exception("MTLS Certificate is revoked"); }

            // The resource id for the Recovery component is passed to the DoS mitigation services;
            // when the port map has no Recovery entry it falls back to 0.
            if (!_mtlsSettings.MessagePorts.TryGetValue(EmaServerComponentType.Type.Recovery, out var resourceId))
            {
                resourceId = 0; // there is only one RecoveryServer TargetServerComponents
            }

            if (_messageManager == null)
            {
                DoSMitigationServices doSMitigationServices =
                    new DoSMitigationServices(
                        new TimeProvider(),
                        _emaAuditLogger, 
                        _securitySettings,
                        MeshDatabase.LogEventSource.RecoveryServer, 
                        MeshDatabase.LogEventResourceName.Blast,
                        resourceId);

                _messageManager = new MessageManager(EmaServerComponentType.Type.Recovery, // this Recovery Server
                                                    MessageManager_ReceivedMessage, // the function to run when a message is received
                                                    _mtlsSettings.TargetServerComponentsIps,
                                                    _mtlsSettings.MessagePorts,
                                                    _mtlsSettings.RootCert,
                                                    _mtlsSettings.ServerComponentCert,
                                                    Crl,
                                                    _mtlsSettings.TcpConnRetrySeconds,
                                                    _mtlsSettings.TcpConnIdleSeconds,
                                                   new TcpTlsGen(), 
                                                   doSMitigationServices);
            }

            _messageManager.Start();
            if (_messageManager.GetStatus() == MessageManager.StatusCodes.Error) { Debug(SoftwareManager.EventSeverity.Warning, "Unable to setup message manager correctly."); }
        }

        private void MessageManager_ReceivedMessage(string label, byte[] message)
        {
            // Messages with a null body or an empty label are dropped before routing.
            if (message == null || String.IsNullOrEmpty(label)) { return; }

            switch (label)
            {
                case "CRLSyncSignal":
                case "RecoveryServerSignal":
                    // Both signal labels carry a serialized object; only an int is forwarded to
                    // Signal, so the value 1 restarts the server and other types are ignored.
                    var val = _messageManager.ConvertToObject(message);
                    if (Signal != null && val is int)
                    {
                        var num = (int)val;
                        Signal(num);
                    }
                    break;
                case "SwarmAlertBlast":
                    // The payload must hold two Int32 values, so anything shorter than 8 bytes is
                    // dropped before either read.
                    if (message.Length < 8) { return; }

                    // Only TEST blasts are logged; other blast types fall through and are ignored.
                    if (BitConverter.ToInt32(message, 0) == (int)MeshServerBlastType.TEST)
                    {
                        MeshServerBlastId val2 = (MeshServerBlastId)BitConverter.ToInt32(message, 4);
                        Debug(SoftwareManager.EventSeverity.Information, "Message:Received test blast from: " + val2.ToString());
                    }
                    break;

                case "OcrStart":
                    // Label and body are packed into one object because QueueUserWorkItem passes a
                    // single state argument; the OCR work then runs on a pool thread and this
                    // callback returns at once.
                    MessageCapsule messageCapsule = new MessageCapsule(label, message);
                    ThreadPool.QueueUserWorkItem(MessageManagerOcrStartReceivedMessageEx, messageCapsule);
                    break;

                default:
                    // Unknown labels are traced as warnings and otherwise ignored.
                    _emaLogger.Trace("Message label " + label + " not supported.", SoftwareManager.EventSeverity.Warning);
                    break;
            }
        }

        /// <summary>
        /// Runs on a thread-pool thread with the state packed by MessageManager_ReceivedMessage,
        /// parses the body into OcrStartData and hands it to the HTTP listener service.
        /// </summary>
        private void MessageManagerOcrStartReceivedMessageEx(object xex)
        {
            var message = ((MessageCapsule)xex).Message;
            var label = ((MessageCapsule)xex).Label;

            if (message == null || string.IsNullOrEmpty(label))
                return;

            OcrStartData messageData = OcrStartData.HandleReceivedStartOcrMessage(message);
            _httpListenerService.ReceiveOcrBlastMessage(messageData);
        }

        private void StartHttpListener()
        {
            const string precomputed = @"Recovery Enabled setting is {0}. Recovery port will not be activated.";
            // Only an explicit false keeps the listener closed; a null setting counts as enabled,
            // so null and true both reach Start below.
            if (ServerSettings.RecoveryPortEnabled != null)
            {
                if (ServerSettings.RecoveryPortEnabled == false)
                {
                    var msg = string.Format(precomputed, ServerSettings.RecoveryPortEnabled);
                    Debug(SoftwareManager.EventSeverity.Information, msg);
                    return;
                }
            }

            // Receives the security settings and audit logger so that the listener can share them
            // with the rest of the server.
            _httpListenerService?.Start(ServerSettings, _securitySettings, _emaAuditLogger);

            const string recoveryEnabled = @"Recovery Enabled setting is True. Starting HTTP Listener for Recovery port.";
            RecordDbAuditLog(MeshDatabase.LogEventAction.HttpListener, recoveryEnabled);
            Debug(SoftwareManager.EventSeverity.Information, recoveryEnabled);
        }

        private void StopHttpListener()
        {
            // Runs on every Stop, including restarts and runs where the listener was never
            // started.
            _httpListenerService?.Stop();

            const string stopEnabled = @"Recovery Enabled setting is True. Stopping HTTP Listener for Recovery port.";
            RecordDbAuditLog(MeshDatabase.LogEventAction.HttpListener, stopEnabled);
            Debug(SoftwareManager.EventSeverity.Information, stopEnabled);
        }

        /// <summary>
        /// Writes one audit entry for this server; start and end times are both the current UTC
        /// time, so the entry marks a single point in time. A failed write is traced instead of
        /// thrown, so audit problems never break startup or shutdown.
        /// </summary>
        public void RecordDbAuditLog(MeshDatabase.LogEventAction eventAction, string eventMessage)
        {
            try
            {
                _emaAuditLogger.LogAudit(new EmaAuditLogEntry()
                {
                    Source = MeshDatabase.LogEventSource.RecoveryServer,
                    Action = eventAction,
                    ResourceType = MeshDatabase.LogResourceType.SERVERID,
                    ResourceId = DBCore.ServerId.ToString(),
                    ResourceName = "Server Id",
                    Event = eventMessage,
                    ExecutionStartTimeUtc = _timeProvider.UtcNow(),
                    ExecutionEndTimeUtc = _timeProvider.UtcNow()
                });
            }
            catch (Exception ex)
            {
                _emaLogger.Trace($"{MeshDatabase.LogEventSource.RecoveryServer}: Audit log could not be recorded into the database during server {eventAction}.", SoftwareManager.EventSeverity.Information, string.Empty, string.Empty, ex, StackTraceFrame.Index1);
            }
        }
    }
}
