using System;
using System.Collections;
using System.Diagnostics;
using System.IO;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using MeshAjaxServer.code;
using MeshInterface;
using MeshServersCommon;

namespace MeshAjaxServer
{
    /// <summary>
    /// Main window of the AJAX server: starts CentralAjaxServer on a launch thread once the
    /// database answers, shows its events, sessions and console, and stops it on close.
    /// </summary>
    public partial class MainForm : Form
    {
        // Main objects
        private CentralAjaxServer centralServer = null;
        private Thread ServerLaunchThread = null;
        private string PipeManager = null;

        // Managed global variables
        // As a Windows service the form runs without a desktop. Mono reports every process as not
        // interactive, and there the form only runs as a program, on a display.
        private bool UserInterface = Environment.UserInteractive || (Type.GetType("Mono.Runtime") != null);
        private object stopLock = new object();
        private delegate void DisplayEventHandler(SoftwareManager.EventSeverity type, string msg);

        public MainForm(string[] args)
        {
            InitializeComponent();

            // Only run the refresh timer when interactive
            refreshTimer.Enabled = UserInterface;

            // Build an event log source if it doesn't exist (Error only)
            MeshServersCommon.MeshLogger.InstallLog("Ajax Server", false, false);

            // Setup mesh settings, the generic settings of this server are stored as "AjaxServer"
            MeshServersCommon.MeshSettings.Setup("AjaxServer");

            // Parse the arguments
            foreach (string arg in args)
            {
                // "-trace" must match exactly; "-pipe:" must be followed by the pipe name.
                if ((arg.Length == 6) && (String.Compare(arg, "-trace", true) == 0))
                {
                    MeshServersCommon.MeshLogger.StartTrace(null);
                    traceLogToolStripMenuItem.Checked = true;
                }
                else if ((arg.Length > 6) && (String.Compare(arg.Substring(0, 6), "-pipe:", true) == 0))
                {
                    PipeManager = arg.Substring(6);
                }
            }
        }

