using System;
using System.Diagnostics;
using System.Linq;
using System.Web.Http;
using MeshWebCore.WebApi;
using Unity;
using Xunit;
using Xunit.Abstractions;

namespace Backend.Tests.WebApi
{
    [Collection(Backend.Tests.Database.StandInDatabaseCollection.Name)]
    public class ScratchTmp
    {
        private readonly ITestOutputHelper _out;
        public ScratchTmp(ITestOutputHelper o) { _out = o; }
        [Fact]
        public void Scratch()
        {
            var sw = Stopwatch.StartNew();
            void T(string n, Action a) { sw.Restart(); try { a(); } catch (Exception e) { _out.WriteLine(n + " threw " + e.Message); } _out.WriteLine(n + " " + sw.ElapsedMilliseconds); }
            T("auth", () => new AuthenticationTools(null, null, null, null).GetAuthType());
            T("schema", () => WebTools.GetDbSchemaVersion());
            T("crl", () => MeshServersCommon.MeshDatabase.GetCrl());
            T("cert", () => new MeshServersCommon.MeshSettings().GetSettingsCertificate());
            T("logpath", () => MeshServersCommon.code.Logging.BackendLogger.GetLogFilePath());
            T("failed", () => WebTools.UserAccessFailedMaxCount());
            T("setup", () => MeshServersCommon.code.Logging.BackendLogger.SetupBackendLogger());
            T("ttl", () => WebTools.AccessTokenTimeToLive());
            T("upload", () => FileUploading.GetMaxSizeForFileUpload(FileUploading.UploadFileType.CertificateFile));
            T("gc", () => WebTools.GetGlobalCatalogPort());
            T("mms", () => ServerSettings.GetSecureSetting("ManageabilityServer", 1, out _, out _));
            sw.Restart();
            var config = new HttpConfiguration();
            try { WebApiConfig.Register(config); } catch (Exception e) { _out.WriteLine("Register: " + e); }
            _out.WriteLine("register took " + sw.ElapsedMilliseconds);
            var c = (IUnityContainer)config.DependencyResolver.GetType().GetField("container", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).GetValue(config.DependencyResolver);
            foreach (var t in typeof(WebApiConfig).Assembly.GetTypes().Where(t => typeof(ApiController).IsAssignableFrom(t) && !t.IsAbstract))
            {
                sw.Restart();
                try { c.Resolve(t); } catch (Exception e) { _out.WriteLine(t.Name + ": " + e.ToString().Substring(0, Math.Min(3000, e.ToString().Length))); }
                if (sw.ElapsedMilliseconds > 500) _out.WriteLine(t.Name + " took " + sw.ElapsedMilliseconds);
            }
        }
    }
}
