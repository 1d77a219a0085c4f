/*
 * Declares sending in-band power commands to a list of endpoints. SendInbandCommands returns the
 * endpoint ids grouped by the HttpStatusCode each one got. ProcessIBOEndpointRequest takes the
 * same inputs plus a permissions validator and returns an EndpointOperationsList asynchronously.
 * The endpoint id type is the V12 EndpointIdDTO brought in by alias.
 */
using MeshInterface;
using MeshWebCore.WebApi.Helpers;
using MeshWebCore.WebApi.Models;
using MeshWebCore.WebApi.V13.PermissionsValidators;
using System.Collections;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using EndpointIdDTO = MeshWebCore.WebApi.V12.Models.EndpointIdDTO;

namespace MeshWebCore.WebApi.V13.Models.Repositories
{
    public interface IEndpointIBOperationsRepository
    {
        /// <summary>
        /// alertMessage defaults to null and alertDuration defaults to 10.
        /// </summary>
        Dictionary<HttpStatusCode, IEnumerable<EndpointIdDTO>> SendInbandCommands(HttpRequestMessage httpRequestmessage, CallerUserInfo callerInfo, MeshPowerCommands meshPowerCommand, IEnumerable<EndpointIdDTO> endpointIdList, string alertMessage = null, int alertDuration = 10);
        Task<EndpointOperationsList> ProcessIBOEndpointRequest(HttpRequestMessage httpRequestmessage, CallerUserInfo callerInfo, MeshPowerCommands meshPowerCommand, IEnumerable<EndpointIdDTO> endpointIdList, IEndpointOperationsPermissionsValidator permissionsValidator, string alertMessage = null, int alertDuration = 10);
    }
}
