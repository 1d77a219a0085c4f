using System;
using System.Net;
using System.Windows.Forms;
using MeshInterface;

namespace MeshAjaxServer
{
    /// <summary>
    /// Shows the commands of one alert session as they pass: those the browser sends
    /// (ProcessData) and those written back to it (BrowserRawWrite).
    /// </summary>
    public partial class CommandViewerForm : Form
    {
        private AjaxAlertSession session;
        private delegate void ProcessCommandHandler(bool fromBrowser, byte[] buf, int off, int len);

        /// <summary>
        /// At most this many bytes of each command are shown in hex.
        /// </summary>
        private const int MaxShownBytes = 64;

        public CommandViewerForm(AjaxAlertSession session)
        {
            InitializeComponent();
            this.session = session;
            this.Text = String.Format("{0} - {1}", this.Text, session.webname);
        }

        /// <summary>
        /// Called from the session's threads; the bytes are copied before the call is queued on the
        /// UI thread, because the caller reuses its buffer.
        /// </summary>
        public void ProcessCommand(bool fromBrowser, byte[] buf, int off, int len)
        {
            if (this.IsDisposed || (buf == null) || (len < 4)) return;
            if (this.InvokeRequired)
            {
                byte[] copy = new byte[len];
                Array.Copy(buf, off, copy, 0, len);
                this.BeginInvoke(new ProcessCommandHandler(ProcessCommand), new object[] { fromBrowser, copy, 0, len });
                return;
            }

            // Each command starts with its type and total length, both 16 bits in network order.
            AjaxAlertSession.AlertCommands cmd = (AjaxAlertSession.AlertCommands)IPAddress.NetworkToHostOrder((short)BitConverter.ToUInt16(buf, off));
            int cmdlen = IPAddress.NetworkToHostOrder((short)BitConverter.ToUInt16(buf, off + 2)) & 0xFFFF;
            string data = MeshUtils.BytesToHex(buf, off + 4, Math.Min(len - 4, MaxShownBytes));
            if (len - 4 > MaxShownBytes) { data += "..."; }
            ListViewItem item = new ListViewItem(new string[] { DateTime.Now.ToLongTimeString(), fromBrowser ? "Browser" : "Server", cmd.ToString(), cmdlen.ToString(), data });
            commandListView.Items.Add(item);
            commandListView.EnsureVisible(commandListView.Items.Count - 1);
        }

        private void clearToolStripMenuItem_Click(object sender, EventArgs e)
        {
            commandListView.Items.Clear();
        }

        private void closeToolStripMenuItem_Click(object sender, EventArgs e)
        {
            Close();
        }

        private void CommandViewerForm_FormClosing(object sender, FormClosingEventArgs e)
        {
            // Detach from the session, so its next ShowCommandViewer opens a fresh window.
            if (session.CommandViewer == this) { session.CommandViewer = null; }
        }
    }
}
