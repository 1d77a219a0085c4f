/*
 * Decides, per endpoint, whether a caller may run an operation, logging each outcome. An id is
 * checked for format, then for existence, then the caller's rights on it are compared with the
 * operation's target rights. FilterOutInaccessibleAndNotFoundEndpoints runs that check over a list
 * and sorts the ids into buckets keyed by HTTP status. DoesUserHaveRightsOnEndpoint performs only
 * the rights comparison, skipping the format and existence checks.
 */
using MeshInterface;
using MeshServersCommon.code;
using MeshServersCommon.code.DB.Repositories;
using MeshWebCore.WebApi.Frameworks.AmtApiStack;
using static MeshWebCore.WebApi.Frameworks.AmtApiStack.DataModels.Endpoint;
using MeshWebCore.WebApi.Helpers;
using MeshWebCore.WebApi.V13.Models;
using MeshWebCore.WebApi.V13.Models.Repositories;
using EndpointRepository = MeshWebCore.WebApi.V13.Models.Repositories.EndpointRepository;
using IEndpointRepository = MeshWebCore.WebApi.V13.Models.Repositories.IEndpointRepository;
using MeshWebCore.WebApi.UserRoleWrappers;
using Microsoft.AspNet.Identity;
using Microsoft.AspNet.Identity.Owin;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using System.Web.Http;
using MeshWebCore.WebApi.Loggers;
using MeshWebCore.Identity;
using MeshWebCore.Identity.Models;
using MeshWebCore.WebApi.Models;
using EndpointIdDTO = MeshWebCore.WebApi.V12.Models.EndpointIdDTO;

namespace MeshWebCore.WebApi.V13.PermissionsValidators
{
    public class EndpointOperationsPermissionsValidator : IEndpointOperationsPermissionsValidator
    {
        /// <summary>
        /// Created once per validator and used for both id format checks and hex-to-byte
        /// conversion.
        /// </summary>
        private IEmaUtils EmaUtils;
        public EndpointOperationsPermissionsValidator() 
        {
            EmaUtils = new EmaUtils();
        }

        /// <summary>
        /// Checks run in order and the first failure decides the status, so an invalid id is never
        /// looked up and a missing endpoint is never checked for rights. A new helper and
        /// repository are built on each call.
        /// </summary>
        public async Task<EndpointOpStatus> GetAndLogEndpointStatus(CallerUserInfo callerInfo, EndpointIdDTO endpointDTO, AccessRights targetAccessRights)
        {
            IAmtHelper amtHelper = new AmtHelper(new UserManagerWrapper(), new MeshServersCommon.code.DB.Repositories.EndpointRepository());
            IEndpointRepository endpointRepository = new EndpointRepository(new UsbrSessionWebApiRepository(EmaUtils), new UsbrSessionRepository(), amtHelper);

            string endpointIdHex = endpointDTO.EndpointId;

            if (!EmaUtils.IsValidEndpointId(endpointIdHex))
            {
                WebApiLogger.GetNLogger(callerInfo.userId).Debug(endpointIdHex + " is not a valid Endpoint ID.");
                return EndpointOpStatus.InvalidEndpointId;
            }
                

            // Only ids that passed IsValidEndpointId reach the hex conversion and the repository
            // lookup.
            var endpointIdBytes = EmaUtils.HexToByteArray(endpointIdHex);
            var user = IdentityWebTools.GetUser(callerInfo.userId);

            if (!await endpointRepository.Exists(endpointIdBytes))
            {
                WebApiLogger.GetNLogger(callerInfo.userId).Debug("Endpoint record with ID " + endpointIdHex + " not found.");
                return EndpointOpStatus.NotFound;
            }

            // Any shared right is enough, so the caller need not hold every right in the target
            // set.
            if (!AccessRights.HasAnyAccess(targetAccessRights, WebTools.GetEndpointRights(endpointIdBytes, user)))
            {
                WebApiLogger.GetNLogger(callerInfo.userId).Debug("Caller " + callerInfo.userName + " does not have access to execute operation for endpoint with ID: " + endpointIdHex + ".");
                return EndpointOpStatus.UserWithoutAccess;
            }

            WebApiLogger.GetNLogger(callerInfo.userId).Debug("Caller " + callerInfo.userName + " has access to execute operation for endpoint with ID: " + endpointIdHex + ".");

            return EndpointOpStatus.Accessible;
        }

