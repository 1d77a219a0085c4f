/*
 * Reads roles from the Roles table and maps each row into the user-role-system Role model. The
 * tenant overload builds a filter expression and passes it to the filter overload, so both share
 * one mapping and the filter runs in the database. Each call opens and disposes its own
 * EmaEntityDataModel.
 */
using MeshServersCommon.UserRoleSystem.Managers;
using MeshServersCommon.UserRoleSystem.Models;
using MeshWebCore.WebApi.Models.EntityData;
using System;
using System.Collections.Generic;
using System.Data.Entity;
using System.Linq;
using System.Linq.Expressions;
using System.Threading.Tasks;

namespace MeshWebCore.WebApi.Models.Repositories
{
    public class RoleRepository : IRoleRepository
    {
        /// <summary>
        /// Gets all roles for a tenant
        /// </summary>
        /// <param name="tenantId"></param>
        /// <returns></returns>
        public async Task<IEnumerable<Role>> GetAll(Guid? tenantId)
        {
            Expression<Func<EntityData.Role, bool>> filter = null;
            if (tenantId.HasValue)
                filter = (i) => i.TenantId == tenantId;
            else //do not return roles with guid.empty(no tenant), this is for super users and destruct multi-tenant roles
                filter = (i) => i.TenantId != Guid.Empty;

            return await GetAll(filter);
        }

        /// <summary>
        /// Gets all roles matching a filter
        /// </summary>
        /// <param name="rolesFilter"></param>
        /// <returns></returns>
        public async Task<IEnumerable<Role>> GetAll(Expression<Func<EntityData.Role, bool>> rolesFilter)
        {
            List<Role> roles = new List<Role>();

            using (EmaEntityDataModel _dbcontext = new EmaEntityDataModel())
            {
                // ForEachAsync streams the filtered rows and maps each one into the list, so an
                // empty match returns an empty list rather than null.
                await _dbcontext.Roles.Where(rolesFilter)
                    .ForEachAsync(result => {
                        // LastUpdated is the modification time, or the creation time for a role
                        // never modified.
                        Role role = new Role
                        {
                            RoleId = result.RoleId,
                            Name = result.Name,
                            Description = result.Description,
                            LastUpdated = result.ModifiedOn ?? result.CreatedOn,
                            Enabled = result.Valid,
                            TenantId = result.TenantId
                        };
                        // The Kind is set to UTC on the value just assigned, so serialized
                        // timestamps carry UTC.
                        if (role.LastUpdated != null)
                            role.LastUpdated = DateTime.SpecifyKind(result.ModifiedOn ?? result.CreatedOn, DateTimeKind.Utc);
                        roles.Add(role);
                    }
                );
            }

            return roles;
        }

        public async Task<Role> GetById(Guid? tenantId, int roleId)
        {
            Role r = null;
            using (EmaEntityDataModel _dbcontext = new EmaEntityDataModel())
            {
                // Both tenant and role id must match, so a role id belonging to another tenant
                // returns null; here the timestamp's Kind is left as read.
                var result = await _dbcontext.Roles.Where(x => x.TenantId == tenantId && x.RoleId == roleId).FirstOrDefaultAsync();
                if (result != null)
                {
                    r = new Role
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

            return r;
        }
    }
}
