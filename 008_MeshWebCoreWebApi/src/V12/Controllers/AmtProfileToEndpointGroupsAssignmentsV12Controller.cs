/*
 * Serves a GET endpoint that returns the endpoint group assignments of one AMT profile within the
 * caller's tenant. The action rejects a non-positive id, then resolves the caller and requires a
 * tenant. It confirms the profile exists in that tenant before fetching its assignments through
 * the same repository. Repository failures are split by message text: "Unexpected exception" gives
 * a 500, and any other profile lookup failure gives a 404.
 */
using System;
using System.Net;
using System.Web.Http;
using System.Web.Http.Description;
using MeshServersCommon.UserRoleSystem.Repositories;
using MeshWebCore.WebApi.Filters;
using MeshWebCore.WebApi.Helpers;
using MeshWebCore.WebApi.V12.Models.Repositories;
using MeshWebCore.WebApi.Loggers;
using MeshWebCore.WebApi.V12.Models;

namespace MeshWebCore.WebApi.V12.Controllers
{
    [RouteMultiPrefix("api/v12/amtProfileToEndpointGroupsAssignments")]
    public class AmtProfileToEndpointGroupsAssignmentsV12Controller : ApiController
    {
        /// <summary>
        /// One repository serves both steps: the profile existence check and the assignment query.
        /// </summary>
        private readonly IAMTProfileRepository _amtProfileRepository;
        private readonly ICallerInfoHelper _callerInfoHelper;

        public AmtProfileToEndpointGroupsAssignmentsV12Controller(IAMTProfileRepository amtProfilesRepository, ICallerInfoHelper callerInfoHelper)
        {
            _amtProfileRepository = amtProfilesRepository;
            _callerInfoHelper = callerInfoHelper;
        }

        /// <summary>
        /// Get EndpointGroups that are assigned to selected AMT profile of queried by user tenant
        /// </summary>
        /// <param name="amtProfileId">Mandatory id of the AMT profile whose EndpointGroups are returned</param>
        /// <returns>EndpointGroups data for EndpointGroup that are assigned to an AMT profile queried by user tenant</returns>
        [Obsolete]
        [Route("{amtProfileId?}")]
        [HttpGet]
        [BuiltInRoleAuthorizationFilter(RolesRepository.RoleEnum.TenantAdministrator,
                                        RolesRepository.RoleEnum.EndpointGroupsCreator,
                                        RolesRepository.RoleEnum.EndpointGroupsUser)]
        [ScopeAuthorizationFilter(MeshServersCommon.code.Globals.CC_ScopeEnum.TenantManager)]
        [ResponseType(typeof(AmtProfileToEndpointGroupsAssignments))]
        public IHttpActionResult GetEndpointGroups(int amtProfileId)
        {
            // Zero and negative ids are rejected here, before the caller is resolved or any
            // repository call is made.
            if (amtProfileId <= 0)
            {
                return BadRequest(ExtendedError.Create(ErrorCode.AMTPROFILE_ID_INVALID_400).ToString());
            }

            AmtProfileToEndpointGroupsAssignments endpointGroupsAssignment;
            string webApiError;
            // The caller is resolved outside the try block so the catch can log with the caller's
            // user id and name. A failure in this call is not handled by that catch.
            var caller = _callerInfoHelper.GetCallerUserInfo(RequestContext.Principal.Identity);

            try
            {
                // Both repository calls take the tenant id, so a caller with no tenant gets 403
                // rather than a lookup.
                if (!caller.tenantId.HasValue)
                {
                    return StatusCode(HttpStatusCode.Forbidden);
                }

                var getAmtProfileResult = _amtProfileRepository.GetAMTProfileById(caller.tenantId.Value, amtProfileId);

                // Only a failure whose message contains "Unexpected exception" is treated as a
                // server fault. Any other failure falls through to the 404 below.
                if (!getAmtProfileResult.Success && getAmtProfileResult.Message.Contains("Unexpected exception"))
                {
                    WebApiLogger.GetNLogger(caller.userId).Error($"Error occured while getting the amt profile by Id{amtProfileId}:{getAmtProfileResult.Message}");
                    return InternalServerError();
                }

                if (!getAmtProfileResult.Success)
                {
                    return NotFound();
                }
                
                // The profile id comes before the tenant id here, the reverse of
                // GetAMTProfileById.
                endpointGroupsAssignment = _amtProfileRepository.GetMeshesByProfileIdAndTenantId(amtProfileId, caller.tenantId.Value, caller.userId, out webApiError);

                // A null result whose error text lacks that phrase is not handled here, so it
                // reaches Ok with a null body.
                if (endpointGroupsAssignment == null && webApiError.Contains("Unexpected exception"))
                {
                    WebApiLogger.GetNLogger(caller.userId).Error($"Error occured while getting the endpoint groups associated to ProfileId{amtProfileId}:{webApiError}");
                    return InternalServerError();
                }
            }
            catch(Exception exception)
            {
                // Anything thrown inside the try is logged with the user name and profile id and
                // becomes a 500.
                WebApiLogger.GetNLogger(caller.userId)
                    .Error(exception, $"Unexpected failure for user {caller.userName} while getting EndpointGroups associated with the Amt Profile Id {amtProfileId}");

                return InternalServerError();
            }

            return Ok(endpointGroupsAssignment);
        }
    }
}
