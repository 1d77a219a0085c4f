using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using MeshServersCommon.code.AD;
using MeshServersCommon.code.DB.Managers;
using MeshServersCommon.code.DB.Repositories;
using MeshWebCore.WebApi.Factory;
using MeshWebCore.WebApi.Helpers;
using MeshWebCore.WebApi.WebToolsWrappers;
using Xunit;

namespace Backend.Tests.WebApi
{
    /// <summary>
    /// The directory stand-in (stubs/Directory) and the Azure AD stand-in (stubs/AzureAd), on the
    /// ports that the site's Web.config and App.config point the directory and sign-in code at, and
    /// a domain of its own for that code: Mono hides App.config's settings from a domain once
    /// System.Web has started in it, as the site and Web API tests start it in theirs.
    /// </summary>
    public class DirectoryStandIns : IDisposable
    {
        private readonly string _stubs;
        private readonly AppDomain _domain = AppDomain.CreateDomain("sign-in", null, new AppDomainSetup
        {
            ApplicationBase = AppDomain.CurrentDomain.BaseDirectory,
            ConfigurationFile = AppDomain.CurrentDomain.SetupInformation.ConfigurationFile
        });

        public DirectoryStandIns()
        {
            var dir = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
            while (dir != null && !Directory.Exists(Path.Combine(dir.FullName, "stubs", "AzureAd"))) dir = dir.Parent;
            _stubs = Path.Combine(dir?.FullName ?? throw new InvalidOperationException("stubs/ not found above the test folder."), "stubs");
            Start("Directory", string.Empty);
            Start("AzureAd", string.Empty);
        }

        /// <summary>Runs the test in that domain; a failure comes back with its message.</summary>
        public void Run(CrossAppDomainDelegate test)
        {
            ((Runner)_domain.CreateInstanceAndUnwrap(typeof(Runner).Assembly.FullName, typeof(Runner).FullName)).Run(test);
        }

        public class Runner : MarshalByRefObject
        {
            public void Run(CrossAppDomainDelegate test)
            {
                try
                {
                    test();
                }
                catch (Exception failure)
                {
                    throw new Exception(failure.ToString());
                }
            }
        }

        public void Dispose()
        {
            AppDomain.Unload(_domain);
            Start("AzureAd", "stop");
            Start("Directory", "stop");
        }

        private void Start(string standIn, string argument)
        {
            var info = new ProcessStartInfo("bash", "\"" + Path.Combine(_stubs, standIn, "start.sh") + "\" " + argument) { UseShellExecute = false, RedirectStandardError = true };
            info.EnvironmentVariables["DIRECTORY_PORT"] = "8481";
            info.EnvironmentVariables["DIRECTORY_STATE"] = Path.Combine(Path.GetTempPath(), "directory-tests");
            info.EnvironmentVariables["AZUREAD_PORT"] = "8480";
            info.EnvironmentVariables["AZUREAD_STATE"] = Path.Combine(Path.GetTempPath(), "azuread-tests");
            using (var process = Process.Start(info))
            {
                var error = process.StandardError.ReadToEnd();
                process.WaitForExit();
                if (process.ExitCode != 0) throw new InvalidOperationException(standIn + " stand-in: " + error);
            }
        }
    }

    // Directory groups, Windows and Azure AD sign-in against the stand-ins, through the services the
    // controllers use. The code reads the stand-ins' addresses from App.config.
    public class DirectorySignInTests : IClassFixture<DirectoryStandIns>
    {
        private readonly DirectoryStandIns _standIns;

        public DirectorySignInTests(DirectoryStandIns standIns)
        {
            _standIns = standIns;
        }

        private const string TenantId = "00000000-0000-0000-0000-000000000000";
        private const string ClientId = "00000000-0000-0000-0000-000000000000";
        private static readonly string ClientSecret = new string('0', 40);

        // The web server settings with the sign-in type and the application of the Azure AD stand-in.
        private class WebServerSettingsOf : IServerSettingManager
        {
            private readonly string _json;

