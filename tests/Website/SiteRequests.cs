using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Backend.Tests.Website
{
    /// <summary>
    /// Requests to the site as its clients make them: a token from /api/token, then JSON calls
    /// with the token as a bearer token.
    /// </summary>
    internal static class SiteRequests
    {
        public static HttpClient NewClient()
        {
            // The start script's certificate is self-signed.
            var handler = new HttpClientHandler { ServerCertificateCustomValidationCallback = (m, c, ch, e) => true };
            return new HttpClient(handler) { BaseAddress = new Uri(SiteHost.BaseAddress), Timeout = TimeSpan.FromMinutes(2) };
        }

        /// <summary>POST /api/token with the form's name and value pairs.</summary>
        public static HttpResponseMessage RequestToken(HttpClient client, params string[] form)
        {
            var values = Enumerable.Range(0, form.Length / 2).Select(i => new KeyValuePair<string, string>(form[2 * i], form[2 * i + 1]));
            return client.PostAsync("api/token", new FormUrlEncodedContent(values)).Result;
        }

        public static string Token(HttpClient client, params string[] form)
        {
            var response = RequestToken(client, form);
            var body = response.Content.ReadAsStringAsync().Result;
            Assert.True(response.IsSuccessStatusCode, body);
            return (string)JObject.Parse(body)["access_token"];
        }

        public static string PasswordToken(HttpClient client, string userName, string password)
        {
            return Token(client, "grant_type", "password", "username", userName, "password", password);
        }

        public static HttpResponseMessage Send(HttpClient client, HttpRequestMessage request, string token)
        {
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
            return client.SendAsync(request).Result;
        }

        /// <summary>The status and body of a call with the token; the body object is sent as JSON.</summary>
        public static (HttpStatusCode Status, string Body) Send(HttpClient client, HttpMethod method, string resource, string token, object body = null)
        {
            var request = new HttpRequestMessage(method, resource);
            if (body != null)
            {
                request.Content = new StringContent(JsonConvert.SerializeObject(body), Encoding.UTF8, "application/json");
            }
            var response = Send(client, request, token);
            return (response.StatusCode, response.Content.ReadAsStringAsync().Result);
        }

        /// <summary>Sends, asserts 200 and gives the JSON answer.</summary>
        public static JToken Ok(HttpClient client, HttpMethod method, string resource, string token, object body = null)
        {
            var (status, text) = Send(client, method, resource, token, body);
            Assert.True(status == HttpStatusCode.OK, resource + ": " + status + " " + text);
            return JToken.Parse(text);
        }

        public static Guid AddTenant(HttpClient client, string adminToken, string name)
        {
            return (Guid)Ok(client, HttpMethod.Post, "api/latest/tenants", adminToken, new { Name = name, Description = name })["TenantId"];
        }

        /// <summary>A user of the tenant with the tenant's role of that name, made through the API.</summary>
        public static void AddUser(HttpClient client, string adminToken, Guid tenantId, string userName, string password, string roleName)
        {
            var roles = Ok(client, HttpMethod.Get, "api/latest/roles?tenantId=" + tenantId, adminToken);
            var roleId = (int)roles.Single(r => (string)r["Name"] == roleName && (Guid?)r["TenantId"] == tenantId)["RoleId"];
            Ok(client, HttpMethod.Post, "api/latest/users", adminToken,
                new { Username = userName, Password = password, Description = roleName, Enabled = true, RoleId = roleId, TenantId = tenantId });
        }
    }
}
