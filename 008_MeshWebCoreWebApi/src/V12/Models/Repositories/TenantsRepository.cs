/*
 * Creates, updates, reads and deletes tenants through TenantManager, converting between the
 * user-role Tenant model and the web API Tenant model. Creating a tenant also adds four default
 * read-only roles for it. If adding the roles fails, the new tenant is deleted again. Name
 * uniqueness is checked by querying the entity data model directly, and caller identities are
 * parsed as GUIDs to fill CreatedBy and ModifiedBy.
 */
using MeshServersCommon;
using MeshServersCommon.UserRoleSystem.Managers;
using MeshServersCommon.UserRoleSystem.Models;
using MeshWebCore.WebApi.V12.Models.EntityData;
using Microsoft.AspNet.Identity;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Security.Principal;
using System.Web.Http;
using Tenant = MeshWebCore.WebApi.Models.Tenant;

namespace MeshWebCore.WebApi.V12.Models.Repositories
{
    public class TenantsRepository : ITenantsRepository
    {
        public TenantsRepository()
        {
        }

        /// <summary>
        /// Throws if the caller's user id is not a GUID. The name is not checked for uniqueness
        /// here. Returns null if adding the tenant fails, or if adding the roles fails, and the
        /// tenant that was added is then deleted again.
        /// </summary>
        public Tenant Post(HttpRequestMessage httpRequestMessage, Tenant tenant, IIdentity callerIdentity)
        {
            var tenantToBeCreated = new MeshServersCommon.UserRoleSystem.Models.Tenant();
            Guid callerId = Guid.Parse(callerIdentity.GetUserId());

            tenantToBeCreated.Name = tenant.Name;
            tenantToBeCreated.Valid = true;
            tenantToBeCreated.Description = tenant.Description;
            tenantToBeCreated.CreatedBy = callerId;

            // Converting DateTime.Now to universal time gives the current UTC time, which is
            // stored in CreatedOn.
            tenantToBeCreated.CreatedOn = DateTime.Now.ToUniversalTime();

            tenantToBeCreated.ModifiedBy = null;
            tenantToBeCreated.ModifiedOn = null;

            // The id is generated here rather than by the database, so it is known for the role
            // inserts that follow.
            tenantToBeCreated.TenantId = System.Guid.NewGuid();

            var addResult = MeshServersCommon.UserRoleSystem.Managers.TenantManager.AddTenants(new List<MeshServersCommon.UserRoleSystem.Models.Tenant>() { tenantToBeCreated });
            if (!addResult.Success)
            {
                return null;
            }

            // Roles are added only after the tenant exists, since each role carries the new
            // tenant's id.
            if (RolesAssociatedWithTenant(callerId, tenantToBeCreated.TenantId))
            {
                return URModelToWebAPIModel(tenantToBeCreated);
            }

            // Undoes the tenant insert when the default roles could not be added.
            TenantManager.DeleteTenants(new List<MeshServersCommon.UserRoleSystem.Models.Tenant>() { tenantToBeCreated });
            return null;
        }

