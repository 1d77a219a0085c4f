using System;
using System.Net;
using System.Net.Http;
using Backend.Tests.Database;
using Backend.Tests.WebApi;
using MeshServersCommon.code.DB.Managers;
using MeshServersCommon.code.DB.Repositories;
using Newtonsoft.Json.Linq;
using OtpNet;
using Xunit;
using static Backend.Tests.Website.SiteRequests;

namespace Backend.Tests.Website
{
    /// <summary>
    /// Sign-in through the whole site: nginx, the OWIN module and its token endpoint, the Web API
    /// with the bearer token, against the stand-in database; directory accounts through the
    /// directory and Azure AD stand-ins.
    /// </summary>
    [Collection(StandInDatabaseCollection.Name)]
    public class SignInTests : IClassFixture<SiteHost>, IClassFixture<DirectoryStandIns>
    {
        private const string UserName = "siteadmin";
        private const string Password = "Site-Passw0rd!";

        public SignInTests()
        {
            // The first global administrator, made as the project makes it.
            new UserRepository().SetupUserForAzureRootAccount(UserName, Password);
        }

        private static string UserResource(string version, string userName)
        {
            // The caller's own record: the user list also holds the other tests' users.
            return "api/" + version + "/users/getUserByName?username=" + userName;
        }

        [Fact]
        public void UserSignsInAndCallsTheApiWithTheToken()
        {
            using (var client = NewClient())
            {
                var token = PasswordToken(client, UserName, Password);

                var anonymous = client.GetAsync(UserResource("latest", UserName)).Result;
                var user = Send(client, HttpMethod.Get, UserResource("latest", UserName), token);

                Assert.Equal(HttpStatusCode.Unauthorized, anonymous.StatusCode);
                Assert.True(user.Status == HttpStatusCode.OK, user.Body);
                Assert.Contains(UserName, user.Body);
            }
        }

        [Fact]
        public void AzureAdAccountOfAStoredGroupGetsATokenThatCallsTheApi()
        {
            const string signIn = "api/latest/azureLogin/AzureLoginNonInteractiveAsync";
            var settings = ServerSettingManager.Instance;
            var normal = settings.GetServerSettings("WebServer").Value;
            Action<string> authType = type =>
            {
                var webServer = JObject.Parse(normal);
                webServer["AuthType"] = type;
                webServer["EnableAzureAuthNonInteractive"] = true;
                settings.SetServerSettings("WebServer", webServer.ToString(), DateTime.UtcNow);
            };
            using (var client = NewClient())
            {
                try
                {
                    var admin = PasswordToken(client, UserName, Password);
                    // The group is stored under AD authentication, the sign-in type of its route.
                    authType("WindowsAuthentication");
                    Ok(client, HttpMethod.Post, "api/latest/ADGroups", admin, new { Name = "EMA Admins", RoleId = 1 });
                    authType("AzureAdAuthentication");

                    var token = (string)Ok(client, HttpMethod.Post, signIn, null, new { Username = "alice@corp.test", Password = "Alice-Passw0rd!" })["access_token"];
                    var outsider = Send(client, HttpMethod.Post, signIn, null, new { Username = "bob@corp.test", Password = "Bob-Passw0rd!" });

                    Assert.Equal(HttpStatusCode.OK, Send(client, HttpMethod.Get, UserResource("latest", "alice@corp.test"), token).Status);
                    Assert.Equal(HttpStatusCode.Unauthorized, outsider.Status);
                }
                finally
                {
                    settings.SetServerSettings("WebServer", normal, DateTime.UtcNow);
                }
            }
        }

        [Fact]
        public void WrongPasswordGetsNoToken()
        {
            using (var client = NewClient())
            {
                var response = RequestToken(client, "grant_type", "password", "username", UserName, "password", Password + "x");

                Assert.Equal(HttpStatusCode.BadRequest, response.StatusCode);
                Assert.Equal("invalid_grant", (string)JObject.Parse(response.Content.ReadAsStringAsync().Result)["error"]);
            }
        }

        [Fact]
        public void RefreshedTokenWorksAndTheOldOneIsRefused()
        {
            using (var client = NewClient())
            {
                var token = PasswordToken(client, UserName, Password);
                foreach (var version in new[] { "latest", "v13", "v12" })
                {
                    var refreshed = (string)Ok(client, HttpMethod.Get, "api/" + version + "/accessTokens/getUsingExistingToken", token)["access_token"];

                    Assert.Equal(HttpStatusCode.Unauthorized, Send(client, HttpMethod.Get, UserResource(version, UserName), token).Status);
                    Assert.Equal(HttpStatusCode.OK, Send(client, HttpMethod.Get, UserResource(version, UserName), refreshed).Status);
                    token = refreshed;
                }
            }
        }

