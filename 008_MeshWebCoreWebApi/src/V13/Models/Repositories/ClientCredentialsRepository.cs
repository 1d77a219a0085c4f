/*
 * Stores and reads client-credentials accounts through stored procedures in the Security schema.
 * Adding and updating hash the client secret with MeshPasswordHasher before it reaches the
 * database. The add, list and update results return a fixed mask in place of the secret, while
 * GetClientCredentialsAccount copies the stored secret column. Scopes are kept in the database as
 * the display strings in CC_ScopeDict: AddClientCredentials maps enum to text, and UserHasScope
 * maps text back to enum. Every public method logs a database or mapping failure and then rethrows
 * it.
 */
using Microsoft.AspNet.Identity;
using MeshServersCommon;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using MeshWebCore.WebApi.Loggers;
using MeshWebCore.WebApi.Models;
using static MeshServersCommon.code.Globals;

namespace MeshWebCore.WebApi.V13.Models.Repositories
{
    public class ClientCredentialsRepository : IClientCredentialsRepository
    {
        /// <summary>
        /// GetClientCredentialsPerUserId serves both UserHasScope and IsUserIdClientCredential.
        /// </summary>
        private const string PostClientCredentials = "[Security].[USP_ClientCredentials_AddEdit]";
        private const string GetClientCredentialsPerTenant = "[Security].[USP_ClientCredentials_GetPerTenant]";
        private const string GetClientCredentialsPerClient_id = "[Security].[USP_ClientCredentials_GetPerClientId]";
        private const string GetClientCredentialsPerUserId = "[Security].[USP_ClientCredentials_GetPerUserId]";
        private const string RemoveUserById = "[Security].[Users_RemoveById]";
        private const string ModifyClientCredentials = "[Security].[USP_ClientCredentials_Update]";
        /// <summary>
        /// Maps each scope enum value to the text kept in the scope column, with None mapped to the
        /// empty string. UserHasScope looks keys up by value and takes the first match, so the
        /// texts must stay distinct.
        /// </summary>
        public static Dictionary<CC_ScopeEnum, string> CC_ScopeDict = new Dictionary<CC_ScopeEnum, string>()
        {
            { CC_ScopeEnum.None, ""},
            { CC_ScopeEnum.EndpointManager, "Endpoint Manager"},
            {CC_ScopeEnum.TenantManager, "Tenant Manager"}
        };

        /// <summary>
        /// Returns null when the procedure's result has one column or fewer.
        /// </summary>
        public ClientCredentialsAccount AddClientCredentials(ClientCredentials clientCredentials)
        {
            ClientCredentialsAccount newClientEntry = null;

            try
            {

                string hashedPassword = new MeshPasswordHasher().HashPassword(clientCredentials.client_secret);
                // A scope with no dictionary entry throws KeyNotFoundException before any database
                // call.
                string scopeString = CC_ScopeDict[(CC_ScopeEnum)clientCredentials.scope];
                using (var clientCredentialsDBEntry = WebTools.ExecuteDataTableSql(PostClientCredentials, parameters: new List<SqlParameter>
                        {
                            new SqlParameter("@userId", clientCredentials.userId),
                            new SqlParameter("@client_id", clientCredentials.client_id),
                            new SqlParameter("@client_secret", hashedPassword),
                            new SqlParameter("@scope", scopeString),
                            new SqlParameter("@maxFailedLoginAttempts", clientCredentials.maxFailedLoginAttempts),
                            new SqlParameter("@tokenLifetimeHours", clientCredentials.tokenLifetimeHours)
                        }))
                {
                    if (clientCredentialsDBEntry.Columns.Count > 1)
                    {
                        // Values are read from the first row only, and client_secret gets a fixed
                        // mask instead of the stored hash.
                        newClientEntry = new ClientCredentialsAccount
                        {
                            id = (int)clientCredentialsDBEntry.Rows[0]["id"],
                            client_id = (Guid)clientCredentialsDBEntry.Rows[0]["client_id"],
                            client_secret = "************",
                            userId = (Guid)clientCredentialsDBEntry.Rows[0]["userId"],
                            scope = (string)clientCredentialsDBEntry.Rows[0]["scope"],
                            maxFailedLoginAttempts = (int)clientCredentialsDBEntry.Rows[0]["maxFailedLoginAttempts"],
                            tokenLifetimeHours = (int)clientCredentialsDBEntry.Rows[0]["tokenLifetimeHours"],
                            tenantId = (Guid)clientCredentialsDBEntry.Rows[0]["TenantId"],
                            name = (string)clientCredentialsDBEntry.Rows[0]["Name"],
                            enabled = (bool)clientCredentialsDBEntry.Rows[0]["Valid"]
                        };
                    }
                }

            }
            catch (Exception exc)
            {
                WebApiLogger.GetNLogger().Error(exc, $"Error occurred while creating new set of client credentials - Message: {exc.Message} ");
                throw exc;
            }

            return newClientEntry;

        }

