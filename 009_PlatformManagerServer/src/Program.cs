/*
 * Entry point for both the Windows service and the desktop program, chosen by the command-line
 * arguments. Install and uninstall switches go to the framework's installer helper, which relies
 * on the RunInstaller class in this assembly. Any other arguments either run the program normally
 * or run an update flow. A normal run starts in service mode when the session is not interactive,
 * and otherwise opens the main window as a single instance. The update flow may stop the installed
 * service, copies this executable's folder into the target folder, then launches the new
 * executable or restarts the service, logging each step to the update log.
 */
using System;
using System.Configuration.Install;
using System.IO;
using System.Linq;
using System.Reflection;
using System.ServiceProcess;
using System.Threading;
using System.Windows.Forms;

namespace PlatformManagerServer
{
    static class Program
    {
        private const string UpdateLogFileName = "updatelog";

        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        [STAThread]
        static void Main(string[] args)
        {
            // Both handlers write an exception file with the assembly version and exit. Catch mode
            // sends UI-thread exceptions to ExceptionSink instead of the default error dialog.
            Application.ThreadException += ExceptionSink;
            AppDomain.CurrentDomain.UnhandledException += UnhandledExceptionEventSink;
            Application.SetUnhandledExceptionMode(UnhandledExceptionMode.CatchException, true);
            // ReflectionContext exists only from .NET Framework 4.5 onward, so its absence means
            // an older runtime and the program quits. The error box is shown only when someone can
            // see it.
            if (Type.GetType("System.Reflection.ReflectionContext", false) == null)
            {
                if (Environment.UserInteractive)
                {
                    MessageBox.Show(@"This application required .NET Framework 4.5", @"Platform Manager Server", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
                return;
            }

            // The arguments are joined with no separator before matching, so only a single switch
            // matches: "/Install" becomes "/install" and matches, while "-install x" becomes
            // "-installx" and falls to the default branch.
            switch (string.Concat(args).ToLower())
            {
                case "/install":
                case "-install":
                case "--install":
                    if (!Utils.IsAdministrator())
                    {
                        MessageBox.Show(@"Must be administrator to perform this operation", @"Service Installer");
                        break;
                    }
                    // A failed install is reported in a message box, while a failed uninstall at
                    // the next case is ignored silently.
                    try { ManagedInstallerClass.InstallHelper(new[] { Assembly.GetExecutingAssembly().Location }); }
                    catch (Exception ex) { MessageBox.Show(ex.ToString(), @"Service Installer"); }
                    break;
                case "/uninstall":
                case "-uninstall":
                case "--uninstall":
                    if (!Utils.IsAdministrator())
                    {
                        MessageBox.Show(@"Must be administrator to perform this operation", @"Service UnInstaller");
                        break;
                    }
                    try { ManagedInstallerClass.InstallHelper(new[] { @"/u", Assembly.GetExecutingAssembly().Location }); }
                    catch (Exception) { }
                    break;
                default:
                    DirectoryInfo updateDir = null;
                    var update = false;
                    var serviceUpdate = false;
                    foreach (var value in args)
                    {
                        // The length check needs at least one character after the prefix, so a
                        // bare "-update:" is ignored. For "-update:C:\new", the folder is
                        // "C:\new". If both switches appear, both flags are set and the last one
                        // decides the folder.
                        if ((value.Length > 8) && (string.Compare(value.Substring(0, 8), @"-update:", StringComparison.OrdinalIgnoreCase) == 0))
                        {
                            update = true;
                            updateDir = new DirectoryInfo(value.Substring(8));
                        }
                        if ((value.Length > 11) && (string.Compare(value.Substring(0, 11), @"-srvupdate:", StringComparison.OrdinalIgnoreCase) == 0))
                        {
                            serviceUpdate = true;
                            updateDir = new DirectoryInfo(value.Substring(11));
                        }
                    }

                    RunApplicationOrUpdateFlow(serviceUpdate, update, updateDir);
                    break;
            }
        }

        public static void ExceptionSink(object sender, ThreadExceptionEventArgs args)
        {
            // Version is a static field, so it is already set by the time either handler runs.
            Utils.GenerateExceptionFile(Utils.ExceptionFileName, args.Exception, Version);
            Application.Exit();
        }

        public static void UnhandledExceptionEventSink(object sender, UnhandledExceptionEventArgs args)
        {
            Utils.GenerateExceptionFile(Utils.ExceptionFileName, (Exception)args.ExceptionObject, Version);
            Application.Exit();
        }

        private static void RunApplicationOrUpdateFlow(bool srvUpdate, bool update, DirectoryInfo updateDir)
        {
            // With neither flag set, the program starts normally. The update flow runs only when a
            // flag and a folder were given.
            if (!update && !srvUpdate)
            {
                RunApplication();
                return;
            }
            if (updateDir == null)
            {
                return;
            }

            RunUpdateFlow(srvUpdate, update, updateDir);
        }

        private static void RunApplication()
        {
            // A non-interactive session means the service control manager launched the process.
            // Mono is never interactive: there mono-service runs the program in a domain of its own.
            if (!Environment.UserInteractive && ((Type.GetType("Mono.Runtime") == null) || !AppDomain.CurrentDomain.IsDefaultAppDomain()))
            {
                RunInServiceMode();
                return;
            }

            RunInGuiMode();
        }

        private static void RunInServiceMode()
        {
            try
            {
                ServiceBase[] servicesToRun = { new PlatformManagerService() };
                // ServiceBase.Run blocks until the service stops. The nested try keeps a failure
                // while logging from escaping.
                ServiceBase.Run(servicesToRun);
            }
            catch (Exception exception)
            {
                try { Utils.GenerateExceptionFile(Utils.ExceptionFileName, exception, Version); }
                catch (Exception)
                { }
            }
        }

        private static void RunInGuiMode()
        {
            // The named mutex is shared by every process on the session. The first instance
            // creates and owns it, so its WaitOne(0) succeeds at once, while a later instance
            // fails the zero-timeout wait and returns after the message. The name string is used
            // as it stands.
            using (var mutex = new Mutex(true, "PlatformManager-aofh3894230ncslkc"))
            {
                if (!mutex.WaitOne(0, false))
                {
                    MessageBox.Show(@"Only one instance of this application allowed to run at any give time.");
                    return;
                }

                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                Application.Run(new MainForm());
            }
        }

        private static void RunUpdateFlow(bool srvUpdate, bool update, DirectoryInfo updateDir)
        {
            // Update logging goes to the target folder.
            Utils.LogFilePath = updateDir?.FullName;
            try
            {
                ServiceController ourService = null;
                // A service update stops the installed service before copying so its files are not
                // locked, and the update gives up if the service cannot be found.
                if (srvUpdate)
                {
                    ourService = StopService();
                    if (ourService == null)
                    {
                        return;
                    }
                }

                CopyAppFiles(updateDir);
                UpdateOrRunService(ourService, update, updateDir);
            }
            catch (Exception e)
            {
                Utils.LogToFile(UpdateLogFileName, e.ToString());
            }
        }

        private static ServiceController StopService()
        {
            // The display name must equal the one ProjectInstaller registers, or the service is
            // not found.
            var ourService = ServiceController.GetServices()
                                              .FirstOrDefault(service => service.DisplayName == "Intel® EMA Platform Manager");

            if (ourService == null)
            {
                Utils.LogToFile(UpdateLogFileName, "Unable to find service.");
                return null;
            }

            Utils.LogToFile(UpdateLogFileName, "Attempting to stop service...");
            // An exception from Stop is not caught here, so it reaches RunUpdateFlow, which logs
            // it and skips the copy.
            ourService.Stop();
            Utils.LogToFile(UpdateLogFileName, "Stop command sent...");

            try
            {
                Utils.LogToFile(UpdateLogFileName, "Waiting for service stop...");
                // The wait is capped at one minute. On timeout the flow continues to the fixed
                // pause and the copy anyway.
                ourService.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromMinutes(1.0));
                Utils.LogToFile(UpdateLogFileName, "Service stopped...");
            }
            catch (System.ServiceProcess.TimeoutException)
            {
                Utils.LogToFile(UpdateLogFileName, "Timeout waiting for service stop.");
            }

            Utils.LogToFile(UpdateLogFileName, "Wait 3 seconds, time for the service to stop.");
            Thread.Sleep(3000); // Wait some time to make sure that the file handles are closed before file copy.
            return ourService;
        }

        private static void CopyAppFiles(DirectoryInfo updateDir)
        {
            try
            {
                if (updateDir == null)
                {
                    Utils.LogToFile(UpdateLogFileName, "Cannot get update directory. Cannot copy files...");
                    return;
                }

                // The source is the folder of the running executable, and the target is the update
                // folder. Only top-level files are copied and existing ones are overwritten, so
                // subfolders are left alone.
                var directoryInfo = new FileInfo(Application.ExecutablePath).Directory;
                if (directoryInfo == null)
                {
                    return;
                }

                Utils.LogToFile(UpdateLogFileName, "Copy all files...");
                foreach (var file in directoryInfo.GetFiles("*.*"))
                {
                    // Each file has its own try, so one locked file is logged and the remaining
                    // files are still copied.
                    try
                    {
                        Utils.LogToFile(UpdateLogFileName, "Copy file: " + file.FullName);
                        File.Copy(file.FullName, Path.Combine(updateDir.FullName, file.Name), true);
                    }
                    catch (Exception exception)
                    {
                        Utils.LogToFile(UpdateLogFileName, "Error copying file " + file.FullName + ", " + exception);
                    }
                }
                Utils.LogToFile(UpdateLogFileName, "File copy completed...");
            }
            catch (Exception exception)
            {
                Utils.LogToFile(UpdateLogFileName, exception.ToString());
            }
        }

        private static void UpdateOrRunService(ServiceController ourService, bool update, DirectoryInfo updateDir)
        {
            // With -update the new executable is started from the update folder, with that folder
            // as its working directory, and this process then exits. If both flags were given, the
            // service stopped earlier is not restarted here. With only -srvupdate, the service
            // stopped earlier is started again.
            if (update)
            {
                if (updateDir == null)
                {
                    Utils.LogToFile(UpdateLogFileName, "Cannot get update directory. Cannot update...");
                    return;
                }

                try
                {
                    Utils.LogToFile(UpdateLogFileName, "Launching server...");
                    var startInfo = new System.Diagnostics.ProcessStartInfo()
                    {
                        FileName = Path.Combine(updateDir.FullName, "PlatformManagerServer.exe"),
                        WorkingDirectory = updateDir.FullName
                    };
                    System.Diagnostics.Process.Start(startInfo);
                    Application.Exit();
                }
                catch (Exception exception)
                {
                    Utils.LogToFile(UpdateLogFileName, exception.ToString());
                }
                return;
            }

            Utils.LogToFile(UpdateLogFileName, "Launching service...");
            ourService?.Start();
        }

        /// <summary>
        /// Read once from the assembly metadata and written into exception files.
        /// </summary>
        private static string Version = Assembly.GetExecutingAssembly().GetName().Version.ToString();
    }
}
