using System;
using System.Net;
using System.Windows.Forms;
using MeshInterface;

namespace MeshServer
{
    /// <summary>
    /// Shows the command blocks exchanged with one agent or one console, one line per block:
    /// time, direction, block type, block length and the bytes in hex.
    /// </summary>
    public class CommandViewerForm : Form
    {
        private readonly MeshAgent agent = null;
        private readonly MeshConsole console = null;
        private ListView commandListView;

        public CommandViewerForm(MeshAgent agent)
        {
            this.agent = agent;
            InitializeComponent("Agent Commands - " + agent.Name + " - " + agent.GetEndPoint());
        }

        public CommandViewerForm(MeshConsole console)
        {
            this.console = console;
            InitializeComponent("Console Commands - " + console.AuthUser + " - " + console.EndPoint);
        }

        private void InitializeComponent(string title)
        {
            commandListView = new ListView();
            commandListView.Dock = DockStyle.Fill;
            commandListView.View = View.Details;
            commandListView.FullRowSelect = true;
            commandListView.Columns.Add("Time", 90);
            commandListView.Columns.Add("", 30);
            commandListView.Columns.Add("Command", 140);
            commandListView.Columns.Add("Length", 60);
            commandListView.Columns.Add("Data", 500);
            Controls.Add(commandListView);
            ClientSize = new System.Drawing.Size(820, 400);
            Text = title;
            FormClosed += new FormClosedEventHandler(CommandViewerForm_FormClosed);
        }

        /// <summary>
        /// Called from the connection's threads with a buffer that starts with a block header:
        /// a 16-bit type and a 16-bit length, both big-endian.
        /// </summary>
        public void ProcessCommand(bool inbound, byte[] buffer, int off, int len)
        {
            if ((buffer == null) || (len < 4)) return;
            ProtocolBlocks cmd = (ProtocolBlocks)IPAddress.NetworkToHostOrder((short)BitConverter.ToUInt16(buffer, off));
            ushort cmdlen = (ushort)IPAddress.NetworkToHostOrder((short)BitConverter.ToUInt16(buffer, off + 2));
            ListViewItem item = new ListViewItem(new string[] { DateTime.Now.ToLongTimeString(), inbound ? "<--" : "-->", cmd.ToString(), cmdlen.ToString(), MeshUtils.BytesToHex(buffer, off, len) });
            try { BeginInvoke(new MethodInvoker(delegate { commandListView.Items.Add(item); })); } catch (Exception) { } // The window may be closing
        }

        private void CommandViewerForm_FormClosed(object sender, FormClosedEventArgs e)
        {
            // Closed by the user: the owner lets go of this window, so the next show opens a new one.
            if (agent != null && agent.CommandViewer == this) { agent.HideCommandViewer(); }
            if (console != null) { console.HideCommandViewer(); }
        }
    }
}
