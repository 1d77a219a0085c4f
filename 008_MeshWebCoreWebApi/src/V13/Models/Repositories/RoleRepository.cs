/*
 * Reads roles through a new Entity Framework context per call and maps each entity to the web API
 * Role, taking LastUpdated from ModifiedOn when set and otherwise CreatedOn. The tenant-based
 * GetAll only builds a filter expression and hands it to the expression-based GetAll, which runs
 * it in the database.
 */
using MeshWebCore.WebApi.V13.Models.EntityData;
using System;
using System.Collections.Generic;
using System.Data.Entity;
using System.Linq;
using System.Linq.Expressions;
using System.Threading.Tasks;
using Role = MeshWebCore.WebApi.Models.Role;

namespace MeshWebCore.WebApi.V13.Models.Repositories
{
    public class RoleRepository : IRoleRepository
    {
        public async Task<IEnumerable<Role>> GetAll(Guid? tenantId)
        {
            // Kept as an expression tree so Where translates it to SQL instead of filtering in
            // memory.
            Expression<Func<EntityData.Role, bool>> rolesFilter = null;

            // A null tenantId does not mean no filter: roles stored with Guid.Empty as TenantId
            // are still excluded.
            if (tenantId != null)
            {
                //this is for the current/user and below endpoints
                rolesFilter = x => x.TenantId == tenantId;
            }
            else
            {
                //this is for getting all roles within the application for all tenants
                rolesFilter = x => x.TenantId != Guid.Empty;
            }

            return await GetAll(rolesFilter);
        }

        /// <summary>
        /// This gets a list of all roles that match the passed filter, with LastUpdated marked as UTC.
        /// </summary>
        public async Task<IEnumerable<Role>> GetAll(Expression<Func<EntityData.Role, bool>> rolesFilter)
        {
            List<Role> roles = new List<Role>();
            // The context is disposed when the using block ends, after ForEachAsync has read every
            // row, so roles holds only plain mapped objects.
            using (EmaEntityDataModel _dbcontext = new EmaEntityDataModel())
            {
                await _dbcontext.Roles.Where(rolesFilter).ForEachAsync(r =>
                {
                    Role role = new Role
                    {
                        RoleId = r.RoleId,
                        Name = r.Name,
                        Description = r.Description,
                        LastUpdated = r.ModifiedOn ?? r.CreatedOn,
                        Enabled = r.Valid,
                        TenantId = r.TenantId
                    };

                    // Guards .Value for the case where ModifiedOn and CreatedOn both give null.
                    if (role.LastUpdated.HasValue)
                    {
                        role.LastUpdated = DateTime.SpecifyKind(role.LastUpdated.Value, DateTimeKind.Utc);
                    }

                    roles.Add(role);
                });
            }
            return roles;
        }

        public async Task<Role> GetById(Guid? tenantId, int roleId)
        {
            Role role = null;
            using (EmaEntityDataModel _dbcontext = new EmaEntityDataModel())
            {
                // Both the tenant and the role id must match, so a role id from another tenant
                // yields null. Unlike GetAll, LastUpdated is not marked as UTC here.
                var r = await _dbcontext.Roles.Where(x => (x.TenantId == tenantId && x.RoleId == roleId)).FirstOrDefaultAsync();

                if (r != null)
                {
                    role = new Role
                    {
                        RoleId = r.RoleId,
                        Name = r.Name,
                        Description = r.Description,
                        LastUpdated = r.ModifiedOn ?? r.CreatedOn,
                        Enabled = r.Valid,
                        TenantId = r.TenantId
                    };
                }
            }
            return role;
        }
    }
}
