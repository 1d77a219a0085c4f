using System;

namespace PlatformManagerServer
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
            this.mainMenuStrip = new System.Windows.Forms.MenuStrip();
            this.fileToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.clearEventsToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.toolStripMenuItem1 = new System.Windows.Forms.ToolStripSeparator();
            this.installServiceToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.uninstallServiceToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.toolStripMenuItem7 = new System.Windows.Forms.ToolStripSeparator();
            this.exitToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.storageToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.deployToolStripMenuItem1 = new System.Windows.Forms.ToolStripMenuItem();
            this.removeToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.toolStripMenuItem2 = new System.Windows.Forms.ToolStripSeparator();
            this.addToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.refreshToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.runtimeToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.launchToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.haltToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.removeToolStripMenuItem3 = new System.Windows.Forms.ToolStripMenuItem();
            this.toolStripMenuItem5 = new System.Windows.Forms.ToolStripSeparator();
            this.refreshToolStripMenuItem3 = new System.Windows.Forms.ToolStripMenuItem();
            this.sitesToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.createToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.removeToolStripMenuItem4 = new System.Windows.Forms.ToolStripMenuItem();
            this.refreshToolStripMenuItem4 = new System.Windows.Forms.ToolStripMenuItem();
            this.toolStripMenuItem6 = new System.Windows.Forms.ToolStripSeparator();
            this.startToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.stopToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.mainTabControl = new System.Windows.Forms.TabControl();
            this.eventsTabPage = new System.Windows.Forms.TabPage();
            this.eventListView = new System.Windows.Forms.ListView();
            this.columnHeader6 = new System.Windows.Forms.ColumnHeader();
            this.columnHeader8 = new System.Windows.Forms.ColumnHeader();
            this.eventContextMenuStrip = new System.Windows.Forms.ContextMenuStrip(this.components);
            this.copyToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.toolStripMenuItem8 = new System.Windows.Forms.ToolStripSeparator();
            this.clearToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.imageList = new System.Windows.Forms.ImageList(this.components);
            this.eventsListView = new System.Windows.Forms.ListView();
            this.storageTabPage = new System.Windows.Forms.TabPage();
            this.storageListView = new System.Windows.Forms.ListView();
            this.columnHeader1 = new System.Windows.Forms.ColumnHeader();
            this.columnHeader2 = new System.Windows.Forms.ColumnHeader();
            this.columnHeader5 = new System.Windows.Forms.ColumnHeader();
            this.storageContextMenuStrip = new System.Windows.Forms.ContextMenuStrip(this.components);
            this.deployToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.removeToolStripMenuItem1 = new System.Windows.Forms.ToolStripMenuItem();
            this.toolStripMenuItem3 = new System.Windows.Forms.ToolStripSeparator();
            this.addToolStripMenuItem1 = new System.Windows.Forms.ToolStripMenuItem();
            this.refreshToolStripMenuItem1 = new System.Windows.Forms.ToolStripMenuItem();
            this.runtimeTabPage = new System.Windows.Forms.TabPage();
            this.runtimeListView = new System.Windows.Forms.ListView();
            this.columnHeader3 = new System.Windows.Forms.ColumnHeader();
            this.columnHeader4 = new System.Windows.Forms.ColumnHeader();
            this.columnHeader7 = new System.Windows.Forms.ColumnHeader();
            this.runtimeContextMenuStrip = new System.Windows.Forms.ContextMenuStrip(this.components);
            this.launchToolStripMenuItem1 = new System.Windows.Forms.ToolStripMenuItem();
            this.haltToolStripMenuItem1 = new System.Windows.Forms.ToolStripMenuItem();
            this.removeToolStripMenuItem2 = new System.Windows.Forms.ToolStripMenuItem();
            this.toolStripMenuItem4 = new System.Windows.Forms.ToolStripSeparator();
            this.refreshToolStripMenuItem2 = new System.Windows.Forms.ToolStripMenuItem();
            this.sitesTabPage = new System.Windows.Forms.TabPage();
            this.sitesListView = new System.Windows.Forms.ListView();
            this.columnHeader11 = new System.Windows.Forms.ColumnHeader();
            this.columnHeader13 = new System.Windows.Forms.ColumnHeader();
            this.panel1 = new System.Windows.Forms.Panel();
            this.statusLabel2 = new System.Windows.Forms.Label();
            this.statusLabel1 = new System.Windows.Forms.Label();
            this.mainPictureBox = new System.Windows.Forms.PictureBox();
            this.mainStatusStrip = new System.Windows.Forms.StatusStrip();
            this.toolStripStatusLabel = new System.Windows.Forms.ToolStripStatusLabel();
            this.certificateToolStripStatusLabel = new System.Windows.Forms.ToolStripStatusLabel();
            this.addPackageOpenFileDialog = new System.Windows.Forms.OpenFileDialog();
            this.mainMenuStrip.SuspendLayout();
            this.mainTabControl.SuspendLayout();
            this.eventsTabPage.SuspendLayout();
            this.eventContextMenuStrip.SuspendLayout();
            this.storageTabPage.SuspendLayout();
            this.storageContextMenuStrip.SuspendLayout();
            this.runtimeTabPage.SuspendLayout();
            this.runtimeContextMenuStrip.SuspendLayout();
            this.sitesTabPage.SuspendLayout();
            this.panel1.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.mainPictureBox)).BeginInit();
            this.mainStatusStrip.SuspendLayout();
            this.SuspendLayout();
            // 
            // mainMenuStrip
            // 
            this.mainMenuStrip.ImageScalingSize = new System.Drawing.Size(24, 24);
            this.mainMenuStrip.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.fileToolStripMenuItem,
            this.storageToolStripMenuItem,
            this.runtimeToolStripMenuItem,
            this.sitesToolStripMenuItem});
            this.mainMenuStrip.Location = new System.Drawing.Point(0, 0);
            this.mainMenuStrip.Name = "mainMenuStrip";
            this.mainMenuStrip.Padding = new System.Windows.Forms.Padding(6, 3, 0, 3);
            this.mainMenuStrip.Size = new System.Drawing.Size(756, 35);
            this.mainMenuStrip.TabIndex = 0;
            this.mainMenuStrip.Text = "menuStrip1";
            // 
            // fileToolStripMenuItem
            // 
            this.fileToolStripMenuItem.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.clearEventsToolStripMenuItem,
            this.toolStripMenuItem1,
            this.installServiceToolStripMenuItem,
            this.uninstallServiceToolStripMenuItem,
            this.toolStripMenuItem7,
            this.exitToolStripMenuItem});
            this.fileToolStripMenuItem.Name = "fileToolStripMenuItem";
            this.fileToolStripMenuItem.Size = new System.Drawing.Size(50, 29);
            this.fileToolStripMenuItem.Text = "&File";
            // 
            // clearEventsToolStripMenuItem
            // 
            this.clearEventsToolStripMenuItem.Name = "clearEventsToolStripMenuItem";
            this.clearEventsToolStripMenuItem.Size = new System.Drawing.Size(223, 30);
            this.clearEventsToolStripMenuItem.Text = "&Clear Events";
            this.clearEventsToolStripMenuItem.Click += new System.EventHandler(this.clearToolStripMenuItem_Click);
            // 
            // toolStripMenuItem1
            // 
            this.toolStripMenuItem1.Name = "toolStripMenuItem1";
            this.toolStripMenuItem1.Size = new System.Drawing.Size(220, 6);
            // 
            // installServiceToolStripMenuItem
            // 
            this.installServiceToolStripMenuItem.Name = "installServiceToolStripMenuItem";
            this.installServiceToolStripMenuItem.Size = new System.Drawing.Size(223, 30);
            this.installServiceToolStripMenuItem.Text = "Install Service";
            this.installServiceToolStripMenuItem.Click += new System.EventHandler(this.installServiceToolStripMenuItem_Click);
            // 
            // uninstallServiceToolStripMenuItem
            // 
            this.uninstallServiceToolStripMenuItem.Name = "uninstallServiceToolStripMenuItem";
            this.uninstallServiceToolStripMenuItem.Size = new System.Drawing.Size(223, 30);
            this.uninstallServiceToolStripMenuItem.Text = "Uninstall Service";
            this.uninstallServiceToolStripMenuItem.Click += new System.EventHandler(this.uninstallServiceToolStripMenuItem_Click);
            // 
            // toolStripMenuItem7
            // 
            this.toolStripMenuItem7.Name = "toolStripMenuItem7";
            this.toolStripMenuItem7.Size = new System.Drawing.Size(220, 6);
            // 
            // exitToolStripMenuItem
            // 
            this.exitToolStripMenuItem.Name = "exitToolStripMenuItem";
            this.exitToolStripMenuItem.Size = new System.Drawing.Size(223, 30);
            this.exitToolStripMenuItem.Text = "E&xit";
            this.exitToolStripMenuItem.Click += new System.EventHandler(this.exitToolStripMenuItem_Click);
            // 
            // storageToolStripMenuItem
            // 
            this.storageToolStripMenuItem.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.deployToolStripMenuItem1,
            this.removeToolStripMenuItem,
            this.toolStripMenuItem2,
            this.addToolStripMenuItem,
            this.refreshToolStripMenuItem});
            this.storageToolStripMenuItem.Name = "storageToolStripMenuItem";
            this.storageToolStripMenuItem.Size = new System.Drawing.Size(85, 29);
            this.storageToolStripMenuItem.Text = "&Storage";
            // 
            // deployToolStripMenuItem1
            // 
            this.deployToolStripMenuItem1.Name = "deployToolStripMenuItem1";
            this.deployToolStripMenuItem1.Size = new System.Drawing.Size(160, 30);
            this.deployToolStripMenuItem1.Text = "&Deploy";
            this.deployToolStripMenuItem1.Click += new System.EventHandler(this.deployToolStripMenuItem_Click);
            // 
            // removeToolStripMenuItem
            // 
            this.removeToolStripMenuItem.Name = "removeToolStripMenuItem";
            this.removeToolStripMenuItem.Size = new System.Drawing.Size(160, 30);
            this.removeToolStripMenuItem.Text = "R&emove";
            this.removeToolStripMenuItem.Click += new System.EventHandler(this.removeToolStripMenuItem_Click);
            // 
            // toolStripMenuItem2
            // 
            this.toolStripMenuItem2.Name = "toolStripMenuItem2";
            this.toolStripMenuItem2.Size = new System.Drawing.Size(157, 6);
            // 
            // addToolStripMenuItem
            // 
            this.addToolStripMenuItem.Name = "addToolStripMenuItem";
            this.addToolStripMenuItem.Size = new System.Drawing.Size(160, 30);
            this.addToolStripMenuItem.Text = "&Add...";
            this.addToolStripMenuItem.Click += new System.EventHandler(this.addToolStripMenuItem_Click);
            // 
            // refreshToolStripMenuItem
            // 
            this.refreshToolStripMenuItem.Name = "refreshToolStripMenuItem";
            this.refreshToolStripMenuItem.Size = new System.Drawing.Size(160, 30);
            this.refreshToolStripMenuItem.Text = "&Refresh";
            this.refreshToolStripMenuItem.Click += new System.EventHandler(this.refreshToolStripMenuItem_Click);
            // 
            // runtimeToolStripMenuItem
            // 
            this.runtimeToolStripMenuItem.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.launchToolStripMenuItem,
            this.haltToolStripMenuItem,
            this.removeToolStripMenuItem3,
            this.toolStripMenuItem5,
            this.refreshToolStripMenuItem3});
            this.runtimeToolStripMenuItem.Name = "runtimeToolStripMenuItem";
            this.runtimeToolStripMenuItem.Size = new System.Drawing.Size(90, 29);
            this.runtimeToolStripMenuItem.Text = "&Runtime";
            // 
            // launchToolStripMenuItem
            // 
            this.launchToolStripMenuItem.Name = "launchToolStripMenuItem";
            this.launchToolStripMenuItem.Size = new System.Drawing.Size(160, 30);
            this.launchToolStripMenuItem.Text = "&Launch";
            this.launchToolStripMenuItem.Click += new System.EventHandler(this.launchToolStripMenuItem1_Click);
            // 
            // haltToolStripMenuItem
            // 
            this.haltToolStripMenuItem.Name = "haltToolStripMenuItem";
            this.haltToolStripMenuItem.Size = new System.Drawing.Size(160, 30);
            this.haltToolStripMenuItem.Text = "&Halt";
            this.haltToolStripMenuItem.Click += new System.EventHandler(this.haltToolStripMenuItem1_Click);
            // 
            // removeToolStripMenuItem3
            // 
            this.removeToolStripMenuItem3.Name = "removeToolStripMenuItem3";
            this.removeToolStripMenuItem3.Size = new System.Drawing.Size(160, 30);
            this.removeToolStripMenuItem3.Text = "R&emove";
            this.removeToolStripMenuItem3.Click += new System.EventHandler(this.removeToolStripMenuItem3_Click);
            // 
            // toolStripMenuItem5
            // 
            this.toolStripMenuItem5.Name = "toolStripMenuItem5";
            this.toolStripMenuItem5.Size = new System.Drawing.Size(157, 6);
            // 
            // refreshToolStripMenuItem3
            // 
            this.refreshToolStripMenuItem3.Name = "refreshToolStripMenuItem3";
            this.refreshToolStripMenuItem3.Size = new System.Drawing.Size(160, 30);
            this.refreshToolStripMenuItem3.Text = "&Refresh";
            this.refreshToolStripMenuItem3.Click += new System.EventHandler(this.refreshToolStripMenuItem3_Click);
            // 
            // sitesToolStripMenuItem
            // 
            this.sitesToolStripMenuItem.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.createToolStripMenuItem,
            this.removeToolStripMenuItem4,
            this.refreshToolStripMenuItem4,
            this.toolStripMenuItem6,
            this.startToolStripMenuItem,
            this.stopToolStripMenuItem});
            this.sitesToolStripMenuItem.Name = "sitesToolStripMenuItem";
            this.sitesToolStripMenuItem.Size = new System.Drawing.Size(61, 29);
            this.sitesToolStripMenuItem.Text = "&Sites";
            // 
            // createToolStripMenuItem
            // 
            this.createToolStripMenuItem.Name = "createToolStripMenuItem";
            this.createToolStripMenuItem.Size = new System.Drawing.Size(210, 30);
            this.createToolStripMenuItem.Text = "&Create...";
            this.createToolStripMenuItem.Click += new System.EventHandler(this.createToolStripMenuItem_Click);
            // 
            // removeToolStripMenuItem4
            // 
            this.removeToolStripMenuItem4.Name = "removeToolStripMenuItem4";
            this.removeToolStripMenuItem4.Size = new System.Drawing.Size(210, 30);
            this.removeToolStripMenuItem4.Text = "&Remove";
            this.removeToolStripMenuItem4.Click += new System.EventHandler(this.removeToolStripMenuItem4_Click);
            // 
            // refreshToolStripMenuItem4
            // 
            this.refreshToolStripMenuItem4.Name = "refreshToolStripMenuItem4";
            this.refreshToolStripMenuItem4.Size = new System.Drawing.Size(210, 30);
            this.refreshToolStripMenuItem4.Text = "R&efresh";
            this.refreshToolStripMenuItem4.Click += new System.EventHandler(this.refreshToolStripMenuItem4_Click);
            // 
            // toolStripMenuItem6
            // 
            this.toolStripMenuItem6.Name = "toolStripMenuItem6";
            this.toolStripMenuItem6.Size = new System.Drawing.Size(207, 6);
            // 
            // startToolStripMenuItem
            // 
            this.startToolStripMenuItem.Name = "startToolStripMenuItem";
            this.startToolStripMenuItem.Size = new System.Drawing.Size(210, 30);
            this.startToolStripMenuItem.Text = "&Start";
            this.startToolStripMenuItem.Click += new System.EventHandler(this.startToolStripMenuItem_Click);
            // 
            // stopToolStripMenuItem
            // 
            this.stopToolStripMenuItem.Name = "stopToolStripMenuItem";
            this.stopToolStripMenuItem.Size = new System.Drawing.Size(210, 30);
            this.stopToolStripMenuItem.Text = "S&top";
            this.stopToolStripMenuItem.Click += new System.EventHandler(this.stopToolStripMenuItem_Click);
            // 
            // mainTabControl
            // 
            this.mainTabControl.Controls.Add(this.eventsTabPage);
            this.mainTabControl.Controls.Add(this.storageTabPage);
            this.mainTabControl.Controls.Add(this.runtimeTabPage);
            this.mainTabControl.Controls.Add(this.sitesTabPage);
            this.mainTabControl.Dock = System.Windows.Forms.DockStyle.Fill;
            this.mainTabControl.Location = new System.Drawing.Point(0, 106);
            this.mainTabControl.Name = "mainTabControl";
            this.mainTabControl.SelectedIndex = 0;
            this.mainTabControl.Size = new System.Drawing.Size(756, 430);
            this.mainTabControl.TabIndex = 1;
            this.mainTabControl.DragDrop += new System.Windows.Forms.DragEventHandler(this.storageListView_DragDrop);
            this.mainTabControl.DragEnter += new System.Windows.Forms.DragEventHandler(this.storageListView_DragEnter);
            // 
            // eventsTabPage
            // 
            this.eventsTabPage.Controls.Add(this.eventListView);
            this.eventsTabPage.Controls.Add(this.eventsListView);
            this.eventsTabPage.Location = new System.Drawing.Point(4, 29);
            this.eventsTabPage.Name = "eventsTabPage";
            this.eventsTabPage.Padding = new System.Windows.Forms.Padding(3, 3, 3, 3);
            this.eventsTabPage.Size = new System.Drawing.Size(748, 397);
            this.eventsTabPage.TabIndex = 0;
            this.eventsTabPage.Text = "Events";
            this.eventsTabPage.UseVisualStyleBackColor = true;
            // 
            // eventListView
            // 
            this.eventListView.Columns.AddRange(new System.Windows.Forms.ColumnHeader[] {
            this.columnHeader6,
            this.columnHeader8});
            this.eventListView.ContextMenuStrip = this.eventContextMenuStrip;
            this.eventListView.Dock = System.Windows.Forms.DockStyle.Fill;
            this.eventListView.FullRowSelect = true;
            this.eventListView.GridLines = true;
            this.eventListView.Location = new System.Drawing.Point(3, 3);
            this.eventListView.Margin = new System.Windows.Forms.Padding(4, 5, 4, 5);
            this.eventListView.Name = "eventListView";
            this.eventListView.Size = new System.Drawing.Size(742, 391);
            this.eventListView.SmallImageList = this.imageList;
            this.eventListView.TabIndex = 12;
            this.eventListView.UseCompatibleStateImageBehavior = false;
            this.eventListView.View = System.Windows.Forms.View.Details;
            this.eventListView.Resize += new System.EventHandler(this.eventListView_Resize);
            // 
            // columnHeader6
            // 
            this.columnHeader6.Text = "Time";
            this.columnHeader6.Width = 180;
            // 
            // columnHeader8
            // 
            this.columnHeader8.Text = "Information";
            this.columnHeader8.Width = 290;
            // 
            // eventContextMenuStrip
            // 
            this.eventContextMenuStrip.ImageScalingSize = new System.Drawing.Size(24, 24);
            this.eventContextMenuStrip.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.copyToolStripMenuItem,
            this.toolStripMenuItem8,
            this.clearToolStripMenuItem});
            this.eventContextMenuStrip.Name = "eventContextMenuStrip";
            this.eventContextMenuStrip.Size = new System.Drawing.Size(127, 70);
            // 
            // copyToolStripMenuItem
            // 
            this.copyToolStripMenuItem.Name = "copyToolStripMenuItem";
            this.copyToolStripMenuItem.Size = new System.Drawing.Size(126, 30);
            this.copyToolStripMenuItem.Text = "&Copy";
            this.copyToolStripMenuItem.Click += new System.EventHandler(this.copyToolStripMenuItem_Click);
            // 
            // toolStripMenuItem8
            // 
            this.toolStripMenuItem8.Name = "toolStripMenuItem8";
            this.toolStripMenuItem8.Size = new System.Drawing.Size(123, 6);
            // 
            // clearToolStripMenuItem
            // 
            this.clearToolStripMenuItem.Name = "clearToolStripMenuItem";
            this.clearToolStripMenuItem.Size = new System.Drawing.Size(126, 30);
            this.clearToolStripMenuItem.Text = "C&lear";
            this.clearToolStripMenuItem.Click += new System.EventHandler(this.clearToolStripMenuItem_Click);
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
            // eventsListView
            // 
            this.eventsListView.Dock = System.Windows.Forms.DockStyle.Fill;
            this.eventsListView.FullRowSelect = true;
            this.eventsListView.Location = new System.Drawing.Point(3, 3);
            this.eventsListView.Name = "eventsListView";
            this.eventsListView.Size = new System.Drawing.Size(742, 391);
            this.eventsListView.TabIndex = 0;
            this.eventsListView.UseCompatibleStateImageBehavior = false;
            // 
            // storageTabPage
            // 
            this.storageTabPage.Controls.Add(this.storageListView);
            this.storageTabPage.Location = new System.Drawing.Point(4, 29);
            this.storageTabPage.Name = "storageTabPage";
            this.storageTabPage.Padding = new System.Windows.Forms.Padding(3, 3, 3, 3);
            this.storageTabPage.Size = new System.Drawing.Size(748, 392);
            this.storageTabPage.TabIndex = 1;
            this.storageTabPage.Text = "Storage (0)";
            this.storageTabPage.UseVisualStyleBackColor = true;
            // 
            // storageListView
            // 
            this.storageListView.AllowDrop = true;
            this.storageListView.Columns.AddRange(new System.Windows.Forms.ColumnHeader[] {
            this.columnHeader1,
            this.columnHeader2,
            this.columnHeader5});
            this.storageListView.ContextMenuStrip = this.storageContextMenuStrip;
            this.storageListView.Dock = System.Windows.Forms.DockStyle.Fill;
            this.storageListView.FullRowSelect = true;
            this.storageListView.GridLines = true;
            this.storageListView.Location = new System.Drawing.Point(3, 3);
            this.storageListView.Margin = new System.Windows.Forms.Padding(4, 5, 4, 5);
            this.storageListView.Name = "storageListView";
            this.storageListView.Size = new System.Drawing.Size(742, 386);
            this.storageListView.SmallImageList = this.imageList;
            this.storageListView.TabIndex = 12;
            this.storageListView.UseCompatibleStateImageBehavior = false;
            this.storageListView.View = System.Windows.Forms.View.Details;
            this.storageListView.ColumnClick += new System.Windows.Forms.ColumnClickEventHandler(this.storageListView_ColumnClick);
            this.storageListView.SelectedIndexChanged += new System.EventHandler(this.storageListView_SelectedIndexChanged);
            this.storageListView.DragDrop += new System.Windows.Forms.DragEventHandler(this.storageListView_DragDrop);
            this.storageListView.DragEnter += new System.Windows.Forms.DragEventHandler(this.storageListView_DragEnter);
            this.storageListView.KeyUp += new System.Windows.Forms.KeyEventHandler(this.storageListView_KeyUp);
            // 
            // columnHeader1
            // 
            this.columnHeader1.Text = "Name";
            this.columnHeader1.Width = 180;
            // 
            // columnHeader2
            // 
            this.columnHeader2.Text = "Version";
            this.columnHeader2.TextAlign = System.Windows.Forms.HorizontalAlignment.Right;
            // 
            // columnHeader5
            // 
            this.columnHeader5.Text = "Description";
            this.columnHeader5.Width = 230;
            // 
            // storageContextMenuStrip
            // 
            this.storageContextMenuStrip.ImageScalingSize = new System.Drawing.Size(24, 24);
            this.storageContextMenuStrip.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.deployToolStripMenuItem,
            this.removeToolStripMenuItem1,
            this.toolStripMenuItem3,
            this.addToolStripMenuItem1,
            this.refreshToolStripMenuItem1});
            this.storageContextMenuStrip.Name = "storageContextMenuStrip";
            this.storageContextMenuStrip.Size = new System.Drawing.Size(149, 130);
            // 
            // deployToolStripMenuItem
            // 
            this.deployToolStripMenuItem.Name = "deployToolStripMenuItem";
            this.deployToolStripMenuItem.Size = new System.Drawing.Size(148, 30);
            this.deployToolStripMenuItem.Text = "&Deploy";
            this.deployToolStripMenuItem.Click += new System.EventHandler(this.deployToolStripMenuItem_Click);
            // 
            // removeToolStripMenuItem1
            // 
            this.removeToolStripMenuItem1.Name = "removeToolStripMenuItem1";
            this.removeToolStripMenuItem1.Size = new System.Drawing.Size(148, 30);
            this.removeToolStripMenuItem1.Text = "&Remove";
            this.removeToolStripMenuItem1.Click += new System.EventHandler(this.removeToolStripMenuItem_Click);
            // 
            // toolStripMenuItem3
            // 
            this.toolStripMenuItem3.Name = "toolStripMenuItem3";
            this.toolStripMenuItem3.Size = new System.Drawing.Size(145, 6);
            // 
            // addToolStripMenuItem1
            // 
            this.addToolStripMenuItem1.Name = "addToolStripMenuItem1";
            this.addToolStripMenuItem1.Size = new System.Drawing.Size(148, 30);
            this.addToolStripMenuItem1.Text = "&Add...";
            this.addToolStripMenuItem1.Click += new System.EventHandler(this.addToolStripMenuItem_Click);
            // 
            // refreshToolStripMenuItem1
            // 
            this.refreshToolStripMenuItem1.Name = "refreshToolStripMenuItem1";
            this.refreshToolStripMenuItem1.Size = new System.Drawing.Size(148, 30);
            this.refreshToolStripMenuItem1.Text = "Refresh";
            // 
            // runtimeTabPage
            // 
            this.runtimeTabPage.Controls.Add(this.runtimeListView);
            this.runtimeTabPage.Location = new System.Drawing.Point(4, 29);
            this.runtimeTabPage.Name = "runtimeTabPage";
            this.runtimeTabPage.Padding = new System.Windows.Forms.Padding(3, 3, 3, 3);
            this.runtimeTabPage.Size = new System.Drawing.Size(748, 392);
            this.runtimeTabPage.TabIndex = 2;
            this.runtimeTabPage.Text = "Runtime (0)";
            this.runtimeTabPage.UseVisualStyleBackColor = true;
            // 
            // runtimeListView
            // 
            this.runtimeListView.AllowDrop = true;
            this.runtimeListView.Columns.AddRange(new System.Windows.Forms.ColumnHeader[] {
            this.columnHeader3,
            this.columnHeader4,
            this.columnHeader7});
            this.runtimeListView.ContextMenuStrip = this.runtimeContextMenuStrip;
            this.runtimeListView.Dock = System.Windows.Forms.DockStyle.Fill;
            this.runtimeListView.FullRowSelect = true;
            this.runtimeListView.GridLines = true;
            this.runtimeListView.Location = new System.Drawing.Point(3, 3);
            this.runtimeListView.Margin = new System.Windows.Forms.Padding(4, 5, 4, 5);
            this.runtimeListView.Name = "runtimeListView";
            this.runtimeListView.Size = new System.Drawing.Size(742, 386);
            this.runtimeListView.SmallImageList = this.imageList;
            this.runtimeListView.Sorting = System.Windows.Forms.SortOrder.Ascending;
            this.runtimeListView.TabIndex = 13;
            this.runtimeListView.UseCompatibleStateImageBehavior = false;
            this.runtimeListView.View = System.Windows.Forms.View.Details;
            this.runtimeListView.ColumnClick += new System.Windows.Forms.ColumnClickEventHandler(this.runtimeListView_ColumnClick);
            this.runtimeListView.SelectedIndexChanged += new System.EventHandler(this.runtimeListView_SelectedIndexChanged);
            this.runtimeListView.DragDrop += new System.Windows.Forms.DragEventHandler(this.storageListView_DragDrop);
            this.runtimeListView.DragEnter += new System.Windows.Forms.DragEventHandler(this.storageListView_DragEnter);
            this.runtimeListView.KeyUp += new System.Windows.Forms.KeyEventHandler(this.runtimeListView_KeyUp);
            // 
            // columnHeader3
            // 
            this.columnHeader3.Text = "Name";
            this.columnHeader3.Width = 180;
            // 
            // columnHeader4
            // 
            this.columnHeader4.Text = "Version";
            this.columnHeader4.TextAlign = System.Windows.Forms.HorizontalAlignment.Right;
            // 
            // columnHeader7
            // 
            this.columnHeader7.Text = "State";
            this.columnHeader7.Width = 230;
            // 
            // runtimeContextMenuStrip
            // 
            this.runtimeContextMenuStrip.ImageScalingSize = new System.Drawing.Size(24, 24);
            this.runtimeContextMenuStrip.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.launchToolStripMenuItem1,
            this.haltToolStripMenuItem1,
            this.removeToolStripMenuItem2,
            this.toolStripMenuItem4,
            this.refreshToolStripMenuItem2});
            this.runtimeContextMenuStrip.Name = "runtimeContextMenuStrip";
            this.runtimeContextMenuStrip.Size = new System.Drawing.Size(149, 130);
            // 
            // launchToolStripMenuItem1
            // 
            this.launchToolStripMenuItem1.Name = "launchToolStripMenuItem1";
            this.launchToolStripMenuItem1.Size = new System.Drawing.Size(148, 30);
            this.launchToolStripMenuItem1.Text = "&Launch";
            this.launchToolStripMenuItem1.Click += new System.EventHandler(this.launchToolStripMenuItem1_Click);
            // 
            // haltToolStripMenuItem1
            // 
            this.haltToolStripMenuItem1.Name = "haltToolStripMenuItem1";
            this.haltToolStripMenuItem1.Size = new System.Drawing.Size(148, 30);
            this.haltToolStripMenuItem1.Text = "&Halt";
            this.haltToolStripMenuItem1.Click += new System.EventHandler(this.haltToolStripMenuItem1_Click);
            // 
            // removeToolStripMenuItem2
            // 
            this.removeToolStripMenuItem2.Name = "removeToolStripMenuItem2";
            this.removeToolStripMenuItem2.Size = new System.Drawing.Size(148, 30);
            this.removeToolStripMenuItem2.Text = "R&emove";
            this.removeToolStripMenuItem2.Click += new System.EventHandler(this.removeToolStripMenuItem3_Click);
            // 
            // toolStripMenuItem4
            // 
            this.toolStripMenuItem4.Name = "toolStripMenuItem4";
            this.toolStripMenuItem4.Size = new System.Drawing.Size(145, 6);
            // 
            // refreshToolStripMenuItem2
            // 
            this.refreshToolStripMenuItem2.Name = "refreshToolStripMenuItem2";
            this.refreshToolStripMenuItem2.Size = new System.Drawing.Size(148, 30);
            this.refreshToolStripMenuItem2.Text = "&Refresh";
            // 
            // sitesTabPage
            // 
            this.sitesTabPage.Controls.Add(this.sitesListView);
            this.sitesTabPage.Location = new System.Drawing.Point(4, 29);
            this.sitesTabPage.Name = "sitesTabPage";
            this.sitesTabPage.Padding = new System.Windows.Forms.Padding(3, 3, 3, 3);
            this.sitesTabPage.Size = new System.Drawing.Size(748, 392);
            this.sitesTabPage.TabIndex = 4;
            this.sitesTabPage.Text = "Sites (0)";
            this.sitesTabPage.UseVisualStyleBackColor = true;
            // 
            // sitesListView
            // 
            this.sitesListView.AllowDrop = true;
            this.sitesListView.Columns.AddRange(new System.Windows.Forms.ColumnHeader[] {
            this.columnHeader11,
            this.columnHeader13});
            this.sitesListView.Dock = System.Windows.Forms.DockStyle.Fill;
            this.sitesListView.FullRowSelect = true;
            this.sitesListView.GridLines = true;
            this.sitesListView.Location = new System.Drawing.Point(3, 3);
            this.sitesListView.Margin = new System.Windows.Forms.Padding(4, 5, 4, 5);
            this.sitesListView.Name = "sitesListView";
            this.sitesListView.Size = new System.Drawing.Size(742, 386);
            this.sitesListView.SmallImageList = this.imageList;
            this.sitesListView.Sorting = System.Windows.Forms.SortOrder.Ascending;
            this.sitesListView.TabIndex = 14;
            this.sitesListView.UseCompatibleStateImageBehavior = false;
            this.sitesListView.View = System.Windows.Forms.View.Details;
            this.sitesListView.KeyUp += new System.Windows.Forms.KeyEventHandler(this.sitesListView_KeyUp);
            // 
            // columnHeader11
            // 
            this.columnHeader11.Text = "Name";
            this.columnHeader11.Width = 180;
            // 
            // columnHeader13
            // 
            this.columnHeader13.Text = "Information";
            this.columnHeader13.Width = 290;
            // 
            // panel1
            // 
            this.panel1.Controls.Add(this.statusLabel2);
            this.panel1.Controls.Add(this.statusLabel1);
            this.panel1.Controls.Add(this.mainPictureBox);
            this.panel1.Dock = System.Windows.Forms.DockStyle.Top;
            this.panel1.Location = new System.Drawing.Point(0, 35);
            this.panel1.Name = "panel1";
            this.panel1.Size = new System.Drawing.Size(756, 71);
            this.panel1.TabIndex = 2;
            // 
            // statusLabel2
            // 
            this.statusLabel2.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left)
                        | System.Windows.Forms.AnchorStyles.Right)));
            this.statusLabel2.Location = new System.Drawing.Point(69, 37);
            this.statusLabel2.Margin = new System.Windows.Forms.Padding(4, 0, 4, 0);
            this.statusLabel2.Name = "statusLabel2";
            this.statusLabel2.Size = new System.Drawing.Size(675, 23);
            this.statusLabel2.TabIndex = 4;
            this.statusLabel2.Text = "---";
            this.statusLabel2.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            // 
            // statusLabel1
            // 
            this.statusLabel1.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left)
                        | System.Windows.Forms.AnchorStyles.Right)));
            this.statusLabel1.Location = new System.Drawing.Point(69, 11);
            this.statusLabel1.Margin = new System.Windows.Forms.Padding(4, 0, 4, 0);
            this.statusLabel1.Name = "statusLabel1";
            this.statusLabel1.Size = new System.Drawing.Size(675, 23);
            this.statusLabel1.TabIndex = 3;
            this.statusLabel1.Text = "PaaS - Platform as a Service Satellite Server";
            this.statusLabel1.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            // 
            // mainPictureBox
            // 
            this.mainPictureBox.Image = global::PlatformManagerServer.Properties.Resources.PlatformManagerServer;
            this.mainPictureBox.Location = new System.Drawing.Point(4, 3);
            this.mainPictureBox.Name = "mainPictureBox";
            this.mainPictureBox.Size = new System.Drawing.Size(57, 63);
            this.mainPictureBox.SizeMode = System.Windows.Forms.PictureBoxSizeMode.Zoom;
            this.mainPictureBox.TabIndex = 0;
            this.mainPictureBox.TabStop = false;
            // 
            // mainStatusStrip
            // 
            this.mainStatusStrip.ImageScalingSize = new System.Drawing.Size(24, 24);
            this.mainStatusStrip.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.toolStripStatusLabel,
            this.certificateToolStripStatusLabel});
            this.mainStatusStrip.Location = new System.Drawing.Point(0, 536);
            this.mainStatusStrip.Name = "mainStatusStrip";
            this.mainStatusStrip.Padding = new System.Windows.Forms.Padding(2, 0, 15, 0);
            this.mainStatusStrip.Size = new System.Drawing.Size(756, 30);
            this.mainStatusStrip.SizingGrip = false;
            this.mainStatusStrip.TabIndex = 3;
            this.mainStatusStrip.Text = "statusStrip1";
            // 
            // toolStripStatusLabel
            // 
            this.toolStripStatusLabel.Name = "toolStripStatusLabel";
            this.toolStripStatusLabel.Size = new System.Drawing.Size(596, 25);
            this.toolStripStatusLabel.Spring = true;
            this.toolStripStatusLabel.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            // 
            // certificateToolStripStatusLabel
            // 
            this.certificateToolStripStatusLabel.DoubleClickEnabled = true;
            this.certificateToolStripStatusLabel.Image = global::PlatformManagerServer.Properties.Resources.Padlock2;
            this.certificateToolStripStatusLabel.Name = "certificateToolStripStatusLabel";
            this.certificateToolStripStatusLabel.Size = new System.Drawing.Size(143, 25);
            this.certificateToolStripStatusLabel.Text = "No Certificate";
            this.certificateToolStripStatusLabel.DoubleClick += new System.EventHandler(this.toolStripStatusLabel2_DoubleClick);
            // 
            // addPackageOpenFileDialog
            // 
            this.addPackageOpenFileDialog.DefaultExt = "zip";
            this.addPackageOpenFileDialog.Filter = "Zip Files (*.zip)|*.zip";
            this.addPackageOpenFileDialog.Multiselect = true;
            // 
            // MainForm
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(9F, 20F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(756, 566);
            this.Controls.Add(this.mainTabControl);
            this.Controls.Add(this.panel1);
            this.Controls.Add(this.mainMenuStrip);
            this.Controls.Add(this.mainStatusStrip);
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.MainMenuStrip = this.mainMenuStrip;
            this.MinimumSize = new System.Drawing.Size(768, 479);
            this.Name = "MainForm";
            this.Text = "Platform Manager Server";
            this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.MainForm_FormClosing);
            this.Load += new System.EventHandler(this.MainForm_Load);
            this.mainMenuStrip.ResumeLayout(false);
            this.mainMenuStrip.PerformLayout();
            this.mainTabControl.ResumeLayout(false);
            this.eventsTabPage.ResumeLayout(false);
            this.eventContextMenuStrip.ResumeLayout(false);
            this.storageTabPage.ResumeLayout(false);
            this.storageContextMenuStrip.ResumeLayout(false);
            this.runtimeTabPage.ResumeLayout(false);
            this.runtimeContextMenuStrip.ResumeLayout(false);
            this.sitesTabPage.ResumeLayout(false);
            this.panel1.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(this.mainPictureBox)).EndInit();
            this.mainStatusStrip.ResumeLayout(false);
            this.mainStatusStrip.PerformLayout();
            this.ResumeLayout(false);
            this.PerformLayout();

        }

        #endregion

        private System.Windows.Forms.MenuStrip mainMenuStrip;
        private System.Windows.Forms.ToolStripMenuItem fileToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem exitToolStripMenuItem;
        private System.Windows.Forms.TabControl mainTabControl;
        private System.Windows.Forms.TabPage eventsTabPage;
        private System.Windows.Forms.TabPage storageTabPage;
        private System.Windows.Forms.TabPage runtimeTabPage;
        private System.Windows.Forms.ListView eventListView;
        private System.Windows.Forms.ColumnHeader columnHeader6;
        private System.Windows.Forms.ColumnHeader columnHeader8;
        private System.Windows.Forms.ListView eventsListView;
        private System.Windows.Forms.ListView storageListView;
        private System.Windows.Forms.ColumnHeader columnHeader1;
        private System.Windows.Forms.ListView runtimeListView;
        private System.Windows.Forms.ColumnHeader columnHeader3;
        private System.Windows.Forms.ColumnHeader columnHeader4;
        private System.Windows.Forms.Panel panel1;
        private System.Windows.Forms.StatusStrip mainStatusStrip;
        private System.Windows.Forms.ContextMenuStrip eventContextMenuStrip;
        private System.Windows.Forms.ToolStripMenuItem clearToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem clearEventsToolStripMenuItem;
        private System.Windows.Forms.ToolStripSeparator toolStripMenuItem1;
        private System.Windows.Forms.ColumnHeader columnHeader2;
        private System.Windows.Forms.ColumnHeader columnHeader5;
        private System.Windows.Forms.ToolStripMenuItem storageToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem refreshToolStripMenuItem;
        private System.Windows.Forms.ToolStripSeparator toolStripMenuItem2;
        private System.Windows.Forms.ToolStripMenuItem addToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem removeToolStripMenuItem;
        private System.Windows.Forms.ContextMenuStrip storageContextMenuStrip;
        private System.Windows.Forms.ToolStripMenuItem removeToolStripMenuItem1;
        private System.Windows.Forms.ToolStripSeparator toolStripMenuItem3;
        private System.Windows.Forms.ToolStripMenuItem addToolStripMenuItem1;
        private System.Windows.Forms.ToolStripMenuItem refreshToolStripMenuItem1;
        private System.Windows.Forms.OpenFileDialog addPackageOpenFileDialog;
        private System.Windows.Forms.ColumnHeader columnHeader7;
        private System.Windows.Forms.ToolStripMenuItem deployToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem deployToolStripMenuItem1;
        private System.Windows.Forms.ToolStripMenuItem runtimeToolStripMenuItem;
        private System.Windows.Forms.ContextMenuStrip runtimeContextMenuStrip;
        private System.Windows.Forms.ToolStripMenuItem removeToolStripMenuItem2;
        private System.Windows.Forms.ToolStripSeparator toolStripMenuItem4;
        private System.Windows.Forms.ToolStripMenuItem refreshToolStripMenuItem2;
        private System.Windows.Forms.ToolStripMenuItem removeToolStripMenuItem3;
        private System.Windows.Forms.ToolStripSeparator toolStripMenuItem5;
        private System.Windows.Forms.ToolStripMenuItem refreshToolStripMenuItem3;
        private System.Windows.Forms.PictureBox mainPictureBox;
        private System.Windows.Forms.ToolStripMenuItem launchToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem launchToolStripMenuItem1;
        private System.Windows.Forms.ToolStripMenuItem haltToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem haltToolStripMenuItem1;
        private System.Windows.Forms.ImageList imageList;
        private System.Windows.Forms.Label statusLabel1;
        private System.Windows.Forms.Label statusLabel2;
        private System.Windows.Forms.ToolStripStatusLabel toolStripStatusLabel;
        private System.Windows.Forms.ToolStripStatusLabel certificateToolStripStatusLabel;
        private System.Windows.Forms.TabPage sitesTabPage;
        private System.Windows.Forms.ListView sitesListView;
        private System.Windows.Forms.ColumnHeader columnHeader11;
        private System.Windows.Forms.ColumnHeader columnHeader13;
        private System.Windows.Forms.ToolStripMenuItem sitesToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem createToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem removeToolStripMenuItem4;
        private System.Windows.Forms.ToolStripMenuItem refreshToolStripMenuItem4;
        private System.Windows.Forms.ToolStripSeparator toolStripMenuItem6;
        private System.Windows.Forms.ToolStripMenuItem startToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem stopToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem installServiceToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem uninstallServiceToolStripMenuItem;
        private System.Windows.Forms.ToolStripSeparator toolStripMenuItem7;
        private System.Windows.Forms.ToolStripMenuItem copyToolStripMenuItem;
        private System.Windows.Forms.ToolStripSeparator toolStripMenuItem8;
    }
}
