/*
 * Entry point that builds the recovery server's dependencies by hand, wraps the server in an
 * EmaServerLoader and runs it until no restart is asked for. Process-wide handlers log unhandled
 * exceptions and, on process exit, stop the loader and write a stop audit entry. The message
 * manager is passed as null, so the server creates its own on Start. The nested using blocks
 * dispose the loader, then the server, then the software manager wrapper.
 */
using System;
using EmaRecoveryServer.code;
using EmaRecoveryServer.code.HttpProtocolListener;
using EmaRecoveryServer.code.OneClickRecovery;
using MeshInterface;
using MeshServersCommon;
using MeshServersCommon.code;
using MeshServersCommon.code.DB;
using MeshServersCommon.code.DB.Managers;
using MeshServersCommon.code.DB.Repositories;
using MeshServersCommon.code.DB.Wrappers;
using MeshServersCommon.code.FileManagement;
using MeshServersCommon.code.Logging;
using MeshServersCommon.code.Logging.Wrappers;
using MeshServersCommon.code.NamedPipe;
using MeshServersCommon.code.ServerSettings;
using MeshServersCommon.code.TcpStack;
using static MeshServersCommon.MeshDatabase;

namespace EmaRecoveryServer
{
    internal class Program
    {
        private static EmaServerLoader _emaServerLoader;

        private const string Source = "Recovery Server";
        private const string ServerName = "RecoveryServer";

        [STAThread]
        public static void Main(string[] args)
        {
            // Only logs the exception; it does not stop or restart the server.
            AppDomain.CurrentDomain.UnhandledException += UnhandledExceptionEventSink;
            AppDomain.CurrentDomain.ProcessExit += CurrentDomain_ProcessExit;
            // Sets the TLS protocol versions for all ServicePointManager-based connections in the
            // process before any network object is created.
            System.Net.ServicePointManager.SecurityProtocol = MeshUtils.GetSupportedSecurityProtocolType(false);

            var emaLogger = new EmaLoggerWrapper();
            var argsParser = new EmaServerArgsParser();
            var args2 = argsParser.Parse(args);
            var certificateOperations = new CertificateOperations(new MeshSettings(), new MeshDatabaseWrapper());
            var serverCommonDb = new ServerCommonDb(new DBCoreWrapper());
            var serverSettingManager = new ServerSettingManager(new ServerSettingRepository());
            var mtlsSettings = new MtlsSettings(EmaServerComponentType.Type.Recovery);
            var emaAuditLogger = new EmaAuditLogger();
            var timeProvider = new TimeProvider();
            var ocrService = new OneClickRecoveryService(new FileSystemUtils(), new ManageabilityServerSettings(serverSettingManager), timeProvider, emaAuditLogger);
            using (var softwareManagerWrapper = new SoftwareManagerWrapper(true))
            using (var centralServer = new EmaCentralRecoveryServer(softwareManagerWrapper, certificateOperations, serverCommonDb, serverSettingManager, emaLogger, emaAuditLogger, mtlsSettings, null, new HttpListenerService(ocrService), args2.PipeManager))
            using ( _emaServerLoader = new EmaServerLoader(centralServer, timeProvider, emaLogger, Environment.UserInteractive))
            {
                try
                {
                    // Must run before Run so logging and the server identity are set up before the
                    // server starts and records audit entries.
                    _emaServerLoader.InitializeLogAndId(Source, ServerName, args2.StartTrace);
                    _emaServerLoader.ServerStartStopAuditLog(LogEventAction.Starting, "Server started");
                    // Each Run blocks until the loader's Stop releases it; a restart signal or a
                    // fatal error sets IsRestartRequested, and the loop starts the same server
                    // instance again.
                    do
                    {
                        _emaServerLoader.Run();
                    } while (_emaServerLoader.IsRestartRequested);
                }
                catch (Exception ex)
                {
                    // Logged here, after which the using blocks still dispose the loader, server
                    // and wrapper.
                    MeshLogger.Log(MeshLogger.Message.Exception, ex.Message, "", "");
                }
            }
        }

        public static void UnhandledExceptionEventSink(object sender, UnhandledExceptionEventArgs args)
        {
            // Logging failures are swallowed so the handler itself never throws during an
            // unhandled-exception event.
            if (args?.ExceptionObject == null) { return; }
            try { MeshLogger.Log(MeshLogger.Message.Exception, (args.ExceptionObject).ToString(), "", ""); }
            catch (Exception) {  }
        }

        private static void CurrentDomain_ProcessExit(object sender, EventArgs e)
        {
            // Relies on the static field assigned in Main; the stop audit entry is written after
            // the server has been stopped.
            _emaServerLoader.Stop();
            _emaServerLoader.ServerStartStopAuditLog(LogEventAction.Stopping, "Server stopped");
        }
    }
}
