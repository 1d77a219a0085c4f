using System.Windows.Forms;

namespace PlatformManagerServer
{
    /// <summary>
    /// Asks for the name and the first binding of a new web site. The binding information is
    /// IIS's "address:port:host" form, for example "*:8080:".
    /// </summary>
    public class AddWebSiteForm : Form
    {
        private readonly TextBox nameTextBox;
        private readonly ComboBox protocolComboBox;
        private readonly TextBox bindingTextBox;

        public string SiteName { get { return nameTextBox.Text.Trim(); } }
        public string BindProtocol { get { return protocolComboBox.Text; } }
        public string BindInfo { get { return bindingTextBox.Text.Trim(); } }

        public AddWebSiteForm()
        {
            Text = "Create Web Site";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            StartPosition = FormStartPosition.CenterParent;
            ClientSize = new System.Drawing.Size(360, 135);

            Label nameLabel = new Label { Text = "Name", Location = new System.Drawing.Point(12, 15), AutoSize = true };
            nameTextBox = new TextBox { Location = new System.Drawing.Point(90, 12), Width = 258 };
            Label protocolLabel = new Label { Text = "Protocol", Location = new System.Drawing.Point(12, 43), AutoSize = true };
            protocolComboBox = new ComboBox { Location = new System.Drawing.Point(90, 40), Width = 80, DropDownStyle = ComboBoxStyle.DropDownList };
            protocolComboBox.Items.AddRange(new object[] { "http", "https" });
            protocolComboBox.SelectedIndex = 0;
            Label bindingLabel = new Label { Text = "Binding", Location = new System.Drawing.Point(12, 71), AutoSize = true };
            bindingTextBox = new TextBox { Location = new System.Drawing.Point(90, 68), Width = 258, Text = "*:80:" };
            Button okButton = new Button { Text = "OK", Location = new System.Drawing.Point(192, 100), DialogResult = DialogResult.OK };
            Button cancelButton = new Button { Text = "Cancel", Location = new System.Drawing.Point(273, 100), DialogResult = DialogResult.Cancel };
            Controls.AddRange(new Control[] { nameLabel, nameTextBox, protocolLabel, protocolComboBox, bindingLabel, bindingTextBox, okButton, cancelButton });
            AcceptButton = okButton;
            CancelButton = cancelButton;
        }
    }
}
