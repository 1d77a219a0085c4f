namespace MeshServer
{
    partial class MainForm
    {
        /// <summary>
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(MainForm));
            this.statusStrip = new System.Windows.Forms.StatusStrip();
            this.mainToolStripStatusLabel = new System.Windows.Forms.ToolStripStatusLabel();
            this.toolStripStatusLabel1 = new System.Windows.Forms.ToolStripStatusLabel();
            this.toolStripStatusLabel2 = new System.Windows.Forms.ToolStripStatusLabel();
            this.menuStrip = new System.Windows.Forms.MenuStrip();
            this.fileToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.serverStartToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.serverStopToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.toolStripMenuItem2 = new System.Windows.Forms.ToolStripSeparator();
            this.certificateHashsToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.toolStripMenuItem1 = new System.Windows.Forms.ToolStripSeparator();
            this.saveEventsToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.clearEventsToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.toolStripMenuItem14 = new System.Windows.Forms.ToolStripSeparator();
            this.exitToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.viewToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.showNodesToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.showEventsToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.toolStripMenuItem5 = new System.Windows.Forms.ToolStripSeparator();
            this.showCommandsOnConnectToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.hideCommandsOnDisconnectToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.toolStripMenuItem11 = new System.Windows.Forms.ToolStripSeparator();
            this.showRelaysToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.refreshToolStripMenuItem1 = new System.Windows.Forms.ToolStripMenuItem();
            this.debugToolStripMenuItem1 = new System.Windows.Forms.ToolStripMenuItem();
            this.traceLogToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.databaseTraceCountToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.startToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.saveRestartToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.cancelToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.othersToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.setKillSwitchToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.clearKillSwitchToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.delayedKillSwitchToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.toolStripMenuItem6 = new System.Windows.Forms.ToolStripSeparator();
            this.gCCollectToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.restartToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.helpToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.meshDebugInformationToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.testDatabaseConnectionToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.testMessageBlastToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.panel1 = new System.Windows.Forms.Panel();
            this.panel3 = new System.Windows.Forms.Panel();
            this.bytesLabel = new System.Windows.Forms.Label();
            this.meshName = new System.Windows.Forms.Label();
            this.pictureBox1 = new System.Windows.Forms.PictureBox();
            this.agentsListView = new System.Windows.Forms.ListView();
            this.columnHeader1 = new System.Windows.Forms.ColumnHeader();
            this.columnHeader2 = new System.Windows.Forms.ColumnHeader();
            this.columnHeader5 = new System.Windows.Forms.ColumnHeader();
            this.agentContextMenuStrip = new System.Windows.Forms.ContextMenuStrip(this.components);
            this.showCommandsToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.forceDisconnectToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.toolStripMenuItem3 = new System.Windows.Forms.ToolStripSeparator();
            this.refreshToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.imageList = new System.Windows.Forms.ImageList(this.components);
            this.mainSplitContainer = new System.Windows.Forms.SplitContainer();
            this.mainTabControl = new System.Windows.Forms.TabControl();
            this.agentsTabPage = new System.Windows.Forms.TabPage();
            this.consoleTabPage = new System.Windows.Forms.TabPage();
            this.consolesListView = new System.Windows.Forms.ListView();
            this.columnHeader3 = new System.Windows.Forms.ColumnHeader();
            this.columnHeader4 = new System.Windows.Forms.ColumnHeader();
            this.columnHeader7 = new System.Windows.Forms.ColumnHeader();
            this.consoleContextMenuStrip = new System.Windows.Forms.ContextMenuStrip(this.components);
            this.showConsoleCommandsToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.forceDisconnectToolStripMenuItem1 = new System.Windows.Forms.ToolStripMenuItem();
            this.toolStripMenuItem9 = new System.Windows.Forms.ToolStripSeparator();
            this.refreshToolStripMenuItem2 = new System.Windows.Forms.ToolStripMenuItem();
            this.treeImageList = new System.Windows.Forms.ImageList(this.components);
            this.vProTabPage = new System.Windows.Forms.TabPage();
            this.vProListView = new System.Windows.Forms.ListView();
            this.columnHeader9 = new System.Windows.Forms.ColumnHeader();
            this.columnHeader10 = new System.Windows.Forms.ColumnHeader();
            this.columnHeader11 = new System.Windows.Forms.ColumnHeader();
            this.amtContextMenuStrip = new System.Windows.Forms.ContextMenuStrip(this.components);
            this.toolStripMenuItem10 = new System.Windows.Forms.ToolStripMenuItem();
            this.forceDisconnectToolStripMenuItem2 = new System.Windows.Forms.ToolStripMenuItem();
            this.disconnectToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.debugToolStripMenuItem2 = new System.Windows.Forms.ToolStripMenuItem();
            this.boostPollingSpeedToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.toolStripMenuItem8 = new System.Windows.Forms.ToolStripSeparator();
            this.toolStripMenuItem7 = new System.Windows.Forms.ToolStripMenuItem();
            this.debugConsoleTabPage = new System.Windows.Forms.TabPage();
            this.consoleTextBox = new System.Windows.Forms.TextBox();
            this.panel2 = new System.Windows.Forms.Panel();
            this.consoleInputComboBox = new System.Windows.Forms.ComboBox();
            this.consoleSendButton = new System.Windows.Forms.Button();
            this.consoleClearButton = new System.Windows.Forms.Button();
            this.eventListView = new System.Windows.Forms.ListView();
            this.columnHeader6 = new System.Windows.Forms.ColumnHeader();
            this.columnHeader8 = new System.Windows.Forms.ColumnHeader();
            this.logContextMenuStrip = new System.Windows.Forms.ContextMenuStrip(this.components);
            this.copySelectedToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.toolStripMenuItem13 = new System.Windows.Forms.ToolStripSeparator();
            this.clearToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.panel5 = new System.Windows.Forms.Panel();
            this.label2 = new System.Windows.Forms.Label();
            this.refreshTimer = new System.Windows.Forms.Timer(this.components);
            this.saveFileDialog = new System.Windows.Forms.SaveFileDialog();
            this.meshPolicyOpenFileDialog = new System.Windows.Forms.OpenFileDialog();
            this.statusStrip.SuspendLayout();
            this.menuStrip.SuspendLayout();
            this.panel1.SuspendLayout();
            this.panel3.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.pictureBox1)).BeginInit();
            this.agentContextMenuStrip.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.mainSplitContainer)).BeginInit();
            this.mainSplitContainer.Panel1.SuspendLayout();
            this.mainSplitContainer.Panel2.SuspendLayout();
            this.mainSplitContainer.SuspendLayout();
            this.mainTabControl.SuspendLayout();
            this.agentsTabPage.SuspendLayout();
            this.consoleTabPage.SuspendLayout();
            this.consoleContextMenuStrip.SuspendLayout();
            this.vProTabPage.SuspendLayout();
            this.amtContextMenuStrip.SuspendLayout();
            this.debugConsoleTabPage.SuspendLayout();
            this.panel2.SuspendLayout();
            this.logContextMenuStrip.SuspendLayout();
            this.panel5.SuspendLayout();
            this.SuspendLayout();
            // 
            // statusStrip
            // 
            this.statusStrip.ImageScalingSize = new System.Drawing.Size(24, 24);
            this.statusStrip.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.mainToolStripStatusLabel,
            this.toolStripStatusLabel1,
            this.toolStripStatusLabel2});
            this.statusStrip.Location = new System.Drawing.Point(0, 572);
            this.statusStrip.Name = "statusStrip";
            this.statusStrip.Padding = new System.Windows.Forms.Padding(2, 0, 14, 0);
            this.statusStrip.Size = new System.Drawing.Size(694, 29);
            this.statusStrip.TabIndex = 0;
            this.statusStrip.Text = "statusStrip";
            // 
            // mainToolStripStatusLabel
            // 
            this.mainToolStripStatusLabel.Name = "mainToolStripStatusLabel";
            this.mainToolStripStatusLabel.Size = new System.Drawing.Size(0, 24);
            // 
            // toolStripStatusLabel1
            // 
            this.toolStripStatusLabel1.Name = "toolStripStatusLabel1";
            this.toolStripStatusLabel1.Size = new System.Drawing.Size(571, 24);
            this.toolStripStatusLabel1.Spring = true;
            this.toolStripStatusLabel1.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            // 
            // toolStripStatusLabel2
            // 
            this.toolStripStatusLabel2.DoubleClickEnabled = true;
            this.toolStripStatusLabel2.Image = global::MeshServer.Properties.Resources.Padlock2;
            this.toolStripStatusLabel2.Name = "toolStripStatusLabel2";
            this.toolStripStatusLabel2.Size = new System.Drawing.Size(107, 24);
            this.toolStripStatusLabel2.Text = " No Certificate";
            this.toolStripStatusLabel2.DoubleClick += new System.EventHandler(this.toolStripStatusLabel2_DoubleClick);
            // 
            // menuStrip
            // 
            this.menuStrip.ImageScalingSize = new System.Drawing.Size(24, 24);
            this.menuStrip.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.fileToolStripMenuItem,
            this.viewToolStripMenuItem,
            this.debugToolStripMenuItem1,
            this.helpToolStripMenuItem});
            this.menuStrip.Location = new System.Drawing.Point(0, 0);
            this.menuStrip.Name = "menuStrip";
            this.menuStrip.Size = new System.Drawing.Size(694, 24);
            this.menuStrip.TabIndex = 1;
            this.menuStrip.Text = "menuStrip";
            // 
            // fileToolStripMenuItem
            // 
            this.fileToolStripMenuItem.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.serverStartToolStripMenuItem,
            this.serverStopToolStripMenuItem,
            this.toolStripMenuItem2,
            this.certificateHashsToolStripMenuItem,
            this.toolStripMenuItem1,
            this.saveEventsToolStripMenuItem,
            this.clearEventsToolStripMenuItem,
            this.toolStripMenuItem14,
            this.exitToolStripMenuItem});
            this.fileToolStripMenuItem.Name = "fileToolStripMenuItem";
            this.fileToolStripMenuItem.Size = new System.Drawing.Size(37, 20);
            this.fileToolStripMenuItem.Text = "&File";
            // 
            // serverStartToolStripMenuItem
            // 
            this.serverStartToolStripMenuItem.Enabled = false;
            this.serverStartToolStripMenuItem.Name = "serverStartToolStripMenuItem";
            this.serverStartToolStripMenuItem.Size = new System.Drawing.Size(172, 22);
            this.serverStartToolStripMenuItem.Text = "Start Server";
            this.serverStartToolStripMenuItem.Click += new System.EventHandler(this.serverStartToolStripMenuItem_Click);
            // 
            // serverStopToolStripMenuItem
            // 
            this.serverStopToolStripMenuItem.Enabled = false;
            this.serverStopToolStripMenuItem.Name = "serverStopToolStripMenuItem";
            this.serverStopToolStripMenuItem.Size = new System.Drawing.Size(172, 22);
            this.serverStopToolStripMenuItem.Text = "Stop Server";
            this.serverStopToolStripMenuItem.Click += new System.EventHandler(this.serverStopToolStripMenuItem_Click);
            // 
            // toolStripMenuItem2
            // 
            this.toolStripMenuItem2.Name = "toolStripMenuItem2";
            this.toolStripMenuItem2.Size = new System.Drawing.Size(169, 6);
            // 
            // certificateHashsToolStripMenuItem
            // 
            this.certificateHashsToolStripMenuItem.Name = "certificateHashsToolStripMenuItem";
            this.certificateHashsToolStripMenuItem.Size = new System.Drawing.Size(172, 22);
            this.certificateHashsToolStripMenuItem.Text = "Certificate Hashs...";
            this.certificateHashsToolStripMenuItem.Click += new System.EventHandler(this.certificateHashsToolStripMenuItem_Click);
            // 
            // toolStripMenuItem1
            // 
            this.toolStripMenuItem1.Name = "toolStripMenuItem1";
            this.toolStripMenuItem1.Size = new System.Drawing.Size(169, 6);
            // 
            // saveEventsToolStripMenuItem
            // 
            this.saveEventsToolStripMenuItem.Name = "saveEventsToolStripMenuItem";
            this.saveEventsToolStripMenuItem.Size = new System.Drawing.Size(172, 22);
            this.saveEventsToolStripMenuItem.Text = "&Save Events...";
            this.saveEventsToolStripMenuItem.Click += new System.EventHandler(this.saveEventsToolStripMenuItem_Click);
            // 
            // clearEventsToolStripMenuItem
            // 
            this.clearEventsToolStripMenuItem.Name = "clearEventsToolStripMenuItem";
            this.clearEventsToolStripMenuItem.Size = new System.Drawing.Size(172, 22);
            this.clearEventsToolStripMenuItem.Text = "&Clear Events";
            this.clearEventsToolStripMenuItem.Click += new System.EventHandler(this.cleanEventsToolStripMenuItem_Click);
            // 
            // toolStripMenuItem14
            // 
            this.toolStripMenuItem14.Name = "toolStripMenuItem14";
            this.toolStripMenuItem14.Size = new System.Drawing.Size(169, 6);
            // 
            // exitToolStripMenuItem
            // 
            this.exitToolStripMenuItem.Name = "exitToolStripMenuItem";
            this.exitToolStripMenuItem.Size = new System.Drawing.Size(172, 22);
            this.exitToolStripMenuItem.Text = "E&xit";
            this.exitToolStripMenuItem.Click += new System.EventHandler(this.exitToolStripMenuItem_Click);
            // 
            // viewToolStripMenuItem
            // 
            this.viewToolStripMenuItem.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.showNodesToolStripMenuItem,
            this.showEventsToolStripMenuItem,
            this.toolStripMenuItem5,
            this.showCommandsOnConnectToolStripMenuItem,
            this.hideCommandsOnDisconnectToolStripMenuItem,
            this.toolStripMenuItem11,
            this.showRelaysToolStripMenuItem,
            this.refreshToolStripMenuItem1});
            this.viewToolStripMenuItem.Name = "viewToolStripMenuItem";
            this.viewToolStripMenuItem.Size = new System.Drawing.Size(44, 20);
            this.viewToolStripMenuItem.Text = "&View";
            // 
            // showNodesToolStripMenuItem
            // 
            this.showNodesToolStripMenuItem.Checked = true;
            this.showNodesToolStripMenuItem.CheckOnClick = true;
            this.showNodesToolStripMenuItem.CheckState = System.Windows.Forms.CheckState.Checked;
            this.showNodesToolStripMenuItem.Name = "showNodesToolStripMenuItem";
            this.showNodesToolStripMenuItem.Size = new System.Drawing.Size(243, 22);
            this.showNodesToolStripMenuItem.Text = "Show Nodes";
            this.showNodesToolStripMenuItem.CheckedChanged += new System.EventHandler(this.showNodesToolStripMenuItem_CheckedChanged);
            // 
            // showEventsToolStripMenuItem
            // 
            this.showEventsToolStripMenuItem.Checked = true;
            this.showEventsToolStripMenuItem.CheckOnClick = true;
            this.showEventsToolStripMenuItem.CheckState = System.Windows.Forms.CheckState.Checked;
            this.showEventsToolStripMenuItem.Name = "showEventsToolStripMenuItem";
            this.showEventsToolStripMenuItem.Size = new System.Drawing.Size(243, 22);
            this.showEventsToolStripMenuItem.Text = "&Show Events";
            this.showEventsToolStripMenuItem.Click += new System.EventHandler(this.showEventsToolStripMenuItem_Click);
            // 
            // toolStripMenuItem5
            // 
            this.toolStripMenuItem5.Name = "toolStripMenuItem5";
            this.toolStripMenuItem5.Size = new System.Drawing.Size(240, 6);
            // 
            // showCommandsOnConnectToolStripMenuItem
            // 
            this.showCommandsOnConnectToolStripMenuItem.CheckOnClick = true;
            this.showCommandsOnConnectToolStripMenuItem.Name = "showCommandsOnConnectToolStripMenuItem";
            this.showCommandsOnConnectToolStripMenuItem.Size = new System.Drawing.Size(243, 22);
            this.showCommandsOnConnectToolStripMenuItem.Text = "Auto Show Console Commands";
            // 
            // hideCommandsOnDisconnectToolStripMenuItem
            // 
            this.hideCommandsOnDisconnectToolStripMenuItem.CheckOnClick = true;
            this.hideCommandsOnDisconnectToolStripMenuItem.Name = "hideCommandsOnDisconnectToolStripMenuItem";
            this.hideCommandsOnDisconnectToolStripMenuItem.Size = new System.Drawing.Size(243, 22);
            this.hideCommandsOnDisconnectToolStripMenuItem.Text = "Auto Hide Console Commands";
            // 
            // toolStripMenuItem11
            // 
            this.toolStripMenuItem11.Name = "toolStripMenuItem11";
            this.toolStripMenuItem11.Size = new System.Drawing.Size(240, 6);
            // 
            // showRelaysToolStripMenuItem
            // 
            this.showRelaysToolStripMenuItem.Name = "showRelaysToolStripMenuItem";
            this.showRelaysToolStripMenuItem.Size = new System.Drawing.Size(243, 22);
            this.showRelaysToolStripMenuItem.Text = "Show &Relays...";
            this.showRelaysToolStripMenuItem.Click += new System.EventHandler(this.showRelaysToolStripMenuItem_Click);
            // 
            // refreshToolStripMenuItem1
            // 
            this.refreshToolStripMenuItem1.Name = "refreshToolStripMenuItem1";
            this.refreshToolStripMenuItem1.ShortcutKeys = System.Windows.Forms.Keys.F5;
            this.refreshToolStripMenuItem1.Size = new System.Drawing.Size(243, 22);
            this.refreshToolStripMenuItem1.Text = "&Refresh";
            this.refreshToolStripMenuItem1.Click += new System.EventHandler(this.refreshToolStripMenuItem1_Click);
            // 
            // debugToolStripMenuItem1
            // 
            this.debugToolStripMenuItem1.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.traceLogToolStripMenuItem,
            this.databaseTraceCountToolStripMenuItem,
            this.othersToolStripMenuItem,
            this.toolStripMenuItem6,
            this.gCCollectToolStripMenuItem,
            this.restartToolStripMenuItem});
            this.debugToolStripMenuItem1.Name = "debugToolStripMenuItem1";
            this.debugToolStripMenuItem1.Size = new System.Drawing.Size(54, 20);
            this.debugToolStripMenuItem1.Text = "&Debug";
            // 
            // traceLogToolStripMenuItem
            // 
            this.traceLogToolStripMenuItem.CheckOnClick = true;
            this.traceLogToolStripMenuItem.Name = "traceLogToolStripMenuItem";
            this.traceLogToolStripMenuItem.Size = new System.Drawing.Size(189, 22);
            this.traceLogToolStripMenuItem.Text = "Trace Log";
            this.traceLogToolStripMenuItem.CheckStateChanged += new System.EventHandler(this.traceLogToolStripMenuItem_CheckStateChanged);
            // 
            // databaseTraceCountToolStripMenuItem
            // 
            this.databaseTraceCountToolStripMenuItem.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.startToolStripMenuItem,
            this.saveRestartToolStripMenuItem,
            this.cancelToolStripMenuItem});
            this.databaseTraceCountToolStripMenuItem.Name = "databaseTraceCountToolStripMenuItem";
            this.databaseTraceCountToolStripMenuItem.Size = new System.Drawing.Size(189, 22);
            this.databaseTraceCountToolStripMenuItem.Text = "Database Trace Count";
            this.databaseTraceCountToolStripMenuItem.DropDownOpening += new System.EventHandler(this.databaseTraceCountToolStripMenuItem_DropDownOpening);
            // 
            // startToolStripMenuItem
            // 
            this.startToolStripMenuItem.Name = "startToolStripMenuItem";
            this.startToolStripMenuItem.Size = new System.Drawing.Size(150, 22);
            this.startToolStripMenuItem.Text = "&Start";
            this.startToolStripMenuItem.Click += new System.EventHandler(this.startToolStripMenuItem_Click);
            // 
            // saveRestartToolStripMenuItem
            // 
            this.saveRestartToolStripMenuItem.Name = "saveRestartToolStripMenuItem";
            this.saveRestartToolStripMenuItem.Size = new System.Drawing.Size(150, 22);
            this.saveRestartToolStripMenuItem.Text = "Save && &Restart";
            this.saveRestartToolStripMenuItem.Click += new System.EventHandler(this.saveRestartToolStripMenuItem_Click);
            // 
            // cancelToolStripMenuItem
            // 
            this.cancelToolStripMenuItem.Name = "cancelToolStripMenuItem";
            this.cancelToolStripMenuItem.Size = new System.Drawing.Size(150, 22);
            this.cancelToolStripMenuItem.Text = "&Cancel";
            this.cancelToolStripMenuItem.Click += new System.EventHandler(this.cancelToolStripMenuItem_Click);
            // 
            // othersToolStripMenuItem
            // 
            this.othersToolStripMenuItem.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.setKillSwitchToolStripMenuItem,
            this.clearKillSwitchToolStripMenuItem,
            this.delayedKillSwitchToolStripMenuItem});
            this.othersToolStripMenuItem.Name = "othersToolStripMenuItem";
            this.othersToolStripMenuItem.Size = new System.Drawing.Size(189, 22);
            this.othersToolStripMenuItem.Text = "Others";
            // 
            // setKillSwitchToolStripMenuItem
            // 
            this.setKillSwitchToolStripMenuItem.Name = "setKillSwitchToolStripMenuItem";
            this.setKillSwitchToolStripMenuItem.Size = new System.Drawing.Size(180, 22);
            this.setKillSwitchToolStripMenuItem.Text = "Set Kill Switch";
            this.setKillSwitchToolStripMenuItem.Click += new System.EventHandler(this.setKillSwitchToolStripMenuItem_Click);
            // 
            // clearKillSwitchToolStripMenuItem
            // 
            this.clearKillSwitchToolStripMenuItem.Name = "clearKillSwitchToolStripMenuItem";
            this.clearKillSwitchToolStripMenuItem.Size = new System.Drawing.Size(180, 22);
            this.clearKillSwitchToolStripMenuItem.Text = "Clear Kill Switch";
            this.clearKillSwitchToolStripMenuItem.Click += new System.EventHandler(this.clearKillSwitchToolStripMenuItem_Click);
            // 
            // delayedKillSwitchToolStripMenuItem
            // 
            this.delayedKillSwitchToolStripMenuItem.Name = "delayedKillSwitchToolStripMenuItem";
            this.delayedKillSwitchToolStripMenuItem.Size = new System.Drawing.Size(180, 22);
            this.delayedKillSwitchToolStripMenuItem.Text = "Delayed Kill Switch";
            this.delayedKillSwitchToolStripMenuItem.Click += new System.EventHandler(this.delayedKillSwitchToolStripMenuItem_Click);
            // 
            // toolStripMenuItem6
            // 
            this.toolStripMenuItem6.Name = "toolStripMenuItem6";
            this.toolStripMenuItem6.Size = new System.Drawing.Size(186, 6);
            // 
            // gCCollectToolStripMenuItem
            // 
            this.gCCollectToolStripMenuItem.Name = "gCCollectToolStripMenuItem";
            this.gCCollectToolStripMenuItem.Size = new System.Drawing.Size(189, 22);
            this.gCCollectToolStripMenuItem.Text = "GC Collect";
            this.gCCollectToolStripMenuItem.Click += new System.EventHandler(this.gCCollectToolStripMenuItem_Click);
            // 
            // restartToolStripMenuItem
            // 
            this.restartToolStripMenuItem.Name = "restartToolStripMenuItem";
            this.restartToolStripMenuItem.Size = new System.Drawing.Size(189, 22);
            this.restartToolStripMenuItem.Text = "Restart";
            this.restartToolStripMenuItem.Click += new System.EventHandler(this.restartToolStripMenuItem_Click);
            // 
            // helpToolStripMenuItem
            // 
            this.helpToolStripMenuItem.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.meshDebugInformationToolStripMenuItem,
            this.testDatabaseConnectionToolStripMenuItem,
            this.testMessageBlastToolStripMenuItem});
            this.helpToolStripMenuItem.Name = "helpToolStripMenuItem";
            this.helpToolStripMenuItem.Size = new System.Drawing.Size(44, 20);
            this.helpToolStripMenuItem.Text = "&Help";
            // 
            // meshDebugInformationToolStripMenuItem
            // 
            this.meshDebugInformationToolStripMenuItem.Name = "meshDebugInformationToolStripMenuItem";
            this.meshDebugInformationToolStripMenuItem.Size = new System.Drawing.Size(216, 22);
            this.meshDebugInformationToolStripMenuItem.Text = "Mesh &Debug Information...";
            this.meshDebugInformationToolStripMenuItem.Click += new System.EventHandler(this.meshDebugInformationToolStripMenuItem_Click);
            // 
            // testDatabaseConnectionToolStripMenuItem
            // 
            this.testDatabaseConnectionToolStripMenuItem.Name = "testDatabaseConnectionToolStripMenuItem";
            this.testDatabaseConnectionToolStripMenuItem.Size = new System.Drawing.Size(216, 22);
            this.testDatabaseConnectionToolStripMenuItem.Text = "Test Database Connection";
            this.testDatabaseConnectionToolStripMenuItem.Click += new System.EventHandler(this.testDatabaseConnectionToolStripMenuItem_Click);
            // 
            // testMessageBlastToolStripMenuItem
            // 
            this.testMessageBlastToolStripMenuItem.Name = "testMessageBlastToolStripMenuItem";
            this.testMessageBlastToolStripMenuItem.Size = new System.Drawing.Size(216, 22);
            this.testMessageBlastToolStripMenuItem.Text = "Test Message Blast";
            this.testMessageBlastToolStripMenuItem.Click += new System.EventHandler(this.testMessageBlastToolStripMenuItem_Click);
            // 
            // panel1
            // 
            this.panel1.BackColor = System.Drawing.Color.FromArgb(((int)(((byte)(197)))), ((int)(((byte)(213)))), ((int)(((byte)(229)))));
            this.panel1.BackgroundImageLayout = System.Windows.Forms.ImageLayout.None;
            this.panel1.Controls.Add(this.panel3);
            this.panel1.Controls.Add(this.pictureBox1);
            this.panel1.Dock = System.Windows.Forms.DockStyle.Top;
            this.panel1.Location = new System.Drawing.Point(0, 24);
            this.panel1.Name = "panel1";
            this.panel1.Size = new System.Drawing.Size(694, 65);
            this.panel1.TabIndex = 4;
            // 
            // panel3
            // 
            this.panel3.BackColor = System.Drawing.Color.DarkGray;
            this.panel3.Controls.Add(this.bytesLabel);
            this.panel3.Controls.Add(this.meshName);
            this.panel3.Dock = System.Windows.Forms.DockStyle.Fill;
            this.panel3.Location = new System.Drawing.Point(159, 0);
            this.panel3.Name = "panel3";
            this.panel3.Size = new System.Drawing.Size(535, 65);
            this.panel3.TabIndex = 5;
            // 
            // bytesLabel
            // 
            this.bytesLabel.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.bytesLabel.Location = new System.Drawing.Point(9, 41);
            this.bytesLabel.Name = "bytesLabel";
            this.bytesLabel.Size = new System.Drawing.Size(514, 13);
            this.bytesLabel.TabIndex = 1;
            this.bytesLabel.Text = "No data exchanged";
            this.bytesLabel.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            // 
            // meshName
            // 
            this.meshName.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.meshName.Font = new System.Drawing.Font("Arial", 20.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.meshName.Location = new System.Drawing.Point(6, 8);
            this.meshName.Name = "meshName";
            this.meshName.Size = new System.Drawing.Size(524, 33);
            this.meshName.TabIndex = 2;
            this.meshName.Text = "Swarm Server";
            // 
            // pictureBox1
            // 
            this.pictureBox1.BackColor = System.Drawing.Color.Black;
            this.pictureBox1.Dock = System.Windows.Forms.DockStyle.Left;
            this.pictureBox1.Image = global::MeshServer.Properties.Resources.logo;
            this.pictureBox1.Location = new System.Drawing.Point(0, 0);
            this.pictureBox1.Name = "pictureBox1";
            this.pictureBox1.Size = new System.Drawing.Size(159, 65);
            this.pictureBox1.SizeMode = System.Windows.Forms.PictureBoxSizeMode.CenterImage;
            this.pictureBox1.TabIndex = 4;
            this.pictureBox1.TabStop = false;
            // 
            // agentsListView
            // 
            this.agentsListView.BorderStyle = System.Windows.Forms.BorderStyle.None;
            this.agentsListView.Columns.AddRange(new System.Windows.Forms.ColumnHeader[] {
            this.columnHeader1,
            this.columnHeader2,
            this.columnHeader5});
            this.agentsListView.ContextMenuStrip = this.agentContextMenuStrip;
            this.agentsListView.Dock = System.Windows.Forms.DockStyle.Fill;
            this.agentsListView.FullRowSelect = true;
            this.agentsListView.GridLines = true;
            this.agentsListView.HideSelection = false;
            this.agentsListView.Location = new System.Drawing.Point(0, 0);
            this.agentsListView.Name = "agentsListView";
            this.agentsListView.Size = new System.Drawing.Size(686, 209);
            this.agentsListView.SmallImageList = this.imageList;
            this.agentsListView.Sorting = System.Windows.Forms.SortOrder.Ascending;
            this.agentsListView.TabIndex = 6;
            this.agentsListView.UseCompatibleStateImageBehavior = false;
            this.agentsListView.View = System.Windows.Forms.View.Details;
            this.agentsListView.ColumnClick += new System.Windows.Forms.ColumnClickEventHandler(this.connectionListView_ColumnClick);
            // 
            // columnHeader1
            // 
            this.columnHeader1.Text = "Address";
            this.columnHeader1.Width = 180;
            // 
            // columnHeader2
            // 
            this.columnHeader2.Text = "Name";
            this.columnHeader2.Width = 190;
            // 
            // columnHeader5
            // 
            this.columnHeader5.Text = "Information";
            this.columnHeader5.Width = 290;
            // 
            // agentContextMenuStrip
            // 
            this.agentContextMenuStrip.ImageScalingSize = new System.Drawing.Size(24, 24);
            this.agentContextMenuStrip.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.showCommandsToolStripMenuItem,
            this.forceDisconnectToolStripMenuItem,
            this.toolStripMenuItem3,
            this.refreshToolStripMenuItem});
            this.agentContextMenuStrip.Name = "agentContextMenuStrip";
            this.agentContextMenuStrip.Size = new System.Drawing.Size(178, 98);
            this.agentContextMenuStrip.Opening += new System.ComponentModel.CancelEventHandler(this.agentContextMenuStrip_Opening);
            // 
            // showCommandsToolStripMenuItem
            // 
            this.showCommandsToolStripMenuItem.Name = "showCommandsToolStripMenuItem";
            this.showCommandsToolStripMenuItem.Size = new System.Drawing.Size(177, 22);
            this.showCommandsToolStripMenuItem.Text = "Show Commands...";
            this.showCommandsToolStripMenuItem.Click += new System.EventHandler(this.showCommandsToolStripMenuItem_Click);
            // 
            // forceDisconnectToolStripMenuItem
            // 
            this.forceDisconnectToolStripMenuItem.Name = "forceDisconnectToolStripMenuItem";
            this.forceDisconnectToolStripMenuItem.Size = new System.Drawing.Size(177, 22);
            this.forceDisconnectToolStripMenuItem.Text = "&Force Disconnect";
            this.forceDisconnectToolStripMenuItem.Click += new System.EventHandler(this.forceDisconnectToolStripMenuItem_Click);
            // 
            // toolStripMenuItem3
            // 
            this.toolStripMenuItem3.Name = "toolStripMenuItem3";
            this.toolStripMenuItem3.Size = new System.Drawing.Size(174, 6);
            // 
            // refreshToolStripMenuItem
            // 
            this.refreshToolStripMenuItem.Name = "refreshToolStripMenuItem";
            this.refreshToolStripMenuItem.Size = new System.Drawing.Size(177, 22);
            this.refreshToolStripMenuItem.Text = "&Refresh";
            this.refreshToolStripMenuItem.Click += new System.EventHandler(this.refreshTimer_Tick);
            // 
            // imageList
            // 
            this.imageList.ImageStream = ((System.Windows.Forms.ImageListStreamer)(resources.GetObject("imageList.ImageStream")));
            this.imageList.TransparentColor = System.Drawing.Color.Transparent;
            this.imageList.Images.SetKeyName(0, "");
            this.imageList.Images.SetKeyName(1, "");
            this.imageList.Images.SetKeyName(2, "");
            this.imageList.Images.SetKeyName(3, "");
            this.imageList.Images.SetKeyName(4, "");
            this.imageList.Images.SetKeyName(5, "");
            this.imageList.Images.SetKeyName(6, "");
            this.imageList.Images.SetKeyName(7, "");
            this.imageList.Images.SetKeyName(8, "");
            this.imageList.Images.SetKeyName(9, "");
            this.imageList.Images.SetKeyName(10, "");
            // 
            // mainSplitContainer
            // 
            this.mainSplitContainer.Dock = System.Windows.Forms.DockStyle.Fill;
            this.mainSplitContainer.FixedPanel = System.Windows.Forms.FixedPanel.Panel2;
            this.mainSplitContainer.Location = new System.Drawing.Point(0, 89);
            this.mainSplitContainer.Name = "mainSplitContainer";
            this.mainSplitContainer.Orientation = System.Windows.Forms.Orientation.Horizontal;
            // 
            // mainSplitContainer.Panel1
            // 
            this.mainSplitContainer.Panel1.Controls.Add(this.mainTabControl);
            // 
            // mainSplitContainer.Panel2
            // 
            this.mainSplitContainer.Panel2.Controls.Add(this.eventListView);
            this.mainSplitContainer.Panel2.Controls.Add(this.panel5);
            this.mainSplitContainer.Size = new System.Drawing.Size(694, 483);
            this.mainSplitContainer.SplitterDistance = 235;
            this.mainSplitContainer.TabIndex = 7;
            // 
            // mainTabControl
            // 
            this.mainTabControl.Controls.Add(this.agentsTabPage);
            this.mainTabControl.Controls.Add(this.consoleTabPage);
            this.mainTabControl.Controls.Add(this.vProTabPage);
            this.mainTabControl.Controls.Add(this.debugConsoleTabPage);
            this.mainTabControl.Dock = System.Windows.Forms.DockStyle.Fill;
            this.mainTabControl.Location = new System.Drawing.Point(0, 0);
            this.mainTabControl.Multiline = true;
            this.mainTabControl.Name = "mainTabControl";
            this.mainTabControl.SelectedIndex = 0;
            this.mainTabControl.Size = new System.Drawing.Size(694, 235);
            this.mainTabControl.TabIndex = 8;
            // 
            // agentsTabPage
            // 
            this.agentsTabPage.Controls.Add(this.agentsListView);
            this.agentsTabPage.ImageIndex = 5;
            this.agentsTabPage.Location = new System.Drawing.Point(4, 22);
            this.agentsTabPage.Name = "agentsTabPage";
            this.agentsTabPage.Size = new System.Drawing.Size(686, 209);
            this.agentsTabPage.TabIndex = 0;
            this.agentsTabPage.Text = "Agents (0)";
            this.agentsTabPage.UseVisualStyleBackColor = true;
            // 
            // consoleTabPage
            // 
            this.consoleTabPage.Controls.Add(this.consolesListView);
            this.consoleTabPage.Location = new System.Drawing.Point(4, 22);
            this.consoleTabPage.Name = "consoleTabPage";
            this.consoleTabPage.Size = new System.Drawing.Size(686, 262);
            this.consoleTabPage.TabIndex = 1;
            this.consoleTabPage.Text = "Consoles (0)";
            this.consoleTabPage.UseVisualStyleBackColor = true;
            // 
            // consolesListView
            // 
            this.consolesListView.BorderStyle = System.Windows.Forms.BorderStyle.None;
            this.consolesListView.Columns.AddRange(new System.Windows.Forms.ColumnHeader[] {
            this.columnHeader3,
            this.columnHeader4,
            this.columnHeader7});
            this.consolesListView.ContextMenuStrip = this.consoleContextMenuStrip;
            this.consolesListView.Dock = System.Windows.Forms.DockStyle.Fill;
            this.consolesListView.FullRowSelect = true;
            this.consolesListView.GridLines = true;
            this.consolesListView.HideSelection = false;
            this.consolesListView.Location = new System.Drawing.Point(0, 0);
            this.consolesListView.Name = "consolesListView";
            this.consolesListView.Size = new System.Drawing.Size(686, 262);
            this.consolesListView.SmallImageList = this.treeImageList;
            this.consolesListView.Sorting = System.Windows.Forms.SortOrder.Ascending;
            this.consolesListView.TabIndex = 7;
            this.consolesListView.UseCompatibleStateImageBehavior = false;
            this.consolesListView.View = System.Windows.Forms.View.Details;
            // 
            // columnHeader3
            // 
            this.columnHeader3.Text = "Address";
            this.columnHeader3.Width = 180;
            // 
            // columnHeader4
            // 
            this.columnHeader4.Text = "Name";
            this.columnHeader4.Width = 190;
            // 
            // columnHeader7
            // 
            this.columnHeader7.Text = "Information";
            this.columnHeader7.Width = 290;
            // 
            // consoleContextMenuStrip
            // 
            this.consoleContextMenuStrip.ImageScalingSize = new System.Drawing.Size(24, 24);
            this.consoleContextMenuStrip.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.showConsoleCommandsToolStripMenuItem,
            this.forceDisconnectToolStripMenuItem1,
            this.toolStripMenuItem9,
            this.refreshToolStripMenuItem2});
            this.consoleContextMenuStrip.Name = "consoleContextMenuStrip";
            this.consoleContextMenuStrip.Size = new System.Drawing.Size(178, 76);
            this.consoleContextMenuStrip.Opening += new System.ComponentModel.CancelEventHandler(this.consoleContextMenuStrip_Opening);
            // 
            // showConsoleCommandsToolStripMenuItem
            // 
            this.showConsoleCommandsToolStripMenuItem.Name = "showConsoleCommandsToolStripMenuItem";
            this.showConsoleCommandsToolStripMenuItem.Size = new System.Drawing.Size(177, 22);
            this.showConsoleCommandsToolStripMenuItem.Text = "Show Commands...";
            this.showConsoleCommandsToolStripMenuItem.Click += new System.EventHandler(this.showConsoleCommandsToolStripMenuItem_Click);
            // 
            // forceDisconnectToolStripMenuItem1
            // 
            this.forceDisconnectToolStripMenuItem1.Name = "forceDisconnectToolStripMenuItem1";
            this.forceDisconnectToolStripMenuItem1.Size = new System.Drawing.Size(177, 22);
            this.forceDisconnectToolStripMenuItem1.Text = "&Force Disconnect";
            this.forceDisconnectToolStripMenuItem1.Click += new System.EventHandler(this.forceDisconnectToolStripMenuItem1_Click);
            // 
            // toolStripMenuItem9
            // 
            this.toolStripMenuItem9.Name = "toolStripMenuItem9";
            this.toolStripMenuItem9.Size = new System.Drawing.Size(174, 6);
            // 
            // refreshToolStripMenuItem2
            // 
            this.refreshToolStripMenuItem2.Name = "refreshToolStripMenuItem2";
            this.refreshToolStripMenuItem2.Size = new System.Drawing.Size(177, 22);
            this.refreshToolStripMenuItem2.Text = "&Refresh";
            this.refreshToolStripMenuItem2.Click += new System.EventHandler(this.refreshToolStripMenuItem1_Click);
            // 
            // treeImageList
            // 
            this.treeImageList.ImageStream = ((System.Windows.Forms.ImageListStreamer)(resources.GetObject("treeImageList.ImageStream")));
            this.treeImageList.TransparentColor = System.Drawing.Color.Transparent;
            this.treeImageList.Images.SetKeyName(0, "Admin-16.bmp");
            // 
            // vProTabPage
            // 
            this.vProTabPage.Controls.Add(this.vProListView);
            this.vProTabPage.ImageIndex = 6;
            this.vProTabPage.Location = new System.Drawing.Point(4, 22);
            this.vProTabPage.Name = "vProTabPage";
            this.vProTabPage.Size = new System.Drawing.Size(686, 262);
            this.vProTabPage.TabIndex = 2;
            this.vProTabPage.Text = "Intel® vPro (0)";
            this.vProTabPage.UseVisualStyleBackColor = true;
            // 
            // vProListView
            // 
            this.vProListView.BorderStyle = System.Windows.Forms.BorderStyle.None;
            this.vProListView.Columns.AddRange(new System.Windows.Forms.ColumnHeader[] {
            this.columnHeader9,
            this.columnHeader10,
            this.columnHeader11});
            this.vProListView.ContextMenuStrip = this.amtContextMenuStrip;
            this.vProListView.Dock = System.Windows.Forms.DockStyle.Fill;
            this.vProListView.FullRowSelect = true;
            this.vProListView.GridLines = true;
            this.vProListView.HideSelection = false;
            this.vProListView.Location = new System.Drawing.Point(0, 0);
            this.vProListView.Name = "vProListView";
            this.vProListView.Size = new System.Drawing.Size(686, 262);
            this.vProListView.SmallImageList = this.imageList;
            this.vProListView.Sorting = System.Windows.Forms.SortOrder.Ascending;
            this.vProListView.TabIndex = 7;
            this.vProListView.UseCompatibleStateImageBehavior = false;
            this.vProListView.View = System.Windows.Forms.View.Details;
            // 
            // columnHeader9
            // 
            this.columnHeader9.Text = "Address";
            this.columnHeader9.Width = 180;
            // 
            // columnHeader10
            // 
            this.columnHeader10.Text = "Name";
            this.columnHeader10.Width = 190;
            // 
            // columnHeader11
            // 
            this.columnHeader11.Text = "Information";
            this.columnHeader11.Width = 290;
            // 
            // amtContextMenuStrip
            // 
            this.amtContextMenuStrip.ImageScalingSize = new System.Drawing.Size(24, 24);
            this.amtContextMenuStrip.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.toolStripMenuItem10,
            this.forceDisconnectToolStripMenuItem2,
            this.disconnectToolStripMenuItem,
            this.debugToolStripMenuItem2,
            this.toolStripMenuItem8,
            this.toolStripMenuItem7});
            this.amtContextMenuStrip.Name = "consoleContextMenuStrip";
            this.amtContextMenuStrip.Size = new System.Drawing.Size(178, 120);
            this.amtContextMenuStrip.Opening += new System.ComponentModel.CancelEventHandler(this.amtContextMenuStrip_Opening);
            // 
            // toolStripMenuItem10
            // 
            this.toolStripMenuItem10.Name = "toolStripMenuItem10";
            this.toolStripMenuItem10.Size = new System.Drawing.Size(177, 22);
            this.toolStripMenuItem10.Text = "Show Commands...";
            this.toolStripMenuItem10.Click += new System.EventHandler(this.toolStripMenuItem10_Click);
            // 
            // forceDisconnectToolStripMenuItem2
            // 
            this.forceDisconnectToolStripMenuItem2.Name = "forceDisconnectToolStripMenuItem2";
            this.forceDisconnectToolStripMenuItem2.Size = new System.Drawing.Size(177, 22);
            this.forceDisconnectToolStripMenuItem2.Text = "&Force Disconnect";
            this.forceDisconnectToolStripMenuItem2.Click += new System.EventHandler(this.forceDisconnectToolStripMenuItem2_Click);
            // 
            // disconnectToolStripMenuItem
            // 
            this.disconnectToolStripMenuItem.Name = "disconnectToolStripMenuItem";
            this.disconnectToolStripMenuItem.Size = new System.Drawing.Size(177, 22);
            this.disconnectToolStripMenuItem.Text = "&Disconnect";
            this.disconnectToolStripMenuItem.Click += new System.EventHandler(this.disconnectToolStripMenuItem_Click);
            // 
            // debugToolStripMenuItem2
            // 
            this.debugToolStripMenuItem2.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.boostPollingSpeedToolStripMenuItem});
            this.debugToolStripMenuItem2.Name = "debugToolStripMenuItem2";
            this.debugToolStripMenuItem2.Size = new System.Drawing.Size(177, 22);
            this.debugToolStripMenuItem2.Text = "D&ebug";
            // 
            // boostPollingSpeedToolStripMenuItem
            // 
            this.boostPollingSpeedToolStripMenuItem.Name = "boostPollingSpeedToolStripMenuItem";
            this.boostPollingSpeedToolStripMenuItem.Size = new System.Drawing.Size(178, 22);
            this.boostPollingSpeedToolStripMenuItem.Text = "&Boost polling speed";
            this.boostPollingSpeedToolStripMenuItem.Click += new System.EventHandler(this.boostPollingSpeedToolStripMenuItem_Click);
            // 
            // toolStripMenuItem8
            // 
            this.toolStripMenuItem8.Name = "toolStripMenuItem8";
            this.toolStripMenuItem8.Size = new System.Drawing.Size(174, 6);
            // 
            // toolStripMenuItem7
            // 
            this.toolStripMenuItem7.Name = "toolStripMenuItem7";
            this.toolStripMenuItem7.Size = new System.Drawing.Size(177, 22);
            this.toolStripMenuItem7.Text = "&Refresh";
            // 
            // debugConsoleTabPage
            // 
            this.debugConsoleTabPage.Controls.Add(this.consoleTextBox);
            this.debugConsoleTabPage.Controls.Add(this.panel2);
            this.debugConsoleTabPage.Location = new System.Drawing.Point(4, 22);
            this.debugConsoleTabPage.Name = "debugConsoleTabPage";
            this.debugConsoleTabPage.Size = new System.Drawing.Size(686, 262);
            this.debugConsoleTabPage.TabIndex = 3;
            this.debugConsoleTabPage.Text = "Debug Console";
            this.debugConsoleTabPage.UseVisualStyleBackColor = true;
            // 
            // consoleTextBox
            // 
            this.consoleTextBox.BackColor = System.Drawing.Color.Black;
            this.consoleTextBox.BorderStyle = System.Windows.Forms.BorderStyle.None;
            this.consoleTextBox.Dock = System.Windows.Forms.DockStyle.Fill;
            this.consoleTextBox.Font = new System.Drawing.Font("Consolas", 8.25F);
            this.consoleTextBox.ForeColor = System.Drawing.Color.Silver;
            this.consoleTextBox.Location = new System.Drawing.Point(0, 0);
            this.consoleTextBox.Multiline = true;
            this.consoleTextBox.Name = "consoleTextBox";
            this.consoleTextBox.ReadOnly = true;
            this.consoleTextBox.Size = new System.Drawing.Size(686, 240);
            this.consoleTextBox.TabIndex = 900;
            this.consoleTextBox.KeyPress += new System.Windows.Forms.KeyPressEventHandler(this.consoleTextBox_KeyPress);
            // 
            // panel2
            // 
            this.panel2.Controls.Add(this.consoleInputComboBox);
            this.panel2.Controls.Add(this.consoleSendButton);
            this.panel2.Controls.Add(this.consoleClearButton);
            this.panel2.Dock = System.Windows.Forms.DockStyle.Bottom;
            this.panel2.Location = new System.Drawing.Point(0, 240);
            this.panel2.Name = "panel2";
            this.panel2.Size = new System.Drawing.Size(686, 22);
            this.panel2.TabIndex = 2;
            // 
            // consoleInputComboBox
            // 
            this.consoleInputComboBox.Dock = System.Windows.Forms.DockStyle.Fill;
            this.consoleInputComboBox.FormattingEnabled = true;
            this.consoleInputComboBox.Location = new System.Drawing.Point(0, 0);
            this.consoleInputComboBox.Name = "consoleInputComboBox";
            this.consoleInputComboBox.Size = new System.Drawing.Size(536, 21);
            this.consoleInputComboBox.TabIndex = 905;
            this.consoleInputComboBox.KeyDown += new System.Windows.Forms.KeyEventHandler(this.consoleInputTextBox_KeyDown);
            this.consoleInputComboBox.KeyPress += new System.Windows.Forms.KeyPressEventHandler(this.consoleInputTextBox_KeyPress);
            this.consoleInputComboBox.KeyUp += new System.Windows.Forms.KeyEventHandler(this.consoleInputTextBox_KeyUp);
            // 
            // consoleSendButton
            // 
            this.consoleSendButton.Dock = System.Windows.Forms.DockStyle.Right;
            this.consoleSendButton.ImeMode = System.Windows.Forms.ImeMode.NoControl;
            this.consoleSendButton.Location = new System.Drawing.Point(536, 0);
            this.consoleSendButton.Name = "consoleSendButton";
            this.consoleSendButton.Size = new System.Drawing.Size(75, 22);
            this.consoleSendButton.TabIndex = 902;
            this.consoleSendButton.Text = "Send";
            this.consoleSendButton.UseVisualStyleBackColor = true;
            this.consoleSendButton.Click += new System.EventHandler(this.consoleSendButton_Click);
            // 
            // consoleClearButton
            // 
            this.consoleClearButton.Dock = System.Windows.Forms.DockStyle.Right;
            this.consoleClearButton.ImeMode = System.Windows.Forms.ImeMode.NoControl;
            this.consoleClearButton.Location = new System.Drawing.Point(611, 0);
            this.consoleClearButton.Name = "consoleClearButton";
            this.consoleClearButton.Size = new System.Drawing.Size(75, 22);
            this.consoleClearButton.TabIndex = 903;
            this.consoleClearButton.Text = "Clear";
            this.consoleClearButton.UseVisualStyleBackColor = true;
            this.consoleClearButton.Click += new System.EventHandler(this.consoleClearButton_Click);
            // 
            // eventListView
            // 
            this.eventListView.Columns.AddRange(new System.Windows.Forms.ColumnHeader[] {
            this.columnHeader6,
            this.columnHeader8});
            this.eventListView.ContextMenuStrip = this.logContextMenuStrip;
            this.eventListView.Dock = System.Windows.Forms.DockStyle.Fill;
            this.eventListView.FullRowSelect = true;
            this.eventListView.GridLines = true;
            this.eventListView.HideSelection = false;
            this.eventListView.Location = new System.Drawing.Point(0, 24);
            this.eventListView.Name = "eventListView";
            this.eventListView.Size = new System.Drawing.Size(694, 220);
            this.eventListView.SmallImageList = this.imageList;
            this.eventListView.TabIndex = 9;
            this.eventListView.UseCompatibleStateImageBehavior = false;
            this.eventListView.View = System.Windows.Forms.View.Details;
            this.eventListView.SelectedIndexChanged += new System.EventHandler(this.eventListView_SelectedIndexChanged);
            // 
            // columnHeader6
            // 
            this.columnHeader6.Text = "Time";
            this.columnHeader6.Width = 160;
            // 
            // columnHeader8
            // 
            this.columnHeader8.Text = "Information";
            this.columnHeader8.Width = 460;
            // 
            // logContextMenuStrip
            // 
            this.logContextMenuStrip.ImageScalingSize = new System.Drawing.Size(24, 24);
            this.logContextMenuStrip.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.copySelectedToolStripMenuItem,
            this.toolStripMenuItem13,
            this.clearToolStripMenuItem});
            this.logContextMenuStrip.Name = "logContextMenuStrip";
            this.logContextMenuStrip.Size = new System.Drawing.Size(103, 54);
            // 
            // copySelectedToolStripMenuItem
            // 
            this.copySelectedToolStripMenuItem.Name = "copySelectedToolStripMenuItem";
            this.copySelectedToolStripMenuItem.Size = new System.Drawing.Size(102, 22);
            this.copySelectedToolStripMenuItem.Text = "&Copy";
            this.copySelectedToolStripMenuItem.Click += new System.EventHandler(this.copySelectedToolStripMenuItem_Click);
            // 
            // toolStripMenuItem13
            // 
            this.toolStripMenuItem13.Name = "toolStripMenuItem13";
            this.toolStripMenuItem13.Size = new System.Drawing.Size(99, 6);
            // 
            // clearToolStripMenuItem
            // 
            this.clearToolStripMenuItem.Name = "clearToolStripMenuItem";
            this.clearToolStripMenuItem.Size = new System.Drawing.Size(102, 22);
            this.clearToolStripMenuItem.Text = "C&lear";
            this.clearToolStripMenuItem.Click += new System.EventHandler(this.clearToolStripMenuItem_Click);
            // 
            // panel5
            // 
            this.panel5.BackColor = System.Drawing.Color.LightGray;
            this.panel5.Controls.Add(this.label2);
            this.panel5.Dock = System.Windows.Forms.DockStyle.Top;
            this.panel5.Location = new System.Drawing.Point(0, 0);
            this.panel5.Name = "panel5";
            this.panel5.Size = new System.Drawing.Size(694, 24);
            this.panel5.TabIndex = 8;
            // 
            // label2
            // 
            this.label2.AutoSize = true;
            this.label2.Location = new System.Drawing.Point(6, 5);
            this.label2.Name = "label2";
            this.label2.Size = new System.Drawing.Size(139, 13);
            this.label2.TabIndex = 0;
            this.label2.Text = "Connection Traffic && Events";
            // 
            // refreshTimer
            // 
            this.refreshTimer.Interval = 2000;
            this.refreshTimer.Tick += new System.EventHandler(this.refreshTimer_Tick);
            // 
            // saveFileDialog
            // 
            this.saveFileDialog.DefaultExt = "txt";
            this.saveFileDialog.FileName = "events.txt";
            this.saveFileDialog.Filter = "Text Files (*.txt)|*.txt";
            this.saveFileDialog.Title = "Save events to file";
            // 
            // meshPolicyOpenFileDialog
            // 
            this.meshPolicyOpenFileDialog.DefaultExt = "MSH";
            this.meshPolicyOpenFileDialog.Filter = "Mesh Policy File (*.msh)|*.msh";
            // 
            // MainForm
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(694, 601);
            this.Controls.Add(this.mainSplitContainer);
            this.Controls.Add(this.panel1);
            this.Controls.Add(this.statusStrip);
            this.Controls.Add(this.menuStrip);
            this.DoubleBuffered = true;
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.MainMenuStrip = this.menuStrip;
            this.Name = "MainForm";
            this.Text = "EMA Swarm Server";
            this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.MainForm_FormClosing);
            this.Load += new System.EventHandler(this.MainForm_Load);
            this.statusStrip.ResumeLayout(false);
            this.statusStrip.PerformLayout();
            this.menuStrip.ResumeLayout(false);
            this.menuStrip.PerformLayout();
            this.panel1.ResumeLayout(false);
            this.panel3.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(this.pictureBox1)).EndInit();
            this.agentContextMenuStrip.ResumeLayout(false);
            this.mainSplitContainer.Panel1.ResumeLayout(false);
            this.mainSplitContainer.Panel2.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(this.mainSplitContainer)).EndInit();
            this.mainSplitContainer.ResumeLayout(false);
            this.mainTabControl.ResumeLayout(false);
            this.agentsTabPage.ResumeLayout(false);
            this.consoleTabPage.ResumeLayout(false);
            this.consoleContextMenuStrip.ResumeLayout(false);
            this.vProTabPage.ResumeLayout(false);
            this.amtContextMenuStrip.ResumeLayout(false);
            this.debugConsoleTabPage.ResumeLayout(false);
            this.debugConsoleTabPage.PerformLayout();
            this.panel2.ResumeLayout(false);
            this.logContextMenuStrip.ResumeLayout(false);
            this.panel5.ResumeLayout(false);
            this.panel5.PerformLayout();
            this.ResumeLayout(false);
            this.PerformLayout();

        }

        #endregion

        private System.Windows.Forms.StatusStrip statusStrip;
        private System.Windows.Forms.MenuStrip menuStrip;
        private System.Windows.Forms.ToolStripMenuItem fileToolStripMenuItem;
        private System.Windows.Forms.Panel panel1;
        private System.Windows.Forms.Panel panel3;
        private System.Windows.Forms.Label meshName;
        private System.Windows.Forms.ListView agentsListView;
        private System.Windows.Forms.ColumnHeader columnHeader1;
        private System.Windows.Forms.ImageList imageList;
        private System.Windows.Forms.ColumnHeader columnHeader2;
        private System.Windows.Forms.ToolStripStatusLabel mainToolStripStatusLabel;
        private System.Windows.Forms.ToolStripMenuItem exitToolStripMenuItem;
        private System.Windows.Forms.SplitContainer mainSplitContainer;
        private System.Windows.Forms.Panel panel5;
        private System.Windows.Forms.Label label2;
        private System.Windows.Forms.ColumnHeader columnHeader5;
        private System.Windows.Forms.ListView eventListView;
        private System.Windows.Forms.ColumnHeader columnHeader6;
        private System.Windows.Forms.ColumnHeader columnHeader8;
        private System.Windows.Forms.ToolStripStatusLabel toolStripStatusLabel1;
        private System.Windows.Forms.ToolStripSeparator toolStripMenuItem1;
        private System.Windows.Forms.ToolStripMenuItem serverStartToolStripMenuItem;
        private System.Windows.Forms.ToolStripSeparator toolStripMenuItem2;
        private System.Windows.Forms.PictureBox pictureBox1;
        private System.Windows.Forms.ToolStripStatusLabel toolStripStatusLabel2;
        private System.Windows.Forms.ToolStripMenuItem serverStopToolStripMenuItem;
        private System.Windows.Forms.Timer refreshTimer;
        private System.Windows.Forms.ToolStripMenuItem certificateHashsToolStripMenuItem;
        private System.Windows.Forms.ContextMenuStrip agentContextMenuStrip;
        private System.Windows.Forms.ToolStripMenuItem forceDisconnectToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem helpToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem meshDebugInformationToolStripMenuItem;
        private System.Windows.Forms.ToolStripSeparator toolStripMenuItem3;
        private System.Windows.Forms.ToolStripMenuItem refreshToolStripMenuItem;
        private System.Windows.Forms.ContextMenuStrip logContextMenuStrip;
        private System.Windows.Forms.ToolStripMenuItem clearToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem viewToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem showEventsToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem testDatabaseConnectionToolStripMenuItem;
        private System.Windows.Forms.Label bytesLabel;
        private System.Windows.Forms.ToolStripSeparator toolStripMenuItem5;
        private System.Windows.Forms.ToolStripMenuItem showRelaysToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem testMessageBlastToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem debugToolStripMenuItem1;
        private System.Windows.Forms.ToolStripMenuItem refreshToolStripMenuItem1;
        private System.Windows.Forms.ToolStripMenuItem showCommandsToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem showNodesToolStripMenuItem;
        private System.Windows.Forms.ToolStripSeparator toolStripMenuItem6;
        private System.Windows.Forms.ToolStripMenuItem gCCollectToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem othersToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem delayedKillSwitchToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem setKillSwitchToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem clearKillSwitchToolStripMenuItem;
        private System.Windows.Forms.TabControl mainTabControl;
        private System.Windows.Forms.TabPage agentsTabPage;
        private System.Windows.Forms.TabPage consoleTabPage;
        private System.Windows.Forms.TabPage vProTabPage;
        private System.Windows.Forms.ListView consolesListView;
        private System.Windows.Forms.ColumnHeader columnHeader3;
        private System.Windows.Forms.ColumnHeader columnHeader4;
        private System.Windows.Forms.ColumnHeader columnHeader7;
        private System.Windows.Forms.ListView vProListView;
        private System.Windows.Forms.ColumnHeader columnHeader9;
        private System.Windows.Forms.ColumnHeader columnHeader10;
        private System.Windows.Forms.ColumnHeader columnHeader11;
        private System.Windows.Forms.ImageList treeImageList;
        private System.Windows.Forms.ContextMenuStrip consoleContextMenuStrip;
        private System.Windows.Forms.ToolStripMenuItem refreshToolStripMenuItem2;
        private System.Windows.Forms.ContextMenuStrip amtContextMenuStrip;
        private System.Windows.Forms.ToolStripMenuItem toolStripMenuItem7;
        private System.Windows.Forms.ToolStripMenuItem showConsoleCommandsToolStripMenuItem;
        private System.Windows.Forms.ToolStripSeparator toolStripMenuItem9;
        private System.Windows.Forms.ToolStripMenuItem forceDisconnectToolStripMenuItem1;
        private System.Windows.Forms.ToolStripMenuItem forceDisconnectToolStripMenuItem2;
        private System.Windows.Forms.ToolStripSeparator toolStripMenuItem8;
        private System.Windows.Forms.ToolStripMenuItem toolStripMenuItem10;
        private System.Windows.Forms.ToolStripMenuItem disconnectToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem showCommandsOnConnectToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem hideCommandsOnDisconnectToolStripMenuItem;
        private System.Windows.Forms.ToolStripSeparator toolStripMenuItem11;
        private System.Windows.Forms.ToolStripMenuItem traceLogToolStripMenuItem;
        private System.Windows.Forms.TabPage debugConsoleTabPage;
        private System.Windows.Forms.Panel panel2;
        private System.Windows.Forms.Button consoleSendButton;
        private System.Windows.Forms.Button consoleClearButton;
        private System.Windows.Forms.TextBox consoleTextBox;
        private System.Windows.Forms.ComboBox consoleInputComboBox;
        private System.Windows.Forms.ToolStripMenuItem restartToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem copySelectedToolStripMenuItem;
        private System.Windows.Forms.ToolStripSeparator toolStripMenuItem13;
        private System.Windows.Forms.ToolStripMenuItem saveEventsToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem clearEventsToolStripMenuItem;
        private System.Windows.Forms.ToolStripSeparator toolStripMenuItem14;
        private System.Windows.Forms.SaveFileDialog saveFileDialog;
        private System.Windows.Forms.ToolStripMenuItem databaseTraceCountToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem startToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem saveRestartToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem cancelToolStripMenuItem;
        private System.Windows.Forms.OpenFileDialog meshPolicyOpenFileDialog;
        private System.Windows.Forms.ToolStripMenuItem debugToolStripMenuItem2;
        private System.Windows.Forms.ToolStripMenuItem boostPollingSpeedToolStripMenuItem;
    }
}
