using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using Backend.Tests.Database;
using MeshServersCommon;
using MeshServersCommon.code.DB.Repositories;
using MeshServersCommon.code.DB.Wrappers;
using MeshServersCommon.code.TcpStack;
using MeshWebCore.Common;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Backend.Tests.Website
{
    /// <summary>
    /// A fresh install as the settings step leaves it, read by the servers' and the site's own code:
    /// the message-network certificates, the CRL, the swarm server's certificate that endpoint groups
    /// carry, the site's log.
    /// </summary>
    [Collection(StandInDatabaseCollection.Name)]
    public class InstallTests : IClassFixture<SiteHost>
    {
        private const string AdminName = "installadmin";
        private const string AdminPassword = "Install-Passw0rd!";

        public InstallTests()
        {
            new UserRepository().SetupUserForAzureRootAccount(AdminName, AdminPassword);
        }

        [Fact]
        public void EachServerFindsItsMessageNetworkCertificateIssuedByTheRootAndNotRevoked()
        {
            var settings = new MeshSettings();
            var certificates = new CertificateOperations(settings, new MeshDatabaseWrapper());
            var root = settings.GetEmaRootCert(false);

            // The machine store is shared: other installs' certificates of the same name may stand beside these.
            foreach (var prefix in EmaServerComponentType.CertificateName.Values)
            {
                Assert.Contains(certificates.GetCertsStartingWithPrefix(prefix + Environment.MachineName), cert =>
                    certificates.GetCertificateStatusWithCRL(cert, root, certificates.GetCrl()).code == CertificateOperations.ValidationStatus.EnumCertificateStatus.NoError);
            }
        }

        [Fact]
        public void CrlIsServedAndTakesARevokedSerial()
        {
            const string serial = "0A0B0C0D0E0F101112131415161718191A1B1C1D";
            using (var client = SiteRequests.NewClient())
            {
                var token = SiteRequests.PasswordToken(client, AdminName, AdminPassword);
                var fresh = SiteRequests.Send(client, new HttpRequestMessage(HttpMethod.Get, "api/latest/crl"), token);
                var added = SiteRequests.Send(client, HttpMethod.Post, "api/latest/crl/AddCrlEntry", token, new { SerialNumber = serial, ReasonCode = 1 });
                var crl = SiteRequests.Send(client, new HttpRequestMessage(HttpMethod.Get, "api/latest/crl"), token);

                Assert.Equal(HttpStatusCode.OK, fresh.StatusCode);
                Assert.True((int)added.Status / 100 == 2, added.Status + " " + added.Body);
                var revoked = new Org.BouncyCastle.X509.X509CrlParser().ReadCrl(crl.Content.ReadAsByteArrayAsync().Result);
                Assert.NotNull(revoked.GetRevokedCertificate(new Org.BouncyCastle.Math.BigInteger(serial, 16)));
            }
        }

        [Fact]
        public void EndpointGroupReadsBackThePermissionsItWasGiven()
        {
            const string tenantAdmin = "tenantadmin@example.com";
            const string password = "Tenant-Passw0rd!";
            using (var client = SiteRequests.NewClient())
            {
                var adminToken = SiteRequests.PasswordToken(client, AdminName, AdminPassword);
                SiteRequests.AddUser(client, adminToken, SiteRequests.AddTenant(client, adminToken, "Install"), tenantAdmin, password, "Tenant Administrator");

                var group = SiteRequests.Ok(client, HttpMethod.Post, "api/latest/endpointGroups", SiteRequests.PasswordToken(client, tenantAdmin, password), new
                {
                    Name = "Lab", Description = "d", Permissions = new { AllowWakeup = true, AllowReset = true, AllowKvm = true }
                });

                var permissions = (JObject)group["Permissions"];
                Assert.Equal(new[] { "AllowKvm", "AllowReset", "AllowWakeup" },
                    permissions.Properties().Where(p => (bool)p.Value).Select(p => p.Name).OrderBy(n => n));
            }
        }

        [Fact]
        public void WebApiErrorIsWrittenToTheLogFolderOfTheSettings()
        {
            // A user name that is no e-mail address: the Web API logs what it met.
            var name = "no-address-" + Guid.NewGuid().ToString("N");
            using (var client = SiteRequests.NewClient())
            {
                var refused = SiteRequests.Send(client, HttpMethod.Post, "api/latest/users", SiteRequests.PasswordToken(client, AdminName, AdminPassword),
                    new { Username = name, Password = "Xx-Passw0rd!1", Description = "d", Enabled = true, RoleId = 2 });
                Assert.Equal(HttpStatusCode.BadRequest, refused.Status);
            }

            Assert.Contains("create new user " + name, File.ReadAllText(Path.Combine(BackendLogger.GetLogFilePath(), "WebApiLog-Ema-Global.txt")));
        }
    }
}
