/*
 * Declares endpoint group storage. Most calls name a group by a string id, but ExistsAsync and
 * IsNameUnique take the id as bytes, so callers must convert between the two forms.
 */
using MeshInterface;
using MeshWebCore.Identity.Models;
using MeshWebCore.WebApi.Models;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace MeshWebCore.WebApi.V13.Models.Repositories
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
        /// The id is optional and defaults to null, and names are checked within one tenant.
        /// </summary>
        bool IsNameUnique(string name, Guid tenantId, byte[] id = null);
    }
}
