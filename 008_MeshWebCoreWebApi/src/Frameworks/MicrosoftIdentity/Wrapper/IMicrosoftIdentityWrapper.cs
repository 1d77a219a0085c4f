using System.Collections.Generic;
using System.Net.Http.Headers;
using System.Security.Claims;
using System.Threading.Tasks;

namespace MeshWebCore.WebApi.Frameworks.MicrosoftIdentity.Wrapper
{
    /// <summary>
    /// The token calls are async and return a token and an error message as one pair;
    /// GetClaimsFromToken is synchronous.
    /// </summary>
    public interface IMicrosoftIdentityWrapper
    {
        Task<(string AzureAccessToken, string ErrorMessage)> RedeemAuthorizationCodeForAccessTokenAsync(string requestContentString, string tenantId);
        IEnumerable<Claim> GetClaimsFromToken(string accessToken);
        Task<(string Jwt, string ErrorMessage)> GetTokenForNonInteractiveFlowAsync(string tenantId, Dictionary<string, string> formFields);
    }
}
