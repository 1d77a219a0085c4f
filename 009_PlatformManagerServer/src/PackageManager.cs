/*
 * Keeps an in-memory table of the zip packages in a storage folder, keyed by each package's key,
 * and keeps it in step with the files on disk. Scan rebuilds the table from the folder by reading
 * each archive's manifest.txt through GetFileManifest, which also checks the signing certificate
 * against the parent's allowed thumbprints. AddPackage copies a new archive into the folder under
 * a unique name, replaces any entry with the same key, deploys it if asked, then drops lower
 * versions of the same name. Changes to the table are followed by SendStorageKeys on the network
 * manager and the OnServicePackagesChanged event.
 */
using System;
using System.Collections;
using System.IO;
using System.IO.Compression;
using System.Collections.Generic;
using System.Threading;
using System.Security;
using System.Net.Sockets;
using System.Text;
using System.Security.Permissions;
using System.Security.Cryptography.X509Certificates;
using System.Security.AccessControl;
using Microsoft.Win32.SafeHandles;
using Microsoft.Web.Administration;
using static PlatformManagerServer.NetworkManager;
using System.Runtime.InteropServices;

namespace PlatformManagerServer
{
    public class PackageManager
    {
        private PlatformControllerServer parent = null;

        public event EventHandler OnServicePackagesChanged;
        /// <summary>
        /// The table is a synchronized wrapper, but enumerations and check-then-add sequences here
        /// still lock on the table itself, and the automator locks it too while reading.
        /// </summary>
        public Hashtable ServicePackages = Hashtable.Synchronized(new Hashtable());

        public string StoragePath = null;
        /// <summary>
        /// Set to DateTime.Now whenever an entry is added or removed, and stays MinValue until
        /// then.
        /// </summary>
        public DateTime LastChange = DateTime.MinValue;
        /// <summary>
        /// Set true at the end of the first Scan; BuildPackageRequestCommand returns an empty
        /// command until then.
        /// </summary>
        public bool PerformedFirstScan = false;

        public PackageManager(PlatformControllerServer parent)
        {
            this.parent = parent;
        }

        public void ScanAsync()
        {
            // Runs Scan on a new thread, so results are reported through OnServicePackagesChanged
            // and the parent's automator rather than returned.
            new Thread(Scan).Start();
        }

        // Scan packages
        public void Scan()
        {
            bool gotChanged = false;

            ArrayList currentList;
            // Snapshot of the keys present before the scan; each key seen again on disk is struck
            // off, so the leftovers are entries whose file is gone or no longer yields a valid
            // manifest.
            lock (ServicePackages) { currentList = new ArrayList(ServicePackages.Keys); }
            DirectoryInfo d = new DirectoryInfo(this.StoragePath);
            foreach (FileInfo file in d.EnumerateFiles("*.zip", SearchOption.TopDirectoryOnly))
            {
                ServicePackage pkg = null;
                // A corrupt or unreadable archive is logged and skipped, just like one that
                // GetFileManifest rejects by returning null.
                try { pkg = GetFileManifest(file); } catch (Exception) { parent.Debug(NetworkManager.EventSeverity.Warning, "Unable to read package: " + file.Name); }
                if (pkg == null) continue;
                if (currentList.Contains(pkg.key)) { currentList.Remove(pkg.key); }
                lock (ServicePackages)
                {
                    // An existing entry with the same key is kept as it is rather than replaced by
                    // the newly read one.
                    if (ServicePackages.ContainsKey(pkg.key) == false)
                    {
                        ServicePackages.Add(pkg.key, pkg);
                        LastChange = DateTime.Now;
                        gotChanged = true;
                    }
                }
            }

            lock (ServicePackages)
            {
                // Leftover keys are dropped from the table only; no file is deleted here.
                foreach (string key in currentList) { ServicePackages.Remove(key); LastChange = DateTime.Now; gotChanged = true; }
            }
            
            this.PerformedFirstScan = true;
            if (gotChanged == true)
            {
                if (this.parent.NetworkManager != null) { this.parent.NetworkManager.SendStorageKeys(); }
            }
            if (gotChanged == true) { OnServicePackagesChanged?.Invoke(this, null); }
            // Lets the automator rebuild its request command and retry pending deployments against
            // the refreshed store.
            this.parent.Automator?.PerformPackageManagerScanCompleted();
            this.parent.NetworkManager?.SendStorageKeys();
            this.parent.Debug(NetworkManager.EventSeverity.Information, "Completed package store scan.");
        }

