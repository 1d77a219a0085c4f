/*
 * Declares endpoint group operations: asynchronous get, create, update and delete by string id,
 * existence checks by byte-array id, MSH file bytes, and listing for an identity user.
 */
using MeshInterface;
using MeshWebCore.Identity.Models;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace MeshWebCore.WebApi.V12.Models.Repositories
{
    public interface IEndpointGroupRepository
    {
        Task<EndpointGroup> GetById(string endpointGroupId);
        Task<PolicyInfoBlock> CreateEndpointGroup(NewEndpointGroup endpointGroup, Guid userId);
        Task<bool> DeleteEndpointGroup(string endpointGroupId, Guid userId);
        Task<bool> UpdateEndpointGroup(EndpointGroup endpointGroup, Guid userId);
        byte[] GetMshFile(string endpointGroupId);
        List<EndpointGroupSummary> GetEndpointGroups(MeshIdentityUser meshIdentityUser);
        Task<bool> ExistsAsync(byte[] endpointGroupId);
        /// <summary>
        /// The id defaults to null. It identifies the group whose own name should not count as a
        /// conflict.
        /// </summary>
        bool IsNameUnique(string name, Guid tenantId, byte[] id = null);
    }
}
