// Stand-in for the installer's settings step, run by server-settings.sh with Mono's csharp: writes
// the servers' settings (ServerSettings type 1) for a single-machine install on 127.0.0.1 through
// the project's own setup code: a new master key (MeshSettings.CreateAesGcmKey) wrapped with the
// MeshSettingsCertificate (MeshSettings.EncryptMasterKey, MeshDatabase.StoreMasterKey), and each
// server's settings text as its settings class creates it (CreateSettings; the web server's completed
// by its FixSettings with the defaults it adds, such as MaxAccesstokenTTL that the token endpoint reads),
// stored encrypted with that key (MeshSettings.SetSecureSetting). Environment: DB (connection string), LOG (log folder),
// SERVER_AUTH_TYPE (the sign-in type, an AuthType name; NormalAuthentication).
LoadAssembly("MeshServersCommon.dll");
using System.IO;
using System.Net;
using System.Security.Cryptography.X509Certificates;
using MeshServersCommon;
using MeshServersCommon.code.DB.Wrappers;
using MeshServersCommon.code.ServerSettings;

DBCore.SetDbConnectionString(Environment.GetEnvironmentVariable("DB"));
var cert = new MeshSettings().GetSettingsCertificate();
MeshDatabase.StoreMasterKey(cert.Thumbprint, new MeshSettings().EncryptMasterKey(MeshSettings.CreateAesGcmKey(), cert));

var install = new MultipleUsageSettings
{
    LogFileFullName = Environment.GetEnvironmentVariable("LOG"),
    Hostname = "localhost",
    Address = IPAddress.Loopback,
    EmaAuthType = (AuthType)Enum.Parse(typeof(AuthType), Environment.GetEnvironmentVariable("SERVER_AUTH_TYPE") ?? "NormalAuthentication")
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
    MeshSettings.SetSecureSetting("WebServer", 1, WebServerSettings.FixSettings(WebServerSettings.CreateSettings(install, null, null, "localhost", MeshSettings.CreateAesGcmKey()), install.EmaAuthType), 0, cert);

var certificates = new CertificateOperations(new MeshSettings(), new MeshDatabaseWrapper());
var root = certificates.CreateSelfSignedCertificate(new CertificateOperations.CertificateCreationProperties
{
    CommonName = "MeshRoot-localhost",
    OrgName = ManageabilityServerSettings.AmtIssueOrganizationValue,
    OrgUnitName = string.Empty,
    CountryCode = ManageabilityServerSettings.AmtIssueCountryValue,
    SigAlg = CertificateOperations.SignatureAlgorithm.SHA384,
    KeyStorageFlags = X509KeyStorageFlags.Exportable,
    IsCaCert = true,
    KeySize = 3072,
    IsThisEmaRootCert = true
});
var swarm = certificates.IssueSignedCertificate(root, "localhost", new[] { "localhost" }, ManageabilityServerSettings.AmtIssueOrganizationValue,
    ManageabilityServerSettings.AmtIssueCountryValue, 3072, CertificateOperations.IssueCertType.TlsServer, CertificateOperations.SignatureAlgorithm.SHA384);
written = written &&
    MeshSettings.SetSecureSetting(ManageabilityServerSettings.AmtTlsRootCertHashValue, 3, MeshSettings.CertToStr(root), 0, cert) &&
    MeshSettings.SetSecureSetting(MultipleUsageSettings.SwarmCertHashValue, 3, MeshSettings.CertToStr(swarm), 0, cert);
print(written ? "server settings written" : "server settings not written");
