/*
 * Declares storage for client-credentials accounts. Reads go by a Guid client id or list the
 * accounts, optionally for one tenant.
 */
using MeshServersCommon.code;
using System;
using System.Collections.Generic;
using MeshWebCore.WebApi.Models;

namespace MeshWebCore.WebApi.V13.Models.Repositories
{
    public interface IClientCredentialsRepository
    {
        ClientCredentialsAccount AddClientCredentials(ClientCredentials clientCredentials);
        /// <summary>
        /// tenantId is nullable and defaults to null.
        /// </summary>
        List<ClientCredentialsAccount> GetClientCredentials(Guid? tenantId = null);
        ClientCredentialsAccount GetClientCredentialsAccount(Guid client_id);
        /// <summary>
        /// Deletion takes a user id, while the single read takes client_id.
        /// </summary>
        void DeleteClientCredentials(Guid userId);
        ClientCredentialsAccount UpdateClientCredentials(ClientCredentialsDTO clientCredentials, Guid clientId);
        bool IsUserIdClientCredential(Guid userId);
    }
}
