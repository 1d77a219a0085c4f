/*
 * Decides, for each endpoint ID, whether a calling user may run an operation, and sorts batches of
 * IDs by outcome. GetAndLogEndpointStatus checks an ID in a fixed order: its format, then whether
 * the endpoint record exists, then the user's rights against a target mask. It logs a debug line
 * and returns at the first failure. FilterOutInaccessibleAndNotFoundEndpoints runs that check once
 * per distinct ID and groups the DTOs under HTTP status codes, while DoesUserHaveRightsOnEndpoint
 * applies only the rights test to an ID already in byte form.
 */
using MeshServersCommon.code;
using MeshServersCommon.code.DB.Repositories;
using MeshWebCore.Identity;
using MeshWebCore.Identity.Models;
using MeshWebCore.WebApi.Frameworks.AmtApiStack;
using static MeshWebCore.WebApi.Frameworks.AmtApiStack.DataModels.Endpoint;
using MeshWebCore.WebApi.Helpers;
using MeshWebCore.WebApi.Loggers;
using MeshWebCore.WebApi.UserRoleWrappers;
using MeshWebCore.WebApi.V12.Models;
using MeshWebCore.WebApi.V12.Models.Repositories;
using System.Collections.Generic;
using System.Net;
using System.Threading.Tasks;
using IEndpointRepository = MeshWebCore.WebApi.V12.Models.Repositories.IEndpointRepository;
using EndpointRepository = MeshWebCore.WebApi.V12.Models.Repositories.EndpointRepository;

namespace MeshWebCore.WebApi.V12.PermissionsValidators
{
    public class EndpointOperationsPermissionsValidator : IEndpointOperationsPermissionsValidator
    {
        /// <summary>
        /// Used for ID validation and hex conversion, and also passed to the USBR session
        /// repository built in each status check.
        /// </summary>
        private IEmaUtils EmaUtils;

        public EndpointOperationsPermissionsValidator()
        {
            this.EmaUtils = new EmaUtils();
        }

        /// <summary>
        /// Builds a fresh AMT helper and endpoint repository on every call, so nothing carries over
        /// between endpoints. Because the checks run in order, a malformed ID gives
        /// InvalidEndpointId, and an ID missing from the store gives NotFound before any rights are
        /// read.
        /// </summary>
        public async Task<EndpointOpStatus> GetAndLogEndpointStatus(CallerUserInfo callerInfo, EndpointIdDTO endpointDTO, AccessRights targetAccessRights)
        {
            // Build AMT Web API Helper
            IAmtHelper amtHelper = new AmtHelper(new UserManagerWrapper(), new MeshServersCommon.code.DB.Repositories.EndpointRepository());

            // Build Endpoint DAL Helper
            IEndpointRepository endpointRepository = new EndpointRepository(new UsbrSessionWebApiRepository(this.EmaUtils), new UsbrSessionRepository(), amtHelper, null);

            string endpointIdHex = endpointDTO.EndpointId;

            // Runs before the byte conversion below, so only IDs accepted here are converted.
            if (!this.EmaUtils.IsValidEndpointId(endpointIdHex))
            {
                WebApiLogger.GetNLogger(callerInfo.userId).Debug(endpointIdHex + " is not a valid Endpoint ID.");
                return EndpointOpStatus.InvalidEndpointId;
            }
                
            byte[] endpointIdBytes = this.EmaUtils.HexToByteArray(endpointIdHex);

            // Get the IdentityUser
            MeshIdentityUser meshIdentityUser = IdentityWebTools.GetUser(callerInfo.userId);

            // Look for endpoint record
            if (!await endpointRepository.Exists(endpointIdBytes))
            {
                WebApiLogger.GetNLogger(callerInfo.userId).Debug("Endpoint record with ID " + endpointIdHex + " not found.");
                return EndpointOpStatus.NotFound;
            }

            // Verify user permission on Endpoint
            if (!AccessRights.HasAnyAccess(targetAccessRights, WebTools.GetEndpointRights(endpointIdBytes, meshIdentityUser)))
            {
                // Reached when HasAnyAccess finds no shared bit between the target mask and the
                // user's rights on this endpoint.
                WebApiLogger.GetNLogger(callerInfo.userId).Debug("Caller " + callerInfo.userName + " does not have access to execute " +
                                                                     "operation for endpoint with ID: " + endpointIdHex + ".");
                return EndpointOpStatus.UserWithoutAccess;
            }

            // Caller has endpoint access
            WebApiLogger.GetNLogger(callerInfo.userId).Debug("Caller " + callerInfo.userName + " has access to execute operation for endpoint with ID: " + endpointIdHex + ".");
            return EndpointOpStatus.Accessible;
        }

