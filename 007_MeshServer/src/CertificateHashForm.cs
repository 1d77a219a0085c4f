using System;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Windows.Forms;
using MeshInterface;

namespace MeshServer
{
    /// <summary>
    /// Shows the hashes of the server certificate: the certificate's SHA1 and SHA256 and the
    /// SHA256 of its public key, which is the server's node id.
    /// </summary>
    public class CertificateHashForm : Form
    {
        public CertificateHashForm(X509Certificate2 cert)
        {
            TextBox hashTextBox = new TextBox();
            hashTextBox.Multiline = true;
            hashTextBox.ReadOnly = true;
            hashTextBox.Dock = DockStyle.Fill;
            hashTextBox.Font = new System.Drawing.Font(System.Drawing.FontFamily.GenericMonospace, 9);
            Button okButton = new Button();
            okButton.Text = "OK";
            okButton.Dock = DockStyle.Bottom;
            okButton.DialogResult = DialogResult.OK;
            Controls.Add(hashTextBox);
            Controls.Add(okButton);
            AcceptButton = okButton;
            ClientSize = new System.Drawing.Size(620, 160);
            Text = "Certificate Hashs";
            if (cert == null) { hashTextBox.Text = "(No Certificate)"; return; }
            using (SHA256 sha256 = SHA256.Create())
            {
                hashTextBox.Text = "Subject: " + cert.Subject + "\r\n"
                    + "Certificate SHA1: " + cert.Thumbprint + "\r\n"
                    + "Certificate SHA256: " + MeshUtils.BytesToHex(sha256.ComputeHash(cert.RawData)) + "\r\n"
                    + "Public Key SHA256: " + MeshUtils.BytesToHex(MeshUtils.GetKeyHash(cert));
            }
            hashTextBox.Select(0, 0);
        }
    }
}
