/*
 * Creates, updates, reads and deletes tenants through TenantManager, converting between the
 * user-role-system Tenant and the web API Tenant model. Creation takes two steps: Post saves the
 * tenant, then RolesAssociatedWithTenant adds its four system roles, and a failed second step
 * deletes the tenant again. Updates fetch the stored tenant first and check name uniqueness with
 * CheckIfTenantNameIsUnique, which queries the Tenants table directly. Failures surface as null
 * returns, except in DeleteById, which throws.
 */
using MeshServersCommon.code;
using MeshServersCommon.UserRoleSystem.Managers;
using MeshServersCommon.UserRoleSystem.Models;
using MeshWebCore.WebApi.Models.EntityData;
using Microsoft.AspNet.Identity;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Security.Principal;

namespace MeshWebCore.WebApi.Models.Repositories
{
    public class TenantsRepository : ITenantsRepository
    {
        public enum tenantOperations
        {
            post = 1, put = 2, delete = 3
        }

        public TenantsRepository()
        {
        }

        public Tenant Post(HttpRequestMessage httpRequestMessage, Tenant tenant, IIdentity callerIdentity)
        {
            MeshServersCommon.UserRoleSystem.Models.Tenant tenantToBeCreated = new MeshServersCommon.UserRoleSystem.Models.Tenant();
            // The caller's identity must hold a GUID user id; Guid.Parse throws otherwise, before
            // anything is saved.
            Guid callerUserId = Guid.Parse(callerIdentity.GetUserId());
            tenantToBeCreated.Name = tenant.Name;
            tenantToBeCreated.Valid = true;
            tenantToBeCreated.Description = tenant.Description;
            tenantToBeCreated.CreatedBy = callerUserId;
            // Timestamps are stored in UTC; the modification fields start empty for a new tenant.
            tenantToBeCreated.CreatedOn = DateTime.Now.ToUniversalTime();
            tenantToBeCreated.ModifiedBy = null;
            tenantToBeCreated.ModifiedOn = null;
            // The id is generated here, so the role records below can reference it right after the
            // tenant is added.
            tenantToBeCreated.TenantId = Guid.NewGuid();
            // The tenant is saved before its roles. If adding the roles fails, the tenant is
            // removed again and null is returned.
            var addResult = TenantManager.AddTenants(new List<MeshServersCommon.UserRoleSystem.Models.Tenant> { tenantToBeCreated });
            if (!addResult.Success)
                return null;

            if (RolesAssociatedWithTenant(callerUserId, tenantToBeCreated.TenantId))
                return URModelToWebAPIModel(tenantToBeCreated);
            else
            {
                TenantManager.DeleteTenants(new List<MeshServersCommon.UserRoleSystem.Models.Tenant> { tenantToBeCreated });
                return null;
            }
        }

