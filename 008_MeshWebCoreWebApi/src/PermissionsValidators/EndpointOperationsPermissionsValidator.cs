/*
 * Decides, for a caller and a requested access right, whether endpoint IDs can be acted on, and
 * logs each decision under the caller's user ID. GetAndLogEndpointStatus checks one ID in a fixed
 * order (hex format, then record existence, then the caller's rights) and stops at the first
 * failure. FilterOutInaccessibleAndNotFoundEndpoints runs that check over a list and groups the
 * results by HTTP status. DoesUserHaveRightsOnEndpoint performs only the rights check, on bytes
 * that are already parsed.
 */
using MeshWebCore.Identity;
using MeshWebCore.Identity.Models;
using MeshWebCore.WebApi.Frameworks.AmtApiStack;
using static MeshWebCore.WebApi.Frameworks.AmtApiStack.DataModels.Endpoint;
using MeshWebCore.WebApi.Helpers;
using MeshWebCore.WebApi.Loggers;
using MeshWebCore.WebApi.Models;
using MeshWebCore.WebApi.Models.Repositories;
using MeshWebCore.WebApi.UserRoleWrappers;
using MeshServersCommon.code;
using MeshServersCommon.code.DB.Repositories;

using System.Collections.Generic;
using System.Net;
using System.Threading.Tasks;
using System.Web;
using System;
using MeshServersCommon.code.AccessRight.Model;
using EndpointIdDTO = MeshWebCore.WebApi.V12.Models.EndpointIdDTO;

namespace MeshWebCore.WebApi.PermissionsValidators
{
    public class EndpointOperationsPermissionsValidator : IEndpointOperationsPermissionsValidator
    {
        /// <summary>
        /// Created once per validator; it is used for ID validation and hex parsing, and is also
        /// handed to the session repository.
        /// </summary>
        private IEmaUtils EmaUtils;
        public EndpointOperationsPermissionsValidator()
        {
            this.EmaUtils = new EmaUtils();
        }

        /// <summary>
        /// Returns the first failing status, so an ID that is both malformed and unknown reports
        /// InvalidEndpointId, and rights are looked up only for endpoints whose record exists.
        /// </summary>
        public async Task<EndpointOpStatus> GetAndLogEndpointStatus(CallerUserInfo callerInfo, EndpointIdDTO endpointDTO, AccessRights targetAccessRights)
        {
            var userRepository = new UserManagerWrapper();
            var endpointRepository = new MeshServersCommon.code.DB.Repositories.EndpointRepository();

            var amtHelper = new AmtHelper(userRepository, endpointRepository);
            var repository = new MeshWebCore.WebApi.Models.Repositories.EndpointRepository(new UsbrSessionWebApiRepository(EmaUtils), new UsbrSessionRepository(), amtHelper, null, null, null);
            string endpointIdHex = endpointDTO.EndpointId;

            // Format is checked first so that HexToByteArray and the existence lookup only ever
            // see an ID that passed validation.
            if (!this.EmaUtils.IsValidEndpointId(endpointIdHex))
            {
                WebApiLogger.GetNLogger(callerInfo.userId).Debug(endpointIdHex + " is not a valid Endpoint ID.");
                return EndpointOpStatus.InvalidEndpointId;
            }

            var endpointIdBytes = this.EmaUtils.HexToByteArray(endpointIdHex);
            MeshIdentityUser meshIdentityUser = IdentityWebTools.GetUser(callerInfo.userId);

            if (!await repository.Exists(endpointIdBytes))
            {
                WebApiLogger.GetNLogger(callerInfo.userId).Debug("Endpoint record with ID " + endpointIdHex + " not found.");
                return EndpointOpStatus.NotFound;
            }

            // Passes when AccessRights.HasAnyAccess accepts the requested rights against the
            // caller's rights on this endpoint, as computed by WebTools.GetEndpointRights.
            if (!AccessRights.HasAnyAccess(targetAccessRights, WebTools.GetEndpointRights(endpointIdBytes, meshIdentityUser)))
            {
                WebApiLogger.GetNLogger(callerInfo.userId).Debug("Caller " + callerInfo.userName + " does not have access to execute operation for endpoint with ID: " + endpointIdHex + ".");
                return EndpointOpStatus.UserWithoutAccess;
            }

            WebApiLogger.GetNLogger(callerInfo.userId).Debug("Caller " + callerInfo.userName + " has access to execute operation for endpoint with ID: " + endpointIdHex + ".");
            return EndpointOpStatus.Accessible;
        }



        /// <summary>
        /// Endpoints are classified in input order. The result always holds all four keys, even
        /// when a list is empty: Accepted for accessible endpoints, then Forbidden, NotFound and
        /// BadRequest.
        /// </summary>
        public async Task<Dictionary<HttpStatusCode, IEnumerable<EndpointIdDTO>>> FilterOutInaccessibleAndNotFoundEndpoints(CallerUserInfo callerInfo, IEnumerable<EndpointIdDTO> endpointIdList, AccessRights targetAccessRights)
        {
            var filteredEndpoints = new Dictionary<HttpStatusCode, IEnumerable<EndpointIdDTO>>();

            List<EndpointIdDTO> accessibleEndpoints = new List<EndpointIdDTO>();
            List<EndpointIdDTO> forbiddenEndpoints = new List<EndpointIdDTO>();
            List<EndpointIdDTO> notFoundEndpoints = new List<EndpointIdDTO>();
            List<EndpointIdDTO> badRequestEndpoints = new List<EndpointIdDTO>();
            HashSet<string> dedupEndpoints = new HashSet<string>();

            foreach (EndpointIdDTO endpointDTO in endpointIdList)
            {
                // Only the first occurrence of an ID is checked and decides its bucket. The match
                // is the default case-sensitive string comparison, so "0a" and "0A" are checked
                // separately.
                if(dedupEndpoints.Contains(endpointDTO.EndpointId))
                {
                    continue;
                }
                
                // Each check is awaited before the next one starts, so endpoints are processed one
                // at a time.
                switch (await GetAndLogEndpointStatus(callerInfo, endpointDTO, targetAccessRights))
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

                // The ID is recorded after classification, so it enters the set whatever its
                // status.
                dedupEndpoints.Add(endpointDTO.EndpointId);
            }

            filteredEndpoints.Add(HttpStatusCode.Accepted, accessibleEndpoints);
            filteredEndpoints.Add(HttpStatusCode.Forbidden, forbiddenEndpoints);
            filteredEndpoints.Add(HttpStatusCode.NotFound, notFoundEndpoints);
            filteredEndpoints.Add(HttpStatusCode.BadRequest, badRequestEndpoints);

            return filteredEndpoints;
        }

        /// <summary>
        /// This is a synchronous, rights-only check. It neither validates the ID nor confirms that
        /// the record exists, and it logs nothing.
        /// </summary>
        public bool DoesUserHaveRightsOnEndpoint(CallerUserInfo callerInfo, byte[] endpointIdBytes, AccessRights targetAccessRights)
        {
            MeshIdentityUser meshIdentityUser = IdentityWebTools.GetUser(callerInfo.userId);
            return AccessRights.HasAnyAccess(targetAccessRights, WebTools.GetEndpointRights(endpointIdBytes, meshIdentityUser));
        }
    }
}
