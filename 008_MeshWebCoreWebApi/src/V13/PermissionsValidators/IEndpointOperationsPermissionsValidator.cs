/*
 * Declares permission checks for endpoint operations against the required access rights: getting
 * and logging one endpoint's status, sorting a list of endpoints by HTTP status code, and a yes/no
 * rights check by raw id bytes.
 */
using static MeshWebCore.WebApi.Frameworks.AmtApiStack.DataModels.Endpoint;
using MeshWebCore.WebApi.Helpers;
using MeshWebCore.WebApi.Models;
using MeshWebCore.WebApi.V13.Models;
using System.Collections.Generic;
using System.Net;
using System.Threading.Tasks;
using EndpointIdDTO = MeshWebCore.WebApi.V12.Models.EndpointIdDTO;

namespace MeshWebCore.WebApi.V13.PermissionsValidators
{
    public interface IEndpointOperationsPermissionsValidator
    {
        Task<EndpointOpStatus> GetAndLogEndpointStatus(CallerUserInfo callerInfo, EndpointIdDTO endpointDTO, AccessRights targetAccessRights);
        /// <summary>
        /// Results are grouped in a dictionary keyed by HttpStatusCode, with each key holding the
        /// endpoints that received that status.
        /// </summary>
        Task<Dictionary<HttpStatusCode, IEnumerable<EndpointIdDTO>>> FilterOutInaccessibleAndNotFoundEndpoints(
            CallerUserInfo callerInfo, IEnumerable<EndpointIdDTO> endpointIdList, AccessRights targetAccessRights);
        /// <summary>
        /// NOTE: Caller must verify that NO exceptions of type EndpointNotFoundOrOutOfDomain is thrown.
        /// Otherwise, this method is meaningless.
        /// </summary>
        bool DoesUserHaveRightsOnEndpoint(CallerUserInfo callerInfo, byte[] endpointIdBytes, AccessRights targetAccessRights);
    }
}
