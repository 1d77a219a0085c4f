/*
 * Tenant reads: a total count, or the full list of Tenant models.
 */
using System.Collections.Generic;
using MeshServersCommon.UserRoleSystem.Models;

namespace MeshServersCommon.UserRoleSystem.Managers
{
    public interface ITenantManager
    {
        int GetTenantsCount();
        List<Tenant> GetTenantList();
    }
}
