using System;
using System.Windows.Forms;
using MeshInterface;

namespace MeshManageabilityServer
{
    /// <summary>
    /// Asks the agent of a node for its Intel ME admin account, the credentials setup uses for
    /// that node, and shows the account name and status the agent answers with.
    /// </summary>
    public class SetAmtCredentialsForm : Form
    {
        private readonly CentralManageabilityServer server;
        private readonly TextBox nodeIdTextBox;
        private readonly Label resultLabel;

        public SetAmtCredentialsForm(CentralManageabilityServer server)
        {
            this.server = server;
            Text = "Intel ME Admin Account";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            StartPosition = FormStartPosition.CenterParent;
            ClientSize = new System.Drawing.Size(480, 110);

            Label label = new Label { Text = "Node ID", Location = new System.Drawing.Point(12, 15), AutoSize = true };
            nodeIdTextBox = new TextBox { Location = new System.Drawing.Point(80, 12), Width = 388 };
            resultLabel = new Label { Location = new System.Drawing.Point(12, 45), Size = new System.Drawing.Size(456, 20) };
            Button requestButton = new Button { Text = "Request", Location = new System.Drawing.Point(312, 75) };
            Button closeButton = new Button { Text = "Close", Location = new System.Drawing.Point(393, 75), DialogResult = DialogResult.Cancel };
            requestButton.Click += requestButton_Click;
            Controls.AddRange(new Control[] { label, nodeIdTextBox, resultLabel, requestButton, closeButton });
            AcceptButton = requestButton;
            CancelButton = closeButton;
        }

        private void requestButton_Click(object sender, EventArgs e)
        {
            byte[] nodeid = StopRemoteConfigForm.ParseNodeId(nodeIdTextBox.Text);
            if (nodeid == null) { resultLabel.Text = "The node id must be 64 hex characters."; return; }
            resultLabel.Text = "Waiting for the agent...";
            server.RequestMeAdminAccount(nodeid, "admin", Guid.Empty, OnIntelMeAdminAccount);
        }

        private void OnIntelMeAdminAccount(ILocalSwarmServer sender, byte[] nodeid, string adminuser, string adminpass, int status)
        {
            if (IsDisposed) return;
            string text = String.Format("{0}: account \"{1}\", status {2}", MeshUtils.BytesToHex(nodeid).Substring(0, 8), adminuser, status);
            try { BeginInvoke(new MethodInvoker(delegate { resultLabel.Text = text; })); } catch (Exception) { } // The window may be closing
        }
    }
}