        // Get a zip entry by matching it's case insensitive name
        private static ZipArchiveEntry GetCaseInsensitiveEntry(ZipArchive pack, string name)
        {
            // Matches on the entry's file name (Name, not FullName) ignoring case, so a
            // manifest.txt in any folder of the archive can match and the first one found wins;
            // exceptions while enumerating are swallowed and yield null.
            try { foreach (ZipArchiveEntry entry in pack.Entries) { if (string.Compare(entry.Name, name, true) == 0) { return entry; } } } catch (Exception) {}
            return null;
        }

        // Get the manifest of the package and return a service package entry
        public ServicePackage GetFileManifest(FileInfo file)
        {
            // Only one Read of up to 4096 bytes is made, so the manifest text used is at most that
            // many bytes.
            byte[] b = new byte[4096];
            string signCertHash = null;
            using (ZipArchive pack = ZipFile.OpenRead(file.FullName))
            {
                ZipArchiveEntry entry = GetCaseInsensitiveEntry(pack, "manifest.txt");
                if (entry == null) { MasterLog.Debug(EventSeverity.Error, "Cannot get manifest.txt from:" + file.Name); return null; }
                int len = entry.Open().Read(b, 0, b.Length);
                string txt = Encoding.UTF8.GetString(b, 0, len);

                // Normalizes CRLF and lone CR to LF so manifests saved with any line ending split
                // into the same lines.
                string[] lines = txt.Replace("\r\n", "\n").Replace("\r", "\n").Split('\n');
                ServicePackage p = new ServicePackage();
                p.path = file;
                p.size = (int) file.Length;
                p.manifest = lines;
                foreach (string line in lines)
                {
                    // This line is a comment, ignore it
                    int i = line.IndexOf('=');
                    // Lines without '=' or starting with '=' are skipped; a key such as "#name" is
                    // still read but matches none of the names below.
                    if (i < 1) continue;

                    // Keys are compared in lower case, while values are kept verbatim, including
                    // any surrounding spaces.
                    string cmd = line.Substring(0, i).ToLower();
                    string val = line.Substring(i + 1);
                    if (cmd.Equals("version"))
                    {
                        // A value that fails to parse leaves version null, which gets the package
                        // rejected below.
                        Version.TryParse(val, out p.version);
                    }
                    else if (cmd.Equals("name"))
                    {
                        p.name = val;
                    }
                    else if (cmd.Equals("desc"))
                    {
                        p.description = val;
                    }
                    else if (cmd.Equals("website"))
                    {
                        // Only the exact strings "1" and "yes" mark a web site package; "Yes" or
                        // "true" do not.
                        p.iswebsite = (val == "1" || val == "yes");
                    }
                    else if (cmd.Equals("priority"))
                    {
                        // An unparsable priority leaves the value 0.
                        int.TryParse(val, out p.priority);
                    }
                    else if (cmd.Equals("signaturecerthash"))
                    {
                        signCertHash = val;
                    }
                }
                // Without a signaturecerthash line the package stays unsigned (signCert null),
                // which passes the check below only when no approved hashes are configured.
                if (signCertHash != null)
                {
                    X509Certificate2 signCert = PlatformManagerServer.Packager.Validate(file.FullName);
                    // The archive's signature must validate and its certificate thumbprint must
                    // equal the manifest value exactly, case included, or the package is rejected.
                    if (signCert == null || string.Compare(signCertHash, signCert.Thumbprint) != 0) return null;
                    p.signCert = signCert;
                    p.signCertB64 = Convert.ToBase64String(signCert.RawData);
                }
                if (IsApprovedPackageCertificate(p.signCert) == false) { return null; }
                // Version, name and desc are all required; each missing one is logged before null
                // is returned.
                if (p.version != null && p.name != null && p.description != null) { return p; }
                if (p.version == null) { MasterLog.Debug(EventSeverity.Error, file.Name + " has a bad version"); }
                if (p.name == null) { MasterLog.Debug(EventSeverity.Error, "Package name is null in " + file.Name); }
                if (p.description == null) { MasterLog.Debug(EventSeverity.Error, "Package description is null in " + file.Name); }
            }
            return null;
        }

