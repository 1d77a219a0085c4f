using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using MeshServersCommon.UserRoleSystem.Models;

namespace MeshWebCore.WebApi.Models.Repositories
{
    public interface IRoleRepository
    {
        /// <summary>
        /// tenantId is nullable here, as it is in GetById.
        /// </summary>
        Task<IEnumerable<Role>> GetAll(Guid? tenantId);
        /// <summary>
        /// Retreive a Role by Role Identifier
        /// </summary>
        /// <param name="tenantId">Tenant Identifer requesting the Role, to ensure security. Use null for internal reads</param>
        /// <param name="roleId">Role Identifier</param>
        /// <returns>Role</returns>
        Task<Role> GetById(Guid? tenantId, int roleId);
    }
}
