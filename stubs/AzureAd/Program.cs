// Stand-in for the Microsoft identity platform (Entra ID, Azure AD) and for the Microsoft Graph calls
// of the project's sign-in code: a sign-in service, not rebuilt. HTTPS on 127.0.0.1 for one tenant and
// one application, with the accounts and groups of an accounts file:
//   /{tenant}/oauth2/v2.0/authorize  sign-in form; a known account gets a code, posted back to the
//                                    redirect address (response_mode=form_post) with the state
//   /{tenant}/oauth2/v2.0/token      authorization code with PKCE (S256), password and client
//                                    credentials grants; a signed JWT whose upn claim names the account
//   /v1.0/groups, /v1.0/users/{id}   Graph reads ($filter "<property> eq '<value>'"), and a user's
//                                    transitiveMemberOf groups, for the tokens it issued
// Environment: AZUREAD_PORT (8480), AZUREAD_CERT and AZUREAD_KEY (PEM files of its TLS certificate),
// AZUREAD_ACCOUNTS (accounts.txt beside the program's project), AZUREAD_TENANT_ID, AZUREAD_CLIENT_ID
// and AZUREAD_CLIENT_SECRET (the web server settings' defaults).
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;

namespace AzureAd
{
    public static class Program
    {
        private static string Setting(string name, string defaultValue) => Environment.GetEnvironmentVariable(name) ?? defaultValue;

        private static readonly string TenantId = Setting("AZUREAD_TENANT_ID", "00000000-0000-0000-0000-000000000000");
        private static readonly string ClientId = Setting("AZUREAD_CLIENT_ID", "00000000-0000-0000-0000-000000000000");
        private static readonly string ClientSecret = Setting("AZUREAD_CLIENT_SECRET", new string('0', 40));
        private static readonly byte[] SigningKey = RandomNumberGenerator.GetBytes(32);
        private static readonly ConcurrentDictionary<string, IssuedCode> Codes = new ConcurrentDictionary<string, IssuedCode>();
        private static readonly List<Account> Accounts = new List<Account>();
        private static readonly List<JsonObject> Groups = new List<JsonObject>();

        private sealed class Account
        {
            public string Password;
            public JsonObject User;
            public List<JsonObject> MemberOf = new List<JsonObject>();
        }

        private sealed class IssuedCode
        {
            public Account Account;
            public string RedirectUri;
            public string CodeChallenge;
            public DateTime ExpiresUtc;
        }

        public static void Main(string[] args)
        {
            LoadAccounts(Setting("AZUREAD_ACCOUNTS", Path.Combine(AppContext.BaseDirectory, "../../../accounts.txt")));
            var builder = WebApplication.CreateBuilder(args);
            builder.Logging.SetMinimumLevel(LogLevel.Warning);
            var certificate = X509Certificate2.CreateFromPemFile(Setting("AZUREAD_CERT", "cert.pem"), Setting("AZUREAD_KEY", "key.pem"));
            builder.WebHost.ConfigureKestrel(options => options.Listen(IPAddress.Loopback, int.Parse(Setting("AZUREAD_PORT", "8480")),
                listen => listen.UseHttps(certificate)));
            var app = builder.Build();
            // The sign-in code joins its base address, which ends in '/', and "/{tenant}/...": one '/' stands for several.
            app.Use((context, next) =>
            {
                context.Request.Path = new PathString(Regex.Replace(context.Request.Path.Value ?? string.Empty, "/{2,}", "/"));
                return next(context);
            });
            app.UseRouting();
            app.MapMethods("/{tenant}/oauth2/v2.0/authorize", new[] { "GET", "POST" }, Authorize);
            app.MapPost("/{tenant}/oauth2/v2.0/token", Token);
            app.MapGet("/v1.0/users/{id}", (HttpContext context, string id) => Graph(context, () => FindAccount(id)?.User));
            app.MapGet("/v1.0/users/{id}/transitiveMemberOf/{type}", (HttpContext context, string id) =>
                Graph(context, () => FindAccount(id) is Account account ? List(context, account.MemberOf) : null));
            app.MapGet("/v1.0/groups", (HttpContext context) => Graph(context, () => List(context, Groups)));
            app.Run();
        }

