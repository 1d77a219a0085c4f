/*
 * Keeps an in-memory table of IIS sites and the service packages deployed to each, stores each
 * package as a zip in a per-site folder under SitePacks, and pushes those packages into the IIS
 * site folders. Scan and the Deploy and UnDeploy methods change the table and the zip folders.
 * After a change they raise OnSitesChanged and send a SITEKEY manifest or the site keys through
 * parent.NetworkManager. A sync extracts the highest-priority copy of each file, deletes unmanaged
 * files and empty folders, and merges appsetting values into web.config. One SyncThread runs at a
 * time, and sites flagged PerformSync wait until SyncCompleted picks them up.
 */
using System;
using System.IO;
using System.Xml;
using System.Text;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Collections;
using System.Configuration;
using System.IO.Compression;
using System.Collections.Generic;

using Microsoft.Web.Administration;

namespace PlatformManagerServer
{
    /// <summary>
    /// Site operations talk to IIS through a new ServerManager each time. Package state lives in
    /// Sites, and sync state lives in SyncThread and PerformingSync.
    /// </summary>
    public class SiteManager
    {
        /// <summary>
        /// Owner that supplies PackageManager for reading zip manifests, NetworkManager for
        /// broadcasting, and the Debug log that every catch block writes to.
        /// </summary>
        public PlatformControllerServer parent;
        /// <summary>
        /// Raised with null event arguments after a site, its packages or its state change.
        /// Handlers run on whichever thread made the change, including threads started by ScanAsync
        /// and DeployAsync.
        /// </summary>
        public event EventHandler OnSitesChanged;
        /// <summary>
        /// Maps site name to WebSite and is guarded by lock(Sites), while each WebSite's packages
        /// table takes its own lock. Scan, Deploy and the sync requests add entries, and no code in
        /// this class removes one.
        /// </summary>
        public Hashtable Sites = new Hashtable();
        /// <summary>
        /// Scan returns at once while this is null, and it creates the folder when it is missing.
        /// </summary>
        public string SitePath;
        /// <summary>
        /// Root folder holding one subfolder per site name, and each subfolder holds that site's
        /// deployed packages as "&lt;package name&gt;.zip". It needs to be set before Scan or
        /// Deploy run.
        /// </summary>
        public string SitePacks;
        /// <summary>
        /// Thread started by SyncSiteAsyncEx. PerformNextSync and IsSyncInProcess treat a thread
        /// that is no longer alive as idle, and SyncCompleted sets this to null once no flagged
        /// site is left.
        /// </summary>
        public Thread SyncThread = null;
        /// <summary>
        /// Set by SyncSiteEx and cleared only in SyncCompleted. While it is true, SyncSite re-flags
        /// the site instead of starting a second sync.
        /// </summary>
        bool PerformingSync = false;
        /// <summary>
        /// Reports whether IIS configuration can be read, by opening a ServerManager and reading
        /// its site count. Any exception, including one from the inner call, yields false.
        /// </summary>
        public static bool Check() { try { return CheckEx(); } catch (Exception) { return false; } }
        private static bool CheckEx() { try { int x = new ServerManager().Sites.Count; return true; } catch (Exception) { return false; } }

        /// <summary>
        /// Only stores the owner, so SitePath and SitePacks stay null until the caller assigns
        /// them.
        /// </summary>
        public SiteManager(PlatformControllerServer parent) { this.parent = parent; }
        /// <summary>
        /// Each call starts a new thread, so two scans can run at once; the Sites and packages
        /// locks keep the table updates from interleaving.
        /// </summary>
        public void ScanAsync() { new Thread(Scan).Start(); }
        /// <summary>
        /// Reloads the table from IIS and the pack folders: every IIS site gets an entry, and every
        /// readable zip in its pack folder becomes a package entry. Exceptions are logged, and the
        /// site keys still go out if anything changed before the failure.
        /// </summary>
        public void Scan()
        {
            // Set when a new site entry is added or any zip is loaded. It decides whether the
            // event fires and whether SendSiteKeys runs at the end.
            bool sendsitekeys = false;
            try
            {
                if (SitePath == null) { return; }
                // Creates the root folder on first run so the scan can go on.
                if (!Directory.Exists(SitePath)) { Directory.CreateDirectory(SitePath); }
                DirectoryInfo siteDir = new DirectoryInfo(SitePath);

                // Scan the installed sites.
                string[] sites = GetSiteNames();
                // Site names come from IIS, so a folder under SitePacks with no matching IIS site
                // is never read.
                foreach (string name in sites) 
                {
                    // Per-site flag: true once at least one zip of this site was loaded, which
                    // makes the scan broadcast this site's manifest.
                    bool updated = false;
                    // Add a site entry if site does not already exist
                    lock (Sites) { if (Sites.ContainsKey(name) == false) { Sites[name] = new WebSite(name); sendsitekeys = true; } }

                    DirectoryInfo packDir = new DirectoryInfo(Path.Combine(SitePacks, name));
                    // Creating the pack folder here lets a later Deploy copy into it without a
                    // further check.
                    if (packDir.Exists == false) { packDir.Create(); }
                    foreach (FileInfo file in packDir.EnumerateFiles("*.zip"))
                    {
                        // A null manifest means the zip could not be read as a package, so the
                        // file is removed from disk instead of being kept.
                        ServicePackage manifest = parent.PackageManager.GetFileManifest(file);
                        if (manifest == null) { file.Delete(); continue; }
                        WebSite ws = null; lock (Sites) { ws = (WebSite)Sites[name]; }
                        // The entry keyed by the manifest name is replaced, so repeated scans
                        // refresh existing packages instead of adding duplicates.
                        lock (ws.packages) { if (ws.packages.ContainsKey(manifest.name)) { ws.packages.Remove(manifest.name); } ws.packages[manifest.name] = manifest; }
                        sendsitekeys = true;
                        updated = true;
                    }

                    // The manifest is sent as UTF-8 text with the SITEKEY command.
                    if (updated == true)
                    {
                        // Send out the list of sites to the other servers
                        string str = parent.SiteManager.GetSiteManifest(name);
                        // GetSiteManifest returns null when IIS no longer has the site, and
                        // nothing is sent then.
                        if ((str != null) && (parent != null) && (parent.NetworkManager != null)) { parent.NetworkManager.SendCommand(AdminConsole.MProtocolBlocks.SITEKEY, Encoding.UTF8.GetBytes(str)); }
                    }
                }
                // Invoke an event of sites changed
                if ((OnSitesChanged != null) && (sendsitekeys)) { OnSitesChanged(this, null); }
            }
            catch (Exception ex) { parent.Debug(NetworkManager.EventSeverity.Error, ex.ToString()); }
            // Placed outside the try so the site keys still go out when an exception stopped the
            // scan after some entries had changed.
            if ((parent != null) && (parent.NetworkManager != null) && (sendsitekeys)) { parent.NetworkManager.SendSiteKeys(); }
        }

