/*
 * Stores and reads client-credential accounts by calling stored procedures through
 * WebTools.ExecuteDataTableSql and mapping the first result row, or every row, onto
 * ClientCredentialsAccount. Secrets are hashed with MeshPasswordHasher before they are written.
 * Accounts returned from add, list and update carry a masked secret, while the per-client_id
 * lookup returns the stored column as is. Scopes come in as CC_ScopeEnum values, are turned into
 * strings through CC_ScopeDict before storage, and are turned back into enum values when access is
 * checked. Each method logs any failure to NLog and then rethrows it.
 */
using MeshWebCore.WebApi.Loggers;
using MeshServersCommon;
using MeshServersCommon.code;
using Microsoft.AspNet.Identity;
using NLog;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using System.Web;
using static MeshServersCommon.code.Globals;

namespace MeshWebCore.WebApi.Models.Repositories
{
  public class ClientCredentialsRepository : IClientCredentialsRepository
  {
    /// <summary>
    /// Procedure names passed to ExecuteDataTableSql. The per-user procedure is shared by
    /// UserHasScope and IsUserIdClientCredential.
    /// </summary>
    private const string PostClientCredentials = "[Security].[USP_ClientCredentials_AddEdit]";
    private const string GetClientCredentialsPerTenant = "[Security].[USP_ClientCredentials_GetPerTenant]";
    private const string GetClientCredentialsPerClient_id = "[Security].[USP_ClientCredentials_GetPerClientId]";
    private const string GetClientCredentialsPerUserId = "[Security].[USP_ClientCredentials_GetPerUserId]";
    private const string RemoveUserById = "[Security].[Users_RemoveById]";
    private const string ModifyClientCredentials = "[Security].[USP_ClientCredentials_Update]";

    #region "Semantic Scope Strings"
    /// <summary>
    /// Maps each scope to the string written to the scope column. UserHasScope looks keys up by
    /// value, so the strings must stay distinct and must match what is stored.
    /// </summary>
    public static Dictionary<CC_ScopeEnum, string> CC_ScopeDict = new Dictionary<CC_ScopeEnum, string>
    {
      { CC_ScopeEnum.None , "" },
      { CC_ScopeEnum.EndpointManager , "Endpoint Manager" },
      { CC_ScopeEnum.TenantManager , "Tenant Manager" }  
    }; 
    #endregion

    public ClientCredentialsAccount AddClientCredentials(
            ClientCredentials clientCredentials)
    {
      ClientCredentialsAccount client = null;

      try
      {
        // We're gonna change the client secret to the hashed value only.
        var pw = new MeshPasswordHasher().HashPassword(clientCredentials.client_secret);
        // The incoming scope is cast to the enum and looked up. A value that is not a key throws
        // KeyNotFoundException, which the catch below logs and rethrows.
        string scopeStr = CC_ScopeDict[(CC_ScopeEnum)clientCredentials.scope];

        using (var t1 = WebTools.ExecuteDataTableSql(PostClientCredentials, default(int?), new List<SqlParameter>
        {
          new SqlParameter("@userId", clientCredentials.userId),
          new SqlParameter("@client_id", clientCredentials.client_id),
          new SqlParameter("@client_secret", pw),
          new SqlParameter("@scope", scopeStr),
          new SqlParameter("@maxFailedLoginAttempts", clientCredentials.maxFailedLoginAttempts),
          new SqlParameter("@tokenLifetimeHours", clientCredentials.tokenLifetimeHours)
        }))
        {
          // A result counts as a saved account only when it has more than one column. Otherwise
          // null is returned.
          if (t1.Columns.Count > 1)
          {
            client = new ClientCredentialsAccount
            {
              id = (int)t1.Rows[0]["id"],
              client_id = (Guid)t1.Rows[0]["client_id"],
              client_secret = "************",
              userId = (Guid)t1.Rows[0]["userId"],
              scope = (string)t1.Rows[0]["scope"],
              maxFailedLoginAttempts = (int)t1.Rows[0]["maxFailedLoginAttempts"],
              tokenLifetimeHours = (int)t1.Rows[0]["tokenLifetimeHours"],
              tenantId = (Guid)t1.Rows[0]["TenantId"],
              name = (string)t1.Rows[0]["Name"],
              enabled = (bool)t1.Rows[0]["Valid"]
            };
          }
        }
      }
      catch (Exception e)
      {
        WebApiLogger.GetNLogger().Error(e, $"Error occurred while creating new set of client credentials - Message: {e.Message} ");
        throw e;
      }

      return client;
    }

