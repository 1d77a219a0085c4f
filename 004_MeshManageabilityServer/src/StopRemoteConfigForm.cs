using System;
using System.Windows.Forms;
using MeshInterface;

namespace MeshManageabilityServer
{
    /// <summary>
    /// Asks for the node id (64 hex characters) of the agent that should stop Intel AMT remote
    /// configuration. OK is taken only with a valid id, which is then in nodeid.
    /// </summary>
    public class StopRemoteConfigForm : Form
    {
        public byte[] nodeid = null;
        private readonly TextBox nodeIdTextBox;

        public StopRemoteConfigForm()
        {
            Text = "Stop Remote Configuration";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            StartPosition = FormStartPosition.CenterParent;
            ClientSize = new System.Drawing.Size(480, 90);

            Label label = new Label { Text = "Node ID", Location = new System.Drawing.Point(12, 15), AutoSize = true };
            nodeIdTextBox = new TextBox { Location = new System.Drawing.Point(80, 12), Width = 388 };
            Button okButton = new Button { Text = "OK", Location = new System.Drawing.Point(312, 55), DialogResult = DialogResult.None };
            Button cancelButton = new Button { Text = "Cancel", Location = new System.Drawing.Point(393, 55), DialogResult = DialogResult.Cancel };
            okButton.Click += okButton_Click;
            Controls.AddRange(new Control[] { label, nodeIdTextBox, okButton, cancelButton });
            AcceptButton = okButton;
            CancelButton = cancelButton;
        }

        private void okButton_Click(object sender, EventArgs e)
        {
            nodeid = ParseNodeId(nodeIdTextBox.Text);
            if (nodeid == null) { MessageBox.Show(this, "The node id must be 64 hex characters.", Text); return; }
            DialogResult = DialogResult.OK;
        }

        internal static byte[] ParseNodeId(string text)
        {
            string hex = (text ?? "").Trim();
            if (hex.Length != 64) return null;
            try { return MeshUtils.HexToBytes(hex); } catch (Exception) { return null; }
        }
    }
}
