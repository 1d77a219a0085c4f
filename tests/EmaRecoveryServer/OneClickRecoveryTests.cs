using System;
using System.IO;
using System.Net;
using System.Threading.Tasks;
using Backend.Tests.Database;
using EmaRecoveryServer.code;
using EmaRecoveryServer.code.HttpProtocolListener;
using EmaRecoveryServer.code.OneClickRecovery;
using MeshServersCommon;
using MeshServersCommon.code;
using MeshServersCommon.code.BlastMessage;
using MeshServersCommon.code.CryptoEma;
using MeshServersCommon.code.DB;
using MeshServersCommon.code.DB.Managers;
using MeshServersCommon.code.DB.Repositories;
using MeshServersCommon.code.DB.Wrappers;
using MeshServersCommon.code.DoSMitigation;
using MeshServersCommon.code.FileManagement;
using MeshServersCommon.code.Logging;
using MeshServersCommon.code.Logging.Wrappers;
using MeshServersCommon.code.ServerSettings;
using MeshServersCommon.code.TcpStack;
using Xunit;

namespace Backend.Tests.EmaRecoveryServer
{
    [Collection(StandInDatabaseCollection.Name)]
    public class OneClickRecoveryTests : IClassFixture<SettingsStep>
    {
        [Fact]
        public async Task OcrStartFromTheWebApiLetsTheRecoveryServerServeTheTenantImageAtItsOneTimeUrlOnly()
        {
            // The recovery server as its program builds it, on the settings step's settings.
            var settingManager = new ServerSettingManager(new ServerSettingRepository());
            var audit = new EmaAuditLogger();
            var ocr = new OneClickRecoveryService(new FileSystemUtils(), new ManageabilityServerSettings(settingManager), new TimeProvider(), audit);
            var server = new EmaCentralRecoveryServer(null, new CertificateOperations(new MeshSettings(), new MeshDatabaseWrapper()), new ServerCommonDb(new DBCoreWrapper()),
                settingManager, new EmaLoggerWrapper(), audit, new MtlsSettings(EmaServerComponentType.Type.Recovery), null, new HttpListenerService(ocr), null);

            // A tenant's uploaded image, in the tenant's folder of the image root.
            var manageability = new ManageabilityServerSettings(settingManager);
            await manageability.GetServerSettingsAsync();
            var tenant = Guid.NewGuid();
            string folder = Path.Combine(manageability.UsbrImagesRootDirectory, tenant.ToString());
            Directory.CreateDirectory(folder);
            byte[] image = Guid.NewGuid().ToByteArray();
            File.WriteAllBytes(Path.Combine(folder, "recovery.iso"), image);

            // The Web API's message manager (WebApiConfig) and OcrStart as OcrManager sends it.
            var web = new MtlsSettings(EmaServerComponentType.Type.Web);
            await web.GetSettings(true);
            var bus = new MessageManager(EmaServerComponentType.Type.Web, null, web.TargetServerComponentsIps, web.MessagePorts, web.RootCert, web.ServerComponentCert,
                MeshDatabase.GetCrl(), web.TcpConnRetrySeconds, web.TcpConnIdleSeconds, new TcpTlsGen(),
                new DoSMitigationServices(new TimeProvider(), audit, new SecuritySettings(), MeshDatabase.LogEventSource.WebApi, MeshDatabase.LogEventResourceName.Blast, 0));
            string otp = new RandomStringGenerator().GenerateRandomString(16, true) + ".iso";
            byte[] ocrStart = new EmaUtils().CreateBinaryData(new OcrStartData { BootOption = "recovery.iso", Otp = otp, TenantId = tenant });
            server.Start();
            bus.Start();
            ServicePointManager.ServerCertificateValidationCallback = (s, c, ch, e) => true;
            try
            {
                using (var client = new WebClient())
                {
                    string url = $"https://localhost:{server.ServerSettings.RecoveryPort}/";
                    byte[] served = null;
                    // The bus connects in its own time; a repeated OcrStart of the same OTP is ignored.
                    for (int i = 0; i < 60 && served == null; i++)
                    {
                        bus.SendMessage("OcrStart", ocrStart);
                        await Task.Delay(500);
                        try { served = await client.DownloadDataTaskAsync(url + otp); }
                        catch (WebException e) when ((e.Response as HttpWebResponse)?.StatusCode == HttpStatusCode.NotFound) { }
                    }
                    Assert.Equal(image, served);
                    var refused = await Assert.ThrowsAsync<WebException>(() => client.DownloadDataTaskAsync(url + "recovery.iso"));
                    Assert.Equal(HttpStatusCode.NotFound, ((HttpWebResponse)refused.Response).StatusCode);
                }
            }
            finally
            {
                ServicePointManager.ServerCertificateValidationCallback = null;
                bus.Stop();
                server.Stop();
                Directory.Delete(folder, true);
            }
        }
    }
}