        /// <summary>
        /// Packs the arguments into an object array for the thread start. DeployAsyncPrivate
        /// unpacks them in the same order: name, packages, sync flag.
        /// </summary>
        public void DeployAsync(string sitename, ServicePackage[] packages, bool sync) { new Thread(DeployAsyncPrivate).Start(new object[] { sitename, packages, sync }); }
        private void DeployAsyncPrivate(object args) { Deploy((string)((object[])args)[0], (ServicePackage[])((object[])args)[1], (bool)((object[])args)[2]); }

        /// <summary>
        /// val ORs the per-package results, so it is true when at least one package deployed. Only
        /// then do the event and the SITEKEY broadcast happen. With sync set, SyncSite runs on the
        /// calling thread rather than on SyncThread.
        /// </summary>
        public bool Deploy(string sitename, ServicePackage[] packages, bool sync)
        {
            bool val = false;
            try
            {
                // Each package is deployed on its own, so one failure does not stop the rest.
                foreach (ServicePackage package in packages) { val |= Deploy(sitename, package); }
                if (val == true && OnSitesChanged != null) { OnSitesChanged(this, null); }

                // Send out the list of sites to the other servers
                if ((val == true) && (parent != null) && (parent.NetworkManager != null))
                {
                    string str = parent.SiteManager.GetSiteManifest(sitename);
                    if (str != null) { parent.NetworkManager.SendCommand(AdminConsole.MProtocolBlocks.SITEKEY, Encoding.UTF8.GetBytes(str)); }
                }

                if (sync == true)
                {
                    WebSite ws = null;
                    // Creates the site entry when it is missing, so a sync can run even when every
                    // package failed.
                    lock (Sites) { if (Sites.ContainsKey(sitename) == false) { Sites[sitename] = new WebSite(sitename); } ws = (WebSite)Sites[sitename]; }
                    if (ws != null) { SyncSite(ws); }
                }
            }
            catch (Exception ex) { parent.Debug(NetworkManager.EventSeverity.Error, ex.ToString()); }
            return val;
        }

        /// <summary>
        /// Undeploys any earlier copy, copies the package file into the site's pack folder, and
        /// reads the manifest back from the copy. It then records the manifest under its own name,
        /// which can differ from package.name used for the file name. It returns true even when the
        /// manifest is null and nothing was recorded.
        /// </summary>
        public bool Deploy(string sitename, ServicePackage package)
        {
            try
            {
                // Un-deploy package if already deployed
                UnDeploy(sitename, package);

                // Make the directory that will hold the deployed package
                DirectoryInfo packDir = new DirectoryInfo(Path.Combine(SitePacks, sitename));
                // Deploy can run before Scan has created the site's pack folder.
                if (packDir.Exists == false) { packDir.Create(); }
                
                // Create neccesary files for deployment
                FileInfo newPackageFile = new FileInfo(Path.Combine(packDir.FullName, package.name + ".zip"));
                // Overwrite is on, so a leftover zip with the same name is replaced instead of
                // making the copy throw.
                File.Copy(package.path.FullName, newPackageFile.FullName, true);

                // Get the manifest for this package
                ServicePackage manifest = parent.PackageManager.GetFileManifest(newPackageFile);

                // Add the package to the list of packages
                WebSite ws = null; lock (Sites) { if (Sites.ContainsKey(sitename) == false) { Sites[sitename] = new WebSite(sitename); } ws = (WebSite)Sites[sitename]; }
                // UnDeploy has just removed any entry named package.name, so an Add under that
                // name does not collide.
                lock (ws.packages) { if (manifest != null) { ws.packages.Add(manifest.name, manifest); } }
            }
            catch (Exception ex) { parent.Debug(NetworkManager.EventSeverity.Error, ex.ToString()); return false; }
            return true;
        }
        
        /// <summary>
        /// Same pattern as the array Deploy: OR the results, then raise the event and broadcast the
        /// manifest only when something was removed. There is no sync step.
        /// </summary>
        public bool UnDeploy(string sitename, ServicePackage[] packages)
        {
            bool val = false;
            try
            {
                foreach (ServicePackage package in packages) { val |= UnDeploy(sitename, package); }
                if (val == true && OnSitesChanged != null) { OnSitesChanged(this, null); }

                // Send out the list of sites to the other servers
                if ((val == true)&&(parent != null)&&(parent.NetworkManager != null))
                {
                    string str = parent.SiteManager.GetSiteManifest(sitename);
                    if (str != null) { parent.NetworkManager.SendCommand(AdminConsole.MProtocolBlocks.SITEKEY, Encoding.UTF8.GetBytes(str)); }
                }
            }
            catch (Exception ex) { parent.Debug(NetworkManager.EventSeverity.Error, ex.ToString()); }
            return val;
        }

