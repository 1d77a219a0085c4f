/*
 * Manages tenants for the web API by calling TenantManager and RoleManager from the user-role
 * system and converting that system's Tenant model to the web API Tenant. Post builds a new valid
 * tenant with a fresh id and adds it. It then adds the four default read-only roles for it and
 * deletes the tenant again if those roles fail. Put loads the stored tenant, stamps it as modified
 * and changes its name only after a uniqueness check run against the database. Every call here is
 * synchronous; GetAll blocks on the manager's task.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Security.Principal;
using MeshWebCore.WebApi.V13.Models;
using MeshWebCore.WebApi.V13.Models.EntityData;
using Microsoft.AspNet.Identity;
using MeshServersCommon;
using MeshServersCommon.code;
using MeshServersCommon.UserRoleSystem.Managers;
using MeshServersCommon.UserRoleSystem.Models;
using Tenant = MeshWebCore.WebApi.Models.Tenant;

namespace MeshWebCore.WebApi.V13.Models.Repositories
{
    public class TenantsRepository : ITenantsRepository
    {
        public TenantsRepository()
        {
        }

        /// <summary>
        /// The numbers start at 1, so the default value 0 matches no named member.
        /// </summary>
        public enum tenantOperations
        {
            /// <summary>
            /// The caller is POST'ing a tenant.
            /// </summary>
            post = 1,

            /// <summary>
            /// The caller is PUT'ing a tenant.
            /// </summary>
            put = 2,

            /// <summary>
            /// The caller is deleting a tenant.
            /// </summary>
            delete = 3
        }

        /// <summary>
        /// Creates a new tenant with the given information and adds its default roles. Returns the
        /// created tenant, or null if the tenant or its default roles could not be added; a tenant
        /// whose roles could not be added is deleted again.
        /// </summary>
        public Tenant Post(HttpRequestMessage httpRequestMessage, Tenant tenant, IIdentity callerIdentity)
        {
            MeshServersCommon.UserRoleSystem.Models.Tenant tenantToBeAdded = new MeshServersCommon.UserRoleSystem.Models.Tenant();
            // Guid.Parse throws when the caller's user id is not a GUID, before anything is
            // written.
            Guid callerId = Guid.Parse(callerIdentity.GetUserId());

            tenantToBeAdded.Name = tenant.Name;
            tenantToBeAdded.Valid = true;               // they can't disable/deny a tenant right away
            tenantToBeAdded.Description = tenant.Description;
            tenantToBeAdded.CreatedBy = callerId;
            // Same instant as DateTime.UtcNow, so CreatedOn is stored in UTC.
            tenantToBeAdded.CreatedOn = System.DateTime.Now.ToUniversalTime();
            tenantToBeAdded.ModifiedBy = null;   // null until they are modified by caller
            tenantToBeAdded.ModifiedOn = null;   // null until they are modified by caller
            // The id is generated here rather than by the store, so the role step below can use it
            // right after the add.
            tenantToBeAdded.TenantId = System.Guid.NewGuid();
            List<MeshServersCommon.UserRoleSystem.Models.Tenant> tenantsToBeAdded = new List<MeshServersCommon.UserRoleSystem.Models.Tenant>();
            tenantsToBeAdded.Add(tenantToBeAdded);

            // AddTenants takes a collection, so the single tenant goes in a one-item list; the
            // same list is reused for the rollback delete.
            OperationResult addResult = TenantManager.AddTenants(tenantsToBeAdded);
            if (!addResult.Success)
            {
                return null;
            }

            // The returned model is mapped from the local object, not reloaded from the store.
            if (RolesAssociatedWithTenant(callerId, tenantToBeAdded.TenantId))
            {
                Tenant tenantToBeReturned = URModelToWebAPIModel(tenantToBeAdded);
                return tenantToBeReturned;
            }
            // Removes the tenant just added so it does not remain without its roles; null is
            // returned whatever the delete reports.
            TenantManager.DeleteTenants(tenantsToBeAdded);
            return null;

        }

        /// <summary>
        /// Adds the four built-in roles, SysRoleId 1 to 4, to the given tenant, each marked valid
        /// and read-only and created by the caller at the current UTC time. Returns the Success
        /// flag of the add.
        /// </summary>
        public bool RolesAssociatedWithTenant(Guid callerId, Guid tenantId)
        {
            string tenantAdministratorDescription = "Manage Roles, Groups, Users, their settings and devices.";
            string accountManagerDescription = "Manage Roles, Groups and Users. No access to devices.";
            string endpointGroupCreatorDescription = "Create and manage own meshes, nodes, tasks and execute actions.";
            string endpointGroupUserDescription = "View nodes in meshes where its group membership allows. Cannot create meshes.";
            List<MeshServersCommon.UserRoleSystem.Models.Role> addRoleModels = new List<MeshServersCommon.UserRoleSystem.Models.Role>
            {
                new MeshServersCommon.UserRoleSystem.Models.Role()
                {
                    Name = "Tenant Administrator",
                    Description = tenantAdministratorDescription,
                    CreatedOn = DateTime.Now.ToUniversalTime(),
                    CreatedBy = callerId,
                    ModifiedOn = null,
                    ModifiedBy = null,
                    Valid = true,
                    SysRoleId = 1,
                    TenantId = tenantId,
                    ReadOnly = true
                },
                new MeshServersCommon.UserRoleSystem.Models.Role()
                {
                    Name = "Account Manager",
                    Description = accountManagerDescription,
                    CreatedOn = DateTime.Now.ToUniversalTime(),
                    CreatedBy = callerId,
                    ModifiedOn = null,
                    ModifiedBy = null,
                    Valid = true,
                    SysRoleId = 2,
                    TenantId = tenantId,
                    ReadOnly = true
                },
                new MeshServersCommon.UserRoleSystem.Models.Role()
                {
                    Name = "Endpoint Group Creator",
                    Description = endpointGroupCreatorDescription,
                    CreatedOn = DateTime.Now.ToUniversalTime(),
                    CreatedBy = callerId,
                    ModifiedOn = null,
                    ModifiedBy = null,
                    Valid = true,
                    SysRoleId = 3,
                    TenantId = tenantId,
                    ReadOnly = true
                },
                new MeshServersCommon.UserRoleSystem.Models.Role()
                {
                    Name = "Endpoint Group User",
                    Description = endpointGroupUserDescription,
                    CreatedOn = DateTime.Now.ToUniversalTime(),
                    CreatedBy = callerId,
                    ModifiedOn = null,
                    ModifiedBy = null,
                    Valid = true,
                    SysRoleId = 4,
                    TenantId = tenantId,
                    ReadOnly = true
                }
            };

            // One call for all four roles, so its result covers the set as a whole.
            OperationResult addRolesResult = RoleManager.AddRoles(addRoleModels);
            if (!addRolesResult.Success)
            {
                return false;
            }
            else
            {
                return true;
            }
        }

        /// <summary>
        /// Returns null when the tenant does not exist, when the new name is taken and when the
        /// update fails.
        /// </summary>
        public Tenant Put(HttpRequestMessage httpRequestMessage, Guid tenantId, Tenant tenant, IIdentity callerIdentity)
        {
            // Parsed first, so a non-GUID user id throws before the tenant is loaded.
            Guid callerId = Guid.Parse(callerIdentity.GetUserId());

            // GetById returns the user-role model, which is changed in place and sent back to
            // UpdateTenants.
            MeshServersCommon.UserRoleSystem.Models.Tenant tenantToModify = GetById(tenantId);
            if (tenantToModify == null)
            {
                return null;
            }

            tenantToModify.ModifiedBy = callerId;
            tenantToModify.ModifiedOn = DateTime.Now.ToUniversalTime();

            // Description is always replaced, so a null Description in the request clears it.
            tenantToModify.Description = tenant.Description;
            tenantToModify.Valid = true; //ignores the caller's input on this one

            // A change only in case or surrounding spaces skips the uniqueness check, which would
            // match this tenant's own name. Example: renaming "Acme" to "ACME" is allowed.
            if (tenantToModify.Name != tenant.Name)
            {
                // Any other new name must pass CheckIfTenantNameIsUnique; example: renaming Acme
                // to Beta fails if any tenant, compared trimmed and lower-cased, is named beta. A
                // null or blank new name passes, since the check returns true for it.
                if (!string.Equals(tenantToModify.Name?.Trim(), tenant.Name?.Trim(), StringComparison.OrdinalIgnoreCase) && !CheckIfTenantNameIsUnique(tenant.Name))
                {
                    return null;
                }
                else
                {
                    // The new name is stored exactly as given, untrimmed.
                    tenantToModify.Name = tenant.Name;
                }
            }

            List<MeshServersCommon.UserRoleSystem.Models.Tenant> tenantsToBeUpdated = new List<MeshServersCommon.UserRoleSystem.Models.Tenant>();
            tenantsToBeUpdated.Add(tenantToModify);

            OperationResult updateResult = TenantManager.UpdateTenants(tenantsToBeUpdated);
            if (!updateResult.Success)
            {
                // A failed update gives null, the same as a missing tenant or a taken name, so the
                // caller cannot tell the three apart.
                return null;
            }

            Tenant tenantToBeReturned = URModelToWebAPIModel(tenantToModify);
            return tenantToBeReturned;
        }

        /// <summary>
        /// Copies the audit fields, name, description and id; Valid is not copied.
        /// </summary>
        public Tenant URModelToWebAPIModel(MeshServersCommon.UserRoleSystem.Models.Tenant userRoleTenant)
        {
            Tenant myWebAPITenant = new Tenant()
            {
                CreatedBy = userRoleTenant.CreatedBy,
                CreatedOn = userRoleTenant.CreatedOn,
                Description = userRoleTenant.Description,
                ModifiedBy = userRoleTenant.ModifiedBy,
                ModifiedOn = userRoleTenant.ModifiedOn,
                Name = userRoleTenant.Name,
                TenantId = userRoleTenant.TenantId,
            };
            return myWebAPITenant;
        }

        /// <summary>
        /// Returns the manager's result unchanged, which is null when no tenant has that id.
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

        /// <summary>
        /// Same lookup as GetById, mapped to the web API model.
        /// </summary>
        public Tenant GetTenantById(Guid tenantId)
        {
            MeshServersCommon.UserRoleSystem.Models.Tenant tenant = TenantManager.GetTenantById(tenantId);
            if (tenant != null)
            {
                return URModelToWebAPIModel(tenant);
            }
            return null;
        }

        /// <summary>
        /// Returns a list of all tenants.
        /// </summary>
        public List<Tenant> GetAll()
        {
            // Blocks on the manager's task through Result and casts the result to List, which
            // throws InvalidCastException if the manager returns another collection type.
            List<MeshServersCommon.UserRoleSystem.Models.Tenant> allURMTenants = (List<MeshServersCommon.UserRoleSystem.Models.Tenant>)TenantManager.GetTenants().Result;
            List<Tenant> allTenantsToReturn = new List<Tenant>();
            // Copies the same fields as URModelToWebAPIModel, so Valid is left out here too.
            allURMTenants.ForEach(y =>
            {
                // convert each to a full model and add to the final list
                Tenant myFullTenantModel = new Tenant()
                {
                    Name = y.Name,
                    TenantId = y.TenantId,
                    CreatedBy = y.CreatedBy,
                    CreatedOn = y.CreatedOn,
                    ModifiedBy = y.ModifiedBy,
                    ModifiedOn = y.ModifiedOn,
                    Description = y.Description
                };
                allTenantsToReturn.Add(myFullTenantModel);
            });
            return allTenantsToReturn;
        }

        /// <summary>
        /// Takes the user-role model, such as one returned by GetById; a failed delete throws with
        /// the manager's message instead of returning a flag.
        /// </summary>
        public void DeleteById(MeshServersCommon.UserRoleSystem.Models.Tenant tenantToBeDeleted, HttpRequestMessage httpRequestMessage, IIdentity callerIdentity)
        {
            List<MeshServersCommon.UserRoleSystem.Models.Tenant> tenantsToBeDeleted = new List<MeshServersCommon.UserRoleSystem.Models.Tenant>();
            tenantsToBeDeleted.Add(tenantToBeDeleted);
            OperationResult orDeleteTenants = TenantManager.DeleteTenants(tenantsToBeDeleted);
            if (!orDeleteTenants.Success)
            {
                throw new Exception(orDeleteTenants.Message);
            }
        }

        /// <summary>
        /// True when no stored tenant name equals this one after trimming and lower-casing both
        /// sides; the comparison runs in the database through Entity Framework. Example: " Acme "
        /// is not unique if ACME exists.
        /// </summary>
        public bool CheckIfTenantNameIsUnique(string tenantName)
        {
            using (EmaEntityDataModel _dbcontext = new EmaEntityDataModel())
            {
                int n = 0;
                // A null, empty or blank name skips the query, leaves n at 0 and counts as unique.
                if (!String.IsNullOrWhiteSpace(tenantName))
                {
                    n = _dbcontext.Tenants.Where(x => x.Name.Trim().ToLower() == tenantName.Trim().ToLower()).Count(); 
                }
                if (n > 0)
                {
                    return false;
                }
                return true;
            }
        }
    }
}
