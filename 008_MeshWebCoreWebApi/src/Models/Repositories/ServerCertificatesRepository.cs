/*
 * Reads certificates stored as certificate-type server settings, turns each into a
 * ServerCertificate summary, and exports a named certificate as a password-protected PFX. The list
 * lookup and the single lookup both go through ServerSettingManager.Instance. They then share one
 * private builder that parses the stored PEM through the operation object, copies dates,
 * thumbprint and names, and disposes the parsed certificate. PFX export loads the certificate from
 * the database, exports it with the password, then re-exports it through an in-process PowerShell
 * script that writes a temporary file in the caller's directory.
 */
using System;
using System.Collections.Generic;
using MeshWebCore.Common;
using MeshServersCommon;
using MeshServersCommon.code.DB.Managers;
using MeshServersCommon.code.DB.Repositories;
using System.Linq;
using System.Threading.Tasks;
using System.Security.Cryptography.X509Certificates;
using System.IO;
using System.Text;
using System.Security.Cryptography;
using System.Management.Automation;
using System.Web.UI.WebControls.WebParts;
using MeshWebCore.WebApi.Helpers;

namespace MeshWebCore.WebApi.Models.Repositories
{
    public class ServerCertificatesRepository : IServerCertificatesRepository
    {
      
        /// <summary>
        /// One operation instance per repository does all parsing, loading, export and disposal.
        /// </summary>
        private readonly IServerCertificateOperation _serverCertificateOperation = new ServerCertificateOperation();
        
        public async Task<List<ServerCertificate>> GetServerCertificates(CallerUserInfo callerInfo)
        {
            var serverCertificatesList = new List<ServerCertificate>();

            
            ServerSettingManager mgr = ServerSettingManager.Instance;            
            // When the settings manager instance is null, the empty list is returned rather than
            // an error.
            if (mgr != null)
            {
                List<ServerSettingTable> sstList = await mgr.GetServerSettingsByType((int)SettingType.Certificate);

                // Settings are parsed one by one; an exception from any one certificate, such as
                // an unparsable value, escapes and no list is returned.
                foreach (ServerSettingTable sst in sstList)
                {
                    var sCert = GetServerCertificate(callerInfo, sst);
                    serverCertificatesList.Add(sCert);
                }
                
            }

            return serverCertificatesList;
        }

        public async Task<ServerCertificate> GetServerCertificate(CallerUserInfo callerInfo, string certificateName)
        {
            ServerCertificate serverCertificate = null;


            ServerSettingManager mgr = ServerSettingManager.Instance;
            // Null is returned only when the manager instance is null.
            if (mgr != null)
            {
                ServerSettingTable sst = await mgr.GetSecureSettingAsync(certificateName, (int)SettingType.Certificate);

                // Passing certificateName makes it the returned name instead of the stored setting
                // name.
                serverCertificate = GetServerCertificate(callerInfo, sst, certificateName);

            }

            return serverCertificate;
        }

        public async Task<byte[]> GetServerCertificatePfxAsync(CallerUserInfo callerInfo, string certificateName, string password, string directory)
        {
            
            var openSslCertificateObj = await _serverCertificateOperation.GetCertificateFromDbAsync(certificateName, callerInfo);
            
            // This first export embeds the password, and the PowerShell step must import it with
            // that same password.
            var exportedBytes = openSslCertificateObj.Export(X509ContentType.Pfx, password);
            try
            {                
                return ExportCertificateUsingPowerShell(exportedBytes, password,directory);
            }
            finally
            {
                // Disposal runs whether the PowerShell export returns or throws.
                _serverCertificateOperation.CleanupAndDisposeCert(openSslCertificateObj);
            }
        }




