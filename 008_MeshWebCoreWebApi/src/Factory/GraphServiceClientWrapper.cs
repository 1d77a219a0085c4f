using Azure.Identity;
using Microsoft.Graph;
using Microsoft.Graph.Models;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace MeshWebCore.WebApi.Factory
{
    /// <summary>
    /// Wrapper class for GraphServiceClient to abstract Microsoft Graph API calls.
    /// </summary>
    public class GraphServiceClientWrapper : IGraphServiceClientWrapper
    {
        /// <summary>
        /// Private variables
        /// </summary>
        private ClientSecretCredential _clientSecretCredential;
        /// <summary>
        /// The ".default" scope requests the application permissions granted to the app, as the
        /// client credentials flow requires.
        /// </summary>
        private readonly string[] _azureUserScopesForClientSecret = { "https://graph.microsoft.com/.default" };
        /// <summary>
        /// Initializes the credentials for Azure AD authentication using Client credentials flow.
        /// </summary>
        /// <param name="azureAdTenantId">Azure AD Tenant ID.</param>
        /// <param name="azureAdClientId">Azure AD Client ID.</param>
        /// <param name="azureAdClientSecretValue">Azure AD Client Secret Value.</param>
        public void InitializeCredentials(string azureAdTenantId, string azureAdClientId, string azureAdClientSecretValue)
        {
            // Must be called before any query method, since every Graph client here is built from
            // this credential.
            _clientSecretCredential = new ClientSecretCredential(azureAdTenantId, azureAdClientId, azureAdClientSecretValue);
        }

        /// <summary>
        /// Retrieves a list of groups from Azure AD based on the provided group name filter.
        /// </summary>
        /// <param name="groupName">The display name of the group to filter by.</param>
        /// <returns>A list of Azure AD groups matching the filter.</returns>
        public async Task<List<Group>> GetGroupsAsync(string groupName)
        {
            // A new Graph client is created for each call and disposed when the call ends.
            using (var graphServiceClient = new GraphServiceClient(_clientSecretCredential, _azureUserScopesForClientSecret))
            {
                var result = await graphServiceClient.Groups.GetAsync(GetRequestConfiguration);
                return result.Value;
            }

            void GetRequestConfiguration(Microsoft.Kiota.Abstractions.RequestConfiguration<Microsoft.Graph.Groups.GroupsRequestBuilder.GroupsRequestBuilderGetQueryParameters> requestConfiguration)
            {
                // Single quotes are doubled as OData string literals require, so O'Brien becomes
                // 'O''Brien'. The filter is an exact display name match, and a null name becomes
                // ''.
                requestConfiguration.QueryParameters.Filter = $"DisplayName eq '{groupName?.Replace("'", "''")}'";
            }
        }

        /// <summary>
        /// Retrieves a user from Azure AD based on the provided user name.
        /// </summary>
        /// <param name="userName">The user name (UPN) of the user to retrieve.</param>
        /// <returns>The user object from Azure AD.</returns>
        public async Task<User> GetUserAsync(string userName)
        {
            using (var graphServiceClient = new GraphServiceClient(_clientSecretCredential, _azureUserScopesForClientSecret))
            {
                // userName is used as the path key under /users, for example a user principal
                // name.
                return await graphServiceClient.Users[userName].GetAsync();
            }
        }

        /// <summary>
        /// Retrieves the groups that a specific user belongs to in Azure AD.
        /// </summary>
        /// <param name="userName">The user name (UPN) of the user to retrieve group memberships for.</param>
        /// <returns>A list of groups that the user belongs to.</returns>
        public async Task<List<Group>> GetGroupsForUserAsync(string userName)
        {
            var allGroups = new List<Group>();
            var graphServiceClient = new GraphServiceClient(_clientSecretCredential, _azureUserScopesForClientSecret);
            // transitiveMemberOf includes nested memberships. The group cast keeps only group
            // objects, so directory roles and other member types are dropped.
            GroupCollectionResponse groups = await graphServiceClient.Users[userName].TransitiveMemberOf.GraphGroup.GetAsync().ConfigureAwait(false);
            allGroups.AddRange(groups.Value);
            // Next links are followed until none remains, so memberships from every page are
            // collected.
            while (groups.OdataNextLink != null)
            {
                groups = await graphServiceClient.Users[userName].TransitiveMemberOf.GraphGroup.WithUrl(groups.OdataNextLink).GetAsync().ConfigureAwait(false);
                allGroups.AddRange(groups.Value);
            }
            return allGroups;
        }
    }
}
