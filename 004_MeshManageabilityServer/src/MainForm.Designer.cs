namespace MeshManageabilityServer
{
    partial class MainForm
    {
        private System.ComponentModel.IContainer components = null;

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(MainForm));
            this.statusStrip = new System.Windows.Forms.StatusStrip();
            this.mainToolStripStatusLabel = new System.Windows.Forms.ToolStripStatusLabel();
            this.toolStripStatusLabel1 = new System.Windows.Forms.ToolStripStatusLabel();
            this.toolStripStatusLabel2 = new System.Windows.Forms.ToolStripStatusLabel();
            this.panel1 = new System.Windows.Forms.Panel();
            this.panel3 = new System.Windows.Forms.Panel();
            this.meshName = new System.Windows.Forms.Label();
            this.meshLabel1 = new System.Windows.Forms.Label();
            this.pictureBox1 = new System.Windows.Forms.PictureBox();
            this.imageList = new System.Windows.Forms.ImageList(this.components);
            this.panel4 = new System.Windows.Forms.Panel();
            this.bytesLabel = new System.Windows.Forms.Label();
            this.label1 = new System.Windows.Forms.Label();
            this.logContextMenuStrip = new System.Windows.Forms.ContextMenuStrip(this.components);
            this.copyToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.toolStripMenuItem7 = new System.Windows.Forms.ToolStripSeparator();
            this.clearToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.refreshTimer = new System.Windows.Forms.Timer(this.components);
            this.panel5 = new System.Windows.Forms.Panel();
            this.tabControl1 = new System.Windows.Forms.TabControl();
            this.tasksTabPage = new System.Windows.Forms.TabPage();
            this.tasksListView = new System.Windows.Forms.ListView();
            this.columnHeader2 = new System.Windows.Forms.ColumnHeader();
            this.eventsTabPage = new System.Windows.Forms.TabPage();
            this.eventListView = new System.Windows.Forms.ListView();
            this.columnHeader6 = new System.Windows.Forms.ColumnHeader();
            this.columnHeader8 = new System.Windows.Forms.ColumnHeader();
            this.consoleTabPage = new System.Windows.Forms.TabPage();
            this.consoleTextBox = new System.Windows.Forms.TextBox();
            this.panel2 = new System.Windows.Forms.Panel();
            this.consoleInputComboBox = new System.Windows.Forms.ComboBox();
            this.consoleSendButton = new System.Windows.Forms.Button();
            this.consoleClearButton = new System.Windows.Forms.Button();
            this.panel6 = new System.Windows.Forms.Panel();
            this.columnHeader1 = new System.Windows.Forms.ColumnHeader();
            this.fileToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.serverStartToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.serverStopToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.toolStripMenuItem1 = new System.Windows.Forms.ToolStripSeparator();
            this.saveEventsToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.cleanEventsToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.toolStripMenuItem8 = new System.Windows.Forms.ToolStripSeparator();
            this.exitToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.menuStrip = new System.Windows.Forms.MenuStrip();
            this.settingsToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.disableDirectRoutingToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.disableMeshRoutingToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.disableMeshOOBRoutingToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.toolStripMenuItem3 = new System.Windows.Forms.ToolStripSeparator();
            this.disablePhase1ProvisioningToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.disablePhase2ProvisioningToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.disableAgentPushToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.toolStripMenuItem5 = new System.Windows.Forms.ToolStripSeparator();
            this.disableCIRASetupToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.disableKVMSetupToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.toolStripMenuItem4 = new System.Windows.Forms.ToolStripSeparator();
            this.showRoutingMessagesToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.debugToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.attemptSetupToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.noAutomaticActionsToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.actionHoldTimeToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.setToZeroToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.setTo1MinuteToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.setTo5MinutesToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.toolStripMenuItem2 = new System.Windows.Forms.ToolStripSeparator();
            this.autoShowTrafficToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.autoHideTrafficToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.unprovisionToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.toolStripMenuItem9 = new System.Windows.Forms.ToolStripSeparator();
            this.setCredentialsInAgentToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.stopRemoteConfigToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.helpToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.databaseTraceCountToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.startToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.saveRestartToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.cancelToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.testMessageBlastToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.testDatabaseToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.saveFileDialog = new System.Windows.Forms.SaveFileDialog();
            this.statusStrip.SuspendLayout();
            this.panel1.SuspendLayout();
            this.panel3.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.pictureBox1)).BeginInit();
            this.panel4.SuspendLayout();
            this.logContextMenuStrip.SuspendLayout();
            this.panel5.SuspendLayout();
            this.tabControl1.SuspendLayout();
            this.tasksTabPage.SuspendLayout();
            this.eventsTabPage.SuspendLayout();
            this.consoleTabPage.SuspendLayout();
            this.panel2.SuspendLayout();
            this.panel6.SuspendLayout();
            this.menuStrip.SuspendLayout();
            this.SuspendLayout();
            // 
            // statusStrip
            // 
            this.statusStrip.ImageScalingSize = new System.Drawing.Size(24, 24);
            this.statusStrip.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.mainToolStripStatusLabel,
            this.toolStripStatusLabel1,
            this.toolStripStatusLabel2});
            this.statusStrip.Location = new System.Drawing.Point(0, 483);
            this.statusStrip.Name = "statusStrip";
            this.statusStrip.Size = new System.Drawing.Size(648, 29);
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
            this.toolStripStatusLabel1.Size = new System.Drawing.Size(526, 24);
            this.toolStripStatusLabel1.Spring = true;
            this.toolStripStatusLabel1.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            // 
            // toolStripStatusLabel2
            // 
            this.toolStripStatusLabel2.DoubleClickEnabled = true;
            this.toolStripStatusLabel2.Image = global::MeshManageabilityServer.Properties.Resources.Padlock2;
            this.toolStripStatusLabel2.Name = "toolStripStatusLabel2";
            this.toolStripStatusLabel2.Size = new System.Drawing.Size(107, 24);
            this.toolStripStatusLabel2.Text = " No Certificate";
            this.toolStripStatusLabel2.DoubleClick += new System.EventHandler(this.toolStripStatusLabel2_DoubleClick);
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
            this.panel1.Size = new System.Drawing.Size(648, 65);
            this.panel1.TabIndex = 4;
            // 
            // panel3
            // 
            this.panel3.BackColor = System.Drawing.Color.DarkGray;
            this.panel3.Controls.Add(this.meshName);
            this.panel3.Controls.Add(this.meshLabel1);
            this.panel3.Dock = System.Windows.Forms.DockStyle.Fill;
            this.panel3.Location = new System.Drawing.Point(159, 0);
            this.panel3.Name = "panel3";
            this.panel3.Size = new System.Drawing.Size(489, 65);
            this.panel3.TabIndex = 5;
            // 
            // meshName
            // 
            this.meshName.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.meshName.Font = new System.Drawing.Font("Arial", 20.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.meshName.Location = new System.Drawing.Point(6, 8);
            this.meshName.Name = "meshName";
            this.meshName.Size = new System.Drawing.Size(478, 33);
            this.meshName.TabIndex = 2;
            this.meshName.Text = "Manageability Server";
            // 
            // meshLabel1
            // 
            this.meshLabel1.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.meshLabel1.BackColor = System.Drawing.Color.Transparent;
            this.meshLabel1.Location = new System.Drawing.Point(11, 41);
            this.meshLabel1.Name = "meshLabel1";
            this.meshLabel1.Size = new System.Drawing.Size(473, 13);
            this.meshLabel1.TabIndex = 1;
            this.meshLabel1.Text = "Intel® AMT Setup && Control Server";
            // 
            // pictureBox1
            // 
            this.pictureBox1.BackColor = System.Drawing.Color.Black;
            this.pictureBox1.Dock = System.Windows.Forms.DockStyle.Left;
            this.pictureBox1.Image = global::MeshManageabilityServer.Properties.Resources.logo;
            this.pictureBox1.Location = new System.Drawing.Point(0, 0);
            this.pictureBox1.Name = "pictureBox1";
            this.pictureBox1.Size = new System.Drawing.Size(159, 65);
            this.pictureBox1.SizeMode = System.Windows.Forms.PictureBoxSizeMode.CenterImage;
            this.pictureBox1.TabIndex = 4;
            this.pictureBox1.TabStop = false;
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
            // panel4
            // 
            this.panel4.BackColor = System.Drawing.Color.LightGray;
            this.panel4.Controls.Add(this.bytesLabel);
            this.panel4.Controls.Add(this.label1);
            this.panel4.Dock = System.Windows.Forms.DockStyle.Top;
            this.panel4.Location = new System.Drawing.Point(0, 0);
            this.panel4.Name = "panel4";
            this.panel4.Size = new System.Drawing.Size(648, 24);
            this.panel4.TabIndex = 7;
            // 
            // bytesLabel
            // 
            this.bytesLabel.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.bytesLabel.Location = new System.Drawing.Point(259, 5);
            this.bytesLabel.Name = "bytesLabel";
            this.bytesLabel.Size = new System.Drawing.Size(384, 13);
            this.bytesLabel.TabIndex = 1;
            this.bytesLabel.TextAlign = System.Drawing.ContentAlignment.TopRight;
            // 
            // label1
            // 
            this.label1.AutoSize = true;
            this.label1.Location = new System.Drawing.Point(6, 5);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(108, 13);
            this.label1.TabIndex = 0;
            this.label1.Text = "Manageability Events";
            // 
            // logContextMenuStrip
            // 
            this.logContextMenuStrip.ImageScalingSize = new System.Drawing.Size(24, 24);
            this.logContextMenuStrip.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.copyToolStripMenuItem,
            this.toolStripMenuItem7,
            this.clearToolStripMenuItem});
            this.logContextMenuStrip.Name = "logContextMenuStrip";
            this.logContextMenuStrip.Size = new System.Drawing.Size(103, 54);
            // 
            // copyToolStripMenuItem
            // 
            this.copyToolStripMenuItem.Name = "copyToolStripMenuItem";
            this.copyToolStripMenuItem.Size = new System.Drawing.Size(102, 22);
            this.copyToolStripMenuItem.Text = "&Copy";
            this.copyToolStripMenuItem.Click += new System.EventHandler(this.copyToolStripMenuItem_Click);
            // 
            // toolStripMenuItem7
            // 
            this.toolStripMenuItem7.Name = "toolStripMenuItem7";
            this.toolStripMenuItem7.Size = new System.Drawing.Size(99, 6);
            // 
            // clearToolStripMenuItem
            // 
            this.clearToolStripMenuItem.Name = "clearToolStripMenuItem";
            this.clearToolStripMenuItem.Size = new System.Drawing.Size(102, 22);
            this.clearToolStripMenuItem.Text = "C&lear";
            this.clearToolStripMenuItem.Click += new System.EventHandler(this.clearToolStripMenuItem_Click);
            // 
            // refreshTimer
            // 
            this.refreshTimer.Interval = 1000;
            this.refreshTimer.Tick += new System.EventHandler(this.refreshTimer_Tick);
            // 
            // panel5
            // 
            this.panel5.Controls.Add(this.tabControl1);
            this.panel5.Controls.Add(this.panel6);
            this.panel5.Dock = System.Windows.Forms.DockStyle.Fill;
            this.panel5.Location = new System.Drawing.Point(0, 89);
            this.panel5.Name = "panel5";
            this.panel5.Size = new System.Drawing.Size(648, 394);
            this.panel5.TabIndex = 8;
            // 
            // tabControl1
            // 
            this.tabControl1.Controls.Add(this.tasksTabPage);
            this.tabControl1.Controls.Add(this.eventsTabPage);
            this.tabControl1.Controls.Add(this.consoleTabPage);
            this.tabControl1.Dock = System.Windows.Forms.DockStyle.Fill;
            this.tabControl1.Location = new System.Drawing.Point(0, 24);
            this.tabControl1.Name = "tabControl1";
            this.tabControl1.SelectedIndex = 0;
            this.tabControl1.Size = new System.Drawing.Size(648, 370);
            this.tabControl1.TabIndex = 12;
            // 
            // tasksTabPage
            // 
            this.tasksTabPage.Controls.Add(this.tasksListView);
            this.tasksTabPage.Location = new System.Drawing.Point(4, 22);
            this.tasksTabPage.Name = "tasksTabPage";
            this.tasksTabPage.Size = new System.Drawing.Size(640, 344);
            this.tasksTabPage.TabIndex = 2;
            this.tasksTabPage.Text = "Activation Tasks";
            this.tasksTabPage.UseVisualStyleBackColor = true;
            // 
            // tasksListView
            // 
            this.tasksListView.Columns.AddRange(new System.Windows.Forms.ColumnHeader[] {
            this.columnHeader2});
            this.tasksListView.Dock = System.Windows.Forms.DockStyle.Fill;
            this.tasksListView.FullRowSelect = true;
            this.tasksListView.GridLines = true;
            this.tasksListView.HeaderStyle = System.Windows.Forms.ColumnHeaderStyle.None;
            this.tasksListView.HideSelection = false;
            this.tasksListView.Location = new System.Drawing.Point(0, 0);
            this.tasksListView.Name = "tasksListView";
            this.tasksListView.Size = new System.Drawing.Size(640, 344);
            this.tasksListView.SmallImageList = this.imageList;
            this.tasksListView.TabIndex = 12;
            this.tasksListView.UseCompatibleStateImageBehavior = false;
            this.tasksListView.View = System.Windows.Forms.View.Details;
            // 
            // columnHeader2
            // 
            this.columnHeader2.Text = "Information";
            this.columnHeader2.Width = 620;
            // 
            // eventsTabPage
            // 
            this.eventsTabPage.Controls.Add(this.eventListView);
            this.eventsTabPage.Location = new System.Drawing.Point(4, 22);
            this.eventsTabPage.Name = "eventsTabPage";
            this.eventsTabPage.Size = new System.Drawing.Size(640, 355);
            this.eventsTabPage.TabIndex = 0;
            this.eventsTabPage.Text = "Events";
            this.eventsTabPage.UseVisualStyleBackColor = true;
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
            this.eventListView.Location = new System.Drawing.Point(0, 0);
            this.eventListView.Name = "eventListView";
            this.eventListView.Size = new System.Drawing.Size(640, 355);
            this.eventListView.SmallImageList = this.imageList;
            this.eventListView.TabIndex = 11;
            this.eventListView.UseCompatibleStateImageBehavior = false;
            this.eventListView.View = System.Windows.Forms.View.Details;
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
            // consoleTabPage
            // 
            this.consoleTabPage.Controls.Add(this.consoleTextBox);
            this.consoleTabPage.Controls.Add(this.panel2);
            this.consoleTabPage.Location = new System.Drawing.Point(4, 22);
            this.consoleTabPage.Name = "consoleTabPage";
            this.consoleTabPage.Size = new System.Drawing.Size(640, 355);
            this.consoleTabPage.TabIndex = 1;
            this.consoleTabPage.Text = "Debug Console";
            this.consoleTabPage.UseVisualStyleBackColor = true;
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
            this.consoleTextBox.Size = new System.Drawing.Size(640, 333);
            this.consoleTextBox.TabIndex = 902;
            this.consoleTextBox.KeyPress += new System.Windows.Forms.KeyPressEventHandler(this.consoleTextBox_KeyPress);
            // 
            // panel2
            // 
            this.panel2.Controls.Add(this.consoleInputComboBox);
            this.panel2.Controls.Add(this.consoleSendButton);
            this.panel2.Controls.Add(this.consoleClearButton);
            this.panel2.Dock = System.Windows.Forms.DockStyle.Bottom;
            this.panel2.Location = new System.Drawing.Point(0, 333);
            this.panel2.Name = "panel2";
            this.panel2.Size = new System.Drawing.Size(640, 22);
            this.panel2.TabIndex = 901;
            // 
            // consoleInputComboBox
            // 
            this.consoleInputComboBox.Dock = System.Windows.Forms.DockStyle.Fill;
            this.consoleInputComboBox.FormattingEnabled = true;
            this.consoleInputComboBox.Location = new System.Drawing.Point(0, 0);
            this.consoleInputComboBox.Name = "consoleInputComboBox";
            this.consoleInputComboBox.Size = new System.Drawing.Size(490, 21);
            this.consoleInputComboBox.TabIndex = 905;
            this.consoleInputComboBox.KeyDown += new System.Windows.Forms.KeyEventHandler(this.consoleInputTextBox_KeyDown);
            this.consoleInputComboBox.KeyPress += new System.Windows.Forms.KeyPressEventHandler(this.consoleInputTextBox_KeyPress);
            this.consoleInputComboBox.KeyUp += new System.Windows.Forms.KeyEventHandler(this.consoleInputTextBox_KeyUp);
            // 
            // consoleSendButton
            // 
            this.consoleSendButton.Dock = System.Windows.Forms.DockStyle.Right;
            this.consoleSendButton.ImeMode = System.Windows.Forms.ImeMode.NoControl;
            this.consoleSendButton.Location = new System.Drawing.Point(490, 0);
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
            this.consoleClearButton.Location = new System.Drawing.Point(565, 0);
            this.consoleClearButton.Name = "consoleClearButton";
            this.consoleClearButton.Size = new System.Drawing.Size(75, 22);
            this.consoleClearButton.TabIndex = 903;
            this.consoleClearButton.Text = "Clear";
            this.consoleClearButton.UseVisualStyleBackColor = true;
            this.consoleClearButton.Click += new System.EventHandler(this.consoleClearButton_Click);
            // 
            // panel6
            // 
            this.panel6.Controls.Add(this.panel4);
            this.panel6.Dock = System.Windows.Forms.DockStyle.Top;
            this.panel6.Location = new System.Drawing.Point(0, 0);
            this.panel6.Name = "panel6";
            this.panel6.Size = new System.Drawing.Size(648, 24);
            this.panel6.TabIndex = 10;
            // 
            // columnHeader1
            // 
            this.columnHeader1.Text = "Information";
            this.columnHeader1.Width = 620;
            // 
            // fileToolStripMenuItem
            // 
            this.fileToolStripMenuItem.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.serverStartToolStripMenuItem,
            this.serverStopToolStripMenuItem,
            this.toolStripMenuItem1,
            this.saveEventsToolStripMenuItem,
            this.cleanEventsToolStripMenuItem,
            this.toolStripMenuItem8,
            this.exitToolStripMenuItem});
            this.fileToolStripMenuItem.Name = "fileToolStripMenuItem";
            this.fileToolStripMenuItem.Size = new System.Drawing.Size(37, 20);
            this.fileToolStripMenuItem.Text = "&File";
            this.fileToolStripMenuItem.DropDownOpening += new System.EventHandler(this.fileToolStripMenuItem_DropDownOpening);
            // 
            // serverStartToolStripMenuItem
            // 
            this.serverStartToolStripMenuItem.Name = "serverStartToolStripMenuItem";
            this.serverStartToolStripMenuItem.Size = new System.Drawing.Size(180, 22);
            this.serverStartToolStripMenuItem.Text = "S&tart Server";
            this.serverStartToolStripMenuItem.Click += new System.EventHandler(this.serverStartToolStripMenuItem_Click);
            // 
            // serverStopToolStripMenuItem
            // 
            this.serverStopToolStripMenuItem.Name = "serverStopToolStripMenuItem";
            this.serverStopToolStripMenuItem.Size = new System.Drawing.Size(180, 22);
            this.serverStopToolStripMenuItem.Text = "St&op Server";
            this.serverStopToolStripMenuItem.Click += new System.EventHandler(this.serverStopToolStripMenuItem_Click);
            // 
            // toolStripMenuItem1
            // 
            this.toolStripMenuItem1.Name = "toolStripMenuItem1";
            this.toolStripMenuItem1.Size = new System.Drawing.Size(177, 6);
            // 
            // saveEventsToolStripMenuItem
            // 
            this.saveEventsToolStripMenuItem.Name = "saveEventsToolStripMenuItem";
            this.saveEventsToolStripMenuItem.Size = new System.Drawing.Size(180, 22);
            this.saveEventsToolStripMenuItem.Text = "&Save Events...";
            this.saveEventsToolStripMenuItem.Click += new System.EventHandler(this.saveEventsToolStripMenuItem_Click);
            // 
            // cleanEventsToolStripMenuItem
            // 
            this.cleanEventsToolStripMenuItem.Name = "cleanEventsToolStripMenuItem";
            this.cleanEventsToolStripMenuItem.Size = new System.Drawing.Size(180, 22);
            this.cleanEventsToolStripMenuItem.Text = "&Clean Events";
            this.cleanEventsToolStripMenuItem.Click += new System.EventHandler(this.cleanEventsToolStripMenuItem_Click);
            // 
            // toolStripMenuItem8
            // 
            this.toolStripMenuItem8.Name = "toolStripMenuItem8";
            this.toolStripMenuItem8.Size = new System.Drawing.Size(177, 6);
            // 
            // exitToolStripMenuItem
            // 
            this.exitToolStripMenuItem.Name = "exitToolStripMenuItem";
            this.exitToolStripMenuItem.Size = new System.Drawing.Size(180, 22);
            this.exitToolStripMenuItem.Text = "E&xit";
            this.exitToolStripMenuItem.Click += new System.EventHandler(this.exitToolStripMenuItem_Click);
            // 
            // menuStrip
            // 
            this.menuStrip.ImageScalingSize = new System.Drawing.Size(24, 24);
            this.menuStrip.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.fileToolStripMenuItem,
            this.settingsToolStripMenuItem,
            this.debugToolStripMenuItem,
            this.helpToolStripMenuItem});
            this.menuStrip.Location = new System.Drawing.Point(0, 0);
            this.menuStrip.Name = "menuStrip";
            this.menuStrip.Size = new System.Drawing.Size(648, 24);
            this.menuStrip.TabIndex = 1;
            this.menuStrip.Text = "menuStrip";
            // 
            // settingsToolStripMenuItem
            // 
            this.settingsToolStripMenuItem.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.disableDirectRoutingToolStripMenuItem,
            this.disableMeshRoutingToolStripMenuItem,
            this.disableMeshOOBRoutingToolStripMenuItem,
            this.toolStripMenuItem3,
            this.disablePhase1ProvisioningToolStripMenuItem,
            this.disablePhase2ProvisioningToolStripMenuItem,
            this.disableAgentPushToolStripMenuItem,
            this.toolStripMenuItem5,
            this.disableCIRASetupToolStripMenuItem,
            this.disableKVMSetupToolStripMenuItem,
            this.toolStripMenuItem4,
            this.showRoutingMessagesToolStripMenuItem});
            this.settingsToolStripMenuItem.Name = "settingsToolStripMenuItem";
            this.settingsToolStripMenuItem.Size = new System.Drawing.Size(61, 20);
            this.settingsToolStripMenuItem.Text = "&Settings";
            // 
            // disableDirectRoutingToolStripMenuItem
            // 
            this.disableDirectRoutingToolStripMenuItem.CheckOnClick = true;
            this.disableDirectRoutingToolStripMenuItem.Name = "disableDirectRoutingToolStripMenuItem";
            this.disableDirectRoutingToolStripMenuItem.Size = new System.Drawing.Size(224, 22);
            this.disableDirectRoutingToolStripMenuItem.Text = "Disable Direct Routing";
            this.disableDirectRoutingToolStripMenuItem.CheckStateChanged += new System.EventHandler(this.disableDirectRoutingToolStripMenuItem_CheckStateChanged);
            // 
            // disableMeshRoutingToolStripMenuItem
            // 
            this.disableMeshRoutingToolStripMenuItem.CheckOnClick = true;
            this.disableMeshRoutingToolStripMenuItem.Name = "disableMeshRoutingToolStripMenuItem";
            this.disableMeshRoutingToolStripMenuItem.Size = new System.Drawing.Size(224, 22);
            this.disableMeshRoutingToolStripMenuItem.Text = "Disable Swarm Routing";
            this.disableMeshRoutingToolStripMenuItem.CheckStateChanged += new System.EventHandler(this.disableMeshRoutingToolStripMenuItem_CheckStateChanged);
            // 
            // disableMeshOOBRoutingToolStripMenuItem
            // 
            this.disableMeshOOBRoutingToolStripMenuItem.CheckOnClick = true;
            this.disableMeshOOBRoutingToolStripMenuItem.Name = "disableMeshOOBRoutingToolStripMenuItem";
            this.disableMeshOOBRoutingToolStripMenuItem.Size = new System.Drawing.Size(224, 22);
            this.disableMeshOOBRoutingToolStripMenuItem.Text = "Disable Swarm OOB Routing";
            this.disableMeshOOBRoutingToolStripMenuItem.CheckStateChanged += new System.EventHandler(this.disableMeshOOBRoutingToolStripMenuItem_CheckStateChanged);
            // 
            // toolStripMenuItem3
            // 
            this.toolStripMenuItem3.Name = "toolStripMenuItem3";
            this.toolStripMenuItem3.Size = new System.Drawing.Size(221, 6);
            // 
            // disablePhase1ProvisioningToolStripMenuItem
            // 
            this.disablePhase1ProvisioningToolStripMenuItem.CheckOnClick = true;
            this.disablePhase1ProvisioningToolStripMenuItem.Name = "disablePhase1ProvisioningToolStripMenuItem";
            this.disablePhase1ProvisioningToolStripMenuItem.Size = new System.Drawing.Size(224, 22);
            this.disablePhase1ProvisioningToolStripMenuItem.Text = "Disable Phase 1 Provisioning";
            this.disablePhase1ProvisioningToolStripMenuItem.CheckStateChanged += new System.EventHandler(this.disablePhase1ProvisioningToolStripMenuItem_CheckStateChanged);
            // 
            // disablePhase2ProvisioningToolStripMenuItem
            // 
            this.disablePhase2ProvisioningToolStripMenuItem.CheckOnClick = true;
            this.disablePhase2ProvisioningToolStripMenuItem.Name = "disablePhase2ProvisioningToolStripMenuItem";
            this.disablePhase2ProvisioningToolStripMenuItem.Size = new System.Drawing.Size(224, 22);
            this.disablePhase2ProvisioningToolStripMenuItem.Text = "Disable Phase 2 Provisioning";
            this.disablePhase2ProvisioningToolStripMenuItem.CheckStateChanged += new System.EventHandler(this.disablePhase2ProvisioningToolStripMenuItem_CheckStateChanged);
            // 
            // disableAgentPushToolStripMenuItem
            // 
            this.disableAgentPushToolStripMenuItem.CheckOnClick = true;
            this.disableAgentPushToolStripMenuItem.Name = "disableAgentPushToolStripMenuItem";
            this.disableAgentPushToolStripMenuItem.Size = new System.Drawing.Size(224, 22);
            this.disableAgentPushToolStripMenuItem.Text = "Disable Agent Push";
            this.disableAgentPushToolStripMenuItem.CheckStateChanged += new System.EventHandler(this.disableAgentPushToolStripMenuItem_CheckStateChanged);
            // 
            // toolStripMenuItem5
            // 
            this.toolStripMenuItem5.Name = "toolStripMenuItem5";
            this.toolStripMenuItem5.Size = new System.Drawing.Size(221, 6);
            // 
            // disableCIRASetupToolStripMenuItem
            // 
            this.disableCIRASetupToolStripMenuItem.CheckOnClick = true;
            this.disableCIRASetupToolStripMenuItem.Name = "disableCIRASetupToolStripMenuItem";
            this.disableCIRASetupToolStripMenuItem.Size = new System.Drawing.Size(224, 22);
            this.disableCIRASetupToolStripMenuItem.Text = "Disable CIRA setup";
            this.disableCIRASetupToolStripMenuItem.CheckStateChanged += new System.EventHandler(this.disableCIRASetupToolStripMenuItem_CheckStateChanged);
            // 
            // disableKVMSetupToolStripMenuItem
            // 
            this.disableKVMSetupToolStripMenuItem.CheckOnClick = true;
            this.disableKVMSetupToolStripMenuItem.Name = "disableKVMSetupToolStripMenuItem";
            this.disableKVMSetupToolStripMenuItem.Size = new System.Drawing.Size(224, 22);
            this.disableKVMSetupToolStripMenuItem.Text = "Disable KVM Setup";
            this.disableKVMSetupToolStripMenuItem.CheckStateChanged += new System.EventHandler(this.disableKVMSetupToolStripMenuItem_CheckStateChanged);
            // 
            // toolStripMenuItem4
            // 
            this.toolStripMenuItem4.Name = "toolStripMenuItem4";
            this.toolStripMenuItem4.Size = new System.Drawing.Size(221, 6);
            // 
            // showRoutingMessagesToolStripMenuItem
            // 
            this.showRoutingMessagesToolStripMenuItem.CheckOnClick = true;
            this.showRoutingMessagesToolStripMenuItem.Name = "showRoutingMessagesToolStripMenuItem";
            this.showRoutingMessagesToolStripMenuItem.Size = new System.Drawing.Size(224, 22);
            this.showRoutingMessagesToolStripMenuItem.Text = "Show Routing Messages";
            this.showRoutingMessagesToolStripMenuItem.CheckStateChanged += new System.EventHandler(this.showRoutingMessagesToolStripMenuItem_CheckStateChanged);
            // 
            // debugToolStripMenuItem
            // 
            this.debugToolStripMenuItem.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.attemptSetupToolStripMenuItem,
            this.noAutomaticActionsToolStripMenuItem,
            this.actionHoldTimeToolStripMenuItem,
            this.toolStripMenuItem2,
            this.autoShowTrafficToolStripMenuItem,
            this.autoHideTrafficToolStripMenuItem,
            this.unprovisionToolStripMenuItem,
            this.toolStripMenuItem9,
            this.setCredentialsInAgentToolStripMenuItem,
            this.stopRemoteConfigToolStripMenuItem});
            this.debugToolStripMenuItem.Name = "debugToolStripMenuItem";
            this.debugToolStripMenuItem.Size = new System.Drawing.Size(54, 20);
            this.debugToolStripMenuItem.Text = "&Debug";
            // 
            // attemptSetupToolStripMenuItem
            // 
            this.attemptSetupToolStripMenuItem.Name = "attemptSetupToolStripMenuItem";
            this.attemptSetupToolStripMenuItem.Size = new System.Drawing.Size(205, 22);
            this.attemptSetupToolStripMenuItem.Text = "&Perform Next Attempt";
            this.attemptSetupToolStripMenuItem.Click += new System.EventHandler(this.attemptSetupToolStripMenuItem_Click);
            // 
            // noAutomaticActionsToolStripMenuItem
            // 
            this.noAutomaticActionsToolStripMenuItem.CheckOnClick = true;
            this.noAutomaticActionsToolStripMenuItem.Name = "noAutomaticActionsToolStripMenuItem";
            this.noAutomaticActionsToolStripMenuItem.Size = new System.Drawing.Size(205, 22);
            this.noAutomaticActionsToolStripMenuItem.Text = "No Automatic Actions";
            this.noAutomaticActionsToolStripMenuItem.CheckedChanged += new System.EventHandler(this.noAutomaticActionsToolStripMenuItem_CheckedChanged);
            // 
            // actionHoldTimeToolStripMenuItem
            // 
            this.actionHoldTimeToolStripMenuItem.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.setToZeroToolStripMenuItem,
            this.setTo1MinuteToolStripMenuItem,
            this.setTo5MinutesToolStripMenuItem});
            this.actionHoldTimeToolStripMenuItem.Name = "actionHoldTimeToolStripMenuItem";
            this.actionHoldTimeToolStripMenuItem.Size = new System.Drawing.Size(205, 22);
            this.actionHoldTimeToolStripMenuItem.Text = "Action Hold Time";
            // 
            // setToZeroToolStripMenuItem
            // 
            this.setToZeroToolStripMenuItem.Name = "setToZeroToolStripMenuItem";
            this.setToZeroToolStripMenuItem.Size = new System.Drawing.Size(159, 22);
            this.setToZeroToolStripMenuItem.Text = "Set to Zero";
            this.setToZeroToolStripMenuItem.Click += new System.EventHandler(this.setToZeroToolStripMenuItem_Click);
            // 
            // setTo1MinuteToolStripMenuItem
            // 
            this.setTo1MinuteToolStripMenuItem.Name = "setTo1MinuteToolStripMenuItem";
            this.setTo1MinuteToolStripMenuItem.Size = new System.Drawing.Size(159, 22);
            this.setTo1MinuteToolStripMenuItem.Text = "Set to 1 minute";
            this.setTo1MinuteToolStripMenuItem.Click += new System.EventHandler(this.setTo1MinuteToolStripMenuItem_Click);
            // 
            // setTo5MinutesToolStripMenuItem
            // 
            this.setTo5MinutesToolStripMenuItem.Name = "setTo5MinutesToolStripMenuItem";
            this.setTo5MinutesToolStripMenuItem.Size = new System.Drawing.Size(159, 22);
            this.setTo5MinutesToolStripMenuItem.Text = "Set to 5 minutes";
            this.setTo5MinutesToolStripMenuItem.Click += new System.EventHandler(this.setTo5MinutesToolStripMenuItem_Click);
            // 
            // toolStripMenuItem2
            // 
            this.toolStripMenuItem2.Name = "toolStripMenuItem2";
            this.toolStripMenuItem2.Size = new System.Drawing.Size(202, 6);
            // 
            // autoShowTrafficToolStripMenuItem
            // 
            this.autoShowTrafficToolStripMenuItem.CheckOnClick = true;
            this.autoShowTrafficToolStripMenuItem.Name = "autoShowTrafficToolStripMenuItem";
            this.autoShowTrafficToolStripMenuItem.Size = new System.Drawing.Size(205, 22);
            this.autoShowTrafficToolStripMenuItem.Text = "Auto Show Traffic";
            this.autoShowTrafficToolStripMenuItem.CheckedChanged += new System.EventHandler(this.autoShowTrafficToolStripMenuItem_CheckedChanged);
            // 
            // autoHideTrafficToolStripMenuItem
            // 
            this.autoHideTrafficToolStripMenuItem.CheckOnClick = true;
            this.autoHideTrafficToolStripMenuItem.Name = "autoHideTrafficToolStripMenuItem";
            this.autoHideTrafficToolStripMenuItem.Size = new System.Drawing.Size(205, 22);
            this.autoHideTrafficToolStripMenuItem.Text = "Auto Hide Traffic";
            this.autoHideTrafficToolStripMenuItem.CheckedChanged += new System.EventHandler(this.autoHideTrafficToolStripMenuItem_CheckedChanged);
            // 
            // unprovisionToolStripMenuItem
            // 
            this.unprovisionToolStripMenuItem.Name = "unprovisionToolStripMenuItem";
            this.unprovisionToolStripMenuItem.Size = new System.Drawing.Size(205, 22);
            this.unprovisionToolStripMenuItem.Text = "Unprovision";
            this.unprovisionToolStripMenuItem.Click += new System.EventHandler(this.unprovisionToolStripMenuItem_Click);
            // 
            // toolStripMenuItem9
            // 
            this.toolStripMenuItem9.Name = "toolStripMenuItem9";
            this.toolStripMenuItem9.Size = new System.Drawing.Size(202, 6);
            // 
            // setCredentialsInAgentToolStripMenuItem
            // 
            this.setCredentialsInAgentToolStripMenuItem.Name = "setCredentialsInAgentToolStripMenuItem";
            this.setCredentialsInAgentToolStripMenuItem.Size = new System.Drawing.Size(205, 22);
            this.setCredentialsInAgentToolStripMenuItem.Text = "Set credentials in agent...";
            this.setCredentialsInAgentToolStripMenuItem.Click += new System.EventHandler(this.setCredentialsInAgentToolStripMenuItem_Click);
            // 
            // stopRemoteConfigToolStripMenuItem
            // 
            this.stopRemoteConfigToolStripMenuItem.Name = "stopRemoteConfigToolStripMenuItem";
            this.stopRemoteConfigToolStripMenuItem.Size = new System.Drawing.Size(205, 22);
            this.stopRemoteConfigToolStripMenuItem.Text = "Stop Remote Config...";
            this.stopRemoteConfigToolStripMenuItem.Click += new System.EventHandler(this.stopRemoteConfigToolStripMenuItem_Click);
            // 
            // helpToolStripMenuItem
            // 
            this.helpToolStripMenuItem.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.databaseTraceCountToolStripMenuItem,
            this.testMessageBlastToolStripMenuItem,
            this.testDatabaseToolStripMenuItem});
            this.helpToolStripMenuItem.Name = "helpToolStripMenuItem";
            this.helpToolStripMenuItem.Size = new System.Drawing.Size(44, 20);
            this.helpToolStripMenuItem.Text = "&Help";
            // 
            // databaseTraceCountToolStripMenuItem
            // 
            this.databaseTraceCountToolStripMenuItem.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.startToolStripMenuItem,
            this.saveRestartToolStripMenuItem,
            this.cancelToolStripMenuItem});
            this.databaseTraceCountToolStripMenuItem.Name = "databaseTraceCountToolStripMenuItem";
            this.databaseTraceCountToolStripMenuItem.Size = new System.Drawing.Size(188, 22);
            this.databaseTraceCountToolStripMenuItem.Text = "Database Trace Count";
            this.databaseTraceCountToolStripMenuItem.DropDownOpening += new System.EventHandler(this.databaseTraceCountToolStripMenuItem_DropDownOpening);
            // 
            // startToolStripMenuItem
            // 
            this.startToolStripMenuItem.Name = "startToolStripMenuItem";
            this.startToolStripMenuItem.Size = new System.Drawing.Size(180, 22);
            this.startToolStripMenuItem.Text = "&Start";
            this.startToolStripMenuItem.Click += new System.EventHandler(this.startToolStripMenuItem_Click);
            // 
            // saveRestartToolStripMenuItem
            // 
            this.saveRestartToolStripMenuItem.Name = "saveRestartToolStripMenuItem";
            this.saveRestartToolStripMenuItem.Size = new System.Drawing.Size(180, 22);
            this.saveRestartToolStripMenuItem.Text = "Save && &Restart";
            this.saveRestartToolStripMenuItem.Click += new System.EventHandler(this.saveRestartToolStripMenuItem_Click);
            // 
            // cancelToolStripMenuItem
            // 
            this.cancelToolStripMenuItem.Name = "cancelToolStripMenuItem";
            this.cancelToolStripMenuItem.Size = new System.Drawing.Size(180, 22);
            this.cancelToolStripMenuItem.Text = "&Cancel";
            this.cancelToolStripMenuItem.Click += new System.EventHandler(this.cancelToolStripMenuItem_Click);
            // 
            // testMessageBlastToolStripMenuItem
            // 
            this.testMessageBlastToolStripMenuItem.Name = "testMessageBlastToolStripMenuItem";
            this.testMessageBlastToolStripMenuItem.Size = new System.Drawing.Size(188, 22);
            this.testMessageBlastToolStripMenuItem.Text = "Test Message Blast";
            this.testMessageBlastToolStripMenuItem.Click += new System.EventHandler(this.testMessageBlastToolStripMenuItem_Click);
            // 
            // testDatabaseToolStripMenuItem
            // 
            this.testDatabaseToolStripMenuItem.Name = "testDatabaseToolStripMenuItem";
            this.testDatabaseToolStripMenuItem.Size = new System.Drawing.Size(188, 22);
            this.testDatabaseToolStripMenuItem.Text = "Test Database";
            this.testDatabaseToolStripMenuItem.Click += new System.EventHandler(this.testDatabaseToolStripMenuItem_Click);
            // 
            // saveFileDialog
            // 
            this.saveFileDialog.DefaultExt = "txt";
            this.saveFileDialog.FileName = "events.txt";
            this.saveFileDialog.Filter = "Text Files (*.txt)|*.txt";
            this.saveFileDialog.Title = "Save events to file";
            // 
            // MainForm
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(648, 512);
            this.Controls.Add(this.panel5);
            this.Controls.Add(this.panel1);
            this.Controls.Add(this.statusStrip);
            this.Controls.Add(this.menuStrip);
            this.DoubleBuffered = true;
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.MainMenuStrip = this.menuStrip;
            this.Name = "MainForm";
            this.Text = "EMA Manageability Server";
            this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.MainForm_FormClosing);
            this.Load += new System.EventHandler(this.MainForm_Load);
            this.statusStrip.ResumeLayout(false);
            this.statusStrip.PerformLayout();
            this.panel1.ResumeLayout(false);
            this.panel3.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(this.pictureBox1)).EndInit();
            this.panel4.ResumeLayout(false);
            this.panel4.PerformLayout();
            this.logContextMenuStrip.ResumeLayout(false);
            this.panel5.ResumeLayout(false);
            this.tabControl1.ResumeLayout(false);
            this.tasksTabPage.ResumeLayout(false);
            this.eventsTabPage.ResumeLayout(false);
            this.consoleTabPage.ResumeLayout(false);
            this.consoleTabPage.PerformLayout();
            this.panel2.ResumeLayout(false);
            this.panel6.ResumeLayout(false);
            this.menuStrip.ResumeLayout(false);
            this.menuStrip.PerformLayout();
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        private System.Windows.Forms.StatusStrip statusStrip;
        private System.Windows.Forms.Panel panel1;
        private System.Windows.Forms.Panel panel3;
        private System.Windows.Forms.Label meshName;
        private System.Windows.Forms.Label meshLabel1;
        private System.Windows.Forms.ImageList imageList;
        private System.Windows.Forms.ToolStripStatusLabel mainToolStripStatusLabel;
        private System.Windows.Forms.Panel panel4;
        private System.Windows.Forms.Label label1;
        private System.Windows.Forms.PictureBox pictureBox1;
        private System.Windows.Forms.Timer refreshTimer;
        private System.Windows.Forms.ContextMenuStrip logContextMenuStrip;
        private System.Windows.Forms.ToolStripMenuItem clearToolStripMenuItem;
        private System.Windows.Forms.Label bytesLabel;
        private System.Windows.Forms.Panel panel5;
        private System.Windows.Forms.ListView eventListView;
        private System.Windows.Forms.ColumnHeader columnHeader6;
        private System.Windows.Forms.ColumnHeader columnHeader8;
        private System.Windows.Forms.Panel panel6;
        private System.Windows.Forms.ToolStripMenuItem fileToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem serverStartToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem serverStopToolStripMenuItem;
        private System.Windows.Forms.ToolStripSeparator toolStripMenuItem1;
        private System.Windows.Forms.ToolStripMenuItem exitToolStripMenuItem;
        private System.Windows.Forms.MenuStrip menuStrip;
        private System.Windows.Forms.ToolStripMenuItem helpToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem testMessageBlastToolStripMenuItem;
        private System.Windows.Forms.ToolStripStatusLabel toolStripStatusLabel1;
        private System.Windows.Forms.ToolStripStatusLabel toolStripStatusLabel2;
        private System.Windows.Forms.ToolStripMenuItem settingsToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem disableDirectRoutingToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem showRoutingMessagesToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem disableCIRASetupToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem disableMeshRoutingToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem disableMeshOOBRoutingToolStripMenuItem;
        private System.Windows.Forms.ToolStripSeparator toolStripMenuItem3;
        private System.Windows.Forms.ToolStripMenuItem disableKVMSetupToolStripMenuItem;
        private System.Windows.Forms.ToolStripSeparator toolStripMenuItem4;
        private System.Windows.Forms.ToolStripMenuItem debugToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem attemptSetupToolStripMenuItem;
        private System.Windows.Forms.ToolStripSeparator toolStripMenuItem2;
        private System.Windows.Forms.ToolStripMenuItem actionHoldTimeToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem setToZeroToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem setTo1MinuteToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem setTo5MinutesToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem disablePhase1ProvisioningToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem disablePhase2ProvisioningToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem disableAgentPushToolStripMenuItem;
        private System.Windows.Forms.ToolStripSeparator toolStripMenuItem5;
        private System.Windows.Forms.ToolStripMenuItem unprovisionToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem autoShowTrafficToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem autoHideTrafficToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem testDatabaseToolStripMenuItem;
        private System.Windows.Forms.TabControl tabControl1;
        private System.Windows.Forms.TabPage eventsTabPage;
        private System.Windows.Forms.TabPage consoleTabPage;
        private System.Windows.Forms.TextBox consoleTextBox;
        private System.Windows.Forms.Panel panel2;
        private System.Windows.Forms.ComboBox consoleInputComboBox;
        private System.Windows.Forms.Button consoleSendButton;
        private System.Windows.Forms.Button consoleClearButton;
        private System.Windows.Forms.ToolStripMenuItem copyToolStripMenuItem;
        private System.Windows.Forms.ToolStripSeparator toolStripMenuItem7;
        private System.Windows.Forms.ToolStripMenuItem saveEventsToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem cleanEventsToolStripMenuItem;
        private System.Windows.Forms.ToolStripSeparator toolStripMenuItem8;
        private System.Windows.Forms.SaveFileDialog saveFileDialog;
        private System.Windows.Forms.ToolStripMenuItem databaseTraceCountToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem startToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem saveRestartToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem cancelToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem setCredentialsInAgentToolStripMenuItem;
        private System.Windows.Forms.TabPage tasksTabPage;
        private System.Windows.Forms.ListView tasksListView;
        private System.Windows.Forms.ColumnHeader columnHeader2;
        private System.Windows.Forms.ToolStripMenuItem stopRemoteConfigToolStripMenuItem;
        private System.Windows.Forms.ColumnHeader columnHeader1;
        private System.Windows.Forms.ToolStripSeparator toolStripMenuItem9;
        private System.Windows.Forms.ToolStripMenuItem noAutomaticActionsToolStripMenuItem;
    }
}
