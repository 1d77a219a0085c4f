using System.Threading.Tasks;

namespace MeshWebCore.WebApi.Frameworks.MicrosoftGraph.Wrapper
{
    public interface IMicrosoftGraphApi
    {
        /// <summary>
        /// The ViaClientSecret lookup below shares this method's naming, so call this before it.
        /// </summary>
        void InitViaClientSecret(string tenantId, string clientId, string clientSecret);

        /// <summary>
        /// Checks whether a user exists in AzureAd
        /// </summary>
        /// <param name="upn">The user's principal name</param>
        /// <returns>True if the user exists, otherwise false</returns>
        Task<bool> DoesUserExistInAzureAdViaClientSecret(string upn);

        Task<bool> IsAzureAdHealthyAsync();
    }
}
