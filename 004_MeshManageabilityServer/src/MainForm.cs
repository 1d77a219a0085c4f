/*
 * Runs the manageability server's main window. On load it starts a background thread that waits
 * for the database and then builds and starts a CentralManageabilityServer, copying every Settings
 * and Debug menu check state into it. Server output comes back through callbacks: console text
 * goes to the Debug Console tab, and everything else goes through DisplayEvent into the events
 * list and the per-slot task rows. The centralServer and ServerLaunchThread fields are the shared
 * state. A non-null ServerLaunchThread means a launch is in progress, and StopServer nulls it to
 * cancel retries. A fatal error stops the server and relaunches it on a new thread under stopLock.
 */
using System;
using System.IO;
using System.Text;
using System.Diagnostics;
using System.Windows.Forms;
using MeshServersCommon;
using System.Threading;
using System.Reflection;
using MeshInterface;
using System.Security.Cryptography.X509Certificates;

namespace MeshManageabilityServer
{
    public partial class MainForm : System.Windows.Forms.Form
    {
        // Main objects
        private CentralManageabilityServer centralServer = null;
        /// <summary>
        /// Set while a launch thread runs and cleared when it finishes or is cancelled. The retry
        /// loop in AttemptServerLaunch polls it, so nulling it is how StopServer aborts a launch
        /// still waiting on the database.
        /// </summary>
        private Thread ServerLaunchThread = null;
        /// <summary>
        /// Stays null unless a -pipe: argument is given; it is passed to the server constructor on
        /// each start.
        /// </summary>
        private string PipeManager = null;

        // Managed global variables
        // Mono reports every process as not interactive; there the form only runs as a program, on a display.
        bool UserInterface = Environment.UserInteractive || (Type.GetType("Mono.Runtime") != null);
        /// <summary>
        /// Serializes fatal-error handling, so only the first of several concurrent fatal errors
        /// stops and relaunches the server.
        /// </summary>
        Object stopLock = new Object();
        /// <summary>
        /// Lets DisplayEvent marshal itself onto the UI thread.
        /// </summary>
        public delegate void DisplayEventhanlder(int slot, MeshServersCommon.SoftwareManager.EventSeverity type, string msg);

        /// <summary>
        /// Registers this form as the server's static MainForm before anything else, then sets up
        /// logging and settings under the "ManageabilityServer" name and reads command-line
        /// switches.
        /// </summary>
        public MainForm(string[] args)
        {
            InitializeComponent();
            CentralManageabilityServer.MainForm = this;

            // Set server events log file
            refreshTimer.Enabled = UserInterface;
            MeshServersCommon.MeshLogger.InstallLog("ManageabilityServer");
            MeshServersCommon.MeshSettings.Setup("ManageabilityServer");

            // Look at parameters
            foreach (string arg in args)
            {
                // Each switch is checked for exact length before the case-insensitive compare, so
                // "-trace" matches but "-tracex" does not.
                if ((arg.Length == 6) && (String.Compare(arg, "-trace", true) == 0)) MeshServersCommon.MeshLogger.StartTrace(null); // Reserved
                // Everything after the six-character prefix becomes the pipe name; for example
                // "-pipe:abc" (length 9) gives PipeManager = "abc".
                if ((arg.Length > 6) && (String.Compare(arg.Substring(0, 6), "-pipe:", true) == 0)) PipeManager = arg.Substring(6);
                // Checking the item here fires its CheckedChanged handler, which returns because
                // no server exists yet; StartServer later reads the check state into
                // AutomaticActions.
                if ((arg.Length == 10) && (String.Compare(arg, "-noactions", true) == 0)) { noAutomaticActionsToolStripMenuItem.Checked = true; }
            }
        }