        private void MainForm_Load(object sender, EventArgs e)
        {
            // Since double-buffering is an internal thing, we need to do some reflection to enable it.
            eventListView.GetType().GetProperty("DoubleBuffered", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(eventListView, true, null);
            sessionsListView.GetType().GetProperty("DoubleBuffered", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(sessionsListView, true, null);

            // Set the form title
            this.Text += " - v" + Application.ProductVersion;
            UpdateTitle();
            UpdateStatusBar();

            // Attempt to start the server right away, on the launch thread
            serverStartToolStripMenuItem_Click(this, null);
        }

        private void MainForm_FormClosing(object sender, FormClosingEventArgs e)
        {
            // Closing the form always stops the server before the trace is stopped.
            serverStopToolStripMenuItem_Click(this, null);
            MeshServersCommon.MeshLogger.StopTrace();
        }

        private void exitToolStripMenuItem_Click(object sender, EventArgs e)
        {
            Application.Exit();
        }

        public void DisplayEvent(SoftwareManager.EventSeverity type, string msg)
        {
            if (UserInterface == false) return;
            // While the server exists, events go through it and come back through
            // centralServer_OnDebugMessage, so they also reach the log and remote consoles.
            if (centralServer != null) { centralServer.Debug(type, msg); return; }
            AddEvent(type, msg);
        }

        private void AddEvent(SoftwareManager.EventSeverity type, string msg)
        {
            if ((UserInterface == false) || (msg == null) || this.IsDisposed) return;
            if (this.InvokeRequired) { this.BeginInvoke(new DisplayEventHandler(AddEvent), new object[] { type, msg }); return; }
            ListViewItem item = new ListViewItem(new string[] { DateTime.Now.ToString(), type.ToString(), msg });
            eventListView.Items.Insert(0, item);
            // Newest events are at the top, at most 2000 are kept.
            while (eventListView.Items.Count > 2000) { eventListView.Items.RemoveAt(2000); }
        }

        private void centralServer_OnDebugMessage(CentralAjaxServer sender, SoftwareManager.EventSeverity type, string message)
        {
            if (UserInterface == false || this.IsDisposed) return;
            if (this.InvokeRequired)
            {
                // BeginInvoke queues the message without blocking the server thread that raised it.
                this.BeginInvoke(new CentralAjaxServer.DebugHandler(centralServer_OnDebugMessage), new object[] { sender, type, message });
                return;
            }

            // Debug-severity output is the local console's reply text, it goes only to the console box.
            if (type == SoftwareManager.EventSeverity.Console) { consoleTextBox.AppendText(message); }
            else { AddEvent(type, message); }
        }

        private void serverStartToolStripMenuItem_Click(object sender, EventArgs e)
        {
            // Only one launch thread runs at a time.
            if (ServerLaunchThread == null)
            {
                ServerLaunchThread = new Thread(new ThreadStart(AttemptServerLaunch));
                ServerLaunchThread.Start();
            }
        }

        public void AttemptServerLaunch()
        {
            // See if the database connection string is set
            if (DBCore.IsDbSet() == false)
            {
                MeshServersCommon.MeshLogger.Log(MeshServersCommon.MeshLogger.Message.DbError, "Database connection string not set, unable to run.");
                DisplayEvent(SoftwareManager.EventSeverity.Error, "Database connection string not set, unable to run.");
                ServerLaunchThread = null;
                return;
            }

            // Poll the database every 5 seconds until it answers, or until a stop clears ServerLaunchThread.
            bool databaseOk = false;
            while ((ServerLaunchThread != null) && (databaseOk == false))
            {
                try { databaseOk = DBCore.TestDatabaseConnection(); } catch (Exception) { databaseOk = false; }
                if (databaseOk == false)
                {
                    if (DBCore.KillSwitch != 0) { DBCore.KillSwitchCounter = 29; }
                    DisplayEvent(SoftwareManager.EventSeverity.Error, "ERROR: Unable to open database.");
                    Thread.Sleep(5000);
                }
            }

            // The server was stopped while the database was being polled.
            if (ServerLaunchThread == null) return;

            // Start the server
            StartServer();

            // Clear the thread operator to indicate the thread is done
            ServerLaunchThread = null;
        }

        private void StartServer()
        {
            try
            {
                // Without a UI no debug handler is attached, so server messages are not routed to this form.
                centralServer = new CentralAjaxServer(PipeManager, UserInterface ? new CentralAjaxServer.DebugHandler(centralServer_OnDebugMessage) : null);
                centralServer.OnFatalError += centralServer_OnFatalError;
                centralServer.OnSignal += centralServer_OnSignal;
                centralServer.OnAnySessionsListChange += centralServer_OnAnySessionsListChange;
                centralServer.DebugShowEachHttpCall = showHttpCallsToolStripMenuItem.Checked;
                centralServer.Start();
            }
            catch (SocketException) { StopServer(false); }
            catch (Exception ex)
            {
                // The constructor stops at the first setting, certificate or table it cannot read;
                // the window stays and names the cause, and Server Start tries again.
                centralServer = null;
                MeshServersCommon.MeshLogger.Log(MeshServersCommon.MeshLogger.Message.Exception, ex.ToString());
                DisplayEvent(SoftwareManager.EventSeverity.Error, "Unable to start the server: " + ex.GetBaseException().Message);
            }

            if (centralServer != null)
            {
                DisplayEvent(SoftwareManager.EventSeverity.Information, String.Format("Server Started, ProcessID={0}, DB Schema=v{1}", Process.GetCurrentProcess().Id, DBCore.SchemaVersion));
            }
            UpdateTitle();
            UpdateStatusBar();
            UpdateSessions();
        }

        private void StopServer(bool critical)
        {
            // Clearing this field also ends any launch loop that is still waiting for the database.
            ServerLaunchThread = null;
            if (centralServer == null) return;
            CentralAjaxServer server = centralServer;
            centralServer = null;
            // Handlers are detached before Stop, so messages raised during shutdown do not reach this form.
            server.OnFatalError -= centralServer_OnFatalError;
            server.OnSignal -= centralServer_OnSignal;
            server.OnAnySessionsListChange -= centralServer_OnAnySessionsListChange;
            server.Stop(critical);
            server.Dispose();

            // On a critical stop the window is not touched, because the handler may run off the UI thread.
            if (critical == false) { UpdateTitle(); UpdateStatusBar(); UpdateSessions(); }
        }

        private void serverStopToolStripMenuItem_Click(object sender, EventArgs e)
        {
            StopServer(false);
        }

        private void centralServer_OnSignal(CentralAjaxServer sender, int signal)
        {
            if (this.InvokeRequired) { this.Invoke(new CentralAjaxServer.SignalHandler(centralServer_OnSignal), new object[] { sender, signal }); return; }
            // Restart is flagged before the form closes so that Program runs a new MainForm.
            if (signal == (int)ProgramExitCodes.Restart) { Program.Restart = true; this.Close(); }
            if (signal == (int)ProgramExitCodes.Stop) { this.Close(); }
            if (signal == (int)ProgramExitCodes.Exit) { Application.Exit(); }
        }

        private void centralServer_OnFatalError(object sender, EventArgs e)
        {
            // The lock and null check make overlapping fatal errors stop and relaunch the server only once.
            lock (stopLock)
            {
                if (centralServer == null) return;
                DisplayEvent(SoftwareManager.EventSeverity.Error, "Critical error, shutting down and attempting restart.");
                StopServer(true);
                ServerLaunchThread = new Thread(new ThreadStart(AttemptServerLaunch));
                ServerLaunchThread.Start();
            }
        }

        private void centralServer_OnAnySessionsListChange(CentralAjaxServer sender)
        {
            UpdateSessions();
        }

        private void UpdateTitle()
        {
            if ((UserInterface == false) || this.IsDisposed) return;
            if (this.InvokeRequired) { this.BeginInvoke(new ThreadStart(UpdateTitle)); return; }
            if (centralServer == null) { serverNameLabel.Text = "AJAX Server"; } else { serverNameLabel.Text = "AJAX Server #" + DBCore.ServerId; }
        }

        private void UpdateStatusBar()
        {
            if ((UserInterface == false) || this.IsDisposed) return;
            if (this.InvokeRequired) { this.BeginInvoke(new ThreadStart(UpdateStatusBar)); return; }
            CentralAjaxServer server = centralServer;
            if (server != null)
            {
                mainToolStripStatusLabel.Text = "EMA AJAX server active.";
                certificateToolStripStatusLabel.Text = (CentralAjaxServer.mtlsCertificate != null) ? CentralAjaxServer.mtlsCertificate.Subject : "(No Certificate)";
                trafficLabel.Text = String.Format("{0} requests, {1} bytes in, {2} bytes out, {3} pending", server.HttpRequests, server.BytesIn, server.BytesOut, server.GetHttpContextTrackingCount());
            }
            else
            {
                mainToolStripStatusLabel.Text = "EMA AJAX server stopped.";
                certificateToolStripStatusLabel.Text = "";
                trafficLabel.Text = "";
            }
        }

        /// <summary>
        /// Rebuilds the sessions list: AJAX and web socket alert sessions, then HTTP relay sessions,
        /// then swarm server sessions. Each item's Tag is the session it shows.
        /// </summary>
        private void UpdateSessions()
        {
            if ((UserInterface == false) || this.IsDisposed) return;
            if (this.InvokeRequired) { this.BeginInvoke(new ThreadStart(UpdateSessions)); return; }
            CentralAjaxServer server = centralServer;
            sessionsListView.BeginUpdate();
            sessionsListView.Items.Clear();
            if (server != null)
            {
                ArrayList list;
                lock (server.AlertSessions) { list = new ArrayList(server.AlertSessions.Values); }
                foreach (AjaxAlertSession session in list) { AddSessionItem("AJAX", session.webname, session.consoleidhex, session.creation, session); }
                lock (server.AlertWSSessions) { list = new ArrayList(server.AlertWSSessions.Values); }
                foreach (AjaxAlertSession session in list) { AddSessionItem("WebSocket", session.webname, session.consoleidhex, session.creation, session); }
                lock (server.HttpSessions) { list = new ArrayList(server.HttpSessions); }
                foreach (AjaxHttpSession session in list) { AddSessionItem("HTTP", session.username, session.nodeidhex + " " + session.targeturl, session.creation, session); }
                lock (server.SwarmSessions) { list = new ArrayList(server.SwarmSessions.Values); }
                foreach (LocalSwarmServer session in list) { AddSessionItem("Swarm", session.Username, "Server " + session.serverid + ", " + session.CurrentState, session.LastUse, session); }
            }
            sessionsListView.EndUpdate();
            sessionsTabPage.Text = "Sessions (" + sessionsListView.Items.Count + ")";
        }

        private void AddSessionItem(string type, string user, string info, DateTime time, object session)
        {
            ListViewItem item = new ListViewItem(new string[] { type, user ?? "", info ?? "", time.ToString() });
            item.Tag = session;
            sessionsListView.Items.Add(item);
        }

        private void refreshTimer_Tick(object sender, EventArgs e)
        {
            if (UserInterface == false) return;
            UpdateStatusBar();
        }

        private void fileToolStripMenuItem_DropDownOpening(object sender, EventArgs e)
        {
            serverStartToolStripMenuItem.Enabled = (centralServer == null);
            serverStopToolStripMenuItem.Enabled = (centralServer != null);
        }

        private void restartToolStripMenuItem_Click(object sender, EventArgs e)
        {
            Program.Restart = true;
            this.Close();
        }

        private void showCommandsToolStripMenuItem_Click(object sender, EventArgs e)
        {
            // Only alert sessions carry a command viewer.
            foreach (ListViewItem item in sessionsListView.SelectedItems)
            {
                AjaxAlertSession session = item.Tag as AjaxAlertSession;
                if (session != null) { session.ShowCommandViewer(); }
            }
        }

        private void refreshSessionsToolStripMenuItem_Click(object sender, EventArgs e)
        {
            UpdateSessions();
        }

        private void showHttpCallsToolStripMenuItem_CheckedChanged(object sender, EventArgs e)
        {
            if (centralServer != null) centralServer.DebugShowEachHttpCall = showHttpCallsToolStripMenuItem.Checked;
        }

        private void expireAllSessionsToolStripMenuItem_Click(object sender, EventArgs e)
        {
            // Sessions see the flag on their next use and report themselves expired.
            if (centralServer != null) centralServer.ExpireAllSessions = true;
        }

        private void traceLogToolStripMenuItem_CheckStateChanged(object sender, EventArgs e)
        {
            if (traceLogToolStripMenuItem.Checked)
            {
                if (MeshServersCommon.MeshLogger.Tracing == false) MeshServersCommon.MeshLogger.StartTrace(null);
            }
            else
            {
                if (MeshServersCommon.MeshLogger.Tracing) MeshServersCommon.MeshLogger.StopTrace();
            }
        }

        private void meshDebugInformationToolStripMenuItem_Click(object sender, EventArgs e)
        {
            // Open the Debug Console
            MeshInterface.DebugEventViewerForm.ShowForm();
        }

        private void testDatabaseToolStripMenuItem_Click(object sender, EventArgs e)
        {
            if (DBCore.TestDatabaseConnection()) { DisplayEvent(SoftwareManager.EventSeverity.Information, "Database Connected."); }
            else { DisplayEvent(SoftwareManager.EventSeverity.Warning, "Database Failed."); }
        }

        private void copyToolStripMenuItem_Click(object sender, EventArgs e)
        {
            if (eventListView.SelectedItems.Count == 0) return;
            StringBuilder sb = MeshUtils.GetStringBuilder();
            // Only the message column is copied, one line per selected row.
            foreach (ListViewItem item in eventListView.SelectedItems) { sb.Append(item.SubItems[2].Text + "\r\n"); }
            Clipboard.SetText(sb.ToString());
            MeshUtils.RecycleStringBuilder(sb);
        }

        private void saveEventsToolStripMenuItem_Click(object sender, EventArgs e)
        {
            if (saveFileDialog.ShowDialog() != DialogResult.OK) return;
            StringBuilder sb = MeshUtils.GetStringBuilder();
            foreach (ListViewItem item in eventListView.Items) { sb.AppendFormat("{0} -{1}- {2}\r\n", item.SubItems[0].Text, item.SubItems[1].Text, item.SubItems[2].Text); }
            File.WriteAllText(saveFileDialog.FileName, sb.ToString(), Encoding.UTF8);
            MeshUtils.RecycleStringBuilder(sb);
        }

        private void clearEventsToolStripMenuItem_Click(object sender, EventArgs e)
        {
            eventListView.Items.Clear();
        }

        private void consoleSendButton_Click(object sender, EventArgs e)
        {
            if (SoftwareManager.Manager == null) return;
            SoftwareManager.Manager.LocalConsoleInput(consoleInputComboBox.Text);
            // Remember the command unless it repeats the most recent one.
            if ((consoleInputComboBox.Text.Length > 0) && (consoleInputComboBox.Items.Count == 0 || (string)consoleInputComboBox.Items[0] != consoleInputComboBox.Text))
            {
                consoleInputComboBox.Items.Insert(0, consoleInputComboBox.Text);
                if (consoleInputComboBox.Items.Count > 20) { consoleInputComboBox.Items.RemoveAt(20); }
            }
            consoleInputComboBox.Text = "";
        }

        private void consoleClearButton_Click(object sender, EventArgs e)
        {
            consoleTextBox.Clear();
        }

        private void consoleInputComboBox_KeyPress(object sender, KeyPressEventArgs e)
        {
            if (e.KeyChar == '\r') { e.Handled = true; consoleSendButton_Click(this, null); }
        }
    }
}