        /// <summary>
        /// Returns false when the site is not in Sites, its pack folder is missing, it has no
        /// packages, or the package name is unknown. Otherwise it deletes the zip and drops the
        /// table entry and returns true. Deploy calls this first, so false there just means nothing
        /// to remove.
        /// </summary>
        public bool UnDeploy(string sitename, ServicePackage package)
        {
            try
            {
                // Get the target directory
                if (Sites.ContainsKey(sitename) == false) return false;
                DirectoryInfo packDir = new DirectoryInfo(Path.Combine(SitePacks, sitename));
                if (packDir.Exists == false) return false;

                // Find the site
                WebSite ws = null; lock (Sites) { ws = (WebSite)Sites[sitename]; }

                // Find the package
                ServicePackage existingPackage = null;
                lock (ws.packages)
                {
                    // Exits early for a site with no packages.
                    if (ws.packages.Count == 0) return false;
                    // The lookup uses the name of the given package; an unknown name ends in
                    // false.
                    existingPackage = (ServicePackage)ws.packages[package.name];
                }
                if (existingPackage == null) return false;

                // Delete the file
                FileInfo deployedFile = new FileInfo(Path.Combine(packDir.FullName, existingPackage.name) + ".zip");
                // A zip already gone from disk still has its entry removed on the next line.
                if (deployedFile.Exists) { deployedFile.Delete(); }
                lock (ws.packages) { ws.packages.Remove(existingPackage.name); }
            }
            catch (Exception ex) { parent.Debug(NetworkManager.EventSeverity.Error, ex.ToString()); return false; }
            return true;
        }

        /// <summary>
        /// Returns false when the name already exists in IIS or the commit fails. The binding text
        /// uses the IIS "address:port:host" form, so "*:8080:" binds every address on port 8080
        /// with no host name. The event and site keys go out only after a successful commit.
        /// </summary>
        public bool CreateSite(string sitename, string bindingprotocol, string bindinginformation, string physicalpath)
        {
            try
            {
                using (ServerManager iisManager = new ServerManager())
                {
                    if (GetSiteByName(iisManager, sitename) != null) return false;
                    try
                    {
                        iisManager.Sites.Add(sitename, bindingprotocol, bindinginformation, physicalpath);
                        iisManager.CommitChanges();
                    }
                    catch (Exception ex) { if (parent!=null) { parent.Debug(NetworkManager.EventSeverity.Error, ex.ToString()); } return false; }
                }

                if (OnSitesChanged != null) { OnSitesChanged(this, null); }
                if ((parent != null)&&(parent.NetworkManager != null)) { parent.NetworkManager.SendSiteKeys(); }
            }
            catch (Exception ex) { parent.Debug(NetworkManager.EventSeverity.Error, ex.ToString()); return false; }
            return true;
        }

        /// <summary>
        /// Removes only the IIS site. The Sites entry and the pack folder under SitePacks stay.
        /// </summary>
        public bool DeleteSite(string sitename)
        {
            try
            {
                using (ServerManager iisManager = new ServerManager())
                {
                    Microsoft.Web.Administration.Site site = GetSiteByName(iisManager, sitename);
                    if (site == null) return false;
                    lock (iisManager.Sites)
                    {
                        iisManager.Sites.Remove(site);
                    }
                    // Nothing changes in IIS until this commit; an exception before it leaves the
                    // site in place.
                    iisManager.CommitChanges();
                }

                if (OnSitesChanged != null) { OnSitesChanged(this, null); }
                if ((parent != null)&&(parent.NetworkManager != null)) { parent.NetworkManager.SendSiteKeys(); }
            }
            catch (Exception ex) { parent.Debug(NetworkManager.EventSeverity.Error, ex.ToString()); return false; }
            return true;
        }
        /// <summary>
        /// Removes every named site that IIS has, within one ServerManager, and skips unknown
        /// names. For ["a", "missing"] with "a" present it removes "a", commits once and returns
        /// true. When none match, nothing is committed or broadcast.
        /// </summary>
        public bool DeleteSites(string[] sitenames)
        {
            bool updated = false;
            try
            {
                using (ServerManager iisManager = new ServerManager())
                {
                    foreach (string sitename in sitenames)
                    {
                        Microsoft.Web.Administration.Site site = GetSiteByName(iisManager, sitename);
                        if (site == null) continue;
                        lock (iisManager.Sites) { iisManager.Sites.Remove(site); }
                        updated = true;
                    }
                    // A single commit covers all removals.
                    if (updated) { iisManager.CommitChanges(); }
                }

                if (updated)
                {
                    if (OnSitesChanged != null) { OnSitesChanged(this, null); }
                    if ((parent != null)&&(parent.NetworkManager != null)) { parent.NetworkManager.SendSiteKeys(); }
                }
            }
            catch (Exception ex) { parent.Debug(NetworkManager.EventSeverity.Error, ex.ToString()); return false; }
            return updated;
        }

        /// <summary>
        /// Linear search with ordinal, case-sensitive == on the name; null when no site matches.
        /// </summary>
        private Microsoft.Web.Administration.Site GetSiteByName(ServerManager iisManager, string sitename)
        {
            lock (iisManager.Sites) { foreach (Microsoft.Web.Administration.Site site in iisManager.Sites) { if (site.Name == sitename) { return site; } } }
            return null;
        }

        /// <summary>
        /// Copies the names in IIS enumeration order. There is no try here, so exceptions reach the
        /// caller, such as Scan's catch.
        /// </summary>
        public string[] GetSiteNames()
        {
            ArrayList siteNames = new ArrayList();
            using (ServerManager iisManager = new ServerManager())
            {
                lock (iisManager.Sites) { foreach (var site in iisManager.Sites) { siteNames.Add(site.Name); } }
            }
            return ((string[])siteNames.ToArray(typeof(string)));
        }

