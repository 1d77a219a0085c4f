/*
 * Hosts a mesh server inside a Windows Forms window and shows its state. The constructor reads
 * "-trace" and "-pipe:" arguments. Load then starts a background launch thread, which retries the
 * database every five seconds until a server id and connection work, and then builds a
 * CentralServer. The server's debug, fatal-error and signal events come back into the form; a
 * fatal error stops the server and starts a new launch thread. Events from any thread are queued
 * in AddEvents. A two-second refresh timer drains that queue into the event list and matches the
 * agent, console and vPro lists against the server's dictionaries.
 */
using System;
using System.Collections;
using System.ComponentModel;
using System.Windows.Forms;
using System.Security.Cryptography.X509Certificates;
using System.Diagnostics;
using System.Threading;
using System.IO;
using System.Net.Sockets;
using System.Text;
using MeshInterface;
using System.Reflection;
using System.Net;
using MeshServersCommon;

namespace MeshServer
{
    public partial class MainForm : Form
    {
        /// <summary>
        /// The running server, or null while it is stopped; the status bar, title, refresh and menu
        /// handlers test it to decide what to show or do.
        /// </summary>
        private CentralServer centralServer;
        /// <summary>
        /// One sorter is shared by the agents, consoles and vPro lists, so a column click changes
        /// the sort state of all three. Only the agents list is re-sorted on a click.
        /// </summary>
        private ListViewColumnSorter lvwColumnSorter;
        /// <summary>
        /// Non-null while AttemptServerLaunch is running, and also used as its cancel flag: the
        /// Stop handler sets it to null, and the launch loop tests it on each pass and once more
        /// before starting the server.
        /// </summary>
        private Thread ServerLaunchThread;
        /// <summary>
        /// Text after "-pipe:" on the command line, passed unchanged to the CentralServer
        /// constructor; null when no such argument was given.
        /// </summary>
        private String PipeManager;
        /// <summary>
        /// Pending event rows, added from any thread while holding a lock on the list itself and
        /// drained on the UI thread by refreshTimer_Tick.
        /// </summary>
        private ArrayList AddEvents = new ArrayList();
        // Mono reports every process as not interactive; there the form only runs as a program, on a display.
        private bool UserInterface = System.Environment.UserInteractive || (Type.GetType("Mono.Runtime") != null);
        /// <summary>
        /// Re-entry guard for refreshTimer_Tick, which is also called by the agent list's Refresh
        /// menu item.
        /// </summary>
        private bool refreshTimerActive = false;
        /// <summary>
        /// Serialises centralServer_OnFatalError so that two fatal errors arriving together stop
        /// and relaunch the server only once.
        /// </summary>
        private object stopLock = new object();

        /// <summary>
        /// Constructor
        /// </summary>
        public MainForm(String[] args)
        {
            // Must run first: the timer and menu items used below are created here.
            InitializeComponent();

            // Only run the refresh timer when interactive
            refreshTimer.Enabled = UserInterface;

            // Build an event log source if it doesn't exist (Error only)
            MeshServersCommon.MeshLogger.InstallLog("Swarm Server", false, false);

            // Setup mesh settings
            MeshServersCommon.MeshSettings.Setup("SwarmServer");

            // Parse the arguments
            foreach (String arg in args)
            {
                // Needs an exact, case-insensitive match: "-TRACE" starts tracing, "-tracex" does
                // nothing.
                if ((arg.Length == 6) && (String.Compare(arg, "-trace", true) == 0))
                {
                    // Start debug tracing.
                    MeshServersCommon.MeshLogger.StartTrace(null);
                    // Setting Checked raises CheckStateChanged. Its handler starts a trace only
                    // when none is running, so the trace started above is not started twice.
                    traceLogToolStripMenuItem.Checked = true;
                }
                else if ((arg.Length > 6) && (String.Compare(arg.Substring(0, 6), "-pipe:", true) == 0))
                {
                    // "-pipe:abc" yields "abc". The length test makes sure something follows the
                    // colon, and a later "-pipe:" argument overwrites an earlier one.
                    PipeManager = arg.Substring(6);
                }
            }
        }

        /// <summary>
        /// Application.Exit raises FormClosing on the open form, so the server is stopped on the
        /// way out.
        /// </summary>
        private void exitToolStripMenuItem_Click(object sender, EventArgs e)
        {
            Application.Exit();
        }

