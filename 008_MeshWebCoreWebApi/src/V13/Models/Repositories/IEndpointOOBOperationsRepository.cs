/*
 * Declares asynchronous out-of-band power-command handling for endpoints: one method for a batch
 * of endpoint ids and one for a single endpoint. Both receive the HTTP request, caller details,
 * the power command and the access rights required.
 */
using MeshInterface;
using static MeshWebCore.WebApi.Frameworks.AmtApiStack.DataModels.Endpoint;
using MeshWebCore.WebApi.Helpers;
using MeshWebCore.WebApi.Models;
using MeshWebCore.WebApi.V13.PermissionsValidators;
using MeshServersCommon.UserRoleSystem.Models;
using System.Collections.Generic;
using System.Net.Http;
using System.Threading.Tasks;
using EndpointIdDTO = MeshWebCore.WebApi.V12.Models.EndpointIdDTO;

namespace MeshWebCore.WebApi.V13.Models.Repositories
{
    public interface IEndpointOOBOperationsRepository
    {
        /// <summary>
        /// The batch form returns one EndpointOperationsList and is handed the permissions
        /// validator as an argument.
        /// </summary>
        Task<EndpointOperationsList> ProcessOOBOEndpointsBatchRequest(HttpRequestMessage httpRequestmessage,
            CallerUserInfo callerInfo, MeshPowerCommands powerCommand, IEnumerable<EndpointIdDTO> endpointIdList,
            IEndpointOperationsPermissionsValidator permissionsValidator, AccessRights targetAccessRights);

        /// <summary>
        /// The single form yields one EndpointOpStatus and receives no validator.
        /// </summary>
        Task<EndpointOpStatus> ProcessOOBOEndpointRequest(HttpRequestMessage httpRequestMessage,
            CallerUserInfo callerInfo, MeshPowerCommands powerCommand, EndpointIdDTO endpointDto, AccessRights targetAccessRights);
    }
}
