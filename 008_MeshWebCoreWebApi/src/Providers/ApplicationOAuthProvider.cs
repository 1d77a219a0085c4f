using System.Security.Claims;
using System.Threading.Tasks;
using System.Web;
using MeshServersCommon.UserRoleSystem.Managers;
using MeshWebCore.Identity.Managers;
using MeshWebCore.Identity.Models;
using MeshWebCore.WebApi.Models.Repositories;
using Microsoft.AspNet.Identity;
using Microsoft.AspNet.Identity.Owin;
using Microsoft.Owin.Security;
using Microsoft.Owin.Security.OAuth;

namespace MeshWebCore.WebApi.Providers
{
    /// <summary>
    /// The server's part of the token endpoint (/api/token): the password grant of the web console
    /// and of client credential accounts. The user must exist, be enabled and give the right
    /// password; the hash of each token issued is saved, since only saved tokens are accepted
    /// afterwards.
    /// </summary>
    public class ApplicationOAuthProvider : OAuthAuthorizationServerProvider
    {
        private const string InvalidGrant = "invalid_grant";

        private readonly string _publicClientId;
        private readonly IClaimsIdentityCreator _claimsIdentityCreator;
        private readonly IAccessTokenRepository _accessTokenRepository;

        public ApplicationOAuthProvider(string publicClientId, IClaimsIdentityCreator claimsIdentityCreator = null, IAccessTokenRepository accessTokenRepository = null)
        {
            _publicClientId = publicClientId;
            _claimsIdentityCreator = claimsIdentityCreator ?? new ClaimsIdentityCreator();
            _accessTokenRepository = accessTokenRepository ?? new AccessTokenRepository();
        }

        /// <summary>
        /// The console calls without a client id; a request naming a client must name the public
        /// one.
        /// </summary>
        public override Task ValidateClientAuthentication(OAuthValidateClientAuthenticationContext context)
        {
            string clientId;
            string clientSecret;
            if (!context.TryGetFormCredentials(out clientId, out clientSecret) || clientId == _publicClientId)
            {
                context.Validated(_publicClientId);
            }
            return Task.FromResult(0);
        }

        public override async Task GrantResourceOwnerCredentials(OAuthGrantResourceOwnerCredentialsContext context)
        {
            // Taken before the first await: the request's context does not follow the continuation.
            var httpContext = HttpContext.Current;
            var userManager = context.OwinContext.GetUserManager<MeshUserManager>();
            MeshIdentityUser user = string.IsNullOrEmpty(context.UserName) ? null : await userManager.FindByNameAsync(context.UserName);
            if (user == null || string.IsNullOrEmpty(context.Password)
                || userManager.PasswordHasher.VerifyHashedPassword(user.PasswordHash, context.Password) == PasswordVerificationResult.Failed)
            {
                context.SetError(InvalidGrant, "The user name or password is incorrect.");
                return;
            }

            // Null for a user that the user tables do not hold or hold disabled.
            ClaimsIdentity identity = await _claimsIdentityCreator.Create(httpContext, user.UserName);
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
        /// The ticket's properties (userName, .issued, .expires) go out with the token.
        /// </summary>
        public override Task TokenEndpoint(OAuthTokenEndpointContext context)
        {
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