            public WebServerSettingsOf(string authType)
            {
                _json = "{\"AuthType\":\"" + authType + "\",\"AzureAdTenantId\":\"" + TenantId + "\",\"AzureAdClientId\":\"" + ClientId + "\",\"AzureAdClientSecretValue\":\"" + ClientSecret + "\"}";
            }

            public ServerSettingTable GetServerSettings(string serverName, bool isLoggingEnabled = true) => new ServerSettingTable { Name = serverName, Value = _json };
            public Task<ServerSettingTable> GetServerSettingsAsync(string serverName) => Task.FromResult(GetServerSettings(serverName));
            public Task<List<ServerSettingTable>> GetServerSettingsByType(int type) => throw new NotSupportedException();
            public string GetProvisioningAmtCertificateHash(string profile) => throw new NotSupportedException();
            public List<string> GetProvisioningAmtCertificatesProfilesByTenantId(Guid tenantId) => throw new NotSupportedException();
            public Task SetServerSettingsAsync(string serverName, string latestJson, DateTime lastModified) => throw new NotSupportedException();
            public void SetServerSettings(string serverName, string latestJson, DateTime lastModified) => throw new NotSupportedException();
            public Task<string> GetSettingKeyValueAsync(string serverName, string key) => throw new NotSupportedException();
            public ServerSettingTable GetSecureSetting(string name, int type) => throw new NotSupportedException();
            public Task<ServerSettingTable> GetSecureSettingAsync(string name, int type) => throw new NotSupportedException();
            public string GetSettingKeyValue(string serverName, string key) => throw new NotSupportedException();
        }

        private static AdServiceFactory Factory(string authType)
        {
            var settings = new WebServerSettingsOf(authType);
            return new AdServiceFactory(settings, new ActiveDirectoryService(), new AuthenticationTools(settings), null);
        }

        [Fact]
        public void AdGroupIsFoundInTheDirectoryByTheCurrentAndV13Api()
        {
            _standIns.Run(() =>
            {
                var adService = Factory("WindowsAuthentication").CreateAdService();
                var v13 = new WebToolsWrapper();

                Assert.True(adService.SecurityGroupExists("EMA Admins").Result);
                Assert.False(adService.SecurityGroupExists("Nobody Here").Result);
                Assert.True(v13.IsSecurityGroupInDomain("EMA-Operators"));
                Assert.False(v13.IsSecurityGroupInDomain("Nobody Here"));
            });
        }

        [Fact]
        public void WindowsSignInBindsAsTheAccountAndFindsItsGroups()
        {
            _standIns.Run(() =>
            {
                var adService = Factory("WindowsAuthentication").CreateAdService();
                var v13 = new WebToolsWrapper();
                var stored = new List<string> { "EMA Admins", "Nobody Here" };

                Assert.True(v13.IsWindowsCredentialsValid(8481, "alice@corp.test", "Alice-Passw0rd!"));
                Assert.True(v13.IsWindowsCredentialsValid(8481, @"CORP\bob", "Bob-Passw0rd!"));
                Assert.False(v13.IsWindowsCredentialsValid(8481, "alice@corp.test", "Bob-Passw0rd!"));
                Assert.False(v13.IsWindowsCredentialsValid(8481, "nobody@corp.test", "Bob-Passw0rd!"));
                Assert.Equal("alice@corp.test", adService.GetDomainUserEmail("alice@corp.test").Result);
                Assert.Equal(new[] { "EMA Admins" }, adService.GetSecurityGroups("alice@corp.test", stored).Result);
                Assert.Empty(adService.GetSecurityGroups("bob@corp.test", stored).Result);
            });
        }