        /// <summary>
        /// Runs once the window exists and ends by starting a launch attempt, so the server comes
        /// up without user action.
        /// </summary>
        private void MainForm_Load(object sender, System.EventArgs e)
        {
            // Since double-buffering is an internal thing, we need to do some reflection to enable it. :(
            agentsListView.GetType().GetProperty("DoubleBuffered", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(agentsListView, true, null);
            consolesListView.GetType().GetProperty("DoubleBuffered", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(consolesListView, true, null);
            vProListView.GetType().GetProperty("DoubleBuffered", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(vProListView, true, null);
            // All four list views get double buffering, including the event list, which receives
            // batches of up to 100 inserts per tick.
            eventListView.GetType().GetProperty("DoubleBuffered", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(eventListView, true, null);

            // Set the form title
            this.Text = this.Text + " - v" + Application.ProductVersion;

            // Setup the list column sorter
            lvwColumnSorter = new ListViewColumnSorter();
            // Assigning ListViewItemSorter makes each list order its items through the shared
            // comparer.
            agentsListView.ListViewItemSorter = lvwColumnSorter;
            consolesListView.ListViewItemSorter = lvwColumnSorter;
            vProListView.ListViewItemSorter = lvwColumnSorter;

            // Configure the status bar
            UpdateStatusBar();

            // Attempt to start the server right away
            serverStartToolStripMenuItem_Click(this, null);
        }

        /// <summary>
        /// The Stop handler clears the launch thread and stops the server, so the StopServer call
        /// that follows normally finds centralServer null and returns at once.
        /// </summary>
        private void MainForm_FormClosing(object sender, System.Windows.Forms.FormClosingEventArgs e)
        {
            // Attempt to stop the server
            serverStopToolStripMenuItem_Click(this, null);

            // Stop the server
            StopServer(false);

            // Stop debug log
            MeshServersCommon.MeshLogger.StopTrace();
        }

        /// <summary>
        /// Has no effect when there is no user interface. While a server exists, the text is handed
        /// to centralServer.Debug. Otherwise it is queued in AddEvents with an icon picked by
        /// severity (Information 2, Warning 3, Error 4, anything else 0), and the refresh timer
        /// shows it.
        /// </summary>
        private void DisplayEvent(SoftwareManager.EventSeverity type, String msg)
        {
            if (!UserInterface) return;
            // Once the server is up, its Debug method carries messages instead of the local queue.
            if (centralServer != null) { centralServer.Debug(type, msg); return; }
            if (showEventsToolStripMenuItem.Checked)
            {
                // Lock on AddEvents because launch and server threads add to it while the timer
                // drains it.
                lock (AddEvents)
                {
                    int ico = 0;
                    if (type == SoftwareManager.EventSeverity.Information) { ico = 2; } else if (type == SoftwareManager.EventSeverity.Warning) { ico = 3; } else if (type == SoftwareManager.EventSeverity.Error) { ico = 4; }
                    AddEvents.Add(new ListViewItem(new String[] { DateTime.Now.ToString(), msg }, ico));
                }
            }
        }

        /// <summary>
        /// Starts a launch thread only when none is running, so repeated clicks, or the call from
        /// Load, never run two launches at once.
        /// </summary>
        private void serverStartToolStripMenuItem_Click(object sender, System.EventArgs e)
        {
            if (ServerLaunchThread == null)
            {
                ServerLaunchThread = new Thread(new ThreadStart(AttemptServerLaunch));
                ServerLaunchThread.Start();
            }
        }

        /// <summary>
        /// Runs on a background thread. It stops at once if no connection string is set. Otherwise
        /// it loops until a server id is obtained and the database answers, pausing five seconds
        /// after each failure, and exits early when ServerLaunchThread is cleared. On success it
        /// calls StartServer and then clears the field, so Start can launch again later.
        /// </summary>
        public void AttemptServerLaunch()
        {
            // See if the database connection string is set
            if (DBCore.IsDbSet() == false)
            {
                // Also written to MeshLogger, because DisplayEvent drops messages when the process
                // is not interactive.
                MeshServersCommon.MeshLogger.Log(MeshServersCommon.MeshLogger.Message.DbError, "Database connection string not set, unable to run.", "", "", 1);
                DisplayEvent(SoftwareManager.EventSeverity.Error, "Database connection string not set, unable to run.");
                return;
            }

            // Loop until we get the correct server identifier
            bool GotDatabase = false;
            // Two exits: a Stop click clears ServerLaunchThread, or the database becomes
            // reachable.
            while (ServerLaunchThread != null && !GotDatabase)
            {
                // A zero from ResetServerId counts as a failure without testing the connection.
                // Any exception also counts as a failure and leads to another try.
                try
                {
                    // First, reset the server ID
                    if (DBCore.ResetServerId() != 0)
                    {
                        // Try the database
                        GotDatabase = DBCore.TestDatabaseConnection(false, false);
                    }
                }
                catch (Exception) { GotDatabase = false; }
                // A failed attempt is reported, followed by a five-second wait. When the kill
                // switch is set, the counter is also set to 29 before the next try.
                if (!GotDatabase)
                {
                    // Indicate we can't launch server because of database problem
                    DisplayEvent(SoftwareManager.EventSeverity.Error, "ERROR: Unable to open database.");

                    // Wait 5 seconds before trying to get server ID or database connection again.
                    Thread.Sleep(5000);

                    // Check if we should shutdown
                    if (DBCore.KillSwitch != 0) { DBCore.KillSwitchCounter = 29; }
                }
            }

            // If the mesh server is stopped, exit now.
            if (ServerLaunchThread == null) return;

            // Start the server
            StartServer();

            // Stop the thread
            ServerLaunchThread = null;
        }

        /// <summary>
        /// Builds the CentralServer and hooks its fatal-error and signal events. A debug handler is
        /// passed only in interactive mode. The status bar is then updated. A server without a
        /// certificate is stopped at once; otherwise start-up details are reported and the title is
        /// updated.
        /// </summary>
        private void StartServer()
        {
            try
            {
                // The debug handler is given to the constructor only with a user interface;
                // StopServer removes it under the same condition.
                if (UserInterface) { centralServer = new CentralServer(new CentralServer.DebugHandler(centralServer_OnDebugMessage), PipeManager); } else { centralServer = new CentralServer(null, PipeManager); }
                centralServer.OnFatalError += new EventHandler(centralServer_OnFatalError);
                centralServer.OnSignal += new CentralServer.SignalHandler(centralServer_OnSignal);
            }
            catch (SocketException)
            {
                // When the constructor throws, centralServer is not assigned, so this call only
                // stops an instance that is still left over.
                StopServer(false);
            }

            // Called from the launch thread; UpdateStatusBar moves itself onto the UI thread with
            // Invoke.
            UpdateStatusBar();
            // An active trace is stopped and started again right after the server is created.
            if (MeshServersCommon.MeshLogger.Tracing) { MeshServersCommon.MeshLogger.StopTrace(); MeshServersCommon.MeshLogger.StartTrace(null); }
            // StopServer sets centralServer to null, so the start-up messages below are skipped
            // for a server without a certificate.
            if ((centralServer != null) && (centralServer.certificate == null)) { DisplayEvent(SoftwareManager.EventSeverity.Error, "Missing or invalid certificate file."); StopServer(false); }
            if (centralServer != null)
            {
                try
                {
                    // Both messages go through centralServer.Debug, because the server now exists.
                    DisplayEvent(SoftwareManager.EventSeverity.Information, String.Format("Server Started, ProcessID={0}, DB Schema=v{1}", Process.GetCurrentProcess().Id, DBCore.SchemaVersion));
                    DisplayEvent(SoftwareManager.EventSeverity.Information, String.Format("Agent Store found {0} agents.", centralServer.agentVersionControl.agentStore.Count));
                    UpdateTitle();
                }
                catch (Exception)
                {
                    // Cross thread problem
                }
            }
        }
        
        /// <summary>
        /// May be raised on any thread and is re-invoked on the UI thread. Signal 1 sets
        /// Program.Restart and closes the form, 2 closes it without the flag, 3 exits the
        /// application, and other values are ignored. Closing runs FormClosing, which stops the
        /// server.
        /// </summary>
        void centralServer_OnSignal(CentralServer sender, int signal)
        {
            if (this.InvokeRequired) { this.Invoke(new CentralServer.SignalHandler(centralServer_OnSignal), sender, signal); return; }
            if (signal == 1) { Program.Restart = true; this.Close(); }
            if (signal == 2) { this.Close(); }
            if (signal == 3) { Application.Exit(); }
        }

        private void centralServer_OnFatalError(object sender, EventArgs e)
        {
            // A second fatal error that arrives while the first is being handled finds
            // centralServer null once the lock is free, and returns.
            lock (stopLock)
            {
                if (centralServer == null) return; // Server already stopped.

                // Critical mesh server error, stop and start again.
                DisplayEvent(SoftwareManager.EventSeverity.Error, "Critical error, shutting down and attempting restart.");
                // A critical stop skips the status bar update; the relaunch below will refresh it.
                StopServer(true);
                // Assigns the field directly, bypassing the null check in the Start handler. The
                // new thread waits for the database as at start-up.
                ServerLaunchThread = new Thread(new ThreadStart(AttemptServerLaunch));
                ServerLaunchThread.Start();
            }
        }

        /// <summary>
        /// Closes the server, removes this form's three handlers, disposes it and clears the field.
        /// Returns at once when nothing is running, so calling it twice is harmless. A non-critical
        /// stop also resets the status bar and menus to "stopped".
        /// </summary>
        private void StopServer(bool critical)
        {
            if (centralServer == null) return;
            centralServer.Close(critical);
            // Matches the constructor branch in StartServer: the debug handler was attached only
            // when UserInterface is true.
            if (UserInterface) { centralServer.OnDebugMessage -= new CentralServer.DebugHandler(centralServer_OnDebugMessage); }
            centralServer.OnFatalError -= new EventHandler(centralServer_OnFatalError);
            // A method group removes the same handler that a new SignalHandler delegate would.
            centralServer.OnSignal -= this.centralServer_OnSignal;
            centralServer.Dispose();
            centralServer = null;

            if (!critical) { UpdateStatusBar(); }
        }

        /// <summary>
        /// Clearing the field makes a running AttemptServerLaunch leave its retry loop and return
        /// without starting the server.
        /// </summary>
        private void serverStopToolStripMenuItem_Click(object sender, EventArgs e)
        {
            // Stop the server thread if it's active
            ServerLaunchThread = null;

            // Stop the server
            StopServer(false);
        }

        /// <summary>
        /// Console-severity text goes straight into the debug console box. Messages with no agent
        /// are queued with icon 2 plus the severity's numeric value, so a value of 1 gives icon 3.
        /// Agent messages are prefixed with the computer name when it is known. Messages containing
        /// "DEBUGVIEWER:" open the debug viewer instead of being logged.
        /// </summary>
        void centralServer_OnDebugMessage(CentralServer sender, SoftwareManager.EventSeverity type, MeshAgent agent, string message)
        {
            if (type == SoftwareManager.EventSeverity.Console) { consoleTextBox.AppendText(message); return; }

            if (agent == null)
            {
                int eventType = 2 + (int)type;
                // Nothing is queued while Show Events is unchecked, so those messages are lost,
                // not just hidden.
                if (showEventsToolStripMenuItem.Checked)
                {
                    lock (AddEvents)
                    {
                        AddEvents.Add(new ListViewItem(new String[] { DateTime.Now.ToString(), message }, eventType));
                    }
                }
                return;
            }

            // Create the actual message
            String name = "(unknown)";
            // Without computer info, the name stays "(unknown)" and the message keeps no prefix;
            // the debug viewer still receives "(unknown)".
            if (agent.NodeInfo != null && agent.NodeInfo.ComputerInfo != null)
            {
                name = agent.NodeInfo.ComputerInfo.Name;
                message = name + ": " + message;
            }

            if (message.Contains("DEBUGVIEWER:")) { DebugViewerForm.ShowDebugViewerForm(this, name, agent, message); return; }
            DisplayEvent(type, message);
        }

        /// <summary>
        /// Brings the status labels and the Start and Stop items in line with whether centralServer
        /// exists: while running, Start is disabled and checked and Stop is enabled; while stopped,
        /// the reverse.
        /// </summary>
        private void UpdateStatusBar()
        {
            // This might be a InvokeRequired
            if (this.InvokeRequired) { this.Invoke(new System.Threading.ThreadStart(UpdateStatusBar)); return; }

            if (centralServer != null)
            {
                try
                {
                    if (centralServer.certificate != null) { toolStripStatusLabel2.Text = CertificateOperations.GetCertificateString(centralServer.certificate.Subject); }
                    else { toolStripStatusLabel2.Text = "(No Certificate)"; }
                    // Gives text such as "Mesh server active on port 443, admin port 444 (Local
                    // only)." when AdminPortLocal is true.
                    toolStripStatusLabel1.Text = String.Format("Mesh server active on port {0}, admin port {1} {2}.", centralServer.Port, centralServer.AdminPort, centralServer.AdminPortLocal ? "(Local only)" : "(All access)");
                }
                catch (Exception) { } // Sometimes we get cross-thread problems here

                serverStartToolStripMenuItem.Enabled = false;
                serverStartToolStripMenuItem.Checked = true;
                serverStopToolStripMenuItem.Checked = false;
                serverStopToolStripMenuItem.Enabled = true;
            }
            else
            {
                toolStripStatusLabel2.Text = "";
                toolStripStatusLabel1.Text = String.Format("Mesh server stopped.");
                serverStartToolStripMenuItem.Checked = false;
                serverStartToolStripMenuItem.Enabled = true;
                serverStopToolStripMenuItem.Checked = true;
                serverStopToolStripMenuItem.Enabled = false;
            }
        }

        /// <summary>
        /// Shows the DBCore server id in the large header while a server runs, and the plain name
        /// while it is stopped.
        /// </summary>
        private void UpdateTitle()
        {
            // This might be a InvokeRequired
            if (this.InvokeRequired) { this.Invoke(new System.Threading.ThreadStart(UpdateTitle)); return; }
            if (centralServer != null)
            {
                meshName.Text = "Swarm Server #" + DBCore.ServerId.ToString();
            }
            else
            {
                meshName.Text = "Swarm Server";
            }
        }

        /// <summary>
        /// Double-clicking the padlock status label opens the system certificate viewer for the
        /// server certificate; nothing happens while the server is stopped.
        /// </summary>
        private void toolStripStatusLabel2_DoubleClick(object sender, System.EventArgs e)
        {
            // View the server certificate.
            if (centralServer != null) { X509Certificate2UI.DisplayCertificate(centralServer.certificate, this.Handle); }
        }

        /// <summary>
        /// Does nothing while the server is stopped. The dialog is modal and is disposed when it
        /// closes.
        /// </summary>
        private void certificateHashsToolStripMenuItem_Click(object sender, EventArgs e)
        {
            // If the server is running, show the keys.
            if (centralServer != null)
            {
                using (CertificateHashForm f = new CertificateHashForm(centralServer.certificate))
                {
                    f.ShowDialog(this);
                }
            }
        }

        /// <summary>
        /// Disables the timer for the length of the tick so that slow refreshes never overlap. In
        /// order, it updates the traffic label, moves queued events into the list, refreshes the
        /// node lists when Show Nodes is checked, updates the title, and then turns the timer back
        /// on.
        /// </summary>
        private void refreshTimer_Tick(object sender, EventArgs e)
        {
            refreshTimer.Enabled = false;
            if (refreshTimerActive) return;
            refreshTimerActive = true;
            if (centralServer != null)
            {
                try
                {
                    // Nine values: agent bytes in and out and managed memory (in short kilo form),
                    // database query, connection and failure counts, connected agent count, and
                    // the message manager's inbound and outbound counts. Any exception while
                    // reading them blanks the label.
                    bytesLabel.Text = string.Format("{0} in / {1} out / {2} gc / {3} db / {4} dbc / {5} dbfail / {6} nodes / {7} ibus / {8} obus",
                        MeshUtils.GetKiloShortString((UInt64)centralServer.stats.CurrentStats.AgentInBytes),
                        MeshUtils.GetKiloShortString((UInt64)centralServer.stats.CurrentStats.AgentOutBytes),
                        MeshUtils.GetKiloShortString((UInt64)GC.GetTotalMemory(false)),
                        DBCore.QueryCount, DBCore.DbConnectionCount, DBCore.QueryFailCount, centralServer.agents.Count,
                        centralServer.messageManager.Inbound, centralServer.messageManager.Outbound);
                }
                catch (Exception) 
                {
                    bytesLabel.Text = "";
                }
            }
            else
            {
                // While stopped, traffic and node count show as zero and the two message-manager
                // fields are left out.
                bytesLabel.Text = string.Format("{0} in / {1} out / {2} gc / {3} db / {4} dbc / {5} dbfail / {6} nodes ",
                        MeshUtils.GetKiloShortString(0),
                        MeshUtils.GetKiloShortString(0),
                        MeshUtils.GetKiloShortString((UInt64)GC.GetTotalMemory(false)),
                        DBCore.QueryCount, DBCore.DbConnectionCount, DBCore.QueryFailCount, 0);
            }

            // Drains the queue into the list, newest first, keeping at most 100 rows.
            if (showEventsToolStripMenuItem.Checked && AddEvents.Count > 0)
            {
                eventListView.BeginUpdate();
                lock (AddEvents)
                {
                    // Add the events in a batch
                    if ((AddEvents.Count) > 100) { eventListView.Items.Clear(); }
                    // With 130 pending, the list is cleared, the 30 oldest pending rows are
                    // dropped, and the other 100 are inserted. With 3 pending and 99 shown, the
                    // list grows to 102 and the two bottom, oldest rows are removed.
                    while (AddEvents.Count > 100) { AddEvents.RemoveAt(0); }
                    // Each row is inserted at index 0, so the last one queued ends up at the top.
                    foreach (ListViewItem i in AddEvents) { eventListView.Items.Insert(0, i); }
                    while (eventListView.Items.Count > 100) { eventListView.Items.RemoveAt(100); }
                    AddEvents.Clear();
                }
                eventListView.EndUpdate();
            }

            if (showNodesToolStripMenuItem.Checked)
            {
                refreshToolStripMenuItem1_Click(this, null);
            }

            if (centralServer != null)
            {
                UpdateTitle();
            }

            refreshTimerActive = false;
            refreshTimer.Enabled = true;
        }

        private void agentContextMenuStrip_Opening(object sender, CancelEventArgs e)
        {
            bool selected = (agentsListView.SelectedItems.Count > 0);
            // Show Commands is always hidden in this menu. Force Disconnect and its separator
            // appear only when a row is selected.
            showCommandsToolStripMenuItem.Visible = false;
            forceDisconnectToolStripMenuItem.Visible = selected;
            toolStripMenuItem3.Visible = selected;
        }

        private void meshDebugInformationToolStripMenuItem_Click(object sender, EventArgs e)
        {
            MeshInterface.DebugEventViewerForm.ShowForm();
        }

        private void forceDisconnectToolStripMenuItem_Click(object sender, EventArgs e)
        {
            // Iterates over a copy of the selection. Tag holds the MeshAgent that the refresh
            // linked to the row.
            foreach (ListViewItem o in new ArrayList(agentsListView.SelectedItems))
            {
                MeshAgent agent = (MeshAgent)o.Tag;
                agent.Shutdown(MeshInterface.MeshTcpTunnelStream.TcpDisconnectCodes.TargetNodeNotFound);
            }
        }

        private void clearToolStripMenuItem_Click(object sender, EventArgs e)
        {
            eventListView.Items.Clear();
        }

        private void showEventsToolStripMenuItem_Click(object sender, EventArgs e)
        {
            // The split container is hidden only when both panes are switched off; otherwise the
            // unwanted pane is collapsed.
            mainSplitContainer.Visible = (showNodesToolStripMenuItem.Checked || showEventsToolStripMenuItem.Checked);
            mainSplitContainer.Panel1Collapsed = (!showNodesToolStripMenuItem.Checked);
            mainSplitContainer.Panel2Collapsed = (!showEventsToolStripMenuItem.Checked);
            mainSplitContainer.Panel1Collapsed = (!showNodesToolStripMenuItem.Checked);
            mainSplitContainer.Panel2Collapsed = (!showEventsToolStripMenuItem.Checked);
        }

        private void testDatabaseConnectionToolStripMenuItem_Click(object sender, EventArgs e)
        {
            // Does nothing while stopped. The result is reported through DisplayEvent.
            if (centralServer == null) return;
            DisplayEvent(SoftwareManager.EventSeverity.Information, "Testing Database.");
            if (centralServer.TestDatabaseConnection()) { DisplayEvent(SoftwareManager.EventSeverity.Information, "Database Connected."); } else { DisplayEvent(SoftwareManager.EventSeverity.Error, "Database Failed."); }
        }

        private void showRelaysToolStripMenuItem_Click(object sender, EventArgs e)
        {
            // The relay window gets the current server reference, which is null while the server
            // is stopped.
            RelayForm f = new RelayForm(centralServer);
            f.Show(this);
        }

        private void testMessageBlastToolStripMenuItem_Click(object sender, EventArgs e)
        {
            // Send a "TEST" alert blast to the swarm.
            if (centralServer == null) return;
            // Sends the two 32-bit values below as a "SwarmAlertBlast" through the message
            // manager, then records a test event in the database under this server id.
            DisplayEvent(SoftwareManager.EventSeverity.Information, "Sending test blast...");
            BinaryWriter writer = MeshUtils.GetBinaryWriter();
            writer.Write((Int32)8);
            writer.Write((Int32)1); // Action "Test"
            centralServer.messageManager.SendMessage("SwarmAlertBlast", ((MemoryStream)writer.BaseStream).ToArray());
            // ToArray has already copied the bytes, so the writer can go back to the pool.
            MeshUtils.RecycleBinaryWriter(writer);
            MeshServersCommon.MeshDatabase.LogServerEvent(MeshServersCommon.MeshDatabase.LogEventSource.SwarmServer, Guid.Empty, MeshServersCommon.MeshDatabase.LogEventAction.TestEvent, 0, null, "test", null, DBCore.ServerId.ToString(), "SWARM ID", MeshServersCommon.MeshDatabase.LogResourceType.SERVERID);
        }

        #region List View Column Sorting
        /// <summary>
        /// This method is called when any header column is clicked
        /// </summary>
        private void connectionListView_ColumnClick(object sender, ColumnClickEventArgs e)
        {
            // Determine if clicked column is already the column that is being sorted.
            if (e.Column == lvwColumnSorter.SortColumn)
            {
                // Reverse the current sort direction for this column.
                if (lvwColumnSorter.Order == SortOrder.Ascending) { lvwColumnSorter.Order = SortOrder.Descending; }
                else { lvwColumnSorter.Order = SortOrder.Ascending; }
            }
            else
            {
                // Set the column number that is to be sorted; default to ascending.
                lvwColumnSorter.SortColumn = e.Column;
                // Clicking the current column flips its order; clicking another column sorts it
                // ascending. Clicking Name twice gives ascending, then descending.
                lvwColumnSorter.Order = SortOrder.Ascending;
            }

            // Perform the sort with these new sort options.
            agentsListView.Sort();
        }
        #endregion


        #region Update Agents, Consoles and Intel(R) CIRA
        /// <summary>
        /// Matches each list to the server's live objects through two-way Tag links: an item's Tag
        /// holds the object, and the object's Tag holds its item. Items whose object still exists
        /// go into "exists", objects with no item get a new item in "notexists", and whatever stays
        /// in "oldexists" is gone. Each of the three lists has its own try, so a failure in one
        /// does not stop the others.
        /// </summary>
        private void refreshToolStripMenuItem1_Click(object sender, EventArgs e)
        {
            if (!UserInterface) return;
            if (centralServer == null)
            {
                agentsListView.Items.Clear();
                return;
            }

            ArrayList exists = new ArrayList();
            ArrayList notexists = new ArrayList();
            // Starts as every displayed item; each live object with an item takes its item out,
            // and what remains has disconnected.
            ArrayList oldexists = new ArrayList(agentsListView.Items);

            #region Update Agents
            try
            {
                agentsListView.BeginUpdate();
                ArrayList agents;
                lock (centralServer.agents)
                {
                    // Copying the values keeps the lock short; the loop below runs on the copy.
                    agents = new ArrayList(centralServer.agents.Values);
                }
                foreach (MeshAgent n in agents)
                {
                    // Look for agent with same ID
                    if ((n != null) && (n.NodeInfo != null) && (n.NodeInfo.ComputerInfo != null) && (n.NodeInfo.ComputerInfo.Name != null))
                    {
                        // A non-null Tag means a row was built on an earlier refresh.
                        if (n.Tag != null)
                        {
                            // Already exists
                            oldexists.Remove((ListViewItem)n.Tag);
                            exists.Add((ListViewItem)n.Tag);
                        }
                        else
                        {
                            // New
                            ListViewItem v = new ListViewItem(new String[] { n.GetEndPoint().ToString(), n.NodeInfo.ComputerInfo.Name, n.NodeInfo.ComputerInfo.AgentVersionString + "." + n.NodeInfo.ComputerInfo.AgentType + " - " + n.NodeIdHex.Substring(0, 8) + " - " + n.CertificateName }, 5);
                            // Columns are the endpoint, the computer name, and "version.type -
                            // first 8 hex digits of node id - certificate name", with icon 5.
                            v.Tag = n;
                            n.Tag = v;
                            notexists.Add(v);
                        }
                    }
                }

                // Fewer than 10 departures are removed one by one; 10 or more rebuild the list
                // from exists plus notexists. For example, 3 gone leads to three removals, while
                // 12 gone leads to a clear and re-add.
                if (oldexists.Count < 10)
                {
                    agentsListView.Items.AddRange((ListViewItem[])notexists.ToArray(typeof(ListViewItem)));
                    foreach (ListViewItem i in oldexists) { agentsListView.Items.Remove(i); }
                }
                else
                {
                    agentsListView.Items.Clear();
                    agentsListView.Items.AddRange((ListViewItem[])exists.ToArray(typeof(ListViewItem)));
                    agentsListView.Items.AddRange((ListViewItem[])notexists.ToArray(typeof(ListViewItem)));
                }

                agentsListView.EndUpdate();
                // The tab text changes only when the count changes, e.g. "Agents (42)".
                string s = "Agents (" + agentsListView.Items.Count.ToString() + ")";
                if (agentsTabPage.Text != s) { agentsTabPage.Text = s; }
            }
            catch (Exception)
            {
                // On any error the list is emptied and the tab shows "(X)" in place of a count.
                agentsListView.Items.Clear();
                agentsTabPage.Text = "Agents (X)";
            }
            #endregion

            #region Update Consoles
            try
            {
                consolesListView.BeginUpdate();
                ArrayList consoles;
                lock (centralServer.consoles)
                {
                    consoles = new ArrayList(centralServer.consoles.Values);
                }
                exists.Clear();
                notexists.Clear();
                oldexists = new ArrayList(consolesListView.Items);
                foreach (MeshConsole n in consoles)
                {
                    if (n != null)
                    {
                        if (n.Tag != null)
                        {
                            // Already exists
                            oldexists.Remove((ListViewItem)n.Tag);
                            exists.Add((ListViewItem)n.Tag);
                        }
                        else
                        {
                            // New
                            if (showCommandsOnConnectToolStripMenuItem.Checked) n.ShowCommandViewer();
                            // A console without AuthUser gets no row and its Tag stays null, so it
                            // is examined again on the next refresh.
                            if (n.AuthUser != null)
                            {
                                string user = n.AuthUser;
                                if (n.DirectCookie != null) user += " (Direct)";
                                // The third column shows characters 8 to 15 of the console id hex,
                                // and the user name gains " (Direct)" when a direct cookie is
                                // present.
                                ListViewItem v = new ListViewItem(new String[] { n.EndPoint.ToString(), user, n.consoleidhex.Substring(8, 8) }, 0);
                                v.Tag = n;
                                n.Tag = v;
                                notexists.Add(v);
                            }
                        }
                    }
                }

                if (oldexists.Count < 10)
                {
                    consolesListView.Items.AddRange((ListViewItem[])notexists.ToArray(typeof(ListViewItem)));
                    // Consoles removed on the incremental path also have their command viewer
                    // hidden when Auto Hide is checked; a full rebuild does not hide them.
                    foreach (ListViewItem i in oldexists) { if (hideCommandsOnDisconnectToolStripMenuItem.Checked) ((MeshConsole)i.Tag).HideCommandViewer(); consolesListView.Items.Remove(i); }
                }
                else
                {
                    consolesListView.Items.Clear();
                    consolesListView.Items.AddRange((ListViewItem[])exists.ToArray(typeof(ListViewItem)));
                    consolesListView.Items.AddRange((ListViewItem[])notexists.ToArray(typeof(ListViewItem)));
                }

                consolesListView.EndUpdate();
                string s = "Consoles (" + consolesListView.Items.Count.ToString() + ")";
                if (consoleTabPage.Text != s) { consoleTabPage.Text = s; }
            }
            catch (Exception)
            {
                consolesListView.Items.Clear();
                consoleTabPage.Text = "Consoles (X)";
            }
            #endregion

            #region Update vPro
            try
            {
                vProListView.BeginUpdate();
                exists.Clear();
                notexists.Clear();
                oldexists = new ArrayList(vProListView.Items);
                ArrayList amt;
                lock (centralServer.amts)
                {
                    amt = new ArrayList(centralServer.amts.Values);
                }
                foreach (MeshAmt n in amt)
                {
                    if (n != null)
                    {
                        if (n.Tag != null)
                        {
                            // Already exists
                            oldexists.Remove((ListViewItem)n.Tag);
                            exists.Add((ListViewItem)n.Tag);
                        }
                        else
                        {
                            // New
                            string endpoint;
                            // A port of 0 is shown as the bare address; otherwise address and port
                            // are shown together.
                            if (n.endpoint.Port == 0) { endpoint = n.endpoint.Address.ToString(); } else { endpoint = n.endpoint.ToString(); }
                            string name = n.Name;
                            string info = "";
                            // Information is the first 8 hex digits of the certificate hash,
                            // followed by "-> " and the node id's first 8 digits when a node id is
                            // known.
                            info = MeshUtils.BytesToHex(n.AmtCertHash).Substring(0, 8);
                            if (n.NodeId != null) { info += " -> " + MeshUtils.BytesToHex(n.NodeId).Substring(0, 8); }
                            ListViewItem v = new ListViewItem(new String[] { endpoint, name, info }, 6);
                            v.Tag = n;
                            n.Tag = v;
                            notexists.Add(v);
                        }
                    }
                }
                
                lock (centralServer.amts)
                {
                    // Direct nodes are merged into the same list and share the same exists,
                    // notexists and oldexists lists, so both sources count toward the 10-row
                    // threshold.
                    amt = new ArrayList(centralServer.amtdirectnodes.Values);
                }
                foreach (MeshAmt n in amt)
                {
                    if (n != null)
                    {
                        if (n.Tag != null)
                        {
                            // Already exists
                            oldexists.Remove((ListViewItem)n.Tag);
                            exists.Add((ListViewItem)n.Tag);
                        }
                        else
                        {
                            // New
                            string endpoint;
                            if (n.endpoint.Port == 0) { endpoint = n.endpoint.Address.ToString(); } else { endpoint = n.endpoint.ToString(); }
                            string name = n.Name;
                            string info = "";
                            // Direct entries show only "DIRECT: " and the node id prefix, or an
                            // empty column without a node id.
                            if (n.NodeId != null) { info += "DIRECT: " + MeshUtils.BytesToHex(n.NodeId).Substring(0, 8); }
                            ListViewItem v = new ListViewItem(new String[] { endpoint, name, info }, 6);
                            v.Tag = n;
                            n.Tag = v;
                            notexists.Add(v);
                        }
                    }
                }

                if (oldexists.Count < 10)
                {
                    vProListView.Items.AddRange((ListViewItem[])notexists.ToArray(typeof(ListViewItem)));
                    foreach (ListViewItem i in oldexists) { vProListView.Items.Remove(i); }
                }
                else
                {
                    vProListView.Items.Clear();
                    vProListView.Items.AddRange((ListViewItem[])exists.ToArray(typeof(ListViewItem)));
                    vProListView.Items.AddRange((ListViewItem[])notexists.ToArray(typeof(ListViewItem)));
                }

                vProListView.EndUpdate();
                string s = "Intel® vPro (" + vProListView.Items.Count.ToString() + ")";
                if (vProTabPage.Text != s) { vProTabPage.Text = s; }
            }
            catch (Exception)
            {
                vProListView.Items.Clear();
                vProTabPage.Text = "Intel® vPro (X)";
            }
            #endregion

        }

        private void showCommandsToolStripMenuItem_Click(object sender, EventArgs e)
        {
            foreach (ListViewItem o in agentsListView.SelectedItems) { ((MeshAgent)o.Tag).ShowCommandViewer(); }
        }

        /// <summary>
        /// Turning Show Nodes off empties the agent list and clears every agent's Tag, so turning
        /// it on again builds fresh rows. Without that, stale Tags would look like existing rows
        /// and never be re-added. The agents lock is held while the refresh runs.
        /// </summary>
        private void showNodesToolStripMenuItem_CheckedChanged(object sender, EventArgs e)
        {
            if (centralServer != null)
            {
                lock (centralServer.agents)
                {
                    if (showNodesToolStripMenuItem.Checked) { refreshToolStripMenuItem1_Click(this, null); }
                    else { agentsListView.Items.Clear(); foreach (MeshAgent a in centralServer.agents.Values) { a.Tag = null; } }
                }
            }

            mainSplitContainer.Visible = (showNodesToolStripMenuItem.Checked || showEventsToolStripMenuItem.Checked);
            mainSplitContainer.Panel1Collapsed = (!showNodesToolStripMenuItem.Checked);
            mainSplitContainer.Panel2Collapsed = (!showEventsToolStripMenuItem.Checked);
            mainSplitContainer.Panel1Collapsed = (!showNodesToolStripMenuItem.Checked);
            mainSplitContainer.Panel2Collapsed = (!showEventsToolStripMenuItem.Checked);
        }
        #endregion

        private void gCCollectToolStripMenuItem_Click(object sender, EventArgs e)
        {
            GC.Collect();
        }

        private void delayedKillSwitchToolStripMenuItem_Click(object sender, EventArgs e)
        {
            // Shutdown core in 30 seconds
            DBCore.KillSwitchCounter = 29;
            DBCore.KillSwitch = 1;
        }

        private void setKillSwitchToolStripMenuItem_Click(object sender, EventArgs e)
        {
            DBCore.KillSwitchCounter = 1;
            DBCore.KillSwitch = 2;
        }

        private void clearKillSwitchToolStripMenuItem_Click(object sender, EventArgs e)
        {
            DBCore.KillSwitch = 0;
        }

        private void consoleContextMenuStrip_Opening(object sender, CancelEventArgs e)
        {
            bool selected = (consolesListView.SelectedItems.Count > 0);
            // The vPro menu follows the same pattern: Show Commands is hidden and the other
            // actions need a selection.
            showConsoleCommandsToolStripMenuItem.Visible = false;
            forceDisconnectToolStripMenuItem1.Visible = selected;
            toolStripMenuItem9.Visible = selected;
        }

        private void amtContextMenuStrip_Opening(object sender, CancelEventArgs e)
        {
            bool selected = (vProListView.SelectedItems.Count > 0);
            forceDisconnectToolStripMenuItem2.Visible = selected;
            disconnectToolStripMenuItem.Visible = selected;
            toolStripMenuItem10.Visible = false;
            toolStripMenuItem8.Visible = selected;
        }

        private void showConsoleCommandsToolStripMenuItem_Click(object sender, EventArgs e)
        {
            foreach (ListViewItem o in consolesListView.SelectedItems) { ((MeshConsole)o.Tag).ShowCommandViewer(); }
        }

        private void forceDisconnectToolStripMenuItem1_Click(object sender, EventArgs e)
        {
            foreach (ListViewItem o in new ArrayList(consolesListView.SelectedItems))
            {
                MeshConsole con = (MeshConsole)o.Tag;
                con.Shutdown(MeshInterface.MeshTcpTunnelStream.TcpDisconnectCodes.TargetNodeNotFound);
            }
        }

        private void forceDisconnectToolStripMenuItem2_Click(object sender, EventArgs e)
        {
            foreach (ListViewItem o in new ArrayList(vProListView.SelectedItems))
            {
                MeshAmt amt = (MeshAmt)o.Tag;
                // The false argument is passed straight to MeshAmt.Shutdown, and the loop runs
                // over a copy of the selection.
                amt.Shutdown(MeshInterface.MeshTcpTunnelStream.TcpDisconnectCodes.TargetNodeNotFound, false);
            }
        }

        private void toolStripMenuItem10_Click(object sender, EventArgs e)
        {
            foreach (ListViewItem o in vProListView.SelectedItems) { ((MeshAmt)o.Tag).ShowCommandViewer(); }
        }

        private void disconnectToolStripMenuItem_Click(object sender, EventArgs e)
        {
            foreach (ListViewItem o in new ArrayList(vProListView.SelectedItems))
            {
                MeshAmt amt = (MeshAmt)o.Tag;
                // Unlike Force Disconnect, this sends an APF disconnect message with the reason
                // BY_APPLICATION instead of shutting the node down.
                amt.SendDisconnect(MeshAmt.APFDisconnectCode.BY_APPLICATION);
            }
        }

        /// <summary>
        /// Keeps MeshLogger in step with the menu check, never starting or stopping a trace twice.
        /// </summary>
        private void traceLogToolStripMenuItem_CheckStateChanged(object sender, EventArgs e)
        {
            if (traceLogToolStripMenuItem.Checked)
            {
                if (MeshServersCommon.MeshLogger.Tracing == false) 
                {
                    MeshServersCommon.MeshLogger.StartTrace(null);
                }
            }
            else
            {
                if (MeshServersCommon.MeshLogger.Tracing) MeshServersCommon.MeshLogger.StopTrace();
            }
        }

        /// <summary>
        /// Keys typed into the read-only output box are sent to the input box. Enter sends the
        /// command, backspace (char 8) deletes the last input character, and any other character is
        /// appended.
        /// </summary>
        private void consoleTextBox_KeyPress(object sender, KeyPressEventArgs e)
        {
            if (e.KeyChar == '\r') { consoleSendButton_Click(this, null); return; }
            if (e.KeyChar == 8) { if (consoleInputComboBox.Text.Length > 0) consoleInputComboBox.Text = consoleInputComboBox.Text.Substring(0, consoleInputComboBox.Text.Length - 1); return; }
            consoleInputComboBox.Text += e.KeyChar.ToString();
            e.Handled = true;
        }

        private void consoleSendButton_Click(object sender, EventArgs e)
        {
            if (SoftwareManager.Manager != null)
            {
                // Text is sent even when empty; only non-empty text is stored in the history.
                SoftwareManager.Manager.LocalConsoleInput(consoleInputComboBox.Text);
                // Remember any commands we enter
                if(consoleInputComboBox.Text.Length > 0)
                {
                    // A command equal to the latest history entry is not added again. When the
                    // history grows past 20, the item at index 5 is removed, so 21 entries become
                    // 20.
                    if (consoleInputComboBox.Items.Count == 0 || (String)consoleInputComboBox.Items[0] != consoleInputComboBox.Text) {
                        consoleInputComboBox.Items.Insert(0, consoleInputComboBox.Text);
                        if (consoleInputComboBox.Items.Count > 20) { consoleInputComboBox.Items.RemoveAt(5); }
                    }
                }
                consoleInputComboBox.Text = "";
            }
        }

        private void consoleClearButton_Click(object sender, EventArgs e)
        {
            consoleTextBox.Clear();
        }

        private void consoleInputTextBox_KeyDown(object sender, KeyEventArgs e)
        {
            // Marks Enter as handled on key down and key up; the KeyPress handler does the
            // sending.
            if (e.KeyCode == Keys.Return) { e.Handled = true; }
        }

        private void consoleInputTextBox_KeyPress(object sender, KeyPressEventArgs e)
        {
            if (e.KeyChar == '\r') { e.Handled = true; consoleSendButton_Click(this, null); }
        }

        private void consoleInputTextBox_KeyUp(object sender, KeyEventArgs e)
        {
            if (e.KeyCode == Keys.Return) { e.Handled = true; }
        }

        private void restartToolStripMenuItem_Click(object sender, EventArgs e)
        {
            // Program.Restart is read after the form closes; FormClosing stops the server first.
            Program.Restart = true;
            this.Close();
        }

        private void copySelectedToolStripMenuItem_Click(object sender, EventArgs e)
        {
            // Copy the selected log lines.
            StringBuilder contents = MeshUtils.GetStringBuilder();
            if (eventListView.SelectedItems.Count > 0)
            {
                foreach (ListViewItem i in eventListView.SelectedItems)
                {
                    // One line per selected row: time, a tab, then the information text.
                    contents.Append(i.Text); contents.Append('\t'); contents.AppendLine(i.SubItems[1].Text);
                }
                Clipboard.SetText(contents.ToString());
            }
            MeshUtils.RecycleStringBuilder(contents);
        }

        private void eventListView_SelectedIndexChanged(object sender, EventArgs e)
        {
            // Copy and its separator appear only while rows are selected.
            copySelectedToolStripMenuItem.Visible = toolStripMenuItem13.Visible = (eventListView.SelectedItems.Count > 0);
        }

        private void saveEventsToolStripMenuItem_Click(object sender, EventArgs e)
        {
            if (saveFileDialog.ShowDialog() != DialogResult.OK) return;
            StringBuilder contents = MeshUtils.GetStringBuilder();
            // Each line is "time -icon- text", e.g. "... -4- ERROR: Unable to open database." for
            // an error, written as UTF-8 with CRLF endings.
            foreach (ListViewItem i in eventListView.Items) { contents.AppendFormat("{0} -{1}- {2}\r\n", i.SubItems[0].Text, i.ImageIndex, i.SubItems[1].Text); }
            File.WriteAllText(saveFileDialog.FileName, contents.ToString(), Encoding.UTF8);
            MeshUtils.RecycleStringBuilder(contents);
        }

        private void cleanEventsToolStripMenuItem_Click(object sender, EventArgs e)
        {
            // Cancel is the default button, so pressing Enter keeps the events.
            if (MessageBox.Show(this, "Clear all events?", "Events", MessageBoxButtons.OKCancel, MessageBoxIcon.Information, MessageBoxDefaultButton.Button2) != DialogResult.OK) return;
            eventListView.Items.Clear();
        }

        private void startToolStripMenuItem_Click(object sender, EventArgs e)
        {
            // Starts the database trace counter only when it is not already counting.
            if (DBCore.LogDbTraceCounterIsTracing) return;
            DBCore.LogDbTraceCounterStart();
        }

        private void saveRestartToolStripMenuItem_Click(object sender, EventArgs e)
        {
            DBCore.LogDbTraceCounterSave("SwarmServer", false);
        }

        private void cancelToolStripMenuItem_Click(object sender, EventArgs e)
        {
            DBCore.LogDbTraceCounterStop();
        }

        private void databaseTraceCountToolStripMenuItem_DropDownOpening(object sender, EventArgs e)
        {
            // The Start item shows a check while the counter is running.
            startToolStripMenuItem.Checked = DBCore.LogDbTraceCounterIsTracing;
        }

        private void boostPollingSpeedToolStripMenuItem_Click(object sender, EventArgs e)
        {
            foreach (ListViewItem o in new ArrayList(vProListView.SelectedItems))
            {
                MeshAmt amt = (MeshAmt)o.Tag;
                // Each selected vPro row's node is asked to change its polling rate, with -1
                // passed through unchanged.
                amt.BoostStatePollingRate(-1);
            }
        }
    }
}
