/*
 * Declares read-only role lookups, either all roles or one by integer id. The tenant id is
 * nullable, so null may be passed.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Role = MeshWebCore.WebApi.Models.Role;

namespace MeshWebCore.WebApi.V12.Models.Repositories
{
    public interface IRoleRepository
    {
        Task<IEnumerable<Role>> GetAll(Guid? tenantId);
        Task<Role> GetById(Guid? tenantId, int roleId);
    }
}