        /// <summary>
        /// Writes to a file name unique to the call under the given directory, reads it back and
        /// deletes it.
        /// Script errors surface through HadErrors and are turned into an exception.
        /// </summary>
        private byte[] ExportCertificateUsingPowerShell(byte[] certBytes,string pfxPasswordOut,string directory)
        {            
            string tempFile = Path.Combine(directory, "PfxTempFile_" + Guid.NewGuid().ToString("N") + ".pfx");

            // The bytes become a PowerShell array literal: for example {0x0A, 0xFF} becomes
            // "0x0a,0xff", two lowercase hex digits per byte with commas between.
            StringBuilder hex = new StringBuilder();
            for (var i = 0; i < certBytes.Length; i++)
            {
                if (i > 0)
                {
                    hex.Append(",");
                }
                hex.Append(String.Format("0x{0:x2}", certBytes[i]));
            }
            // Both values go inside single-quoted PowerShell strings, so their quote characters
            // must be doubled to stay literal.
            string escapedPassword = EscapeSingleQuoted(pfxPasswordOut);
            string escapedTempFile = EscapeSingleQuoted(tempFile);
            using (PowerShell ps = PowerShell.Create())
            {
                // These scripts share $byte_array, $Cert and $NewPwd, so they must be added in
                // this order.
                ps.AddScript("[byte[]]$byte_array = " + hex.ToString());
                ps.AddScript("$Cert = New-Object System.Security.Cryptography.X509Certificates.X509Certificate2");
                ps.AddScript("$Cert.Import([byte[]]$byte_array,'" + escapedPassword + "', 'Exportable')");
                ps.AddScript("$NewPwd = ConvertTo-SecureString -String '" + escapedPassword + "' -Force -AsPlainText");
                // The PFX is written with the chain that can be built and is encrypted with
                // AES256_SHA256 under the same password.
                var script = "Export-PfxCertificate -Cert $Cert -FilePath '" + escapedTempFile + "'  -ChainOption BuildChain -Password $NewPwd -CryptoAlgorithmOption AES256_SHA256";
                ps.AddScript(script);
                ps.Invoke();
                if (ps.HadErrors)
                {
                    throw new Exception("error converting cert byte[] to pfx at ExportCertificateUsingPowerShell");
                }
            }


            // The file is read only after the PowerShell instance is disposed and no error was
            // reported.
            var fileBytes = File.ReadAllBytes(tempFile);
            File.Delete(tempFile);
            return fileBytes;
   
          
        }

        private static string EscapeSingleQuoted(string value)
        {
            if (value == null)
            {
                return null;
            }
            var escaped = new StringBuilder(value.Length);
            foreach (var ch in value)
            {
                escaped.Append(ch);
                // PowerShell also treats the typographic single quotes as quote marks, so each is
                // doubled like the ASCII one; for example it's becomes it''s.
                if (ch == '\'' || ch == '\u2018' || ch == '\u2019' || ch == '\u201A' || ch == '\u201B')
                {
                    escaped.Append(ch);
                }
            }
            return escaped.ToString();
        }




        public byte[] ConvertToCer(CallerUserInfo callerInfo, string pem)
        {        
            // The conversion is done entirely by the operation object using the caller's info.
            return _serverCertificateOperation.ConvertFromPemToCer(pem, callerInfo);
        }





        private ServerCertificate GetServerCertificate(CallerUserInfo callerInfo, ServerSettingTable sst, string certificateName = null)
        {

            // sst.Value holds the PEM, possibly with its private key, and is also returned
            // unchanged as PemWithKey.
            var x509Cert2Cert = _serverCertificateOperation.GetCertificateObjectFromPem(sst.Value, callerInfo);


            // An explicit name wins; otherwise the stored setting name is used with its
            // surrounding whitespace trimmed.
            var certName = certificateName ?? sst.Name.Trim();

            if (x509Cert2Cert == null)
            {
                throw new Exception("Cannot parse certificate " + certName + " into X509Certificate2 object.");
            }
            try
            {
                var serverCertificateObj = new ServerCertificate
                {
                    Name = certName,
                    NotBefore = x509Cert2Cert.NotBefore,
                    NotAfter = x509Cert2Cert.NotAfter,
                    HasPrivateKey = x509Cert2Cert.HasPrivateKey,
                    Thumbprint = x509Cert2Cert.Thumbprint,
                    Pem = CertificateOperations.CertToPem(x509Cert2Cert),
                    LastModified = sst.LastModified,
                    PemWithKey = sst.Value
                };


                var certDataAttributes = CertificateOperations.GetCertificateSubjectAttribute("CN", x509Cert2Cert);
                
                // The first CN subject attribute is preferred, and the certificate's simple name
                // is used when there is none.
                serverCertificateObj.CommonName = certDataAttributes.Length > 0 ? certDataAttributes.First() : x509Cert2Cert.GetNameInfo(X509NameType.SimpleName, false);
                //This is very important, keep everything on UTC, do not take local time zone into consideration, set kind explicitly
                serverCertificateObj.NotBefore = DateTime.SpecifyKind(serverCertificateObj.NotBefore, DateTimeKind.Utc);
                serverCertificateObj.NotAfter = DateTime.SpecifyKind(serverCertificateObj.NotAfter, DateTimeKind.Utc);
                serverCertificateObj.LastModified = DateTime.SpecifyKind(serverCertificateObj.LastModified, DateTimeKind.Utc);
                                    
                return serverCertificateObj;


            }
            finally
            {
                // The parsed certificate is disposed once its values are copied, including when
                // building the summary throws.
                _serverCertificateOperation.CleanupAndDisposeCert(x509Cert2Cert);
            }
        }

        
    }
}
