/*
 * Runs an HTTP endpoint that accepts browser requests, adds fixed security and cross-origin
 * headers, and routes each request by path to helper processors, redirection handlers or a
 * websocket session. It also receives bus messages through a MessageManager and forwards them to
 * connected alert sessions, keeps the last 30 stats packets, and answers console commands. The
 * constructor loads the revocation list, certificates, signed settings and database; Start must
 * then run to publish the static Server instance, start the message manager and begin accepting
 * requests, and Stop tears these down. Session tables and the HttpContextTracking table are shared
 * by request callbacks, bus callbacks and a 30-second timer that drops idle sessions.
 */
using MeshAjaxServer.code;
using MeshAjaxServer.code.ProcessContext;
using MeshInterface;
using MeshServersCommon;
using MeshServersCommon.code;
using MeshServersCommon.code.CryptoEma;
using MeshServersCommon.code.DB.Repositories;
using MeshServersCommon.code.DB.Wrappers;
using MeshServersCommon.code.DoSMitigation;
using MeshServersCommon.code.Logging;
using MeshServersCommon.code.TcpStack;
using MeshServersCommon.code.ServerSettings;
using Newtonsoft.Json;
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Security.Cryptography.X509Certificates;
using System.Security.Policy;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;

namespace MeshAjaxServer
{
    // Security data and operations for the AMT Ajax server.
    public sealed class CentralAjaxServer : IDisposable
    {
        /// <summary>
        /// Cached raw text of the "WebServer" secure setting: name=value lines separated by CR or
        /// CRLF. GetWebServerValue and GetAllowedDomains reload it whenever it is null or empty.
        /// </summary>
        private static string AllowedDomainsServerSetting;
        /// <summary>
        /// Read once in the constructor through GetWebServerValue. ProcessContext enables the
        /// address allow-list only when this is exactly "1"; any other value, including "", sends a
        /// wildcard Access-Control-Allow-Origin.
        /// </summary>
        private static string EnableAllowedDomains;
        /// <summary>
        /// Assigned at the start of Start and cleared at the end of Stop. DatabaseShutdown reaches
        /// the instance only through this field.
        /// </summary>
        public static CentralAjaxServer Server = null;                         // Set this to point to the one central instance of the AMT Ajax server.
        public static byte[] NullNode = new byte[32];                          // This is used when the bytes of the NodeID are not know
        public static object MasterLock = new object();
        /// <summary>
        /// Copied onto every response in ProcessContext after the fixed headers. Because
        /// Headers.Set replaces values, entries here override same-named headers set earlier in
        /// that method.
        /// </summary>
        public static Hashtable ExtraHttpHeaders = new Hashtable();
        /// <summary>
        /// Key is a boxed int: a blast type, or 20001 for unicast bus labels. The value is a boxed
        /// int count. Every access locks the table itself, and the MCOUNT console command shows or
        /// clears it.
        /// </summary>
        private static Hashtable MessageManagerCounters = new Hashtable();     // Count of received bus messages by type
        /// <summary>
        /// Set only after the settings certificate passes the revocation check, so a revoked
        /// certificate leaves this false.
        /// </summary>
        public static bool LaunchAttempt = false;
        public MeshDatabase database;
        public MessageManager MessageManager;
        public HttpListener server;
        System.Timers.Timer timer;                                             // This timer runs every 30 seconds and handles many events.
        /// <summary>
        /// Used for the revocation check of the settings certificate and the chain and revocation
        /// status of the mTLS certificate.
        /// </summary>
        private ICertificateOperations certOperation = new CertificateOperations(null, null);
        private IEmaSettings meshSettings = new MeshSettings();
        /// <summary>
        /// Subject name of the mTLS certificate looked up in the machine store: the Ajax component
        /// prefix followed by this machine's name.
        /// </summary>
        private string ajaxCommonName = EmaServerComponentType.CertificateName[EmaServerComponentType.Type.Ajax] + Environment.MachineName;
        /// <summary>
        /// Loaded once in the constructor. It feeds both certificate checks and is handed to the
        /// MessageManager in InitializeMessageManager.
        /// </summary>
        public byte[] CRL = null;                                              // Certificate revocation list
        public ulong BytesIn = 0;                                              // Total bytes in
        public ulong BytesOut = 0;                                             // Total bytes out
        /// <summary>
        /// GetContextSink increments this for every context it obtains, before the rate-limit check
        /// and before websocket detection in ProcessContext.
        /// </summary>
        public ulong HttpRequests = 0;                                         // Number of HTTP requests (This number exludes web socket HTTP requests)
        public AjaxServerSettings ServerSettings = null;
        public SecuritySettings SecuritySettings = null;
        /// <summary>
        /// Keyed by consoleidhex. Mtls_ReceivedMessage searches this table before AlertWSSessions,
        /// and the timer removes idle entries from it and from AlertSessionsCookies together.
        /// </summary>
        public Hashtable AlertSessions = Hashtable.Synchronized(new Hashtable());                           // Connected MeshAlert sessions (Key = consoleid,          Value = AjaxAlertSession)
        public Hashtable AlertSessionsCookies = Hashtable.Synchronized(new Hashtable());                    // Connected MeshAlert cookies  (Key = AjaxCookie,         Value = AjaxAlertSession)
        public Hashtable AlertWSSessions = Hashtable.Synchronized(new Hashtable());                         // Connected MeshAlert websocket sessions (Key = consoleid, Value = AjaxAlertSession)
        /// <summary>
        /// A plain List, so every read or change here and in Stop and timer_Elapsed locks the list
        /// itself.
        /// </summary>
        public List<AjaxHttpSession> HttpSessions = new List<AjaxHttpSession>();                  // Connected HTTP sessions
        /// <summary>
        /// Keys are built as serverid + "|" + Username, for example "7|admin". The timer, console
        /// and Stop lock this table while iterating it.
        /// </summary>
        public Hashtable SwarmSessions = Hashtable.Synchronized(new Hashtable());                           // Connected Swarm Servers (Key = serverid | username, Value = LocalSwarmServer)
        /// <summary>
        /// Filled by the ServerStats bus handler, which trims it to the newest 30 entries under a
        /// lock on the list.
        /// </summary>
        public ArrayList HistoricalStats = new ArrayList();                    // Stats sent from each swarm servers
        
        public String rloginpage;
        public bool DebugShowEachHttpCall = false;
        public bool ExpireAllSessions = false;                                 // If set to true, this will cause the server to forcfull drop all open sessions.
        /// <summary>
        /// Key is the HttpListenerContext, value a text trail that starts with the short local time
        /// and " - " and grows by appended checks. An entry exists from the time a request passes
        /// rate limiting until its response is closed or failed. The timer reads the trail when it
        /// logs a dropped HTTP session.
        /// </summary>
        public Hashtable HttpContextTracking = new Hashtable();

        /// <summary>
        /// Replaced by a new instance for each accepted request in GetContextSink and passed to the
        /// rate limiter with the response.
        /// </summary>
        private HttpResponseTracker _httpResponseTracker;
        private readonly IProcessContextAmt _processContextAmt;
        /// <summary>
        /// Built at the end of the constructor for the Ajax HTTP port. Its cleanup timer starts
        /// there and stops in Stop. InitializeMessageManager builds a separate instance for the bus
        /// port.
        /// </summary>
        private readonly DoSMitigationServices _doSMitigationServicesPort;
        private readonly IEmaAuditLogger _emaAuditLogger = new EmaAuditLogger();
        private readonly ITimeProvider _timeProvider = new TimeProvider();

        public IProcessContextUtility ProcessContextUtility { get; private set; }

        // ---------------------------------
        // Central Ajax Server Event Code
        // ---------------------------------

        // Connect important events from the server code to the GUI
        public delegate void DebugHandler(CentralAjaxServer sender, SoftwareManager.EventSeverity type, string message);
        public delegate void SessionsListChangeHandler(CentralAjaxServer sender);
        /// <summary>
        /// The int is a program exit or control code. It comes from the RESTART console command
        /// (Restart) and from int payloads of the AjaxServerSignal and CRLSyncSignal bus messages.
        /// </summary>
        public delegate void SignalHandler(CentralAjaxServer sender, int signal);
        public event DebugHandler OnDebugMessage;
        /// <summary>
        /// Raised only by DatabaseShutdown, with null event arguments.
        /// </summary>
        public event EventHandler OnFatalError;
        public event SessionsListChangeHandler OnAlertSessionsListChange;
        public event SessionsListChangeHandler OnHttpSessionsListChange;
        /// <summary>
        /// Raised along with the alert or HTTP list events whenever either list changes, so a
        /// single subscriber can refresh everything.
        /// </summary>
        public event SessionsListChangeHandler OnAnySessionsListChange;
        public event SignalHandler OnSignal;