        [Fact]
        public void AzureAdGroupMembershipComesFromGraph()
        {
            _standIns.Run(() =>
            {
                var adService = Factory("AzureAdAuthentication").CreateAdService();
                var stored = new List<string> { "EMA Admins", "Sales", "Nobody Here" };

                Assert.True(adService.SecurityGroupExists("Helpdesk").Result);
                Assert.Equal("alice@corp.test", adService.GetDomainUserEmail("alice@corp.test").Result);
                Assert.Equal(new[] { "EMA Admins" }, adService.GetSecurityGroups("alice@corp.test", stored).Result);
                Assert.Equal(new[] { "Sales" }, adService.GetSecurityGroups("bob@corp.test", stored).Result);
            });
        }

        [Fact]
        public void SignInCodeFromTheStandInGivesTheAccountsUpnOnce()
        {
            _standIns.Run(() =>
            {
                var tools = new AuthenticationTools(new WebServerSettingsOf("AzureAdAuthentication"));
                var verifier = tools.CreateCodeVerifierForAzureAdAuth();
                const string redirectUri = "https://localhost/api/latest/azureLogin";
                string challenge = Convert.ToBase64String(SHA256.Create().ComputeHash(Encoding.UTF8.GetBytes(verifier.Value))).TrimEnd('=').Replace('+', '-').Replace('/', '_');

                // The browser's part: the user signs in at the address that AzureLoginController gives.
                string page;
                using (var browser = new HttpClient())
                {
                    var form = new FormUrlEncodedContent(new Dictionary<string, string> { { "username", "alice@corp.test" }, { "password", "Alice-Passw0rd!" } });
                    page = browser.PostAsync("https://localhost:8480/" + TenantId + "/oauth2/v2.0/authorize?client_id=" + ClientId + "&response_type=code&redirect_uri="
                        + Uri.EscapeDataString(redirectUri) + "&response_mode=form_post&scope=User.Read&state=s&code_challenge=" + challenge + "&code_challenge_method=S256", form)
                        .Result.Content.ReadAsStringAsync().Result;
                }
                string code = Regex.Match(page, "name=\"code\" value=\"([^\"]+)\"").Groups[1].Value;

                // The token request as AzureLoginController makes it.
                string body = "client_id=" + ClientId + "&scope=User.Read&code=" + Uri.EscapeDataString(code) + "&redirect_uri=" + Uri.EscapeDataString(redirectUri)
                    + "&grant_type=authorization_code&code_verifier=" + Uri.EscapeDataString(verifier.Value) + "&client_secret=" + ClientSecret;
                var (token, error) = tools.RedeemAuthCodeForAccessTokenForAzureAdAuthAsync(body, TenantId).Result;
                var (_, secondError) = tools.RedeemAuthCodeForAccessTokenForAzureAdAuthAsync(body, TenantId).Result;

                Assert.Equal(string.Empty, error);
                Assert.Equal("alice@corp.test", tools.GetClaimsFromTokenForAzureAdAuth(token).Single(c => c.Type == "upn").Value);
                Assert.Contains("invalid_grant", secondError);
            });
        }

        [Fact]
        public void NonInteractiveSignInGivesTheAccountsUpnForItsPasswordOnly()
        {
            _standIns.Run(() =>
            {
                var tools = new AuthenticationTools(new WebServerSettingsOf("AzureAdAuthentication"));
                Dictionary<string, string> Fields(string password) => new Dictionary<string, string>
                {
                    { "client_id", ClientId }, { "scope", "User.Read" }, { "Username", "bob@corp.test" }, { "Password", password },
                    { "grant_type", "Password" }, { "client_secret", ClientSecret }
                };

                var (token, error) = tools.GetTokenForAzureAdUsingNonInteractiveFlow(TenantId, Fields("Bob-Passw0rd!")).Result;
                var (wrongToken, wrongError) = tools.GetTokenForAzureAdUsingNonInteractiveFlow(TenantId, Fields("Alice-Passw0rd!")).Result;

                Assert.Equal(string.Empty, error);
                Assert.Equal("bob@corp.test", tools.GetClaimsFromTokenForAzureAdAuth(token).Single(c => c.Type == "upn").Value);
                Assert.Equal(string.Empty, wrongToken);
                Assert.Contains("invalid_grant", wrongError);
            });
        }
    }
}
