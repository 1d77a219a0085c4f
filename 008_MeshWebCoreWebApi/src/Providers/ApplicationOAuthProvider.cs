using System;
using System.Security.Claims;
using System.Threading.Tasks;
using System.Web;
using MeshServersCommon;
using MeshServersCommon.UserRoleSystem.Managers;
using MeshWebCore.Identity.Managers;
using MeshWebCore.Identity.Models;
using MeshWebCore.WebApi.Models;
using MeshWebCore.WebApi.Models.Repositories;
using Microsoft.AspNet.Identity;
using Microsoft.AspNet.Identity.Owin;
using Microsoft.Owin.Security;
using Microsoft.Owin.Security.OAuth;

namespace MeshWebCore.WebApi.Providers
{
    /// <summary>
    /// The server's part of the token endpoint (/api/token): the password grant of the web console,
    /// and the client credentials grant of the accounts made through clientCredentials. The user
    /// must exist, be enabled and give the right password, the client its secret; the hash of each
    /// token issued is saved, since only saved tokens are accepted afterwards.
    /// </summary>
    public class ApplicationOAuthProvider : OAuthAuthorizationServerProvider
    {
        private const string InvalidGrant = "invalid_grant";
        private const string TokenLifetimeHoursKey = "MeshWebCore.ClientCredentials.TokenLifetimeHours";

        private readonly string _publicClientId;
        private readonly IClaimsIdentityCreator _claimsIdentityCreator;
        private readonly IAccessTokenRepository _accessTokenRepository;
        private readonly IClientCredentialsRepository _clientCredentialsRepository;

        public ApplicationOAuthProvider(string publicClientId, IClaimsIdentityCreator claimsIdentityCreator = null, IAccessTokenRepository accessTokenRepository = null, IClientCredentialsRepository clientCredentialsRepository = null)
        {
            _publicClientId = publicClientId;
            _claimsIdentityCreator = claimsIdentityCreator ?? new ClaimsIdentityCreator();
            _accessTokenRepository = accessTokenRepository ?? new AccessTokenRepository();
            _clientCredentialsRepository = clientCredentialsRepository ?? new ClientCredentialsRepository();
        }

        /// <summary>
        /// The console calls without a client id; a request naming a client must name the public
        /// one, or a client credential (Basic or form) with its secret. The secret is checked as
        /// the account's failed-attempt limit and lock say.
        /// </summary>
        public override Task ValidateClientAuthentication(OAuthValidateClientAuthenticationContext context)
        {
            string clientId;
            string clientSecret;
            Guid credentialId;
            if (!context.TryGetBasicCredentials(out clientId, out clientSecret)
                && (!context.TryGetFormCredentials(out clientId, out clientSecret) || clientId == _publicClientId))
            {
                context.Validated(_publicClientId);
            }
            else if (Guid.TryParse(clientId, out credentialId) && !string.IsNullOrEmpty(clientSecret))
            {
                ClientCredentialsAccount account = _clientCredentialsRepository.GetClientCredentialsAccount(credentialId);
                if (account.client_id != Guid.Empty
                    && MeshDatabase.CheckClientCredentialsAndLogin(account.client_secret, account.name, account.maxFailedLoginAttempts, account.enabled, clientSecret))
                {
                    context.Validated(clientId);
                }
            }
            return Task.FromResult(0);
        }

        public override async Task GrantResourceOwnerCredentials(OAuthGrantResourceOwnerCredentialsContext context)
        {
            var userManager = context.OwinContext.GetUserManager<MeshUserManager>();
            MeshIdentityUser user = string.IsNullOrEmpty(context.UserName) ? null : await userManager.FindByNameAsync(context.UserName);
            if (user == null || string.IsNullOrEmpty(context.Password)
                || userManager.PasswordHasher.VerifyHashedPassword(user.PasswordHash, context.Password) == PasswordVerificationResult.Failed)
            {
                context.SetError(InvalidGrant, "The user name or password is incorrect.");
                return;
            }

            // Null for a user that the user tables do not hold or hold disabled.
            ClaimsIdentity identity = await _claimsIdentityCreator.Create(HttpContext.Current, user.UserName);
            if (identity == null)
            {
                context.SetError(InvalidGrant, "The user is disabled.");
                return;
            }

            // The second factor the user still owes (MfaValidateAttribute and TotpManager read it).
            var properties = new AuthenticationProperties();
            properties.Dictionary["userName"] = user.UserName;
            properties.Dictionary["mfaRequired"] = UserManager.GetUserById(user.Id).MfaMethod.ToString();
            context.Validated(new AuthenticationTicket(identity, properties));
        }

        /// <summary>
        /// The client credentials grant: a token of the client credential's own account, which
        /// lasts the account's token lifetime and reaches only the routes of its scope.
        /// </summary>
        public override async Task GrantClientCredentials(OAuthGrantClientCredentialsContext context)
        {
            Guid credentialId;
            ClientCredentialsAccount account = Guid.TryParse(context.ClientId, out credentialId)
                ? _clientCredentialsRepository.GetClientCredentialsAccount(credentialId) : null;
            ClaimsIdentity identity = account == null || account.client_id == Guid.Empty
                ? null : await _claimsIdentityCreator.Create(HttpContext.Current, account.name);
            if (identity == null)
            {
                context.SetError("unauthorized_client", "The client is not a client credential, or is disabled.");
                return;
            }

            var properties = new AuthenticationProperties();
            properties.Dictionary["userName"] = account.name;
            properties.Dictionary["mfaRequired"] = UserManager.GetUserById(account.userId).MfaMethod.ToString();
            context.OwinContext.Set(TokenLifetimeHoursKey, account.tokenLifetimeHours);
            context.Validated(new AuthenticationTicket(identity, properties));
        }

        /// <summary>
        /// A client credential's token lasts the account's token lifetime. The ticket's properties
        /// (userName, .issued, .expires) go out with the token.
        /// </summary>
        public override Task TokenEndpoint(OAuthTokenEndpointContext context)
        {
            int tokenLifetimeHours = context.OwinContext.Get<int>(TokenLifetimeHoursKey);
            if (tokenLifetimeHours > 0 && context.Properties.IssuedUtc.HasValue)
            {
                context.Properties.ExpiresUtc = context.Properties.IssuedUtc.Value.AddHours(tokenLifetimeHours);
            }
            foreach (var property in context.Properties.Dictionary)
            {
                context.AdditionalResponseParameters[property.Key] = property.Value;
            }
            return Task.FromResult(0);
        }

        public override Task TokenEndpointResponse(OAuthTokenEndpointResponseContext context)
        {
            _accessTokenRepository.SaveUserToken(context);
            return Task.FromResult(0);
        }
    }
}
