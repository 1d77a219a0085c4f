/*
 * Hosts one ICentralServer and drives its lifecycle. Run resets the wait handle and restart flag,
 * launches a task that subscribes to the server's events and calls Start, then blocks until Stop
 * sets the handle. Stop unsubscribes, stops the server, logs a stop or fault, cancels the task
 * token and releases Run. A restart signal or fatal error sets IsRestartRequested before stopping,
 * so Main calls Run again; a failed Start stops the server without that flag, so Main's loop ends.
 */
using System;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using MeshServersCommon;
using MeshServersCommon.code;
using MeshServersCommon.code.Logging.Wrappers;
using static MeshServersCommon.MeshDatabase;

namespace EmaRecoveryServer.code
{
    public class EmaServerLoader : IEmaServerLoader
    {
        private const int RestartServiceSignal = 1;

        #region Injection variables

        private readonly ICentralServer _centralServer;
        private readonly ITimeProvider _timeProvider;
        private readonly IEmaLogger _emaLogger;
        private readonly bool _isUserInteractive;

        #endregion Injection variables

        #region Task variables

        private Task _serverTask;
        private CancellationToken _serverTaskCancellationToken;
        /// <summary>
        /// Manual reset, so once Stop sets it, it stays set until the next Run resets it.
        /// </summary>
        private readonly EventWaitHandle _serverEventWaitHandle;

        #endregion Task variables

        #region Thread

        public CancellationTokenSource TokenSource { get; set; }

        #endregion Thread

        #region Properties

        public bool IsRestartRequested { get; private set; }

        #endregion Properties

        /// <summary>
        /// Taken only on the fatal-error path, so concurrent fatal errors stop the server one at a
        /// time.
        /// </summary>
        private readonly object _stopLock = new object();

        public EmaServerLoader(ICentralServer centralServer, ITimeProvider timeProvider, IEmaLogger emaLogger, bool isUserInteractive)
        {
            _centralServer = centralServer;
            _timeProvider = timeProvider;
            _emaLogger = emaLogger;
            _isUserInteractive = isUserInteractive;
            _serverEventWaitHandle = new EventWaitHandle(false, EventResetMode.ManualReset);
        }

        public void Run()
        {
            // Has to happen before the launch, otherwise a handle left set by the previous Stop
            // would let WaitOne return at once.
            _serverEventWaitHandle.Reset();
            IsRestartRequested = false;
            // With no server, Run returns with IsRestartRequested false, so Main's loop ends.
            if (_centralServer == null) { return; }

            LaunchServerTask();

            _serverEventWaitHandle.WaitOne(); // This keeps the process from closing until canceled.
        }

        private void ServerLaunch()
        {
            try
            {
                // Subscriptions are added on each launch and removed in Stop, so a restart does
                // not attach duplicate handlers.
                _centralServer.Signal += CentralServer_Signal;
                _centralServer.FatalError += CentralServer_FatalError;
                _centralServer.DebugMessage += CentralServer_DebugMessage;
                _centralServer.Start();
                DisplayEvent(SoftwareManager.EventSeverity.Information,
                             $"Server Started, ProcessID={Process.GetCurrentProcess().Id}");
            }
            catch (Exception ex)
            {
                _emaLogger.Log(MeshLogger.Message.Exception, ex.Message);
                // Releases Run with IsRestartRequested still false, so a startup failure ends the
                // process instead of looping.
                Stop();
            }
        }

        private void LaunchServerTask()
        {
            TokenSource?.Dispose();
            TokenSource = new CancellationTokenSource();
            _serverTaskCancellationToken = TokenSource.Token;
            // Start runs on a pool thread while Run's caller blocks on the wait handle.
            _serverTask = new Task(ServerLaunch, _serverTaskCancellationToken);
            _serverTask.Start();
        }


        public void Stop(bool isCritical = false)
        {
            try
            {
                DisplayEvent(SoftwareManager.EventSeverity.Information, $"Stopping Server, ProcessID={Process.GetCurrentProcess().Id}");
                if (_centralServer != null)
                {
                    _centralServer.Signal -= CentralServer_Signal;
                    _centralServer.FatalError -= CentralServer_FatalError;
                    _centralServer.DebugMessage -= CentralServer_DebugMessage;
                    _centralServer.Stop(isCritical);
                }

                // A critical stop is logged as a server fault, any other stop as a normal server
                // stop.
                _emaLogger.Log(isCritical ? MeshLogger.Message.ServerFault : MeshLogger.Message.ServerStop, null);
                TokenSource?.Cancel();

                // Allows the Run function to exit, The process or service will close
                _serverEventWaitHandle?.Set();
            }
            catch (Exception ex) { _emaLogger.Log(MeshLogger.Message.Exception, ex.Message); }
        }

        private void CentralServer_Signal(int signal)
        {
            // Only the restart value is acted on; any other signal value is ignored.
            if (signal == RestartServiceSignal)
            {
                IsRestartRequested = true;
                Stop();
            }
        }

        private void CentralServer_FatalError(object sender, EventArgs e)
        {
            lock (_stopLock)
            {
                IsRestartRequested = true;
                Stop(true);
            }
        }

        private void CentralServer_DebugMessage(ICentralServer sender, SoftwareManager.EventSeverity type, string message)
        {
            // Console output is produced only for an interactive session, such as running from a
            // command prompt.
            if (!_isUserInteractive) { return; }

            var sname = (sender != null) ? sender.CentralServerName : String.Empty;
            Console.WriteLine($@"{_timeProvider.Now()}|{type}|{sname} - {message}");
        }

        public void DisplayEvent(SoftwareManager.EventSeverity type, string msg)
        {
            // With a server present the message goes through its Debug, which raises DebugMessage
            // and so still reaches the console handler.
            if (_centralServer != null) { _centralServer.Debug(type, msg); }
            else { CentralServer_DebugMessage(null, type, msg); }
        }

        public void Dispose()
        {
            // Stops first so the server is shut down before it, the task, the token source and the
            // wait handle are disposed.
            Stop();
            _centralServer?.Dispose();
            _serverTask?.Dispose();
            TokenSource?.Dispose();
            _serverEventWaitHandle?.Dispose();
        }

        public void InitializeLogAndId(string source, string serverName, bool startTrace)
        {
            _emaLogger.InstallLog(source, false, false);
            MeshSettings.Setup(serverName);

            // Trace logging starts only when "-trace" was given on the command line.
            if (startTrace) { _emaLogger.StartTrace(null); }
        }

        public void ServerStartStopAuditLog(LogEventAction eventAction, string eventMessage)
        {
            // Delegates to the server's audit writer, so the server must have been supplied to the
            // constructor.
            _centralServer.RecordDbAuditLog(eventAction, eventMessage);
        }
    }
}
