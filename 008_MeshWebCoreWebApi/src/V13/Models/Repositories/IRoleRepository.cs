/*
 * Declares asynchronous role lookups, either all roles or one by integer id, scoped by a nullable
 * tenant id.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using MeshWebCore.WebApi.Models;

namespace MeshWebCore.WebApi.V13.Models.Repositories
{
    public interface IRoleRepository
    {
        Task<IEnumerable<Role>> GetAll(Guid? tenantId);
        Task<Role> GetById(Guid? tenantId, int roleId);
    }
}
