using MeshServersCommon.code;
using MeshServersCommon.UserRoleSystem.Models;
using MeshServersCommon.UserRoleSystem.Repositories;

using System;
using System.Collections.Generic;

namespace MeshServersCommon.UserRoleSystem.Managers
{
  /// <inheritdoc/>
  public class TenantManager : ITenantManager
  {
    /// <summary>
    /// The repository is static and shared, while GetTenantsCount and GetTenantList are instance
    /// members that use it too.
    /// </summary>
    private static TenantsRepository TenantsRepository = new TenantsRepository();

    /// <summary>
    /// Adds tenants to the database. Affected Tables: [sysTenant]
    /// </summary>
    /// <param name="tenants">List of Tenant objects to insert</param>
    /// <returns>Returns an OperationResult. If successful Result contains a List of Tenant objects</returns>
    public static OperationResult AddTenants(List<Tenant> tenants)
    {
      return TenantsRepository.AddTenants(tenants);

    }

    /// <summary>
    /// Deletes tenants in database. Affetced Tables: [sysTenant]
    /// </summary>
    /// <param name="tenants">List of Tenant objects to update</param>
    /// <returns>Result object. If successful the Result contains a List of Tenant objects</returns>
    public static OperationResult DeleteTenants(List<Tenant> tenants)
    {
      return TenantsRepository.DeleteTenants(tenants);
    }


    /// <summary>
    /// Gets the total number of Tenants availables
    /// </summary>
    public int GetTenantsCount()
    {
      // The cast assumes the query succeeded; on failure Result may not be a list and Count would
      // throw.
      var allTenants = (List<Tenant>)TenantsRepository.GetTenants().Result;

      return allTenants.Count;
    }

    /// <summary>
    /// Get all the information for specif Tenant by the TenantId
    /// </summary>
    /// <param name="tenantId">Unique identifier of the Tenant in the DB</param>
    /// <returns>Tenant object, if no object is found returns null</returns>
    public static Tenant GetTenantById(Guid tenantId)
    {
      OperationResult result = TenantsRepository.GetTenantById(tenantId);

      if (result.Success)
      {
        return (Tenant)result.Result;
      }

      return null;
    }


    /// <summary>
    /// Two queries are run: the first only checks Success and the second supplies the returned
    /// list, so the tenant table may change between them.
    /// </summary>
    public List<Tenant> GetTenantList()
    {
      if (TenantsRepository.GetTenants().Success)
      {
        return (List<Tenant>)GetTenants().Result;
      }

      // An empty list is returned on failure so callers can iterate without a null check.
      return new List<Tenant>();
    }

    /// <summary>
    /// Get a list of all tenant from database. Affected Tables: [sysTenant]
    /// </summary>
    /// <returns>List of Tenant objects</returns>
    public static OperationResult GetTenants()
    {
      return TenantsRepository.GetTenants();
    }

    /// <summary>
    /// Updates the Tenants in the SQL DB
    /// </summary>
    /// <param name="tenants"></param>
    /// <returns>Returns an OperationResult</returns>
    public static OperationResult UpdateTenants(List<Tenant> tenants)
    {
      return TenantsRepository.UpdateTenants(tenants);
    }
  }
}
