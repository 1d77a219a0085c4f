/*
 * Serves the server's stored certificates, held as server settings of the certificate type whose
 * value is PEM text, and turns them into ServerCertificate objects or PFX bytes. Reads go through
 * ServerSettingManager.Instance and yield an empty list or null when that instance is null. Each
 * PEM is parsed by the certificate operation object, and the parsed certificate is disposed once
 * its fields are copied. The PFX path exports the database certificate with the given password,
 * then re-imports and re-exports it in PowerShell through a uniquely named temporary file, which
 * is read back and deleted.
 */
using MeshServersCommon;
using MeshServersCommon.code.DB.Managers;
using MeshServersCommon.code.DB.Repositories;
using MeshWebCore.WebApi.Helpers;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using System.Management.Automation;
using System.Text;
using MeshWebCore.Common;
using MeshWebCore.WebApi.Models;

namespace MeshWebCore.WebApi.V13.Models.Repositories
{
    public class ServerCertificatesRepository : IServerCertificatesRepository
    {
        /// <summary>
        /// Each repository instance owns its own operation object, and the certificates it parses
        /// or loads are passed back to its CleanupAndDisposeCert.
        /// </summary>
        private readonly IServerCertificateOperation _serverCertificateOperation = new ServerCertificateOperation();

        /// <summary>
        /// Return full details for all the endpoint certificates stored on the server, including the pem.
        /// </summary>
        public async Task<List<ServerCertificate>> GetServerCertificates(CallerUserInfo callerInfo)
        {
            List<ServerCertificate> serverCertificatesList = new List<ServerCertificate>();
            var mgr = ServerSettingManager.Instance;
            if (mgr != null)
            {
                List<ServerSettingTable> serverSettingsByType = await mgr.GetServerSettingsByType((int)SettingType.Certificate);
                foreach (ServerSettingTable sst in serverSettingsByType)
                {
                    // GetServerCertificate throws for a PEM it cannot parse, so one unreadable
                    // setting fails the whole list.
                    ServerCertificate sc = GetServerCertificate(callerInfo, sst);
                    serverCertificatesList.Add(sc);
                }
            }
            return serverCertificatesList;
        }

        public async Task<ServerCertificate> GetServerCertificate(CallerUserInfo callerInfo, string certificateName)
        {
            ServerCertificate serverCertificate = null;
            var mgr = ServerSettingManager.Instance;
            if (mgr != null)
            {
                ServerSettingTable sst = await mgr.GetSecureSettingAsync(certificateName, (int)SettingType.Certificate);
                // The requested name is used as given, instead of the stored name that the list
                // path trims.
                serverCertificate = GetServerCertificate(callerInfo, sst, certificateName: certificateName);
            }
            return serverCertificate;
        }

        public async Task<byte[]> GetServerCertificatePfxAsync(CallerUserInfo callerInfo, string certificateName, string password, string directory)
        {
            X509Certificate2 cert = await _serverCertificateOperation.GetCertificateFromDbAsync(certificateName, callerInfo);
            // The password protects these bytes and is reused for the PowerShell import and the
            // final export, so the returned PFX opens with the same password. The finally block
            // disposes the certificate whether or not the export throws.
            byte[] bytes = cert.Export(X509ContentType.Pfx, password);

            try
            {
                return ExportCertificateUsingPowerShell(bytes, password, directory);
            }
            finally
            {
                _serverCertificateOperation.CleanupAndDisposeCert(cert);
            }
        }

