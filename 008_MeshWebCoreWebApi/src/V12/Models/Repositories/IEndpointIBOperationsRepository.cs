/*
 * Declares in-band power command dispatch to a list of endpoints on behalf of a caller.
 */
using MeshInterface;
using MeshWebCore.WebApi.Helpers;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;

namespace MeshWebCore.WebApi.V12.Models.Repositories
{
    public interface IEndpointIBOperationsRepository
    {
        /// <summary>
        /// Results are grouped by HttpStatusCode into the endpoint ids that got each status.
        /// alertMessage defaults to null and alertDuration to 10.
        /// </summary>
        Dictionary<HttpStatusCode, IEnumerable<EndpointIdDTO>> SendInbandCommands(HttpRequestMessage httpRequestmessage, CallerUserInfo callerInfo, MeshPowerCommands meshPowerCommand, IEnumerable<EndpointIdDTO> endpointIdList, string alertMessage = null, int alertDuration = 10);

        /// <summary>
        /// This is the asynchronous variant, which also takes a permissions validator and returns
        /// an EndpointOperationsList.
        /// </summary>
        Task<EndpointOperationsList> ProcessIBOEndpointRequest(HttpRequestMessage httpRequestmessage, CallerUserInfo callerInfo, MeshPowerCommands meshPowerCommand, IEnumerable<EndpointIdDTO> endpointIdList, PermissionsValidators.IEndpointOperationsPermissionsValidator permissionsValidator, string alertMessage = null, int alertDuration = 10);
    }
}
