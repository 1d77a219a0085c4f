/*
 * Wraps a Graph client signed in with a client secret and uses it for two read-only user queries:
 * whether a given principal name exists, and whether the directory answers at all.
 * InitViaClientSecret sets the shared client and must run first; until then both queries return
 * false without sending a request.
 */
using System;
using System.Threading.Tasks;
using Azure.Identity;
using Microsoft.Graph;
using MeshWebCore.WebApi.Frameworks.MicrosoftGraph.Wrapper;

namespace MeshWebCore.WebApi.Frameworks.MicrosoftGraph.Wrapper
{
    public class MicrosoftGraphApi : IMicrosoftGraphApi
    {
        // Azure Graph API: https://learn.microsoft.com/en-us/graph/api/user-get?view=graph-rest-1.0&tabs=http#permissions
        // Client Secret Flow scopes
        private readonly string[] _azureUserScopesForClientSecret = new string[] { "https://graph.microsoft.com/.default" };
        private GraphServiceClient _graphServiceClient;

        public void InitViaClientSecret(string tenantId, string clientId, string clientSecret)
        {
            var clientSecretCredential = new ClientSecretCredential(tenantId, clientId, clientSecret);

            _graphServiceClient = new GraphServiceClient(clientSecretCredential, _azureUserScopesForClientSecret);
        }


        public async Task<bool> DoesUserExistInAzureAdViaClientSecret(string upn)
        {
            if (_graphServiceClient == null || string.IsNullOrWhiteSpace(upn))
            {
                return false;
            }
            // Single quotes are doubled as OData string literals require, so a'b is sent as
            // 'a''b'. The user exists when the filtered page holds at least one entry. Request
            // errors are not caught and reach the caller.
            return (await _graphServiceClient.Users.GetAsync((requestConfiguration) =>
            {
                // Filter by userPrincipalName and select specific fields
                // Check if the user exists
                requestConfiguration.QueryParameters.Filter = $"UserPrincipalName eq '{upn.Replace("'", "''")}'";
                requestConfiguration.QueryParameters.Select = new string[] { "DisplayName", "UserPrincipalName", "Id" };
            })).Value.Count > 0;
        }

        public async Task<bool> IsAzureAdHealthyAsync()
        {
            if (_graphServiceClient == null)
            {
                return false;
            }

            try
            {
                // Asks for a single user only to prove that a call succeeds; any exception, such
                // as an auth or network failure, counts as unhealthy.
                await _graphServiceClient.Users.GetAsync(
                    (requestConfiguration) =>
                    {
                        requestConfiguration.QueryParameters.Top = 1;
                    });
            }
            catch (Exception)
            {
                return false;
            }

            return true;
        }
    }
}
