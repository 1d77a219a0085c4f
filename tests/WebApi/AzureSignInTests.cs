using System;
using MeshServersCommon.UserRoleSystem.Models;
using MeshWebCore.WebApi.Frameworks.MicrosoftIdentity.Model;
using MeshWebCore.WebApi.Helpers;
using Xunit;

namespace Backend.Tests.WebApi
{
    public class AzureSignInTests
    {
        [Fact]
        public void StateFindsItsVerifierUntilExpiredOrRemoved()
        {
            var tools = new AuthenticationTools(null, new FakeMeshDatabaseWrapper(), null, null);
            string state = tools.CreateAzureAuthCodeRequestState();
            CodeVerifier verifier = tools.CreateCodeVerifierForAzureAdAuth(300);

            Assert.True(StateCodeVerifierMap.TryAdd(state, verifier));
            Assert.False(StateCodeVerifierMap.TryAdd(state, verifier));
            Assert.True(StateCodeVerifierMap.TryGet(state, out CodeVerifier found));
            Assert.Equal(verifier.Value, found.Value);

            Assert.True(StateCodeVerifierMap.TryRemove(state));
            Assert.False(StateCodeVerifierMap.TryGet(state, out _));

            string expiredState = tools.CreateAzureAuthCodeRequestState();
            Assert.True(StateCodeVerifierMap.TryAdd(expiredState, tools.CreateCodeVerifierForAzureAdAuth(-1)));
            Assert.False(StateCodeVerifierMap.TryGet(expiredState, out _));
        }

        [Fact]
        public void VerifierAndStateAreUnguessablePkceStrings()
        {
            var tools = new AuthenticationTools(null, new FakeMeshDatabaseWrapper(), null, null);
            string first = tools.CreateCodeVerifierForAzureAdAuth().Value;

            Assert.Equal(43, first.Length);
            Assert.Matches("^[A-Za-z0-9_-]+$", first);
            Assert.NotEqual(first, tools.CreateCodeVerifierForAzureAdAuth().Value);
            Assert.NotEqual(tools.CreateAzureAuthCodeRequestState(), tools.CreateAzureAuthCodeRequestState());
        }

        [Fact]
        public void OnlyTheRootGlobalAdministratorIsTheRootAccount()
        {
            var rootId = Guid.NewGuid();
            var tools = new AuthenticationTools(null, new FakeMeshDatabaseWrapper { RootGlobalAdmin = rootId }, null, null);

            Assert.True(tools.IsRootAccount(new User { UserId = rootId }));
            Assert.False(tools.IsRootAccount(new User { UserId = Guid.NewGuid() }));
            Assert.False(tools.IsRootAccount(null));
            Assert.False(new AuthenticationTools(null, new FakeMeshDatabaseWrapper(), null, null).IsRootAccount(new User { UserId = Guid.Empty }));
        }

        [Fact]
        public void SignInAddressesAreOnTheServersHost()
        {
            var tools = new AuthenticationTools(null, new FakeMeshDatabaseWrapper(), null, null);

            var (apiRedirectUri, uiRedirectUri) = tools.GetAzureRedirectUri("api/latest/azureLogin", "ema.example.com");
            Assert.Equal("https://ema.example.com/api/latest/azureLogin", apiRedirectUri);
            Assert.Equal("https://ema.example.com/", uiRedirectUri);

            var saml = tools.GetSamlUris("ema.example.com");
            Assert.Equal("https://ema.example.com/api/latest/samlLogin/postAssertion", saml.restRedirectUri);
            Assert.Equal("https://ema.example.com/", saml.returnUri);
        }
    }
}