        public string GetSiteInfoStr(string sitename)
        {
            string str = "";
            using (ServerManager iisManager = new ServerManager())
            {
                Microsoft.Web.Administration.Site site = GetSiteByName(iisManager, sitename);
                if (site == null) { return null; }
                foreach (var binding in site.Bindings)
                {
                    if (str.Length > 0) { str += ", "; }
                    str += binding.Protocol + "//" + binding.BindingInformation;
                }
                // The state is put in front after the bindings are joined.
                try { str = site.State.ToString() + ": " + str; }
                catch (Exception ex) { if (parent != null) { parent.Debug(NetworkManager.EventSeverity.Error, ex.ToString()); } } // This can throw an exception in server 2008.
            }
            return str;
        }
        /// <summary>
        /// Builds "key=value" lines each ended by a carriage return: name, one bind line per
        /// binding as protocol/information, state as the numeric ObjectState value, then four lines
        /// per package. Package lines appear only when the site has a Sites entry. Returns null
        /// when IIS has no such site.
        /// </summary>
        public string GetSiteManifest(string sitename)
        {
            using (ServerManager iisManager = new ServerManager())
            {
                Microsoft.Web.Administration.Site site = GetSiteByName(iisManager, sitename);
                if (site == null) { return null; }
                WebSite ws = null; lock (Sites) { ws = (WebSite)Sites[sitename]; }
                // The builder comes from a shared pool in Utils, so the string is taken before the
                // builder is handed back on the following lines.
                StringBuilder sb = Utils.GetStringBuilder(); sb.AppendFormat("name={0}\r", sitename);
                foreach (var binding in site.Bindings) { sb.AppendFormat("bind={0}/{1}\r", binding.Protocol, binding.BindingInformation); }
                try { sb.AppendFormat("state={0}\r", (int)site.State); } catch (Exception ex) { if (parent != null) { parent.Debug(NetworkManager.EventSeverity.Error, ex.ToString()); } } // This can throw an exception in server 2008.
                if (ws != null)
                {
                    foreach (ServicePackage package in ws.packages.Values)
                    {
                        // The four lines for one package always follow this order, ending with
                        // packname.
                        sb.AppendFormat("packpri={0}\r", package.priority);
                        sb.AppendFormat("packdesc={0}\r", package.description);
                        sb.AppendFormat("packver={0}\r", package.version);
                        sb.AppendFormat("packname={0}\r", package.name);
                    }
                }
                string result = sb.ToString();
                Utils.RecycleStringBuilder(sb);
                return result;
            }
        }

        /// <summary>
        /// Starts the running site, which takes effect without CommitChanges. It then raises the
        /// event and broadcasts the site's manifest. It returns true only when parent is set, and
        /// false for an unknown site, a null parent or an exception.
        /// </summary>
        public bool StartSite(string sitename)
        {
            try
            {
                using (ServerManager iisManager = new ServerManager())
                {
                    Microsoft.Web.Administration.Site site = GetSiteByName(iisManager, sitename);
                    if (site == null) { return false; }
                    site.Start();
                }
                if (OnSitesChanged != null) { OnSitesChanged(this, null); }
                if (parent != null) {
                    string str = parent.SiteManager.GetSiteManifest(sitename);
                    if ((str != null)&&(parent != null)&&(parent.NetworkManager != null)) { parent.NetworkManager.SendCommand(AdminConsole.MProtocolBlocks.SITEKEY, Encoding.UTF8.GetBytes(str)); }
                    return true;
                }
            }
            catch (Exception ex) { if (parent != null) { parent.Debug(NetworkManager.EventSeverity.Error, ex.ToString()); } return false; }
            return false;
        }
        /// <summary>
        /// Mirror of StartSite: stops the site, raises the event, broadcasts the manifest. It
        /// returns true only when parent is set.
        /// </summary>
        public bool StopSite(string sitename)
        {
            try
            {
                using (ServerManager iisManager = new ServerManager())
                {
                    Microsoft.Web.Administration.Site site = GetSiteByName(iisManager, sitename);
                    if (site == null) { return false; }
                    site.Stop();
                }
                if (OnSitesChanged != null) { OnSitesChanged(this, null); }
                if (parent != null) {
                    string str = parent.SiteManager.GetSiteManifest(sitename);
                    if ((str != null)&&(parent != null)&&(parent.NetworkManager != null)) { parent.NetworkManager.SendCommand(AdminConsole.MProtocolBlocks.SITEKEY, Encoding.UTF8.GetBytes(str)); }
                    return true;
                }
            }
            catch (Exception ex) { if (parent != null) { parent.Debug(NetworkManager.EventSeverity.Error, ex.ToString()); } return false; }
            return false;
        }
        // Detect if sync is already in progress or pending
        public bool IsSyncInProcess()
        {
            // Clean up thread if needed
            if ((SyncThread != null) && (SyncThread.IsAlive == false)) { SyncThread = null; }

            // Indicate if sync is being performed
            return (SyncThread != null);
        }

        // Sync all sites that are flagged to auto sync (usually at startup)
        public void SyncAllSitesAsync()
        {
            // Flags are set under the table lock so no entry is added while the list is being
            // walked.
            lock (Sites)
            {
                // The setting is a semicolon-separated list of names; "Default Web Site;api" flags
                // those two sites. Names compare without regard to case.
                List<string> autoSyncSites = ConfigurationManager.AppSettings["WebsitesForAutoSync"].Split(';').ToList();
                // Only sites that already have an entry are flagged, so a Scan needs to have
                // filled Sites beforehand.
                foreach (WebSite site in Sites.Values) { if (autoSyncSites.Contains(site.name, StringComparer.OrdinalIgnoreCase)) { site.PerformSync = true; } }
            }
            // Starts at most one sync; the other flagged sites are run by SyncCompleted
            // afterwards.
            PerformNextSync();
        }