        /// <summary>
        /// A null tenantId is sent as a null parameter value to the per-tenant procedure. Each
        /// returned row becomes an account with a masked secret, and no rows give an empty list.
        /// </summary>
        public List<ClientCredentialsAccount> GetClientCredentials(Guid? tenantId = null)
        {
            List<ClientCredentialsAccount> clientCredentialsList = new List<ClientCredentialsAccount>();

            try
            {
                using (var clientCredentialsDBEntries = WebTools.ExecuteDataTableSql(GetClientCredentialsPerTenant, parameters: new List<SqlParameter>
                         {
                             new SqlParameter("@tenantId", tenantId),
                         }))
                {
                    if (clientCredentialsDBEntries.Rows.Count > 0)
                    {
                        foreach (DataRow row in clientCredentialsDBEntries.Rows)
                        {
                            clientCredentialsList.Add(new ClientCredentialsAccount
                            {
                                maxFailedLoginAttempts = (int)row["maxFailedLoginAttempts"],
                                client_id = (Guid)row["client_id"],
                                tenantId = (Guid)row["tenantId"],
                                scope = (string)row["scope"],
                                userId = (Guid)row["userId"],
                                id = (int)row["id"],
                                tokenLifetimeHours = (int)row["tokenLifetimeHours"],
                                client_secret = "************",
                                name = (string)row["Name"],
                                enabled = (bool)row["Valid"],
                            });
                        }
                    }
                }

            }
            catch (Exception exc)
            {
                WebApiLogger.GetNLogger().Error(exc, $"Error occurred while getting client credentials - Message: {exc.Message} ");
                throw exc;
            }

            return clientCredentialsList;
        }


        /// <summary>
        /// Returns an empty ClientCredentialsAccount, not null, when no row matches. Otherwise it
        /// copies the first row, including client_secret exactly as the procedure returns it.
        /// </summary>
        public ClientCredentialsAccount GetClientCredentialsAccount(Guid client_id)
        {
            ClientCredentialsAccount clientCredentials = new ClientCredentialsAccount();

            try
            {
                using (var clientCredentialsDBEntries = WebTools.ExecuteDataTableSql(GetClientCredentialsPerClient_id, parameters: new List<SqlParameter>
                {
                    new SqlParameter("@client_id", client_id),
                }))
                {
                    if (clientCredentialsDBEntries.Rows.Count > 0)
                    {
                        DataRow row = clientCredentialsDBEntries.Rows[0];
                        clientCredentials.maxFailedLoginAttempts = (int)row["maxFailedLoginAttempts"];
                        clientCredentials.client_id = (Guid)row["client_id"];
                        clientCredentials.client_secret = (string)row["client_secret"];
                        clientCredentials.tenantId = (Guid)row["tenantId"];
                        clientCredentials.name = (string)row["name"];
                        clientCredentials.scope = (string)row["scope"];
                        clientCredentials.userId = (Guid)row["userId"];
                        clientCredentials.id = (int)row["id"];
                        clientCredentials.tokenLifetimeHours = (int)row["tokenLifetimeHours"];
                        clientCredentials.enabled = (bool)row["valid"];

                    }
                }

            }
            catch (Exception exc)
            {
                WebApiLogger.GetNLogger().Error(exc, $"Error occurred while getting client credentials - Message: {exc.Message} ");
                throw exc;
            }

            return clientCredentials;
        }

        /// <summary>
        /// Only the first row the per-user procedure returns is used. No row gives false, and a row
        /// with a NULL client_id gives true. Otherwise the scope text is mapped back to its enum
        /// and must appear in ccScopes. For example, "Tenant Manager" maps to TenantManager, so
        /// {EndpointManager} gives false and {EndpointManager, TenantManager} gives true. Text
        /// missing from CC_ScopeDict maps to default(CC_ScopeEnum), and an empty ccScopes gives
        /// false.
        /// </summary>
        public static bool UserHasScope(Guid userId, CC_ScopeEnum[] ccScopes)
        {
            ClientCredentialsAccount credentials = new ClientCredentialsAccount();

            try
            {
                using (var clientCredentialsAccount = WebTools.ExecuteDataTableSql(GetClientCredentialsPerUserId, parameters: new List<SqlParameter>
                {
                    new SqlParameter("@userId", userId),
                }))
                {
                    if (clientCredentialsAccount.Rows.Count > 0)
                    {
                        DataRow row = clientCredentialsAccount.Rows[0];
                        var clientId = row["client_id"];
                        // Null client id always has permissions
                        if (clientId == DBNull.Value)
                        {
                            return true;
                        }
                        // A NULL scope becomes "" through ToString, which maps back to None.
                        credentials.scope = row["scope"].ToString();
                    }
                    else
                    {
                        return false;
                    }
                }

                var scopeKey = CC_ScopeDict.FirstOrDefault(x => x.Value == credentials.scope).Key;
                return ccScopes.Any(s => scopeKey == s);
            }
            catch (Exception exc)
            {
                WebApiLogger.GetNLogger().Error(exc, $"Error occurred while checking client credentials scope - Message: {exc.Message} ");
                throw exc;
            }
        }

