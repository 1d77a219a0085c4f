using System.Collections.Generic;
using System.Net.Http.Headers;
using System.Security.Claims;
using System.Threading.Tasks;

namespace MeshWebCore.WebApi.Frameworks.MicrosoftIdentity.Wrapper
{
    /// <summary>
    /// The token calls are async and return access and identity tokens as one pair;
    /// GetClaimsFromToken is synchronous.
    /// </summary>
    public interface IMicrosoftIdentityWrapper
    {
        Task<(string accessToken, string identityToken)> RedeemAuthorizationCodeForAccessTokenAsync(string requestContentString, string tenantId);
        IEnumerable<Claim> GetClaimsFromToken(string accessToken);
        Task<(string accessToken, string identityToken)> GetTokenForNonInteractiveFlowAsync(string tenantId, Dictionary<string, string> formFields);
    }
}