        // Called by the UI to sync a specific site
        public bool SyncSiteAsync(string sitename)
        {
            // Find the selected web site
            WebSite ws = null; lock (Sites) { ws = (WebSite)Sites[sitename]; }
            // An unknown name returns false without setting a flag.
            if (ws == null)
            {
                // can't find the web site, maybe it was removed?
                return false;
            }

            // Add sync and perform the next sync
            ws.PerformSync = true;
            // When a sync thread is alive, this does nothing now, and the flag set above is picked
            // up by SyncCompleted.
            PerformNextSync();
            return true;
        }

        // Called by the system (async) to check that we need to keep syncing (delayed), or not sync at all.
        private void PerformNextSync()
        {
            // If the sync thread is running, do nothing
            if (SyncThread != null && SyncThread.IsAlive) { return; }

            // Look for the next web site we need to sync
            WebSite performSyncForSite = null;
            // The last flagged site in Hashtable enumeration order wins, so the order among queued
            // sites is not defined.
            lock (Sites) { foreach (WebSite ws in Sites.Values) { if (ws.PerformSync) { performSyncForSite = ws; } } }

            // if the web site to sync is not null, sync it, otherwise do nothing
            if (performSyncForSite != null) { SyncSiteAsyncEx(performSyncForSite.name); }
        }

        // Start syncing the selected website
        private bool SyncSiteAsyncEx(string sitename)
        {
            // If the sync thread is running, do nothing
            if (SyncThread != null && SyncThread.IsAlive) { return false; }

            // Find the selected web site
            WebSite ws = null; lock (Sites) { ws = (WebSite)Sites[sitename]; }
            // The name may no longer be in Sites by the time this runs.
            if (ws == null)
            {
                // can't find the web site, maybe it was removed?
                return false;
            }

            // Setup and start the sync thread
            SyncThread = new Thread(SyncSite);
            // The WebSite goes in as the thread argument, and SyncSite casts it back.
            SyncThread.Start(ws);

            // Send out the sync banner
            if (parent != null && parent.NetworkManager != null) { parent.NetworkManager.SendCommand(AdminConsole.MProtocolBlocks.SYNCON, null); }

            // True means a thread was started, not that the sync has finished.
            return true;
        }

        // Perform a synchronization to IIS from the packages
        private void SyncSite(object arg)
        {
            // The inner loop sets the flag only if this same object is still in Sites, compared by
            // reference.
            WebSite wsp = (WebSite)arg;
            if (PerformingSync == true)
            {
                // Look for the underlying object and set it for the next sync
                lock (Sites) { foreach (WebSite ws in Sites.Values) { if (ws == wsp) { ws.PerformSync = true; } } }
            }
            else
            {
                // Calls that find a sync already running are re-flagged instead, so SyncCompleted
                // will run them later.
                SyncSiteEx(arg);
            }
        }

