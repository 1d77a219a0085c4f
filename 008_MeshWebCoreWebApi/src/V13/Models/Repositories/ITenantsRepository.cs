/*
 * Declares synchronous tenant management: create, update, list, fetch and delete, plus a
 * name-uniqueness check and a check of roles that associate a caller with a tenant. Two Tenant
 * types appear, the Web API model and the user-role system model, and URModelToWebAPIModel
 * converts the latter into the former.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Security.Principal;
using MeshWebCore.WebApi.Models;

namespace MeshWebCore.WebApi.V13.Models.Repositories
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
       Tenant URModelToWebAPIModel(MeshServersCommon.UserRoleSystem.Models.Tenant userRoleTenant);
       Tenant GetTenantById(Guid tenantId);
    }
}
