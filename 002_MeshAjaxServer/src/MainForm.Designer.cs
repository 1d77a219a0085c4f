namespace MeshAjaxServer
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
            this.menuStrip = new System.Windows.Forms.MenuStrip();
            this.fileToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.serverStartToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.serverStopToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.toolStripMenuItem1 = new System.Windows.Forms.ToolStripSeparator();
            this.saveEventsToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.clearEventsToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.toolStripMenuItem2 = new System.Windows.Forms.ToolStripSeparator();
            this.restartToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.exitToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.debugToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.showHttpCallsToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.expireAllSessionsToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.toolStripMenuItem3 = new System.Windows.Forms.ToolStripSeparator();
            this.traceLogToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.meshDebugInformationToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.testDatabaseToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.headerPanel = new System.Windows.Forms.Panel();
            this.pictureBox = new System.Windows.Forms.PictureBox();
            this.serverNameLabel = new System.Windows.Forms.Label();
            this.trafficLabel = new System.Windows.Forms.Label();
            this.tabControl = new System.Windows.Forms.TabControl();
            this.eventsTabPage = new System.Windows.Forms.TabPage();
            this.eventListView = new System.Windows.Forms.ListView();
            this.timeColumnHeader = new System.Windows.Forms.ColumnHeader();
            this.typeColumnHeader = new System.Windows.Forms.ColumnHeader();
            this.eventColumnHeader = new System.Windows.Forms.ColumnHeader();
            this.logContextMenuStrip = new System.Windows.Forms.ContextMenuStrip(this.components);
            this.copyToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.clearToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.sessionsTabPage = new System.Windows.Forms.TabPage();
            this.sessionsListView = new System.Windows.Forms.ListView();
            this.sessionTypeColumnHeader = new System.Windows.Forms.ColumnHeader();
            this.sessionUserColumnHeader = new System.Windows.Forms.ColumnHeader();
            this.sessionInfoColumnHeader = new System.Windows.Forms.ColumnHeader();
            this.sessionTimeColumnHeader = new System.Windows.Forms.ColumnHeader();
            this.sessionContextMenuStrip = new System.Windows.Forms.ContextMenuStrip(this.components);
            this.showCommandsToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.refreshSessionsToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.consoleTabPage = new System.Windows.Forms.TabPage();
            this.consoleTextBox = new System.Windows.Forms.TextBox();
            this.consolePanel = new System.Windows.Forms.Panel();
            this.consoleInputComboBox = new System.Windows.Forms.ComboBox();
            this.consoleSendButton = new System.Windows.Forms.Button();
            this.consoleClearButton = new System.Windows.Forms.Button();
            this.statusStrip = new System.Windows.Forms.StatusStrip();
            this.mainToolStripStatusLabel = new System.Windows.Forms.ToolStripStatusLabel();
            this.certificateToolStripStatusLabel = new System.Windows.Forms.ToolStripStatusLabel();
            this.refreshTimer = new System.Windows.Forms.Timer(this.components);
            this.saveFileDialog = new System.Windows.Forms.SaveFileDialog();
            this.menuStrip.SuspendLayout();
            this.headerPanel.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.pictureBox)).BeginInit();
            this.tabControl.SuspendLayout();
            this.eventsTabPage.SuspendLayout();
            this.logContextMenuStrip.SuspendLayout();
            this.sessionsTabPage.SuspendLayout();
            this.sessionContextMenuStrip.SuspendLayout();
            this.consoleTabPage.SuspendLayout();
            this.consolePanel.SuspendLayout();
            this.statusStrip.SuspendLayout();
            this.SuspendLayout();
            // 
            // menuStrip
            // 
            this.menuStrip.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.fileToolStripMenuItem,
            this.debugToolStripMenuItem});
            this.menuStrip.Location = new System.Drawing.Point(0, 0);
            this.menuStrip.Name = "menuStrip";
            this.menuStrip.Size = new System.Drawing.Size(648, 24);
            this.menuStrip.TabIndex = 0;
            this.menuStrip.Text = "menuStrip";
            // 
            // fileToolStripMenuItem
            // 
            this.fileToolStripMenuItem.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.serverStartToolStripMenuItem,
            this.serverStopToolStripMenuItem,
            this.toolStripMenuItem1,
            this.saveEventsToolStripMenuItem,
            this.clearEventsToolStripMenuItem,
            this.toolStripMenuItem2,
            this.restartToolStripMenuItem,
            this.exitToolStripMenuItem});
            this.fileToolStripMenuItem.Name = "fileToolStripMenuItem";
            this.fileToolStripMenuItem.Size = new System.Drawing.Size(37, 20);
            this.fileToolStripMenuItem.Text = "&File";
            this.fileToolStripMenuItem.DropDownOpening += new System.EventHandler(this.fileToolStripMenuItem_DropDownOpening);
            // 
            // serverStartToolStripMenuItem
            // 
            this.serverStartToolStripMenuItem.Name = "serverStartToolStripMenuItem";
            this.serverStartToolStripMenuItem.Size = new System.Drawing.Size(160, 22);
            this.serverStartToolStripMenuItem.Text = "Server &Start";
            this.serverStartToolStripMenuItem.Click += new System.EventHandler(this.serverStartToolStripMenuItem_Click);
            // 
            // serverStopToolStripMenuItem
            // 
            this.serverStopToolStripMenuItem.Name = "serverStopToolStripMenuItem";
            this.serverStopToolStripMenuItem.Size = new System.Drawing.Size(160, 22);
            this.serverStopToolStripMenuItem.Text = "Server S&top";
            this.serverStopToolStripMenuItem.Click += new System.EventHandler(this.serverStopToolStripMenuItem_Click);
            // 
            // toolStripMenuItem1
            // 
            this.toolStripMenuItem1.Name = "toolStripMenuItem1";
            this.toolStripMenuItem1.Size = new System.Drawing.Size(157, 6);
            // 
            // saveEventsToolStripMenuItem
            // 
            this.saveEventsToolStripMenuItem.Name = "saveEventsToolStripMenuItem";
            this.saveEventsToolStripMenuItem.Size = new System.Drawing.Size(160, 22);
            this.saveEventsToolStripMenuItem.Text = "Sa&ve Events...";
            this.saveEventsToolStripMenuItem.Click += new System.EventHandler(this.saveEventsToolStripMenuItem_Click);
            // 
            // clearEventsToolStripMenuItem
            // 
            this.clearEventsToolStripMenuItem.Name = "clearEventsToolStripMenuItem";
            this.clearEventsToolStripMenuItem.Size = new System.Drawing.Size(160, 22);
            this.clearEventsToolStripMenuItem.Text = "&Clear Events";
            this.clearEventsToolStripMenuItem.Click += new System.EventHandler(this.clearEventsToolStripMenuItem_Click);
            // 
            // toolStripMenuItem2
            // 
            this.toolStripMenuItem2.Name = "toolStripMenuItem2";
            this.toolStripMenuItem2.Size = new System.Drawing.Size(157, 6);
            // 
            // restartToolStripMenuItem
            // 
            this.restartToolStripMenuItem.Name = "restartToolStripMenuItem";
            this.restartToolStripMenuItem.Size = new System.Drawing.Size(160, 22);
            this.restartToolStripMenuItem.Text = "&Restart";
            this.restartToolStripMenuItem.Click += new System.EventHandler(this.restartToolStripMenuItem_Click);
            // 
            // exitToolStripMenuItem
            // 
            this.exitToolStripMenuItem.Name = "exitToolStripMenuItem";
            this.exitToolStripMenuItem.Size = new System.Drawing.Size(160, 22);
            this.exitToolStripMenuItem.Text = "E&xit";
            this.exitToolStripMenuItem.Click += new System.EventHandler(this.exitToolStripMenuItem_Click);
            // 
            // debugToolStripMenuItem
            // 
            this.debugToolStripMenuItem.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.showHttpCallsToolStripMenuItem,
            this.expireAllSessionsToolStripMenuItem,
            this.toolStripMenuItem3,
            this.traceLogToolStripMenuItem,
            this.meshDebugInformationToolStripMenuItem,
            this.testDatabaseToolStripMenuItem});
            this.debugToolStripMenuItem.Name = "debugToolStripMenuItem";
            this.debugToolStripMenuItem.Size = new System.Drawing.Size(54, 20);
            this.debugToolStripMenuItem.Text = "&Debug";
            // 
            // showHttpCallsToolStripMenuItem
            // 
            this.showHttpCallsToolStripMenuItem.CheckOnClick = true;
            this.showHttpCallsToolStripMenuItem.Name = "showHttpCallsToolStripMenuItem";
            this.showHttpCallsToolStripMenuItem.Size = new System.Drawing.Size(200, 22);
            this.showHttpCallsToolStripMenuItem.Text = "Show Each &HTTP Call";
            this.showHttpCallsToolStripMenuItem.CheckedChanged += new System.EventHandler(this.showHttpCallsToolStripMenuItem_CheckedChanged);
            // 
            // expireAllSessionsToolStripMenuItem
            // 
            this.expireAllSessionsToolStripMenuItem.Name = "expireAllSessionsToolStripMenuItem";
            this.expireAllSessionsToolStripMenuItem.Size = new System.Drawing.Size(200, 22);
            this.expireAllSessionsToolStripMenuItem.Text = "&Expire All Sessions";
            this.expireAllSessionsToolStripMenuItem.Click += new System.EventHandler(this.expireAllSessionsToolStripMenuItem_Click);
            // 
            // toolStripMenuItem3
            // 
            this.toolStripMenuItem3.Name = "toolStripMenuItem3";
            this.toolStripMenuItem3.Size = new System.Drawing.Size(197, 6);
            // 
            // traceLogToolStripMenuItem
            // 
            this.traceLogToolStripMenuItem.CheckOnClick = true;
            this.traceLogToolStripMenuItem.Name = "traceLogToolStripMenuItem";
            this.traceLogToolStripMenuItem.Size = new System.Drawing.Size(200, 22);
            this.traceLogToolStripMenuItem.Text = "&Trace Log";
            this.traceLogToolStripMenuItem.CheckStateChanged += new System.EventHandler(this.traceLogToolStripMenuItem_CheckStateChanged);
            // 
            // meshDebugInformationToolStripMenuItem
            // 
            this.meshDebugInformationToolStripMenuItem.Name = "meshDebugInformationToolStripMenuItem";
            this.meshDebugInformationToolStripMenuItem.Size = new System.Drawing.Size(200, 22);
            this.meshDebugInformationToolStripMenuItem.Text = "Debug &Information...";
            this.meshDebugInformationToolStripMenuItem.Click += new System.EventHandler(this.meshDebugInformationToolStripMenuItem_Click);
            // 
            // testDatabaseToolStripMenuItem
            // 
            this.testDatabaseToolStripMenuItem.Name = "testDatabaseToolStripMenuItem";
            this.testDatabaseToolStripMenuItem.Size = new System.Drawing.Size(200, 22);
            this.testDatabaseToolStripMenuItem.Text = "Test &Database";
            this.testDatabaseToolStripMenuItem.Click += new System.EventHandler(this.testDatabaseToolStripMenuItem_Click);
            // 
            // headerPanel
            // 
            this.headerPanel.BackColor = System.Drawing.Color.White;
            this.headerPanel.Controls.Add(this.trafficLabel);
            this.headerPanel.Controls.Add(this.serverNameLabel);
            this.headerPanel.Controls.Add(this.pictureBox);
            this.headerPanel.Dock = System.Windows.Forms.DockStyle.Top;
            this.headerPanel.Location = new System.Drawing.Point(0, 24);
            this.headerPanel.Name = "headerPanel";
            this.headerPanel.Size = new System.Drawing.Size(648, 72);
            this.headerPanel.TabIndex = 1;
            // 
            // pictureBox
            // 
            this.pictureBox.Image = global::MeshAjaxServer.Properties.Resources.logo;
            this.pictureBox.Location = new System.Drawing.Point(4, 4);
            this.pictureBox.Name = "pictureBox";
            this.pictureBox.Size = new System.Drawing.Size(64, 64);
            this.pictureBox.TabIndex = 0;
            this.pictureBox.TabStop = false;
            // 
            // serverNameLabel
            // 
            this.serverNameLabel.AutoSize = true;
            this.serverNameLabel.Font = new System.Drawing.Font("Microsoft Sans Serif", 14F, System.Drawing.FontStyle.Bold);
            this.serverNameLabel.Location = new System.Drawing.Point(76, 12);
            this.serverNameLabel.Name = "serverNameLabel";
            this.serverNameLabel.Size = new System.Drawing.Size(120, 24);
            this.serverNameLabel.TabIndex = 1;
            this.serverNameLabel.Text = "AJAX Server";
            // 
            // trafficLabel
            // 
            this.trafficLabel.AutoSize = true;
            this.trafficLabel.Location = new System.Drawing.Point(78, 44);
            this.trafficLabel.Name = "trafficLabel";
            this.trafficLabel.Size = new System.Drawing.Size(0, 13);
            this.trafficLabel.TabIndex = 2;
            // 
            // tabControl
            // 
            this.tabControl.Controls.Add(this.eventsTabPage);
            this.tabControl.Controls.Add(this.sessionsTabPage);
            this.tabControl.Controls.Add(this.consoleTabPage);
            this.tabControl.Dock = System.Windows.Forms.DockStyle.Fill;
            this.tabControl.Location = new System.Drawing.Point(0, 96);
            this.tabControl.Name = "tabControl";
            this.tabControl.SelectedIndex = 0;
            this.tabControl.Size = new System.Drawing.Size(648, 362);
            this.tabControl.TabIndex = 2;
            // 
            // eventsTabPage
            // 
            this.eventsTabPage.Controls.Add(this.eventListView);
            this.eventsTabPage.Location = new System.Drawing.Point(4, 22);
            this.eventsTabPage.Name = "eventsTabPage";
            this.eventsTabPage.Size = new System.Drawing.Size(640, 336);
            this.eventsTabPage.TabIndex = 0;
            this.eventsTabPage.Text = "Events";
            this.eventsTabPage.UseVisualStyleBackColor = true;
            // 
            // eventListView
            // 
            this.eventListView.Columns.AddRange(new System.Windows.Forms.ColumnHeader[] {
            this.timeColumnHeader,
            this.typeColumnHeader,
            this.eventColumnHeader});
            this.eventListView.ContextMenuStrip = this.logContextMenuStrip;
            this.eventListView.Dock = System.Windows.Forms.DockStyle.Fill;
            this.eventListView.FullRowSelect = true;
            this.eventListView.HeaderStyle = System.Windows.Forms.ColumnHeaderStyle.Nonclickable;
            this.eventListView.Location = new System.Drawing.Point(0, 0);
            this.eventListView.Name = "eventListView";
            this.eventListView.Size = new System.Drawing.Size(640, 336);
            this.eventListView.TabIndex = 0;
            this.eventListView.UseCompatibleStateImageBehavior = false;
            this.eventListView.View = System.Windows.Forms.View.Details;
            // 
            // timeColumnHeader
            // 
            this.timeColumnHeader.Text = "Time";
            this.timeColumnHeader.Width = 130;
            // 
            // typeColumnHeader
            // 
            this.typeColumnHeader.Text = "Type";
            this.typeColumnHeader.Width = 80;
            // 
            // eventColumnHeader
            // 
            this.eventColumnHeader.Text = "Information";
            this.eventColumnHeader.Width = 410;
            // 
            // logContextMenuStrip
            // 
            this.logContextMenuStrip.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.copyToolStripMenuItem,
            this.clearToolStripMenuItem});
            this.logContextMenuStrip.Name = "logContextMenuStrip";
            this.logContextMenuStrip.Size = new System.Drawing.Size(103, 48);
            // 
            // copyToolStripMenuItem
            // 
            this.copyToolStripMenuItem.Name = "copyToolStripMenuItem";
            this.copyToolStripMenuItem.Size = new System.Drawing.Size(102, 22);
            this.copyToolStripMenuItem.Text = "&Copy";
            this.copyToolStripMenuItem.Click += new System.EventHandler(this.copyToolStripMenuItem_Click);
            // 
            // clearToolStripMenuItem
            // 
            this.clearToolStripMenuItem.Name = "clearToolStripMenuItem";
            this.clearToolStripMenuItem.Size = new System.Drawing.Size(102, 22);
            this.clearToolStripMenuItem.Text = "C&lear";
            this.clearToolStripMenuItem.Click += new System.EventHandler(this.clearEventsToolStripMenuItem_Click);
            // 
            // sessionsTabPage
            // 
            this.sessionsTabPage.Controls.Add(this.sessionsListView);
            this.sessionsTabPage.Location = new System.Drawing.Point(4, 22);
            this.sessionsTabPage.Name = "sessionsTabPage";
            this.sessionsTabPage.Size = new System.Drawing.Size(640, 336);
            this.sessionsTabPage.TabIndex = 1;
            this.sessionsTabPage.Text = "Sessions";
            this.sessionsTabPage.UseVisualStyleBackColor = true;
            // 
            // sessionsListView
            // 
            this.sessionsListView.Columns.AddRange(new System.Windows.Forms.ColumnHeader[] {
            this.sessionTypeColumnHeader,
            this.sessionUserColumnHeader,
            this.sessionInfoColumnHeader,
            this.sessionTimeColumnHeader});
            this.sessionsListView.ContextMenuStrip = this.sessionContextMenuStrip;
            this.sessionsListView.Dock = System.Windows.Forms.DockStyle.Fill;
            this.sessionsListView.FullRowSelect = true;
            this.sessionsListView.Location = new System.Drawing.Point(0, 0);
            this.sessionsListView.Name = "sessionsListView";
            this.sessionsListView.Size = new System.Drawing.Size(640, 336);
            this.sessionsListView.TabIndex = 0;
            this.sessionsListView.UseCompatibleStateImageBehavior = false;
            this.sessionsListView.View = System.Windows.Forms.View.Details;
            this.sessionsListView.DoubleClick += new System.EventHandler(this.showCommandsToolStripMenuItem_Click);
            // 
            // sessionTypeColumnHeader
            // 
            this.sessionTypeColumnHeader.Text = "Type";
            this.sessionTypeColumnHeader.Width = 80;
            // 
            // sessionUserColumnHeader
            // 
            this.sessionUserColumnHeader.Text = "User";
            this.sessionUserColumnHeader.Width = 120;
            // 
            // sessionInfoColumnHeader
            // 
            this.sessionInfoColumnHeader.Text = "Information";
            this.sessionInfoColumnHeader.Width = 290;
            // 
            // sessionTimeColumnHeader
            // 
            this.sessionTimeColumnHeader.Text = "Since";
            this.sessionTimeColumnHeader.Width = 130;
            // 
            // sessionContextMenuStrip
            // 
            this.sessionContextMenuStrip.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.showCommandsToolStripMenuItem,
            this.refreshSessionsToolStripMenuItem});
            this.sessionContextMenuStrip.Name = "sessionContextMenuStrip";
            this.sessionContextMenuStrip.Size = new System.Drawing.Size(160, 48);
            // 
            // showCommandsToolStripMenuItem
            // 
            this.showCommandsToolStripMenuItem.Name = "showCommandsToolStripMenuItem";
            this.showCommandsToolStripMenuItem.Size = new System.Drawing.Size(159, 22);
            this.showCommandsToolStripMenuItem.Text = "Show &Commands...";
            this.showCommandsToolStripMenuItem.Click += new System.EventHandler(this.showCommandsToolStripMenuItem_Click);
            // 
            // refreshSessionsToolStripMenuItem
            // 
            this.refreshSessionsToolStripMenuItem.Name = "refreshSessionsToolStripMenuItem";
            this.refreshSessionsToolStripMenuItem.Size = new System.Drawing.Size(159, 22);
            this.refreshSessionsToolStripMenuItem.Text = "&Refresh";
            this.refreshSessionsToolStripMenuItem.Click += new System.EventHandler(this.refreshSessionsToolStripMenuItem_Click);
            // 
            // consoleTabPage
            // 
            this.consoleTabPage.Controls.Add(this.consoleTextBox);
            this.consoleTabPage.Controls.Add(this.consolePanel);
            this.consoleTabPage.Location = new System.Drawing.Point(4, 22);
            this.consoleTabPage.Name = "consoleTabPage";
            this.consoleTabPage.Size = new System.Drawing.Size(640, 336);
            this.consoleTabPage.TabIndex = 2;
            this.consoleTabPage.Text = "Console";
            this.consoleTabPage.UseVisualStyleBackColor = true;
            // 
            // consoleTextBox
            // 
            this.consoleTextBox.BackColor = System.Drawing.Color.Black;
            this.consoleTextBox.Dock = System.Windows.Forms.DockStyle.Fill;
            this.consoleTextBox.Font = new System.Drawing.Font("Courier New", 8.25F);
            this.consoleTextBox.ForeColor = System.Drawing.Color.LightGray;
            this.consoleTextBox.Location = new System.Drawing.Point(0, 0);
            this.consoleTextBox.Multiline = true;
            this.consoleTextBox.Name = "consoleTextBox";
            this.consoleTextBox.ReadOnly = true;
            this.consoleTextBox.ScrollBars = System.Windows.Forms.ScrollBars.Vertical;
            this.consoleTextBox.Size = new System.Drawing.Size(640, 308);
            this.consoleTextBox.TabIndex = 0;
            // 
            // consolePanel
            // 
            this.consolePanel.Controls.Add(this.consoleInputComboBox);
            this.consolePanel.Controls.Add(this.consoleSendButton);
            this.consolePanel.Controls.Add(this.consoleClearButton);
            this.consolePanel.Dock = System.Windows.Forms.DockStyle.Bottom;
            this.consolePanel.Location = new System.Drawing.Point(0, 308);
            this.consolePanel.Name = "consolePanel";
            this.consolePanel.Size = new System.Drawing.Size(640, 28);
            this.consolePanel.TabIndex = 1;
            // 
            // consoleInputComboBox
            // 
            this.consoleInputComboBox.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.consoleInputComboBox.Location = new System.Drawing.Point(3, 3);
            this.consoleInputComboBox.Name = "consoleInputComboBox";
            this.consoleInputComboBox.Size = new System.Drawing.Size(472, 21);
            this.consoleInputComboBox.TabIndex = 0;
            this.consoleInputComboBox.KeyPress += new System.Windows.Forms.KeyPressEventHandler(this.consoleInputComboBox_KeyPress);
            // 
            // consoleSendButton
            // 
            this.consoleSendButton.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.consoleSendButton.Location = new System.Drawing.Point(481, 2);
            this.consoleSendButton.Name = "consoleSendButton";
            this.consoleSendButton.Size = new System.Drawing.Size(75, 23);
            this.consoleSendButton.TabIndex = 1;
            this.consoleSendButton.Text = "Send";
            this.consoleSendButton.UseVisualStyleBackColor = true;
            this.consoleSendButton.Click += new System.EventHandler(this.consoleSendButton_Click);
            // 
            // consoleClearButton
            // 
            this.consoleClearButton.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.consoleClearButton.Location = new System.Drawing.Point(562, 2);
            this.consoleClearButton.Name = "consoleClearButton";
            this.consoleClearButton.Size = new System.Drawing.Size(75, 23);
            this.consoleClearButton.TabIndex = 2;
            this.consoleClearButton.Text = "Clear";
            this.consoleClearButton.UseVisualStyleBackColor = true;
            this.consoleClearButton.Click += new System.EventHandler(this.consoleClearButton_Click);
            // 
            // statusStrip
            // 
            this.statusStrip.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.mainToolStripStatusLabel,
            this.certificateToolStripStatusLabel});
            this.statusStrip.Location = new System.Drawing.Point(0, 458);
            this.statusStrip.Name = "statusStrip";
            this.statusStrip.Size = new System.Drawing.Size(648, 22);
            this.statusStrip.TabIndex = 3;
            this.statusStrip.Text = "statusStrip";
            // 
            // mainToolStripStatusLabel
            // 
            this.mainToolStripStatusLabel.Name = "mainToolStripStatusLabel";
            this.mainToolStripStatusLabel.Size = new System.Drawing.Size(480, 17);
            this.mainToolStripStatusLabel.Spring = true;
            this.mainToolStripStatusLabel.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            // 
            // certificateToolStripStatusLabel
            // 
            this.certificateToolStripStatusLabel.Image = global::MeshAjaxServer.Properties.Resources.Padlock2;
            this.certificateToolStripStatusLabel.Name = "certificateToolStripStatusLabel";
            this.certificateToolStripStatusLabel.Size = new System.Drawing.Size(153, 17);
            // 
            // refreshTimer
            // 
            this.refreshTimer.Interval = 1000;
            this.refreshTimer.Tick += new System.EventHandler(this.refreshTimer_Tick);
            // 
            // saveFileDialog
            // 
            this.saveFileDialog.DefaultExt = "txt";
            this.saveFileDialog.Filter = "Text files (*.txt)|*.txt|All files (*.*)|*.*";
            this.saveFileDialog.Title = "Save Events";
            // 
            // MainForm
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(648, 480);
            this.Controls.Add(this.tabControl);
            this.Controls.Add(this.headerPanel);
            this.Controls.Add(this.statusStrip);
            this.Controls.Add(this.menuStrip);
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.MainMenuStrip = this.menuStrip;
            this.Name = "MainForm";
            this.Text = "EMA AJAX Server";
            this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.MainForm_FormClosing);
            this.Load += new System.EventHandler(this.MainForm_Load);
            this.menuStrip.ResumeLayout(false);
            this.menuStrip.PerformLayout();
            this.headerPanel.ResumeLayout(false);
            this.headerPanel.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this.pictureBox)).EndInit();
            this.tabControl.ResumeLayout(false);
            this.eventsTabPage.ResumeLayout(false);
            this.logContextMenuStrip.ResumeLayout(false);
            this.sessionsTabPage.ResumeLayout(false);
            this.sessionContextMenuStrip.ResumeLayout(false);
            this.consoleTabPage.ResumeLayout(false);
            this.consoleTabPage.PerformLayout();
            this.consolePanel.ResumeLayout(false);
            this.statusStrip.ResumeLayout(false);
            this.statusStrip.PerformLayout();
            this.ResumeLayout(false);
            this.PerformLayout();

        }

        #endregion

        private System.Windows.Forms.MenuStrip menuStrip;
        private System.Windows.Forms.ToolStripMenuItem fileToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem serverStartToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem serverStopToolStripMenuItem;
        private System.Windows.Forms.ToolStripSeparator toolStripMenuItem1;
        private System.Windows.Forms.ToolStripMenuItem saveEventsToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem clearEventsToolStripMenuItem;
        private System.Windows.Forms.ToolStripSeparator toolStripMenuItem2;
        private System.Windows.Forms.ToolStripMenuItem restartToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem exitToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem debugToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem showHttpCallsToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem expireAllSessionsToolStripMenuItem;
        private System.Windows.Forms.ToolStripSeparator toolStripMenuItem3;
        private System.Windows.Forms.ToolStripMenuItem traceLogToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem meshDebugInformationToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem testDatabaseToolStripMenuItem;
        private System.Windows.Forms.Panel headerPanel;
        private System.Windows.Forms.PictureBox pictureBox;
        private System.Windows.Forms.Label serverNameLabel;
        private System.Windows.Forms.Label trafficLabel;
        private System.Windows.Forms.TabControl tabControl;
        private System.Windows.Forms.TabPage eventsTabPage;
        private System.Windows.Forms.ListView eventListView;
        private System.Windows.Forms.ColumnHeader timeColumnHeader;
        private System.Windows.Forms.ColumnHeader typeColumnHeader;
        private System.Windows.Forms.ColumnHeader eventColumnHeader;
        private System.Windows.Forms.ContextMenuStrip logContextMenuStrip;
        private System.Windows.Forms.ToolStripMenuItem copyToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem clearToolStripMenuItem;
        private System.Windows.Forms.TabPage sessionsTabPage;
        private System.Windows.Forms.ListView sessionsListView;
        private System.Windows.Forms.ColumnHeader sessionTypeColumnHeader;
        private System.Windows.Forms.ColumnHeader sessionUserColumnHeader;
        private System.Windows.Forms.ColumnHeader sessionInfoColumnHeader;
        private System.Windows.Forms.ColumnHeader sessionTimeColumnHeader;
        private System.Windows.Forms.ContextMenuStrip sessionContextMenuStrip;
        private System.Windows.Forms.ToolStripMenuItem showCommandsToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem refreshSessionsToolStripMenuItem;
        private System.Windows.Forms.TabPage consoleTabPage;
        private System.Windows.Forms.TextBox consoleTextBox;
        private System.Windows.Forms.Panel consolePanel;
        private System.Windows.Forms.ComboBox consoleInputComboBox;
        private System.Windows.Forms.Button consoleSendButton;
        private System.Windows.Forms.Button consoleClearButton;
        private System.Windows.Forms.StatusStrip statusStrip;
        private System.Windows.Forms.ToolStripStatusLabel mainToolStripStatusLabel;
        private System.Windows.Forms.ToolStripStatusLabel certificateToolStripStatusLabel;
        private System.Windows.Forms.Timer refreshTimer;
        private System.Windows.Forms.SaveFileDialog saveFileDialog;
    }
}