        /// <summary>
        /// Each distinct EndpointId string is checked once, and later duplicates appear in no
        /// bucket. All four keys are always present, possibly with empty lists. Accessible ids go
        /// under Accepted, failed access under Forbidden, missing ids under NotFound and malformed
        /// ids under BadRequest.
        /// </summary>
        public async Task<Dictionary<HttpStatusCode, IEnumerable<EndpointIdDTO>>> FilterOutInaccessibleAndNotFoundEndpoints(CallerUserInfo callerInfo, IEnumerable<EndpointIdDTO> endpointIdList, AccessRights targetAccessRights)
        {
            Dictionary<HttpStatusCode, IEnumerable<EndpointIdDTO>> filteredEndpoints = new Dictionary<HttpStatusCode, IEnumerable<EndpointIdDTO>>();
            List<EndpointIdDTO> accessibleEndpoints = new List<EndpointIdDTO>();
            List<EndpointIdDTO> forbiddenEndpoints = new List<EndpointIdDTO>();
            List<EndpointIdDTO> notFoundEndpoints = new List<EndpointIdDTO>();
            List<EndpointIdDTO> badRequestEndpoints = new List<EndpointIdDTO>();
            HashSet<string> dedupEndpoints = new HashSet<string>();
            foreach (var endpointDTO in endpointIdList)
            {
                // Duplicates are matched by exact string, so "0A" and "0a" are checked and
                // reported separately.
                if (dedupEndpoints.Contains(endpointDTO.EndpointId))
                {
                    // Skip this endpoint if it was previously added
                    continue;
                }
                // Endpoints are checked one after another, each awaited before the next starts.
                EndpointOpStatus status = await GetAndLogEndpointStatus(callerInfo, endpointDTO, targetAccessRights);
                switch (status)
                {
                    case EndpointOpStatus.Accessible:
                        accessibleEndpoints.Add(endpointDTO);
                        break;
                    case EndpointOpStatus.InvalidEndpointId:
                        badRequestEndpoints.Add(endpointDTO);
                        break;
                    case EndpointOpStatus.UserWithoutAccess:
                        forbiddenEndpoints.Add(endpointDTO);
                        break;
                    case EndpointOpStatus.NotFound:
                        notFoundEndpoints.Add(endpointDTO);
                        break;
                }
                // The id is recorded after classification whatever its status, so an invalid or
                // missing id is also reported only once.
                dedupEndpoints.Add(endpointDTO.EndpointId);
            }
            filteredEndpoints.Add(HttpStatusCode.Accepted, accessibleEndpoints);
            filteredEndpoints.Add(HttpStatusCode.Forbidden, forbiddenEndpoints);
            filteredEndpoints.Add(HttpStatusCode.NotFound, notFoundEndpoints);
            filteredEndpoints.Add(HttpStatusCode.BadRequest, badRequestEndpoints);
            return filteredEndpoints;
        }

        /// <summary>
        /// Performs only the rights step of GetAndLogEndpointStatus and writes no log; the caller
        /// supplies the id already as bytes.
        /// </summary>
        public bool DoesUserHaveRightsOnEndpoint(CallerUserInfo callerInfo, byte[] endpointIdBytes, AccessRights targetAccessRights)
        {
            var user = IdentityWebTools.GetUser(callerInfo.userId);
            return AccessRights.HasAnyAccess(targetAccessRights, WebTools.GetEndpointRights(endpointIdBytes, user));
        }
    }
}
