/*
 * Lists previously provisioned endpoints asynchronously, and removes one by endpoint id
 * synchronously.
 */
using MeshServersCommon.code.DB.Models;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace MeshServersCommon.code.DB.Repositories
{
    public interface IPreviouslyProvisionedEndpointRepository
    {
        Task<List<PreviouslyProvisionedEndpoint>> GetPreviouslyProvisionedEndpoint();
        void RemovePreviouslyProvisionedEndpoint(byte[] endpointId);
    }
}