        /// <summary>
        /// Runs the user-removal procedure for the given id; the returned table is disposed without
        /// being read.
        /// </summary>
        public void DeleteClientCredentials(Guid userId)
        {
            try
            {
                using (var clientCredentialsDBEntries = WebTools.ExecuteDataTableSql(RemoveUserById, parameters: new List<SqlParameter>
                {
                    new SqlParameter("@UserId", userId),
                }))
                {

                }

            }
            catch (Exception exc)
            {
                WebApiLogger.GetNLogger().Error(exc, $"Error occurred while deleting client credentials - Message: {exc.Message} ");
                throw;
            }
        }

        /// <summary>
        /// A null or empty secret, a null token lifetime and a null enabled flag are each sent as
        /// DBNull.Value, and scope is sent as DBNull.Value on every call. Returns null when the
        /// procedure returns no rows.
        /// </summary>
        public ClientCredentialsAccount UpdateClientCredentials(ClientCredentialsDTO clientCredentials, Guid clientId)
        {
            string hashedPassword = null;
            DateTime? disabledUntil = null;
            ClientCredentialsAccount updatedCredentials = null;

            try
            {
                if (!string.IsNullOrEmpty(clientCredentials.client_secret))
                {
                    hashedPassword = new MeshPasswordHasher().HashPassword(clientCredentials.client_secret);
                }

                // Enabling sets the lockout end to one year before the current UTC time, and
                // disabling sets it 200 years after. When enabled is unset, no lockout date is
                // sent.
                if (clientCredentials.enabled.HasValue)
                {
                    disabledUntil = clientCredentials.enabled.Value ? DateTime.UtcNow.AddYears(-1) : DateTime.UtcNow.AddYears(200);
                }

                using (var clientCredentialsDBEntry = WebTools.ExecuteDataTableSql(ModifyClientCredentials, parameters: new List<SqlParameter>
                        {
                            new SqlParameter("@client_id", clientId),
                            new SqlParameter("@client_secret", hashedPassword ?? (object)DBNull.Value),
                            new SqlParameter("@scope", DBNull.Value),
                            new SqlParameter("@maxFailedLoginAttempts", DBNull.Value), // DO not modify maxFailedLogin
                            new SqlParameter("@tokenLifetimeHours", clientCredentials.tokenLifetimeHours ?? (object)DBNull.Value),
                            new SqlParameter("@enabled", clientCredentials.enabled ?? (object)DBNull.Value),
                            new SqlParameter("@lockoutEndDateUtc", disabledUntil ?? (object)DBNull.Value)
                }))
                {
                    if (clientCredentialsDBEntry.Rows.Count > 0)
                    {
                        updatedCredentials = new ClientCredentialsAccount
                        {
                            id = (int)clientCredentialsDBEntry.Rows[0]["id"],
                            userId = (Guid)clientCredentialsDBEntry.Rows[0]["userId"],
                            client_id = (Guid)clientCredentialsDBEntry.Rows[0]["client_id"],
                            client_secret = "************",
                            scope = (string)clientCredentialsDBEntry.Rows[0]["scope"],
                            maxFailedLoginAttempts = (int)clientCredentialsDBEntry.Rows[0]["maxFailedLoginAttempts"],
                            tokenLifetimeHours = (int)clientCredentialsDBEntry.Rows[0]["tokenLifetimeHours"],
                            tenantId = (Guid)clientCredentialsDBEntry.Rows[0]["TenantId"],
                            name = (string)clientCredentialsDBEntry.Rows[0]["Name"],
                            enabled = (bool)clientCredentialsDBEntry.Rows[0]["Valid"]
                        };
                    }

                }
            }
            catch (Exception exc)
            {
                WebApiLogger.GetNLogger().Error(exc, $"Error occurred while updating set of client credentials - Message: {exc.Message} ");
                throw exc;
            }

            return updatedCredentials;

        }

        /// <summary>
        /// Returns true only when the first returned row has a non-NULL client_id. No row, or a
        /// NULL client_id, gives false.
        /// </summary>
        public bool IsUserIdClientCredential(Guid userId)
        {
            try
            {
                using (var clientCredentialsDBEntry = WebTools.ExecuteDataTableSql(GetClientCredentialsPerUserId, parameters: new List<SqlParameter>
                {
                    new SqlParameter("@userId", userId),
                }))
                {
                    if (clientCredentialsDBEntry.Rows.Count > 0)
                    {
                        return clientCredentialsDBEntry.Rows[0]["client_id"] != DBNull.Value;
                    }
                }
            }
            catch (Exception exc)
            {
                WebApiLogger.GetNLogger().Error(exc, $"Error occurred while fetching client credentials by userId - Message: {exc.Message} ");
                throw;
            }

            return false;
        }


    }
}
