/*
 * Turns PlatformManagerActions.txt in the package folder into store and deploy requests and
 * applies them to the package store. A file watcher restarts a five-second one-shot timer on each
 * change; when the timer fires, the sites are rescanned, ReadActions parses the file into three
 * tables, and PerformDeployPackages deploys services and sites whose store version is newer than
 * the running one. Deployment waits until every storepackage name is in the store, and with
 * AutoDeployOnce a handled line is commented out with '#' in the file. The package manager also
 * calls in after each scan.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Security.Permissions;
using System.Threading;

namespace PlatformManagerServer
{
    // This class implement a generic automator to take decisions based on package and kind of event.
    public class PlatformManagerAutomator
    {
        // Core values
        private PlatformControllerServer parent;

        /// <summary>
        /// Names from storepackage lines; the values are null.
        /// </summary>
        private Hashtable StoragePackages = new Hashtable();
        /// <summary>
        /// Names from deploypackage lines, with null values.
        /// </summary>
        private Hashtable DeployPackages = new Hashtable();
        /// <summary>
        /// Maps a package name from a deploywebpackage line to the site name given after the comma.
        /// </summary>
        private Hashtable WebDeployPackages = new Hashtable();

        private FileSystemWatcher ActionFileWatcher = null;
        /// <summary>
        /// The pending one-shot timer; it is replaced on each file event, so only the last event of
        /// a burst leads to a read.
        /// </summary>
        private Timer ActionFileChangeDelay = null;

        /// <summary>
        /// Comma-joined storepackage names from the last read, compared to detect a change in the
        /// requested set.
        /// </summary>
        private string RequestedPackages = "";
        /// <summary>
        /// Last result of BuildPackageRequestCommand, rebuilt after reads and after store scans.
        /// </summary>
        private string RequestPackageCommand = "";

        /// <summary>
        /// Starts true so the first periodic tick reads the file; ReadActions clears it, and only a
        /// failed read sets it back.
        /// </summary>
        private bool TryReadActions = true;

        // Set up a default action manager
        public PlatformManagerAutomator(PlatformControllerServer parent)
        {
            // Capture values
            this.parent = parent;

            if (ActionFileWatcher != null) { ActionFileWatcher.Dispose(); ActionFileWatcher = null; }
            // Only the file with this exact name in PackagePath is watched, and both Changed and
            // Created are routed to the debounce handler below.
            ActionFileWatcher = new FileSystemWatcher(parent.PackagePath, "PlatformManagerActions.txt");
            ActionFileWatcher.Changed += ActionFileWatcher_Changed;
            ActionFileWatcher.Created += ActionFileWatcher_Changed;
            ActionFileWatcher.EnableRaisingEvents = true;
            parent.Debug(NetworkManager.EventSeverity.Information, "Monitoring file: " + Path.Combine(parent.PackagePath, "PlatformManagerActions.txt"));

            // Schedules the first read five seconds after construction, as if the file had just
            // changed.
            ActionFileWatcher_Changed(this, null);
        }

        // Dispose
        public void Dispose()
        {
            if (ActionFileWatcher != null) { ActionFileWatcher.Dispose(); ActionFileWatcher = null; }
        }

        // Called from the parent object periodically
        public void PerformTimerActions()
        {
            // Retries reading only after a failed read, since a successful read leaves the flag
            // false.
            if (TryReadActions == true) { ReadActions(); }
        }

        // Called from the parent object after the package manager scans the storage directory
        public void PerformPackageManagerScanCompleted()
        {
            // Recomputed after every scan because the on-hand versions in the command come from
            // the store.
            string packageCommand = BuildPackageRequestCommand();
            if (string.Compare(packageCommand, RequestPackageCommand, true) != 0)
            {
                RequestPackageCommand = packageCommand;
            }

            // Apply automatic actions if needed
            PerformDeployPackages();
        }

        // Called from the master parent when package store changes
        public void PerformPackageStoreChanged() {
        }

        // Read the action file
        private void ReadActions()
        {
            // Cleared first so that a read which succeeds, or ends early with empty tables, is not
            // retried by the timer.
            TryReadActions = false;
            try
            {
                // A missing folder, a missing file or an empty file each clear all three tables,
                // so nothing is requested or deployed.
                if (parent.PackagePath == null || Directory.Exists(parent.PackagePath) == false)
                {
                    lock (StoragePackages) { StoragePackages.Clear(); }
                    lock (DeployPackages) { DeployPackages.Clear(); }
                    lock (WebDeployPackages) { WebDeployPackages.Clear(); }
                    return;
                }
                string actionFilePath = Path.Combine(parent.PackagePath, "PlatformManagerActions.txt");
                if (File.Exists(actionFilePath) == false)
                {
                    lock (StoragePackages) { StoragePackages.Clear(); }
                    lock (DeployPackages) { DeployPackages.Clear(); }
                    lock (WebDeployPackages) { WebDeployPackages.Clear(); }
                    return;
                }
                string[] actionLines = File.ReadAllLines(actionFilePath);
                if (actionLines == null || actionLines.Length == 0)
                {
                    lock (StoragePackages) { StoragePackages.Clear(); }
                    lock (DeployPackages) { DeployPackages.Clear(); }
                    lock (WebDeployPackages) { WebDeployPackages.Clear(); }
                    parent.Debug(NetworkManager.EventSeverity.Warning, "Action file is present but empty.");
                    return;
                }

                Hashtable newStoragePackages = new Hashtable();
                Hashtable newDeployPackages = new Hashtable();
                Hashtable newWebDeployPackages = new Hashtable();

                foreach (string actionLine in actionLines)
                {
                    // This line is a comment, ignore it
                    int i = actionLine.IndexOf('=');
                    // Lines without '=' or starting with '=' are skipped; a line commented out
                    // with '#' keeps its '=', but its key no longer matches any command, so it is
                    // ignored too.
                    if (i < 1) continue;

                    // Keys are compared in lower case, while values, and so package names, keep
                    // their case and spaces.
                    string cmd = actionLine.Substring(0, i).ToLower();
                    string val = actionLine.Substring(i + 1);
                    if (cmd.Equals("storepackage"))
                    {
                        // Store a package
                        string[] vs = val.Split(',');
                        if (vs.Length > 0)
                        {
                            // Only the first comma field is used, so "storepackage=Foo,extra"
                            // stores "Foo"; repeating a name overwrites the same key.
                            newStoragePackages[vs[0]] = null;
                        }
                    }
                    else if (cmd.Equals("deploypackage"))
                    {
                        // Deploy a package, this is a service
                        string[] vs = val.Split(',');
                        if (vs.Length > 0)
                        {
                            newDeployPackages[vs[0]] = null;
                        }
                    }
                    else if (cmd.Equals("deploywebpackage"))
                    {
                        // Deploy a package, this is a web site
                        string[] vs = val.Split(',');
                        if (vs != null && vs.Length > 1) {
                            // Needs both a package and a site: "deploywebpackage=Shop,Default Web
                            // Site" maps "Shop" to "Default Web Site". A line without a comma is
                            // dropped, and a later line for the same package replaces the site.
                            newWebDeployPackages[vs[0]] = vs[1];
                        }
                    }
                }

                // Replace the current lists
                StoragePackages = newStoragePackages;
                // The tables are swapped for new objects rather than edited, so a clone taken
                // earlier from the old table keeps the previous contents.
                DeployPackages = newDeployPackages;
                WebDeployPackages = newWebDeployPackages;

                parent.Debug(NetworkManager.EventSeverity.Information, string.Format("Reading Action file: {0} store, {1} deploy, {2} webdeploy.", StoragePackages.Count, DeployPackages.Count, WebDeployPackages.Count));

                // Build the list of requested packages and update the request command
                List<string> packagesToGet = new List<string>();
                foreach (string s in StoragePackages.Keys) { packagesToGet.Add(s); }
                // The comparison ignores case, so a change only in the case of the names is not
                // treated as a new request.
                string newRequestedPackages = string.Join(",", packagesToGet.ToArray());
                if (string.Compare(newRequestedPackages, RequestedPackages, true) != 0)
                {
                    // Packages changed, build hash
                    RequestedPackages = newRequestedPackages;
                    string newPackageCommand = BuildPackageRequestCommand();

                    if (string.Compare(newPackageCommand, RequestPackageCommand, true) != 0)
                    {
                        RequestPackageCommand = newPackageCommand;
                    }
                }
            }
            catch (Exception ex)
            {
                TryReadActions = true;
                parent.Debug(NetworkManager.EventSeverity.Error, ex.ToString());
            }
        }

        // Remove the desired package from the deploy action
        private bool RemoveDeployAction(string packagename)
        {
            // The in-memory entries are removed by exact key before the file is touched, so later
            // passes skip the package until the file is read again, even if the file edit below
            // fails.
            lock (DeployPackages) { if (DeployPackages.ContainsKey(packagename)) { DeployPackages.Remove(packagename); } }
            lock (WebDeployPackages) { if (WebDeployPackages.ContainsKey(packagename)) { WebDeployPackages.Remove(packagename); } }

            try
            {
                string actionFilePath = Path.Combine(parent.PackagePath, "PlatformManagerActions.txt");
                if (File.Exists(actionFilePath) == false) { return false; }
                string[] actionLines = File.ReadAllLines(actionFilePath);
                if (actionLines == null || actionLines.Length == 0) { return false; }

                // For each existing action
                int? removeLine = null;
                // Only the last matching line is recorded, so one call comments out one line even
                // if the package appears several times.
                for (var lineNr = 0; lineNr < actionLines.Length; lineNr++)
                {
                    string actionLine = actionLines[lineNr];

                    // This line is a comment, ignore it
                    int i = actionLine.IndexOf('=');
                    if (i < 1) continue;

                    string cmd = actionLine.Substring(0, i).ToLower();
                    string val = actionLine.Substring(i + 1);
                    if (cmd.Equals("deploypackage"))
                    {
                        // Deploy a package, this is a service
                        string[] vs = val.Split(',');
                        if (vs != null && vs.Length > 0 && string.Compare(vs[0], packagename, true) == 0) { removeLine = lineNr; }
                    }
                    else if (cmd.Equals("deploywebpackage"))
                    {
                        // Deploy a package, this is a web site
                        string[] vs = val.Split(',');
                        // A web line matches only when it also names a site, the same condition
                        // ReadActions uses to accept it.
                        if (vs != null && vs.Length > 1 && string.Compare(vs[0], packagename, true) == 0) { removeLine = lineNr; }
                    }
                }

                if (removeLine != null)
                {
                    // Prefixing '#' keeps the line in the file but makes ReadActions ignore it;
                    // the rewrite fires the watcher, which schedules another read.
                    actionLines[(int)removeLine] = "#" + actionLines[(int)removeLine];
                    File.WriteAllLines(actionFilePath, actionLines);
                    return true;
                }
            }
            catch (Exception ex)
            {
                parent.Debug(NetworkManager.EventSeverity.Error, ex.ToString());
            }
            return false;
        }
        /// <summary>
        /// Shared by the event handler and the timer callback so that replacing the timer and
        /// running a pass never overlap.
        /// </summary>
        private object ActionFileWatcher_ChangedExLock = new object();

        // This is called when a file change event occured, if there is already a event timer pending, stop it and start a new one.
        // This way, we don't get multiple event calls when the file changes fast.
        private void ActionFileWatcher_Changed(object sender, FileSystemEventArgs e)
        {
            lock (ActionFileWatcher_ChangedExLock)
            {
                try { if (ActionFileChangeDelay != null) { ActionFileChangeDelay.Dispose(); ActionFileChangeDelay = null; } } catch (Exception) { }
                // One-shot timer of 5000 ms with an infinite period; each new event replaces it,
                // so a burst of saves leads to one callback five seconds after the last one.
                ActionFileChangeDelay = new Timer(new TimerCallback(ActionFileWatcher_ChangedEx), null, 5000, Timeout.Infinite);
            }
        }

        // Called 5 seconds after the last change, this is to let the file complete saving before it's looked at.
        private void ActionFileWatcher_ChangedEx(Object state)
        {
            // Uses the same lock as the event handler, so new events wait while a pass runs and
            // then schedule a fresh timer.
            lock (ActionFileWatcher_ChangedExLock)
            {
                try { if (ActionFileChangeDelay != null) { ActionFileChangeDelay.Dispose(); } ActionFileChangeDelay = null; } catch (Exception) { }

                try
                {
                    // Before adjusting deployments, make sure sites are reporting sane.
                    if (parent.SiteManager != null) { parent.SiteManager.Scan(); }

                    // Read the actions file and perform deployments
                    ReadActions();
                    PerformDeployPackages();
                    int siteDeployPackageCount = 0;
                    lock (WebDeployPackages) { siteDeployPackageCount = WebDeployPackages.Count; }
                    // When any web site deployments are configured, they are followed by a sync of
                    // all sites, started asynchronously.
                    if (siteDeployPackageCount > 0) { parent.SiteManager.SyncAllSitesAsync(); }
                }
                catch (Exception ex) { parent.Debug(NetworkManager.EventSeverity.Error, ex.ToString()); }
            }
        }

        // Check if packages listed in the action file are present
        private int AreAllStoragePackagesPresent()
        {
            List<string> newStorageMefs = new List<string>();

            // Names are lowercased so matching ignores case. For example, listing Foo and Bar with
            // only foo 1.0 in the store returns 1; listing both "Foo" and "foo" counts as two, but
            // one store package removes only one of them.
            lock (StoragePackages) { foreach (string key in StoragePackages.Keys) { newStorageMefs.Add(key.ToLower()); } }
            lock (parent.PackageManager.ServicePackages)
            {
                foreach (ServicePackage p in parent.PackageManager.ServicePackages.Values)
                {
                    string key2 = p.name.ToLower();
                    if (newStorageMefs.Contains(key2)) { newStorageMefs.Remove(key2); }
                }
            }

            return newStorageMefs.Count;
        }

        // Build the package request command listing each requested package and the version on hand
        private string BuildPackageRequestCommand()
        {
            try
            {
                if (parent.PackageManager.PerformedFirstScan == false) return ""; // Nothing to build until the package store has been scanned once

                List<string> commands = new List<string>();

                // When self update is requested, the server package is listed first with its store
                // version, or "0" if the store has no entry with a version.
                if (parent.RequestSelfUpdate)
                {
                    // Look for the version of the server in the store
                    ServicePackage newSelf = null;
                    lock (parent.PackageManager.ServicePackages)
                    {
                        foreach (ServicePackage p in parent.PackageManager.ServicePackages.Values)
                        {
                            if (string.Compare(p.name, "PlatformManagerServer", true) == 0)
                            {
                                if (p.version != null) {
                                    newSelf = p;
                                }
                                else
                                {
                                    parent.Debug(NetworkManager.EventSeverity.Error, "PlatformManagerServer package version is incorrect");
                                }
                            }
                        }
                    }
                    if (newSelf == null) {
                        commands.Add("PlatformManagerServer"); commands.Add("0");
                    } else {
                        commands.Add("PlatformManagerServer"); commands.Add(newSelf.version.ToString());
                    }
                }

                lock (parent.PackageManager.ServicePackages)
                {
                    foreach (string key in StoragePackages.Keys)
                    {
                        // The server package is skipped here so that it is never listed twice.
                        if (string.Compare(key, "PlatformManagerServer", true) != 0)
                        {
                            // Look for the version we have on hand, if we don't have it, use 0.
                            string keyVersion = "0";
                            foreach (ServicePackage p in parent.PackageManager.ServicePackages.Values)
                            {
                                // If several versions of a name are in the store, the version of
                                // the last one enumerated is used. For example, StoragePackages
                                // {Foo} with Foo 1.2 stored gives "Foo,1.2", and without it gives
                                // "Foo,0".
                                if (string.Compare(p.name, key, true) == 0) { keyVersion = p.version.ToString(); }
                            }
                            commands.Add(key);
                            commands.Add(keyVersion);
                        }
                    }
                }
                string actionCommand = string.Join(",", commands.ToArray());
                return actionCommand;
            }
            catch (Exception ex)
            {
                // Any exception is logged and an empty command is returned.
                parent.Debug(NetworkManager.EventSeverity.Error, ex.ToString());
            }
            return "";
        }

        // Remove packages given in the deploy instruction in the action file and deploy the packages.
        public void PerformDeployPackages()
        {
            try
            {
                parent.Debug(NetworkManager.EventSeverity.Information, "Checking if packages need to be deployed...");

                // Copy both deploy lists
                Hashtable deployPackages = null;
                Hashtable webDeployPackages = null;
                // The clones let RemoveDeployAction edit the live tables while the loops below
                // enumerate the copies.
                if (DeployPackages != null) { deployPackages = (Hashtable)DeployPackages.Clone(); }
                if (WebDeployPackages != null) { webDeployPackages = (Hashtable)WebDeployPackages.Clone(); }
                int missingPackages = AreAllStoragePackagesPresent();
                // Nothing is deployed, and no action line is removed, until every storepackage
                // name is in the store.
                if (missingPackages > 0) { parent.Debug(NetworkManager.EventSeverity.Warning, string.Format("Not all packages are present, can't start deploying now. {0} missing package(s).", missingPackages)); return; }

                // Holds the store lock for the whole pass, so AddPackage, Scan and removals wait
                // at their own locks until the deployments finish.
                lock (parent.PackageManager.ServicePackages)
                {
                    // Auto deploy services and remove entry from action file
                    if (parent.RuntimeManager != null)
                    {
                        foreach (string k in deployPackages.Keys)
                        {
                            foreach (ServicePackage p in parent.PackageManager.ServicePackages.Values)
                            {
                                // Only non-website packages count here, and every store version
                                // with that name is checked in turn.
                                if (p.iswebsite == false && string.Compare(p.name, k, true) == 0)
                                {
                                    ServiceRuntime sr = (ServiceRuntime)parent.RuntimeManager.RuntimePackages[p.name];
                                    // Deploys when nothing runs under this name or the running
                                    // version is lower; for example, running 1.0 with 1.1 stored
                                    // deploys. An equal or higher running version only drops the
                                    // action.
                                    if (sr == null || sr.version < p.version)
                                    {
                                        // Deploy this package since it's a higher version or not already deployed at all
                                        parent.Debug(NetworkManager.EventSeverity.Information, "Auto-Deploying: " + p.name);
                                        if (parent.RuntimeManager.Deploy(new ServicePackage[] { p }) == true)
                                        {
                                            // The action line is removed only on success, so a
                                            // failed deploy leaves it for the next pass.
                                            if (parent.AutoDeployOnce) { RemoveDeployAction(p.name); } // If success, remove from Actions file
                                        }
                                    }
                                    else
                                    {
                                        // Don't deploy, log that path
                                        parent.Debug(NetworkManager.EventSeverity.Information, "Removing: " + p.name);
                                        if (parent.AutoDeployOnce) { RemoveDeployAction(p.name); }
                                    }
                                }
                            }
                        }
                    }

                    if (parent.SiteManager != null && webDeployPackages != null)
                    {
                        foreach (string k in webDeployPackages.Keys)
                        {
                            string websitename = (string)webDeployPackages[k];
                            foreach (ServicePackage p in parent.PackageManager.ServicePackages.Values)
                            {
                                if (p.iswebsite == true && string.Compare(p.name, k, true) == 0)
                                {
                                    // An unknown site name deploys nothing and leaves the action
                                    // in place.
                                    WebSite ws = (WebSite)parent.SiteManager.Sites[websitename];
                                    if (ws != null)
                                    {
                                        // The site's deployed package is looked up by the action's
                                        // package name, as written in the file.
                                        ServicePackage ws_pack = (ServicePackage)ws.packages[k];
                                        if (ws_pack == null || ws_pack.version < p.version)
                                        {
                                            parent.Debug(NetworkManager.EventSeverity.Information, "Auto-Deploying: " + p.name);
                                            if (parent.SiteManager.Deploy(websitename, new ServicePackage[] { p }, true) == true) { if (parent.AutoDeployOnce) { RemoveDeployAction(p.name); } } // If success, remove from Actions file
                                        }
                                        else
                                        {
                                            parent.Debug(NetworkManager.EventSeverity.Information, "Removing: " + p.name);
                                            if (parent.AutoDeployOnce) { RemoveDeployAction(p.name); }
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                parent.Debug(NetworkManager.EventSeverity.Error, ex.ToString());
            }
        }
    }
}