    /// <summary>
    /// Returns the accounts the procedure selects for tenantId. What a null tenantId selects is
    /// left to the procedure.
    /// </summary>
    public List<ClientCredentialsAccount> GetClientCredentials(Guid? tenantId = null)
    {
      List<ClientCredentialsAccount> t1_list = new List<ClientCredentialsAccount>();

      try
      {
        using (var t1 = WebTools.ExecuteDataTableSql(GetClientCredentialsPerTenant, default(int?), new List<SqlParameter>
        {
          new SqlParameter("@tenantId", tenantId)
        }))
        {
          // No rows leaves the list empty, so callers get an empty list and never null.
          if (t1.Rows.Count > 0)
          {
            foreach (DataRow row in t1.Rows)
            {
              t1_list.Add(new ClientCredentialsAccount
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
                enabled = (bool)row["Valid"]
              });
            }
          }
        }
      }
      catch (Exception e)
      {
        WebApiLogger.GetNLogger().Error(e, $"Error occurred while getting client credentials - Message: {e.Message} ");
        throw e;
      }

      return t1_list;
    }

    /// <summary>
    /// When no row matches, the freshly constructed account is returned with default fields (id 0,
    /// empty Guids) instead of null, so callers must check its contents.
    /// </summary>
    public ClientCredentialsAccount GetClientCredentialsAccount(Guid client_id)
    {
      ClientCredentialsAccount user = new ClientCredentialsAccount();

      try
      {
        using (var t1 = WebTools.ExecuteDataTableSql(GetClientCredentialsPerClient_id, default(int?), new List<SqlParameter>
        {
          new SqlParameter("@client_id", client_id)
        }))
        {
          if (t1.Rows.Count > 0)
          {
            DataRow tmp = t1.Rows[0];

            user.maxFailedLoginAttempts = (int)tmp["maxFailedLoginAttempts"];
            user.client_id = (Guid)tmp["client_id"];
            // This is the only read that copies the stored secret column instead of the mask.
            user.client_secret = (string)tmp["client_secret"];
            user.tenantId = (Guid)tmp["tenantId"];
            user.name = (string)tmp["name"];
            user.scope = (string)tmp["scope"];
            user.userId = (Guid)tmp["userId"];
            user.id = (int)tmp["id"];
            user.tokenLifetimeHours = (int)tmp["tokenLifetimeHours"];
            user.enabled = (bool)tmp["valid"];
          }
        }
      }
      catch (Exception e)
      {
        WebApiLogger.GetNLogger().Error(e, $"Error occurred while getting client credentials - Message: {e.Message} ");
        throw e;
      }

      return user;
    }

    /// <summary>
    /// Static, so it needs no instance. It returns true for a row with no client_id, false when no
    /// row exists, and otherwise true only if the stored scope string maps to one of ccScopes. For
    /// example, a stored "Tenant Manager" checked against {EndpointManager, TenantManager} resolves
    /// to TenantManager and returns true. An empty ccScopes array gives false for client accounts.
    /// </summary>
    public static bool UserHasScope(Guid userId, CC_ScopeEnum[] ccScopes)
    {
      var credentials = new ClientCredentialsAccount();
      try
      {
        using (var t1 = WebTools.ExecuteDataTableSql(GetClientCredentialsPerUserId, default(int?), new List<SqlParameter>
        {
          new SqlParameter("@userId", userId)
        }))
        {
          if (t1.Rows.Count > 0)
          {
            var tmp = t1.Rows[0];

            // A row without client_id is a regular user, which passes every scope check.
            if (tmp["client_id"] == DBNull.Value)
            {
              // It has no client scope since it is a user;
              return true;
            }
            credentials.scope = tmp["scope"].ToString();
          }
          else { return false; }
        }
        // Reverse lookup by display string. If no entry matches, FirstOrDefault yields a default
        // pair whose Key is default(CC_ScopeEnum), and that value is then compared against
        // ccScopes.
        CC_ScopeEnum scopeKey = CC_ScopeDict.Where(x => x.Value == credentials.scope).FirstOrDefault().Key;
        
        return ccScopes.Any(s => scopeKey == s);
      }
      catch (Exception e)
      {
        WebApiLogger.GetNLogger().Error(e, $"Error occurred while checking client credentials scope - Message: {e.Message} ");
        throw e;
      }
    }

