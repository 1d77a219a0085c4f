/*
 * Declares tenant create, read, update and delete operations. In this file the short name Tenant
 * is aliased to the WebApi model. GetById and DeleteById use the UserRoleSystem tenant model
 * instead, and URModelToWebAPIModel converts from that model to the WebApi one. Writes take the
 * HTTP request and the caller's IIdentity.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using MeshServersCommon.UserRoleSystem.Models;
using System.Security.Principal;
using Tenant = MeshWebCore.WebApi.Models.Tenant;

namespace MeshWebCore.WebApi.V12.Models.Repositories
{
    public interface ITenantsRepository
    {
        Tenant Put(HttpRequestMessage httpRequestMessage, Guid tenantId, Tenant tenant, IIdentity callerIdentity);
        Tenant Post(HttpRequestMessage httpRequestMessage, Tenant tenant, IIdentity callerIdentity);
        List<Tenant> GetAll();
        MeshServersCommon.UserRoleSystem.Models.Tenant GetById(Guid tenantId);
        void DeleteById(MeshServersCommon.UserRoleSystem.Models.Tenant tenantToBeDeleted, HttpRequestMessage httpRequestMessage, IIdentity callerIdentity);
        bool RolesAssociatedWithTenant(Guid callerId, Guid tenantId);
        bool CheckIfTenantNameIsUnique(string tenantName);
        /// <summary>
        /// Converts in one direction only, from the UserRoleSystem Tenant to the WebApi Tenant.
        /// </summary>
        Tenant URModelToWebAPIModel(MeshServersCommon.UserRoleSystem.Models.Tenant userRoleTenant);
        Tenant GetTenantById(Guid tenantId);
    }
}
