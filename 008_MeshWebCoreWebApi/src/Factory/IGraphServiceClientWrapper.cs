/*
 * Declares a Microsoft Graph access layer that takes an Azure AD tenant, client id and secret. It
 * offers asynchronous lookups of groups by name, of one user, and of a user's groups, all returned
 * as Graph model types.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Web;
using Microsoft.Graph;
using Microsoft.Graph.Models;

namespace MeshWebCore.WebApi.Factory
{
    public interface IGraphServiceClientWrapper
    {
        void InitializeCredentials(string azureAdTenantId, string azureAdClientId, string azureAdClientSecretValue);
        Task<List<Microsoft.Graph.Models.Group>> GetGroupsAsync(string groupName);
        Task<Microsoft.Graph.Models.User> GetUserAsync(string userName);
        Task<List<Microsoft.Graph.Models.Group>> GetGroupsForUserAsync(string userName);
    }
}