    /// <summary>
    /// Removes the account through the general user-removal procedure, keyed by user id. The
    /// returned table is disposed unread.
    /// </summary>
    public void DeleteClientCredentials(Guid userId)
    {
      try
      {
        using (var t1 = WebTools.ExecuteDataTableSql(RemoveUserById, default(int?), new List<SqlParameter>
        {
          new SqlParameter("@UserId", userId)
        }))
        { }
      }
      catch (Exception e)
      {
        WebApiLogger.GetNLogger().Error(e, $"Error occurred while deleting client credentials - Message: {e.Message} ");
        throw;
      }
    }

    /// <summary>
    /// Partial update keyed by clientId. Each optional field left null is sent as DBNull. Scope and
    /// maxFailedLoginAttempts are always sent as DBNull, so this method never supplies them.
    /// </summary>
    public ClientCredentialsAccount UpdateClientCredentials(
            ClientCredentialsDTO clientCredentials, Guid clientId)
    {
      string clientSecret = null;
      DateTime? lockoutEndDateUtc = null;
      ClientCredentialsAccount client = null;
      try
      {
        // We're gonna change the client secret to the hashed value only if its supposed to change.
        if (!string.IsNullOrEmpty(clientCredentials.client_secret))
        {
          // Only a non-empty secret is hashed and sent. Null or empty leaves clientSecret null,
          // which becomes DBNull below.
          clientSecret = new MeshPasswordHasher().HashPassword(clientCredentials.client_secret);
        }

        // We are going to make the account expired if were to disable the account.
        if (clientCredentials.enabled.HasValue)
        {
          // Enabling sets the lockout end one year before now, so any lockout has already expired.
          // Disabling pushes it 200 years ahead. A null enabled sends no lockout date.
          lockoutEndDateUtc = clientCredentials.enabled.Value ? DateTime.UtcNow.AddYears(-1) : DateTime.UtcNow.AddYears(200);
        }

        using (var t1 = WebTools.ExecuteDataTableSql(ModifyClientCredentials, default(int?), new List<SqlParameter>
        {
          new SqlParameter("@client_id", clientId),
          new SqlParameter("@client_secret", clientSecret ?? (object)DBNull.Value),
          new SqlParameter("@scope", DBNull.Value),
          new SqlParameter("@maxFailedLoginAttempts", DBNull.Value),
          new SqlParameter("@tokenLifetimeHours", clientCredentials.tokenLifetimeHours ?? (object)DBNull.Value),
          new SqlParameter("@enabled", clientCredentials.enabled ?? (object)DBNull.Value),
          new SqlParameter("@lockoutEndDateUtc", lockoutEndDateUtc ?? (object)DBNull.Value)
        }))
        {
          // An empty result returns null instead of a masked account.
          if (t1.Rows.Count > 0)
          {
            client = new ClientCredentialsAccount
            {
              id = (int)t1.Rows[0]["id"],
              userId = (Guid)t1.Rows[0]["userId"],
              client_id = (Guid)t1.Rows[0]["client_id"],
              client_secret = "************",
              scope = (string)t1.Rows[0]["scope"],
              maxFailedLoginAttempts = (int)t1.Rows[0]["maxFailedLoginAttempts"],
              tokenLifetimeHours = (int)t1.Rows[0]["tokenLifetimeHours"],
              tenantId = (Guid)t1.Rows[0]["TenantId"],
              name = (string)t1.Rows[0]["Name"],
              enabled = (bool)t1.Rows[0]["Valid"]
            };
          }
        }
      }
      catch (Exception e)
      {
        WebApiLogger.GetNLogger().Error(e, $"Error occurred while updating set of client credentials - Message: {e.Message} ");
        throw e;
      }

      return client;
    }

    
    /// <summary>
    /// Tells client-credential accounts apart from regular users by whether the per-user row has a
    /// client_id.
    /// </summary>
    public bool IsUserIdClientCredential(Guid userId)
    {
      try
      {
        using (var t1 = WebTools.ExecuteDataTableSql(GetClientCredentialsPerUserId, default(int?), new List<SqlParameter>
        {
          new SqlParameter("@userId", userId)
        }))
        {
          if (t1.Rows.Count > 0)
          {
            // True only when the first row's client_id is not DBNull. When there are no rows,
            // control falls through to the false below.
            return !(t1.Rows[0]["client_id"] == DBNull.Value);
          }
        }
      }
      catch (Exception e)
      {
        WebApiLogger.GetNLogger().Error(e, $"Error occurred while fetching client credentials by userId - Message: {e.Message} ");
        // Bare throw rethrows the same exception after logging.
        throw;
      }

      return false;
    }
  }
}
