/*
 * Declares asynchronous execution of power commands for a caller against endpoints, gated by a
 * target AccessRights value. The batch form takes a list of EndpointIdDTO and a permissions
 * validator and returns an EndpointOperationsList. The single form takes one EndpointIdDTO and
 * returns its EndpointOpStatus.
 */
using System.Collections.Generic;
using System.Net.Http;
using System.Threading.Tasks;
using MeshInterface;
using static MeshWebCore.WebApi.Frameworks.AmtApiStack.DataModels.Endpoint;
using MeshWebCore.WebApi.Helpers;
using MeshWebCore.WebApi.PermissionsValidators;
using MeshServersCommon.code.AccessRight.Model;
using EndpointIdDTO = MeshWebCore.WebApi.V12.Models.EndpointIdDTO;

namespace MeshWebCore.WebApi.Models.Repositories
{
    public interface IEndpointOOBOperationsRepository
    {
        Task<EndpointOperationsList> ProcessOOBOEndpointsBatchRequest(
            HttpRequestMessage httpRequestmessage,
            CallerUserInfo callerInfo,
            MeshPowerCommands powerCommand,
            IEnumerable<EndpointIdDTO> endpointIdList,
            IEndpointOperationsPermissionsValidator permissionsValidator,
            AccessRights targetAccessRights);

        /// <summary>
        /// Takes no permissions validator, unlike the batch form.
        /// </summary>
        Task<EndpointOpStatus> ProcessOOBOEndpointRequest(
            HttpRequestMessage httpRequestMessage,
            CallerUserInfo callerInfo,
            MeshPowerCommands powerCommand,
            EndpointIdDTO endpointDto,
            AccessRights targetAccessRights);
    }
}