        // track and fail http context after undesired timeout
        public void AddHttpContextTracking(HttpListenerContext context)
        {
            // A null context is ignored. Hashtable.Add throws on a duplicate key, and the empty
            // catch swallows it, so a second add for the same context keeps the first trail.
            if (context == null) { return; }
            try
            {
                lock (HttpContextTracking)
                    HttpContextTracking.Add(context, DateTime.Now.ToShortTimeString() + " - ");
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Appends a check marker to a context's trail. If the context is not tracked, oldcheck is
        /// null and null + "x" gives "x", so the indexer creates a new entry holding only that
        /// check.
        /// </summary>
        public void AddHttpContextTrackingCheck(HttpListenerContext context, string check)
        {
            if (context == null) { return; }
            try
            {
                lock (HttpContextTracking)
                {
                    string oldcheck = (string)HttpContextTracking[context];
                    oldcheck += check;
                    HttpContextTracking[context] = oldcheck;
                }
            }
            catch (Exception ex)
            {
                MeshLogger.Log(MeshLogger.Message.Exception, ex.ToString());
            }
        }

        /// <summary>
        /// Removing a key that is not present is a no-op for Hashtable, so calling this twice is
        /// harmless. The response itself is left open.
        /// </summary>
        public void RemoveHttpContextTracking(HttpListenerContext context)
        {
            if (context == null) { return; }
            try
            {
                lock (HttpContextTracking)
                    HttpContextTracking.Remove(context);
            }
            catch (Exception) { }
        }

        public int GetHttpContextTrackingCount()
        {
            lock (HttpContextTracking)
                return HttpContextTracking.Count;
        }

        /// <summary>
        /// Used for requests that finish normally, such as OPTIONS. Untracking and closing sit in
        /// separate try blocks, so a failure in one still lets the other run.
        /// </summary>
        public void CloseHttpContextTracking(HttpListenerContext context)
        {
            if (context == null) { return; }
            try
            {
                lock (HttpContextTracking)
                    HttpContextTracking.Remove(context);
            }
            catch (Exception) { }
            try { context.Response.Close(); } catch (Exception) { }
        }

        /// <summary>
        /// Ends a request with an error. For code 404 and message "Not Found." the body becomes
        /// "Error 404, Not Found.", or just the message when onlyMessageInResponseText is true. The
        /// response is closed with willBlock false, and then the tracking entry is removed.
        /// </summary>
        public void FailHttpContextTracking(HttpListenerContext context, int code, string message, bool onlyMessageInResponseText = false)
        {
            if (context == null) { return; }
            // Setting StatusCode throws once headers have been sent, and the separate try keeps
            // the body write and untracking going in that case.
            try { context.Response.StatusCode = code; } catch (Exception) { }
            try
            {
                if (onlyMessageInResponseText)
                    context.Response.Close(Encoding.UTF8.GetBytes(message), false);
                else
                    context.Response.Close(Encoding.UTF8.GetBytes("Error " + code + ", " + message), false);
            }
            catch (Exception) { }
            try
            {
                lock (HttpContextTracking)
                    HttpContextTracking.Remove(context);
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="CentralAjaxServer"/> class.
        /// </summary>
        /// <exception cref="System.Exception">Settings Certificate is revoked</exception>
        public CentralAjaxServer(string manageraccount, DebugHandler OnDebugHandler)
        {
            // Two separate ProcessContextUtility instances are built: one inside ProcessContextAmt
            // for redirection handling, and one exposed through the ProcessContextUtility
            // property.
            var utils = new EmaUtils();
            _processContextAmt = new ProcessContextAmt(
               utils,
               new ProcessContextUtility(utils, new EndpointRepository(), null),
               new RandomStringGenerator());
            ProcessContextUtility = new ProcessContextUtility(
                utils, new EndpointRepository(), null);

            // Setup database critical error handler
            DBCore.SetDbCriticalFail(new EventHandler(DatabaseShutdown));

            // Get the certificate revocation list
            CRL = MeshServersCommon.MeshDatabase.GetCrl();

            // Get the mesh server settings signing certificate
            X509Certificate2 settingsCert = meshSettings.GetSettingsCertificate();

            // Check certificate history to see if it has been revoked or deleted
            if (certOperation.IsRevoked(CRL, settingsCert))
            {
                // Throwing here aborts construction before LaunchAttempt, the debug handler, the
                // console hook, the timer or the database are set up.
                throw new Exception("Settings Certificate is revoked");
            }

            // AllowedDomains settings
            AllowedDomainsServerSetting = MeshSettings.GetSecureSettingStr("WebServer", 1);
            // EnableAllowedDomains comes from the same "WebServer" setting text just cached in
            // AllowedDomainsServerSetting. A missing line yields "".
            EnableAllowedDomains = GetWebServerValue("EnableAllowedDomains");

            // Mark that a launch was attempted
            LaunchAttempt = true;
#pragma warning disable IDISP004
            // Attached before any Debug call below, so the constructor's own warnings and errors
            // reach the caller's handler.
            if (OnDebugHandler != null) OnDebugMessage += OnDebugHandler;
#pragma warning restore IDISP004

            // Setup software management. This includes setting up the log file.
            ServicePointManager.SecurityProtocol = MeshUtils.GetSupportedSecurityProtocolType();
            SoftwareManager.SetupManager("MeshAjaxServer", manageraccount, false);
            // Console commands arrive through manager_OnConsoleCommand from here on. Dispose
            // removes this subscription.
            SoftwareManager.Manager.OnConsoleCommand += manager_OnConsoleCommand;

            // Load login page if present
            string rloginpath = Application.StartupPath + "\\web\\rlogin.html";
            // rloginpage stays null when the file is missing.
            if (File.Exists(rloginpath)) rloginpage = File.ReadAllText(rloginpath, UTF8Encoding.UTF8);

            // Get signed settings
            if (MeshSettings.GetSecureSetting("AjaxServer", 1,
                                              out string serverSettings,
                                              out _, null))
            {
                // The signed AjaxServer setting is split into lines and stored in the static
                // MeshSettings.Settings. When GetSecureSetting returns false, the previous value
                // is left untouched.
                MeshSettings.Settings = serverSettings.Replace("\r\n", "\r").Split('\r');
            }

            SecuritySettings = new MeshServersCommon.code.ServerSettings.SecuritySettings();
            // Wait blocks the constructor until the async load finishes, and a failure surfaces as
            // an AggregateException thrown from the constructor.
            SecuritySettings.GetServerSettingsAsync().Wait();
            // Setup Common Ajax Server settings
            ServerSettings = new AjaxServerSettings();
            // These settings supply LogFilePath, MaxDbConnections, AjaxPort, Bind, AjaxPrefix and
            // the allowed request headers used later.
            ServerSettings.GetServerSettingsAsync().Wait();

            // A relative LogFilePath is resolved against the process's current directory by
            // DirectoryInfo.FullName.
            MeshUtils.LogFilePath = new DirectoryInfo(ServerSettings.LogFilePath).FullName;
            // MaxDbConnections is nullable: a null or non-positive value compares false and leaves
            // the DBCore default in place.
            if (ServerSettings.MaxDbConnections > 0) { DBCore.DbMaxConnectionCount = ServerSettings.MaxDbConnections.Value; }
            // Publishes the starting session counts. The collections were just created, so every
            // count is zero here.
            SoftwareManager.Manager.SetTracking("AjaxSessions", AlertSessions.Count.ToString());
            SoftwareManager.Manager.SetTracking("WebSocketSessions", AlertWSSessions.Count.ToString());
            SoftwareManager.Manager.SetTracking("HttpSessions", HttpSessions.Count.ToString());
            SoftwareManager.Manager.SetTracking("SwarmSessions", SwarmSessions.Count.ToString());

            // Get Certificate
            mtlsCertificate = CertificateOperations.GetCertificateFromMachineStore(ajaxCommonName).cert;
            rootCertificate = meshSettings.GetEmaRootCert();

            // Check mTLS_cert relationship with rootCert or its revocation
            CertificateOperations.ValidationStatus mtlsStatus = certOperation.GetCertificateStatusWithCRL(mtlsCertificate, rootCertificate, CRL);
            // Any status other than NoError clears the certificate and logs the reason. Startup
            // continues, the MessageManager then receives a null client certificate, and AJAXCERT
            // reports "none".
            if (mtlsStatus.code != CertificateOperations.ValidationStatus.EnumCertificateStatus.NoError)
            {
                mtlsCertificate = null;
                Debug(SoftwareManager.EventSeverity.Error, "Error: " + mtlsStatus.message);
            }

            // Make a test to the database
            database = MeshDatabase.GetDatabase();

            // Check database time vs this server timezone. If more than 2 minute shift, alert on the console.
            double timedelta = Math.Floor(Math.Abs(database.GetDatabaseTime().Subtract(database.GetDatabaseUtcTime()).TotalMinutes));
            if (timedelta > 2)
            {
                Debug(SoftwareManager.EventSeverity.Warning, String.Format("Warning:Database: {0}, Local: {1}.", database.GetDatabaseTime(), DateTime.UtcNow));
                Debug(SoftwareManager.EventSeverity.Warning, String.Format("Warning:Database UTC clock is more than {0} minutes different from this machines UTC clock. Server may not run correctly.", timedelta));
            }

            // Setup timer
            timer = new System.Timers.Timer
            {
                Interval = 30000
            };
            timer.Elapsed += timer_Elapsed;
            timer.Enabled = true;
            MeshLogger.Log(MeshLogger.Message.ServerStart, DBCore.ServerId, Application.ProductVersion);
            if (MeshLogger.Tracing)
            {
                MeshLogger.Trace("Trace:System.Environment.UserInteractive = " + Environment.UserInteractive.ToString(), SoftwareManager.EventSeverity.Console);
            }

            // The HTTP-port DoS service is bound to AjaxPort narrowed to ushort, and audit events
            // are tagged with the Ajax server source and resource name.
            _doSMitigationServicesPort = new DoSMitigationServices(
                _timeProvider,
                _emaAuditLogger,
                this.SecuritySettings,
                MeshServersCommon.MeshDatabase.LogEventSource.AjaxServer,
                MeshServersCommon.MeshDatabase.LogEventResourceName.Ajax,
                (ushort)ServerSettings.AjaxPort);

            // Starts periodic cleanup of the HTTP rate-limit state. Stop calls StopCleanupTimer on
            // the same service.
            _doSMitigationServicesPort.RateLimitingHttpService.StartCleanupTimer();
        }

        // READ COMMANDS
        // This method is called when we get a command from the console
        private void manager_OnConsoleCommand(SoftwareManager sender, SoftwareManager.pServer stream, string command)
        {
            // Local command line
            if (stream == null)
            {
                // A null stream means the command was typed at the local command line. It is only
                // echoed to OnDebugMessage and is never parsed.
                if (OnDebugMessage != null) { OnDebugMessage(this, SoftwareManager.EventSeverity.Console, command); }
                return;
            }

            // Process the telnet line
            var sb = MeshUtils.GetStringBuilder();
            try
            {
                // An empty command splits into a single empty token, which the "" case answers
                // with the help text. Only the first token is lowercased; subcommands are compared
                // case-insensitively below.
                var tokens = command.Split(' ');
                if (tokens.Length == 0) return;
                tokens[0] = tokens[0].ToLower();
                // Commands shared by all servers are tried first, so a shared command name takes
                // precedence over any case in this switch.
                if (SoftwareManager.HandleCommonCommands(stream, tokens)) return;
                switch (tokens[0])
                {
                    case "":
                    case "help": { stream.Console("HELP: Valid commands are HELP, " + SoftwareManager.HandledCommonCommands + ", STATS, TESTDB, AJAXCERT, TESTMESSAGE, SWARMSESSIONS, ALERTSESSIONS, RESTART, DBCOUNT, MCOUNT\r\n"); break; }
                    case "stats":
                        {
                            // Counts are read without locking, so they are a momentary snapshot.
                            sb.AppendFormat("STATS\r\nAlertSessions: {0}\r\nAlertWSSessions: {1}\r\nHttpSessions: {2}\r\nSwarmSessions: {3}\r\n", AlertSessions.Count, AlertWSSessions.Count, HttpSessions.Count, SwarmSessions.Count);
                            stream.Console(sb.ToString());
                            break;
                        }
                    case "testdb":
                        {
                            if (DBCore.TestDatabaseConnection(false))
                            {
                                sb.AppendFormat("TESTDB: check ok\r\n");
                            }
                            else
                            {
                                sb.AppendFormat("TESTDB: check FAILED\r\n");
                            }
                            stream.Console(sb.ToString());
                            break;
                        }
                    case "ajaxcert":
                        {
                            if (mtlsCertificate != null)
                            {
                                sb.AppendFormat("AJAXCERT: {0}\r\n", mtlsCertificate.ToString());
                            }
                            else
                            {
                                sb.AppendFormat("AJAXCERT: none\r\n");
                            }
                            stream.Console(sb.ToString());
                            break;
                        }
                    case "testmessage":
                        {
                            // Send a test mesage to all servers
                            if (MessageManager != null)
                            {
                                // The test payload is two ints, TEST then AJAXSERVER, 8 bytes in
                                // total. The TEST case in Mtls_ReceivedMessage reads the sender id
                                // at offset 4 when a message is longer than 4 bytes.
                                BinaryWriter writer = MeshUtils.GetBinaryWriter();
                                writer.Write((int)MeshServerBlastType.TEST);
                                writer.Write((int)MeshServerBlastId.AJAXSERVER);
                                MessageManager.SendMessage("SwarmAlertBlast", ((MemoryStream)writer.BaseStream).ToArray());
                                stream.Console("TESTMESSAGE: Done\r\n");
                            }
                            else
                            {
                                stream.Console("TESTMESSAGE: Message manager is NULL\r\n");
                            }
                            break;
                        }
                    case "swarmsessions":
                        {
                            // The lock is held while formatting and writing to the console, so
                            // swarm sessions cannot be added or removed until the listing is
                            // written.
                            lock (SwarmSessions)
                            {
                                sb.AppendFormat("SWARMSESSIONS: {0} session(s)\r\n", SwarmSessions.Count);
                                foreach (var key in SwarmSessions.Keys)
                                {
                                    LocalSwarmServer session = (LocalSwarmServer)SwarmSessions[key];
                                    sb.AppendFormat("  Key={0}, State={1}, ServerId={2}, User={3}, In={4}, Out={5}, Tunnels={6}\r\n", key, session.CurrentState, session.serverid, session.Username, session.BytesIn, session.BytesOut, session.TcpTunnels.Count);
                                    foreach (var rid in session.TcpTunnels.Keys)
                                    {
                                        SerialTunnel tunnel = (SerialTunnel)session.TcpTunnels[rid];
                                        sb.AppendFormat("    TUNNEL RelayId={0}, Connected={1}, TryingConnect={2}, EndPoint={3}, In={4}, Out={5}\r\n", rid, tunnel.connected, tunnel.tryingconnect, tunnel.ep, tunnel.inbytes, tunnel.outbytes);
                                    }
                                }
                                stream.Console(sb.ToString());
                            }
                            break;
                        }
                    case "alertsessions":
                        {
                            lock (AlertSessions)
                            {
                                sb.AppendFormat("ALERTSESSIONS: {0} session(s)\r\n", AlertSessions.Count);
                                foreach (var key in AlertSessions.Keys)
                                {
                                    AjaxAlertSession session = (AjaxAlertSession)AlertSessions[key];
                                    int swarmcount = 0;
                                    // A session without a swarmservers table is listed with a
                                    // count of 0, and its nested loop is skipped.
                                    if (session.swarmservers != null) { swarmcount = session.swarmservers.Count; }
                                    // RestrictedCookie prints True or False depending on whether
                                    // restrictionCookieStr is set; the cookie value itself is
                                    // never printed.
                                    sb.AppendFormat("  Key={0}, WebName={1}, SwarmServerSessions={2}, RestrictedCookie={3}\r\n", key, session.webname, swarmcount, (session.restrictionCookieStr != null));
                                    if (session.swarmservers != null)
                                    {
                                        lock (session.swarmservers)
                                        {
                                            foreach (var nodeid in session.swarmservers.Keys)
                                            {
                                                LocalSwarmServer server = (LocalSwarmServer)session.swarmservers[nodeid];
                                                sb.AppendFormat("    SwarmServer ServerId={0}, State={1}, In={2}, Out={3}\r\n", server.serverid, server.CurrentState, server.BytesIn, server.BytesOut);
                                            }
                                        }
                                    }
                                }
                                stream.Console(sb.ToString());
                            }
                            break;
                        }
                    case "restart":
                        {
                            if (OnSignal != null)
                            {
                                stream.Console("Restarting...\r\n");
                                // Without an OnSignal subscriber, RESTART prints nothing and does
                                // nothing.
                                OnSignal(this, (int)ProgramExitCodes.Restart);
                            }
                            break;
                        }
                    case "dbcount":
                        {
                            // With no argument, DBCOUNT reports whether the counters are enabled
                            // and prints its usage line.
                            if (tokens.Length == 1) { if (DBCore.LogDbTraceCounterIsTracing) { stream.Console("Database transaction counters ENABLED\r\n"); } else { stream.Console("Database transaction counters DISABLED\r\n"); } stream.Console("DBCOUNT [START|SAVE|STOP|COUNT|SHOW]\r\n"); }
                            else
                            {
                                // Each subcommand ends the case with break, and an unrecognised
                                // subcommand falls through to the final break with no output.
                                if (String.Compare(tokens[1], "start", true) == 0) { if (DBCore.LogDbTraceCounterStart()) { stream.Console("Database counters started.\r\n"); } else { stream.Console("Database counters already started.\r\n"); } break; }
                                if (String.Compare(tokens[1], "save", true) == 0) { if (DBCore.LogDbTraceCounterSave("SwarmServer", false)) { stream.Console("Database counters saved.\r\n"); } else { stream.Console("Database counters NOT saved.\r\n"); } break; }
                                if (String.Compare(tokens[1], "stop", true) == 0) { if (DBCore.LogDbTraceCounterStop()) { stream.Console("Database counters stopped.\r\n"); } else { stream.Console("Database counters already stopped.\r\n"); } break; }
                                if (String.Compare(tokens[1], "count", true) == 0) { stream.Console("Entries: " + DBCore.LogDbTraceCounterEntries + ".\r\n"); break; }
                                if (String.Compare(tokens[1], "show", true) == 0) { stream.Console(DBCore.LogDbTraceCounterGet()); break; }
                            }
                            break;
                        }
                    case "mcount":
                        {
                            // MCOUNT with no argument prints usage. CLEAR empties the counters
                            // silently, and any other argument produces no output.
                            if (tokens.Length == 1) { stream.Console("MCOUNT [CLEAR|SHOW]\r\n"); break; }
                            if (String.Compare(tokens[1], "clear", true) == 0) { lock (MessageManagerCounters) { MessageManagerCounters.Clear(); } break; }
                            if (String.Compare(tokens[1], "show", true) == 0)
                            {
                                lock (MessageManagerCounters)
                                {
                                    if (MessageManagerCounters.Count == 0) { stream.Console("No message count\r\n"); }
                                    else
                                    {
                                        foreach (var type in MessageManagerCounters.Keys)
                                        {
                                            // Each count is right-aligned in 7 characters and
                                            // followed by the key cast to MeshServerBlastType. A
                                            // key with no enum name, such as 20001 if undefined,
                                            // prints as its number.
                                            stream.Console(String.Format("{0,7} {1}\r\n", (int)MessageManagerCounters[type], ((MeshServerBlastType)type).ToString()));
                                        }
                                    }
                                }
                                break;
                            }
                            break;
                        }
                    default: { stream.Console("Unknown command \"" + tokens[0] + "\", type \"help\" for possible commands.\r\n"); break; }
                }
            }
            catch (Exception ex) { stream.Console(ex.ToString() + "\r\n"); }
            // The pooled StringBuilder is returned here after both normal completion and a caught
            // exception.
            MeshUtils.RecycleStringBuilder(sb);
        }

        // Called to free resources
        #pragma warning disable IDISP023
        /// <summary>
        /// Disposes this instance.
        /// </summary>
        public void Dispose()
        {
            // Only the console subscription is released here; the timer, listener, sessions and
            // database connections are released by Stop.
            SoftwareManager.Manager.OnConsoleCommand -= manager_OnConsoleCommand;
        }

        /// <summary>
        /// Handles a message received from the MTLS Manager
        /// </summary>
        /// <param name="label">Name of the source server.</param>
        /// <param name="message">Message being sent.</param>
        private void Mtls_ReceivedMessage(string label, byte[] message)
        {
            try
            {

                // A null or empty label ends processing at once, and the next line also drops a
                // null message.
                if (label == null || string.IsNullOrEmpty(label))
                {
                    return;
                }

                if (label == null || message == null) return;
                // A 64-character label that starts with eight '0' characters is used whole as the
                // console id, since Substring(0, 64) covers the entire label.
                if (label.StartsWith("00000000") && (label.Length == 64)) // Server unicast event (Indented for the server) Type = 20001
                {
                    // What we have here is a MeshId + StaticNodeId (64 bytes).
                    bool routed = false;
                    string consoleIdHex = label.Substring(0, 64);
                    if (message == null || message.Length == 0) return;
                    // Messages that fail the mesh format check are dropped without a warning and
                    // without being counted.
                    if (MeshUtils.CheckMeshMessageFormat(message, 0, message.Length) == false) return;

                    // Note: The first 8 bytes of data may need to be changed to get the console ID hex
                    byte[] msg = message;

                    // Get the object for this
                    var alertSession = (AjaxAlertSession)AlertSessions[consoleIdHex];
                    // AlertSessions is searched first. If a session is found there but has a
                    // restriction cookie, AlertWSSessions is not consulted and the message is
                    // reported as unrouted.
                    if (alertSession != null)
                    {
                        if (alertSession.restrictionCookie == null)
                        {
                            routed = true;
                            alertSession.BrowserTerminalWriteCommand(AjaxAlertSession.AlertCommands.ServerMessage, msg, 0, msg.Length);
                            Debug(SoftwareManager.EventSeverity.Information, "Message:Routed bus message to AJAX session: " + label);
                        }
                    }
                    else
                    {
                        alertSession = (AjaxAlertSession)AlertWSSessions[consoleIdHex];
                        if (alertSession != null)
                        {
                            if (alertSession.restrictionCookie == null)
                            {
                                routed = true;
                                alertSession.BrowserTerminalWriteCommand(AjaxAlertSession.AlertCommands.ServerMessage, msg, 0, msg.Length);
                                Debug(SoftwareManager.EventSeverity.Information, "Message:Routed bus message to web socket: " + label);
                            }
                        }
                    }
                    // Only this 64-character form logs a warning when nothing received the
                    // message; the 128-character form below drops unrouted messages silently.
                    if (!routed) { Debug(SoftwareManager.EventSeverity.Warning, "Warning:Unable to route bus message: " + label); }

                    // Count events instead of debug each event
                    lock (MessageManagerCounters)
                    {
                        // Both unicast label forms share the counter key 20001, and here it is
                        // incremented only after the routing attempt.
                        if (MessageManagerCounters.ContainsKey(20001)) { MessageManagerCounters[20001] = (int)MessageManagerCounters[20001] + 1; }
                        else { MessageManagerCounters[20001] = 1; }
                    }

                }
                else if (label.StartsWith("00000000") && (label.Length == 128)) // Server unicast event (Indented for one user) Type = 20001
                {
                    // For 128-character labels the count is taken before routing, so every
                    // well-formed label of this length is counted.
                    lock (MessageManagerCounters)
                    {
                        if (MessageManagerCounters.ContainsKey(20001)) { MessageManagerCounters[20001] = (int)MessageManagerCounters[20001] + 1; }
                        else { MessageManagerCounters[20001] = 1; }
                    }

                    // What we have here is a MeshId + XorNodeId (64 bytes) + ClientId (64 bytes).
                    string consoleIdHex = label.Substring(0, 64);
                    // Characters 64 to 127 are the node id hex that ProcessBusMessage receives
                    // along with the raw message.
                    string nodeIdHex = label.Substring(64, 64);
                    if (MeshLogger.Tracing) { MeshLogger.Trace(String.Format("MessageManager: {0}", label), SoftwareManager.EventSeverity.Console); }

                    // Get the object for this
                    AjaxAlertSession alertSession = (AjaxAlertSession)AlertSessions[consoleIdHex];
                    if (alertSession != null)
                    {
                        if (alertSession.restrictionCookie == null)
                        {
                            // Restricted-cookie sessions are skipped here as in the 64-character
                            // case, so restricted browsers never receive bus messages.
                            alertSession.ProcessBusMessage(nodeIdHex, message);
                            Debug(SoftwareManager.EventSeverity.Information, "Message:Routed bus message to AJAX session: " + label);
                        }
                    }
                    else
                    {
                        alertSession = (AjaxAlertSession)AlertWSSessions[consoleIdHex];
                        if (alertSession != null)
                        {
                            if (alertSession.restrictionCookie == null)
                            {
                                alertSession.ProcessBusMessage(nodeIdHex, message);
                                Debug(SoftwareManager.EventSeverity.Information, "Message:Routed bus message to web socket: " + label);
                            }
                        }
                    }
                }
                else if (label.Equals("AjaxServerSignal"))
                {
                    // The payload is deserialized by MessageManager, and only an int result is
                    // forwarded to OnSignal; any other type is ignored.
                    object data = MessageManager.ConvertToObject(message);
                    if (OnSignal != null)
                    {
                        if (data is int) { OnSignal(this, (int)data); }
                    }
                }
                else if (label.Equals("ServerStats"))
                {
                    // Read server stats packet
                    var data = MessageManager.ConvertToObject(message) as string;
                    // Add to the end of the history, keeping the last 30 entries
                    lock (HistoricalStats) { HistoricalStats.Add(data); while (HistoricalStats.Count > 30) { HistoricalStats.RemoveAt(0); } }

                    // Create a packet with the JSON text to sent to all browsers
                    byte[] jsondata = null;

                    // Send stats to all websocket browsers
                    ArrayList allSessions;
                    // Both tables are copied under their locks, so the slower browser writes below
                    // run without holding either lock.
                    lock (AlertSessions) { allSessions = new ArrayList(AlertSessions.Values); }
                    lock (AlertWSSessions) { allSessions.AddRange(AlertWSSessions.Values); }
                    foreach (AjaxAlertSession alertSession in allSessions)
                    {
                        // Bit 0 of SubscriptionFlags opts a session in to stats updates.
                        // Restricted sessions are skipped even when subscribed.
                        if ((alertSession.restrictionCookie == null) && ((alertSession.SubscriptionFlags & 1) != 0))
                        {
                            // The browser packet is built once, only if at least one session
                            // subscribes, and the same bytes go to every subscriber.
                            if (jsondata == null)
                            {
                                string jsondatastr = data;
                                byte[] stringBytes = Encoding.UTF8.GetBytes(jsondatastr);
                                var writer = MeshUtils.GetBinaryWriter();
                                // The frame has three big-endian 16-bit fields (command, total
                                // length including the 6-byte header, then zero) followed by the
                                // UTF-8 JSON. A 100-byte JSON body gives a length field of 106.
                                writer.Write(IPAddress.HostToNetworkOrder((short)AjaxAlertSession.AlertCommands.ServerMessage));
                                writer.Write(IPAddress.HostToNetworkOrder((short)(6 + stringBytes.Length)));
                                writer.Write(IPAddress.HostToNetworkOrder((short)0));
                                writer.Write(stringBytes);
                                jsondata = ((MemoryStream)writer.BaseStream).ToArray();
                                MeshUtils.RecycleBinaryWriter(writer);
                            }
                            alertSession.BrowserRawWrite(jsondata);
                        }
                    }
                }
                // Check for Swarm Blast Messages
                else if (label.Equals("SwarmAlertBlast"))
                {
                    // A blast shorter than 4 bytes is dropped before counting. The type is the
                    // first 4 bytes read in machine byte order.
                    if (message == null || message.Length < 4) return;
                    MeshServerBlastType type = (MeshServerBlastType)BitConverter.ToInt32(message, 0);

                    // Count events instead of debug each event
                    lock (MessageManagerCounters)
                    {
                        if (MessageManagerCounters.ContainsKey((int)type)) { MessageManagerCounters[(int)type] = (int)MessageManagerCounters[(int)type] + 1; }
                        else { MessageManagerCounters[(int)type] = 1; }
                    }

                    // Handle server events
                    if (MeshLogger.Tracing) { MeshLogger.Trace(String.Format("BUS: {0}, {1}", label, type.ToString()), SoftwareManager.EventSeverity.Console); }
                    switch (type)
                    {
                        case MeshServerBlastType.TEST:
                            {
                                // A 4-byte blast carries no sender. Longer blasts, such as the
                                // 8-byte one from TESTMESSAGE, carry the sender id as an int at
                                // offset 4.
                                if (message.Length == 4)
                                {
                                    Debug(SoftwareManager.EventSeverity.Information, "Message:Received test blast.");
                                }
                                else
                                {
                                    MeshServerBlastId blastid = (MeshServerBlastId)BitConverter.ToInt32(message, 4);   // Should be 2 for Ajax Server
                                    Debug(SoftwareManager.EventSeverity.Information, "Message:Received test blast from: " + blastid.ToString());
                                }
                                break;
                            }
                        case MeshServerBlastType.EXTRASETTINGS:
                            {
                                // Read the size of the blast. 
                                var settingsLen = BitConverter.ToInt16(message, 8);
                                if (settingsLen == 0)
                                {
                                    // At least 11 bytes are needed so that at least one text byte
                                    // follows offset 10.
                                    if (message.Length < 11) return;
                                    var serverExtraSettings = Encoding.UTF8.GetString(message, 10, message.Length - 10);
                                    Debug(SoftwareManager.EventSeverity.Information, $"Message:Received server extra settings: {serverExtraSettings}");

                                    // The reload blocks this bus callback until the async settings
                                    // load completes.
                                    ServerSettings.GetServerSettingsAsync().Wait();
                                }
                                break;
                            }
                    }
                }
                // Check if we got a web settings change signal
                else if (label.StartsWith("WebServerSettingsSyncSignal"))
                {
                    // Sync the web site application settings
                    try
                    {
                        // Errors are logged here so that a failed sync does not reach the outer
                        // catch's generic message.
                        SyncUpWebApplicationSettings();
                    }
                    catch (Exception ex)
                    {
                        Debug(SoftwareManager.EventSeverity.Error, "Unable to sync web site application settings.", ex);
                    }
                }
                else if (label.StartsWith("CRLSyncSignal"))
                {
                    // Restart the web site application pool and signal the server
                    try
                    {
                        object data = MessageManager.ConvertToObject(message);
                        string webname = "Default Web Site";
                        SiteManager siteManager = new SiteManager();
                        Debug(SoftwareManager.EventSeverity.Information, "Message: Restarting the website apppool and ajax server.");
                        siteManager.RestartSiteAppPool(webname);
                        if (this.OnSignal != null)
                        {
                            if (data is int) { this.OnSignal(this, (int)data); }
                        }
                    }
                    catch (Exception ex)
                    {
                        Debug(SoftwareManager.EventSeverity.Error, "Error: While restarting the website apppool and ajax server.", ex);
                    }
                }
            }
            catch (Exception ex) { Debug(SoftwareManager.EventSeverity.Error, "Error:Ajax Mtls_ReceivedMessage fails.", ex); }
        }

        // Post an event
        public void PostServerEvent(MeshServerState ev, byte[] data)
        {
            // BinaryWriter is little-endian. The blast is a 4-byte SERVERSTATE type followed by
            // three 16-bit fields (component id, ServerId, state) and the optional data, so 10
            // bytes plus data.
            var writer = MeshUtils.GetBinaryWriter();
            writer.Write((int)MeshServerBlastType.SERVERSTATE);
            writer.Write((short)MeshServerBlastId.AJAXSERVER);
            writer.Write((short)DBCore.ServerId);
            writer.Write((short)ev);
            if (data != null) { writer.Write(data, 0, data.Length); }

            // If the MessageManager is not yet created or failed to start, the event is dropped;
            // the writer is still recycled.
            MessageManager?.SendMessage("SwarmAlertBlast", ((MemoryStream)writer.BaseStream).ToArray());
            MeshUtils.RecycleBinaryWriter(writer);
        }

        // Send debug data to console, output and log file
        public void Debug(SoftwareManager.EventSeverity type, string msg, Exception ex = null)
        {
            // Each line goes to remote consoles, the GUI handler, the trace and the log file with
            // Unicode control and format characters removed, so a message cannot break log lines.
            string sanitizedMessage = SanitizeForLog(msg);
            SoftwareManager.Manager.SendEventAll(type, DateTime.UtcNow, sanitizedMessage);
            OnDebugMessage?.Invoke(this, type, sanitizedMessage);
            MeshLogger.Trace(sanitizedMessage, type, "", "", ex, 2);
            MeshLogger.LogToFile(sanitizedMessage, type, ex, 2);
        }

        /// <summary>
        /// Starts the <see cref="HttpListener"/> server.
        /// </summary>
        public void Start()
        {
            #pragma warning disable IDISP023
            // Published first so that DatabaseShutdown and other code that uses the static Server
            // can reach this instance while it starts.
            Server = this;
            #pragma warning restore IDISP023

            // Stop calls StopBatchLoggingTimer on the same audit logger.
            _emaAuditLogger.StartBatchLoggingTimer();

            // This async void method returns to Start at its first incomplete await, so the
            // listener below can start before MessageManager is assigned; PostServerEvent's null
            // check covers that case.
            InitializeMessageManager();

            // IgnoreWriteExceptions stops writes to clients that have disconnected from throwing
            // into the response code.
            server = new HttpListener()
            {
                IgnoreWriteExceptions = true
            };

            // Each Bind entry is registered as an HttpListener URL prefix; these decide which
            // addresses, ports and paths the listener accepts.
            if (ServerSettings.Bind != null && ServerSettings.Bind.Length > 0)
            {
                foreach (var bindItem in ServerSettings.Bind)
                {
                    server.Prefixes.Add(bindItem);
                }
            }

            try
            {
                // On HttpListenerException, Start logs the error and returns without arming the
                // accept loop, logging the start event or posting STARTING. The message manager
                // started above is left running.
                server.Start();
            }
            catch (HttpListenerException ex)
            {
                Debug(SoftwareManager.EventSeverity.Error, "Error:Starting error.", ex);
                return;
            }

            // Exactly one accept is pending at a time; GetContextSink re-arms it for each incoming
            // request.
            server.BeginGetContext(GetContextSink, this);
            MeshServersCommon.MeshDatabase.LogServerEvent(MeshServersCommon.MeshDatabase.LogEventSource.AjaxServer, Guid.Empty, MeshServersCommon.MeshDatabase.LogEventAction.Starting, 0, null, null, null, DBCore.ServerId.ToString(), "AJAX ID", MeshServersCommon.MeshDatabase.LogResourceType.SERVERID);
            PostServerEvent(MeshServerState.STARTING, null);
        }

        /// <summary>
        /// Static and set by the constructor; a failed status check leaves the field null.
        /// </summary>
        public static System.Security.Cryptography.X509Certificates.X509Certificate2 mtlsCertificate = null;
        public static System.Security.Cryptography.X509Certificates.X509Certificate2 rootCertificate = null;

        // This prepares the message manager
        async private void InitializeMessageManager()
        {
            // Connect to the message manager
            var messageManagerTlsSettings = new MtlsSettings(EmaServerComponentType.Type.Ajax);
            // Loads target server addresses, per-component message ports and the TCP retry and
            // idle times for the bus connection.
            await messageManagerTlsSettings.GetSettings();

            // When no bus port is configured for the Ajax component, 0 is passed to the bus DoS
            // service.
            if (!messageManagerTlsSettings.MessagePorts.TryGetValue(EmaServerComponentType.Type.Ajax, out var ajaxServerPort))
                ajaxServerPort = 0;

            // Mtls_ReceivedMessage becomes the receive callback. The bus gets its own DoS service,
            // tagged with the Blast resource name, separate from the HTTP one.
            MessageManager = new MessageManager(EmaServerComponentType.Type.Ajax, Mtls_ReceivedMessage, messageManagerTlsSettings.TargetServerComponentsIps, messageManagerTlsSettings.MessagePorts, rootCertificate, mtlsCertificate, CRL, messageManagerTlsSettings.TcpConnRetrySeconds, messageManagerTlsSettings.TcpConnIdleSeconds,  
                new TcpTlsGen(),
                new DoSMitigationServices(new TimeProvider(), _emaAuditLogger, SecuritySettings,
                    MeshServersCommon.MeshDatabase.LogEventSource.AjaxServer,
                    MeshServersCommon.MeshDatabase.LogEventResourceName.Blast,
                    ajaxServerPort));

            // Status is read immediately after Start; see the note below.
            MessageManager.Start();
            // Only an Error status right after Start is reported. Later failures are not
            // detected here.
            if (MessageManager.Status == MessageManager.StatusCodes.Error) { Debug(SoftwareManager.EventSeverity.Warning, "Warning:Unable to setup message manager correctly"); }
        }


        /// <summary>
        /// Stops the specified critical.
        /// </summary>
        /// <param name="critical">if set to <c>true</c> [critical].</param>
        public void Stop(bool critical)
        {
            // A critical stop is logged as an error, and a normal stop as information.
            Debug(critical ? SoftwareManager.EventSeverity.Error : SoftwareManager.EventSeverity.Information, string.Format("Message: Stopping server. Critical = {0}.", critical));
            _emaAuditLogger.StopBatchLoggingTimer();

            _doSMitigationServicesPort.RateLimitingHttpService.StopCleanupTimer();

            // The timer is disabled and unhooked before disposal, so no new tick starts dropping
            // sessions during teardown.
            timer.Enabled = false;
            timer.Elapsed -= timer_Elapsed;
            timer.Dispose();
            timer = null;
            // STOPPING is posted while the MessageManager is still running, before it is stopped
            // below.
            PostServerEvent(MeshServerState.STOPPING, null);
            ArrayList clist;
            // A critical stop skips the database log entry.
            if (critical == false) { MeshServersCommon.MeshDatabase.LogServerEvent(MeshServersCommon.MeshDatabase.LogEventSource.AjaxServer, Guid.Empty, MeshServersCommon.MeshDatabase.LogEventAction.Stopping, 0, null, null, null, DBCore.ServerId.ToString(), "AJAX ID", MeshServersCommon.MeshDatabase.LogResourceType.SERVERID); }
            // The field is cleared before Close, so GetContextSink, which returns when server is
            // null, stops re-arming the accept loop.
            if (server != null) { HttpListener xserver = server; server = null; xserver.Close(); }
            if (timer != null) { timer.Dispose(); timer = null; }
            MessageManager.Stop();

            // Alert sessions are disposed from a copy of the table, and both alert tables are then
            // cleared.
            AlertSessionsCookies.Clear();
            clist = new ArrayList(AlertSessions.Values);
            foreach (AjaxAlertSession session in clist) { session.Dispose(); }
            AlertSessions.Clear();
            SoftwareManager.Manager.SetTracking("AjaxSessions", AlertSessions.Count.ToString());

            // The HTTP list is locked only while copying and clearing, so session disposal runs
            // outside the lock.
            lock (HttpSessions) { clist = new ArrayList(HttpSessions); }
            foreach (AjaxHttpSession session in clist) { session.Dispose(); }
            lock (HttpSessions) { HttpSessions.Clear(); }
            SoftwareManager.Manager.SetTracking("HttpSessions", HttpSessions.Count.ToString());

            // Swarm sessions are disposed while the table's lock is held.
            lock (SwarmSessions)
            {
                clist = new ArrayList(SwarmSessions.Values);
                foreach (LocalSwarmServer session in clist) { session.Dispose(); }
                SwarmSessions.Clear();
            }
            SoftwareManager.Manager.SetTracking("SwarmSessions", SwarmSessions.Count.ToString());

            // After database connections close, Server is cleared, so DatabaseShutdown no longer
            // raises OnFatalError.
            MeshServersCommon.DBCore.CloseAllDbConnections();
            Server = null;
            if (critical) { MeshLogger.Log(MeshLogger.Message.ServerFault, null); } else { MeshLogger.Log(MeshLogger.Message.ServerStop, null); }
        }

        // Called to do many timeout items on each timer tick
        private void timer_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
        {
            try
            {
                // Records whether an alert or HTTP session was dropped, so OnAnySessionsListChange
                // fires once per tick.
                bool sessionsListChanged = false;
                DateTime t = DateTime.Now;
                // Remove Alert session that are dead
                ArrayList alertsessionslist = new ArrayList(AlertSessions.Values);
                bool changed = false;
                foreach (AjaxAlertSession session in alertsessionslist)
                {
                    TimeSpan idletime = t.Subtract(session.lastuse);
                    if (idletime.TotalSeconds > 5 * 60)
                    {
                        AlertSessions.Remove(session.consoleidhex);
                        AlertSessionsCookies.Remove(session.ajaxcookie);
                        Debug(SoftwareManager.EventSeverity.Information, string.Format("Message:Dropping inactive alert user: {0}.", session.ajaxcookie));
                        session.Dispose();
                        changed = true;
                        sessionsListChanged = true;
                    }
                }
                // List events and tracking are raised at most once per tick, after the whole loop.
                if (changed) { if (OnAlertSessionsListChange != null) { OnAlertSessionsListChange(this); } }
                if (changed) { SoftwareManager.Manager.SetTracking("AjaxSessions", AlertSessions.Count.ToString()); }

                // Remove Http sessions that are dead
                lock (HttpSessions) { alertsessionslist = new ArrayList(HttpSessions); }
                changed = false;
                t = DateTime.Now;
                foreach (AjaxHttpSession session in alertsessionslist)
                {
                    TimeSpan idletime;
                    double usetime;
                    // lastuse is read under the list lock so the value is consistent with updates
                    // made under the same lock.
                    lock (HttpSessions) { idletime = t.Subtract(session.lastuse); usetime = idletime.TotalSeconds; }
                    if (usetime > 180)
                    {
                        // The trail is read before FailHttpContextTracking removes it, so the drop
                        // log shows how far the request got.
                        string contextCheck = (string)HttpContextTracking[session.context];
                        lock (HttpSessions)
                            HttpSessions.Remove(session);
                        Debug(SoftwareManager.EventSeverity.Information, string.Format("Message:Dropping inactive HTTP session: {0}, {1}/{2}, {3}, {4}, {5}, {6}", session.username, session.State.ToString(), session.server.CurrentState.ToString(), session.nodeidhex, session.targeturl, contextCheck, usetime));
                        // The client receives status 500 with a body such as "Error 500, HTTP
                        // request timeout, 181.5 seconds." before the session is disposed.
                        FailHttpContextTracking(session.context, 500, "HTTP request timeout, " + usetime + " seconds.");
                        session.Dispose();
                        changed = true;
                        sessionsListChanged = true;
                    }
                }
                if (changed) { if (OnHttpSessionsListChange != null) { OnHttpSessionsListChange(this); } }
                // Raised here, after both the alert and HTTP passes, so either kind of drop
                // triggers it once.
                if (sessionsListChanged) { if (OnAnySessionsListChange != null) { OnAnySessionsListChange(this); } }
                if (changed) { SoftwareManager.Manager.SetTracking("HttpSessions", HttpSessions.Count.ToString()); }


                // Remove swarm sessions that are dead
                changed = false;
                // Swarm sessions reuse t from the HTTP pass and the same 300-second limit. No
                // list-change event is raised for them; only the tracking value is updated.
                lock (SwarmSessions)
                {
                    alertsessionslist = new ArrayList(SwarmSessions.Values);
                    foreach (LocalSwarmServer session in alertsessionslist)
                    {
                        TimeSpan idletime = t.Subtract(session.LastUse);
                        if (idletime.TotalSeconds > 5 * 60)
                        {
                            // The key is rebuilt from serverid and Username in the same form used
                            // when sessions are stored.
                            SwarmSessions.Remove(session.serverid + "|" + session.Username);
                            Debug(SoftwareManager.EventSeverity.Information, string.Format("Message:Dropping inactive swarm server session: {0}.", session.Username));
                            session.Dispose();
                            changed = true;
                        }
                    }
                }
                if (changed) { SoftwareManager.Manager.SetTracking("SwarmSessions", SwarmSessions.Count.ToString()); }
            }
            catch (Exception ex)
            {
                // Any failure is logged, and the next tick tries the cleanup again from the start.
                Debug(SoftwareManager.EventSeverity.Error, "Error:Unhandled error. ", ex);
            }
        }

        // This is the HTTP processing sink function
        private void GetContextSink(IAsyncResult ar)
        {
            // After Stop clears server, a pending callback returns here and the accept loop ends.
            if (server == null) return;

            // The next accept is armed before this request is processed, so requests are handled
            // concurrently. If arming fails, server is cleared, which ends the loop.
            try { server.BeginGetContext(GetContextSink, this); }
            catch (Exception ex)
            {
                string msg = "Error:CRITICAL ERROR.";
                Debug(SoftwareManager.EventSeverity.Error, msg, ex);
                server = null;
            }

            // Get the current HTTP context
            HttpListenerContext context = null;
            // Failures are logged and leave context null, so nothing further happens for this
            // callback.
            try { context = server.EndGetContext(ar); } // This can cause "COMException: The specific semaphore does not exist" if the machine changes power state.
            catch (Exception ex)
            {
                string msg = "Error: ERROR while ending GetContext. ";
                Debug(SoftwareManager.EventSeverity.Error, msg, ex);
            }

            if (context != null)
            {
                // Counts every obtained context, including rate-limited and websocket requests.
                HttpRequests++;
                _httpResponseTracker = new HttpResponseTracker();

                // Process the request
                try
                {
                    // Rate limiting is keyed by the remote IP string. When the limit is reached,
                    // the limiter gets the response and the request is neither tracked nor routed.
                    var httpServerRateLimiter = new HttpServerRateLimiter(_doSMitigationServicesPort.RateLimitingHttpService);
                    var ip = context.Request.RemoteEndPoint.Address.ToString();
                    if (httpServerRateLimiter.HasReachedRateLimit(ip, context.Response, _httpResponseTracker))
                        return;

                    // Tracking begins only after the rate-limit check, so rejected requests never
                    // appear in HttpContextTracking.
                    AddHttpContextTracking(context);
                    ProcessContext(context);
                }
                catch (Exception ex)
                {
                    // Any exception from routing, including address lookups in GetIpAddress, ends
                    // the request with "Error 500, Internal Server Error." and removes its
                    // tracking.
                    Debug(SoftwareManager.EventSeverity.Error, ex.Message + " -- " + context.Request.Url.ToString(), ex);
                    FailHttpContextTracking(context, 500, "Internal Server Error.");
                }
            }
        }

        // Read all of an input stream
        public byte[] ReadEntireStream(Stream s)
        {
            // Copies the stream through a pooled buffer until Read returns 0, so an empty stream
            // yields an empty array. A read exception returns null.
            int len = 0;
            var buffer = MeshUtils.GetByteArray();
            var ms = MeshUtils.GetMemoryStream();
            try
            {
                while ((len = s.Read(buffer, 0, buffer.Length)) > 0) { ms.Write(buffer, 0, len); }
            }
            catch (Exception) { MeshUtils.RecycleMemoryStream(ms); return null; }
            byte[] r = ms.ToArray();
            MeshUtils.RecycleMemoryStream(ms);
            MeshUtils.RecycleByteArray(buffer);
            return r;
        }

        /// <summary>
        /// Finds name=value lines in the "WebServer" setting text, comparing names
        /// case-insensitively and taking the first match. "EnableAllowedDomains=1" gives "1"; a
        /// line such as "A=1" is skipped because '=' must be past index 1.
        /// </summary>
        private string GetWebServerValue(string settingLineName)
        {
            if (string.IsNullOrEmpty(AllowedDomainsServerSetting))
            {
                AllowedDomainsServerSetting = MeshSettings.GetSecureSettingStr("WebServer", 1);
            }

            if (string.IsNullOrEmpty(AllowedDomainsServerSetting))
            {
                return string.Empty;
            }

            string[] lines = AllowedDomainsServerSetting.Replace("\r\n", "\r").Split('\r');
            string value = null;
            foreach (var line in lines)
            {
                int i = line.IndexOf('=');
                if (i > 1)
                {
                    string name = line.Substring(0, i);
                    if (String.Compare(settingLineName, name, true) == 0)
                    {
                        value = line.Substring(i + 1);
                        break;
                    }
                }
            }

            // A missing line and an empty value both give "", so callers cannot tell them apart.
            if (string.IsNullOrEmpty(value))
            {
                return "";
            }
            return value;
        }

        /// <summary>
        /// Uses the same line parsing to find "AllowedDomains" and checks whether the request
        /// address exactly matches one entry, ignoring case. The list is logged on every call.
        /// </summary>
        private bool GetAllowedDomains(string requesDomain)
        {
            if (string.IsNullOrEmpty(AllowedDomainsServerSetting))
            {
                AllowedDomainsServerSetting = MeshSettings.GetSecureSettingStr("WebServer", 1);
            }

            if (string.IsNullOrEmpty(AllowedDomainsServerSetting))
            {
                return false;
            }

            string[] lines = AllowedDomainsServerSetting.Replace("\r\n", "\r").Split('\r');
            string value = null;
            foreach (var line in lines)
            {
                int i = line.IndexOf('=');
                if (i > 1)
                {
                    string name = line.Substring(0, i);
                    if (String.Compare("AllowedDomains", name, true) == 0)
                    {
                        value = line.Substring(i + 1);
                        Debug(SoftwareManager.EventSeverity.Information, "Message:Allowed domains for AJAX calls: " + value);
                        break;
                    }
                }
            }

            // Returns false when no AllowedDomains line exists or the request address is null or
            // empty.
            if (value == null || string.IsNullOrEmpty(requesDomain))
            {
                return false;
            }

            foreach (var entry in Regex.Split(value, @"[^\w.:\-]+"))
            {
                if (entry.Length > 0 && string.Equals(entry, requesDomain, StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Gets the ip address from the referer.
        /// </summary>
        /// <param name="context">The context.</param>
        /// <returns></returns>
        public string GetIpAddress(HttpListenerContext context)
        {
            // HttpListenerRequest.UserHostAddress is the local endpoint the request was sent to,
            // written as address:port.
            string refererUrl = context.Request.UserHostAddress;
            if (string.IsNullOrEmpty(refererUrl))
            {
                return null;
            }

            // Any colon sends the text through StripPortFromEndPoint, which handles both
            // address:port and IPv6 forms.
            if (refererUrl.Contains(":")) refererUrl = StripPortFromEndPoint(refererUrl);

            IPAddress httpAgentEndpointAddress;
            IPAddress.TryParse(refererUrl, out httpAgentEndpointAddress);

            // An IPv6 address is looked up through DNS and replaced by the first IPv4 address of
            // the host entry. A failed lookup or no IPv4 entry throws, and GetContextSink answers
            // that request with a 500.
            if (httpAgentEndpointAddress.AddressFamily == AddressFamily.InterNetworkV6)
            {
                // convert ipv6 to ipv4
                // may throw an exception. nothing to do
                httpAgentEndpointAddress = Dns.GetHostEntry(httpAgentEndpointAddress).AddressList.First(
                        x => x.AddressFamily == AddressFamily.InterNetwork);
            }


            return httpAgentEndpointAddress.ToString();
        }

        public string StripPortFromEndPoint(string endPoint)
        {
            var split = endPoint.Split(':');
            if (split.Length > 2)
            {
                endPoint = IPAddress.Parse(endPoint).ToString();
            }
            else if (split.Length == 2)
            {
                endPoint = split[0];
            }
            return endPoint;
        }

        // Process a new context
        private void ProcessContext(HttpListenerContext context)
        {

            // These fixed security headers go on every response, including OPTIONS replies,
            // redirects and 404 errors.
            context.Response.AppendHeader("content-security-policy", "default-src 'self'; style-src 'self' 'unsafe-inline'; script-src 'self' 'unsafe-inline'");
            context.Response.AppendHeader("expect-ct", "max-age=86400, enforce");
            context.Response.AppendHeader("feature-policy", "payment 'none'; microphone 'none'; geolocation 'none';");
            context.Response.AppendHeader("referrer-policy", "strict-origin");
            context.Response.AppendHeader("strict-transport-security", "max-age=31536000; includeSubDomains");
            context.Response.AppendHeader("x-content-type-options", "nosniff");
            context.Response.AppendHeader("x-frame-options", "SAMEORIGIN");
            context.Response.AppendHeader("x-robots-tag", "noindex, nofollow");
            context.Response.AppendHeader("x-xss-protection", "1; mode=block");

            // The settings value is written into the shared header table on each request. Applied
            // at the loop below, it replaces the Access-Control-Allow-Headers value copied from
            // the request just before it.
            ExtraHttpHeaders["Access-Control-Allow-Headers"] = ServerSettings.HttpHeaderAccessControlAllowHeaders;

            // Debug this HTTP call only if debugging is turn on
            if (DebugShowEachHttpCall || MeshLogger.Tracing)
            {
                string debugMsg = context.Request.HttpMethod + ": " + context.Request.Url.ToString() + ", len=" + context.Request.ContentLength64.ToString();
                if (MeshLogger.Tracing) { MeshLogger.Trace("HTTP: " + debugMsg, SoftwareManager.EventSeverity.Console); }
                if (DebugShowEachHttpCall) { OnDebugMessage?.Invoke(this, SoftwareManager.EventSeverity.Information, debugMsg); }
            }

            // Only "1" turns on the allow-list. Each such request is logged with its address
            // before and after formatting.
            if (EnableAllowedDomains == "1")
            {
                Debug(SoftwareManager.EventSeverity.Information, "Message:New AJAX request incoming from: " + context.Request.UserHostAddress);
                // strip the port off Ip Address
                var referrer = GetIpAddress(context);

                Debug(SoftwareManager.EventSeverity.Information, "Message:Formatted AJAX request address: " + referrer);
                bool allowAccess = GetAllowedDomains(referrer);
                Debug(SoftwareManager.EventSeverity.Information, "Message:" + referrer + " is allowed: " + allowAccess);

                if (allowAccess)
                {
                    Debug(SoftwareManager.EventSeverity.Information, "AJAX access granted to: " + context.Request.Url.Scheme + "://" + referrer + ":" + context.Request.RemoteEndPoint.Port.ToString());
                    context.Response.AppendHeader("Access-Control-Allow-Origin", context.Request.Url.Scheme + "://" + referrer + ":" + context.Request.RemoteEndPoint.Port.ToString());
                }
            }
            else
            {
                // With the allow-list off, any origin is allowed.
                context.Response.AppendHeader("Access-Control-Allow-Origin", "*");
            }

            //enable Cors
            if (context.Request.Headers["Access-Control-Request-Headers"] != null)
            {
                context.Response.Headers.Set("Access-Control-Allow-Headers", context.Request.Headers["Access-Control-Request-Headers"]);
            }

            //prevent Cache
            context.Response.Headers.Set("Cache-Control", "no-cache");

            // Runs after the per-request headers, so table entries win over any header of the same
            // name set above.
            foreach (string hdr in ExtraHttpHeaders.Keys) { context.Response.Headers.Set(hdr, (string)ExtraHttpHeaders[hdr]); }

            // The method name is compared case-sensitively. Preflight requests get 200 with the
            // allowed methods and are closed without routing.
            if (context.Request.HttpMethod.Equals("OPTIONS"))
            {
                context.Response.StatusCode = 200;
                context.Response.Headers.Add("Allow", "OPTIONS,GET,POST");
                context.Response.Headers.Add("Public", "OPTIONS,GET,POST");

                //enable Cors
                if (context.Request.Headers["Access-Control-Request-Headers"] != null)
                {
                    // Set again after the extra headers, so preflight replies echo the headers the
                    // browser asked for instead of the configured list.
                    context.Response.Headers.Set("Access-Control-Allow-Headers", context.Request.Headers["Access-Control-Request-Headers"]);
                }

                CloseHttpContextTracking(context);
                return;
            }

            bool unknownPath = false;
            // LocalPath has no query string. The prefix is stripped only for requests on a port
            // other than AjaxPort, and those are marked unknownPath, which blocks the cookie-based
            // redirection routes below.
            string url = context.Request.Url.LocalPath;
            if ((ServerSettings.AjaxPrefix != null) && (url.StartsWith(ServerSettings.AjaxPrefix)) && (context.Request.Url.Port != ServerSettings.AjaxPort))
            {
                // Either form of prefix leaves the leading slash: "/ajax/alertstart" with prefix
                // "/ajax/" is cut at 6 - 1 = 5, and with prefix "/ajax" at 5, both giving
                // "/alertstart".
                url = ServerSettings.AjaxPrefix.EndsWith("/") ? url.Substring(ServerSettings.AjaxPrefix.Length - 1) : url.Substring(ServerSettings.AjaxPrefix.Length);
                unknownPath = true;
            }

            // Get the request AJAX cookie if present
            string ajaxCookie = context.Request.QueryString["AC"];
            // The AC query parameter wins, and the AC header is used only when the parameter is
            // missing or empty.
            if ((ajaxCookie == null) || (ajaxCookie.Length == 0)) { ajaxCookie = context.Request.Headers["AC"]; }

            // Check if we have a websocket request                
            if (context.Request.Headers["Sec-WebSocket-Version"] != null)
            {
                // Any request carrying Sec-WebSocket-Version becomes a websocket session before
                // path routing, whatever its path.
                CreateNewWebSocketSession(context, ajaxCookie);
                return;
            }

            // Starts empty and is used only by the routing-cookie handler.
            Hashtable parms = new Hashtable();
            
            // This route is checked even for prefix-stripped paths. Segments come from the
            // unstripped request URL, so "/MeshR2TX/redirection" already has three: "/",
            // "MeshR2TX/" and "redirection".
            if (url.StartsWith("/MeshR2TX/redirection") && (context.Request.Url.Segments.Length > 2))
            {
                _processContextAmt.ProcessMeshR2TxForRedirection(this, context, unknownPath);
                return;
            }
            else if (unknownPath == false && (context.Request.Cookies["MeshR2TX"] != null) && (url.StartsWith("/mesh-rlogin-digest")) && (context.Request.Url.Segments.Length == 2))
            {
                // Needs the MeshR2TX cookie and exactly two segments, as in "/mesh-rlogin-digest",
                // which gives "/" and "mesh-rlogin-digest".
                _processContextAmt.ProcessRedirectionForLoginUnderDigestAuth(this, context);
                return;
            }
            else if ((unknownPath == false) && (context.Request.Cookies["MeshR2TX"] != null))
            {
                // Any other request with the MeshR2TX cookie on an unprefixed path goes here
                // whatever its path, so the alert routes below never see such requests. A true
                // result means the HTTP session list changed.
                if (_processContextAmt.ProcessRedirection(this, context, url))
                {
                    OnHttpSessionsListChange?.Invoke(this);
                    OnAnySessionsListChange?.Invoke(this);
                }
                return;
            }
            else if (url.Equals("/alertstart"))
            {
                // Each alert handler returns true when the alert session list changed, which
                // triggers the list events. Path matching here is exact and case-sensitive.
                if (AjaxProcessContextHelper.Process_alertstart(this, context, ajaxCookie))
                {
                    if (OnAlertSessionsListChange != null) { OnAlertSessionsListChange(this); }
                    if (OnAnySessionsListChange != null) { OnAnySessionsListChange(this); }
                }
                return;
            }
            else if (url.Equals("/alertfetch"))
            {
                if (AjaxProcessContextHelper.Process_alertfetch(this, context, ajaxCookie))
                {
                    if (OnAlertSessionsListChange != null) { OnAlertSessionsListChange(this); }
                    if (OnAnySessionsListChange != null) { OnAnySessionsListChange(this); }
                }
                return;
            }
            else if (url.Equals("/alertstop"))
            {
                if (AjaxProcessContextHelper.Process_alertstop(this, context, ajaxCookie))
                {
                    if (OnAlertSessionsListChange != null) { OnAlertSessionsListChange(this); }
                    if (OnAnySessionsListChange != null) { OnAnySessionsListChange(this); }
                }
                return;
            }
            else if (url.Equals("/msgpost"))
            {
                // Messages posted here change no session list, so no event is raised.
                AjaxProcessContextHelper.Process_msgpost(this, context, ajaxCookie);
                return;
            }
            else if (url.Equals("/getroutingcookie"))
            {
                AjaxProcessContextHelper.Process_getroutingcookie(this, context, ajaxCookie, parms);
                return;
            }
            // General page
            else if (url.Equals("/"))
            {
                // The root path returns a general page built with the product version.
                AjaxProcessContextHelper.Process_general(this, context, Application.ProductVersion);
                return;
            }

            // An unmatched request is logged, answered with a 404 and removed from tracking.
            string data = "Warning:Unhandled HTTP call: " + context.Request.HttpMethod + ":" + context.Request.Url + " From " + context.Request.UserHostName + " At " + context.Request.RemoteEndPoint.Address + ":" + context.Request.RemoteEndPoint.Port + " Agent: " + context.Request.UserAgent;
            Debug(SoftwareManager.EventSeverity.Warning, data);
            FailHttpContextTracking(context, 404, "Not Found.");
            return;
        }

        // Update the session list on this window collection
        public void UpdateSessionsList()
        {
            // Raises only the alert and combined list events; HTTP list subscribers are not
            // notified.
            if (OnAlertSessionsListChange != null) { OnAlertSessionsListChange(this); }
            if (OnAnySessionsListChange != null) { OnAnySessionsListChange(this); }
        }

        // Remove an alert session from the list
        public void RemoveWSAlertSession(AjaxAlertSession session)
        {
            // Removes the websocket session by console id, notifies listeners, updates the count
            // and then disposes the session; a null session is ignored.
            if (session == null) return;
            lock (AlertWSSessions) { try { AlertWSSessions.Remove(session.consoleidhex); } catch (Exception) { } }
            if (OnAlertSessionsListChange != null) { OnAlertSessionsListChange(this); }
            if (OnAnySessionsListChange != null) { OnAnySessionsListChange(this); }
            SoftwareManager.Manager.SetTracking("WebSocketSessions", AlertWSSessions.Count.ToString());
            session.Dispose();
        }

        // Remove an HTTP session from the list
        public void RemoveHttpSession(AjaxHttpSession session)
        {
            // Removes the session and notifies listeners without disposing it, unlike
            // RemoveWSAlertSession.
            lock (HttpSessions) { HttpSessions.Remove(session); }
            if (OnHttpSessionsListChange != null) { OnHttpSessionsListChange(this); }
            if (OnAnySessionsListChange != null) { OnAnySessionsListChange(this); }
            SoftwareManager.Manager.SetTracking("HttpSessions", HttpSessions.Count.ToString());
        }

        // Remove a swarm session from the list
        public void RemoveSwarmSession(LocalSwarmServer session)
        {
            // Sessions with a null Username are skipped.
            if (session.Username != null)
            {
                // Only this session's own entry is removed; a newer connection that replaced it stays.
                lock (SwarmSessions) { if (SwarmSessions[session.serverid + "|" + session.Username] == session) { SwarmSessions.Remove(session.serverid + "|" + session.Username); } }
                SoftwareManager.Manager.SetTracking("SwarmSessions", SwarmSessions.Count.ToString());
            }
        }

        // Called when an async HttpListenerContext write operation is done.
        public void WriteEndSinkClose(IAsyncResult r)
        {
            // Completion callback for an async response write that passed the context as its
            // state. It ends the write, closes the response and untracks it, and write or close
            // errors are ignored so untracking still happens.
            HttpListenerContext context = (HttpListenerContext)r.AsyncState;
            try { context.Response.OutputStream.EndWrite(r); } catch (Exception) { }
            try { context.Response.Close(); } catch (Exception) { }
            RemoveHttpContextTracking(context);
        }

        public static void DatabaseShutdown(object sender, EventArgs e)
        {
            // Static handler for database critical failure. It does nothing before Start or after
            // Stop, while Server is null.
            if (Server != null) { if (Server.OnFatalError != null) { Server.OnFatalError(Server, null); } }
        }

        public async void CreateNewWebSocketSession(HttpListenerContext context, string ajaxCookie)
        {
            WebSocketContext wscontext = null;
            // The handshake is accepted with subprotocol "base64". A failed upgrade is logged and
            // answered with a 500.
            try { wscontext = await context.AcceptWebSocketAsync("base64"); }
            catch (Exception ex)
            {
                string msg = "Error:This server does not support websocket on this port.";
                Debug(SoftwareManager.EventSeverity.Error, msg, ex);
                FailHttpContextTracking(context, 500, "This server does not support websocket on this port.");
                return;
            }
            // The session object is created and not kept by this method. A constructor failure is
            // answered with the same 500 as a failed handshake.
            try { new AjaxWebSocketSession(this, context, wscontext, ajaxCookie); }
            catch (Exception ex)
            {
                string msg = "Error:This server does not support websocket on this port.";
                Debug(SoftwareManager.EventSeverity.Error, msg, ex);
                FailHttpContextTracking(context, 500, "This server does not support websocket on this port.");
                return;
            }
        }

        private void SyncUpWebApplicationSettings()
        {
            // The site service is built with null dependencies and initialized with false. A
            // failed initialization logs an error and stops the sync.
            var _siteService = new MeshServersCommon.code.SiteService.SiteService(null, null, null, null);

            if (!_siteService.Initialize(false))
            {
                Debug(SoftwareManager.EventSeverity.Error, "Unable to initialize SiteService. See log file for more details.");
                return;
            }

            // Get the application name
            string webName = _siteService.GetApplicationSettingsValue("name2");

            // Find all Ajax server settings and push it to local web application file
            Hashtable applicationSettings;
            // Reads the settings of the site named by the "name2" application setting and writes
            // them back through the same service. An empty set or a failed write logs an error.
            var s = _siteService.GetSiteApplicationSettings(webName, out _);
            applicationSettings = s;
            if ((applicationSettings.Count == 0) || (!_siteService.SetSiteApplicationSettings(applicationSettings)))
            {
                Debug(SoftwareManager.EventSeverity.Error, "Unable to sync web site application settings. See log file for more details.");
                return;
            }

            Debug(SoftwareManager.EventSeverity.Information, "Web site application settings are successfully synced.");
        }

        private static string SanitizeForLog(string input)
        {
            if (string.IsNullOrEmpty(input))
                return string.Empty;

            // \p{C} matches the Unicode "Other" categories (control, format, private-use,
            // surrogate and unassigned), so "a\r\nb" becomes "ab". If matching exceeds one second,
            // a RegexMatchTimeoutException is thrown to the Debug caller.
            return Regex.Replace(
                input,
                @"[\p{C}]+",
                string.Empty,
                RegexOptions.None,
                TimeSpan.FromSeconds(1) // safety if big logs
            );
        }
    }
}
#pragma warning restore CS8600
#pragma warning restore CS8602
#pragma warning restore CS8604
#pragma warning restore CS8629
#pragma warning restore CS8618
