using System;
using System.Collections.Generic;

namespace MeshWebCore.WebApi.Models.Repositories
{
    /// <summary>
    /// Client credential accounts are users of a ClientCredential type. Delete and
    /// IsUserIdClientCredential take a user id, while lookup and update take a client id, so keep
    /// the two kinds of Guid apart. GetClientCredentials accepts a null tenant id, and callers of
    /// UpdateClientCredentials must test for a null result.
    /// </summary>
    public interface IClientCredentialsRepository
    {
        /// <summary>
        /// Creates a user of ClientCredential type and adds it in the database.
        /// </summary>
        /// <param name="clientCredentials">The Credentials of the user.</param>
        /// <returns>ClientCredentialsAccounts based on the new user created.</returns>
        ClientCredentialsAccount AddClientCredentials(ClientCredentials clientCredentials);

        /// <summary>
        /// Gets a list of ClientCredentials.
        /// </summary>
        /// <param name="tenantId">Tenant Id of the user who requested the ClientCredentialsList.</param>
        /// <returns>List of Client Credentials account for a particular tenant id</returns>
        List<ClientCredentialsAccount> GetClientCredentials(Guid? tenantId = null);

        /// <summary>
        /// Gets a particular ClientCredentials account.
        /// </summary>
        /// <param name="client_id">GUID used to get the any ClientCredentials based on client_id.</param>
        /// <returns>ClientCredentialsAccounts.</returns>
        ClientCredentialsAccount GetClientCredentialsAccount(Guid client_id);

        /// <summary>
        /// Deletes a client credentials
        /// </summary>
        /// <param name="userId"></param>
        void DeleteClientCredentials(Guid userId);

        /// <summary>
        /// Updates the clientCredentials
        /// </summary>
        /// <param name="clientCredentials"></param>
        /// <param name="clientId"></param>
        /// <returns>Returns the ClientCredentialsAccount when succesfully updated the client credentials; Otherwise returns null.</returns>
        ClientCredentialsAccount UpdateClientCredentials(ClientCredentialsDTO clientCredentials, Guid clientId);

        /// <summary>
        /// Validates whether the userId corresponds to a ClientCredential
        /// </summary>
        /// <param name="userId">User Identifier</param>
        /// <returns>Whether the userId is a client credential</returns>
        bool IsUserIdClientCredential(Guid userId);
    }
}
