using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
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

        private static HttpClient SignedIn(string userName, string password)
        {
            var client = new HttpClient(new HttpClientHandler { ServerCertificateCustomValidationCallback = (m, c, ch, e) => true })
            {
                BaseAddress = new Uri(SiteHost.BaseAddress), Timeout = TimeSpan.FromMinutes(2)
            };
            var token = client.PostAsync("api/token", new FormUrlEncodedContent(new Dictionary<string, string>
            {
                { "grant_type", "password" }, { "username", userName }, { "password", password }
            })).Result;
            client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer",
                (string)JObject.Parse(token.Content.ReadAsStringAsync().Result)["access_token"]);
            return client;
        }

        private static HttpResponseMessage Post(HttpClient client, string resource, object body)
        {
            return client.PostAsync(resource, new StringContent(JObject.FromObject(body).ToString(), Encoding.UTF8, "application/json")).Result;
        }

        private static JObject PostOk(HttpClient client, string resource, object body)
        {
            var response = Post(client, resource, body);
            var text = response.Content.ReadAsStringAsync().Result;
            Assert.True(response.IsSuccessStatusCode, text);
            return JObject.Parse(text);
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
            using (var admin = SignedIn(AdminName, AdminPassword))
            {
                var fresh = admin.GetAsync("api/latest/crl").Result;
                var added = Post(admin, "api/latest/crl/AddCrlEntry", new { SerialNumber = serial, ReasonCode = 1 });
                var crl = admin.GetAsync("api/latest/crl").Result;

                Assert.Equal(HttpStatusCode.OK, fresh.StatusCode);
                Assert.True(added.IsSuccessStatusCode, added.Content.ReadAsStringAsync().Result);
                var revoked = new Org.BouncyCastle.X509.X509CrlParser().ReadCrl(crl.Content.ReadAsByteArrayAsync().Result);
                Assert.NotNull(revoked.GetRevokedCertificate(new Org.BouncyCastle.Math.BigInteger(serial, 16)));
            }
        }

        [Fact]
        public void EndpointGroupReadsBackThePermissionsItWasGiven()
        {
            const string tenantAdmin = "tenantadmin@example.com";
            const string password = "Tenant-Passw0rd!";
            using (var admin = SignedIn(AdminName, AdminPassword))
            {
                var tenantId = (string)PostOk(admin, "api/latest/tenants", new { Name = "Install", Description = "d" })["TenantId"];
                var role = JArray.Parse(admin.GetStringAsync("api/latest/roles").Result)
                    .Single(r => (string)r["TenantId"] == tenantId && (string)r["Name"] == "Tenant Administrator");
                PostOk(admin, "api/latest/users", new { Username = tenantAdmin, Password = password, Description = "d", Enabled = true, RoleId = (int)role["RoleId"], TenantId = tenantId });
            }

            using (var client = SignedIn(tenantAdmin, password))
            {
                var group = PostOk(client, "api/latest/endpointGroups", new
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
            using (var admin = SignedIn(AdminName, AdminPassword))
            {
                var refused = Post(admin, "api/latest/users", new { Username = name, Password = "Xx-Passw0rd!1", Description = "d", Enabled = true, RoleId = 2 });
                Assert.Equal(HttpStatusCode.BadRequest, refused.StatusCode);
            }

            Assert.Contains("create new user " + name, File.ReadAllText(Path.Combine(BackendLogger.GetLogFilePath(), "WebApiLog-Ema-Global.txt")));
        }
    }
}