        // Add a package to the storage
        public bool AddPackage(FileInfo file, bool deploy, string sitename)
        {
            if (!file.Exists) return false;
            ServicePackage newPack = GetFileManifest(file);
            if (newPack == null) { parent.Debug(NetworkManager.EventSeverity.Warning, "Unable to get manifest file."); return false; }

            // Check if this is us
            bool self = (string.Compare(newPack.name, "PlatformManagerServer", true) == 0);

            // Check that we are not upgrading to a lower version
            if (IsHigherVersionPackage(newPack) == false) { parent.Debug(NetworkManager.EventSeverity.Warning, "Package rejected, higher version of this package is already in the store."); return false; }

            // Check if the package is signed with an approved certificate
            if (IsApprovedPackageCertificate(newPack.signCert) == false) return false;

            // Build the storage file name and make sure it lands directly in the store folder
            string mefFile = Guid.NewGuid().ToString().Replace("-", "") + "-" + newPack.name + "-" + newPack.version?.ToString() + ".zip";
            // Normalizing through "." gives the folder path without a trailing separator, so it
            // compares equal to GetDirectoryName of the target.
            string storeFolder = Path.GetFullPath(Path.Combine(this.StoragePath, "."));
            string storeFile = Path.GetFullPath(Path.Combine(this.StoragePath, mefFile));
            // A package name containing a separator moves the target out of the folder: name "a\b"
            // gives "<guid>-a\b-1.0.zip", whose directory is "<store>\<guid>-a", so the package is
            // rejected.
            if (string.Compare(Path.GetDirectoryName(storeFile), storeFolder, true) != 0) { parent.Debug(NetworkManager.EventSeverity.Warning, "Package rejected, package name is not a valid file name."); return false; }

            // If we already have this package, remove it.
            if (ServicePackages.ContainsKey(newPack.key)) { this.RemovePackages(new string[] { newPack.key }); }

            // Copy the package
            File.Copy(file.FullName, storeFile);
            // The entry now points at the stored copy, so a later removal deletes that copy and
            // not the caller's file.
            newPack.path = new FileInfo(storeFile);

            // Save the details
            LastChange = DateTime.Now;
            // Hashtable.Add throws on an existing key; the removal above clears any earlier entry
            // with this key.
            lock (ServicePackages) { ServicePackages.Add(newPack.key, newPack); }

            parent.Debug(NetworkManager.EventSeverity.Information, "Added package: " + newPack.key + ".");

            if (parent.NetworkManager != null) { parent.NetworkManager.SendStorageKeys(); }
            OnServicePackagesChanged?.Invoke(this, null);

            // A package named PlatformManagerServer is never deployed here; with deploy set, a
            // null sitename sends the package to the runtime manager, otherwise it goes to the
            // named site.
            if (self == false && deploy == true && sitename == null) {
                parent.RuntimeManager.DeployAsync(new ServicePackage[] { newPack });
            }

            if (self == false && deploy == true && sitename != null)
            {
                parent.SiteManager.DeployAsync(sitename, new ServicePackage[] { newPack }, deploy);
            }

            // Remove any package that is now duplicated
            ClearDuplicates();

            // The self update runs only after the store is updated and older copies of the server
            // package are cleared.
            if (self == true)
            {
                parent.PerformUpdate(newPack.path);
            }

            if (!self) { parent.Automator?.PerformPackageStoreChanged(); }

            return true;
        }

        // Remove a package from the storage
        public bool RemovePackage(ServicePackage package)
        {
            lock (ServicePackages)
            {
                // Looks up the stored instance by key, so the file deleted is the stored copy even
                // if the caller passed a different object.
                if (ServicePackages.ContainsKey(package.key) == false) return false;
                package = (ServicePackage)ServicePackages[package.key];
                LastChange = DateTime.Now;
                ServicePackages.Remove(package.key);
            }
            // The file is deleted after the lock is released; if the delete throws, the entry is
            // already gone from the table.
            File.Delete(package.path.FullName);
            parent.Debug(NetworkManager.EventSeverity.Information, "Removed package: " + package.key + ".");
            if (this.parent.NetworkManager != null) { this.parent.NetworkManager.SendStorageKeys(); }
            OnServicePackagesChanged?.Invoke(this, null);
            parent.Automator?.PerformPackageStoreChanged();
            return true;
        }

