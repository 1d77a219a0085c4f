/*
 * Declares out-of-band power command processing, either for a batch of endpoints or for a single
 * endpoint.
 */
using System.Collections.Generic;
using System.Net.Http;
using System.Threading.Tasks;
using MeshInterface;
using MeshWebCore.WebApi.Helpers;
using static MeshWebCore.WebApi.Frameworks.AmtApiStack.DataModels.Endpoint;

namespace MeshWebCore.WebApi.V12.Models.Repositories
{
    public interface IEndpointOOBOperationsRepository
    {
        /// <summary>
        /// The batch form takes a permissions validator and returns an EndpointOperationsList,
        /// while the single form returns one EndpointOpStatus. Both receive the target
        /// AccessRights.
        /// </summary>
        Task<EndpointOperationsList> ProcessOOBOEndpointsBatchRequest(HttpRequestMessage httpRequestmessage, CallerUserInfo callerInfo, MeshPowerCommands powerCommand, IEnumerable<EndpointIdDTO> endpointIdList, PermissionsValidators.IEndpointOperationsPermissionsValidator permissionsValidator, AccessRights targetAccessRights);
        Task<EndpointOpStatus> ProcessOOBOEndpointRequest(HttpRequestMessage httpRequestMessage, CallerUserInfo callerInfo, MeshPowerCommands powerCommand, EndpointIdDTO endpointDto, AccessRights targetAccessRights);
    }
}