        /// <summary>Lines of "upn password group, group...": each account is a Graph user, each group named a security group.</summary>
        private static void LoadAccounts(string path)
        {
            foreach (var line in File.ReadAllLines(path).Select(l => l.Trim()).Where(l => l.Length > 0 && !l.StartsWith("#")))
            {
                var fields = line.Split(' ', 3, StringSplitOptions.RemoveEmptyEntries);
                var account = new Account
                {
                    Password = fields[1],
                    User = new JsonObject { ["id"] = Guid.NewGuid().ToString(), ["displayName"] = fields[0].Split('@')[0], ["userPrincipalName"] = fields[0], ["mail"] = fields[0] }
                };
                foreach (var name in fields.Length > 2 ? fields[2].Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries) : new string[0])
                {
                    var group = Groups.FirstOrDefault(g => (string)g["displayName"] == name);
                    if (group == null)
                    {
                        group = new JsonObject { ["@odata.type"] = "#microsoft.graph.group", ["id"] = Guid.NewGuid().ToString(), ["displayName"] = name, ["groupTypes"] = new JsonArray(), ["securityEnabled"] = true };
                        Groups.Add(group);
                    }
                    account.MemberOf.Add(group);
                }
                Accounts.Add(account);
            }
        }

        private static Account FindAccount(string idOrName) =>
            Accounts.FirstOrDefault(a => string.Equals((string)a.User["userPrincipalName"], idOrName, StringComparison.OrdinalIgnoreCase) || (string)a.User["id"] == idOrName);

        private static Account SignIn(string userName, string password)
        {
            var account = userName == null ? null : FindAccount(userName);
            return account != null && account.Password == password ? account : null;
        }

        /// <summary>The sign-in page: a known account and password give a code for the client's redirect address.</summary>
        private static async Task<IResult> Authorize(HttpContext context, string tenant)
        {
            var parameters = await Parameters(context);
            parameters.TryGetValue("redirect_uri", out string redirectUri);
            if (tenant != TenantId || Get(parameters, "client_id") != ClientId || Get(parameters, "response_type") != "code"
                || string.IsNullOrEmpty(redirectUri) || Get(parameters, "code_challenge_method") != "S256" || string.IsNullOrEmpty(Get(parameters, "code_challenge")))
            {
                return Results.BadRequest("The sign-in request does not name this tenant's application, a redirect address and an S256 code challenge.");
            }

            var account = SignIn(Get(parameters, "username"), Get(parameters, "password"));
            if (account == null)
            {
                var message = context.Request.Method == "POST" ? "<p>The user name or password is incorrect.</p>" : string.Empty;
                var form = "<html><body>" + message + "<form method=\"post\" action=\"" + WebUtility.HtmlEncode(context.Request.Path + context.Request.QueryString) + "\">"
                    + "<input name=\"username\"/><input name=\"password\" type=\"password\"/><input type=\"submit\" value=\"Sign in\"/></form></body></html>";
                return Results.Content(form, "text/html", Encoding.UTF8, context.Request.Method == "POST" ? 401 : 200);
            }

            var code = Base64Url(RandomNumberGenerator.GetBytes(32));
            Codes[code] = new IssuedCode { Account = account, RedirectUri = redirectUri, CodeChallenge = Get(parameters, "code_challenge"), ExpiresUtc = DateTime.UtcNow.AddMinutes(5) };
            var post = "<html><body onload=\"document.forms[0].submit()\"><form method=\"post\" action=\"" + WebUtility.HtmlEncode(redirectUri) + "\">"
                + "<input type=\"hidden\" name=\"code\" value=\"" + code + "\"/>"
                + "<input type=\"hidden\" name=\"state\" value=\"" + WebUtility.HtmlEncode(Get(parameters, "state") ?? string.Empty) + "\"/></form></body></html>";
            return Results.Content(post, "text/html", Encoding.UTF8);
        }

        /// <summary>The token endpoint of the application: its client secret, then the grant.</summary>
        private static async Task<IResult> Token(HttpContext context, string tenant)
        {
            var parameters = await Parameters(context);
            if (tenant != TenantId || Get(parameters, "client_id") != ClientId || Get(parameters, "client_secret") != ClientSecret)
            {
                return Error(401, "invalid_client", "The application or its secret is not known to this tenant.");
            }

            Account account = null;
            switch (Get(parameters, "grant_type")?.ToLowerInvariant())
            {
                case "authorization_code":
                    var code = Get(parameters, "code") ?? string.Empty;
                    string verifier = Get(parameters, "code_verifier") ?? string.Empty;
                    if (Codes.TryRemove(code, out IssuedCode issued) && issued.ExpiresUtc > DateTime.UtcNow && issued.RedirectUri == Get(parameters, "redirect_uri")
                        && issued.CodeChallenge == Base64Url(SHA256.HashData(Encoding.ASCII.GetBytes(verifier))))
                    {
                        account = issued.Account;
                    }
                    break;
                case "password":
                    account = SignIn(Get(parameters, "username"), Get(parameters, "password"));
                    break;
                case "client_credentials":
                    return Results.Json(TokenResponse(new JsonObject { ["appid"] = ClientId }, Get(parameters, "scope")));
                default:
                    return Error(400, "unsupported_grant_type", "The grant type is not supported.");
            }

            return account == null
                ? Error(400, "invalid_grant", "The code, its verifier and redirect address, or the user name and password are not valid.")
                : Results.Json(TokenResponse(new JsonObject { ["appid"] = ClientId, ["oid"] = (string)account.User["id"], ["upn"] = (string)account.User["userPrincipalName"], ["name"] = (string)account.User["displayName"] }, Get(parameters, "scope")));
        }

