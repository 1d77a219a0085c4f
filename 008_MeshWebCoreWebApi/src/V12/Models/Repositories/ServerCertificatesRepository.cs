/*
 * Reads certificate settings from the server settings store and turns each into a
 * ServerCertificate by parsing its stored PEM. Can also return a stored certificate as PFX bytes,
 * re-exported through PowerShell so the chain is built into the file. Every X509Certificate2 these
 * methods obtain is handed to CleanupAndDisposeCert in a finally block once its values are copied
 * or exported. When ServerSettingManager.Instance is null, the list comes back empty and the
 * lookup by name returns null.
 */
using MeshServersCommon;
using MeshServersCommon.code.DB.Managers;
using MeshServersCommon.code.DB.Repositories;
using MeshWebCore.Common;
using MeshWebCore.WebApi.Helpers;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Management.Automation;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading.Tasks;
using MeshWebCore.WebApi.Models;

namespace MeshWebCore.WebApi.V12.Models.Repositories
{
    public class ServerCertificatesRepository : IServerCertificatesRepository
    {
        #region Fields

        /// <summary>
        /// Created inline rather than injected. It does all PEM parsing, conversion, database
        /// retrieval and cleanup of certificate objects here.
        /// </summary>
        private readonly IServerCertificateOperation _serverCertificateOperation = new ServerCertificateOperation();         // to pass info from X509Certificate2 cert to into ServerCertificate object

        #endregion

        #region Methods

        /// <summary>
        /// A setting that fails to parse throws from the private mapper, which fails the whole list
        /// instead of skipping that entry.
        /// </summary>
        public async Task<List<ServerCertificate>> GetServerCertificates(CallerUserInfo callerInfo)   // get list of all server certificates from server
        {
            var serverCertificatesList = new List<ServerCertificate>();

            var instance = ServerSettingManager.Instance;
            if (instance != null)
            {
                var serverSettingTables = await instance.GetServerSettingsByType((int)SettingType.Certificate);

                foreach (var sst in serverSettingTables)
                {
                    ServerCertificate sc = GetServerCertificate(callerInfo, sst);
                    serverCertificatesList.Add(sc);
                }
            }

            return serverCertificatesList;
        }

        /// <summary>
        /// Passes the requested name through, so the result carries it rather than the stored
        /// setting's trimmed name.
        /// </summary>
        public async Task<ServerCertificate> GetServerCertificate(CallerUserInfo callerInfo, string certificateName)    // get single server certificate from server by name
        {
            ServerCertificate serverCertificate = null;
            var instance = ServerSettingManager.Instance;
            if (instance != null)
            {
                var sst = await instance.GetSecureSettingAsync(certificateName, (int)SettingType.Certificate);
                serverCertificate = GetServerCertificate(callerInfo, sst, certificateName);
            }

            return serverCertificate;
        }

        /// <summary>
        /// Exports the certificate once with .NET to get PFX bytes under the given password, then
        /// has PowerShell import those bytes and export them again. The same password protects both
        /// files. The certificate is cleaned up in finally, even when the PowerShell step throws.
        /// </summary>
        public async Task<byte[]> GetServerCertificatePfxAsync(CallerUserInfo callerInfo, string certificateName, string password, string directory)    // get the Server Certificate pfx from server
        {
            X509Certificate2 x509Cert = await _serverCertificateOperation.GetCertificateFromDbAsync(certificateName, callerInfo);
            byte[] certBytes = x509Cert.Export(X509ContentType.Pfx, password);

            try
            {
                // On earlier version than .NET 7, the Export(X509ContentType.Pfx) does not export the certificate chain.
                // Workaround: use powershell to export the cert from byte[]
                byte[] pfxFromPowerShell = ExportCertificateUsingPowerShell(certBytes, password, directory);
                return pfxFromPowerShell;
            }
            finally
            {
                _serverCertificateOperation.CleanupAndDisposeCert(x509Cert);
            }
        }

