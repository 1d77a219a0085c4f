using System;
using System.Collections;
using System.Windows.Forms;

namespace MeshServer
{
    /// <summary>
    /// Lists the tunnels of the connected consoles: the relays this server carries and the
    /// forwards it passes to other swarm servers.
    /// </summary>
    public class RelayForm : Form
    {
        private readonly CentralServer server;
        private ListView relayListView;

        public RelayForm(CentralServer server)
        {
            this.server = server;
            relayListView = new ListView();
            relayListView.Dock = DockStyle.Fill;
            relayListView.View = View.Details;
            relayListView.FullRowSelect = true;
            relayListView.Columns.Add("Console", 160);
            relayListView.Columns.Add("Target", 200);
            relayListView.Columns.Add("State", 100);
            relayListView.Columns.Add("To Agent", 90);
            relayListView.Columns.Add("From Agent", 90);
            Button refreshButton = new Button();
            refreshButton.Text = "&Refresh";
            refreshButton.Dock = DockStyle.Bottom;
            refreshButton.Click += new EventHandler(refreshButton_Click);
            Controls.Add(relayListView);
            Controls.Add(refreshButton);
            ClientSize = new System.Drawing.Size(660, 300);
            Text = "Relays";
            refreshButton_Click(this, null);
        }

        private void refreshButton_Click(object sender, EventArgs e)
        {
            relayListView.BeginUpdate();
            relayListView.Items.Clear();
            if (server != null)
            {
                ArrayList consoles;
                lock (server.consoles) { consoles = new ArrayList(server.consoles.Values); }
                foreach (MeshConsole c in consoles)
                {
                    string name = c.AuthUser + " " + c.EndPoint;
                    foreach (TcpRelay relay in new ArrayList(c.RelayConnections.Values))
                    {
                        string state = relay.connected ? "Connected" : (relay.tryingconnect ? "Connecting" : "Idle");
                        relayListView.Items.Add(new ListViewItem(new string[] { name, (relay.endpoint == null) ? "" : relay.endpoint.ToString(), state, Convert.ToString(relay.bytesToAgent), Convert.ToString(relay.bytesFromAgent) }));
                    }
                    foreach (TcpForward forward in new ArrayList(c.ForwardConnections.Values))
                    {
                        relayListView.Items.Add(new ListViewItem(new string[] { name, "Swarm server #" + forward.server.serverid, "Forward (" + forward.state + ")", "", "" }));
                    }
                }
            }
            relayListView.EndUpdate();
        }
    }
}