        /// <summary>
        /// DoubleBuffered is a non-public Control property, so reflection is used to turn it on for
        /// both list views.
        /// </summary>
        private void MainForm_Load(object sender, EventArgs e)
        {
            // Setup event list view
            eventListView.GetType().GetProperty("DoubleBuffered", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(eventListView, true, null);
            tasksListView.GetType().GetProperty("DoubleBuffered", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(tasksListView, true, null);

            // Set title
            this.Text += " - v" + Application.ProductVersion;
            // The title and status bar show the stopped state until the launch thread succeeds and
            // refreshes them.
            UpdateTitle();
            UpdateStatusBar();
            // Reuses the menu handler, so startup only spawns the launch thread and Load returns
            // without waiting for the database.
            serverStartToolStripMenuItem_Click(this, null);
        }

        private void exitToolStripMenuItem_Click(object sender, EventArgs e)
        {
            Application.Exit();
        }

        private void MainForm_FormClosing(object sender, FormClosingEventArgs e)
        {
            // Stops the server non-critically, which also cancels any pending launch retries,
            // before the trace is stopped.
            serverStopToolStripMenuItem_Click(this, null);
            MeshServersCommon.MeshLogger.StopTrace();
        }

        /// <summary>
        /// Can be called from the launch thread, so it uses a blocking Invoke back to itself on the
        /// UI thread. In non-interactive mode it does nothing.
        /// </summary>
        public void DisplayEvent(int slot, MeshServersCommon.SoftwareManager.EventSeverity type, string msg)
        {
            // Called when console has useful information. Used in user interface mode.
            if (UserInterface == false) return;
            if (this.InvokeRequired)
            {
                this.Invoke(new DisplayEventhanlder(DisplayEvent), new object[] { slot, type, msg });
                return;
            }

            // Image indexes map severities to icons: 2 for information or any other severity, 3
            // for warnings, 4 for errors, and 1 for an idle task slot.
            int icon = 2;
            if (type == MeshServersCommon.SoftwareManager.EventSeverity.Warning) icon = 3; else if (type == MeshServersCommon.SoftwareManager.EventSeverity.Error) icon = 4;

            // Slots are 1-based and map to task row slot-1; slot 0 means a server-wide event. For
            // example, slot 3 with msg "Connecting" sets row 2 to " 3 : Connecting".
            if ((slot > 0) && (slot <= tasksListView.Items.Count))
            {
                // A null message resets the slot row to idle and adds nothing to the event list.
                if (msg == null)
                {
                    tasksListView.Items[slot - 1].Text = String.Format("{0,2} : Idle", slot);
                    tasksListView.Items[slot - 1].ImageIndex = 1;
                }
                else
                {
                    tasksListView.Items[slot - 1].Text = String.Format("{0,2} : {1}", slot, msg);
                    tasksListView.Items[slot - 1].ImageIndex = icon;
                }
            }

            if (msg == null) return;

            ListViewItem item = null;
            if (slot == 0) { item = new System.Windows.Forms.ListViewItem(new string[] { DateTime.Now.ToString(), msg }, icon); }
            else { item = new System.Windows.Forms.ListViewItem(new string[] { DateTime.Now.ToString(), String.Format("{0,2} : {1}", slot, msg) }, icon); }

            // Newest events go to the top. When the list passes 2000 entries, the entries from
            // index 2000 down are removed, so the oldest are dropped first.
            eventListView.Items.Insert(0, item);
            while (eventListView.Items.Count > 2000) { eventListView.Items.RemoveAt(2000); }
        }

        /// <summary>
        /// Receives all server debug output. It uses the non-blocking BeginInvoke so the server's
        /// thread does not wait on the UI; once on the UI thread, DisplayEvent runs directly.
        /// </summary>
        private void centralServer_OnDebugMessage(CentralManageabilityServer sender, int slot, MeshServersCommon.SoftwareManager.EventSeverity type, string message)
        {
            if (UserInterface == false) return;
            if (this.InvokeRequired)
            {
                this.BeginInvoke(new CentralManageabilityServer.DebugHandler(centralServer_OnDebugMessage), new object[] { sender, slot, type, message });
            }
            else
            {
                // Console-severity output goes only to the console text box, never to the event
                // list.
                if (type == SoftwareManager.EventSeverity.Console)
                {
                    consoleTextBox.AppendText(message);
                }
                else
                {
                    DisplayEvent(slot, type, message);
                }
            }
        }

        private void meshDebugInformationToolStripMenuItem_Click(object sender, EventArgs e)
        {
            // Open the Debug Console
            MeshInterface.DebugEventViewerForm.ShowForm();
        }

        private void clearToolStripMenuItem_Click(object sender, EventArgs e)
        {
            // Removed displayed events
            eventListView.Items.Clear();
        }

        /// <summary>
        /// The null check prevents a second concurrent launch thread if Start is chosen while one
        /// is still running.
        /// </summary>
        private void serverStartToolStripMenuItem_Click(object sender, EventArgs e)
        {
            if (ServerLaunchThread == null)
            {
                ServerLaunchThread = new System.Threading.Thread(AttemptServerLaunch);
                ServerLaunchThread.Start();
            }
        }

        /// <summary>
        /// Runs on the launch thread. It bails out if no connection string is configured, otherwise
        /// tests the database every 5 seconds until it succeeds or StopServer clears
        /// ServerLaunchThread.
        /// </summary>
        public void AttemptServerLaunch()
        {
            if (DBCore.IsDbSet() == false)
            {
                DisplayEvent(0, MeshServersCommon.SoftwareManager.EventSeverity.Warning, "Database connection string not set, unable to run.");
                MeshServersCommon.MeshLogger.Log(MeshServersCommon.MeshLogger.Message.DbError, "Database connection string not set, unable to run.");
                return;
            }

            // Test database connection
            bool databaseOk = false;
            while ((ServerLaunchThread != null) && (databaseOk == false))
            {
                // An exception from the connection test is treated the same as a failed test, so
                // the loop keeps retrying instead of ending the thread.
                try { databaseOk = DBCore.TestDatabaseConnection(); } catch (Exception) { databaseOk = false; }
                if (databaseOk == false)
                {
                    // When DBCore.KillSwitch is non-zero, KillSwitchCounter is set to 29 on every
                    // failed attempt.
                    if (DBCore.KillSwitch != 0) { DBCore.KillSwitchCounter = 29; }
                    DisplayEvent(0, SoftwareManager.EventSeverity.Warning, "ERROR: Unable to open database.");
                    Thread.Sleep(5000); // Wait for 5 seconds
                }
            }

            // The thread was cancelled by StopServer while waiting for the database, so no server
            // is created.
            if (ServerLaunchThread == null)
            {
                DisplayEvent(0, SoftwareManager.EventSeverity.Information, "Stopping attempts.");
                ServerLaunchThread = null;
                return;
            }

            // Attempt to start the core server
            StartServer();

            // Clear the thread operator to indicate the thread is done
            ServerLaunchThread = null;
        }

        /// <summary>
        /// Applies the menu states before Start because the toggle handlers only affect an already
        /// running server. A SocketException during construction or Start leaves centralServer null
        /// and skips the UI update.
        /// </summary>
        private void StartServer()
        {
            try
            {
                try
                {
                    // These two flags are static on CentralManageabilityServer, unlike the
                    // instance settings below.
                    CentralManageabilityServer.autoShowTraffic = autoShowTrafficToolStripMenuItem.Checked;
                    CentralManageabilityServer.autoHideTraffic = autoHideTrafficToolStripMenuItem.Checked;
                    centralServer = new CentralManageabilityServer(centralServer_OnDebugMessage, PipeManager);
                    centralServer.OnFatalError += centralServer_OnFatalError;
                    centralServer.OnSignal += new CentralManageabilityServer.SignalHandler(centralServer_OnSignal);
                    centralServer.DisableDirectRouting = disableDirectRoutingToolStripMenuItem.Checked;
                    centralServer.DisableMeshRouting = disableMeshRoutingToolStripMenuItem.Checked;
                    centralServer.DisableMeshOOBRouting = disableMeshOOBRoutingToolStripMenuItem.Checked;
                    centralServer.DisablePhase1 = disablePhase1ProvisioningToolStripMenuItem.Checked;
                    centralServer.DisablePhase2 = disablePhase2ProvisioningToolStripMenuItem.Checked;
                    centralServer.DisableAgentPush = disableAgentPushToolStripMenuItem.Checked;
                    centralServer.DisableCiraSetup = disableCIRASetupToolStripMenuItem.Checked;
                    centralServer.DisableKvmSetup = disableKVMSetupToolStripMenuItem.Checked;
                    centralServer.LogRouterMessages = showRoutingMessagesToolStripMenuItem.Checked;
                    centralServer.AutomaticActions = !noAutomaticActionsToolStripMenuItem.Checked;
                }
                catch (System.Net.Sockets.SocketException) { centralServer = null; }

                // Launch the server
                if (centralServer != null) { centralServer.Start(); }
            }
            catch (System.Net.Sockets.SocketException) { centralServer = null; }

            // Check server startup
            if ((centralServer != null) && (centralServer.settings.amtsetup_tlsrootcert == null))
            {
                // A missing root certificate counts as a failed start: the server that Start has
                // already run is stopped and the reference is dropped.
                DisplayEvent(0, SoftwareManager.EventSeverity.Warning, "Missing or invalid certificate file.");
                // StopServer also nulls ServerLaunchThread; AttemptServerLaunch then nulls it
                // again after this returns.
                StopServer(false);
            }

            // Update UI
            if (centralServer != null)
            {
                // Called from the launch thread; each of these helpers marshals itself onto the UI
                // thread.
                UpdateTitle();
                UpdateStatusBar();
                UpdateTasks();
                DisplayEvent(0, SoftwareManager.EventSeverity.Information, String.Format("Server Started, ProcessID={0}, DB Schema=v{1}", Process.GetCurrentProcess().Id, MeshServersCommon.DBCore.SchemaVersion));
            }
        }

        /// <summary>
        /// Clears ServerLaunchThread first so a pending retry loop stops even when no server
        /// exists. Handlers are detached before Stop so the stopping server raises no more
        /// callbacks into this form.
        /// </summary>
        private void StopServer(bool critical)
        {
            ServerLaunchThread = null;
            if (centralServer == null) return;
            CentralManageabilityServer.OnDebugMessage -= centralServer_OnDebugMessage;
            centralServer.OnFatalError -= centralServer_OnFatalError;
            centralServer.OnSignal -= centralServer_OnSignal;
            centralServer.Stop(critical);
            centralServer.Dispose();
            centralServer = null;
            // On a critical stop the labels are not refreshed here; the relaunch that follows
            // refreshes them if it succeeds.
            if (critical == false) { UpdateTitle(); UpdateStatusBar(); }
        }

        /// <summary>
        /// Handles the server's control signals on the UI thread: 1 restarts, 2 stops, 3 exits the
        /// application.
        /// </summary>
        private void centralServer_OnSignal(CentralManageabilityServer sender, int signal)
        {
            if (this.InvokeRequired) { this.Invoke(new CentralManageabilityServer.SignalHandler(centralServer_OnSignal), new object[] { sender, signal }); }
            else
            {
                if (signal == 1) // Server Restart
                {
                    // The restart flag is set before closing so that it is already in place when
                    // the form goes away.
                    Program.Restart = true;
                    StopServer(false);
                    // Closing raises FormClosing, which calls StopServer again; because
                    // centralServer is already null, that second call only clears
                    // ServerLaunchThread.
                    this.Close();
                }
                if (signal == 2) // Server Stop
                {
                    StopServer(false);
                    this.Close();
                }
                if (signal == 3) // Application Exit
                {
                    Application.Exit();
                }
            }
        }

        private void UpdateTitle()
        {
            // Also returns while the form is being disposed, to avoid touching its label during
            // teardown.
            if ((UserInterface == false) || (this.Disposing == true)) return;
            if (this.InvokeRequired) { this.Invoke(new ThreadStart(UpdateTitle)); return; }
            if (centralServer == null) { meshName.Text = "Manageability Server"; } else { meshName.Text = "Manageability Server #" + MeshServersCommon.DBCore.ServerId; }
        }

        private void UpdateStatusBar()
        {
            if (UserInterface == false) return;
            if (this.InvokeRequired) { this.Invoke(new ThreadStart(UpdateStatusBar)); return; }
            if (centralServer != null)
            {
                try
                {
                    // When a root certificate is loaded, the status label shows a string built
                    // from its subject; exceptions here are swallowed, which leaves the labels as
                    // they were.
                    if (centralServer.settings.amtsetup_tlsrootcert != null) { toolStripStatusLabel2.Text = MeshServersCommon.CertificateOperations.GetCertificateString(centralServer.settings.amtsetup_tlsrootcert.Subject); } else { toolStripStatusLabel2.Text = "(No Certificate)"; }
                    toolStripStatusLabel1.Text = String.Format("EMA manageability server active.");
                }
                catch (Exception) { }
            }
            else
            {
                toolStripStatusLabel2.Text = "";
                toolStripStatusLabel1.Text = String.Format("EMA manageability server stopped.");
            }
        }

        /// <summary>
        /// Takes stopLock so that a second fatal error arriving during the restart sees
        /// centralServer as null and returns. StopServer(true) clears ServerLaunchThread before the
        /// new launch thread is assigned.
        /// </summary>
        private void centralServer_OnFatalError(object sender, EventArgs e)
        {
            lock (stopLock)
            {
                if (centralServer == null) return;
                DisplayEvent(0, MeshServersCommon.SoftwareManager.EventSeverity.Warning, "Critical error, shutting down and attempting restart.");
                StopServer(true);
                ServerLaunchThread = new System.Threading.Thread(AttemptServerLaunch);
                ServerLaunchThread.Start();
            }
        }

        private void serverStopToolStripMenuItem_Click(object sender, EventArgs e)
        {
            StopServer(false);
        }

        private void refreshTimer_Tick(object sender, EventArgs e)
        {
            if (UserInterface == false) return;
        }

        /// <summary>
        /// Refreshed each time the File menu opens, so only the valid choice of Start or Stop is
        /// enabled.
        /// </summary>
        private void fileToolStripMenuItem_DropDownOpening(object sender, EventArgs e)
        {
            serverStartToolStripMenuItem.Enabled = (centralServer == null);
            serverStopToolStripMenuItem.Enabled = (centralServer != null);
        }

        private void testMessageBlastToolStripMenuItem_Click(object sender, EventArgs e)
        {
            if (this.centralServer == null) return;
            DisplayEvent(0, MeshServersCommon.SoftwareManager.EventSeverity.Information, "Sending test blast...");
            // The writer comes from a MeshUtils pool and is handed back after its buffer has been
            // copied out with ToArray.
            BinaryWriter writer = MeshUtils.GetBinaryWriter();
            // The payload is two 32-bit integers, 0x08 and 3, sent under the "SwarmAlertBlast"
            // message name.
            writer.Write((int)0x08);
            writer.Write((int)3);
            this.centralServer.MessageManager.SendMessage("SwarmAlertBlast", ((MemoryStream)writer.BaseStream).ToArray());
            MeshUtils.RecycleBinaryWriter(writer);
        }

        private void toolStripStatusLabel2_DoubleClick(object sender, EventArgs e)
        {
            // Returns without showing anything when there is no server or no root certificate.
            if (centralServer == null || centralServer.settings.amtsetup_tlsrootcert == null) return;
            X509Certificate2UI.DisplayCertificate(centralServer.settings.amtsetup_tlsrootcert, this.Handle);
        }

        /// <summary>
        /// Like the other toggles below, this applies immediately only to a running server;
        /// otherwise StartServer copies the check state on the next start.
        /// </summary>
        private void disableDirectRoutingToolStripMenuItem_CheckStateChanged(object sender, EventArgs e)
        {
            if (centralServer != null) centralServer.DisableDirectRouting = disableDirectRoutingToolStripMenuItem.Checked;
        }

        private void disableMeshRoutingToolStripMenuItem_CheckStateChanged(object sender, EventArgs e)
        {
            if (centralServer != null) centralServer.DisableMeshRouting = disableMeshRoutingToolStripMenuItem.Checked;
        }

        private void disableMeshOOBRoutingToolStripMenuItem_CheckStateChanged(object sender, EventArgs e)
        {
            if (centralServer != null) centralServer.DisableMeshOOBRouting = disableMeshOOBRoutingToolStripMenuItem.Checked;
        }

        private void disablePhase1ProvisioningToolStripMenuItem_CheckStateChanged(object sender, EventArgs e)
        {
            if (centralServer != null) centralServer.DisablePhase1 = disablePhase1ProvisioningToolStripMenuItem.Checked;
        }

        private void disablePhase2ProvisioningToolStripMenuItem_CheckStateChanged(object sender, EventArgs e)
        {
            if (centralServer != null) centralServer.DisablePhase2 = disablePhase2ProvisioningToolStripMenuItem.Checked;
        }

        private void disableAgentPushToolStripMenuItem_CheckStateChanged(object sender, EventArgs e)
        {
            if (centralServer != null) centralServer.DisableAgentPush = disableAgentPushToolStripMenuItem.Checked;
        }

        private void disableCIRASetupToolStripMenuItem_CheckStateChanged(object sender, EventArgs e)
        {
            if (centralServer != null) centralServer.DisableCiraSetup = disableCIRASetupToolStripMenuItem.Checked;
        }

        private void disableKVMSetupToolStripMenuItem_CheckStateChanged(object sender, EventArgs e)
        {
            if (centralServer != null) centralServer.DisableKvmSetup = disableKVMSetupToolStripMenuItem.Checked;
        }

        private void showRoutingMessagesToolStripMenuItem_CheckStateChanged(object sender, EventArgs e)
        {
            if (centralServer != null) centralServer.LogRouterMessages = showRoutingMessagesToolStripMenuItem.Checked;
        }

        private void attemptSetupToolStripMenuItem_Click(object sender, EventArgs e)
        {
            if (centralServer == null) return;
            // Sets the skip flag before calling AttemptSetup so that this attempt bypasses the
            // configured hold time.
            centralServer.SkipNextActionHoldTime = true;
            centralServer.AttemptSetup();
        }

        private void setToZeroToolStripMenuItem_Click(object sender, EventArgs e)
        {
            // This and the next two handlers set the hold delay in minutes (0, 1 or 5) on the
            // running server only; the value is not kept in the menu for the next start.
            if (centralServer != null) centralServer.ActionHoldTimeDelayMinutes = 0;
        }

        private void setTo1MinuteToolStripMenuItem_Click(object sender, EventArgs e)
        {
            if (centralServer != null) centralServer.ActionHoldTimeDelayMinutes = 1;
        }

        private void setTo5MinutesToolStripMenuItem_Click(object sender, EventArgs e)
        {
            if (centralServer != null) centralServer.ActionHoldTimeDelayMinutes = 5;
        }

        private void unprovisionToolStripMenuItem_Click(object sender, EventArgs e)
        {
            if (centralServer == null) return;
            // Fixed test arguments: a constant node byte array, user "admin", a constant Guid and
            // the label "test".
            byte[] noderandombytes = MeshInterface.MeshUtils.HexToBytes("A2187A8C258019DDF3F0A4312935531F87469B23B1DF2AD87BEE42E45E0F37D1");
            this.centralServer.TriggerMeHbpUnprovision(0, noderandombytes, "admin", new Guid("B6E94375-60E7-49A5-8439-A174E8FC8B0F"), null, "test");
        }

        private void autoShowTrafficToolStripMenuItem_CheckedChanged(object sender, EventArgs e)
        {
            // Updates the static flag only while a server exists; otherwise StartServer copies the
            // check state when it creates the server.
            if(centralServer != null) CentralManageabilityServer.autoShowTraffic = autoShowTrafficToolStripMenuItem.Checked;
        }

        private void autoHideTrafficToolStripMenuItem_CheckedChanged(object sender, EventArgs e)
        {
            if (centralServer != null) CentralManageabilityServer.autoHideTraffic = autoHideTrafficToolStripMenuItem.Checked;
        }

        private void testDatabaseToolStripMenuItem_Click(object sender, EventArgs e)
        {
            // Runs the connection test synchronously on the UI thread and reports the result as an
            // event in slot 0.
            if (DBCore.TestDatabaseConnection() == true) {
                DisplayEvent(0, MeshServersCommon.SoftwareManager.EventSeverity.Information, String.Format("Database Connected."));
            } else {
                DisplayEvent(0, MeshServersCommon.SoftwareManager.EventSeverity.Warning, String.Format("Database Failed."));
            }
        }

        /// <summary>
        /// The console text box is read-only, so keys typed into it are routed to the input combo
        /// box. Enter (13) sends, Backspace (8) removes the last character (for example "ab"
        /// becomes "a"), and any other character is appended and marked handled.
        /// </summary>
        private void consoleTextBox_KeyPress(object sender, KeyPressEventArgs e)
        {
            if (e.KeyChar == (char)13)
            {
                consoleSendButton_Click(this, null);
            }
            else if (e.KeyChar == (char)8)
            {
                if (consoleInputComboBox.Text.Length > 0)
                    consoleInputComboBox.Text = consoleInputComboBox.Text.Substring(0, consoleInputComboBox.Text.Length - 1);
            }
            else
            {
                consoleInputComboBox.Text += e.KeyChar;
                e.Handled = true;
            }
        }

        private void consoleSendButton_Click(object sender, EventArgs e)
        {
            // Nothing is sent, and the input is kept, when no SoftwareManager instance exists.
            if (SoftwareManager.Manager != null)
            {
                SoftwareManager.Manager.LocalConsoleInput(consoleInputComboBox.Text);
                if (consoleInputComboBox.Text.Length > 0)
                {
                    // An entry is added to the front of the history unless it equals the most
                    // recent entry. When the count passes 20, the entry at index 5 is removed; for
                    // example, 21 items drop back to 20 while the five newest stay in place.
                    if (consoleInputComboBox.Items.Count == 0 || (string)consoleInputComboBox.Items[0] != consoleInputComboBox.Text)
                    {
                        consoleInputComboBox.Items.Insert(0, consoleInputComboBox.Text);
                        if (consoleInputComboBox.Items.Count > 20) consoleInputComboBox.Items.RemoveAt(5);
                    }
                }
                // The input is cleared after every send, including an empty one.
                consoleInputComboBox.Text = "";
            }
        }

        private void consoleClearButton_Click(object sender, EventArgs e)
        {
            consoleTextBox.Clear();
        }

        private void consoleInputTextBox_KeyDown(object sender, KeyEventArgs e)
        {
            // Return is marked handled here and in KeyUp; the send itself happens in KeyPress.
            if (e.KeyCode == Keys.Return)
            {
                e.Handled = true;
            }
        }

        private void consoleInputTextBox_KeyPress(object sender, KeyPressEventArgs e)
        {
            if (e.KeyChar == 13)
            {
                e.Handled = true;
                consoleSendButton_Click(this, null);
            }
        }

        private void consoleInputTextBox_KeyUp(object sender, KeyEventArgs e)
        {
            if (e.KeyCode == Keys.Return)
            {
                e.Handled = true;
            }
        }

        /// <summary>
        /// Copies only the Information column of the selected rows, one per line ending in CRLF;
        /// the time column is not copied.
        /// </summary>
        private void copyToolStripMenuItem_Click(object sender, EventArgs e)
        {
            if (eventListView.SelectedItems.Count == 0) return;
            string lines = "";
            foreach (ListViewItem item in eventListView.SelectedItems)
            {
                lines += item.SubItems[1].Text + "\r\n";
            }
            Clipboard.SetText(lines);
        }

        private void saveEventsToolStripMenuItem_Click(object sender, EventArgs e)
        {
            if (saveFileDialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            {
                StringBuilder sb = MeshUtils.GetStringBuilder();
                foreach (ListViewItem item in eventListView.Items)
                {
                    // Each line has the form "time -icon- information", where icon is the image
                    // index (2, 3 or 4) that encodes the severity.
                    sb.AppendFormat("{0} -{1}- {2}\r\n", item.SubItems[0].Text, item.ImageIndex, item.SubItems[1].Text);
                }
                // The file is written as UTF-8, and the pooled StringBuilder is returned to
                // MeshUtils afterwards.
                System.IO.File.WriteAllText(saveFileDialog.FileName, sb.ToString(), Encoding.UTF8);
                MeshUtils.RecycleStringBuilder(sb);
            }
        }

        private void cleanEventsToolStripMenuItem_Click(object sender, EventArgs e)
        {
            // The default button is Cancel (Button2), so pressing Enter does not clear the list.
            if (System.Windows.Forms.MessageBox.Show(this, "Clear all events?", "Events", MessageBoxButtons.OKCancel, MessageBoxIcon.Asterisk, MessageBoxDefaultButton.Button2) == DialogResult.OK) eventListView.Items.Clear();
        }

        private void startToolStripMenuItem_Click(object sender, EventArgs e)
        {
            // Starts database trace counting only if it is not already running.
            if (DBCore.LogDbTraceCounterIsTracing == false) DBCore.LogDbTraceCounterStart();
        }

        private void saveRestartToolStripMenuItem_Click(object sender, EventArgs e)
        {
            // Saves the counters under the "ManageabilityServer" name with false as the second
            // argument.
            DBCore.LogDbTraceCounterSave("ManageabilityServer", false);
        }

        private void cancelToolStripMenuItem_Click(object sender, EventArgs e)
        {
            DBCore.LogDbTraceCounterStop();
        }

        private void databaseTraceCountToolStripMenuItem_DropDownOpening(object sender, EventArgs e)
        {
            // Refreshed each time the submenu opens, so the Start item's check mark reflects the
            // current tracing state.
            startToolStripMenuItem.Checked = DBCore.LogDbTraceCounterIsTracing;
        }

        private void setCredentialsInAgentToolStripMenuItem_Click(object sender, EventArgs e)
        {
            if (this.centralServer == null) return;
            // The dialog receives the running server and is disposed when it closes.
            using (SetAmtCredentialsForm f = new SetAmtCredentialsForm(this.centralServer)) {
                f.ShowDialog(this);
            }
        }

        /// <summary>
        /// The first call after a start creates maxSlots rows labelled " 1 : Idle" onward, which
        /// are the rows DisplayEvent addresses by slot. With no server the rows are cleared, so the
        /// next start rebuilds them.
        /// </summary>
        public void UpdateTasks()
        {
            if (UserInterface == false) return;
            if (this.InvokeRequired) { this.Invoke(new ThreadStart(UpdateTasks)); return; }
            if (centralServer == null) {
                tasksListView.Items.Clear();
                return;
            }
            if (this.tasksListView.Items.Count == 0)
            {
                for (int i = 0; i < CentralManageabilityServer.maxSlots; i++)
                {
                    this.tasksListView.Items.Add(new System.Windows.Forms.ListViewItem(String.Format("{0,2} : Idle", i + 1), 1));
                }
            }
            else
            {
                // Display tasks
                for (int i = 0; i < CentralManageabilityServer.maxSlots; i++)
                {
                    // Later calls only replace rows that are null and leave existing rows and
                    // their text unchanged.
                    ListViewItem taskElement = tasksListView.Items[i];
                    if (taskElement == null) {
                        this.tasksListView.Items[i] = new System.Windows.Forms.ListViewItem(String.Format("{0,2} : Idle", i), 1);
                    }
                }
            }
        }

        private void stopRemoteConfigToolStripMenuItem_Click(object sender, EventArgs e)
        {
            if (centralServer == null) return;
            using (StopRemoteConfigForm f = new StopRemoteConfigForm()) {
                if (f.ShowDialog(this) == DialogResult.OK) {
                    // The log shows only the first 8 hex characters of the node id, which are its
                    // first 4 bytes.
                    CentralManageabilityServer.Debug(0, MeshServersCommon.SoftwareManager.EventSeverity.Information, "Sending Agent Stop Remote Configuration Message to: " + MeshUtils.BytesToHex(f.nodeid).Substring(0, 8), null);
                    this.centralServer.SendIntelAmtStopRemoteConfiguration(f.nodeid);
                }
            }
        }

        private void noAutomaticActionsToolStripMenuItem_CheckedChanged(object sender, EventArgs e)
        {
            // When no server exists, StartServer reads this check state into AutomaticActions
            // instead.
            if (centralServer == null) return;
            centralServer.AutomaticActions = !noAutomaticActionsToolStripMenuItem.Checked;
        }
    }
}