        // Perform a synchronization to IIS from the packages
        private void SyncSiteEx(object arg)
        {
            // Second guard, for callers such as Deploy that reach here without going through
            // SyncThread.
            if (PerformingSync == true) return;
            PerformingSync = true;
            try
            {
                WebSite ws = (WebSite)arg;
                // Clears the flag before the work starts, so a request arriving during this sync
                // sets it again and causes one more pass.
                if (ws != null) ws.PerformSync = false;

                using (ServerManager iisManager = new ServerManager())
                {
                    // Ensure the site exists
                    Microsoft.Web.Administration.Site site = null;
                    // A site deleted from IIS after being flagged ends here.
                    if (ws != null) { site = GetSiteByName(iisManager, ws.name); }
                    if ((ws == null) || (site == null))
                    {
                        // SyncCompleted still runs on these early exits so queued sites are not
                        // left waiting.
                        SyncCompleted();
                        return;
                    }

                    // Get site path
                    string siteDirectory = null;
                    // Uses the physical path of the root virtual directory of the root
                    // application, with environment variables expanded:
                    // "%SystemDrive%\inetpub\wwwroot" becomes "C:\inetpub\wwwroot" on a system
                    // drive C:.
                    if (site != null) { siteDirectory = Environment.ExpandEnvironmentVariables(site.Applications["/"].VirtualDirectories["/"].PhysicalPath); }
                    if (siteDirectory == null)
                    {
                        SyncCompleted();
                        return;
                    }

                    // Ensure the site directory exists
                    DirectoryInfo siteDir = new DirectoryInfo(siteDirectory);
                    // The folder is created when missing so extraction has a target.
                    if (siteDir.Exists == false) { siteDir.Create(); }
                    siteDir = new DirectoryInfo(siteDirectory); // This resets the cached exist state of the directory
                    // Still missing after the create attempt means the path cannot be used, so the
                    // sync stops.
                    if (siteDir.Exists == false)
                    {
                        parent.Debug(NetworkManager.EventSeverity.Error, "Unable to sync web site, path does not exist: " + siteDir);
                        SyncCompleted();
                        return;
                    }

                    // Scan directory and build build list of files
                    parent.Debug(NetworkManager.EventSeverity.Information, "Performing web sync inventory for: " + siteDir);
                    // Lower-case full paths taken from manualmanagement lines; files under them
                    // are kept during cleanup.
                    ArrayList ignoreDirectories = new ArrayList();
                    // Maps each setting name, with the appsetting prefix removed, to its value;
                    // these are later merged into web.config.
                    Hashtable webAppSettings = new Hashtable();
                    {
                        // Copies the package list under its lock so the rest of the sync works on
                        // a fixed list while Deploy may change the table.
                        ArrayList packages = null; if (ws != null) { lock (ws.packages) { packages = new ArrayList(ws.packages.Values); } }
                        parent.Debug(NetworkManager.EventSeverity.Information, "Number of packages to extract: " + packages.Count);

                        if (packages != null)
                        {
                            foreach (ServicePackage package in packages)
                            {
                                foreach (string s in package.manifest) { int equals = s.IndexOf('='); if (equals > 1) { string key = s.Substring(0, equals), keyl = key.ToLower(); string value = s.Substring(equals + 1); if (keyl.Equals("manualmanagement")) { string directoryToIgnore = Path.Combine(siteDir.FullName, value).ToLower(); if (!ignoreDirectories.Contains(directoryToIgnore)) { ignoreDirectories.Add(directoryToIgnore); } } else if ((keyl.StartsWith("appsetting")) && (keyl.Length > 10)) { webAppSettings[key.Substring(10)] = value; } } }
                            }
                        }

                        // Build the list of files we are allowed to manage
                        Hashtable packageFiles = new Hashtable();
                        if (packages != null)
                        {
                            foreach (ServicePackage package in packages)
                            {
                                // Opened read-only only to list entries; nothing is extracted in
                                // this pass.
                                using (ZipArchive archive = ZipFile.OpenRead(package.path.FullName))
                                {
                                    foreach (ZipArchiveEntry entry in archive.Entries)
                                    {
                                        // Skips the manifest, the signature file, names ending in
                                        // a double quote, and directory entries, which end with
                                        // "/". None of these become managed files.
                                        if ((entry.FullName == "manifest.txt") || (entry.FullName == "__signatures.bin") || (entry.FullName.EndsWith("\"")) || (entry.FullName.EndsWith("/"))) continue;
                                        // Keys are lower-cased and use backslashes; cleanup turns
                                        // the relative paths of its disk scan into the same form,
                                        // or managed files get deleted.
                                        string name = entry.FullName.ToLower().Replace('/', '\\');
                                        // When two packages hold the same path, the higher
                                        // priority wins and equal priority keeps the first seen.
                                        // Package A at priority 1 and B at 5 both holding
                                        // "bin\app.dll" leaves B as owner.
                                        if (packageFiles.ContainsKey(name))
                                        {
                                            if (((ServicePackage)packageFiles[name]).priority < package.priority) { packageFiles[name] = package; } // If the priority of the other package is lower, change this one.
                                        }
                                        else { packageFiles[name] = package; }
                                    }
                                }
                            }
                        }
                        // The count covers only files, since directory and manifest entries were
                        // skipped.
                        parent.Debug(NetworkManager.EventSeverity.Information, "Performing web sync inventory completed, " + packageFiles.Count + " files");

                        // Extract files
                        for (int retryCount = 0; retryCount <= 3; retryCount++)
                        {
                            // Set when an entry fails to extract or a zip fails to open. It makes
                            // the pass count as failed, and the whole extraction is retried up to
                            // four passes in all.
                            bool sillyflag = false;
                            parent.Debug(NetworkManager.EventSeverity.Information, "Performing web sync extraction for: " + siteDir);
                            try
                            {
                                if (packages != null)
                                {
                                    foreach (ServicePackage package in packages)
                                    {
                                        using (ZipArchive archive = ZipFile.OpenRead(package.path.FullName))
                                        {
                                            foreach (ZipArchiveEntry entry in archive.Entries)
                                            {
                                                string name = entry.FullName.ToLower().Replace('/', '\\');
                                                // Directory entries never reach packageFiles, so the
                                                // ContainsKey check below skips them too.
                                                if ((name == "manifest.txt")||(name.Length == 0)) continue;
                                                if (packageFiles.ContainsKey(name))
                                                {
                                                    // Only the package chosen as owner writes the file,
                                                    // so a lower-priority copy never overwrites the
                                                    // winner.
                                                    if (packageFiles[name] == package)
                                                    {
                                                        // The entry's own path is joined to the site folder,
                                                        // so it can still contain "..".
                                                        FileInfo destinationFile = new FileInfo(Path.Combine(siteDir.FullName, entry.FullName));
                                                        // An entry like "..\outside.txt" resolves above the
                                                        // site folder and is skipped and logged.
                                                        if (!IsWithinDirectory(siteDir, destinationFile)) { parent.Debug(NetworkManager.EventSeverity.Error, "Extract file outside of site directory skipped: " + entry.FullName); continue; }
                                                        // Parent folders are created before extracting,
                                                        // since extracting a single entry does not create
                                                        // them.
                                                        CreateDirectoryRec(destinationFile.Directory);
                                                        // Overwrite is on, so each pass replaces what an
                                                        // earlier pass or an older deploy left.
                                                        try { entry.ExtractToFile(destinationFile.FullName, true); }
                                                        catch (Exception extex) { sillyflag = true; parent.Debug(NetworkManager.EventSeverity.Error, "Extract file: " + entry.FullName + ", " + extex); }
                                                    }
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                            catch (Exception exx) { sillyflag = true; if (parent != null) { parent.Debug(NetworkManager.EventSeverity.Error, exx.ToString()); } }
                            // On success, 999 together with break leaves the loop. On failure the
                            // code waits 5 seconds and redoes all packages. After the fourth
                            // failure it goes on to cleanup anyway.
                            if (sillyflag == false) { retryCount = 999; break; }
                            else { parent.Debug(NetworkManager.EventSeverity.Information, "Holding 5 seconds before we retry extract."); Thread.Sleep(5000); }
                        }

                        // Clean up the web site directory
                        try
                        {
                            // Both this base and the file names below are lower-cased so the
                            // prefix test ignores case.
                            string siteDirBase = siteDir.FullName.ToLower();
                            parent.Debug(NetworkManager.EventSeverity.Information, "Performing web sync cleanup for: " + siteDir);
                            // Lists every file under the site folder, including files just
                            // extracted.
                            foreach (FileInfo file in siteDir.GetFiles("*.*", SearchOption.AllDirectories))
                            {
                                // Skipping all files named web.config in order to retain the IIS authentication settings
                                if (file.Name.Contains("web.config")) continue;
                                // Remove any files that match "skip" directories or files managed by packages.
                                string name = file.FullName.ToLower();
                                // True when the file lies under a manualmanagement folder.
                                bool ignore = false;
                                // The trailing separator stops a folder such as "...\data" from
                                // also covering "...\data2".
                                foreach (string d in ignoreDirectories) { if (name.StartsWith(d + Path.DirectorySeparatorChar)) { ignore = true; } }
                                // Only files below the site folder are converted and compared.
                                if ((ignore == false) && (name.StartsWith(siteDirBase)))
                                {
                                    // Turns a full path into the key form used by packageFiles:
                                    // base "c:\site" and file "c:\site\bin\a.dll" give
                                    // "bin\a.dll".
                                    name = name.Substring((siteDirBase.Length) + 1).Replace(Path.DirectorySeparatorChar, '\\');
                                    // Remove the file if no package contains it.
                                    if (packageFiles.ContainsKey(name) == false) { file.Delete(); }
                                }
                            }
                        }
                        catch (Exception fx) { parent.Debug(NetworkManager.EventSeverity.Error, "File Clear Exception: " + fx); }
                        // Runs after file cleanup so folders emptied by deletions are removed too.
                        try
                        {
                            // If there are extra empty directories, remove them. Repeat until no more directories are removed.
                            bool removemore = true;
                            // Each pass lists the folders again, since removing a child can leave
                            // its parent empty for the next pass.
                            while (removemore == true)
                            {
                                removemore = false;
                                foreach (DirectoryInfo dir in siteDir.GetDirectories("*.*", SearchOption.AllDirectories))
                                {
                                    // Remove any empty directories. Do not remove directories that we need to skip for management.
                                    string name = dir.FullName.ToLower();
                                    bool ignore = false; foreach (string d in ignoreDirectories) { if (name.StartsWith(d)) { ignore = true; } }
                                    if (ignore == false)
                                    {
                                        if ((dir.GetFiles().Length == 0) && (dir.GetDirectories().Length == 0))
                                        {
                                            // The non-recursive delete only succeeds on an empty
                                            // folder.
                                            dir.Delete(false);
                                            removemore = true;
                                        }
                                    }
                                }
                            }
                        }
                        catch (Exception fx) { parent.Debug(NetworkManager.EventSeverity.Error, "Dir Clear Exception: " + fx); }

                        // Update web application settings
                        if (webAppSettings.Count > 0)
                        {
                            // Reads the current web.config settings and overwrites only the names
                            // the packages set. Names they do not mention stay, then the full set
                            // is written back.
                            try { if (ws != null) { parent.Debug(NetworkManager.EventSeverity.Information, "Adding web applications settings"); Hashtable settings = GetApplicationSettings(ws); foreach (string key in webAppSettings.Keys) { settings[key] = (string)webAppSettings[key]; } SetApplicationSettings(ws, settings); } else { throw new Exception("WebSite is null"); } }
                            catch (Exception wax) { parent.Debug(NetworkManager.EventSeverity.Error, "Web App Settings Exception: " + wax); }
                        }
                    }

                    // Logged after extraction and cleanup even when some files failed to extract.
                    parent.Debug(NetworkManager.EventSeverity.Information, "Web sync completed");
                }
            } catch (Exception x) { parent.Debug(NetworkManager.EventSeverity.Error, x.ToString()); }
            // Also reached after an exception, so PerformingSync is cleared and queued sites still
            // run.
            SyncCompleted();
        }

        /// <summary>
        /// Reads the whole response body in 4096-byte chunks into memory and returns the bytes.
        /// SyncCompleted is its only caller.
        /// </summary>
        private async Task<byte[]> HttpGet(string url) { System.Net.WebRequest req = System.Net.WebRequest.Create(url); Stream objStream = req.GetResponse().GetResponseStream(); using (MemoryStream mem = new MemoryStream()) { byte[] buffer = new byte[4096]; int red = 0; while (true) { red = await objStream.ReadAsync(buffer, 0, buffer.Length); if (red == 0) break; await mem.WriteAsync(buffer, 0, red); } return mem.ToArray(); } }

        /// <summary>
        /// Clears PerformingSync, then runs the next flagged site on this same thread by calling
        /// SyncSite. Only when none is left does it clear SyncThread, send SYNCOFF and request the
        /// local site root.
        /// </summary>
        private void SyncCompleted()
        {
            PerformingSync = false;
            // Check if there are more sites to sync
            WebSite performSyncForSite = null;
            lock (Sites) { foreach (WebSite ws in Sites.Values) { if (ws.PerformSync) { performSyncForSite = ws; } } }
            // Running on the same thread keeps SyncThread alive, so PerformNextSync cannot start a
            // second sync meanwhile. Each queued site adds a level of nested calls.
            if (performSyncForSite != null) { SyncSite(performSyncForSite); return; }
            // Cleared only when the queue is empty, so IsSyncInProcess stays true across queued
            // syncs.
            SyncThread = null;

            // Send out the sync banner
            if (parent != null && parent.NetworkManager != null) { parent.NetworkManager.SendCommand(AdminConsole.MProtocolBlocks.SYNCOFF, null); }

            // Requests the local root over HTTP and then HTTPS; the returned data is not used.
            try { HttpGet("http://localhost/"); } catch (Exception) { }
            try { HttpGet("https://localhost/"); } catch (Exception) { }
        }

        /// <summary>
        /// Recurses to the root first, then creates each missing level from the top down and logs
        /// each folder it creates.
        /// </summary>
        private void CreateDirectoryRec(DirectoryInfo dir) { if (dir.Parent != null) { CreateDirectoryRec(dir.Parent); } if (!Directory.Exists(dir.FullName)) { parent.Debug(NetworkManager.EventSeverity.Information, "Dir Create: " + dir.FullName); Directory.CreateDirectory(dir.FullName); } }

        /// <summary>
        /// The separator is added to the base before comparing, so "C:\site" does not accept
        /// "C:\site2\a.txt". The comparison ignores case.
        /// </summary>
        private static bool IsWithinDirectory(DirectoryInfo dir, FileInfo file)
        {
            string basePath = dir.FullName;
            if (!basePath.EndsWith(Path.DirectorySeparatorChar.ToString())) { basePath += Path.DirectorySeparatorChar; }
            return file.FullName.StartsWith(basePath, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Returns an empty table when the WebSite is null, IIS lacks the site, or the folder or
        /// web.config is missing. It also returns an empty table on any exception, so callers
        /// cannot tell "no settings" from a failure.
        /// </summary>
        public Hashtable GetApplicationSettings(WebSite ws)
        {
            try
            {
                using (ServerManager iisManager = new ServerManager())
                {
                    if (ws == null) return new Hashtable();
                    Microsoft.Web.Administration.Site site = GetSiteByName(iisManager, ws.name);
                    if (site == null) return new Hashtable();
                    string siteDirectory = Environment.ExpandEnvironmentVariables(site.Applications["/"].VirtualDirectories["/"].PhysicalPath);
                    if (siteDirectory == null) return new Hashtable();
                    DirectoryInfo siteDir = new DirectoryInfo(siteDirectory);
                    if (siteDir.Exists == false) return new Hashtable();
                    FileInfo webConfigFile = new FileInfo(Path.Combine(siteDir.FullName, "web.config"));
                    if (webConfigFile.Exists == false) return new Hashtable();
                    return GetApplicationSettingsWebConfig(webConfigFile.FullName);
                }
            }
            catch (Exception ex) { parent.Debug(NetworkManager.EventSeverity.Error, ex.ToString()); return new Hashtable(); }
        }
        /// <summary>
        /// Returns without writing when the site or folder is missing. A missing web.config is
        /// created by SetApplicationSettingsWebConfig.
        /// </summary>
        public void SetApplicationSettings(WebSite ws, Hashtable settings)
        {
            using (ServerManager iisManager = new ServerManager())
            {
                if (ws == null) return;
                Microsoft.Web.Administration.Site site = GetSiteByName(iisManager, ws.name);
                if (site == null) return;
                string siteDirectory = Environment.ExpandEnvironmentVariables(site.Applications["/"].VirtualDirectories["/"].PhysicalPath);
                if (siteDirectory == null) return;
                DirectoryInfo siteDir = new DirectoryInfo(siteDirectory);
                if (siteDir.Exists == false) return;
                SetApplicationSettingsWebConfig(Path.Combine(siteDir.FullName, "web.config"), settings);
            }
        }

        /// <summary>
        /// Reads only when the document has exactly one appSettings element anywhere. Zero or
        /// several give an empty table. Only "add" children are read; other nodes such as comments
        /// are ignored.
        /// </summary>
        private Hashtable GetApplicationSettingsWebConfig(string file)
        {
            Hashtable settings = new Hashtable();
            XmlDocument doc = new XmlDocument();
            doc.Load(file);
            XmlNodeList nls = doc.GetElementsByTagName("appSettings");
            if ((nls == null) || (nls.Count != 1)) return settings;
            foreach (XmlNode node in nls[0].ChildNodes)
            {
                if (node.Name == "add")
                {
                    // An add element without a key attribute throws here, and
                    // GetApplicationSettings turns that into an empty result. A missing value
                    // attribute is read as an empty string.
                    string key = node.Attributes["key"].Value;
                    // With duplicate keys the later add element wins.
                    XmlAttribute valueAttr = node.Attributes["value"];
                    string value = (valueAttr != null) ? valueAttr.Value : "";
                    settings[key] = value;
                }
            }
            return settings;
        }

        /// <summary>
        /// Writes a minimal configuration when the file is missing. With exactly one appSettings
        /// element, it replaces all of its content with one add element per entry, in Hashtable
        /// order. Other parts of the file stay as loaded.
        /// </summary>
        private void SetApplicationSettingsWebConfig(string file, Hashtable settings)
        {
            try
            {
                if (File.Exists(file) == false) { File.WriteAllText(file, "<?xml version=\"1.0\" encoding=\"UTF-8\"?>\r\n<configuration>\r\n  <appSettings>\r\n  </appSettings>\r\n</configuration>"); }
                XmlDocument doc = new XmlDocument();
                doc.Load(file);
                XmlNodeList nls = doc.GetElementsByTagName("appSettings");
                if ((nls == null) || (nls.Count != 1)) return;
                XmlNode node = nls[0];
                // RemoveAll drops the element's attributes as well as its children, so any
                // attribute on appSettings is lost.
                node.RemoveAll();
                foreach (string s in settings.Keys)
                {
                    XmlAttribute keyAttr = doc.CreateAttribute("key"); keyAttr.Value = s;
                    XmlAttribute valueAttr = doc.CreateAttribute("value"); valueAttr.Value = (string)settings[s];
                    XmlElement el = doc.CreateElement("add");
                    el.Attributes.Append(keyAttr);
                    el.Attributes.Append(valueAttr);
                    node.AppendChild(el);
                }
                // Errors from loading or saving are logged by the catch, and the file stays as it
                // was.
                doc.Save(file);
            }
            catch (Exception ex) { parent.Debug(NetworkManager.EventSeverity.Error, ex.ToString()); }
        }
    }
}