        /// <summary>
        /// Every new tenant gets these four read-only system roles, each tied to a system role of RolesRepository.RoleEnum.
        /// </summary>
        public bool RolesAssociatedWithTenant(Guid callerId, Guid tenantId)
        {
            string tenantAdminDescription = "Manage Roles, Groups, Users, their settings and devices.";
            string accountManagerDescription = "Manage Roles, Groups and Users. No access to devices.";
            string epGroupCreatorDescription = "Create and manage own meshes, nodes, tasks and execute actions.";
            string epGroupUserDescription = "View nodes in meshes where its group membership allows. Cannot create meshes.";

            // Each role is read-only, valid and created by the caller. Each is bound to the new
            // tenant id and to its matching system role id.
            MeshServersCommon.UserRoleSystem.Models.Role roleGuidassociatedWithTenant = new MeshServersCommon.UserRoleSystem.Models.Role() { Name = "Tenant Administrator", Description = tenantAdminDescription, CreatedOn = DateTime.Now.ToUniversalTime(), CreatedBy = callerId, ModifiedOn = null, ModifiedBy = null, Valid = true, SysRoleId = (int)MeshServersCommon.UserRoleSystem.Repositories.RolesRepository.RoleEnum.TenantAdministrator, TenantId = tenantId, ReadOnly = true };
            MeshServersCommon.UserRoleSystem.Models.Role roleGuidForAccountManager = new MeshServersCommon.UserRoleSystem.Models.Role() { Name = "Account Manager", Description = accountManagerDescription, CreatedOn = DateTime.Now.ToUniversalTime(), CreatedBy = callerId, ModifiedOn = null, ModifiedBy = null, Valid = true, SysRoleId = (int)MeshServersCommon.UserRoleSystem.Repositories.RolesRepository.RoleEnum.AccountManager, TenantId = tenantId, ReadOnly = true };
            MeshServersCommon.UserRoleSystem.Models.Role roleGuidForEndpointGroupCreator = new MeshServersCommon.UserRoleSystem.Models.Role() { Name = "Endpoint Group Creator", Description = epGroupCreatorDescription, CreatedOn = DateTime.Now.ToUniversalTime(), CreatedBy = callerId, ModifiedOn = null, ModifiedBy = null, Valid = true, SysRoleId = (int)MeshServersCommon.UserRoleSystem.Repositories.RolesRepository.RoleEnum.EndpointGroupsCreator, TenantId = tenantId, ReadOnly = true };
            MeshServersCommon.UserRoleSystem.Models.Role roleGuidForEndpointGroupUser = new MeshServersCommon.UserRoleSystem.Models.Role() { Name = "Endpoint Group User", Description = epGroupUserDescription, CreatedOn = DateTime.Now.ToUniversalTime(), CreatedBy = callerId, ModifiedOn = null, ModifiedBy = null, Valid = true, SysRoleId = (int)MeshServersCommon.UserRoleSystem.Repositories.RolesRepository.RoleEnum.EndpointGroupsUser, TenantId = tenantId, ReadOnly = true };

            List<MeshServersCommon.UserRoleSystem.Models.Role> rgl = new List<MeshServersCommon.UserRoleSystem.Models.Role> { roleGuidassociatedWithTenant, roleGuidForAccountManager, roleGuidForEndpointGroupCreator, roleGuidForEndpointGroupUser };

            // All four roles go in one AddRoles call; its Success flag is the only result
            // reported.
            var opResult = RoleManager.AddRoles(rgl);

            return opResult.Success;
        }

        public Tenant Put(HttpRequestMessage httpRequestMessage, Guid tenantId, Tenant tenant, IIdentity callerIdentity)
        {
            Guid callerUserId = Guid.Parse(callerIdentity.GetUserId());

            // Works on the stored tenant, so fields not set below keep their stored values; an
            // unknown id returns null.
            MeshServersCommon.UserRoleSystem.Models.Tenant tenantToBeUpdated = GetById(tenantId);

            if (tenantToBeUpdated == null)
                return null;

            tenantToBeUpdated.ModifiedBy = callerUserId;
            tenantToBeUpdated.ModifiedOn = DateTime.Now.ToUniversalTime();
            tenantToBeUpdated.Description = tenant.Description;
            // Valid is forced to true on every update, whatever the request carries.
            tenantToBeUpdated.Valid = true;

            // A changed name is applied only if no tenant uses it already. A taken name returns
            // null before anything is saved. An unchanged name, or a change of case or surrounding
            // spaces alone, skips the check.
            if (tenantToBeUpdated.Name != tenant.Name && (string.Equals(tenantToBeUpdated.Name?.Trim(), tenant.Name?.Trim(), StringComparison.OrdinalIgnoreCase) || CheckIfTenantNameIsUnique(tenant.Name)))
                tenantToBeUpdated.Name = tenant.Name;
            else if (tenantToBeUpdated.Name != tenant.Name)
                return null;//tenant name should be unique, function should provide response accordingly

            // The update is saved only after the name check has passed.
            var updateResult = TenantManager.UpdateTenants(new List<MeshServersCommon.UserRoleSystem.Models.Tenant> { tenantToBeUpdated });
            if (!updateResult.Success)
                return null;

            return URModelToWebAPIModel(tenantToBeUpdated);
        }