        private byte[] ExportCertificateUsingPowerShell(byte[] certBytes, string pfxPasswordOut, string directory)
        {
            // The N format gives 32 hex digits with no hyphens, so separate calls write separate
            // files in the given directory, which must exist and be writable.
            string tempFilename = Path.Combine(directory, "PfxTempFile_" + Guid.NewGuid().ToString("N") + ".pfx");

            StringBuilder byteString = new StringBuilder();
            // Builds a PowerShell array literal; example: bytes 10 and 255 become 0x0a,0xff, with
            // no comma after the last item.
            for (int i = 0; i < certBytes.Length; i++)
            {
                byteString.AppendFormat("0x{0:x2}", certBytes[i]);
                if (i != certBytes.Length - 1) { byteString.Append(","); }
            }

            // Both values are pasted into single-quoted script literals, so embedded quotes must
            // be doubled or they would close the literal.
            string quotedPassword = EscapeSingleQuoted(pfxPasswordOut);
            string quotedFilename = EscapeSingleQuoted(tempFilename);

            using (PowerShell ps = PowerShell.Create())
            {
                ps.AddScript("[byte[]]$byte_array = " + byteString);
                ps.AddScript("$Cert = New-Object System.Security.Cryptography.X509Certificates.X509Certificate2");
                // The Exportable flag keeps the private key exportable so Export-PfxCertificate
                // can write it out.
                ps.AddScript("$Cert.Import([byte[]]$byte_array,'" + quotedPassword + "', 'Exportable')");
                // ConvertTo-SecureString needs -Force alongside -AsPlainText to accept a plain
                // string.
                ps.AddScript("$NewPwd = ConvertTo-SecureString -String '" + quotedPassword + "' -Force -AsPlainText");
                String scriptText;
                // BuildChain adds the certificate's chain to the file, and AES256_SHA256 sets how
                // the file's contents are encrypted.
                scriptText = "Export-PfxCertificate -Cert $Cert -FilePath '" + quotedFilename + "' " +
                    " -ChainOption BuildChain -Password $NewPwd -CryptoAlgorithmOption AES256_SHA256";
                ps.AddScript(scriptText);
                ps.Invoke();

                // Errors written by the scripts do not make Invoke throw by themselves, so
                // HadErrors is checked to stop before the file read.
                if (ps.HadErrors)
                {
                    throw new Exception("error converting cert byte[] to pfx at ExportCertificateUsingPowerShell");
                }
            }

            // The file name is unique per call, so each export writes and then deletes its own path.
            byte[] byteArray = File.ReadAllBytes(tempFilename); //read pfx as byte array
            File.Delete(tempFilename); //clean up tempfile

            return byteArray;
        }

        /// <summary>
        /// Doubles every single-quote character so the value stays literal inside a PowerShell single-quoted string.
        /// </summary>
        private static string EscapeSingleQuoted(string value)
        {
            // A null value passes through as null; concatenated into the script it becomes an
            // empty literal.
            if (value == null)
            {
                return null;
            }

            StringBuilder escaped = new StringBuilder(value.Length);
            foreach (char ch in value)
            {
                escaped.Append(ch);
                // Typographic single quotes are doubled as well, since PowerShell accepts them as
                // quote characters too. Example: O'Brien becomes O''Brien.
                if (ch == '\'' || ch == '\u2018' || ch == '\u2019' || ch == '\u201A' || ch == '\u201B')
                {
                    escaped.Append(ch);
                }
            }
            return escaped.ToString();
        }

        public byte[] ConvertToCer(CallerUserInfo callerInfo, string pem)
        {
            return _serverCertificateOperation.ConvertFromPemToCer(pem, callerInfo);
        }


        /// <summary>
        /// The stored value is parsed as-is and also returned as PemWithKey, while Pem is rebuilt
        /// from the parsed certificate. CommonName is the first CN attribute of the subject,
        /// falling back to the simple name when there is none.
        /// </summary>
        private ServerCertificate GetServerCertificate(CallerUserInfo callerInfo, ServerSettingTable sst, string certificateName = null)
        {

            X509Certificate2 certificate = _serverCertificateOperation.GetCertificateObjectFromPem(sst.Value, callerInfo);
            string name = certificateName ?? sst.Name.Trim();

            if (certificate == null)
            {
                throw new Exception($"Cannot parse certificate {name} into X509Certificate2 object.");
            }

            try
            {
                ServerCertificate sc = new ServerCertificate()
                {
                    Name = name,
                    NotBefore = certificate.NotBefore,
                    NotAfter = certificate.NotAfter,
                    HasPrivateKey = certificate.HasPrivateKey,
                    Thumbprint = certificate.Thumbprint,
                    Pem = CertificateOperations.CertToPem(certificate),
                    LastModified = sst.LastModified,
                    PemWithKey = sst.Value
                };

                string[] commonNames = CertificateOperations.GetCertificateSubjectAttribute("CN", certificate);

                sc.CommonName = (commonNames.Length > 0) ? commonNames.First() : certificate.GetNameInfo(X509NameType.SimpleName, false);
                sc.NotBefore = DateTime.SpecifyKind(sc.NotBefore, DateTimeKind.Utc);
                sc.NotAfter = DateTime.SpecifyKind(sc.NotAfter, DateTimeKind.Utc);
                sc.LastModified = DateTime.SpecifyKind(sc.LastModified, DateTimeKind.Utc);

                return sc;
            }
            finally
            {
                // Runs after sc is built, so the returned object holds only copied values, not the
                // certificate.
                _serverCertificateOperation.CleanupAndDisposeCert(certificate);
            }


        }



    }
}
