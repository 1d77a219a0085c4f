using System;
using System.Windows.Forms;
using MeshInterface;

namespace MeshServer
{
    /// <summary>
    /// Shows the APF messages exchanged with one Intel AMT CIRA connection, one line per message:
    /// time, direction, message, text and the bytes in hex.
    /// </summary>
    public class CommandViewerAmtForm : Form
    {
        private readonly MeshAmt amt;
        private ListView commandListView;

        public CommandViewerAmtForm(MeshAmt amt)
        {
            this.amt = amt;
            commandListView = new ListView();
            commandListView.Dock = DockStyle.Fill;
            commandListView.View = View.Details;
            commandListView.FullRowSelect = true;
            commandListView.Columns.Add("Time", 90);
            commandListView.Columns.Add("", 30);
            commandListView.Columns.Add("Command", 200);
            commandListView.Columns.Add("Info", 200);
            commandListView.Columns.Add("Data", 400);
            Controls.Add(commandListView);
            ClientSize = new System.Drawing.Size(920, 400);
            Text = "Intel AMT Commands - " + amt.Name + " - " + amt.endpoint;
            FormClosed += new FormClosedEventHandler(CommandViewerAmtForm_FormClosed);
        }

        /// <summary>
        /// Called from the connection's threads. A len of -1 means the whole data array; data may
        /// be null when the message has no bytes to show.
        /// </summary>
        public void ProcessCommand(bool inbound, MeshAmt.APFProtocol command, string text, byte[] data, int off, int len)
        {
            string hex = "";
            if (data != null)
            {
                if (len == -1) { len = data.Length - off; }
                hex = MeshUtils.BytesToHex(data, off, len);
            }
            ListViewItem item = new ListViewItem(new string[] { DateTime.Now.ToLongTimeString(), inbound ? "-->" : "<--", command.ToString(), text ?? "", hex });
            try { BeginInvoke(new MethodInvoker(delegate { commandListView.Items.Add(item); })); } catch (Exception) { } // The window may be closing
        }

        private void CommandViewerAmtForm_FormClosed(object sender, FormClosedEventArgs e)
        {
            // Closed by the user: the connection lets go of this window, so the next show opens a new one.
            if (amt.CommandViewer == this) { amt.HideCommandViewer(); }
        }
    }
}
