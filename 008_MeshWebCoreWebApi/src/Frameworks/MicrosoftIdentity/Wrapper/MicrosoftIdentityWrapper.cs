/*
 * Exchanges credentials for access tokens at a tenant's v2.0 token endpoint and reads claims from
 * JWTs. Both token methods build the same URL from the configured host and the tenant ID, post a
 * form body, and turn the JSON reply into a token and error pair. A non-success status gives an
 * empty token and an error text. A success gives the access_token value and an empty error, or an
 * empty token and a fixed error when that key is absent. A reply body that is not JSON makes the
 * parse throw to the caller.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IdentityModel.Tokens.Jwt;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Claims;
using System.Text;
using System.Threading.Tasks;
using MeshWebCore.WebApi.Frameworks.MicrosoftIdentity.Wrapper;
using Newtonsoft.Json.Linq;

namespace MeshWebCore.WebApi.Frameworks.MicrosoftIdentity.Wrapper
{
    /// <summary>
    /// Posts form requests to the Microsoft identity platform token endpoint and reads JWT claims.
    /// Each call creates and disposes its own HttpClient. The platform's host is the program's
    /// MicrosoftIdentityHost setting (a host, or host:port) where it names one.
    /// </summary>
    public class MicrosoftIdentityWrapper : IMicrosoftIdentityWrapper
    {
        private const string targetProtocol = "https";
        private const string targetContentType = "application/x-www-form-urlencoded";
        private const string microsoftIdentityBaseUrl = "login.microsoftonline.com";
        /// <summary>
        /// When the setting is absent the public login host is used; a value with a port, such as
        /// host:8443, passes through UriBuilder into the base URI.
        /// </summary>
        private static string MicrosoftIdentityHost => ConfigurationManager.AppSettings["MicrosoftIdentityHost"] ?? microsoftIdentityBaseUrl;
        private const string microsoftIdentityTokenRequestSubPath = "oauth2/v2.0/token";
        private const string targetKeyInRedeemResponse = "access_token";
        private const string targetKeyInErrorResponse = "error";
        private const string noTargetKeyErrorMessage = "Cannot get access_token from the response.";
        private const string defaultErrorMessage = "Cannot get access token from Microsoft Identity platform.";
        private const string errorCodeMessage = "The error is";

        public async Task<(string AzureAccessToken, string ErrorMessage)> RedeemAuthorizationCodeForAccessTokenAsync(string requestContentString, string tenantId)
        {
            using (var httpClient = new HttpClient())
            {
                // The caller passes an already encoded form string, so it is sent as raw UTF-8
                // bytes, with the form content type set by hand.
                var requestContent = new ByteArrayContent(Encoding.UTF8.GetBytes(requestContentString));
                requestContent.Headers.ContentType = MediaTypeHeaderValue.Parse(targetContentType);

                var uriBuilder = new UriBuilder(targetProtocol + Uri.SchemeDelimiter + MicrosoftIdentityHost);
                var baseUri = uriBuilder.Uri;
                var response = await httpClient.PostAsync(
                    new Uri($"{baseUri}/{tenantId}/{microsoftIdentityTokenRequestSubPath}"),
                    requestContent);
                var content = await response.Content.ReadAsStringAsync();

                if (!response.IsSuccessStatusCode)
                {
                    // Read the string from response
                    var contentObject = JObject.Parse(content);
                    var responseDataForValidate =
                        contentObject.TryGetValue(targetKeyInErrorResponse, out JToken retrievedErrorMessage);

                    // With a body of {"error":"invalid_grant"} the message is the default text
                    // followed by "The error is invalid_grant."; without an error key only the
                    // default text is returned.
                    return (string.Empty, responseDataForValidate ? $"{defaultErrorMessage} {errorCodeMessage} {retrievedErrorMessage.Value<string>()}." : defaultErrorMessage);
                }

                var contentObjectForSuccess = JObject.Parse(content);
                var responseData = contentObjectForSuccess.TryGetValue(targetKeyInRedeemResponse, out JToken retrievedAzureAdAccessToken);

                // The access_token key decides both parts: if it is found, its value comes back
                // with an empty error; if it is missing, an empty token comes back with the fixed
                // error.
                return (responseData ? retrievedAzureAdAccessToken.Value<string>() : string.Empty, responseData ? string.Empty : noTargetKeyErrorMessage);
            }
        }

        public async Task<(string Jwt, string ErrorMessage)> GetTokenForNonInteractiveFlowAsync(string tenantId, Dictionary<string, string> formFields)
        {
            using (var httpClient = new HttpClient())
            {
                // Unlike the redeem method, the fields arrive as pairs, and FormUrlEncodedContent
                // encodes them and sets the content type itself.
                var requestContent = new FormUrlEncodedContent(formFields);

                var uriBuilder = new UriBuilder(targetProtocol + Uri.SchemeDelimiter + MicrosoftIdentityHost);
                var baseUri = uriBuilder.Uri;
                var response = await httpClient.PostAsync(
                    new Uri($"{baseUri}/{tenantId}/{microsoftIdentityTokenRequestSubPath}"),
                    requestContent);
                var content = await response.Content.ReadAsStringAsync();

                if (!response.IsSuccessStatusCode)
                {
                    // Read the string from response
                    var contentObject = JObject.Parse(content);
                    var responseDataForValidate =
                        contentObject.TryGetValue(targetKeyInErrorResponse, out JToken retrievedErrorMessage);

                    return (string.Empty, responseDataForValidate ? $"{defaultErrorMessage} {errorCodeMessage} {retrievedErrorMessage.Value<string>()}." : defaultErrorMessage);
                }

                // Read token
                var contentObjectForSuccess = JObject.Parse(content);
                var responseData = contentObjectForSuccess.TryGetValue(targetKeyInRedeemResponse, out JToken retrievedAzureAdAccessToken);
                return (responseData ? retrievedAzureAdAccessToken.Value<string>() : string.Empty, responseData ? string.Empty : noTargetKeyErrorMessage);
            }
        }

        public IEnumerable<Claim> GetClaimsFromToken(string accessToken)
        {
            var jwt = new JwtSecurityTokenHandler().ReadJwtToken(accessToken);
            // ValidTo is compared with the current UTC time, so a token past its exp time, or one
            // without exp (ValidTo is then DateTime.MinValue), yields no claims. A string that is
            // not a JWT makes ReadJwtToken throw.
            if (jwt == null || jwt.ValidTo < DateTime.UtcNow)
            {
                return Enumerable.Empty<Claim>();
            }
            return jwt.Claims;
        }
    }
}
