/*
 * Entry point for the server's Windows Forms host. It installs exception sinks that log and trace,
 * stops at once without .NET 4.5, and then runs MainForm in a loop. The loop runs the form again
 * when Restart is set or the UI culture changed while it ran, and it resets DBCore.ServerId on
 * each pass. After the loop ends, the shared SoftwareManager is disposed and cleared.
 */
using System;
using System.Windows.Forms;
using MeshServersCommon;
using MeshInterface;
using System.ServiceProcess;

namespace MeshAjaxServer
{
    static class Program
    {
        /// <summary>
        /// Set to true to make Main run the main form again after it closes.
        /// </summary>
        public static bool Restart = false;

        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        [STAThread]
        static void Main(string[] args)
        {
            Application.ThreadException += new System.Threading.ThreadExceptionEventHandler(ExceptionSink);
            AppDomain.CurrentDomain.UnhandledException += new UnhandledExceptionEventHandler(UnhandledExceptionEventSink);
            // CatchException sends exceptions thrown in form event handlers to ExceptionSink
            // instead of ending the process.
            Application.SetUnhandledExceptionMode(UnhandledExceptionMode.CatchException, true);

            //Check that we have .NET framework 4.5 or higher by comparing the .NetFramework to a new class added in 4.5 that's not present in 4.0
            if (Type.GetType("System.Reflection.ReflectionContext", false) == null)
            {
                // The message box appears only in an interactive session, not when running as a
                // service.
                if (Environment.UserInteractive == true) { MessageBox.Show("This application required .NET Framework 4.5", "EMA AJAX server", MessageBoxButtons.OK, MessageBoxIcon.Error); }
                return;
            }

            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            System.Globalization.CultureInfo cultureInfo;
            do
            {
                // Each pass resets Restart and the server id and records the current UI culture;
                // Application.Run blocks until the form closes.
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
            // Logging and tracing each have their own catch, so a failing logger cannot throw out
            // of the handler.
            try { MeshServersCommon.MeshLogger.Log(MeshLogger.Message.Exception, args.Exception.ToString()); } catch (Exception) { }

            try
            {
                MeshLogger.Trace(args.Exception.ToString(), SoftwareManager.EventSeverity.Console);
            }
            catch (Exception) { }
        }

        public static void UnhandledExceptionEventSink(object sender, UnhandledExceptionEventArgs args)
        {
            try { MeshServersCommon.MeshLogger.Log(MeshLogger.Message.Exception, ((Exception)(args.ExceptionObject)).ToString()); } catch (Exception) { }

            try
            {
                MeshLogger.Trace(((Exception)(args.ExceptionObject)).ToString(), SoftwareManager.EventSeverity.Console);
            }
            catch (Exception) { }
        }
    }
}
