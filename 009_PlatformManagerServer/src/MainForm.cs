/*
 * Hosts a PlatformControllerServer in a window and mirrors its service packages, runtimes and
 * sites into list views, with menu commands that act on the selected rows. On load the lists are
 * configured, and the server is then built and started on a separate thread so the window can
 * appear first. A final UI-thread step removes the sites tab and menu when the server has no site
 * manager. Handlers that touch controls check InvokeRequired and re-enter themselves on the UI
 * thread. Packages and runtimes are linked to their rows through tag fields, which lets the change
 * handlers add new rows and drop stale ones without rebuilding the lists.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Windows.Forms;
using System.Reflection;
using System.Threading;
using System.Security.Cryptography.X509Certificates;
using System.Configuration.Install;
using System.ServiceProcess;
using MeshServer;

namespace PlatformManagerServer
{
    public partial class MainForm : Form
    {
        /// <summary>
        /// Null until the setup thread assigns it, and null again during a reset, so code that can
        /// run in those windows checks it before use.
        /// </summary>
        public PlatformControllerServer server = null;
        /// <summary>
        /// A single sorter is shared by all four list views, so a SortColumn and Order set by
        /// clicking in one list carry over to the others.
        /// </summary>
        private ListViewColumnSorter lvwColumnSorter;

        public MainForm()
        {
            InitializeComponent();
            // Appends the assembly's product version to the title set by the designer.
            this.Text = this.Text + " - v" + Application.ProductVersion;
        }

        /// <summary>
        /// Runs on the UI thread and returns quickly, leaving server construction to CompleteSetup
        /// on its own thread.
        /// </summary>
        private void MainForm_Load(object sender, EventArgs e)
        {
            // Setup the double-buffer on the list view
            eventListView.GetType().GetProperty("DoubleBuffered", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).SetValue(eventListView, true, null);
            // DoubleBuffered is protected rather than public, so it is set through reflection with
            // NonPublic and Instance binding flags to reduce flicker while rows are added and
            // removed.
            storageListView.GetType().GetProperty("DoubleBuffered", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).SetValue(storageListView, true, null);
            runtimeListView.GetType().GetProperty("DoubleBuffered", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).SetValue(runtimeListView, true, null);
            sitesListView.GetType().GetProperty("DoubleBuffered", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).SetValue(sitesListView, true, null);

            // Setup the list sorter
            lvwColumnSorter = new ListViewColumnSorter();
            // Once a sorter is assigned, each list view orders its items through it, including
            // items added later.
            eventListView.ListViewItemSorter = lvwColumnSorter;
            storageListView.ListViewItemSorter = lvwColumnSorter;
            runtimeListView.ListViewItemSorter = lvwColumnSorter;
            sitesListView.ListViewItemSorter = lvwColumnSorter;

            // Setup user interface
            storageListView_SelectedIndexChanged(this, null);

            // Update status
            UpdateStatus();

            // Do rest of work in a different thread
            DisplayEvent(NetworkManager.EventSeverity.Information, "Performing setup...");
            // CompleteSetup runs on this new thread, and its results reach the controls only
            // through the Invoke calls in the handlers it triggers.
            new System.Threading.Thread(CompleteSetup).Start();
        }

        /// <summary>
        /// Handlers are attached in a set order around Init and Start: the debug handler before
        /// Init so that setup messages appear, the manager events after it, and the consoles event
        /// after Start. SiteManager and NetworkManager are only subscribed when they are non-null.
        /// </summary>
        private void CompleteSetup()
        {
            // Setup the server
            server = new PlatformControllerServer(false);
            server.OnDebugMessage += server_OnDebugMessage;
            server.Init();
            server.PackageManager.OnServicePackagesChanged += StorageManager_OnServicePackagesChanged;
            server.RuntimeManager.OnRuntimeChanged += RuntimeManager_OnRuntimeChanged;
            server.RuntimeManager.OnStateChanged += RuntimeManager_OnStateChanged;
            server.OnResetMessage += server_OnResetMessage;
            if (server.SiteManager != null) { server.SiteManager.OnSitesChanged += SiteManager_OnSitesChanged; }
            server.Start();
            if (server.NetworkManager != null) { server.NetworkManager.OnConsolesChanged += NetworkManager_OnConsolesChanged; }

            // Update the status
            UpdateStatus();
            // Safe to call from this worker thread because DisplayEvent marshals itself onto the
            // UI thread.
            DisplayEvent(NetworkManager.EventSeverity.Information, "Setup completed.");

            // Fix the user interface
            this.Invoke(new System.Threading.ThreadStart(CompleteSetup2));
        }

        /// <summary>
        /// Runs on the thread that raised the reset. It unhooks the debug, package, runtime and
        /// reset handlers, stops and drops the server, then runs CompleteSetup again on a fresh
        /// thread to build a replacement.
        /// </summary>
        private void server_OnResetMessage(PlatformControllerServer sender)
        {
            server.OnDebugMessage -= server_OnDebugMessage;
            server.PackageManager.OnServicePackagesChanged -= StorageManager_OnServicePackagesChanged;
            server.RuntimeManager.OnRuntimeChanged -= RuntimeManager_OnRuntimeChanged;
            server.RuntimeManager.OnStateChanged -= RuntimeManager_OnStateChanged;
            server.OnResetMessage -= server_OnResetMessage;
            server.Stop();
            // Until the new setup thread assigns a replacement, UpdateStatus and the null-checking
            // handlers treat the server as absent.
            server = null;
            DisplayEvent(NetworkManager.EventSeverity.Information, "Performing reset...");
            new Thread(CompleteSetup).Start();
        }

        /// <summary>
        /// Invoked on the UI thread at the end of setup. With no site manager, the Sites tab and
        /// the Sites menu are removed so that no site command can be reached.
        /// </summary>
        private void CompleteSetup2()
        {
            if (server.SiteManager == null)
            {
                // Remove the interface
                mainTabControl.TabPages.Remove(sitesTabPage);
                mainMenuStrip.Items.Remove(sitesToolStripMenuItem);
            }
        }

        /// <summary>
        /// Rebuilds the sites list from scratch instead of diffing it. It runs for the site
        /// manager's change event and for the Sites Refresh command. If GetSiteNames throws, the
        /// existing rows are left unchanged. Each row's Tag holds the site name, which the start,
        /// stop and remove handlers read back.
        /// </summary>
        private void SiteManager_OnSitesChanged(object sender, EventArgs e)
        {
            // If needed, switch to the right thread
            if (this.InvokeRequired) { this.Invoke(new EventHandler(SiteManager_OnSitesChanged), new Object[] { sender, e }); return; }

            if ((server == null) || (server.SiteManager == null)) return;
            string[] sites;
            try
            {
                sites = server.SiteManager.GetSiteNames();
            }
            catch (Exception)
            {
                return;
            }
            sitesListView.Items.Clear();
            foreach (string site in sites)
            {
                // Image 5 of the shared image list marks site rows, and the second column shows
                // the text returned by GetSiteInfoStr.
                ListViewItem i = new ListViewItem(new string[] { site, server.SiteManager.GetSiteInfoStr(site) }, 5);
                i.Tag = site;
                sitesListView.Items.Add(i);
            }
            sitesTabPage.Text = "Sites (" + sites.Length + ")";
        }

        void NetworkManager_OnConsolesChanged(object sender, EventArgs e)
        {
            // If needed, switch to the right thread
            if (this.InvokeRequired) { this.Invoke(new EventHandler(NetworkManager_OnConsolesChanged), new Object[] { sender, e }); return; }
            // Refreshing the status shows whether remote management is active.
            UpdateStatus();
        }

        /// <summary>
        /// The sender must be the ServiceRuntime whose state changed. Its tag is the row created by
        /// RuntimeManager_OnRuntimeChanged, and a null tag means no row exists yet, so only the
        /// status line is refreshed.
        /// </summary>
        private void RuntimeManager_OnStateChanged(object sender, EventArgs e)
        {
            // If needed, switch to the right thread
            if (this.InvokeRequired) { this.Invoke(new EventHandler(RuntimeManager_OnStateChanged), new Object[] { sender, e }); return; }

            ServiceRuntime runtime = (ServiceRuntime)sender;
            ListViewItem l = (ListViewItem)runtime.tag;
            if (l != null)
            {
                // Sub-item 2 is the State column, and the icon follows the same state through
                // GetStateIcon.
                l.SubItems[2].Text = runtime.state.ToString();
                l.ImageIndex = GetStateIcon(runtime.state);
            }
            UpdateStatus();
        }

        /// <summary>
        /// Diffs the rows against RuntimePackages. toremoved starts with every current row.
        /// Untagged runtimes get a new row and are cross-linked with it. Tagged runtimes strike
        /// their row from toremoved. Whatever is left is removed. Example: rows A and B, runtimes B
        /// (tagged) and C (untagged): C is added, B is kept and A is removed.
        /// </summary>
        private void RuntimeManager_OnRuntimeChanged(object sender, EventArgs e)
        {
            // If needed, switch to the right thread
            if (this.InvokeRequired) { this.Invoke(new EventHandler(RuntimeManager_OnRuntimeChanged), new Object[] { sender, e }); return; }

            System.Collections.ArrayList toremoved = new System.Collections.ArrayList(runtimeListView.Items);
            System.Collections.ArrayList toadd = new System.Collections.ArrayList();
            foreach (ServiceRuntime p in server.RuntimeManager.RuntimePackages.Values)
            {
                if (p.tag == null)
                {
                    ListViewItem i = new ListViewItem(new string[] { p.name, p.version.ToString(), p.state.ToString() }, GetStateIcon(p.state));
                    // The two-way link, runtime.tag to row and row.Tag to runtime, lets later
                    // events find the row and lets menu handlers find the runtime.
                    p.tag = i;
                    i.Tag = p;
                    toadd.Add(i);
                }
                else
                {
                    if (toremoved.Contains(p.tag)) toremoved.Remove(p.tag);
                }
            }
            // New rows go in with a single AddRange call before the stale rows are removed.
            runtimeListView.Items.AddRange((ListViewItem[])toadd.ToArray(typeof(ListViewItem)));
            foreach (ListViewItem i in toremoved)
            {
                runtimeListView.Items.Remove(i);
            }
            UpdateStatus();
            runtimeTabPage.Text = "Runtime (" + runtimeListView.Items.Count + ")";
        }

        /// <summary>
        /// Applies the same tag-based diff as the runtime handler, here to ServicePackages. It is
        /// also called directly after add, remove and drop, so the list updates without waiting for
        /// an event.
        /// </summary>
        void StorageManager_OnServicePackagesChanged(object sender, EventArgs e)
        {
            // If needed, switch to the right thread
            if (this.InvokeRequired) { this.Invoke(new EventHandler(StorageManager_OnServicePackagesChanged), new Object[] { sender, e }); return; }

            System.Collections.ArrayList toremoved = new System.Collections.ArrayList(storageListView.Items);
            System.Collections.ArrayList toadd = new System.Collections.ArrayList();
            // The lock only holds off other code that locks the same ServicePackages object while
            // the values are enumerated.
            lock (server.PackageManager.ServicePackages)
            {
                foreach (ServicePackage p in server.PackageManager.ServicePackages.Values)
                {
                    if (p.tag == null)
                    {
                        // Image 0 marks package rows, and the columns are name, version and
                        // description.
                        ListViewItem i = new ListViewItem(new string[] { p.name, p.version.ToString(), p.description}, 0);
                        p.tag = i;
                        i.Tag = p;
                        toadd.Add(i);
                    }
                    else
                    {
                        if (toremoved.Contains(p.tag)) toremoved.Remove(p.tag);
                    }
                }
            }
            storageListView.Items.AddRange((ListViewItem[])toadd.ToArray(typeof(ListViewItem)));
            foreach (ListViewItem i in toremoved)
            {
                storageListView.Items.Remove(i);
            }
            UpdateStatus();
            storageTabPage.Text = "Storage (" + storageListView.Items.Count + ")";
        }

        private void exitToolStripMenuItem_Click(object sender, EventArgs e)
        {
            this.Close();
        }

        /// <summary>
        /// Matches DisplayEvent's signature so that Invoke can re-enter it on the UI thread.
        /// </summary>
        public delegate void DisplayEventHandler(NetworkManager.EventSeverity type, string msg);

        /// <summary>
        /// Invoke blocks the calling thread until the row is inserted on the UI thread.
        /// </summary>
        public void DisplayEvent(NetworkManager.EventSeverity type, string msg)
        {
            // If needed, switch to the right thread
            if (this.InvokeRequired) { this.Invoke(new DisplayEventHandler(DisplayEvent), new Object[] { type, msg }); return; }

            // The image index is 2 plus the severity's numeric value, so a severity with value 1
            // shows image 3.
            ListViewItem i = new ListViewItem(new string[] { DateTime.Now.ToString(), msg }, 2 + (int)type);

            // The newest event goes at the top, and the loop trims the list to 200 rows: inserting
            // a 201st row makes RemoveAt(200) drop the oldest row at the bottom.
            eventListView.Items.Insert(0, i);
            while (eventListView.Items.Count > 200) eventListView.Items.RemoveAt(200);
        }

        /// <summary>
        /// Uses BeginInvoke, so the server thread posts the message and continues without waiting
        /// for the UI to display it.
        /// </summary>
        private void server_OnDebugMessage(PlatformControllerServer sender, NetworkManager.EventSeverity type, string message)
        {
            // If needed, switch to the right thread
            if (this.InvokeRequired) { this.BeginInvoke(new PlatformControllerServer.DebugHandler(server_OnDebugMessage), new Object[] { sender, type, message }); return; }

            // Write debug message
            DisplayEvent(type, message);
        }

        /// <summary>
        /// Bound to both File &gt; Clear Events and the context menu's Clear.
        /// </summary>
        private void clearToolStripMenuItem_Click(object sender, EventArgs e)
        {
            eventListView.Items.Clear();
        }

        /// <summary>
        /// Stops the server when the window closes, and the close is never cancelled.
        /// </summary>
        private void MainForm_FormClosing(object sender, FormClosingEventArgs e)
        {
            if (server != null) server.Stop();
        }

        private void refreshToolStripMenuItem_Click(object sender, EventArgs e)
        {
            // The list is not changed here, and rows appear or disappear only when a package
            // change reaches StorageManager_OnServicePackagesChanged.
            if (server != null) server.PackageManager.ScanAsync();
        }

        /// <summary>
        /// Menu bar items are enabled or disabled, while the context menu items, and their
        /// separator, are shown or hidden. With nothing selected, the context menu offers only Add
        /// and Refresh. The load handler calls this once with null arguments.
        /// </summary>
        private void storageListView_SelectedIndexChanged(object sender, EventArgs e)
        {
            removeToolStripMenuItem.Enabled = deployToolStripMenuItem1.Enabled = (storageListView.SelectedItems.Count > 0);
            removeToolStripMenuItem1.Visible = deployToolStripMenuItem.Visible = toolStripMenuItem3.Visible = (storageListView.SelectedItems.Count > 0);
        }

        /// <summary>
        /// Shared by the Storage menu and the context menu. Multiselect lets several zip files be
        /// added in one pass, and the list is refreshed directly afterwards.
        /// </summary>
        private void addToolStripMenuItem_Click(object sender, EventArgs e)
        {
            if (addPackageOpenFileDialog.ShowDialog(this) == DialogResult.OK)
            {
                foreach (string f in addPackageOpenFileDialog.FileNames)
                {
                    // False is passed where the drop handler passes its toRuntime flag.
                    server.PackageManager.AddPackage(new FileInfo(f), false, null);
                }
                StorageManager_OnServicePackagesChanged(this, null);
            }
        }

        /// <summary>
        /// Removes every selected package after a single confirmation. The Delete key also reaches
        /// this handler, with null arguments.
        /// </summary>
        private void removeToolStripMenuItem_Click(object sender, EventArgs e)
        {
            if (storageListView.SelectedItems.Count == 0) return;
            if (MessageBox.Show(this, "Remove selected packages?", "Service Packages", System.Windows.Forms.MessageBoxButtons.OKCancel, MessageBoxIcon.Exclamation) == DialogResult.OK)
            {
                foreach (ListViewItem i in storageListView.SelectedItems)
                {
                    ServicePackage p = (ServicePackage)i.Tag;
                    server.PackageManager.RemovePackage(p);
                }
                StorageManager_OnServicePackagesChanged(this, null);
            }
        }

        private void storageListView_KeyUp(object sender, KeyEventArgs e)
        {
            // Key value 46 is Keys.Delete.
            if (e.KeyValue == 46) removeToolStripMenuItem_Click(this, null);
        }

        /// <summary>
        /// Shared by the tab control and by the storage and runtime lists. A drop is accepted only
        /// if every path exists and its extension is exactly ".zip". The comparison is
        /// case-sensitive, so "pkg.ZIP" is refused. Data that is not a file drop leaves Effect at
        /// its default.
        /// </summary>
        private void storageListView_DragEnter(object sender, DragEventArgs e)
        {
            // Accept drops if it's only files
            if (e.Data.GetDataPresent(DataFormats.FileDrop, false))
            {
                bool validData = true;
                foreach (string f in (string[])e.Data.GetData(DataFormats.FileDrop))
                {
                    FileInfo fi = new FileInfo(f);
                    if (!fi.Exists || fi.Extension != ".zip") validData = false;
                }
                if (validData == true) { e.Effect = DragDropEffects.All; } else { e.Effect = DragDropEffects.None; }
            }
        }

        private void storageListView_DragDrop(object sender, DragEventArgs e)
        {
            // The target follows the visible tab: a drop while the Runtime tab is selected passes
            // true, and a drop on any other tab passes false.
            bool toRuntime = (mainTabControl.SelectedTab == runtimeTabPage);
            foreach (string f in (string[])e.Data.GetData(DataFormats.FileDrop))
            {
                FileInfo fi = new FileInfo(f);
                server.PackageManager.AddPackage(fi, toRuntime, null);
            }
            // Only the storage list is rebuilt here, and runtime rows change through their own
            // event.
            StorageManager_OnServicePackagesChanged(this, null);
        }

        /// <summary>
        /// Deploys all selected packages in one DeployAsync call. If any of them is marked as a
        /// website, nothing is deployed and no message is shown.
        /// </summary>
        private void deployToolStripMenuItem_Click(object sender, EventArgs e)
        {
            if (storageListView.SelectedItems.Count == 0) return;
            List<ServicePackage> m = new List<ServicePackage>();
            foreach (ListViewItem i in storageListView.SelectedItems) { m.Add((ServicePackage)i.Tag); }
            bool deployable = true;
            foreach (ServicePackage p in m) { if (p.iswebsite) deployable = false; }
            if (deployable) server.RuntimeManager.DeployAsync(m.ToArray());
        }

        /// <summary>
        /// Launch and Remove follow the selection, both on the menu bar and in the context menu.
        /// The Halt items are not changed here.
        /// </summary>
        private void runtimeListView_SelectedIndexChanged(object sender, EventArgs e)
        {
            launchToolStripMenuItem.Enabled = removeToolStripMenuItem3.Enabled = (runtimeListView.SelectedItems.Count > 0);
            launchToolStripMenuItem1.Visible = removeToolStripMenuItem2.Visible = toolStripMenuItem4.Visible = (runtimeListView.SelectedItems.Count > 0);
        }

        private void refreshToolStripMenuItem3_Click(object sender, EventArgs e)
        {
            {
                // Rows change only when RuntimeManager_OnRuntimeChanged runs, not as a direct
                // result of this call.
                server.RuntimeManager.ScanAsync();
            }
        }

        /// <summary>
        /// Gathers the selected runtimes into one array so that RemoveAsync receives them together.
        /// This handler does not remove any rows itself.
        /// </summary>
        private void removeToolStripMenuItem3_Click(object sender, EventArgs e)
        {
            if (runtimeListView.SelectedItems.Count == 0) return;
            if (MessageBox.Show(this, "Remove runtime packages?", "Runtime Packages", System.Windows.Forms.MessageBoxButtons.OKCancel, MessageBoxIcon.Exclamation) == DialogResult.OK)
            {
                ArrayList itemsToRemove = new ArrayList();
                foreach (ListViewItem i in runtimeListView.SelectedItems)
                {
                    itemsToRemove.Add((ServiceRuntime)i.Tag);
                }
                server.RuntimeManager.RemoveAsync((ServiceRuntime[])itemsToRemove.ToArray(typeof(ServiceRuntime)));
            }
        }

        private void launchToolStripMenuItem1_Click(object sender, EventArgs e)
        {
            if (runtimeListView.SelectedItems.Count == 0) return;
            foreach (ListViewItem i in runtimeListView.SelectedItems)
            {
                // Rows reflect the new state only when RuntimeManager_OnStateChanged runs.
                server.RuntimeManager.Launch((ServiceRuntime)i.Tag);
            }
        }

        /// <summary>
        /// Clicking the column already being sorted flips the direction, and clicking any other
        /// column sorts by it ascending. Because the sorter is shared, after sorting storage by
        /// column 1, clicking column 1 here reverses the order rather than starting ascending.
        /// </summary>
        private void runtimeListView_ColumnClick(object sender, ColumnClickEventArgs e)
        {
            // Determine if clicked column is already the column that is being sorted.
            if (e.Column == lvwColumnSorter.SortColumn)
            {
                // Reverse the current sort direction for this column.
                if (lvwColumnSorter.Order == SortOrder.Ascending)
                {
                    lvwColumnSorter.Order = SortOrder.Descending;
                }
                else
                {
                    lvwColumnSorter.Order = SortOrder.Ascending;
                }
            }
            else
            {
                // Set the column number that is to be sorted; default to ascending.
                lvwColumnSorter.SortColumn = e.Column;
                lvwColumnSorter.Order = SortOrder.Ascending;
            }
            // Perform the sort with these new sort options.
            runtimeListView.Sort();
        }

        /// <summary>
        /// Applies the same toggle logic as the runtime list, on the same shared sorter.
        /// </summary>
        private void storageListView_ColumnClick(object sender, ColumnClickEventArgs e)
        {
            // Determine if clicked column is already the column that is being sorted.
            if (e.Column == lvwColumnSorter.SortColumn)
            {
                // Reverse the current sort direction for this column.
                if (lvwColumnSorter.Order == SortOrder.Ascending)
                {
                    lvwColumnSorter.Order = SortOrder.Descending;
                }
                else
                {
                    lvwColumnSorter.Order = SortOrder.Ascending;
                }
            }
            else
            {
                // Set the column number that is to be sorted; default to ascending.
                lvwColumnSorter.SortColumn = e.Column;
                lvwColumnSorter.Order = SortOrder.Ascending;
            }
            // Perform the sort with these new sort options.
            storageListView.Sort();
        }

        private void haltToolStripMenuItem1_Click(object sender, EventArgs e)
        {
            if (runtimeListView.SelectedItems.Count == 0) return;
            foreach (ListViewItem i in runtimeListView.SelectedItems)
            {
                // As with Launch, the row's icon and State text change only through
                // RuntimeManager_OnStateChanged.
                server.RuntimeManager.Halt((ServiceRuntime)i.Tag);
            }
        }

        private void runtimeListView_KeyUp(object sender, KeyEventArgs e)
        {
            // Delete key (46) asks for confirmation and removes the selected runtimes.
            if (e.KeyValue == 46) removeToolStripMenuItem3_Click(this, null);
        }

        /// <summary>
        /// Maps Stopped to image 4, Starting to image 3 and any other state to image 2. These
        /// indexes overlap the range DisplayEvent uses for event severities.
        /// </summary>
        private int GetStateIcon(ServiceRuntime.RunState state)
        {
            if (state == ServiceRuntime.RunState.Stopped) return 4;
            if (state == ServiceRuntime.RunState.Starting) return 3;
            return 2;
        }

        /// <summary>
        /// Can be called from any thread because it re-enters itself through Invoke. It builds a
        /// count summary with the singular or plural form chosen per count; for example, 0 events,
        /// 1 package and 3 runtimes give "No events, 1 package, 3 runtimes."
        /// </summary>
        private void UpdateStatus()
        {
            // If needed, switch to the right thread
            if (this.InvokeRequired) { this.Invoke(new ThreadStart(UpdateStatus)); return; }

            string s = "";
            if (eventListView.Items.Count == 0) { s += "No events"; }
            else if (eventListView.Items.Count == 1) { s += "1 event"; }
            else { s += eventListView.Items.Count + " events"; }
            if (storageListView.Items.Count == 0) { s += ", no packages"; }
            else if (storageListView.Items.Count == 1) { s += ", 1 package"; }
            else { s += ", " + storageListView.Items.Count + " packages"; }
            if (runtimeListView.Items.Count == 0) { s += ", no runtime."; }
            else if (runtimeListView.Items.Count == 1) { s += ", 1 runtime."; }
            else { s += ", " + runtimeListView.Items.Count + " runtimes."; }
            statusLabel2.Text = s;
            // Remote management is reported as active whenever the server has a NetworkManager.
            toolStripStatusLabel.Text = ((server != null) && (server.NetworkManager != null)) ? "Remote management active." : "Remote management disabled.";
            // Falls back to "No Certificate" both before the server exists and when it has no
            // certificate.
            certificateToolStripStatusLabel.Text = ((server == null) || (server.Certificate == null)) ? "No Certificate" : MeshServersCommon.CertificateOperations.GetCertificateString(server.Certificate);
        }

        private void toolStripStatusLabel2_DoubleClick(object sender, EventArgs e)
        {
            // Opens the system certificate viewer, owned by this window's handle.
            if ((server != null) && (server.Certificate != null)) System.Security.Cryptography.X509Certificates.X509Certificate2UI.DisplayCertificate(server.Certificate, this.Handle);
        }


        /// <summary>
        /// For each selected site, DeleteSite is called and then the site's folder under SitePath
        /// is deleted recursively if it exists. Rows are not removed here, so the list changes on
        /// the next sites event or Refresh.
        /// </summary>
        private void removeToolStripMenuItem4_Click(object sender, EventArgs e)
        {
            if ((sitesListView.SelectedItems.Count == 0) || (server.SiteManager == null)) return;
            if (MessageBox.Show(this, "Remove selected sites?", "Web Sites", System.Windows.Forms.MessageBoxButtons.OKCancel, MessageBoxIcon.Exclamation) == DialogResult.OK)
            {
                foreach (ListViewItem i in sitesListView.SelectedItems)
                {
                    string s = (string)i.Tag;
                    server.SiteManager.DeleteSite(s);
                    DirectoryInfo sitePath = new DirectoryInfo(Path.Combine(server.SiteManager.SitePath, s));
                    if (sitePath.Exists) { sitePath.Delete(true); }
                }
            }
        }

        /// <summary>
        /// Creates the folder SitePath/SiteName first when it is missing, then registers the site
        /// with the folder's full path and the binding chosen in the dialog.
        /// </summary>
        private void createToolStripMenuItem_Click(object sender, EventArgs e)
        {
            if (server.SiteManager == null) return;
            using (AddWebSiteForm webSite = new AddWebSiteForm())
            {
                if (webSite.ShowDialog(this) == DialogResult.OK)
                {
                    DirectoryInfo sitePath = new DirectoryInfo(Path.Combine(server.SiteManager.SitePath, webSite.SiteName));
                    if (!sitePath.Exists) { sitePath.Create(); }
                    server.SiteManager.CreateSite(webSite.SiteName, webSite.BindProtocol, webSite.BindInfo, sitePath.FullName);
                }
            }
        }

        private void refreshToolStripMenuItem4_Click(object sender, EventArgs e)
        {
            // Calls the change handler directly on the UI thread to rebuild the sites list.
            SiteManager_OnSitesChanged(this, null);
        }

        private void sitesListView_KeyUp(object sender, KeyEventArgs e)
        {
            if (e.KeyValue == 46) removeToolStripMenuItem4_Click(this, null);
        }

        /// <summary>
        /// Starts each selected site by the name stored in its row's Tag, after one confirmation.
        /// </summary>
        private void startToolStripMenuItem_Click(object sender, EventArgs e)
        {
            if ((sitesListView.SelectedItems.Count == 0) || (server.SiteManager == null)) return;
            if (MessageBox.Show(this, "Start selected sites?", "Web Sites", System.Windows.Forms.MessageBoxButtons.OKCancel, MessageBoxIcon.Exclamation) == DialogResult.OK)
            {
                foreach (ListViewItem i in sitesListView.SelectedItems)
                {
                    string s = (string)i.Tag;
                    server.SiteManager.StartSite(s);
                }
            }
        }

        /// <summary>
        /// Stops each selected site by the name stored in its row's Tag, after one confirmation.
        /// </summary>
        private void stopToolStripMenuItem_Click(object sender, EventArgs e)
        {
            if ((sitesListView.SelectedItems.Count == 0) || (server.SiteManager == null)) return;
            if (MessageBox.Show(this, "Stop selected sites?", "Web Sites", System.Windows.Forms.MessageBoxButtons.OKCancel, MessageBoxIcon.Exclamation) == DialogResult.OK)
            {
                foreach (ListViewItem i in sitesListView.SelectedItems)
                {
                    string s = (string)i.Tag;
                    server.SiteManager.StopSite(s);
                }
            }
        }

        // Install windows service
        private void installServiceToolStripMenuItem_Click(object sender, EventArgs e)
        {
            // Stops with a message when the process is not running as administrator.
            if (Utils.IsAdministrator() == false)
            {
                MessageBox.Show("Must be administrator to perform this operation", "Service Installer");
                return;
            }

            try
            {
                // Runs the installers contained in this executable, which is located through the
                // executing assembly's path. A failure shows the full exception text.
                ManagedInstallerClass.InstallHelper(new string[] { Assembly.GetExecutingAssembly().Location });
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.ToString(), "Service Installer");
                return;
            }

            MessageBox.Show("Windows Service Install Successful", "Service Installer");
        }

        // Uninstall windows service
        private void uninstallServiceToolStripMenuItem_Click(object sender, EventArgs e)
        {
            if (Utils.IsAdministrator() == false)
            {
                MessageBox.Show("Must be administrator to perform this operation", "Service UnInstaller");
                return;
            }

            try
            {
                // The "/u" switch makes InstallHelper run the same installers in uninstall mode.
                ManagedInstallerClass.InstallHelper(new string[] { "/u", Assembly.GetExecutingAssembly().Location });
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.ToString(), "Service UnInstaller");
                return;
            }

            MessageBox.Show("Windows Service Uninstall Successful", "Service Installer");
        }

        /// <summary>
        /// Copies each selected event as time, a tab, then the message, one line per event. The
        /// clipboard is set only when a row is selected. The pooled StringBuilder is returned to
        /// Utils in both cases.
        /// </summary>
        private void copyToolStripMenuItem_Click(object sender, EventArgs e)
        {
            StringBuilder sb = Utils.GetStringBuilder();
            if (eventListView.SelectedItems.Count > 0)
            {
                foreach (ListViewItem i in eventListView.SelectedItems)
                {
                    sb.Append(i.Text);
                    sb.Append('\t');
                    sb.AppendLine(i.SubItems[1].Text); // We attach a new line to the last element
                }
                Clipboard.SetText(sb.ToString());
            }
            Utils.RecycleStringBuilder(sb);
        }

        private void eventListView_Resize(object sender, EventArgs e)
        {
            // The Information column takes the remaining width. For example, a 742-pixel list with
            // a 180-pixel Time column gives 742 − 180 − 18 − 8 = 536.
            eventListView.Columns[1].Width = eventListView.Width - eventListView.Columns[0].Width - 18 - 8; // Scroll bar width + padding
        }

    }
}
