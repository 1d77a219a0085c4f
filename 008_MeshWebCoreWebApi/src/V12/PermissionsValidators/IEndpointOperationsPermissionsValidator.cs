/*
 * Declares checks of the caller's AccessRights on endpoints. The checks cover a single endpoint
 * given by a DTO or by a byte-array id, and a batch of endpoints.
 */
using static MeshWebCore.WebApi.Frameworks.AmtApiStack.DataModels.Endpoint;
using MeshWebCore.WebApi.V12.Models;
using System.Collections.Generic;
using System.Net;
using System.Threading.Tasks;

namespace MeshWebCore.WebApi.V12.PermissionsValidators
{
    public interface IEndpointOperationsPermissionsValidator
    {
        Task<EndpointOpStatus> GetAndLogEndpointStatus(Helpers.CallerUserInfo callerInfo, EndpointIdDTO endpointDTO, AccessRights targetAccessRights);
        /// <summary>
        /// Groups the given endpoint ids under an HttpStatusCode key. The caller can then read each
        /// group, such as the inaccessible or not-found ids, by status.
        /// </summary>
        Task<Dictionary<HttpStatusCode, IEnumerable<EndpointIdDTO>>> FilterOutInaccessibleAndNotFoundEndpoints(Helpers.CallerUserInfo callerInfo, IEnumerable<EndpointIdDTO> endpointIdList, AccessRights targetAccessRights);
        bool DoesUserHaveRightsOnEndpoint(Helpers.CallerUserInfo callerInfo, byte[] endpointIdBytes, AccessRights targetAccessRights);
    }
}
