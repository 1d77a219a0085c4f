using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Net.Http.Headers;
using System.Security.Claims;
using System.Threading.Tasks;
using System.Web;
using MeshServersCommon.code.DB;
using MeshWebCore.WebApi.Models;
using MeshWebCore.WebApi.Models.Repositories;
using MeshWebCore.WebApi.Providers;
using Microsoft.Owin;
using Microsoft.Owin.Security;
using Microsoft.Owin.Security.OAuth;
using Xunit;

namespace Backend.Tests.WebApi
{
    public class TokenEndpointTests
    {
        // Counts the tokens saved at the token endpoint.
        private class TokenSaver : IAccessTokenRepository
        {
            public readonly List<string> Saved = new List<string>();

            public bool SaveUserToken(OAuthTokenEndpointResponseContext context) { Saved.Add(context.AccessToken); return true; }
            public AccessToken GetUsingExistingToken(ClaimsIdentity oAuthIdentity, HttpContext httpContext, bool forceSecureCookie = false) => throw new NotSupportedException();
            public bool SaveUserToken(AuthenticationTicket ticket, string accessToken, string oldAccessTokenHash) => throw new NotSupportedException();
            public bool SaveUserToken(JWToken token) => throw new NotSupportedException();
            public JWToken GetUserTokenByToken(string accessToken) => throw new NotSupportedException();
            public JWToken GetUserTokenByContext(HttpContext httpContext) => throw new NotSupportedException();
            public JWToken GetUserTokenByKey(int jwtKey) => throw new NotSupportedException();
            public JWToken GetUserTokenByAjaxCookie(string accessTokenHash) => throw new NotSupportedException();
            public bool DeleteUserTokenByContext(HttpContext httpContext) => throw new NotSupportedException();
            public bool DeleteUserTokenByUserId(Guid userId, HttpContext httpContext = null) => throw new NotSupportedException();
            public bool CreateCSRFTokenByContext(HttpContext httpContext) => throw new NotSupportedException();
            public bool CheckValidUserToken(JWToken jwtoken) => throw new NotSupportedException();
            public string GetTokenFromHeaderOrCookie(HttpRequestHeaders headers1, NameValueCollection headers2 = null) => throw new NotSupportedException();
            public void SetSecureCookie(bool bUpdate, string token, bool forceSetup = false) => throw new NotSupportedException();
            public bool IsValidCSRFToken() => throw new NotSupportedException();
            public void RecordUsingCookieToGetTokenPerRequest() => throw new NotSupportedException();
            public bool IsUsingCookieToGetToken() => throw new NotSupportedException();
        }

        private class NoIdentities : IClaimsIdentityCreator
        {
            public Task<ClaimsIdentity> Create(HttpContext context, string userName) => Task.FromResult<ClaimsIdentity>(null);
            public Task<ClaimsIdentity> Create(HttpContext context, Guid userId) => Task.FromResult<ClaimsIdentity>(null);
            public Guid GetUserId(string userName, MeshServersCommon.code.ServerSettings.AuthType authType) => Guid.Empty;
        }

        // The provider reads the form and the ticket only, not the request.
        private class NoRequest : IOwinContext
        {
            public IOwinRequest Request => throw new NotSupportedException();
            public IOwinResponse Response => throw new NotSupportedException();
            public IAuthenticationManager Authentication => throw new NotSupportedException();
            public IDictionary<string, object> Environment { get; } = new Dictionary<string, object>();
            public T Get<T>(string key) => default(T);
            public IOwinContext Set<T>(string key, T value) => this;
        }

        private static OAuthValidateClientAuthenticationContext ClientRequest(string clientId)
        {
            var form = new NameValueCollection { { "grant_type", "password" } };
            if (clientId != null) form["client_id"] = clientId;
            return new OAuthValidateClientAuthenticationContext(new NoRequest(), new OAuthAuthorizationServerOptions(), form);
        }

        [Theory]
        [InlineData(null, true)]
        [InlineData("self", true)]
        [InlineData("other-client", false)]
        public async Task OnlyThePublicClientIsAccepted(string clientId, bool accepted)
        {
            var provider = new ApplicationOAuthProvider("self", new NoIdentities(), new TokenSaver());
            var context = ClientRequest(clientId);

            await provider.ValidateClientAuthentication(context);

            Assert.Equal(accepted, context.IsValidated);
        }

        [Fact]
        public async Task IssuedTokenIsSavedSoThatItIsAccepted()
        {
            var saver = new TokenSaver();
            var provider = new ApplicationOAuthProvider("self", new NoIdentities(), saver);
            var ticket = new AuthenticationTicket(new ClaimsIdentity("Bearer"), new AuthenticationProperties());
            var context = new OAuthTokenEndpointResponseContext(new NoRequest(), new OAuthAuthorizationServerOptions(), ticket, "token-1", new Dictionary<string, object>());

            await provider.TokenEndpointResponse(context);

            Assert.Equal(new[] { "token-1" }, saver.Saved);
        }
    }
}
