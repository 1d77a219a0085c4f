/*
 * Declares storage for 802.1 setups. It has lookups by tenant, by tenant and name, by id within a
 * tenant and by a list of ids, plus add-or-update attributed to a user id and removal by id. Every
 * method returns an OperationResult.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using MeshServersCommon.Manageability.AMT.Profiles.ConfigurationItems;

namespace MeshServersCommon.code.Manageability.AMT.Repositories
{
    public interface I802_1Repository
    {
        OperationResult Get802_1SetupsByTenant(Guid tenantId);
        OperationResult Get802_1SetupByTenantIdAndName(Guid tenantId, string name);
        OperationResult Get802_1SetupById(int setupId, Guid tenantId);
        OperationResult Get802_1SetupListBySetupId(List<int> setupIds);
        OperationResult AddOrUpdate(_802_1Setup setup, Guid userId);
        OperationResult RemoveById(int setupId);
    }
}
