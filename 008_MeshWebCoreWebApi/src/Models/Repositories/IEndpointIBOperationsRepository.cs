/*
 * Declares how power commands are sent to a batch of endpoints, identified by EndpointIdDTO, on
 * behalf of a caller. Both methods accept an optional alert message and an alert duration that
 * defaults to 10. SendInbandCommands runs synchronously and returns the endpoints grouped by HTTP
 * status code. ProcessIBOEndpointRequest also takes a permissions validator and returns an
 * EndpointOperationsList asynchronously.
 */
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using MeshInterface;
using static MeshWebCore.WebApi.Frameworks.AmtApiStack.DataModels.Endpoint;
using MeshWebCore.WebApi.Helpers;
using MeshWebCore.WebApi.PermissionsValidators;
using EndpointIdDTO = MeshWebCore.WebApi.V12.Models.EndpointIdDTO;

namespace MeshWebCore.WebApi.Models.Repositories
{
    public interface IEndpointIBOperationsRepository
    { 

        Dictionary<HttpStatusCode, IEnumerable<EndpointIdDTO>> SendInbandCommands(
            HttpRequestMessage httpRequestmessage,
            CallerUserInfo callerInfo,
            MeshPowerCommands meshPowerCommand,
            IEnumerable<EndpointIdDTO> endpointIdList,
            string alertMessage = null,
            int alertDuration = 10);


        Task<EndpointOperationsList> ProcessIBOEndpointRequest(
            HttpRequestMessage httpRequestmessage,
            CallerUserInfo callerInfo,
            MeshPowerCommands meshPowerCommand,
            IEnumerable<EndpointIdDTO> endpointIdList,
            IEndpointOperationsPermissionsValidator permissionsValidator,
            string alertMessage = null,
            int alertDuration = 10);
    }
}