        private static JsonObject TokenResponse(JsonObject claims, string scope)
        {
            var now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            claims["iss"] = "https://localhost/" + TenantId + "/v2.0";
            claims["tid"] = TenantId;
            claims["iat"] = now;
            claims["nbf"] = now;
            claims["exp"] = now + 3600;
            var content = Base64Url(Encoding.UTF8.GetBytes("{\"alg\":\"HS256\",\"typ\":\"JWT\"}")) + "." + Base64Url(Encoding.UTF8.GetBytes(claims.ToJsonString()));
            var token = content + "." + Base64Url(HMACSHA256.HashData(SigningKey, Encoding.ASCII.GetBytes(content)));
            return new JsonObject { ["token_type"] = "Bearer", ["scope"] = scope ?? string.Empty, ["expires_in"] = 3600, ["ext_expires_in"] = 3600, ["access_token"] = token };
        }

        /// <summary>A Graph read for a caller with a token of this stand-in that has not expired; null answers 404.</summary>
        private static IResult Graph(HttpContext context, Func<object> read)
        {
            var header = context.Request.Headers.Authorization.ToString();
            var parts = header.StartsWith("Bearer ") ? header.Substring(7).Split('.') : new string[0];
            if (parts.Length != 3 || parts[2] != Base64Url(HMACSHA256.HashData(SigningKey, Encoding.ASCII.GetBytes(parts[0] + "." + parts[1])))
                || JsonNode.Parse(Encoding.UTF8.GetString(Base64UrlDecode(parts[1])))["exp"].GetValue<long>() < DateTimeOffset.UtcNow.ToUnixTimeSeconds())
            {
                return Results.Json(new JsonObject { ["error"] = new JsonObject { ["code"] = "InvalidAuthenticationToken", ["message"] = "Access token is missing or not valid." } }, statusCode: 401);
            }

            try
            {
                var result = read();
                return result != null
                    ? Results.Json(result)
                    : Results.Json(new JsonObject { ["error"] = new JsonObject { ["code"] = "Request_ResourceNotFound", ["message"] = "Resource '" + context.Request.Path + "' does not exist." } }, statusCode: 404);
            }
            catch (ArgumentException error)
            {
                return Results.Json(new JsonObject { ["error"] = new JsonObject { ["code"] = "BadRequest", ["message"] = error.Message } }, statusCode: 400);
            }
        }

        /// <summary>A collection, narrowed by $filter ("property eq 'value'", any case of the property).</summary>
        private static JsonObject List(HttpContext context, IEnumerable<JsonObject> items)
        {
            var filter = context.Request.Query["$filter"].ToString();
            if (filter.Length > 0)
            {
                var match = Regex.Match(filter, @"^\s*(\w+)\s+eq\s+'((?:[^']|'')*)'\s*$");
                if (!match.Success) throw new ArgumentException("Only filters of the form <property> eq '<value>' are supported.");
                var value = match.Groups[2].Value.Replace("''", "'");
                items = items.Where(item => item.Any(p => string.Equals(p.Key, match.Groups[1].Value, StringComparison.OrdinalIgnoreCase)
                    && string.Equals(p.Value?.ToString(), value, StringComparison.OrdinalIgnoreCase)));
            }
            return new JsonObject { ["value"] = new JsonArray(items.Select(i => i.DeepClone()).ToArray()) };
        }

        private static async Task<Dictionary<string, string>> Parameters(HttpContext context)
        {
            var parameters = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (var pair in context.Request.Query) parameters[pair.Key] = pair.Value;
            if (context.Request.HasFormContentType)
            {
                foreach (var pair in await context.Request.ReadFormAsync()) parameters[pair.Key] = pair.Value;
            }
            return parameters;
        }

        private static string Get(Dictionary<string, string> parameters, string name) => parameters.TryGetValue(name, out string value) ? value : null;

        private static IResult Error(int status, string error, string description) =>
            Results.Json(new JsonObject { ["error"] = error, ["error_description"] = description }, statusCode: status);

        private static string Base64Url(byte[] bytes) => Convert.ToBase64String(bytes).TrimEnd('=').Replace('+', '-').Replace('/', '_');

        private static byte[] Base64UrlDecode(string text)
        {
            text = text.Replace('-', '+').Replace('_', '/');
            return Convert.FromBase64String(text.PadRight(text.Length + (4 - text.Length % 4) % 4, '='));
        }
    }
}