        [Fact]
        public void MfaVerifyGivesAFullTokenForTheRightCodeOnly()
        {
            const string name = "mfaadmin";
            new UserRepository().SetupUserForAzureRootAccount(name, Password);
            using (var client = NewClient())
            {
                // Enrolled through the current API and confirmed through V13's: one record for both.
                var token = PasswordToken(client, name, Password);
                var totp = new Totp(Base32Encoding.ToBytes((string)Ok(client, HttpMethod.Post, "api/latest/users/mfa/totp", token)["Secret"]));
                // A code is taken once, so each use below is the code of a later step that the
                // window still accepts: the previous one, then the current one, then the next one.
                // Not in a step's last seconds, so the previous step is still in the window when the code arrives.
                while (DateTimeOffset.UtcNow.ToUnixTimeSeconds() % 30 > 25) System.Threading.Thread.Sleep(500);
                Ok(client, HttpMethod.Put, "api/v13/users/mfa/totp", token, new { Otp = totp.ComputeTotp(DateTime.UtcNow.AddSeconds(-30)) });

                var step = 0;
                foreach (var version in new[] { "latest", "v13" })
                {
                    var pending = PasswordToken(client, name, Password);
                    var code = totp.ComputeTotp(DateTime.UtcNow.AddSeconds(30 * step++));
                    var wrong = ((int.Parse(code) + 500000) % 1000000).ToString("D6");
                    var verify = "api/" + version + "/users/mfa/verify";

                    Assert.Equal(HttpStatusCode.Unauthorized, Send(client, HttpMethod.Get, UserResource(version, name), pending).Status);
                    Assert.Equal(HttpStatusCode.BadRequest, Send(client, HttpMethod.Post, verify, pending, new { TotpRequest = new { Otp = wrong } }).Status);
                    var full = (string)Ok(client, HttpMethod.Post, verify, pending, new { TotpRequest = new { Otp = code } })["access_token"];
                    Assert.Equal(HttpStatusCode.OK, Send(client, HttpMethod.Get, UserResource(version, name), full).Status);
                    Assert.Equal(HttpStatusCode.BadRequest, Send(client, HttpMethod.Post, verify, PasswordToken(client, name, Password), new { TotpRequest = new { Otp = code } }).Status);
                }
            }
        }

        [Fact]
        public void ClientCredentialIsLockedAfterItsFailedAttempts()
        {
            const string secret = "Client-Secret-Passw0rd!";
            using (var client = NewClient())
            {
                var admin = PasswordToken(client, UserName, Password);
                var clientId = (string)Ok(client, HttpMethod.Post, "api/latest/clientCredentials", admin,
                    new { client_secret = secret, tenantId = AddTenant(client, admin, "Locked client tenant"), scope = 2, maxFailedLoginAttempts = 5 })["client_id"];
                Func<string, HttpStatusCode> request = s => RequestToken(client, "grant_type", "client_credentials", "client_id", clientId, "client_secret", s).StatusCode;

                // Five failures are counted; the sixth locks the account.
                for (int i = 0; i < 6; i++)
                {
                    Assert.Equal(HttpStatusCode.BadRequest, request(secret + "x"));
                }

                Assert.Equal(HttpStatusCode.BadRequest, request(secret));
            }
        }

        [Fact]
        public void ClientCredentialGetsATokenThatServesItsScopeOnly()
        {
            const string secret = "Client-Secret-Passw0rd!";
            using (var client = NewClient())
            {
                var admin = PasswordToken(client, UserName, Password);
                var tenantId = AddTenant(client, admin, "Client tenant");
                // Scope 1: endpoint manager.
                var clientId = (string)Ok(client, HttpMethod.Post, "api/latest/clientCredentials", admin,
                    new { client_secret = secret, tenantId, scope = 1, tokenLifetimeHours = 2 })["client_id"];

                var refused = RequestToken(client, "grant_type", "client_credentials", "client_id", clientId, "client_secret", secret + "x");
                var granted = JObject.Parse(RequestToken(client, "grant_type", "client_credentials", "client_id", clientId, "client_secret", secret).Content.ReadAsStringAsync().Result);
                var token = (string)granted["access_token"];

                Assert.Equal(HttpStatusCode.BadRequest, refused.StatusCode);
                Assert.Equal(2 * 3600, (int)granted["expires_in"]);
                foreach (var version in new[] { "latest", "v13", "v12" })
                {
                    Assert.Equal(HttpStatusCode.OK, Send(client, HttpMethod.Get, "api/" + version + "/endpointGroups", token).Status);
                    // The tenant administrator's route of file uploads needs the tenant manager scope.
                    Assert.Equal(HttpStatusCode.Forbidden, Send(client, HttpMethod.Get, "api/" + version + "/fileUploads/settings?fileType=usbr", token).Status);
                }
            }
        }

        [Fact]
        public void ClientCredentialOfTheTenantManagerScopeCannotAdoptOrUnprovisionEndpoints()
        {
            const string secret = "Client-Secret-Passw0rd!";
            using (var client = NewClient())
            {
                var admin = PasswordToken(client, UserName, Password);
                var tenantId = AddTenant(client, admin, "Scoped client tenant");
                Func<int, string> token = scope => Token(client, "grant_type", "client_credentials", "client_secret", secret, "client_id",
                    (string)Ok(client, HttpMethod.Post, "api/latest/clientCredentials", admin, new { client_secret = secret, tenantId, scope })["client_id"]);
                // Scope 1: endpoint manager, whose empty request reaches the route's own checks; scope 2: tenant manager.
                var endpointManager = token(1);
                var tenantManager = token(2);

                foreach (var version in new[] { "latest", "v13", "v12" })
                {
                    foreach (var route in new[] { "/amtSetups/endpoints/unprovision", "/amtSetups/endpoints/adopt" })
                    {
                        Assert.Equal(HttpStatusCode.BadRequest, Send(client, HttpMethod.Post, "api/" + version + route, endpointManager).Status);
                        Assert.Equal(HttpStatusCode.Forbidden, Send(client, HttpMethod.Post, "api/" + version + route, tenantManager).Status);
                    }
                }
            }
        }
    }
}
