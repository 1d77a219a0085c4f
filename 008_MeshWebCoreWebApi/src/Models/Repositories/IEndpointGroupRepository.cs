/*
 * Declares persistence for endpoint groups: lookup by string id, create, update, delete, listing
 * for an identity user, and the MSH file. Each write takes the acting user's Guid.
 */
using MeshInterface;
using MeshServersCommon.code.ServerSettings;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace MeshWebCore.WebApi.Models.Repositories
{
    public interface IEndpointGroupRepository
    {
        Task<EndpointGroup> GetById(string endpointGroupId);
        Task<PolicyInfoBlock> CreateEndpointGroup(NewEndpointGroup endpointGroup, Guid userId);

        Task<bool> DeleteEndpointGroup(string endpointGroupId, Guid userId);
        Task<bool> UpdateEndpointGroup(EndpointGroup endpointGroup, Guid userId);
        byte[] GetMshFile(string endpointGroupId);

        List<EndpointGroupSummary> GetEndpointGroups(Identity.Models.MeshIdentityUser meshIdentityUser);


        /// <summary>
        /// Takes id bytes, while GetById and DeleteEndpointGroup take a string id.
        /// </summary>
        Task<bool> ExistsAsync(byte[] endpointGroupId);
        
        bool IsNameUnique(string name, Guid tenantId, byte[] id = null);
    }
}
