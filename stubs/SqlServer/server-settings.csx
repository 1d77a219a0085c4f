// Stand-in for the installer's settings step, run by server-settings.sh with Mono's csharp: writes
// the servers' settings (ServerSettings type 1) for a single-machine install on 127.0.0.1 through
// the project's own setup code: a new master key (MeshSettings.CreateAesGcmKey) wrapped with the
// MeshSettingsCertificate (MeshSettings.EncryptMasterKey, MeshDatabase.StoreMasterKey), and each
// server's settings text as its settings class creates it (CreateSettings; the Ajax and web servers'
// completed by their FixSettings with the defaults they add, such as maxdbconnections and the
// MaxAccesstokenTTL that the token endpoint reads), stored encrypted with that key
// (MeshSettings.SetSecureSetting); then the certificates and the CRL the installer makes: the root, the
// swarm server's and the recovery server's certificates, a CRL of the root, and each server's
// message-network (mutual TLS) certificate in the machine store. Mono's machine store keeps no key that
// X509Store.Add is given: each certificate made for the store, and the recovery server's HTTPS
// certificate (<port>.pfx under httplistener/), is written as a PFX (password "settings") into the
// folder OUT, for server-settings.sh to import. Environment: DB (connection string), LOG (log folder), OUT,
// SERVER_AUTH_TYPE (the sign-in type, an AuthType name; NormalAuthentication), SWARM_DIRECT_ROUTING (the swarm
// server's swarmdirectrouting, 0 by default: 1 or 2 let it reach Intel AMT at the address its agent connects from),
// DIRECTORY_PORT (the directory stand-in's port, 8481: the web server's GlobalCatalogPort under WindowsAuthentication).
LoadAssembly("MeshServersCommon.dll");
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using MeshServersCommon;
using MeshServersCommon.code.DB.Wrappers;
using MeshServersCommon.code.ServerSettings;
using MeshServersCommon.code.TcpStack;

DBCore.SetDbConnectionString(Environment.GetEnvironmentVariable("DB"));
var cert = new MeshSettings().GetSettingsCertificate();
MeshDatabase.StoreMasterKey(cert.Thumbprint, new MeshSettings().EncryptMasterKey(MeshSettings.CreateAesGcmKey(), cert));

var install = new MultipleUsageSettings
{
    LogFileFullName = Environment.GetEnvironmentVariable("LOG"),
    Hostname = "localhost",
    Address = IPAddress.Loopback,
    EmaAuthType = (AuthType)Enum.Parse(typeof(AuthType), Environment.GetEnvironmentVariable("SERVER_AUTH_TYPE") ?? "NormalAuthentication"),
    SingleOrDistributedInstallModeInUpdateFlow = SharedServerSettings.EnumInstallMode.SingleServerInstall
};
var shared = new SharedServerSettings
{
    RoutingKey = MeshSettings.CreateAesGcmKey(),
    SingleOrDistributedInstallMode = SharedServerSettings.EnumInstallMode.SingleServerInstall
};
var webServer = WebServerSettings.FixSettings(WebServerSettings.CreateSettings(install, null, null, "localhost", MeshSettings.CreateAesGcmKey()), install.EmaAuthType);
// Under Windows authentication the sign-in checks the password at the global catalog on the port of that setting: the directory stand-in's.
if (install.EmaAuthType == AuthType.WindowsAuthentication)
{
    webServer = webServer.Replace(WebServerPublicSettings.GlobalCatalogPortKey + "=" + WebServerPublicSettings.GlobalCatalogPortValue,
        WebServerPublicSettings.GlobalCatalogPortKey + "=" + (Environment.GetEnvironmentVariable("DIRECTORY_PORT") ?? "8481"));
}
var written = MeshSettings.SetSecureSetting("SharedServerSettings", 1, shared.CreateSettings(), 0, cert) &&
    MeshSettings.SetSecureSetting("SwarmServer", 1, SwarmServerSettings.CreateSettings(install, null).Replace(SwarmServerSettings.DirectRoutingKey + "=0",
        SwarmServerSettings.DirectRoutingKey + "=" + (Environment.GetEnvironmentVariable("SWARM_DIRECT_ROUTING") ?? "0")), 0, cert) &&
    MeshSettings.SetSecureSetting("AjaxServer", 1, AjaxServerSettings.FixSettings(AjaxServerSettings.CreateSettings(install), install), 0, cert) &&
    MeshSettings.SetSecureSetting("ManageabilityServer", 1, ManageabilityServerSettings.CreateSettings(install, Path.Combine(install.LogFileFullName, "usbr"), MeshSettings.CreateAesGcmKey()), 0, cert) &&
    MeshSettings.SetSecureSetting("RecoveryServer", 1, RecoveryServerSettings.CreateSettings(install, "localhost", null), 0, cert) &&
    MeshSettings.SetSecureSetting("WebServer", 1, webServer, 0, cert);

