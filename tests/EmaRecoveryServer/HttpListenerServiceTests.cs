using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using EmaRecoveryServer.code.HttpProtocolListener;
using EmaRecoveryServer.code.OneClickRecovery;
using MeshServersCommon.code;
using MeshServersCommon.code.BlastMessage;
using MeshServersCommon.code.DB.Managers;
using MeshServersCommon.code.DB.Repositories;
using MeshServersCommon.code.FileManagement;
using MeshServersCommon.code.Logging;
using MeshServersCommon.code.ServerSettings;
using Xunit;

namespace Backend.Tests.EmaRecoveryServer
{
    public class HttpListenerServiceTests
    {
        // Answers every settings lookup with the same stored JSON document.
        private class SettingsStore : IServerSettingManager
        {
            private readonly string _json;
            public SettingsStore(string json) { _json = json; }
            private ServerSettingTable Table() => new ServerSettingTable { Value = _json, LastModified = DateTime.UtcNow };
            public Task<ServerSettingTable> GetServerSettingsAsync(string serverName) => Task.FromResult(Table());
            public ServerSettingTable GetServerSettings(string serverName, bool isLoggingEnabled = true) => Table();
            public ServerSettingTable GetSecureSetting(string name, int type) => Table();
            public Task<ServerSettingTable> GetSecureSettingAsync(string name, int type) => Task.FromResult(Table());
            public Task<List<ServerSettingTable>> GetServerSettingsByType(int type) => throw new NotSupportedException();
            public string GetProvisioningAmtCertificateHash(string profile) => throw new NotSupportedException();
            public List<string> GetProvisioningAmtCertificatesProfilesByTenantId(Guid tenantId) => throw new NotSupportedException();
            public Task SetServerSettingsAsync(string serverName, string latestJson, DateTime lastModified) => throw new NotSupportedException();
            public void SetServerSettings(string serverName, string latestJson, DateTime lastModified) => throw new NotSupportedException();
            public Task<string> GetSettingKeyValueAsync(string serverName, string key) => throw new NotSupportedException();
            public string GetSettingKeyValue(string serverName, string key) => throw new NotSupportedException();
        }

        // Keeps the audit entries instead of writing them to the database.
        private class AuditRecorder : EmaAuditLogger
        {
            public readonly List<string> Events = new List<string>();
            public override void LogAudit(EmaAuditLogEntry logEntry) { lock (Events) Events.Add(logEntry.Event); }
        }

        // The listener serves HTTPS; under Mono its certificate for a port is <port>.cer/.pvk in this folder.
        private static readonly string CertificateFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), ".mono", "httplistener");

        // Mono hands TLS a key with a number shorter than its place padded with a zero byte, which
        // BoringSSL refuses: makecert runs again until the key has none.
        private static void MakeListenerCertificate(int port)
        {
            Directory.CreateDirectory(CertificateFolder);
            do
            {
                var p = Process.Start(new ProcessStartInfo("makecert", $"-r -n CN=localhost -sv {port}.pvk {port}.cer") { WorkingDirectory = CertificateFolder, UseShellExecute = false, RedirectStandardOutput = true });
                p.StandardOutput.ReadToEnd();
                p.WaitForExit();
            }
            while (!FullLengthKey(Path.Combine(CertificateFolder, port + ".pvk")));
        }

        // A PVK file: a 24-byte header, then the key blob: an 8-byte header, the 12-byte RSAPUBKEY (its
        // bit length at 4), the modulus, P, Q, DP, DQ and InverseQ of half its length and D of its
        // length, each little-endian, so a number's last byte is its first.
        private static bool FullLengthKey(string pvk)
        {
            byte[] data = File.ReadAllBytes(pvk);
            int length = BitConverter.ToInt32(data, 24 + 8 + 4) / 8, at = 24 + 20 + length;
            foreach (int part in new[] { length / 2, length / 2, length / 2, length / 2, length / 2, length })
            {
                at += part;
                if (data[at - 1] == 0) return false;
            }
            return true;
        }

        [Fact]
        public async Task AnnouncedOtpGetsItsTenantImageAndAnUnknownOneIsRefused()
        {
            int port = TestPorts.FreePort();
            MakeListenerCertificate(port);
            string root = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
            var tenant = Guid.NewGuid();
            Directory.CreateDirectory(Path.Combine(root, tenant.ToString()));
            byte[] image = { 1, 2, 3, 4, 5 };
            File.WriteAllBytes(Path.Combine(root, tenant.ToString(), "recovery.iso"), image);

            var store = new SettingsStore("{ \"usbrImagesRootDirectory\": " + Newtonsoft.Json.JsonConvert.ToString(root) + " }");
            var audit = new AuditRecorder();
            var ocr = new OneClickRecoveryService(new FileSystemUtils(), new ManageabilityServerSettings(store), new TimeProvider(), audit);
            var listener = new HttpListenerService(ocr);
            listener.Start(new RecoveryServerSettings(store) { RecoveryPort = port }, new SecuritySettings(store), audit);
            try
            {
                listener.ReceiveOcrBlastMessage(new OcrStartData { Otp = "Abc123xyz.iso", BootOption = "recovery.iso", TenantId = tenant });

                ServicePointManager.ServerCertificateValidationCallback = (s, c, ch, e) => true;
                using (var client = new WebClient())
                {
                    Assert.Equal(image, await client.DownloadDataTaskAsync($"https://localhost:{port}/Abc123xyz.iso"));
                    var refused = await Assert.ThrowsAsync<WebException>(() => client.DownloadDataTaskAsync($"https://localhost:{port}/Unknown99.iso"));
                    Assert.Equal(HttpStatusCode.NotFound, ((HttpWebResponse)refused.Response).StatusCode);
                }
                Assert.Contains("OTP in the HTTP request maps to a known recovery session.", audit.Events);
            }
            finally
            {
                ServicePointManager.ServerCertificateValidationCallback = null;
                listener.Stop();
                Directory.Delete(root, true);
                File.Delete(Path.Combine(CertificateFolder, port + ".cer"));
                File.Delete(Path.Combine(CertificateFolder, port + ".pvk"));
            }
        }
    }
}
