/*
 * Stores and reads client-credentials accounts through stored procedures in the Security schema,
 * and answers whether a user is such an account and whether its scope is allowed. Secrets are
 * hashed with MeshPasswordHasher before they are written. Accounts returned by the add, list and
 * update methods carry a masked secret, while GetClientCredentialsAccount returns the stored
 * value. Scopes are kept in the database as the text from CC_ScopeDict and mapped back to
 * CC_ScopeEnum when checked. Every method that catches an exception logs it with its message and
 * rethrows it.
 */
using MeshServersCommon;
using static MeshServersCommon.code.Globals;

using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using MeshWebCore.WebApi.Loggers;

namespace MeshWebCore.WebApi.V12.Models.Repositories
{
    /// <summary>
    /// Client Credentials Repository Class.
    /// </summary>
    public class ClientCredentialsRepository : IClientCredentialsRepository
    {
        /// <summary>
        /// Maps each scope to the text stored in the database. None maps to the empty string.
        /// UserHasScope looks up the key from the text, so each value must stay unique.
        /// </summary>
        public static Dictionary<CC_ScopeEnum, string> CC_ScopeDict = new Dictionary<CC_ScopeEnum, string>
        {
            { CC_ScopeEnum.None, "" },
            { CC_ScopeEnum.EndpointManager, "Endpoint Manager" },
            { CC_ScopeEnum.TenantManager, "Tenant Manager" }
        };
        /// <summary>
        /// Procedure names used below; UserHasScope and IsUserIdClientCredential both call the
        /// per-user procedure.
        /// </summary>
        private const string PostClientCredentials = @"[Security].[USP_ClientCredentials_AddEdit]";
        private const string GetClientCredentialsPerTenant = @"[Security].[USP_ClientCredentials_GetPerTenant]";
        private const string GetClientCredentialsPerClient_id = @"[Security].[USP_ClientCredentials_GetPerClientId]";
        private const string GetClientCredentialsPerUserId = @"[Security].[USP_ClientCredentials_GetPerUserId]";
        private const string RemoveUserById = @"[Security].[Users_RemoveById]";
        private const string ModifyClientCredentials = @"[Security].[USP_ClientCredentials_Update]";

        /// <inheritdoc />
        public ClientCredentialsAccount AddClientCredentials(ClientCredentials clientCredentials)
        {
            ClientCredentialsAccount clientAccount = null;

            try
            {
                // Only the hash is sent to the database, never the plain secret.
                var encryptedPassword =
                    ((Microsoft.AspNet.Identity.PasswordHasher)new MeshPasswordHasher()).HashPassword(clientCredentials.client_secret);
                // The integer scope is cast to CC_ScopeEnum and looked up. A value with no
                // dictionary entry throws KeyNotFoundException, which is logged and rethrown like
                // any other failure.
                var scope = CC_ScopeDict[(CC_ScopeEnum)clientCredentials.scope];

                using (var dataTable =
                    WebTools.ExecuteDataTableSql(PostClientCredentials, null, new List<SqlParameter>
                    {
                        new SqlParameter("@userId", clientCredentials.userId),
                        new SqlParameter("@client_id", clientCredentials.client_id),
                        new SqlParameter("@client_secret", encryptedPassword),
                        new SqlParameter("@scope", scope),
                        new SqlParameter("@maxFailedLoginAttempts", clientCredentials.maxFailedLoginAttempts),
                        new SqlParameter("@tokenLifetimeHours", clientCredentials.tokenLifetimeHours)
                    }))
                {
                    // The account is built only when the result has more than one column;
                    // otherwise the method returns null. A multi-column result with no rows throws
                    // on Rows[0].
                    if (dataTable.Columns.Count > 1)
                    {
                        clientAccount = new ClientCredentialsAccount
                        {
                            id = (int)dataTable.Rows[0]["id"],
                            client_id = (Guid)dataTable.Rows[0]["client_id"],
                            client_secret = "************",
                            userId = (Guid)dataTable.Rows[0]["userId"],
                            scope = (string)dataTable.Rows[0]["scope"],
                            maxFailedLoginAttempts = (int)dataTable.Rows[0]["maxFailedLoginAttempts"],
                            tokenLifetimeHours = (int)dataTable.Rows[0]["tokenLifetimeHours"],
                            tenantId = (Guid)dataTable.Rows[0]["TenantId"],
                            name = (string)dataTable.Rows[0]["Name"],
                            enabled = (bool)dataTable.Rows[0]["Valid"]
                        };
                    }
                }
            }
            catch (Exception e)
            {
                WebApiLogger.GetNLogger()
                    .Error(e, "Error occurred while creating new set of client credentials - " + "Message: " + e.Message + " ");
                throw e;
            }

            return clientAccount;
        }

