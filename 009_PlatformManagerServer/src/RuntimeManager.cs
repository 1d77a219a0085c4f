/*
 * Manages runtime packages installed under RuntimePath, each described by a top-level "<name>.txt"
 * manifest and a folder of the same name, and keeps their processes running. Scan builds the
 * RuntimePackages table from the manifests, adopts matching processes that are already running,
 * autolaunches, and then starts a one-shot watchdog timer. Deploy unzips packages into place;
 * Remove halts a runtime and deletes it once its process is gone. Halt stops a process in stages,
 * from a management-pipe shutdown to closing the main window to Kill, and Relaunch uses only the
 * last two stages. process_Exited then removes, redeploys or relaunches the runtime. Heartbeat,
 * event and tracking frames reach OnManagementMessageSink through SoftwareManager, and OnTimer
 * relaunches any runtime whose heartbeat is over 5 minutes old; all of these paths share the
 * RuntimePackages table, which is locked explicitly around lookups and most enumerations.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.IO.Compression;
using System.Management;
using System.Net;
using System.Security.Cryptography.X509Certificates;
using System.Security.Principal;
using System.ServiceProcess;
using System.Text;
using System.Threading;

using System.Timers;
using Timer = System.Timers.Timer;

namespace PlatformManagerServer
{
    /// <summary>
    /// Holds one ServiceRuntime per installed package and drives its whole lifecycle: discovery,
    /// deployment, launch, supervision, halt and removal.
    /// </summary>
    public class RuntimeManager
    {
        /// <summary>
        /// Owner that supplies Debug logging, the optional NetworkManager, the PackageManager used
        /// for certificate approval, PerformUpdate and the Closing flag.
        /// </summary>
        private PlatformControllerServer parent = null;
        /// <summary>
        /// Root folder for runtimes; it must be set before Scan or Deploy. Manifests sit directly
        /// in it as "&lt;name&gt;.txt", and package files sit in a subfolder named after the
        /// runtime.
        /// </summary>
        public String RuntimePath = null;
        /// <summary>
        /// Keyed by runtime name, with ServiceRuntime values. The synchronized wrapper does not
        /// protect enumeration, which is why callers lock the table and often copy it before
        /// iterating.
        /// </summary>
        public Hashtable RuntimePackages = Hashtable.Synchronized(new Hashtable());

        /// <summary>
        /// Only its Length is used, as the size (4096) of each redirecting runtime's own stdout
        /// read buffer.
        /// </summary>
        private byte[] stdbuf = new byte[4096];
        /// <summary>
        /// Raised with this manager as sender and null arguments when runtimes are added, removed
        /// or deployed.
        /// </summary>
        public event EventHandler OnRuntimeChanged;
        /// <summary>
        /// Raised with the affected ServiceRuntime as sender when a runtime starts running or
        /// stops.
        /// </summary>
        public event EventHandler OnStateChanged;
        /// <summary>
        /// Created once by StartTimer with AutoReset off, and restarted at the end of every OnTimer
        /// run, so at most one check runs at a time and ticks are 6 s apart from the end of the
        /// previous run.
        /// </summary>
        private Timer watchdogCheckTimer = null;
        /// <summary>
        /// Set once Scan has matched running processes, just before the autolaunch step.
        /// </summary>
        public bool PerformedFirstScan = false;

        public RuntimeManager(PlatformControllerServer parent)
        {
            this.parent = parent;
        }
        
        /// <summary>
        /// Watchdog check. A runtime's watchdog counts as failed when its timestamp is armed (not
        /// MinValue) and more than 5 minutes old. Example: watchdog1 last refreshed at 10:00:00 is
        /// past 10:05:00 on a tick at 10:05:06, so watchdog = 1. Only the first failed one in the
        /// order 0 to 3 is reported.
        /// </summary>
        private void OnTimer(Object source, ElapsedEventArgs eg)
        {
            try
            {
                // Grab a copy of all the runtimes.
                ArrayList Runtimes = null;
                // Copied under the lock because the loops below call Relaunch and process_Exited,
                // which lock the table themselves and can remove entries from it.
                lock (RuntimePackages) { Runtimes = new ArrayList(RuntimePackages.Values); }

                foreach (ServiceRuntime runtime in Runtimes)
                {
                    // Runtimes that are not meant to autolaunch and have no process are not
                    // supervised.
                    if (runtime.effectiveautolaunch == false && runtime.process == null) continue;

                    // Get the current datetime
                    int watchdog = -1;
                    DateTime current = DateTime.Now;

                    // Check all the watchdogs
                    if (runtime.watchdog0 != DateTime.MinValue && runtime.watchdog0.AddMinutes(5).CompareTo(current) < 0) { watchdog = 0; }
                    else if (runtime.watchdog1 != DateTime.MinValue && runtime.watchdog1.AddMinutes(5).CompareTo(current) < 0) { watchdog = 1; }
                    else if (runtime.watchdog2 != DateTime.MinValue && runtime.watchdog2.AddMinutes(5).CompareTo(current) < 0) { watchdog = 2; }
                    else if (runtime.watchdog3 != DateTime.MinValue && runtime.watchdog3.AddMinutes(5).CompareTo(current) < 0) { watchdog = 3; }

                    // Check to see if the process is supposed to be restarted.
                    if (watchdog != -1)
                    {
                        // Relaunch only closes or kills the running process; the new start comes
                        // from process_Exited when effectiveautolaunch is still set.
                        parent.RuntimeManager.Relaunch(runtime);
                        // When only a close was requested, the watchdogs are rearmed so a process
                        // that is still running after another 5 minutes is killed. Otherwise all
                        // four watchdogs are cleared so they stay inactive until the restarted
                        // process sends fresh heartbeats, instead of firing again on the next
                        // tick.
                        DateTime rearm = (runtime.process != null && runtime.ShutdownAttempt == 2) ? DateTime.Now : DateTime.MinValue;
                        runtime.watchdog0 = rearm;
                        runtime.watchdog1 = rearm;
                        runtime.watchdog2 = rearm;
                        runtime.watchdog3 = rearm;
                        // Logged even when Relaunch found no running process and returned false.
                        parent.Debug(NetworkManager.EventSeverity.Error, String.Format("Relaunched due to failed watchdog {0}: {1}", watchdog, runtime.name));
                    }
                }

                // Check process status of all processes with account information.
                // This is used to verify if a process has exited.
                // If the process is not in the process list, "process_Exited" will
                // be triggered to clean everything up.
                foreach (ServiceRuntime runtime in Runtimes)
                {
                    // Second pass: account is set only when Scan adopts a process it found already
                    // running. Such a process may refuse EnableRaisingEvents, so its exit is
                    // detected here by polling instead of through the Exited event.
                    bool stoppedTask = false;
                    try
                    {
                        if (runtime.account != null && runtime.process != null)
                        {
                            Process process = null;
                            // GetProcessById throws when no process has that id; process then
                            // stays null and the runtime counts as stopped.
                            try { process = Process.GetProcessById(runtime.process.Id); } catch (Exception t) { }
                            if (process == null) { stoppedTask = true; }
                        }
                    }
                    catch (Exception tt) { }
                    // Uses the runtime overload directly, with -1 because no exit code can be
                    // read.
                    if (stoppedTask) { process_Exited(runtime, -1); }
                }
            }
            catch (Exception tt)
            {
                // An exception here ends the rest of this tick but not the timer, which finally
                // restarts.
                parent.Debug(NetworkManager.EventSeverity.Error, String.Format("{0}", tt));
            }
            finally
            {
                // Null-conditional because Dispose may have cleared the timer while this handler
                // was running.
                watchdogCheckTimer?.Start();
            }
        }

        /// <summary>
        /// Halts only the runtimes with I/O redirection, then stops the timer, detaches Exited
        /// handlers, disposes the Process objects and empties the table. Processes of other
        /// runtimes keep running; only their handles are released.
        /// </summary>
        public void Dispose()
        {
            HaltAllWithIoRedirect();

            // Dispose of timer resources
            if (watchdogCheckTimer != null)
            {
                // Removing a newly built delegate works because delegates compare equal by target
                // and method.
                watchdogCheckTimer.Elapsed -= new ElapsedEventHandler(OnTimer);
                watchdogCheckTimer.Stop();
                watchdogCheckTimer.Dispose();
                watchdogCheckTimer = null;
            }

            // Free all runtime resources
            lock (RuntimePackages)
            {
                foreach (ServiceRuntime runtimepackage in RuntimePackages.Values)
                {
                    if (runtimepackage.process != null)
                    {
                        runtimepackage.process.Exited -= new System.EventHandler(this.process_Exited);
                        runtimepackage.process.Dispose();
                        runtimepackage.process = null;
                    }
                }
                RuntimePackages.Clear();
            }
        }

        // Scan runtimes -- Asynchronous
        public void ScanAsync()
        {
            // Runs Scan on a new thread; Scan starts the watchdog timer when it finishes.
            new Thread(Scan).Start();
        }

        private string GetProcessOwner(int processId)
        {
            string Query = "SELECT * FROM Win32_Process Where ProcessID = " + processId;

            using (ManagementObjectSearcher searcher = new ManagementObjectSearcher(Query))
            {
                // Mono has no WMI (NotImplementedException): the owner is then unknown.
                ManagementObjectCollection processList; try { processList = searcher.Get(); } catch (NotImplementedException) { return "UNKNOWN"; }

                foreach (ManagementObject obj in processList)
                {
                    string[] argList = new string[] { string.Empty, string.Empty };
                    // GetOwner returns 0 on success, and only then are both array slots filled.
                    int returnVal = Convert.ToInt32(obj.InvokeMethod("GetOwner", argList));
                    if (returnVal == 0)
                    {
                        // return DOMAIN\user
                        return argList[1] + "\\" + argList[0];
                    }
                }
            }

            return "UNKNOWN";
        }

        // Scan runtimes -- Synchronous
        public void Scan()
        {
            // Becomes true when any runtime is added or dropped, and gates OnRuntimeChanged.
            bool change = false;
            ArrayList deletions;
            // Starts as every known name. Each valid manifest found below takes its name out, so
            // what remains is dropped from the table.
            lock (RuntimePackages) { deletions = new ArrayList(RuntimePackages.Keys); }

            // Load all of the services
            DirectoryInfo d = new DirectoryInfo(RuntimePath);
            // Only manifests directly in RuntimePath are read; package folders are not searched.
            foreach (FileInfo file in d.EnumerateFiles("*.txt", SearchOption.TopDirectoryOnly))
            {
                // Returns null for a rejected manifest, and for an invalid one it also deletes the
                // manifest file.
                ServiceRuntime pack = GetFileManifest(file);
                if (pack != null)
                {
                    // If the package is still here, don't remove it
                    if (deletions.Contains(pack.name)) { deletions.Remove(pack.name); }

                    // Add package, if needed
                    lock (RuntimePackages)
                    {
                        // A runtime already known keeps its object; ParseManifest has already
                        // updated it in place, so its process and state survive the rescan.
                        if (RuntimePackages.ContainsKey(pack.name) == false)
                        {
                            RuntimePackages.Add(pack.name, pack);
                            if (parent.NetworkManager != null) { parent.NetworkManager.SendRuntimeKey(pack); }
                            change = true;
                        }
                    }
                }
            }

            // Remove all runtimes that are not needed anymore
            lock (RuntimePackages)
            {
                // Dropping an entry does not halt its process; it only leaves the table.
                foreach (String key in deletions)
                {
                    RuntimePackages.Remove(key);
                    change = true;
                }
            }

            // Check to see which processes are running and which are not.
            Process[] processlist = Process.GetProcesses();
            // Adopts processes already running for runtimes that have no Process yet, for example
            // after this server restarts.
            lock (RuntimePackages)
            {
                foreach (ServiceRuntime runtime in RuntimePackages.Values)
                {
                    string entrypoint = runtime.entrypoint;
                    if (entrypoint == null) continue;
                    // Process names have no extension, so "Agent.exe" is compared as "Agent".
                    if (entrypoint.EndsWith(".exe")) { entrypoint = entrypoint.Substring(0, entrypoint.Length - 4); }

                    if (runtime.process == null)
                    {
                        foreach (Process process in processlist)
                        {
                            // A process that ended after it was listed has no name to read.
                            string processName; try { processName = process.ProcessName; } catch (InvalidOperationException) { continue; }
                            // Under Mono a program that Mono runs is named mono-sgen and its main module is Mono's
                            // own: its exe is the next word of its command line ("mono <folder>/<entrypoint>.exe").
                            string[] commandline = null;
                            if (processName == "mono-sgen") { try { commandline = File.ReadAllText("/proc/" + process.Id + "/cmdline").Split('\0'); processName = Path.GetFileNameWithoutExtension(commandline[1]); } catch (Exception) { continue; } }
                            // Also accepts the same name with ".vshost" appended.
                            if (processName == entrypoint || processName == entrypoint + ".vshost")
                            {
                                // Obtain the executable image (some processes we don't have rights to and throw an exception)
                                string exefile = null;
                                // Lowercased so it can be matched against RuntimePath without
                                // regard to case. Under Mono the path comes from the command line
                                // that was read above.
                                try { exefile = (commandline != null ? commandline[1] : process.MainModule.FileName).ToLower(); } catch (Exception maine) {; }

                                // If we can't get the main module file name, assume the process is the same one
                                if (exefile == null || exefile.StartsWith(RuntimePath.ToLower()))
                                {
                                    // Throws without sufficient rights; Exited then never fires,
                                    // and OnTimer's polling of runtimes with an account covers the
                                    // exit.
                                    try { process.EnableRaisingEvents = true; } catch (Win32Exception pe) {; }
                                    runtime.process = process;
                                    runtime.process.Exited += new System.EventHandler(this.process_Exited);
                                    runtime.state = ServiceRuntime.RunState.Running;
                                    // Setting account marks this runtime as adopted rather than
                                    // started here; StartProcess clears it again.
                                    runtime.account = GetProcessOwner(process.Id);
                                    // Reconnects the management pipe, because the adopted process
                                    // was started by an earlier instance.
                                    if (runtime.namedpipe != null)
                                    {
                                        runtime.manager = new SoftwareManager(parent, runtime);
                                        runtime.manager.OnManagementMessage += new SoftwareManager.OnManagementMessageHandler(OnManagementMessageSink);
                                        runtime.manager.Connect();
                                    }
                                    if (parent.NetworkManager != null) { parent.NetworkManager.SendRuntimeKey(runtime); }
                                }
                            }
                        }
                    }
                }
            }
            // Set before autolaunch, so anything polling this flag can see it while processes are
            // still being launched.
            PerformedFirstScan = true;
            // Raised only when the set of runtimes changed; changes in process state are reported
            // separately.
            if (change && OnRuntimeChanged != null) { OnRuntimeChanged(this, null); }

            // Autolaunch runtimes if needed
            parent.Debug(NetworkManager.EventSeverity.Information, "Auto launch runtime if required");
            // Launch returns false for runtimes whose process is still running, so adopted
            // processes are not started twice.
            lock (RuntimePackages)
            {
                foreach (ServiceRuntime runtime in RuntimePackages.Values)
                {
                    if (runtime.effectiveautolaunch) { Launch(runtime); }
                }
            }
            
            // Handle changes if needed
            if (parent.NetworkManager != null) { parent.NetworkManager.SendRuntimeKeys(); }

            parent.Debug(NetworkManager.EventSeverity.Information, "Completed runtime scan.");
            // Reuses the existing timer on later scans and only restarts it.
            StartTimer();
        }

        // Test if the file is a package, and return the object if so.
        public ServiceRuntime GetFileManifest(FileInfo file)
        {
            if (file.Exists == false) return null;
            String[] manifeststrs = File.ReadAllLines(file.FullName);
            if (manifeststrs == null) return null;

            // Get the manifest package unique name
            string pkgName = file.Name;
            // "Agent.txt" gives the table key "Agent", which ParseManifest uses to find an
            // existing runtime to update.
            if (pkgName.EndsWith(".txt")) { pkgName = pkgName.Substring(0, pkgName.Length - 4); }

            // Create a ServiceRuntime object
            ServiceRuntime runtime = ParseManifest(pkgName, manifeststrs);
            // An invalid manifest is removed, so later scans do not retry it.
            if (runtime == null) { File.Delete(file.FullName); return null; }

            // handle this file if a package of the same name exists
            DirectoryInfo path = new DirectoryInfo(Path.Combine(RuntimePath, runtime.name));
            if (path.Exists == false) { File.Delete(file.FullName); return null; }
            runtime.path = path;

            // Attempt to validate the file if the signatures exist
            string signfile = Path.Combine(path.FullName, "__signatures.bin");
            // When the folder has a signature file, Packager.ValidateFile must return the signing
            // certificate; null rejects the runtime.
            if (File.Exists(signfile))
            {
                runtime.signCert = Packager.ValidateFile(signfile, path.FullName);
                if (runtime.signCert == null) return null; // Invalid service.
                runtime.signCertB64 = Convert.ToBase64String(runtime.signCert.RawData);
            }
            // signCert is still null here when no signature file exists, so
            // IsApprovedPackageCertificate alone decides whether unsigned runtimes load.
            if (!parent.PackageManager.IsApprovedPackageCertificate(runtime.signCert)) { return null; }
            return runtime;
        }

        // Parse the manifest file (entry)
        public ServiceRuntime ParseManifest(string name, String[] manifeststrs)
        {
            // Reuses the runtime already stored under this name, so a rescan updates it in place.
            // A field whose key has disappeared from the manifest keeps its old value.
            ServiceRuntime runtime = null; lock (RuntimePackages) { if (RuntimePackages.ContainsKey(name)) runtime = (ServiceRuntime)RuntimePackages[name]; else runtime = new ServiceRuntime(); }
            runtime.manifest = manifeststrs;
            foreach (string s in manifeststrs)
            {
                int i = s.IndexOf('=');
                // Requires a key of at least two characters: in "ab=1" the '=' is at index 2 and
                // the line is accepted, but in "a=1" it is at index 1 and the line is skipped.
                if (i > 1)
                {
                    string k = s.Substring(0, i).ToLower();
                    string v = s.Substring(i + 1);
                    // TryParse leaves version null when it fails, which makes the runtime invalid
                    // at the check below.
                    if (k.Equals("version")) { Version.TryParse(v, out runtime.version); }
                    else if (k.Equals("name")) { runtime.name = v; }
                    else if (k.Equals("desc")) { runtime.description = v; }
                    else if (k.Equals("entrypoint")) { runtime.entrypoint = v; }
                    else if (k.Equals("autolaunch")) { runtime.autolaunch = runtime.effectiveautolaunch = (v == "1" || v=="yes"); }
                    else if (k.Equals("autostart")) { runtime.autolaunch = runtime.effectiveautolaunch = (v == "1" || v == "yes"); }
                    else if (k.Equals("args")) { runtime.args = v; }
                    else if (k.Equals("namedpipe")) { runtime.namedpipe = v; }
                    else if (k.Equals("ioredirect")) { runtime.ioredirect = (v == "1" || v == "yes"); }
                    else if (k.Equals("website")) { runtime.website = (v == "1" || v == "yes"); }
                }
            }
            // On a reused runtime, values from an earlier parse also satisfy this check.
            if (runtime.version == null || runtime.name == null || runtime.description == null) return null; // Invalid parsing.
            // Only a new runtime is given an initial state; a reused one keeps Running or Stopped.
            if (runtime.state == ServiceRuntime.RunState.Unknown)
            {
                if (runtime.entrypoint == null) { runtime.state = ServiceRuntime.RunState.Static; } else { runtime.state = ServiceRuntime.RunState.Stopped; }
            }
            return runtime;
        }

        // Deploy a package (Asynchronous)
        public void DeployAsync(ServicePackage[] packages)
        {
            // The array is passed to the thread as an object and cast back in DeployAsyncPrivate.
            new Thread(DeployAsyncPrivate).Start(packages);
        }

        // Deploy a package (Asynchronous)
        private void DeployAsyncPrivate(Object packages)
        {
            Deploy((ServicePackage[])packages);
        }

        // Deploy a package (Synchronous)
        public bool Deploy(ServicePackage[] packages)
        {
            // Deploy a list of packages
            bool change = false;
            foreach (ServicePackage p in packages)
            {
                // Non-short-circuit |= so every package is deployed even after one returns true.
                change |= Deploy(p);
            }

            // If any packages deployed, notify of a change.
            if (change && OnRuntimeChanged != null) { OnRuntimeChanged(this, null); }
            if (change && parent.NetworkManager != null) { parent.NetworkManager.SendRuntimeKeys(); }
            return change;
        }

        // Deploy a package (Synchronous)
        public bool Deploy(ServicePackage package)
        {
            // If this is the platform manager, perform special update logic.
            if (String.Compare(package.name, "PlatformManagerServer", true) == 0)
            {
                parent.PerformUpdate(package.path);
                return true;
            }

            // Check to see if a runtime of the same name already exists, and remove the runtime.
            ServiceRuntime runtime;
            lock (RuntimePackages)
            {
                // Replacing an installed runtime is deferred: Remove halts it, process_Exited
                // calls Remove again once it has exited, and that call deletes the files and calls
                // Deploy with markedForRedeploy. True is returned before any of this has happened.
                if (RuntimePackages.ContainsKey(package.name))
                {
                    ServiceRuntime runtimepackage = (ServiceRuntime)RuntimePackages[package.name];
                    runtimepackage.markedForRemoval = true;
                    runtimepackage.markedForRedeploy = package;
                    RemoveAsync(new ServiceRuntime[] { runtimepackage });
                    return true;
                }
            }

            // No runtime currently installed of the same name, parse the new manifest
            runtime = ParseManifest(package.name, package.manifest);
            if (runtime == null) return false; // Invalid manifest file
            // Packages that declare website=1 or website=yes are refused.
            if (runtime.website == true) return false; // Server is not setup to host a website.

            // Deploy the runtime
            runtime.path = new DirectoryInfo(Path.Combine(RuntimePath, runtime.name));
            runtime.signCert = package.signCert;
            runtime.signCertB64 = package.signCertB64;
            if (runtime.entrypoint == null) { runtime.state = ServiceRuntime.RunState.Static; } else { runtime.state = ServiceRuntime.RunState.Stopped; }
            // Creating the folder and then deleting it recursively leaves no files from an earlier
            // install; the extraction below recreates directories as needed.
            runtime.path.Create();
            try { runtime.path.Delete(true); } catch (Exception e) { } // Clean any left over files

            // Unzip all files in the package into the runtimes folder.
            try
            {
                using (ZipArchive archive = System.IO.Compression.ZipFile.OpenRead(package.path.FullName))
                {
                    // The trailing separator makes the prefix test exact: with root "C:\r\App\", a
                    // path in "C:\r\AppX\" does not match.
                    string runtimeRoot = Path.GetFullPath(runtime.path.FullName);
                    if (!runtimeRoot.EndsWith(Path.DirectorySeparatorChar.ToString())) { runtimeRoot += Path.DirectorySeparatorChar; }
                    foreach (ZipArchiveEntry entry in archive.Entries)
                    {
                        try
                        {
                            // Path.Combine plus FileInfo resolves ".." segments, so an entry such
                            // as "../x.dll" ends up outside runtimeRoot and is skipped below.
                            FileInfo entryDestinationPath = new FileInfo(Path.Combine(runtime.path.FullName, entry.FullName));
                            if (!entryDestinationPath.FullName.StartsWith(runtimeRoot, StringComparison.OrdinalIgnoreCase))
                            {
                                parent.Debug(NetworkManager.EventSeverity.Error, "Skipping package entry outside of runtime folder: " + package.name + ": " + entry.FullName);
                                continue;
                            }
                            // Creates the subdirectories that an entry's path implies.
                            if (Directory.Exists(entryDestinationPath.Directory.FullName) == false) { Directory.CreateDirectory(entryDestinationPath.Directory.FullName); }

                            // Overwrite anything that exists
                            entry.ExtractToFile(entryDestinationPath.FullName, true);
                        }
                        catch (Exception ee) { parent.Debug(NetworkManager.EventSeverity.Error, "Exception while deploying package: " + package.name + ": " + ee); }
                    }
                }
            }
            catch (Exception e)
            {
                // A failure to open or read the archive deletes the partly written folder, whereas
                // a failure on a single entry above is only logged.
                parent.Debug(NetworkManager.EventSeverity.Warning, "Exception while deploying package: " + package.name + ": " + e);
                // Delete the runtime since it could be corrupt
                try { runtime.path.Delete(true); } catch (Exception e2) { } // Clean any left over files
                return false;
            }
            // Removes "_signatures.bin" from the extracted files.
            if (File.Exists(Path.Combine(runtime.path.FullName, "_signatures.bin"))) {  File.Delete(Path.Combine(runtime.path.FullName, "_signatures.bin")); } // Remove the digital signature files
            // The archive must contain manifest.txt at its root; File.Move throws otherwise, and
            // that exception is not caught here. The moved file becomes the "<name>.txt" manifest
            // that Scan reads.
            File.Move(Path.Combine(runtime.path.FullName, "manifest.txt"), Path.Combine(RuntimePath, package.name + ".txt")); // Set the manifest to root folder (this will force a scan)
            lock (RuntimePackages) { RuntimePackages.Add(runtime.name, runtime); } // Add the installed runtime

            parent.Debug(NetworkManager.EventSeverity.Information, "Deployed package: " + package.name + ".");
            if (parent.NetworkManager != null) { parent.NetworkManager.SendRuntimeKey(runtime); }
            // Launch resets effectiveautolaunch from autolaunch when it starts the process.
            if (runtime.effectiveautolaunch) { Launch(runtime); }
            return true;
        }

        // Remove a runtime (Asynchronous)
        public void RemoveAsync(ServiceRuntime[] packages)
        {
            // Used by Deploy for a runtime being replaced, so the deploy call does not wait for
            // the halt.
            new Thread(RemoveAsyncPrivate).Start(packages);
        }

        // Remove a runtime (Asynchronous)
        private void RemoveAsyncPrivate(Object packages)
        {
            Remove((ServiceRuntime[])packages);
        }


        // Remove a list of runtimes
        public bool Remove(ServiceRuntime[] packages)
        {
            bool change = false;
            // Non-short-circuit |= so every runtime is processed.
            foreach (ServiceRuntime p in packages) change |= Remove(p);

            if (change)
            {
                if (OnRuntimeChanged != null) { OnRuntimeChanged(this, null); }
                if (parent.NetworkManager != null) { parent.NetworkManager.SendRuntimeKeys(); }
            }
            return change;
        }

        // Remove a runtime
        public bool Remove(ServiceRuntime package)
        {
            try
            {
                // If a local runtime instance does not exist, ignore this command.
                lock (RuntimePackages) { if (RuntimePackages.ContainsKey(package.name) == false) { return false; } package = (ServiceRuntime)RuntimePackages[package.name]; }

                // Mark this runtime for removal and halt it.
                package.markedForRemoval = true;
                // While a process is running, Halt issues a stop step and returns true. When that
                // process exits, process_Exited calls Remove again; Halt then returns false and
                // the files are deleted.
                if (Halt(package) == true) { return true; }

                // Remove the files
                try { package.path.Delete(true); } catch (Exception e) { parent.Debug(NetworkManager.EventSeverity.Warning, e.ToString()); }
                // Deleting the manifest keeps the next Scan from finding this runtime again.
                try { System.IO.File.Delete(Path.Combine(RuntimePath, package.name + ".txt")); } catch (Exception e) { parent.Debug(NetworkManager.EventSeverity.Warning, e.ToString()); }

                // Remove instance
                lock (RuntimePackages) { RuntimePackages.Remove(package.name); }
                parent.Debug(NetworkManager.EventSeverity.Information, "Removed deployed package: " + package.name + ".");

                // If this runtime was marked for redeploy, then deploy it.
                if (package.markedForRedeploy != null) { Deploy(package.markedForRedeploy); }
                return true;
            }
            catch (Exception e)
            {
                parent.Debug(NetworkManager.EventSeverity.Warning, "Exception: " + e);
            }
            return false;
        }

        // Launch a runtime if possible.
        public bool Launch(ServiceRuntime package)
        {
            if (package == null || package.entrypoint == null) return false;
            try { if (package.process != null && package.process.HasExited == false) return false; } catch (Exception e) { return false; }

            try
            {
                // Start the process
                if (StartProcess(package) == false) return false;
                // Reports Running only if the process has not already exited.
                RaiseStateChangeEvent(package);

                // Start the management object
                if (package.namedpipe != null && package.manager == null)
                {
                    package.manager = new SoftwareManager(parent, package);
                    package.manager.OnManagementMessage += new SoftwareManager.OnManagementMessageHandler(OnManagementMessageSink);
                    package.manager.Connect();
                }
            }
            catch (Exception e) { parent.Debug(NetworkManager.EventSeverity.Warning, "Exception: " + e); return false; }
            return true;
        }

        // Event when a package logs something
        private void OnManagementMessageSink(SoftwareManager manager, ServiceRuntime runtime, byte[] buffer, int offset, int len)
        {
            // Null buffer pass-through indicates that the software manager has been shutdown.
            if (buffer == null) { runtime.tracking.Clear(); return; }
            if (len < 4) return;

            // Read the command and the full length of the block
            SoftwareManager.SProtocolBlocks cmd = (SoftwareManager.SProtocolBlocks)System.Net.IPAddress.NetworkToHostOrder((Int16)BitConverter.ToUInt16(buffer, offset));
            // Example: length bytes 0x00 0x10 give fulllen 16 on any host, because
            // NetworkToHostOrder swaps them on little-endian machines.
            ushort fulllen = (ushort)System.Net.IPAddress.NetworkToHostOrder((Int16)BitConverter.ToUInt16(buffer, offset + 2));

            // Process the handled received
            switch (cmd)
            {
                case SoftwareManager.SProtocolBlocks.EVENT:
                    {
                        // EVENT payload: a severity byte at offset 4, an Int64 of UTC ticks at
                        // bytes 5 to 12 in host byte order, then UTF-8 text up to fulllen. With
                        // fulllen 20 the message is 7 bytes long.
                        NetworkManager.EventSeverity severity = (NetworkManager.EventSeverity)buffer[offset + 4];
                        long datelong = BitConverter.ToInt64(buffer, offset + 5);
                        String message = UTF8Encoding.UTF8.GetString(buffer, offset + 13, fulllen - 13);
                        DateTime date = new DateTime(datelong, DateTimeKind.Utc);
                        NetworkManager.ManagerEvent e = new NetworkManager.ManagerEvent(severity, date, message);
                        // Each list keeps at most the newest 200 events; only Error events are
                        // also added to criticalevents.
                        lock (runtime.events) { runtime.events.Add(e); if (runtime.events.Count > 200) { runtime.events.RemoveAt(0); } }
                        if (severity == NetworkManager.EventSeverity.Error)
                        {
                            lock (runtime.criticalevents) { runtime.criticalevents.Add(e); if (runtime.criticalevents.Count > 200) { runtime.criticalevents.RemoveAt(0); } }
                        }
                        break;
                    }
                case SoftwareManager.SProtocolBlocks.TRACKING:
                    {
                        // The payload after the header holds two BinaryReader strings, a key and
                        // then a value; a later value for the same key replaces the earlier one.
                        using (MemoryStream ms = new MemoryStream(buffer, offset + 4, len - 4))
                        {
                            using (BinaryReader reader = new BinaryReader(ms))
                            {
                                String key = reader.ReadString();
                                String value = reader.ReadString();
                                if (key != null && value != null) { runtime.tracking[key] = value; }
                            }
                        }
                        break;
                    }
                // All four watchdog frames must be exactly 7 bytes with the fixed three-byte
                // payload, otherwise they are rejected without being forwarded. A valid frame sets
                // the timestamp to now, which arms the watchdog the first time and refreshes it
                // afterwards for OnTimer's 5-minute check.
                case SoftwareManager.SProtocolBlocks.WATCHDOG0:
                    {
                        if (len != 7 || buffer[offset + 4] != 0xAA || buffer[offset + 5] != 0xBB || buffer[offset + 6] != 0xCC) { parent.Debug(NetworkManager.EventSeverity.Warning, "Bad WATCHDOG0: " + runtime.name); return; }
                        if (runtime.watchdog0 == DateTime.MinValue) { parent.Debug(NetworkManager.EventSeverity.Information, "WATCHDOG0 Activated: " + runtime.name); }
                        runtime.watchdog0 = DateTime.Now;
                        break;
                    }
                case SoftwareManager.SProtocolBlocks.WATCHDOG1:
                    {
                        if (len != 7 || buffer[offset + 4] != 0xAA || buffer[offset + 5] != 0xBB || buffer[offset + 6] != 0xCC) { parent.Debug(NetworkManager.EventSeverity.Warning, "Bad WATCHDOG1: " + runtime.name); return; }
                        if (runtime.watchdog1 == DateTime.MinValue) { parent.Debug(NetworkManager.EventSeverity.Information, "WATCHDOG1 Activated: " + runtime.name); }
                        runtime.watchdog1 = DateTime.Now;
                        break;
                    }
                case SoftwareManager.SProtocolBlocks.WATCHDOG2:
                    {
                        if (len != 7 || buffer[offset + 4] != 0xAA || buffer[offset + 5] != 0xBB || buffer[offset + 6] != 0xCC) { parent.Debug(NetworkManager.EventSeverity.Warning, "Bad WATCHDOG2: " + runtime.name); return; }
                        if (runtime.watchdog2 == DateTime.MinValue) { parent.Debug(NetworkManager.EventSeverity.Information, "WATCHDOG2 Activated: " + runtime.name); }
                        runtime.watchdog2 = DateTime.Now;
                        break;
                    }
                case SoftwareManager.SProtocolBlocks.WATCHDOG3:
                    {
                        if (len != 7 || buffer[offset + 4] != 0xAA || buffer[offset + 5] != 0xBB || buffer[offset + 6] != 0xCC) { parent.Debug(NetworkManager.EventSeverity.Warning, "Bad WATCHDOG3: " + runtime.name); return; }
                        if (runtime.watchdog3 == DateTime.MinValue) { parent.Debug(NetworkManager.EventSeverity.Information, "WATCHDOG3 Activated: " + runtime.name); }
                        runtime.watchdog3 = DateTime.Now;
                        break;
                    }
                // CONSOLE and TRACE need no local handling; they are only forwarded below.
                case SoftwareManager.SProtocolBlocks.CONSOLE: break; // Handled below
                case SoftwareManager.SProtocolBlocks.TRACE: break; // Handled below
                // Unknown commands are logged but still forwarded below.
                default: parent.Debug(NetworkManager.EventSeverity.Error, string.Format("Unknown command {0} from management pipe, len = {1}.", (int)cmd, len)); break;
            }

            // Remote-Console or Remote-Trace
            if (parent.NetworkManager != null && cmd != SoftwareManager.SProtocolBlocks.WATCHDOG0 && cmd != SoftwareManager.SProtocolBlocks.WATCHDOG1 && cmd != SoftwareManager.SProtocolBlocks.WATCHDOG2 && cmd != SoftwareManager.SProtocolBlocks.WATCHDOG3)
            {
                // Every frame except the watchdog heartbeats goes to the network, including EVENT
                // and TRACKING frames already stored above.
                parent.NetworkManager.SendManagementData(runtime, buffer, offset, len);
            }
        }

        /// <summary>
        /// Continues the asynchronous stdout read loop started in StartProcess. The state holds the
        /// runtime and its buffer; each chunk read is forwarded and the next read is issued. The
        /// loop stops at end of stream (0 bytes), when EndRead throws, or when the server is
        /// closing.
        /// </summary>
        private void OnEndStdoutRead(IAsyncResult r)
        {
            object[] state = (object[])r.AsyncState;
            ServiceRuntime runtime = (ServiceRuntime)state[0];
            byte[] buf = (byte[])state[1];
            int bytesRead = 0;
            try { bytesRead = runtime.process.StandardOutput.BaseStream.EndRead(r); } catch (Exception e) { }
            if (parent.Closing) return;
            if (bytesRead > 0)
            {
                // Each redirecting runtime reads into its own buffer, passed along with the
                // runtime as the read state.
                if (parent.NetworkManager != null) { parent.NetworkManager.SendStdOut(runtime, buf, 0, bytesRead); }
                runtime.process.StandardOutput.BaseStream.BeginRead(buf, 0, buf.Length, OnEndStdoutRead, state);
            }
        }

        /// <summary>
        /// Used by the watchdog. For a running process, the first call tries CloseMainWindow and
        /// records attempt 2. The next failure, 5 minutes after the rearm in OnTimer, skips that
        /// step and kills the process. Returns false when no process is running.
        /// </summary>
        public bool Relaunch(ServiceRuntime package)
        {
            if (package.process != null && package.process.HasExited != true)
            {
                // When the main window accepts the close, Kill is skipped. A process that ignores
                // the close keeps running until the next watchdog failure, which kills it.
                if (package.ShutdownAttempt < 2 && package.process.CloseMainWindow()) { package.ShutdownAttempt = 2; return true; }
                package.ShutdownAttempt = 3;
                package.process.Kill();
                return true;
            }
            return false;
        }

        /// <summary>
        /// Each call advances one step: a pipe shutdown command (attempt 1), then closing the main
        /// window (attempt 2), then Kill (attempt 3). Returns true when a step was issued or on any
        /// exception, and false when no process is running. Clearing effectiveautolaunch keeps
        /// process_Exited from restarting the runtime.
        /// </summary>
        public bool Halt(ServiceRuntime package)
        {
            try
            {
                // Without a running process there is nothing to stop, so Remove takes this false
                // result as permission to delete the runtime at once.
                if (package.process == null || package.process.HasExited) return false;

                // Remove autolaunch
                package.effectiveautolaunch = false;

                // Check SHUTDOWN status with one attempts
                if (package.ShutdownAttempt < 1 && package.manager != null && package.manager.connected)
                {
                    package.manager.SendShutdown();
                    package.ShutdownAttempt = 1;
                    parent.Debug(NetworkManager.EventSeverity.Information, String.Format("Halting \"{0}\" using by management pipe console command.", package.name));
                    // The process is expected to exit on its own; a later Halt call moves on to
                    // the next step.
                    return true;
                }

                // Check GRACEFUL EXIT with one attempts
                if (package.ShutdownAttempt < 2 && package.process.CloseMainWindow())
                {
                    parent.Debug(NetworkManager.EventSeverity.Information, String.Format("Halting \"{0}\" using by closing main window.", package.name));
                    package.ShutdownAttempt = 2;
                    return true;
                }

                parent.Debug(NetworkManager.EventSeverity.Information, String.Format("Halting \"{0}\" using by kill command.", package.name));
                package.ShutdownAttempt = 3;
                package.process.Kill();
                return true;
            }
            catch (Exception e) { return true; }
        }

        /// <summary>
        /// Only runtimes with I/O redirection are halted, and each receives a single Halt step.
        /// </summary>
        public void HaltAllWithIoRedirect() {
            foreach (ServiceRuntime runtime in RuntimePackages.Values) {
                if (runtime.ioredirect == false) continue;
                Halt(runtime);
            }
        }

        /// <summary>
        /// Finds the runtime that owns the exited Process by reference; exits of processes no
        /// runtime holds are ignored.
        /// </summary>
        private void process_Exited(object sender, EventArgs e)
        {
            Process process = (Process)sender;
            ServiceRuntime runtime = null;
            lock (RuntimePackages)
            {
                foreach (ServiceRuntime p in RuntimePackages.Values) { if (p.process == process) runtime = p; }
            }
            if (runtime == null) return;
            // Mono reads no exit code of a process it did not start (one Scan found after a restart): -1 then.
            int exitcode; try { exitcode = process.ExitCode; } catch (InvalidOperationException) { exitcode = -1; }
            process_Exited(runtime, exitcode);
        }

        /// <summary>
        /// Clears the process and management link and reports the stop. Then a runtime marked for
        /// removal is removed (and redeployed if queued), or one still meant to autolaunch is
        /// relaunched, each after a 500 ms pause on the calling thread.
        /// </summary>
        private void process_Exited(ServiceRuntime package, int exitcode)
        {
            package.state = ServiceRuntime.RunState.Stopped;
            package.process = null;
            if (package.manager != null) { package.manager.Disconnect(); package.manager = null; }
            if (OnStateChanged != null) OnStateChanged(package, null);
            if (parent.NetworkManager != null) { parent.NetworkManager.SendStateChange(new ServiceRuntime[] { package }); }
            // Uses the configured autolaunch, not effectiveautolaunch, so the stop of a halted
            // autolaunch runtime is still logged as an error. The "event id" is the current
            // millisecond, from 0 to 999.
            if (package.autolaunch == false) {
                parent.Debug(NetworkManager.EventSeverity.Information, String.Format("Information: Event id: {3}. Halted package: {0}, exitcode {1} (0x{2}).", package.name, exitcode, exitcode.ToString("X8"), DateTime.Now.Millisecond));
            } else {
                parent.Debug(NetworkManager.EventSeverity.Error, String.Format("Error: Event id: {3}. Halted package: {0}, exitcode {1} (0x{2}).", package.name, exitcode, exitcode.ToString("X8"), DateTime.Now.Millisecond));
            }

            if (package.markedForRemoval)
            {
                // Remove the service if marked for removal
                Thread.Sleep(500);
                // The process is null now, so Remove deletes the runtime instead of halting it
                // again.
                if (Remove(package))
                {
                    if (OnRuntimeChanged != null) OnRuntimeChanged(this, null);
                    if (parent.NetworkManager != null) { parent.NetworkManager.SendRuntimeKeys(); }
                }
            }
            else if (package.effectiveautolaunch)
            {
                Thread.Sleep(500);
                Launch(package);
            }
        }

        /// <summary>
        /// Counts every name found in the table, whether or not its Remove call succeeded; unknown
        /// names are skipped.
        /// </summary>
        public int Remove(string[] keys)
        {
            int count = 0;
            foreach (string key in keys)
            {
                ServiceRuntime runtime;
                lock (RuntimePackages) { if (RuntimePackages.ContainsKey(key) == false) { continue; } runtime = (ServiceRuntime)RuntimePackages[key]; }
                Remove(runtime);
                count++;
            }
            parent.Debug(NetworkManager.EventSeverity.Information, "Removed many runtimes: " + count + ".");
            if (parent.NetworkManager != null && count > 0) { parent.NetworkManager.SendRuntimeKeys(); }
            if (OnRuntimeChanged != null && count > 0) { OnRuntimeChanged(this, null); }
            return count;
        }

        /// <summary>
        /// count includes failed launches, but only the runtimes that started are sent as state
        /// changes.
        /// </summary>
        public int Launch(string[] keys)
        {
            int count = 0;
            List<ServiceRuntime> launches = new List<ServiceRuntime>();
            foreach (string key in keys)
            {
                ServiceRuntime runtime;
                lock (RuntimePackages) { if (RuntimePackages.ContainsKey(key) == false) { continue; } runtime = (ServiceRuntime)RuntimePackages[key]; }
                if (Launch(runtime)) launches.Add(runtime);
                count++;
            }
            parent.Debug(NetworkManager.EventSeverity.Information, "Launch many runtimes: " + count + ".");
            if (parent.NetworkManager != null && count > 0) { parent.NetworkManager.SendStateChange(launches.ToArray()); }
            if (OnRuntimeChanged != null && count > 0) { OnRuntimeChanged(this, null); }
            return count;
        }

        /// <summary>
        /// Issues one Halt step per known name and returns how many were found. Stop notifications
        /// arrive later through process_Exited.
        /// </summary>
        public int Halt(string[] keys)
        {
            int count = 0;
            List<ServiceRuntime> halts = new List<ServiceRuntime>();
            foreach (string key in keys)
            {
                ServiceRuntime runtime;
                lock (RuntimePackages) { if (RuntimePackages.ContainsKey(key) == false) { continue; } runtime = (ServiceRuntime)RuntimePackages[key]; }
                if (Halt(runtime)) halts.Add(runtime);
                count++;
            }
            parent.Debug(NetworkManager.EventSeverity.Information, "Halt many runtimes: " + count + ".");
            return count;
        }

        /// <summary>
        /// Creates the one-shot 6000 ms timer on the first call; later calls only start it again.
        /// </summary>
        private void StartTimer()
        {
            parent.Debug(NetworkManager.EventSeverity.Information, "Starting the watchdog timer.");
            if (watchdogCheckTimer == null)
            {
                watchdogCheckTimer = new Timer();
                watchdogCheckTimer.Interval = 6000;
                watchdogCheckTimer.AutoReset = false;
                watchdogCheckTimer.Elapsed += OnTimer;
            }
            watchdogCheckTimer?.Start();
        }

        /// <summary>
        /// Starts the runtime's entrypoint from its folder and resets per-launch state. Returns
        /// false when the file or folder is missing or the start fails.
        /// </summary>
        private bool StartProcess(ServiceRuntime package)
        {
            FileInfo exe = new FileInfo(Path.Combine(RuntimePath, package.name, package.entrypoint));
            if (exe.Exists == false) return false;
            DirectoryInfo directory = new DirectoryInfo(Path.Combine(RuntimePath, package.name) + Path.DirectorySeparatorChar);
            if (directory.Exists == false) return false;

            package.effectiveautolaunch = package.autolaunch;
            package.tracking.Clear();
            package.account = null;
            package.ShutdownAttempt = 0;
            package.watchdog0 = DateTime.MinValue;
            package.watchdog1 = DateTime.MinValue;
            package.watchdog2 = DateTime.MinValue;
            package.watchdog3 = DateTime.MinValue;

            ProcessStartInfo startInfo = new ProcessStartInfo();
            startInfo.FileName = exe.FullName;
            startInfo.Arguments = package.args;
            startInfo.WorkingDirectory = directory.FullName;
            // Add a management link if needed
            if (package.namedpipe != null && String.Compare("NT AUTHORITY\\SYSTEM", WindowsIdentity.GetCurrent().Name, StringComparison.OrdinalIgnoreCase) != 0)
            {
                startInfo.Arguments += " -pipe:\"" + WindowsIdentity.GetCurrent().Name + "\"";
            }
            // Redirecting standard streams requires UseShellExecute to be false.
            if (package.ioredirect)
            {
                startInfo.RedirectStandardInput = true;
                startInfo.RedirectStandardOutput = true;
                startInfo.UseShellExecute = false;
            }
            string errormessage = "Unable to launch package: " + package.name;
            try { package.process = Process.Start(startInfo); } catch (Exception s) { errormessage += string.Format(": {0}", s); package.process = null; }
            if (package.process == null)
            {
                parent.Debug(NetworkManager.EventSeverity.Error, errormessage);
                package.account = null;
                return false;
            }
            // Each redirecting runtime gets its own buffer, so concurrent read loops do not share
            // memory.
            if (package.ioredirect) { byte[] buf = new byte[stdbuf.Length]; package.process.StandardOutput.BaseStream.BeginRead(buf, 0, buf.Length, OnEndStdoutRead, new object[] { package, buf }); }
            package.process.Exited += process_Exited;
            
            // Exited is subscribed first; if enabling events fails, no exit is reported through
            // that event.
            try
            {
                package.process.EnableRaisingEvents = true;
            }
            catch (Exception q){;}

            return true;
        }


        /// <summary>
        /// Marks the runtime Running and notifies local and network listeners, unless the process
        /// has already exited; any exception is swallowed.
        /// </summary>
        private void RaiseStateChangeEvent(ServiceRuntime package)
        {
            try
            {
                if (package.process.HasExited)
                    return;

                package.state = ServiceRuntime.RunState.Running;
                OnStateChanged?.Invoke(package, EventArgs.Empty);
                parent.NetworkManager?.SendStateChange(new ServiceRuntime[] { package });
                parent.Debug(NetworkManager.EventSeverity.Information, "Launched package: " + package.name + ".");
            }
            catch { }
        }
    }
}
