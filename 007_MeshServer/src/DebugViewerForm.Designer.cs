namespace MeshServer
{
    partial class DebugViewerForm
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
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(DebugViewerForm));
            this.mainTextBox = new System.Windows.Forms.TextBox();
            this.refreshInfoButton = new System.Windows.Forms.Button();
            this.panel1 = new System.Windows.Forms.Panel();
            this.refreshLogButton = new System.Windows.Forms.Button();
            this.menuStrip = new System.Windows.Forms.MenuStrip();
            this.fileToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.refreshInfoToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.refreshLogToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.deleteLogToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.toolStripMenuItem1 = new System.Windows.Forms.ToolStripSeparator();
            this.closeToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.panel1.SuspendLayout();
            this.menuStrip.SuspendLayout();
            this.SuspendLayout();
            // 
            // mainTextBox
            // 
            this.mainTextBox.Dock = System.Windows.Forms.DockStyle.Fill;
            this.mainTextBox.Location = new System.Drawing.Point(0, 24);
            this.mainTextBox.Multiline = true;
            this.mainTextBox.Name = "mainTextBox";
            this.mainTextBox.ReadOnly = true;
            this.mainTextBox.Size = new System.Drawing.Size(492, 396);
            this.mainTextBox.TabIndex = 0;
            // 
            // refreshInfoButton
            // 
            this.refreshInfoButton.Location = new System.Drawing.Point(3, 3);
            this.refreshInfoButton.Name = "refreshInfoButton";
            this.refreshInfoButton.Size = new System.Drawing.Size(127, 33);
            this.refreshInfoButton.TabIndex = 1;
            this.refreshInfoButton.Text = "Refresh Info";
            this.refreshInfoButton.UseVisualStyleBackColor = true;
            this.refreshInfoButton.Click += new System.EventHandler(this.refreshButton_Click);
            // 
            // panel1
            // 
            this.panel1.Controls.Add(this.refreshLogButton);
            this.panel1.Controls.Add(this.refreshInfoButton);
            this.panel1.Dock = System.Windows.Forms.DockStyle.Bottom;
            this.panel1.Location = new System.Drawing.Point(0, 420);
            this.panel1.Name = "panel1";
            this.panel1.Size = new System.Drawing.Size(492, 39);
            this.panel1.TabIndex = 2;
            // 
            // refreshLogButton
            // 
            this.refreshLogButton.Location = new System.Drawing.Point(136, 3);
            this.refreshLogButton.Name = "refreshLogButton";
            this.refreshLogButton.Size = new System.Drawing.Size(127, 34);
            this.refreshLogButton.TabIndex = 2;
            this.refreshLogButton.Text = "Refresh Log";
            this.refreshLogButton.UseVisualStyleBackColor = true;
            this.refreshLogButton.Click += new System.EventHandler(this.refreshLogButton_Click);
            // 
            // menuStrip
            // 
            this.menuStrip.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.fileToolStripMenuItem});
            this.menuStrip.Location = new System.Drawing.Point(0, 0);
            this.menuStrip.Name = "menuStrip";
            this.menuStrip.Size = new System.Drawing.Size(492, 24);
            this.menuStrip.TabIndex = 3;
            this.menuStrip.Text = "menuStrip1";
            // 
            // fileToolStripMenuItem
            // 
            this.fileToolStripMenuItem.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.refreshInfoToolStripMenuItem,
            this.refreshLogToolStripMenuItem,
            this.deleteLogToolStripMenuItem,
            this.toolStripMenuItem1,
            this.closeToolStripMenuItem});
            this.fileToolStripMenuItem.Name = "fileToolStripMenuItem";
            this.fileToolStripMenuItem.Size = new System.Drawing.Size(37, 20);
            this.fileToolStripMenuItem.Text = "&File";
            // 
            // refreshInfoToolStripMenuItem
            // 
            this.refreshInfoToolStripMenuItem.Name = "refreshInfoToolStripMenuItem";
            this.refreshInfoToolStripMenuItem.Size = new System.Drawing.Size(152, 22);
            this.refreshInfoToolStripMenuItem.Text = "Refresh &info";
            this.refreshInfoToolStripMenuItem.Click += new System.EventHandler(this.refreshButton_Click);
            // 
            // refreshLogToolStripMenuItem
            // 
            this.refreshLogToolStripMenuItem.Name = "refreshLogToolStripMenuItem";
            this.refreshLogToolStripMenuItem.Size = new System.Drawing.Size(152, 22);
            this.refreshLogToolStripMenuItem.Text = "Refresh &log";
            this.refreshLogToolStripMenuItem.Click += new System.EventHandler(this.refreshLogButton_Click);
            // 
            // deleteLogToolStripMenuItem
            // 
            this.deleteLogToolStripMenuItem.Name = "deleteLogToolStripMenuItem";
            this.deleteLogToolStripMenuItem.Size = new System.Drawing.Size(152, 22);
            this.deleteLogToolStripMenuItem.Text = "&Delete log...";
            this.deleteLogToolStripMenuItem.Click += new System.EventHandler(this.deleteLogToolStripMenuItem_Click);
            // 
            // toolStripMenuItem1
            // 
            this.toolStripMenuItem1.Name = "toolStripMenuItem1";
            this.toolStripMenuItem1.Size = new System.Drawing.Size(149, 6);
            // 
            // closeToolStripMenuItem
            // 
            this.closeToolStripMenuItem.Name = "closeToolStripMenuItem";
            this.closeToolStripMenuItem.Size = new System.Drawing.Size(152, 22);
            this.closeToolStripMenuItem.Text = "&Close";
            this.closeToolStripMenuItem.Click += new System.EventHandler(this.closeToolStripMenuItem_Click);
            // 
            // DebugViewerForm
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(492, 459);
            this.Controls.Add(this.mainTextBox);
            this.Controls.Add(this.panel1);
            this.Controls.Add(this.menuStrip);
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.MainMenuStrip = this.menuStrip;
            this.Name = "DebugViewerForm";
            this.Text = "Debug Viewer";
            this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.DebugViewerForm_FormClosing);
            this.panel1.ResumeLayout(false);
            this.menuStrip.ResumeLayout(false);
            this.menuStrip.PerformLayout();
            this.ResumeLayout(false);
            this.PerformLayout();

        }

        #endregion

        private System.Windows.Forms.TextBox mainTextBox;
        private System.Windows.Forms.Button refreshInfoButton;
        private System.Windows.Forms.Panel panel1;
        private System.Windows.Forms.Button refreshLogButton;
        private System.Windows.Forms.MenuStrip menuStrip;
        private System.Windows.Forms.ToolStripMenuItem fileToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem refreshInfoToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem refreshLogToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem deleteLogToolStripMenuItem;
        private System.Windows.Forms.ToolStripSeparator toolStripMenuItem1;
        private System.Windows.Forms.ToolStripMenuItem closeToolStripMenuItem;
    }
}
