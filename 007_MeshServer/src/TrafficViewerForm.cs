using System;
using System.Text;
using System.Windows.Forms;
using MeshInterface;

namespace MeshServer
{
    /// <summary>
    /// Shows the raw traffic of a console's direct (cookie) connection, one line per read or
    /// write: time, direction, the caller's label and the bytes as text and hex.
    /// </summary>
    public class TrafficViewerForm : Form
    {
        private readonly MeshConsole console;
        private ListView trafficListView;

        public TrafficViewerForm(MeshConsole console)
        {
            this.console = console;
            trafficListView = new ListView();
            trafficListView.Dock = DockStyle.Fill;
            trafficListView.View = View.Details;
            trafficListView.FullRowSelect = true;
            trafficListView.Columns.Add("Time", 90);
            trafficListView.Columns.Add("", 30);
            trafficListView.Columns.Add("Info", 80);
            trafficListView.Columns.Add("Text", 300);
            trafficListView.Columns.Add("Data", 400);
            Controls.Add(trafficListView);
            ClientSize = new System.Drawing.Size(900, 400);
            Text = "Console Traffic - " + console.AuthUser + " - " + console.EndPoint;
            FormClosed += new FormClosedEventHandler(TrafficViewerForm_FormClosed);
        }

        /// <summary>
        /// Called from the console's threads with the bytes just read (inbound) or written.
        /// </summary>
        public void ProcessTraffic(bool inbound, string info, byte[] data, int off, int len)
        {
            if (data == null) return;
            StringBuilder text = new StringBuilder(len);
            for (int i = off; i < off + len; i++) { text.Append(((data[i] >= 32) && (data[i] < 127)) ? (char)data[i] : '.'); }
            ListViewItem item = new ListViewItem(new string[] { DateTime.Now.ToLongTimeString(), inbound ? "<--" : "-->", info, text.ToString(), MeshUtils.BytesToHex(data, off, len) });
            try { BeginInvoke(new MethodInvoker(delegate { trafficListView.Items.Add(item); })); } catch (Exception) { } // The window may be closing
        }

        private void TrafficViewerForm_FormClosed(object sender, FormClosedEventArgs e)
        {
            // Closed by the user: the console lets go of this window, so the next show opens a new one.
            console.HideCommandViewer();
        }
    }
}