        /// <summary>
        /// Valid is not part of the web API model and is dropped here.
        /// </summary>
        public Tenant URModelToWebAPIModel(MeshServersCommon.UserRoleSystem.Models.Tenant userRoleTenant)
        {
            return new Tenant
            {
                CreatedBy = userRoleTenant.CreatedBy,
                CreatedOn = userRoleTenant.CreatedOn,
                Description = userRoleTenant.Description,
                ModifiedBy = userRoleTenant.ModifiedBy,
                ModifiedOn = userRoleTenant.ModifiedOn,
                Name = userRoleTenant.Name,
                TenantId = userRoleTenant.TenantId
            };
        }

        /// <summary>
        /// Returns the user-role-system model, unlike GetTenantById, which maps to the web API
        /// model; both give null for an unknown id.
        /// </summary>
        public MeshServersCommon.UserRoleSystem.Models.Tenant GetById(Guid tenantId)
        {
            MeshServersCommon.UserRoleSystem.Models.Tenant tenant = TenantManager.GetTenantById(tenantId);
            if (tenant != null)
            {
                return tenant;
            }
            return null;
        }

        public Tenant GetTenantById(Guid tenantId)
        {
            MeshServersCommon.UserRoleSystem.Models.Tenant tenant = TenantManager.GetTenantById(tenantId);
            if (tenant != null)
            {
                return URModelToWebAPIModel(tenant);
            }
            return null;
        }

        public List<Tenant> GetAll()
        {
            // Result blocks until TenantManager.GetTenants completes, and the cast expects that
            // result to be a List.
            List<MeshServersCommon.UserRoleSystem.Models.Tenant> allTenants = new List<MeshServersCommon.UserRoleSystem.Models.Tenant>();

            // Result holds the list of tenants.
            allTenants = (List<MeshServersCommon.UserRoleSystem.Models.Tenant>)TenantManager.GetTenants().Result;

            List<Tenant> allTenantsToReturn = new List<Tenant>();

            // Copies the same fields as URModelToWebAPIModel, inline.
            allTenants.ForEach(x => allTenantsToReturn.Add(new Tenant { Name = x.Name, TenantId = x.TenantId, CreatedBy = x.CreatedBy, CreatedOn = x.CreatedOn, ModifiedBy = x.ModifiedBy, ModifiedOn = x.ModifiedOn, Description = x.Description }));

            return allTenantsToReturn;
        }

        public void DeleteById(MeshServersCommon.UserRoleSystem.Models.Tenant tenantToBeDeleted, HttpRequestMessage httpRequestMessage, IIdentity callerIdentity)
        {
            // A failed delete throws an Exception carrying the manager's message instead of
            // returning a flag.
            OperationResult opResult = TenantManager.DeleteTenants(new List<MeshServersCommon.UserRoleSystem.Models.Tenant> { tenantToBeDeleted });
            if (!opResult.Success)
                throw new Exception(opResult.Message);
        }

        public bool CheckIfTenantNameIsUnique(string tenantName)
        {
            using (EmaEntityDataModel db = new EmaEntityDataModel())
            {
                int tenantsWithSameName = 0;

                // Null or blank names skip the query and count as unique. Otherwise both sides are
                // trimmed and lower-cased, so ' Blue Team ' clashes with a stored 'blue team'.
                if (!string.IsNullOrWhiteSpace(tenantName))
                    tenantsWithSameName = db.Tenants.Where(x => x.Name.Trim().ToLower() == tenantName.Trim().ToLower()).Count();
                if (tenantsWithSameName > 0)
                    return false;
                else
                    return true;
            }
        }
    }
}
