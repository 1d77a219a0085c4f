/*
 * Tenant data-access contract: read all tenants or one by Guid, and add, update or delete lists of
 * tenants. Each call returns an OperationResult.
 */
using MeshServersCommon.code;
using MeshServersCommon.UserRoleSystem.Models;
using System;
using System.Collections.Generic;

namespace MeshServersCommon.UserRoleSystem.Repositories
{
    public interface ITenantsRepository
    {
        OperationResult GetTenants();
        OperationResult GetTenantById(Guid tenantId);
        OperationResult AddTenants(List<Tenant> tenants);
        OperationResult UpdateTenants(List<Tenant> tenants);
        OperationResult DeleteTenants(List<Tenant> tenants);
    }
}
