using System.Collections.Generic;
using System.Net;
using System.Threading.Tasks;
using static MeshWebCore.WebApi.Frameworks.AmtApiStack.DataModels.Endpoint;
using MeshWebCore.WebApi.Helpers;
using MeshWebCore.WebApi.Models;
using MeshWebCore.WebApi.Models.Repositories;
using MeshServersCommon.code.AccessRight.Model;
using EndpointIdDTO = MeshWebCore.WebApi.V12.Models.EndpointIdDTO;

namespace MeshWebCore.WebApi.PermissionsValidators
{
    /// <summary>
    /// GetAndLogEndpointStatus serves one endpoint. FilterOutInaccessibleAndNotFoundEndpoints
    /// serves a list and groups endpoints under HTTP status codes, the shape the batch operations
    /// return. DoesUserHaveRightsOnEndpoint is the only synchronous check, and it takes the
    /// endpoint id as raw bytes rather than an EndpointIdDTO.
    /// </summary>
    public  interface IEndpointOperationsPermissionsValidator
    {
        /// <summary>
        /// Validate If the Caller and the Endpoint has all Endpoint Status Rights to perform the
        /// the operation for the endpoint and if endpoint status is true log the endpoint status.  
        /// </summary>
        /// <param name="callerInfo">CallerUserInfo instance</param>
        /// <param name="endpointDTO">EndpointIdDTO instance</param>
        /// <param name="targetAccessRights">AccessRights</param>
        /// <returns></returns>
        Task<EndpointOpStatus> GetAndLogEndpointStatus(CallerUserInfo callerInfo, EndpointIdDTO endpointDTO,
            AccessRights targetAccessRights);

        /// <summary>
        /// Filter desired endpoints Not Found and Not having permissions/rights
        /// </summary>
        /// <param name="callerInfo">CallerUserInfo instance</param>
        /// <param name="endpointIdList">List of endpoints ids</param>
        /// <param name="targetAccessRights">AccessRights</param>
        /// <returns></returns>
        Task<Dictionary<HttpStatusCode, IEnumerable<EndpointIdDTO>>> FilterOutInaccessibleAndNotFoundEndpoints(
            CallerUserInfo callerInfo,
            IEnumerable<EndpointIdDTO> endpointIdList,
            AccessRights targetAccessRights);


        /// <summary>
        /// Validate if the user have rights over an Endpoint.
        /// </summary>
        /// <param name="callerInfo">CallerUserInfo instance</param>
        /// <param name="endpointIdBytes">Endpoint bytes identifier</param>
        /// <param name="targetAccessRights">AccessRights</param>
        /// <returns>True if the user has rights over the endpoint, otherwise false</returns>
        bool DoesUserHaveRightsOnEndpoint(CallerUserInfo callerInfo, byte[] endpointIdBytes,
            AccessRights targetAccessRights);
    }
}
