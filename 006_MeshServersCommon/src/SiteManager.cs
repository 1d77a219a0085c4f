/*
 * Manages local IIS sites through Microsoft.Web.Administration. It caches site names in a shared
 * Hashtable, creates or rebinds sites, starts them and recycles their app pools. It also edits
 * authentication in the application host config and rewrites appSettings and machineKey elements
 * in web.config files. Each public operation opens its own ServerManager, finds the site by exact
 * name with GetSiteByName, and commits before that ServerManager is disposed. Multi-step
 * operations such as SetSiteBindings commit in separate ServerManager sessions with sleeps between
 * them, then start the site from a fresh session once the new bindings are committed.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.Security.Principal;
using System.Threading;
using System.Xml;
using Microsoft.Web.Administration;
using Microsoft.Win32;
using MeshServersCommon.code.SiteService;
using static MeshServersCommon.SoftwareManager;

namespace MeshServersCommon
{
    public class SiteManager : ISiteManager
    {
        /// <summary>
        /// Name of the config file SetApplicationSettings writes, combined with the site's root
        /// physical path.
        /// </summary>
        public const string WebConfigFileName = "web.config";

        /// <summary>
        /// Cache of site name to WebSite. Scan fills it and GetWebSiteByName reads it, both locking
        /// the table itself. Keys keep the exact casing IIS reports.
        /// </summary>
        public Hashtable Sites { get; set; }

        public SiteManager()
        {
            Sites = new Hashtable();
        }

        /// <summary>
        /// Adds a WebSite for every IIS site name not yet in Sites. Entries for sites since removed
        /// from IIS stay in the table.
        /// </summary>
        public void Scan()
        {
            var siteNames = GetSiteNames();

            foreach (var siteName in siteNames)
            {
                if (!Sites.ContainsKey(siteName))
                {
                    lock (Sites)
                    {
                        Sites[siteName] = new WebSite(siteName);
                    }
                }
            }
        }

        /// <summary>
        /// Removes the site from IIS configuration and commits. Returns false without changes when
        /// no site has exactly this name.
        /// </summary>
        public bool DeleteSite(string siteName)
        {
            using (var iisManager = new ServerManager())
            {
                var website = GetSiteByName(iisManager, siteName);
                if (website == null) return false;
                lock (iisManager.Sites)
                {
                    iisManager.Sites.Remove(website);
                }
                iisManager.CommitChanges();
            };

            return true;
        }

        /// <summary>
        /// This returns the full local path fof the website content.
        /// </summary>
        /// <param name="siteName"></param>
        /// <returns></returns>
        public string GetSitePathByName(string siteName)
        {
            Site mySite = null;
            try
            {
                using (ServerManager iisManager = new ServerManager())
                {
                    lock (iisManager.Sites)
                    {
                        foreach (Site site in iisManager.Sites)
                        {
                            if (site.Name == siteName)
                            {
                                mySite = site;
                            }
                        }
                    }
                }
            }
            catch (Exception exp)
            {
                MeshLogger.Trace(exp.ToString(), EventSeverity.Error);
                return string.Empty;
            }

            // The root application's root virtual directory holds the content path, and
            // environment variables in it such as %SystemDrive% are expanded. An unknown site,
            // like any failure reading IIS, yields an empty string.
            return mySite == null ? string.Empty : Environment.ExpandEnvironmentVariables(mySite.Applications["/"].VirtualDirectories["/"].PhysicalPath);
        }

        /// <summary>
        /// Reading Sites makes ServerManager load the IIS configuration, which throws when the
        /// process lacks rights to it. That exception is turned into false.
        /// </summary>
        public bool HasAccessRight()
        {
            try
            {
                using (var iisManager = new ServerManager())
                {
                    var sites = iisManager.Sites;
                }
            }
            catch (Exception)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Searches only the cached Sites filled by Scan and matches names case-insensitively,
        /// unlike GetSiteByName, which matches IIS names exactly.
        /// </summary>
        public WebSite GetWebSiteByName(string siteName)
        {
            lock (Sites)
            {
                foreach (WebSite o in Sites.Values)
                {
                    if (string.Compare(o.Name, siteName, StringComparison.OrdinalIgnoreCase) == 0)
                    {
                        return o;
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Replaces the appSettings of the site's root web.config with the given entries. Does
        /// nothing when ws is null, the site is unknown or its root folder does not exist.
        /// </summary>
        public void SetApplicationSettings(WebSite ws, Hashtable settings)
        {
            using (var iisManager = new ServerManager())
            {
                if (ws == null)
                    return;
                var targetSite = GetSiteByName(iisManager, ws.Name);
                if (targetSite == null)
                    return;
                var siteRootDir = new DirectoryInfo(Environment.ExpandEnvironmentVariables(targetSite.Applications["/"].VirtualDirectories["/"].PhysicalPath));
                if (!siteRootDir.Exists)
                    return;

                SetApplicationSettingsWebConfig(Path.Combine(siteRootDir.FullName,WebConfigFileName), settings);
            }
        }

        public void CheckAppPools(string siteName)
        {
            using (var iisManager = new ServerManager())
            {
                var setVersionToFour = false;
                var pools = iisManager.ApplicationPools;
                var targetSite = GetSiteByName(iisManager, siteName);
                if (targetSite == null)
                    return;

                // The pool is looked up through the site's application defaults, not through the
                // root application's pool as RestartSiteAppPool does.
                var targetApplicationPool = pools[targetSite.ApplicationDefaults.ApplicationPoolName];
                // The leading character is dropped before parsing, so v2.0 becomes "2.0", which is
                // below 4, and the pool is moved to v4.0. An empty value, meaning no managed
                // runtime, is left alone.
                if (targetApplicationPool != null && !string.IsNullOrEmpty(targetApplicationPool.ManagedRuntimeVersion) &&
                    DoesRunTimeVersionNeedFix(targetApplicationPool.ManagedRuntimeVersion.Substring(1)))
                {
                    targetApplicationPool.ManagedRuntimeVersion = "v4.0";
                    setVersionToFour = true;
                }
                // Commits only when a pool was changed.
                if (setVersionToFour)
                    iisManager.CommitChanges();
            }
        }

        public bool UpdateSiteBindingForHttpRedirect(string siteName)
        {
            using (var iisManager = new ServerManager())
            {
                var targetSite = GetSiteByName(iisManager, siteName);
                if (targetSite == null)
                    return false;

                // Adds an http binding on port 80 for all addresses alongside the existing
                // bindings rather than replacing them.
                var newBind = targetSite.Bindings.CreateElement("binding");
                newBind["protocol"] = "http";
                newBind["bindingInformation"] = "*:80:";

                targetSite.Bindings.Add(newBind);
                try
                {
                    iisManager.CommitChanges();
                }
                catch (Exception exp)
                {
                    MeshLogger.Trace(exp.ToString(), EventSeverity.Error);
                    return false;
                }
            }

            // After the commit the site is reloaded from a new ServerManager and started. The
            // pause lets the committed binding take effect before the start.
            Thread.Sleep(2000);

            using (var iisManager = new ServerManager())
            {
                var targetSite = GetSiteByName(iisManager, siteName);
                if (targetSite == null)
                    return false;
                StartSite(targetSite);
            }

            return true;
        }

        /// <summary>
        /// Runs in three steps, each with its own commit: clear bindings or create the site, add
        /// the new bindings, then start the site. A null cert selects plain http on ports 80 and
        /// 8084. Otherwise it uses https on 443 and 8084, bound to the certificate's thumbprint in
        /// the My store.
        /// </summary>
        public bool SetSiteBindings(X509Certificate2 cert, string siteName, string siteFolderPath)
        {
            if (!RemoveBindingsOrCreateSite(siteName, siteFolderPath, cert != null))
                return false;

            Thread.Sleep(1000);

            if (!SetBindings(siteName, cert != null, cert != null ? cert.Thumbprint : string.Empty))
                return false;

            Thread.Sleep(2000);
            using (var iisManager = new ServerManager())
            {
                StartSite(GetSiteByName(iisManager, siteName));
            }
            return true;
        }

        /// <summary>
        /// Recycles the pool of the root application of the site with this exact name. An unknown
        /// site name does nothing, while a site whose pool is missing throws.
        /// </summary>
        public void RestartSiteAppPool(string siteName)
        {
            using (var iisManager = new ServerManager())
            {
                var sites = iisManager.Sites;
                foreach (var site in sites)
                {
                    if (site.Name != siteName)
                        continue;                    

                    var myAppPool = iisManager.ApplicationPools[site.Applications["/"].ApplicationPoolName];
                    if (myAppPool == null)
                        throw new Exception("Cannot find any app pool for the given website " + siteName);
                    myAppPool.Recycle();
                }
            }
        }

        /// <summary>
        /// Builds a readable string with one parenthesised group per binding. CertificateHash is a
        /// byte array, so each byte is written in decimal: an https binding with hash bytes 0xAB,
        /// 0x01 gives "(https, *:443:, My , 171 1 )  ".
        /// </summary>
        public string GetSiteBindings(string siteName)
        {
            var bindList = string.Empty;
            using (var iisManager = new ServerManager())
            {
                var targetSite = GetSiteByName(iisManager, siteName);
                if (targetSite == null)
                    return bindList;
                foreach (var bind in targetSite.Bindings)
                {
                    if (bind == null)
                        continue;
                    bindList += "(" + bind.Protocol + ", " + bind.BindingInformation + ", " + bind.CertificateStoreName + " , ";
                    if (bind.CertificateHash != null)
                    {
                        foreach (var hash in bind.CertificateHash)
                        {
                            bindList += hash + " ";
                        }
                    }
                    bindList += ")  ";
                }
            }
            return bindList;
        }

        /// <summary>
        /// Returns every machineKey element under configuration/system.web, or an empty list when
        /// there is none. Returns null when the path is empty or the file is missing. Pairs with
        /// SetMachineKeys to copy keys between config files.
        /// </summary>
        public XmlNodeList GetMachineKeys(string configFilePath)
        {
            if (string.IsNullOrEmpty(configFilePath) || !File.Exists(configFilePath))
                return null;
            var xmlDoc = new XmlDocument();
            xmlDoc.Load(configFilePath);
            return xmlDoc.SelectNodes(@"/configuration/system.web/machineKey");
        }

        public void SetMachineKeys(string configFilePath, XmlNodeList machineKeys)
        {
            if (string.IsNullOrEmpty(configFilePath) || machineKeys == null || machineKeys.Count <= 0 || !File.Exists(configFilePath))
                return;
            var xmlDoc = new XmlDocument();
            xmlDoc.Load(configFilePath);

            // Imported nodes are appended after any machineKey already present. When the target
            // has no system.web element they are dropped, but the file is still saved.
            foreach (XmlNode machineKey in machineKeys)
            {
                var machineKeyNode = xmlDoc.ImportNode(machineKey, true);
                xmlDoc.SelectSingleNode(@"/configuration/system.web")?.AppendChild(machineKeyNode);
            }
            xmlDoc.Save(configFilePath);
        }

        /// <summary>
        /// Writes the authentication sections to the application host config, scoped to the site's
        /// location path. Anonymous and Windows authentication end up enabled and basic
        /// authentication disabled.
        /// </summary>
        public void SetAppHostToUseWindowsAuth(string siteName)
        {
            using (var iisManager = new ServerManager())
            {
                var sitesConfig = iisManager.GetApplicationHostConfiguration();

                var anonymousSection = sitesConfig.GetSection("system.webServer/security/authentication/anonymousAuthentication", siteName);
                var basicSection = sitesConfig.GetSection("system.webServer/security/authentication/basicAuthentication", siteName);
                var windowsSection = sitesConfig.GetSection("system.webServer/security/authentication/windowsAuthentication", siteName);

                // Don't need to check if it exists since it's always been the default
                anonymousSection["enabled"] = true;
                basicSection["enabled"] = false;

                windowsSection["enabled"] = true;

                iisManager.CommitChanges();
            }
        }
        /// <summary>
        /// Detection rests only on the presence of the URL Rewrite registry key under HKLM.
        /// </summary>
        public bool IsUrlRewriteInstalled()
        {
            var key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\IIS Extensions\URL Rewrite");
            return key != null;
        }

        /// <summary>
        /// Exact, case-sensitive name match against the configuration loaded by the given
        /// ServerManager. The returned Site belongs to that ServerManager and is usable only while
        /// it is open.
        /// </summary>
        private static Site GetSiteByName(ServerManager iisManager, string siteName)
        {
            lock (iisManager.Sites)
            {
                foreach (var site in iisManager.Sites)
                {
                    if (site.Name == siteName)
                        return site;
                }
            }
            return null;
        }

        /// <summary>
        /// Snapshot of IIS site names taken with a short-lived ServerManager, returned as a string
        /// array.
        /// </summary>
        private static IEnumerable<string> GetSiteNames()
        {
            var list = new ArrayList();
            using (var iisManager = new ServerManager())
            {
                lock (iisManager.Sites)
                {
                    foreach (var site in iisManager.Sites)
                    {
                        list.Add(site.Name);
                    }
                }
            }
            return (string[])list.ToArray(typeof(string));
        }

        /// <summary>
        /// Requires exactly one appSettings element in the document; zero or several leave the file
        /// untouched. RemoveAll clears both its children and its attributes. Then one add element
        /// with key and value attributes is written per dictionary entry, with values taken via
        /// ToString.
        /// </summary>
        private static void SetApplicationSettingsWebConfig(string file, IDictionary settings)
        {
            if (!File.Exists(file))
                return;
            var doc = new XmlDocument();
            doc.Load(file);
            var nodes = doc.GetElementsByTagName("appSettings");
            if (nodes.Count != 1)
            {
                return;
            }
            var appSettings = nodes[0];
            appSettings.RemoveAll();
            foreach (var key in settings.Keys)
            {
                // Create aunique key attribute for this element
                var attr1 = doc.CreateAttribute("key");
                attr1.Value = (string)key;

                // Create a value attribute for this element
                var attr2 = doc.CreateAttribute("value");
                attr2.Value = settings[key].ToString();


                // Create add element
                var elem = doc.CreateElement(@"add");
                elem.Attributes.Append(attr1);
                elem.Attributes.Append(attr2);
                appSettings.AppendChild(elem);
            }
            doc.Save(file);
        }

        /// <summary>
        /// Calls Start and waits a second until the site reports Started, giving up after ten
        /// attempts, about ten seconds. A null site is ignored, and exceptions are logged, not
        /// thrown.
        /// </summary>
        private static void StartSite(Site mySite)
        {
            try
            {
                if (mySite == null)
                    return;
                var loopCounter = 0;
                while (mySite.State != ObjectState.Started)
                {
                    mySite.Start();
                    Thread.Sleep(1000);
                    if (++loopCounter == 10)
                        break;
                }
            }
            catch (Exception exp)
            {
                MeshLogger.Trace(exp.ToString(), EventSeverity.Error);
            }
        }

        /// <summary>
        /// For an existing site this stops it and removes its bindings without committing, so only
        /// the stop takes effect; SetBindings later removes them again and commits. A missing site
        /// is created, along with its folder, with an http binding on port 443 or 80,
        /// DefaultAppPool, logging off and auto start, then committed.
        /// </summary>
        private static bool RemoveBindingsOrCreateSite(string siteName, string siteFolderPath, bool tls)
        {
            using (var iisManager = new ServerManager())
            {
                var targetSite = GetSiteByName(iisManager, siteName);
                RemoveBindings(targetSite);

                if (targetSite == null)
                {
                    if (!Directory.Exists(siteFolderPath))
                    {
                        Directory.CreateDirectory(siteFolderPath);
                    }
                    var site = iisManager.Sites.Add(siteName, siteFolderPath, tls ? 443 : 80);
                    site.ApplicationDefaults.ApplicationPoolName = "DefaultAppPool";
                    site.LogFile.Enabled = false;
                    site.ServerAutoStart = true;

                    try
                    {
                        iisManager.CommitChanges();
                    }
                    catch (Exception exp)
                    {
                        MeshLogger.Trace(exp.ToString(), EventSeverity.Error);
                        return false;
                    }
                }
            }
            return true;
        }

        private static bool SetBindings(string siteName, bool tls, string certThumbprint)
        {
            using (var iisManager = new ServerManager())
            {
                var targetSite = GetSiteByName(iisManager, siteName);
                // Bindings are cleared again so the commit below saves exactly the two bindings
                // added. For a site just created this drops the binding made by Sites.Add.
                RemoveBindings(targetSite);

                // When the site is not found nothing is added, yet the empty commit still returns
                // true.
                if (targetSite != null)
                {
                    var httpBind = targetSite.Bindings.CreateElement("binding");
                    if (tls)
                    {
                        httpBind[@"protocol"] = @"https";
                        httpBind[@"bindingInformation"] = @"*:443:";
                        httpBind[@"certificateHash"] = certThumbprint;
                        httpBind[@"certificateStoreName"] = @"My";
                    }
                    else
                    {
                        httpBind[@"protocol"] = @"http";
                        httpBind[@"bindingInformation"] = @"*:80:";
                    }

                    targetSite.Bindings.Add(httpBind);

                    // Second binding on port 8084, with the same protocol and certificate as the
                    // main one.
                    var backdoorBind = targetSite.Bindings.CreateElement("binding");
                    if (tls)
                    {
                        backdoorBind[@"protocol"] = @"https";
                        backdoorBind[@"bindingInformation"] = @"*:8084:";
                        backdoorBind[@"certificateHash"] = certThumbprint;
                        backdoorBind[@"certificateStoreName"] = @"My";
                    }
                    else
                    {
                        backdoorBind[@"protocol"] = @"http";
                        backdoorBind[@"bindingInformation"] = @"*:8084:";
                    }
                    targetSite.Bindings.Add(backdoorBind);
                }
                try
                {
                    iisManager.CommitChanges();
                }
                catch (Exception exp)
                {
                    MeshLogger.Trace(exp.ToString(), EventSeverity.Error);
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Stop failures are logged and ignored so the bindings are still removed. The removal is
        /// kept only if the caller commits its ServerManager.
        /// </summary>
        private static void RemoveBindings(Site targetSite)
        {
            if (targetSite == null)
                return;
            try
            {
                targetSite.Stop();
            }
            catch (Exception exp)
            {
                MeshLogger.Trace(exp.ToString(), EventSeverity.Error);
            }
            while (targetSite.Bindings.Count > 0)
            {
                targetSite.Bindings.RemoveAt(0);
            }
        }
        /// <summary>
        /// True only for a parsed version strictly between 0 and 4. For example, "2.0" gives 2 and
        /// true, while "4.0" gives false. Text that does not parse gives false.
        /// </summary>
        private static bool DoesRunTimeVersionNeedFix(string runTimeVersion)
        {
            if (float.TryParse(runTimeVersion, NumberStyles.Float, CultureInfo.InvariantCulture, out var parsedVersion))
            {
                if (parsedVersion > 0 && parsedVersion < 4)
                    return true;                
            }
            return false;
        }
    }
}