        /// <inheritdoc />
        public List<ClientCredentialsAccount> GetClientCredentials(Guid? tenantId = null)
        {
            var credentialsList = new List<ClientCredentialsAccount>();
            try
            {
                using (var dataTable =
                    WebTools.ExecuteDataTableSql(GetClientCredentialsPerTenant, null, new List<SqlParameter>
                    {
                        new SqlParameter("@tenantId", tenantId)
                    }))
                {
                    if (dataTable.Rows.Count > 0)
                    {
                        foreach (DataRow clientRow in dataTable.Rows)
                        {
                            // Each row becomes one account with the secret replaced by the fixed
                            // mask; a result with no rows leaves the list empty.
                            credentialsList.Add(new ClientCredentialsAccount
                            {
                                maxFailedLoginAttempts = (int)clientRow["maxFailedLoginAttempts"],
                                client_id = (Guid)clientRow["client_id"],
                                tenantId = (Guid)clientRow["tenantId"],
                                scope = (string)clientRow["scope"],
                                userId = (Guid)clientRow["userId"],
                                id = (int)clientRow["id"],
                                tokenLifetimeHours = (int)clientRow["tokenLifetimeHours"],
                                client_secret = "************",
                                name = (string)clientRow["Name"],
                                enabled = (bool)clientRow["Valid"]
                            });
                        }
                    }
                }
            }
            catch (Exception e)
            {
                WebApiLogger.GetNLogger().Error(e,
                    "Error occurred while getting client credentials - Message: " + e.Message + " ");
                throw e;
            }

            return credentialsList;
        }

        /// <inheritdoc />
        public ClientCredentialsAccount GetClientCredentialsAccount(Guid client_id)
        {
            // Created up front, so an unknown client_id returns an account with default fields
            // instead of null.
            var clientCredential = new ClientCredentialsAccount();
            try
            {
                using (var dataTable = WebTools.ExecuteDataTableSql(GetClientCredentialsPerClient_id, null,
                    new List<SqlParameter>
                    {
                        new SqlParameter("@client_id", client_id)
                    }))
                {
                    if (dataTable.Rows.Count > 0)
                    {
                        var credentials = dataTable.Rows[0];
                        clientCredential.maxFailedLoginAttempts = (int)credentials["maxFailedLoginAttempts"];
                        clientCredential.client_id = (Guid)credentials["client_id"];
                        // Unlike the other readers, this one returns the stored secret unmasked;
                        // AddClientCredentials writes that column as a hash.
                        clientCredential.client_secret = (string)credentials["client_secret"];
                        clientCredential.tenantId = (Guid)credentials["tenantId"];
                        clientCredential.name = (string)credentials["name"];
                        clientCredential.scope = (string)credentials["scope"];
                        clientCredential.userId = (Guid)credentials["userId"];
                        clientCredential.id = (int)credentials["id"];
                        clientCredential.tokenLifetimeHours = (int)credentials["tokenLifetimeHours"];
                        clientCredential.enabled = (bool)credentials["valid"];
                    }
                }
            }
            catch (Exception e)
            {
                WebApiLogger.GetNLogger().Error(e,
                    "Error occurred while getting client credentials - Message: " + e.Message + " ");
                throw e;
            }

            return clientCredential;
        }

        /// <summary>
        /// User has scope.
        /// </summary>
        /// <param name="userId">
        /// The user id.
        /// </param>
        /// <param name="ccScopes">
        /// The CCScopes.
        /// </param>
        /// <returns>
        /// The <see cref="bool"/>.
        /// </returns>
        public static bool UserHasScope(Guid userId, CC_ScopeEnum[] ccScopes)
        {
            // Only the scope field of this object is ever used.
            var credentials = new ClientCredentialsAccount();
            try
            {
                using (var dataTable = WebTools.ExecuteDataTableSql(GetClientCredentialsPerUserId, null,
                    new List<SqlParameter>
                    {
                        new SqlParameter("@userId", userId)
                    }))
                {
                    if (dataTable.Rows.Count > 0)
                    {
                        var row = dataTable.Rows[0];
                        // A row without a client_id means the user is not a client-credentials
                        // account, so no scope limit applies and the check passes.
                        if (row["client_id"] == DBNull.Value)
                        {
                            return true;
                        }

                        credentials.scope = row["scope"].ToString();
                    }
                    else
                    {
                        // A user with no row at all fails the check.
                        return false;
                    }
                }

                // Text with no match gives the default CC_ScopeEnum key. "" maps to None. For
                // example, "Tenant Manager" maps to TenantManager, which fails when ccScopes holds only EndpointManager.
                var scopeKey = CC_ScopeDict.FirstOrDefault(x => x.Value == credentials.scope).Key;
                // An empty ccScopes array always gives false.
                return ccScopes.Any(s => scopeKey == s);
            }
            catch (Exception e)
            {
                WebApiLogger.GetNLogger().Error(e,
                    "Error occurred while checking client credentials scope - Message: " + e.Message + " ");
                throw e;
            }
        }

