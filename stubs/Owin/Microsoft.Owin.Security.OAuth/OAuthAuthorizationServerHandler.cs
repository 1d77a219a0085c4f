// Stand-in for Microsoft.Owin.Security.OAuth.OAuthAuthorizationServerHandler (package Microsoft.Owin.Security.OAuth).
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Owin.Security.Infrastructure;
using Newtonsoft.Json;

namespace Microsoft.Owin.Security.OAuth
{
    /// <summary>
    /// The token endpoint of one request: it has the provider accept the client, and the user for
    /// grant_type=password or the client alone for grant_type=client_credentials; it issues the
    /// ticket the provider gave as a protected access token with the configured lifetime (which the
    /// provider's TokenEndpoint may change), and writes the OAuth 2.0 JSON token response.
    /// </summary>
    internal class OAuthAuthorizationServerHandler : AuthenticationHandler<OAuthAuthorizationServerOptions>
    {
        protected override Task<AuthenticationTicket> AuthenticateCoreAsync()
        {
            return Task.FromResult<AuthenticationTicket>(null);
        }

        public override async Task<bool> InvokeAsync()
        {
            if (!Options.TokenEndpointPath.HasValue || Options.TokenEndpointPath != Request.Path)
            {
                return false;
            }
            // Over plain HTTP the endpoint stays silent unless insecure HTTP is allowed.
            if (!Options.AllowInsecureHttp && !Request.IsSecure)
            {
                return false;
            }
            if (!string.Equals(Request.Method, "POST", StringComparison.OrdinalIgnoreCase))
            {
                await SendErrorAsync("invalid_request", null).ConfigureAwait(false);
                return true;
            }

            NameValueCollection form = await Request.ReadFormAsync().ConfigureAwait(false);
            var clientContext = new OAuthValidateClientAuthenticationContext(Context, Options, form);
            await Options.Provider.ValidateClientAuthentication(clientContext).ConfigureAwait(false);
            if (!clientContext.IsValidated)
            {
                await SendErrorAsync(clientContext.HasError ? clientContext.Error : "invalid_client", clientContext.ErrorDescription).ConfigureAwait(false);
                return true;
            }

            string scope = form["scope"] ?? string.Empty;
            List<string> scopes = scope.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries).ToList();
            BaseValidatingTicketContext<OAuthAuthorizationServerOptions> grantContext;
            if (string.Equals(form["grant_type"], "password", StringComparison.Ordinal))
            {
                var passwordContext = new OAuthGrantResourceOwnerCredentialsContext(Context, Options, clientContext.ClientId,
                    form["username"], form["password"], scopes);
                await Options.Provider.GrantResourceOwnerCredentials(passwordContext).ConfigureAwait(false);
                grantContext = passwordContext;
            }
            else if (string.Equals(form["grant_type"], "client_credentials", StringComparison.Ordinal))
            {
                var clientCredentialsContext = new OAuthGrantClientCredentialsContext(Context, Options, clientContext.ClientId, scopes);
                await Options.Provider.GrantClientCredentials(clientCredentialsContext).ConfigureAwait(false);
                grantContext = clientCredentialsContext;
            }
            else
            {
                await SendErrorAsync("unsupported_grant_type", null).ConfigureAwait(false);
                return true;
            }
            if (!grantContext.IsValidated || grantContext.Ticket == null)
            {
                await SendErrorAsync(grantContext.HasError ? grantContext.Error : "invalid_grant", grantContext.ErrorDescription).ConfigureAwait(false);
                return true;
            }

            AuthenticationTicket ticket = grantContext.Ticket;
            // Whole seconds, as the ticket keeps its dates, so expires_in is the configured lifetime.
            DateTimeOffset now = DateTimeOffset.UtcNow;
            var issuedUtc = new DateTimeOffset(now.UtcTicks - now.UtcTicks % TimeSpan.TicksPerSecond, TimeSpan.Zero);
            ticket.Properties.IssuedUtc = issuedUtc;
            ticket.Properties.ExpiresUtc = issuedUtc.Add(Options.AccessTokenExpireTimeSpan);

            var tokenEndpointContext = new OAuthTokenEndpointContext(Context, Options, ticket);
            await Options.Provider.TokenEndpoint(tokenEndpointContext).ConfigureAwait(false);
            if (!tokenEndpointContext.TokenIssued)
            {
                await SendErrorAsync("invalid_grant", null).ConfigureAwait(false);
                return true;
            }

            string accessToken = Options.AccessTokenFormat.Protect(ticket);
            var responseContext = new OAuthTokenEndpointResponseContext(Context, Options, ticket, accessToken, tokenEndpointContext.AdditionalResponseParameters);
            await Options.Provider.TokenEndpointResponse(responseContext).ConfigureAwait(false);

            var body = new StringWriter(CultureInfo.InvariantCulture);
            using (var writer = new JsonTextWriter(body))
            {
                writer.WriteStartObject();
                writer.WritePropertyName("access_token");
                writer.WriteValue(accessToken);
                writer.WritePropertyName("token_type");
                writer.WriteValue("bearer");
                writer.WritePropertyName("expires_in");
                writer.WriteValue((long)(ticket.Properties.ExpiresUtc.Value - issuedUtc).TotalSeconds);
                foreach (KeyValuePair<string, object> parameter in responseContext.AdditionalResponseParameters)
                {
                    writer.WritePropertyName(parameter.Key);
                    writer.WriteValue(parameter.Value);
                }
                writer.WriteEndObject();
            }
            await WriteJsonAsync(200, body.ToString()).ConfigureAwait(false);
            return true;
        }

        private Task SendErrorAsync(string error, string errorDescription)
        {
            var body = new StringWriter(CultureInfo.InvariantCulture);
            using (var writer = new JsonTextWriter(body))
            {
                writer.WriteStartObject();
                writer.WritePropertyName("error");
                writer.WriteValue(error);
                if (!string.IsNullOrEmpty(errorDescription))
                {
                    writer.WritePropertyName("error_description");
                    writer.WriteValue(errorDescription);
                }
                writer.WriteEndObject();
            }
            return WriteJsonAsync(400, body.ToString());
        }

        private Task WriteJsonAsync(int statusCode, string json)
        {
            Response.StatusCode = statusCode;
            Response.ContentType = "application/json;charset=UTF-8";
            Response.Headers.Set("Cache-Control", "no-cache");
            Response.Headers.Set("Pragma", "no-cache");
            Response.Headers.Set("Expires", "-1");
            return Response.WriteAsync(json);
        }
    }
}