        // Remove many packages from the storage
        public int RemovePackages(ServicePackage[] packages)
        {
            // Unlike RemovePackage, neither RemovePackages overload notifies the automator.
            if (packages == null || packages.Length == 0) return 0;
            int removed = 0;

            lock (ServicePackages)
            {
                foreach (ServicePackage pkg in packages)
                {
                    if (ServicePackages.ContainsKey(pkg.key) == true)
                    {
                        // Deletes the path held by the passed instance, while presence is checked
                        // only by its key.
                        File.Delete(pkg.path.FullName);
                        LastChange = DateTime.Now;
                        ServicePackages.Remove(pkg.key);
                        removed++;
                    }
                }
            }

            parent.Debug(NetworkManager.EventSeverity.Information, "Removed packages: " + removed.ToString() + ".");
            if (parent.NetworkManager != null && removed > 0) { parent.NetworkManager.SendStorageKeys(); }
            // Notifications go out only when at least one entry was removed.
            if (OnServicePackagesChanged != null && removed > 0) { OnServicePackagesChanged(this, null); }

            return removed;
        }

        // Remove many packages from the storage
        public int RemovePackages(string[] keys)
        {
            if (keys == null || keys.Length == 0) return 0;
            int removed = 0;

            lock (ServicePackages)
            {
                foreach (string key in keys)
                {
                    if (ServicePackages.ContainsKey(key) == true)
                    {
                        // Uses the stored instance, so the file deleted is the one in the store.
                        ServicePackage pkg = (ServicePackage)ServicePackages[key];
                        File.Delete(pkg.path.FullName);
                        LastChange = DateTime.Now;
                        ServicePackages.Remove(pkg.key);
                        removed++;
                    }
                }
            }

            parent.Debug(NetworkManager.EventSeverity.Information, "Removed many packages: " + removed.ToString() + ".");
            if (parent.NetworkManager != null && removed > 0) { parent.NetworkManager.SendStorageKeys(); }
            if (OnServicePackagesChanged != null && removed > 0) { OnServicePackagesChanged(this, null); }

            return removed;
        }

        // Check if this package has an certificat that we can accept, if no approved hashes are configured all packages are approved.
        public bool IsApprovedPackageCertificate(X509Certificate2 certificte)
        {
            // Thumbprints are compared ignoring case; a null certificate is rejected whenever at
            // least one hash is configured.
            if (parent.AllowedPackageHash == null || parent.AllowedPackageHash.Count == 0) return true;
            if (certificte != null)
            {
                foreach (string h in parent.AllowedPackageHash) { if (string.Compare(certificte.Thumbprint, h, true) == 0) { return true; } }
            }
            this.parent.Debug(NetworkManager.EventSeverity.Warning, "Package rejected, does not have an approved signature.");
            return false;
        }

        // Check if this package is a higher version
        public bool IsHigherVersionPackage(ServicePackage package)
        {
            lock (ServicePackages)
            {
                foreach (ServicePackage pack in ServicePackages.Values)
                {
                    // Rejects only a strictly lower version of the same name, ignoring case. For
                    // example, with Foo 1.2 stored, a new Foo 1.1 gives false while Foo 1.2 gives
                    // true, so AddPackage can replace an equal version.
                    if (String.Compare(package.name, pack.name, true) == 0 && package.version < pack.version) { return false; }
                }
            }
            return true;
        }

        // Clear any duplicated packages that have a lower version
        public void ClearDuplicates()
        {
            // Called after an add so that older versions of the same name leave the store and
            // their files are deleted.
            RemovePackages(GetDuplicated());
        }

        // Returns all lower version duplicated packages
        public ServicePackage[] GetDuplicated()
        {
            List<ServicePackage> dups = new List<ServicePackage>();
            lock (ServicePackages)
            {
                foreach (ServicePackage pack1 in ServicePackages.Values)
                {
                    foreach (ServicePackage pack2 in ServicePackages.Values)
                    {
                        // Compares every pair, so each version below the highest for a name is
                        // collected once. For example, Foo 1.0, 1.1 and 2.0 yield 1.0 and 1.1; a
                        // package is never below itself.
                        if (String.Compare(pack1.name, pack2.name, true) == 0 && pack2.version < pack1.version) { if (!dups.Contains(pack2)) { dups.Add(pack2); } }
                    }
                }
            }
            return dups.ToArray();
        }
    }
}
