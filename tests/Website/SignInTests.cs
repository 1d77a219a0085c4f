using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using Backend.Tests.Database;
using MeshServersCommon.code.DB.Repositories;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Backend.Tests.Website
{
    /// <summary>
    /// Sign-in through the whole site: nginx, the OWIN module and its token endpoint, the Web API
    /// with the bearer token, against the stand-in database.
    /// </summary>
    [Collection(StandInDatabaseCollection.Name)]
    public class SignInTests : IClassFixture<SiteHost>
    {
        private const string UserName = "siteadmin";
        private const string Password = "Site-Passw0rd!";

        public SignInTests()
        {
            // The first global administrator, made as the project makes it.
            new UserRepository().SetupUserForAzureRootAccount(UserName, Password);
        }

        private static HttpClient NewClient()
        {
            // The start script's certificate is self-signed.
            var handler = new HttpClientHandler { ServerCertificateCustomValidationCallback = (m, c, ch, e) => true };
            return new HttpClient(handler) { BaseAddress = new Uri(SiteHost.BaseAddress), Timeout = TimeSpan.FromMinutes(2) };
        }

        private static HttpResponseMessage RequestToken(HttpClient client, string password)
        {
            var form = new FormUrlEncodedContent(new Dictionary<string, string>
            {
                { "grant_type", "password" },
                { "username", UserName },
                { "password", password }
            });
            return client.PostAsync("api/token", form).Result;
        }

        [Fact]
        public void UserSignsInAndCallsTheApiWithTheToken()
        {
            using (var client = NewClient())
            {
                var tokenResponse = RequestToken(client, Password);
                var body = tokenResponse.Content.ReadAsStringAsync().Result;
                Assert.True(tokenResponse.IsSuccessStatusCode, body);
                var token = (string)JObject.Parse(body)["access_token"];

                // The caller's own record: the user list also holds the other tests' users.
                const string resource = "api/latest/users/getUserByName?username=" + UserName;
                var request = new HttpRequestMessage(HttpMethod.Get, resource);
                request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
                var anonymous = client.GetAsync(resource).Result;
                var user = client.SendAsync(request).Result;

                var userBody = user.Content.ReadAsStringAsync().Result;
                Assert.Equal(HttpStatusCode.Unauthorized, anonymous.StatusCode);
                Assert.True(user.StatusCode == HttpStatusCode.OK, userBody);
                Assert.Contains(UserName, userBody);
            }
        }

        [Fact]
        public void WrongPasswordGetsNoToken()
        {
            using (var client = NewClient())
            {
                var response = RequestToken(client, Password + "x");

                Assert.Equal(HttpStatusCode.BadRequest, response.StatusCode);
                Assert.Equal("invalid_grant", (string)JObject.Parse(response.Content.ReadAsStringAsync().Result)["error"]);
            }
        }
    }
}
