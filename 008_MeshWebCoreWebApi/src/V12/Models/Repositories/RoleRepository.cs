/*
 * Reads roles from the entity data model and maps each into the web API Role model. LastUpdated is
 * taken from ModifiedOn, or from CreatedOn when ModifiedOn is null. Each query opens its own
 * context and disposes it before returning, so nothing loaded stays attached to a context.
 */
using MeshWebCore.WebApi.V12.Models.EntityData;
using System;
using System.Collections.Generic;
using System.Data.Entity;
using System.Linq;
using System.Linq.Expressions;
using System.Threading.Tasks;
using Role = MeshWebCore.WebApi.Models.Role;

namespace MeshWebCore.WebApi.V12.Models.Repositories
{
    public class RoleRepository : IRoleRepository
    {
        /// <summary>
        /// With a tenant id, only that tenant's roles match. Without one, every role whose TenantId
        /// is not the empty GUID matches, across all tenants.
        /// </summary>
        public async Task<IEnumerable<Role>> GetAll(Guid? tenantId)
        {
            Expression<Func<EntityData.Role, bool>> tenantFilter;
            if (tenantId.HasValue)
            {
                tenantFilter = role => role.TenantId == tenantId;
            }
            else
            {
                tenantFilter = role => role.TenantId != Guid.Empty;
            }

            return await GetAll(tenantFilter);
        }

        /// <summary>
        /// The filter is an expression tree, so Entity Framework translates it into the query
        /// instead of filtering in memory. ForEachAsync maps each row as it streams in and adds it
        /// in query order.
        /// </summary>
        public async Task<IEnumerable<Role>> GetAll(Expression<Func<EntityData.Role, bool>> rolesFilter)
        {
            var roles = new List<Role>();
            using (var _dbcontext = new EmaEntityDataModel())
            {
                await _dbcontext.Roles.Where(rolesFilter).ForEachAsync(result =>
                {
                    var role = new Role
                    {
                        RoleId = result.RoleId,
                        Name = result.Name,
                        Description = result.Description,
                        LastUpdated = result.ModifiedOn ?? result.CreatedOn,
                        Enabled = result.Valid,
                        TenantId = result.TenantId
                    };
                    // Skipped only when both ModifiedOn and CreatedOn are null. Otherwise the
                    // value is marked UTC without its clock time being shifted.
                    if (role.LastUpdated != null)
                    {
                        role.LastUpdated = DateTime.SpecifyKind((DateTime)role.LastUpdated, DateTimeKind.Utc);
                    }

                    roles.Add(role);
                });
            }

            return roles;
        }

        /// <summary>
        /// Returns null when nothing matches.
        /// </summary>
        public async Task<Role> GetById(Guid? tenantId, int roleId)
        {
            Role role = null;
            using (var _dbcontext = new EmaEntityDataModel())
            {
                // Both the tenant and the role id must match, so a role id that belongs to another
                // tenant gives null.
                var result = await _dbcontext.Roles.Where(x => x.TenantId == tenantId && x.RoleId == roleId).FirstOrDefaultAsync();
                if (result != null)
                {
                    role = new Role
                    {
                        RoleId = result.RoleId,
                        Name = result.Name,
                        Description = result.Description,
                        LastUpdated = result.ModifiedOn ?? result.CreatedOn,
                        Enabled = result.Valid,
                        TenantId = result.TenantId
                    };
                }
            }

            return role;
        }
    }
}