var certificates = new CertificateOperations(new MeshSettings(), new MeshDatabaseWrapper());
// Mono hands a key of its machine store, of an HTTPS port or of a PFX (MeshSettings.StrToCert) on only when
// none of its numbers starts with a zero byte (BoringSSL refuses the padded form): a certificate whose key
// has one is issued again.
Func<Func<X509Certificate2>, X509Certificate2> issueStorable = issue =>
{
    while (true)
    {
        var issued = issue();
        var key = ((RSA)issued.PrivateKey).ExportParameters(true);
        if (new[] { key.D, key.P, key.Q, key.DP, key.DQ, key.InverseQ }.All(number => number[0] != 0)) return issued;
    }
};
var root = issueStorable(() => certificates.CreateSelfSignedCertificate(new CertificateOperations.CertificateCreationProperties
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
}));
var swarm = issueStorable(() => certificates.IssueSignedCertificate(root, "localhost", new[] { "localhost" }, ManageabilityServerSettings.AmtIssueOrganizationValue,
    ManageabilityServerSettings.AmtIssueCountryValue, 3072, CertificateOperations.IssueCertType.TlsServer, CertificateOperations.SignatureAlgorithm.SHA384));
var recovery = issueStorable(() => certificates.IssueSignedCertificate(root, install.Hostname, new[] { install.Hostname }, CertificateOperations.CertRecoveryOrgName,
    CertificateOperations.CertUsCountryCode, CertificateOperations.NormalKeySize, CertificateOperations.IssueCertType.TlsServer, CertificateOperations.SignatureAlgorithm.SHA384));
written = written &&
    MeshSettings.SetSecureSetting(ManageabilityServerSettings.AmtTlsRootCertHashValue, 3, MeshSettings.CertToStr(root), 0, cert) &&
    MeshSettings.SetSecureSetting(MultipleUsageSettings.SwarmCertHashValue, 3, MeshSettings.CertToStr(swarm), 0, cert) &&
    MeshSettings.SetSecureSetting(CertificateOperations.RecoveryCertNameInDb, 3, MeshSettings.CertToStr(recovery), 0, cert);
MeshDatabase.StoreCrl(CertificateOperations.CreateCrl(root));

var output = Environment.GetEnvironmentVariable("OUT");
var listener = Directory.CreateDirectory(Path.Combine(output, "httplistener")).FullName;
var recoverySettings = new RecoveryServerSettings();
recoverySettings.GetServerSettings(false);
File.WriteAllBytes(Path.Combine(listener, recoverySettings.RecoveryPort + ".pfx"), recovery.Export(X509ContentType.Pfx, "settings"));
foreach (var prefix in EmaServerComponentType.CertificateName.Values)
{
    var mtls = issueStorable(() => certificates.IssueSignedCertificate(root, prefix + Environment.MachineName, null, CertificateOperations.CertEmaOrgName,
        CertificateOperations.CertUsCountryCode, CertificateOperations.NormalKeySize, CertificateOperations.IssueCertType.MTLS, CertificateOperations.SignatureAlgorithm.SHA384));
    File.WriteAllBytes(Path.Combine(output, prefix + Environment.MachineName + ".pfx"), mtls.Export(X509ContentType.Pfx, "settings"));
    // Mono's key containers have no access rules to grant: the certificate is stored all the same.
    var stored = certificates.SaveCertificateInMachineStore(mtls, false, false).code;
    written = written && (stored == CertificateOperations.CertificateInMachineStoreError.EnumCertificateInMachineStoreError.NoError ||
        stored == CertificateOperations.CertificateInMachineStoreError.EnumCertificateInMachineStoreError.GrantPermissionException);
}
print(written ? "server settings written" : "server settings not written");