        /// <summary>
        /// Writes the PFX to a temporary file in the given directory, reads it back and deletes it.
        /// The directory must already exist and be writable.
        /// </summary>
        private byte[] ExportCertificateUsingPowerShell(byte[] certBytes, string pfxPasswordOut, string directory)
        {
            // Format "N" gives 32 hex digits without hyphens, so each call writes its own file and
            // concurrent exports do not collide.
            string pfxTempFile = System.IO.Path.Combine(directory, "PfxTempFile_" + Guid.NewGuid().ToString("N") + ".pfx"); ;

            // convert the byte array into string to be use in powershell
            StringBuilder sb = new StringBuilder();
            // Builds a PowerShell array literal from the bytes. Bytes 0x1F and 0xA0 become
            // "0x1f,0xa0", with no comma after the last byte.
            for (int i = 0; i < certBytes.Length; i++)
            {
                string hex = "0x" + string.Format("{0:x2}", certBytes[i]);
                sb.Append(hex);
                if (i != certBytes.Length - 1)
                {
                    sb.Append(",");
                }
            }

            // Both values are placed inside single-quoted script literals, so a quote in the
            // password or path must not end the literal early.
            string escapedPassword = EscapePowerShellSingleQuoted(pfxPasswordOut);
            string escapedTempFile = EscapePowerShellSingleQuoted(pfxTempFile);

            // use powershell to export the certificate to pfx
            using (PowerShell ps = PowerShell.Create())
            {
                ps.AddScript("[byte[]]$byte_array = " + sb);
                ps.AddScript("$Cert = New-Object System.Security.Cryptography.X509Certificates.X509Certificate2");
                // 'Exportable' lets the private key be written out again by Export-PfxCertificate
                // in the next steps.
                ps.AddScript("$Cert.Import([byte[]]$byte_array,'" + escapedPassword + "', 'Exportable')");
                ps.AddScript("$NewPwd = ConvertTo-SecureString -String '" + escapedPassword + "' -Force -AsPlainText");
                // BuildChain adds whichever chain certificates can be built on this machine.
                // AES256_SHA256 sets the encryption for the exported file.
                string psScript = "Export-PfxCertificate -Cert $Cert -FilePath '" + escapedTempFile + "'  -ChainOption BuildChain -Password $NewPwd -CryptoAlgorithmOption AES256_SHA256";

                ps.AddScript(psScript);
                ps.Invoke();

                // The temp file is not read when any error was recorded. The generic Exception
                // carries none of PowerShell's error details.
                if (ps.HadErrors)
                {
                    throw new Exception("error converting cert byte[] to pfx at ExportCertificateUsingPowerShell");
                }
            }

            byte[] fileBytes = System.IO.File.ReadAllBytes(pfxTempFile);
            System.IO.File.Delete(pfxTempFile);

            return fileBytes;
        }

        // PowerShell single-quoted strings end at any single quote mark, so each one is doubled
        private static string EscapePowerShellSingleQuoted(string value)
        {
            if (value == null)
            {
                return null;
            }

            // For example, "it's" becomes "it''s", which PowerShell reads back as the original
            // text inside a single-quoted string.
            return value
                .Replace("'", "''")
                .Replace("\u2018", "\u2018\u2018")
                .Replace("\u2019", "\u2019\u2019")
                .Replace("\u201A", "\u201A\u201A")
                .Replace("\u201B", "\u201B\u201B");
        }

        /// <summary>
        /// Delegates to the certificate operation with the caller info, and returns its bytes
        /// unchanged.
        /// </summary>
        public byte[] ConvertToCer(CallerUserInfo callerInfo, string pem)
        {
            return _serverCertificateOperation.ConvertFromPemToCer(pem, callerInfo);
        }

        /// <summary>
        /// An explicit certificateName overrides the stored name. Otherwise the setting's name is
        /// used, trimmed. A PEM that cannot be parsed throws before the try, so there is no
        /// certificate to clean up on that path.
        /// </summary>
        private ServerCertificate GetServerCertificate(CallerUserInfo callerInfo, ServerSettingTable sst, string certificateName = null)
        {
            X509Certificate2 serverCertificateX509 = _serverCertificateOperation.GetCertificateObjectFromPem(sst.Value, callerInfo);
            string certificateNameString = certificateName ?? sst.Name.Trim();

            if (serverCertificateX509 == null)
            {
                throw new Exception("Cannot parse certificate " + certificateNameString + " into X509Certificate2 object.");
            }

            try
            {
                ServerCertificate serverCertificate = new ServerCertificate
                {
                    Name = certificateNameString,
                    NotBefore = serverCertificateX509.NotBefore,
                    NotAfter = serverCertificateX509.NotAfter,
                    HasPrivateKey = serverCertificateX509.HasPrivateKey,
                    Thumbprint = serverCertificateX509.Thumbprint,
                    Pem = CertificateOperations.CertToPem(serverCertificateX509),
                    LastModified = sst.LastModified,
                    PemWithKey = sst.Value
                };

                // Uses the first CN in the subject. When the subject has none, it falls back to
                // GetNameInfo with SimpleName, which .NET fills from other subject or alternative
                // name parts.
                var commonNames = CertificateOperations.GetCertificateSubjectAttribute("CN", serverCertificateX509);
                serverCertificate.CommonName = commonNames.Length > 0
                    ? commonNames.First()
                    : serverCertificateX509.GetNameInfo(X509NameType.SimpleName, false);
                
                serverCertificate.NotBefore = DateTime.SpecifyKind(serverCertificate.NotBefore, DateTimeKind.Utc);
                serverCertificate.NotAfter = DateTime.SpecifyKind(serverCertificate.NotAfter, DateTimeKind.Utc);      
                // LastModified is marked UTC without its value being shifted.
                serverCertificate.LastModified = DateTime.SpecifyKind(serverCertificate.LastModified, DateTimeKind.Utc);
               
                // Every field is already copied as a string, date or flag, so the certificate can
                // be cleaned up in finally without affecting the returned object.
                return serverCertificate;
            }
            finally
            {
                _serverCertificateOperation.CleanupAndDisposeCert(serverCertificateX509);
            }
        }
        #endregion
    }
}
