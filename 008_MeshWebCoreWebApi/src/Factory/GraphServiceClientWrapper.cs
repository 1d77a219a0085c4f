using Azure.Identity;
using Microsoft.Graph;
using Microsoft.Graph.Authentication;
using Microsoft.Graph.Models;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;

namespace MeshWebCore.WebApi.Factory
{
    /// <summary>
    /// Wrapper class for GraphServiceClient to abstract Microsoft Graph API calls. The program's
    /// settings MicrosoftIdentityHost (the identity platform's host, or host:port) and
    /// MicrosoftGraphBaseUrl (Graph's base address) name other services than the public ones.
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
            string identityHost = ConfigurationManager.AppSettings["MicrosoftIdentityHost"];
            // Another host than the public one is not in the platform's list of known hosts, so it is
            // taken as it is.
            var options = identityHost == null ? new ClientSecretCredentialOptions()
                : new ClientSecretCredentialOptions { AuthorityHost = new Uri(Uri.UriSchemeHttps + Uri.SchemeDelimiter + identityHost), DisableInstanceDiscovery = true };
            _clientSecretCredential = new ClientSecretCredential(azureAdTenantId, azureAdClientId, azureAdClientSecretValue, options);
        }

        /// <summary>
        /// Graph's default handler on .NET Framework is WinHTTP, which Mono does not have: the client
        /// sends through HttpClientHandler. The token goes to Graph's own hosts, or to the host of the
        /// base address that the settings name.
        /// </summary>
        private GraphServiceClient NewGraphServiceClient()
        {
            string graphBaseUrl = ConfigurationManager.AppSettings["MicrosoftGraphBaseUrl"];
            string[] allowedHosts = graphBaseUrl == null ? null : new[] { new Uri(graphBaseUrl).Host };
            return new GraphServiceClient(GraphClientFactory.Create(finalHandler: new HttpClientHandler()),
                new AzureIdentityAuthenticationProvider(_clientSecretCredential, allowedHosts, null, _azureUserScopesForClientSecret), graphBaseUrl);
        }

        /// <summary>
        /// Retrieves a list of groups from Azure AD based on the provided group name filter.
        /// </summary>
        /// <param name="groupName">The display name of the group to filter by.</param>
        /// <returns>A list of Azure AD groups matching the filter.</returns>
        public async Task<List<Group>> GetGroupsAsync(string groupName)
        {
            // A new Graph client is created for each call and disposed when the call ends.
            using (var graphServiceClient = NewGraphServiceClient())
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
            using (var graphServiceClient = NewGraphServiceClient())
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
            var graphServiceClient = NewGraphServiceClient();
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
