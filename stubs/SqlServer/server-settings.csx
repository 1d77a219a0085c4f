// Stand-in for the installer's settings step, run by server-settings.sh with Mono's csharp: writes
// the servers' settings (ServerSettings type 1) for a single-machine install on 127.0.0.1 through
// the project's own setup code: a new master key (MeshSettings.CreateAesGcmKey) wrapped with the
// MeshSettingsCertificate (MeshSettings.EncryptMasterKey, MeshDatabase.StoreMasterKey), and each
// server's settings text as its settings class creates it (CreateSettings), stored encrypted with
// that key (MeshSettings.SetSecureSetting). Environment: DB (connection string), LOG (log folder).
LoadAssembly("MeshServersCommon.dll");
using System.IO;
using System.Net;
using MeshServersCommon;
using MeshServersCommon.code.ServerSettings;

DBCore.SetDbConnectionString(Environment.GetEnvironmentVariable("DB"));
var cert = new MeshSettings().GetSettingsCertificate();
MeshDatabase.StoreMasterKey(cert.Thumbprint, new MeshSettings().EncryptMasterKey(MeshSettings.CreateAesGcmKey(), cert));

var install = new MultipleUsageSettings
{
    LogFileFullName = Environment.GetEnvironmentVariable("LOG"),
    Hostname = "localhost",
    Address = IPAddress.Loopback,
    EmaAuthType = AuthType.NormalAuthentication
};
var shared = new SharedServerSettings
{
    RoutingKey = MeshSettings.CreateAesGcmKey(),
    SingleOrDistributedInstallMode = SharedServerSettings.EnumInstallMode.SingleServerInstall
};
var written = MeshSettings.SetSecureSetting("SharedServerSettings", 1, shared.CreateSettings(), 0, cert) &&
    MeshSettings.SetSecureSetting("SwarmServer", 1, SwarmServerSettings.CreateSettings(install, null), 0, cert) &&
    MeshSettings.SetSecureSetting("AjaxServer", 1, AjaxServerSettings.CreateSettings(install), 0, cert) &&
    MeshSettings.SetSecureSetting("ManageabilityServer", 1, ManageabilityServerSettings.CreateSettings(install, Path.Combine(install.LogFileFullName, "usbr"), MeshSettings.CreateAesGcmKey()), 0, cert) &&
    MeshSettings.SetSecureSetting("RecoveryServer", 1, RecoveryServerSettings.CreateSettings(install, "localhost", null), 0, cert) &&
    MeshSettings.SetSecureSetting("WebServer", 1, WebServerSettings.CreateSettings(install, null, null, "localhost", MeshSettings.CreateAesGcmKey()), 0, cert);
print(written ? "server settings written" : "server settings not written");
