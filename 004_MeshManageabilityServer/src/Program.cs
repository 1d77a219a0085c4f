/*
 * Runs the main form in a loop, building a new one whenever the previous one closes with the UI
 * culture changed or Restart set, then disposes the SoftwareManager singleton. Both exception
 * sinks log through MeshLogger.
 */
using System;
using System.Windows.Forms;
using System.Threading;
using System.Globalization;
using MeshServersCommon;
using System.Security.Cryptography.X509Certificates;

namespace MeshManageabilityServer
{
    static class Program
    {
        /// <summary>
        /// Cleared at the start of each pass; setting it before the form closes requests another
        /// pass.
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
            // CatchException sends UI-thread exceptions to ExceptionSink; exceptions on other
            // threads reach UnhandledExceptionEventSink.
            Application.SetUnhandledExceptionMode(UnhandledExceptionMode.CatchException);
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            CultureInfo ci;
            do
            {
                Restart = false;
                DBCore.ServerId = 0;
                // Captured before Run; if the form changes CurrentUICulture, the loop condition
                // differs and a new form is built under the new culture.
                ci = System.Threading.Thread.CurrentThread.CurrentUICulture;
                Application.Run(new MainForm(args));
            }
            while (!ci.Equals(System.Threading.Thread.CurrentThread.CurrentUICulture) || Restart);

            if (SoftwareManager.Manager != null)
                SoftwareManager.Manager.Dispose();
            SoftwareManager.Manager = null;
        }

        public static void ExceptionSink(Object sender, ThreadExceptionEventArgs args)
        {
            // Each logging call has its own try, so a failing logger cannot raise a second
            // exception from the handler.
            try { MeshLogger.Log(MeshLogger.Message.Exception, args.Exception.ToString()); } catch (Exception) { }
            try { MeshLogger.Trace(args.Exception.ToString(), SoftwareManager.EventSeverity.Error); } catch (Exception) { }
        }

        public static void UnhandledExceptionEventSink(Object sender, UnhandledExceptionEventArgs args)
        {
            try { MeshLogger.Log(MeshLogger.Message.Exception, args.ExceptionObject.ToString()); } catch (Exception) { }
            try { MeshLogger.Trace(args.ExceptionObject.ToString(), SoftwareManager.EventSeverity.Error); } catch (Exception) { }
        }
    }
}
