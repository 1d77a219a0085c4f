/*
 * Declares add, list, lookup, update and delete operations for client credentials accounts.
 */
using System;
using System.Collections.Generic;

namespace MeshWebCore.WebApi.V12.Models.Repositories
{
    public interface IClientCredentialsRepository
    {
        ClientCredentialsAccount AddClientCredentials(ClientCredentials clientCredentials);
        /// <summary>
        /// The tenantId defaults to null.
        /// </summary>
        List<ClientCredentialsAccount> GetClientCredentials(Guid? tenantId = null);
        ClientCredentialsAccount GetClientCredentialsAccount(Guid client_id);
        void DeleteClientCredentials(Guid userId);
        /// <summary>
        /// The update takes a DTO together with the client Guid that identifies the account to
        /// change.
        /// </summary>
        ClientCredentialsAccount UpdateClientCredentials(ClientCredentialsDTO clientCredentials, Guid clientId);
        bool IsUserIdClientCredential(Guid userId);
    }
}