        /// <inheritdoc />
        public void DeleteClientCredentials(Guid userId)
        {
            try
            {
                // Only the side effect of the Users_RemoveById procedure matters; the returned
                // table is disposed without being read.
                using (WebTools.ExecuteDataTableSql(RemoveUserById, null, new List<SqlParameter>
                       {
                           new SqlParameter("@UserId", userId)
                       }))
                {
                }
            }
            catch (Exception e)
            {
                WebApiLogger.GetNLogger()
                    .Error(e, "Error occurred while deleting client credentials - Message: " + e.Message + " ");
                throw;
            }
        }

        /// <inheritdoc />
        public ClientCredentialsAccount UpdateClientCredentials(ClientCredentialsDTO clientCredentials, Guid clientId)
        {
            string encryptedPassword = null;
            DateTime? lockoutEndDateUtc = null;
            ClientCredentialsAccount clientAccount = null;
            try
            {
                // A null or empty secret sends DBNull instead of a hash.
                if (!string.IsNullOrEmpty(clientCredentials.client_secret))
                {
                    encryptedPassword =
                        ((Microsoft.AspNet.Identity.PasswordHasher)new MeshPasswordHasher()).HashPassword(clientCredentials.client_secret);
                }

                if (clientCredentials.enabled != null)
                {
                    // Enabling sets the lockout end one year in the past, so it has already
                    // expired; disabling sets it 200 years ahead. A null enabled sends DBNull for
                    // both.
                    lockoutEndDateUtc = (bool)clientCredentials.enabled ? DateTime.UtcNow.AddYears(-1) : DateTime.UtcNow.AddYears(200);
                }

                // Only fields the caller supplied get values. Scope and maxFailedLoginAttempts are
                // always sent as DBNull from this method.
                using (var dataTable =
                    WebTools.ExecuteDataTableSql(ModifyClientCredentials, null, new List<SqlParameter>
                    {
                        new SqlParameter("@client_id", clientId),
                        new SqlParameter("@client_secret", encryptedPassword ?? (object)DBNull.Value),
                        new SqlParameter("@scope", DBNull.Value),
                        new SqlParameter("@maxFailedLoginAttempts", DBNull.Value),
                        new SqlParameter("@tokenLifetimeHours", clientCredentials.tokenLifetimeHours ?? (object)DBNull.Value),
                        new SqlParameter("@enabled", clientCredentials.enabled ?? (object)DBNull.Value),
                        new SqlParameter("@lockoutEndDateUtc", lockoutEndDateUtc ?? (object)DBNull.Value)
                    }))
                {
                    // If the procedure returns no row, the method returns null.
                    if (dataTable.Rows.Count > 0)
                    {
                        clientAccount = new ClientCredentialsAccount
                        {
                            id = (int)dataTable.Rows[0]["id"],
                            userId = (Guid)dataTable.Rows[0]["userId"],
                            client_id = (Guid)dataTable.Rows[0]["client_id"],
                            client_secret = "************",
                            scope = (string)dataTable.Rows[0]["scope"],
                            maxFailedLoginAttempts = (int)dataTable.Rows[0]["maxFailedLoginAttempts"],
                            tokenLifetimeHours = (int)dataTable.Rows[0]["tokenLifetimeHours"],
                            tenantId = (Guid)dataTable.Rows[0]["TenantId"],
                            name = (string)dataTable.Rows[0]["Name"],
                            enabled = (bool)dataTable.Rows[0]["Valid"]
                        };
                    }
                }
            }
            catch (Exception e)
            {
                WebApiLogger.GetNLogger().Error(e,
                    "Error occurred while updating set of client credentials - Message: " + e.Message + " ");
                throw e;
            }

            return clientAccount;
        }

        /// <inheritdoc />
        public bool IsUserIdClientCredential(Guid userId)
        {
            try
            {
                using (var dataTable = WebTools.ExecuteDataTableSql(GetClientCredentialsPerUserId, null,
                    new List<SqlParameter>
                    {
                        new SqlParameter("@userId", userId)
                    }))
                {
                    if (dataTable.Rows.Count > 0)
                    {
                        // True only when the first row has a client_id; DBNull gives false.
                        return dataTable.Rows[0]["client_id"] != DBNull.Value;
                    }
                }
            }
            catch (Exception e)
            {
                WebApiLogger.GetNLogger().Error(e,
                    "Error occurred while fetching client credentials by userId - Message: " + e.Message + " ");
                throw;
            }

            // Reached when the procedure returns no rows.
            return false;
        }
    }
}