        /// <summary>
        /// Builds the four default roles with SysRoleId 1 to 4, all Valid and ReadOnly, created by
        /// the caller for the given tenant. Adds them in one AddRoles call and returns that call's
        /// Success flag.
        /// </summary>
        public bool RolesAssociatedWithTenant(Guid callerId, Guid tenantId)
        {
            // Roles descriptions added to a tenant by default
            string defaultDescriptionForTenantAdminRole = "Manage Roles, Groups, Users, their settings and devices.";
            string defaultDescriptionForAccountManagerRole = "Manage Roles, Groups and Users. No access to devices.";
            string defaultDescriptionForEndpointGroupCreatorRole = "Create and manage own meshes, nodes, tasks and execute actions.";
            string defaultDescriptionForEndpointGroupUserRole = "View nodes in meshes where its group membership allows. Cannot create meshes.";

            // DateTime.Now is read separately for each role, so their CreatedOn values can differ
            // slightly.
            List<MeshServersCommon.UserRoleSystem.Models.Role> roles = new List<MeshServersCommon.UserRoleSystem.Models.Role>
            {
                new MeshServersCommon.UserRoleSystem.Models.Role { Name = "Tenant Administrator", Description= defaultDescriptionForTenantAdminRole, CreatedOn = DateTime.Now.ToUniversalTime(), CreatedBy= callerId, ModifiedOn = null, ModifiedBy = null, Valid = true, SysRoleId = 1, TenantId = tenantId, ReadOnly = true },
                new MeshServersCommon.UserRoleSystem.Models.Role { Name = "Account Manager", Description = defaultDescriptionForAccountManagerRole, CreatedOn = DateTime.Now.ToUniversalTime(), CreatedBy = callerId, ModifiedOn = null, ModifiedBy = null, Valid = true, SysRoleId = 2, TenantId = tenantId, ReadOnly = true },
                new MeshServersCommon.UserRoleSystem.Models.Role { Name = "Endpoint Group Creator", Description = defaultDescriptionForEndpointGroupCreatorRole, CreatedOn = DateTime.Now.ToUniversalTime(), CreatedBy = callerId, ModifiedOn = null, ModifiedBy = null, Valid = true, SysRoleId = 3, TenantId = tenantId, ReadOnly = true },
                new MeshServersCommon.UserRoleSystem.Models.Role { Name = "Endpoint Group User", Description = defaultDescriptionForEndpointGroupUserRole, CreatedOn = DateTime.Now.ToUniversalTime(), CreatedBy = callerId, ModifiedOn = null, ModifiedBy = null, Valid = true, SysRoleId = 4, TenantId = tenantId, ReadOnly = true }
            };

            var roleOpResult = RoleManager.AddRoles(roles);
            if (roleOpResult.Success == false)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Returns null when the tenant is not found, when the new name is taken and when the
        /// update fails, so a caller cannot tell these apart from the result. Every update sets
        /// Valid to true, and CreatedBy and CreatedOn are kept.
        /// </summary>
        public Tenant Put(HttpRequestMessage httpRequestMessage, Guid tenantId, Tenant tenant, IIdentity callerIdentity)
        {
            // Parsed before the lookup, so a caller id that is not a GUID throws even when the
            // tenant does not exist.
            Guid callerId = Guid.Parse(callerIdentity.GetUserId());

            // Do not allow updates of certain properties
            var tenantFoundInDB = GetById(tenantId);
            if (tenantFoundInDB == null)
            {
                return null;
            }

            // Only ModifiedBy, ModifiedOn, Description, Valid and possibly Name are changed on the
            // loaded object. Every other field is saved back as loaded.
            tenantFoundInDB.ModifiedBy = callerId;
            tenantFoundInDB.ModifiedOn = DateTime.Now.ToUniversalTime();
            tenantFoundInDB.Description = tenant.Description;
            tenantFoundInDB.Valid = true;
            
            // Uniqueness is checked only when the name changes, so keeping the current name does
            // not count as a duplicate. A change of case or surrounding spaces alone skips the
            // check, since it would find the tenant itself.
            if (tenantFoundInDB.Name != tenant.Name)
            {
                // For example, renaming "Alpha" to " alpha" compares equal after trimming and
                // ignoring case, so no uniqueness query runs and " alpha" is stored as given. A
                // rename to "Beta" runs the query and returns null if any tenant already has that
                // name.
                if (!string.Equals(tenantFoundInDB.Name?.Trim(), tenant.Name?.Trim(), StringComparison.OrdinalIgnoreCase) && !CheckIfTenantNameIsUnique(tenant.Name))
                {
                    return null;
                }
                tenantFoundInDB.Name = tenant.Name;
            }

            // Updates the same object that was loaded and changed above.
            var updateResult = MeshServersCommon.UserRoleSystem.Managers.TenantManager.UpdateTenants(new List<MeshServersCommon.UserRoleSystem.Models.Tenant>() { tenantFoundInDB });
            if (!updateResult.Success)
            {
                return null;
            }
            return URModelToWebAPIModel(tenantFoundInDB);
        }

        /// <summary>
        /// Copies seven fields. Valid is not among them, so the web API model never shows whether a
        /// tenant is enabled.
        /// </summary>
        public Tenant URModelToWebAPIModel(MeshServersCommon.UserRoleSystem.Models.Tenant userRoleTenant)
        {
            return new Tenant()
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
        /// Returns the user-role model itself, so callers such as Put can change it and save it
        /// back. Returns null when the tenant is not found.
        /// </summary>
        public MeshServersCommon.UserRoleSystem.Models.Tenant GetById(Guid tenantId)
        {
            var tenant = MeshServersCommon.UserRoleSystem.Managers.TenantManager.GetTenantById(tenantId);

            if (tenant != null)
            {
                return tenant;
            }
            else
            {
                return null;
            }
        }

        /// <summary>
        /// Same lookup as GetById, converted to the web API model, or null when not found.
        /// </summary>
        public Tenant GetTenantById(Guid tenantId)
        {
            var tenant = MeshServersCommon.UserRoleSystem.Managers.TenantManager.GetTenantById(tenantId);
            if (tenant != null)
            {
                return URModelToWebAPIModel(tenant);
            }
            else
            {
                return null;
            }
        }

        /// <summary>
        /// Blocks the calling thread on GetTenants through Result. The explicit cast throws
        /// InvalidCastException if that result is not a List.
        /// </summary>
        public List<Tenant> GetAll()
        {
            var tenantListFromDb = (List<MeshServersCommon.UserRoleSystem.Models.Tenant>)TenantManager.GetTenants().Result;
            var allTenantsToReturn = new List<Tenant>();

            tenantListFromDb.ForEach(y => allTenantsToReturn.Add(new Tenant()
            {
                Name = y.Name,
                TenantId = y.TenantId,
                CreatedBy = y.CreatedBy,
                CreatedOn = y.CreatedOn,
                ModifiedBy = y.ModifiedBy,
                ModifiedOn = y.ModifiedOn,
                Description = y.Description
            }));

            return allTenantsToReturn;
        }

        /// <summary>
        /// Throws an Exception carrying the manager's message when deletion reports failure.
        /// Otherwise it returns nothing.
        /// </summary>
        public void DeleteById(MeshServersCommon.UserRoleSystem.Models.Tenant tenantToBeDeleted, HttpRequestMessage httpRequestMessage, IIdentity callerIdentity)
        {
            var tenantOpResult = TenantManager.DeleteTenants
                (new System.Collections.Generic.List<MeshServersCommon.UserRoleSystem.Models.Tenant>() { tenantToBeDeleted });

            if (tenantOpResult.Success == false)
            {
                throw new Exception(tenantOpResult.Message);
            }
        }

        // For Tenants PUT API, we don't allow duplicate tenant names. So this method checks if the tenant name is unique
        public bool CheckIfTenantNameIsUnique(string tenantName)
        {
            using (var _dbcontext = new EmaEntityDataModel())
            {
                int numTenantsWithTenantNameProposed = 0;
                // A null or whitespace name skips the query and counts as unique.
                if (!string.IsNullOrWhiteSpace(tenantName))
                {
                    // The trim and lower-casing run inside the database query, so "  Alpha "
                    // matches a stored "alpha".
                    numTenantsWithTenantNameProposed = _dbcontext.Tenants.Where(x => x.Name.Trim().ToLower() == tenantName.Trim().ToLower()).Count();
                }

                if (numTenantsWithTenantNameProposed > 0)
                {
                    return false;
                }

                return true;
            }
        }

        /// <summary>
        /// Explicit values start at 1, so the default value 0 matches no named operation.
        /// </summary>
        public enum tenantOperations
        {
            post = 1,
            put = 2,
            delete = 3
        }
    }
}
