using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Security.Principal;
using MeshServersCommon.UserRoleSystem.Models;

namespace MeshWebCore.WebApi.Models.Repositories
{
    public interface ITenantsRepository
    {
        /// <summary>
        /// Put and Post take the request and the caller's identity alongside the tenant. Put's
        /// tenantId names the tenant to replace.
        /// </summary>
        Tenant Put(HttpRequestMessage httpRequestMessage, Guid tenantId, Tenant tenant, IIdentity callerIdentity);
        Tenant Post(HttpRequestMessage httpRequestMessage, Tenant tenant, IIdentity callerIdentity);
        List<Tenant> GetAll();
        /// <summary>
        /// Returns the legacy UserRoleSystem tenant, while GetTenantById returns the Web API model.
        /// </summary>
        MeshServersCommon.UserRoleSystem.Models.Tenant GetById(Guid tenantId);
        /// <summary>
        /// Takes the legacy tenant object itself, not its id.
        /// </summary>
        void DeleteById(MeshServersCommon.UserRoleSystem.Models.Tenant tenantToBeDeleted, HttpRequestMessage httpRequestMessage, IIdentity callerIdentity);
        bool RolesAssociatedWithTenant(Guid callerId, Guid tenantId);
        
        /// Because of data maintained in other systems and at ED, the Name needs to be unique across MSHControl.
        bool CheckIfTenantNameIsUnique(string tenantName);

        /// The legacy domain objects should not be exposed publicly because it leaks persistence concern.
        Tenant URModelToWebAPIModel(MeshServersCommon.UserRoleSystem.Models.Tenant userRoleTenant);

        /// <summary>
        ///     Retrieve a tenant by the specified tenant identifier.
        /// </summary>
        /// <param name="tenantId">A Guid identifying the tenant to return.</param>
        /// <returns>The requested tenant.</returns>
        Tenant GetTenantById(Guid tenantId);
    }
}
