using System;
using System.Text;
using System.Windows.Forms;
using MeshInterface;

namespace MeshManageabilityServer
{
    /// <summary>
    /// Shows what a mini router relays: its events and, one line per read, the bytes from the local
    /// client (inbound) or from the remote side, as text and hex. The router calls in from its
    /// network threads, so lines are added on the UI thread; once the window is closed they are
    /// dropped.
    /// </summary>
    public class TrafficViewerForm : Form
    {
        private readonly ListView trafficListView;
        private readonly StatusStrip statusStrip;
        private readonly ToolStripStatusLabel status1Label;

        public TrafficViewerForm(MiniMeshRouter router)
        {
            trafficListView = new ListView();
            trafficListView.Dock = DockStyle.Fill;
            trafficListView.View = View.Details;
            trafficListView.FullRowSelect = true;
            trafficListView.Columns.Add("Time", 90);
            trafficListView.Columns.Add("", 30);
            trafficListView.Columns.Add("Info", 100);
            trafficListView.Columns.Add("Text", 300);
            trafficListView.Columns.Add("Data", 400);
            status1Label = new ToolStripStatusLabel();
            statusStrip = new StatusStrip();
            statusStrip.Items.Add(status1Label);
            Controls.Add(trafficListView);
            Controls.Add(statusStrip);
            ClientSize = new System.Drawing.Size(900, 400);
            Text = "Router Traffic";
        }

        /// <summary>
        /// The router's target, shown in the status bar and the title.
        /// </summary>
        public string Status1
        {
            get { return status1Label.Text; }
            set { status1Label.Text = value; Text = "Router Traffic - " + value; }
        }

        public void ProcessEvent(string info, string message)
        {
            AddLine(new ListViewItem(new string[] { DateTime.Now.ToLongTimeString(), "", info, message, "" }));
        }

        public void ProcessTraffic(bool inbound, string info, byte[] data, int off, int len)
        {
            if (data == null) return;
            StringBuilder text = new StringBuilder(len);
            for (int i = off; i < off + len; i++) { text.Append(((data[i] >= 32) && (data[i] < 127)) ? (char)data[i] : '.'); }
            AddLine(new ListViewItem(new string[] { DateTime.Now.ToLongTimeString(), inbound ? "-->" : "<--", info, text.ToString(), MeshUtils.BytesToHex(data, off, len) }));
        }

        private void AddLine(ListViewItem item)
        {
            if (IsDisposed) return;
            try
            {
                if (InvokeRequired) { BeginInvoke(new MethodInvoker(delegate { trafficListView.Items.Add(item); })); }
                else { trafficListView.Items.Add(item); }
            }
            catch (Exception) { } // The window may be closing
        }
    }
}