        /// <summary>
        /// Takes a List of DTOs and returns a Dictionary where keys are HTTP error codes and the values are the 
        /// filtered Dtos that match those error codes.
        /// </summary>
        /// <param name="callerInfo">Calling user information.</param>
        /// <param name="endpointIdList">List of DTOs to process.</param>
        /// <param name="targetAccessRights">Mask of Endpoint rights applicable to the API.</param>
        public async Task<Dictionary<HttpStatusCode, IEnumerable<EndpointIdDTO>>> FilterOutInaccessibleAndNotFoundEndpoints(CallerUserInfo callerInfo, IEnumerable<EndpointIdDTO> endpointIdList, AccessRights targetAccessRights)
        {
            // Every result carries all four status keys, each mapped to a list that may be empty,
            // so callers can index any of them directly.
            Dictionary<HttpStatusCode, IEnumerable<EndpointIdDTO>> filteredEndpoints = new Dictionary<HttpStatusCode, IEnumerable<EndpointIdDTO>>();
            List<EndpointIdDTO> accessibleEndpoints = new List<EndpointIdDTO>();
            List<EndpointIdDTO> forbiddenEndpoints = new List<EndpointIdDTO>();
            List<EndpointIdDTO> notFoundEndpoints = new List<EndpointIdDTO>();
            List<EndpointIdDTO> badRequestEndpoints = new List<EndpointIdDTO>();

            // Tracks IDs already seen, so each distinct ID is checked and listed once. The default
            // comparer is case-sensitive, so differently cased forms of one ID count as distinct.
            HashSet<string> dedupEndpoints = new HashSet<string>();
            foreach (EndpointIdDTO endpointDTO in endpointIdList)
            {
                // Example: for input A, B, A, where A is accessible and B is absent from the
                // store, A and B are checked once each. The result is Accepted [A] and NotFound
                // [B], with Forbidden and BadRequest empty.
                if (!dedupEndpoints.Contains(endpointDTO.EndpointId))
                {
                    // Check whether endpoint exists and caller has access
                    EndpointOpStatus endpointStatus = await GetAndLogEndpointStatus(callerInfo, endpointDTO, targetAccessRights);

                    // A status outside these four cases is placed in no list.
                    switch (endpointStatus)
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
                }
                // Adding an ID already present leaves the set unchanged.
                dedupEndpoints.Add(endpointDTO.EndpointId);
            }

            // Accessible endpoints are reported under Accepted.
            filteredEndpoints.Add(HttpStatusCode.Accepted, accessibleEndpoints);
            filteredEndpoints.Add(HttpStatusCode.Forbidden, forbiddenEndpoints);
            filteredEndpoints.Add(HttpStatusCode.NotFound, notFoundEndpoints);
            filteredEndpoints.Add(HttpStatusCode.BadRequest, badRequestEndpoints);

            return filteredEndpoints;
        }

        /// <summary>
        /// Applies only the rights test and skips the ID format and existence checks, so the caller
        /// supplies bytes that were already converted.
        /// </summary>
        public bool DoesUserHaveRightsOnEndpoint(CallerUserInfo callerInfo, byte[] endpointIdBytes, AccessRights targetAccessRights)
        {
            MeshIdentityUser meshIdentityUser = IdentityWebTools.GetUser(callerInfo.userId);
            return AccessRights.HasAnyAccess(targetAccessRights, WebTools.GetEndpointRights(endpointIdBytes, meshIdentityUser));
        }
    }
}
