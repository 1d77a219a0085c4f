using System;
using System.Windows.Forms;
using MeshServersCommon;

namespace MeshServer
{
    /// <summary>
    /// Entry point for the swarm server process; runs MainForm in a loop so the server can be
    /// restarted without restarting the process.
    /// </summary>
    static class Program
    {
        /// <summary>
        /// Set to true to make Main run MainForm again after it closes instead of exiting.
        /// </summary>
        public static bool Restart = false;

        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        [STAThread]
        static void Main(string[] args)
        {
            // Handlers are hooked before any form exists so that exceptions thrown during startup
            // are also logged.
            Application.ThreadException += new System.Threading.ThreadExceptionEventHandler(ExceptionSink);
            AppDomain.CurrentDomain.UnhandledException += new UnhandledExceptionEventHandler(UnhandledExceptionEventSink);
            Application.SetUnhandledExceptionMode(UnhandledExceptionMode.CatchException, true);

            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            System.Globalization.CultureInfo cultureInfo;
            // The form is run again whenever the UI culture was changed while it was open or
            // Restart was set; the server id is reset before each run.
            do
            {
                Restart = false;
                DBCore.ServerId = 0;
                cultureInfo = System.Threading.Thread.CurrentThread.CurrentUICulture;
                Application.Run(new MainForm(args));
            } while (cultureInfo.Equals(System.Threading.Thread.CurrentThread.CurrentUICulture) == false || Restart == true);

            // Dispose the software manager
            if (SoftwareManager.Manager != null) SoftwareManager.Manager.Dispose();
            SoftwareManager.Manager = null;
        }

        public static void ExceptionSink(object sender, System.Threading.ThreadExceptionEventArgs args)
        {
            try { MeshLogger.Log(MeshLogger.Message.Exception, args.Exception.ToString()); } catch (Exception) { }
            try { MeshLogger.Trace(args.Exception.ToString(), SoftwareManager.EventSeverity.Error); } catch (Exception) { }
        }

        public static void UnhandledExceptionEventSink(object sender, UnhandledExceptionEventArgs args)
        {
            try { MeshLogger.Log(MeshLogger.Message.Exception, args.ExceptionObject.ToString()); } catch (Exception) { }
            try { MeshLogger.Trace(args.ExceptionObject.ToString(), SoftwareManager.EventSeverity.Error); } catch (Exception) { }
        }
    }
}
