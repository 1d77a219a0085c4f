/*
 * Serves one GET endpoint that returns the endpoint groups assigned to an AMT profile within the
 * caller's tenant. The caller is resolved from the request principal and must have a tenant. The
 * profile is then looked up by tenant and id before its groups are fetched. Repository failures
 * whose message contains "Unexpected exception" are logged and become 500. Other profile-lookup
 * failures become 404. Role and scope filter attributes gate access.
 */
using static MeshServersCommon.code.Globals;
using MeshServersCommon.UserRoleSystem.Repositories;
using MeshWebCore.WebApi.Filters;
using MeshWebCore.WebApi.Helpers;
using MeshWebCore.WebApi.V13.Models;
using MeshWebCore.WebApi.V13.Models.Repositories;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Security.Principal;
using System.Web.Http;
using System.Web.Http.Description;
using MeshWebCore.WebApi.Loggers;

namespace MeshWebCore.WebApi.V13.Controllers
{
    [RouteMultiPrefix("api/v13/amtProfileToEndpointGroupsAssignments")]
    public class AmtProfileToEndpointGroupsAssignmentsV13Controller : ApiController
    {
        /// <summary>
        /// Used for both the profile existence check and the group lookup.
        /// </summary>
        private readonly IAMTProfileRepository _amtProfileRepository;
        /// <summary>
        /// Turns the request identity into tenant, user id and user name.
        /// </summary>
        private readonly ICallerInfoHelper _callerInfoHelper;

        public AmtProfileToEndpointGroupsAssignmentsV13Controller(IAMTProfileRepository amtProfilesRepository, ICallerInfoHelper callerInfoHelper)
        {
            _amtProfileRepository = amtProfilesRepository;
            _callerInfoHelper = callerInfoHelper;
        }

        /// <summary>
        /// Get the Endpoint groups for the AMT Profile
        /// </summary>
        /// 
        /// <returns>
        /// Successful operations,
        /// List of Endpoint groups associated with the AmtProfile Id,
        /// Or error if validation fails or internal inconsistency
        /// </returns>
        /// 
        /// <response code="200">Successful operation</response>
        /// <response code="400">Bad Request</response>
        /// <response code="401">Unauthorized from this operation</response>
        /// <response code="403">Forbidden access to this operation</response>
        /// <response code="404">API resource does not exist</response>
        /// <response code="500">Internal server error</response>
        [Route("{amtProfileId?}")]
                [BuiltInRoleAuthorizationFilter(RolesRepository.RoleEnum.TenantAdministrator,
                                        RolesRepository.RoleEnum.EndpointGroupsCreator,
                                        RolesRepository.RoleEnum.EndpointGroupsUser)]
        [ScopeAuthorizationFilter(CC_ScopeEnum.TenantManager)]
        [ResponseType(typeof(AmtProfileToEndpointGroupsAssignments))]
        [HttpGet]
        public IHttpActionResult GetEndpointGroups(int amtProfileId)
        {
            // Rejects zero or negative ids with 400 before any repository call.
            if (amtProfileId <= 0)
            {
                return BadRequest(ExtendedError.Create(ErrorCode.AMTPROFILE_ID_INVALID_400).ToString());
            }

            AmtProfileToEndpointGroupsAssignments endpointGroups;
            string message;
            // Resolved before the try block so the catch can log with the caller's user id and
            // name; an exception thrown here is not caught by this method.
            CallerUserInfo callerInfo = _callerInfoHelper.GetCallerUserInfo(RequestContext.Principal.Identity);
            try
            {
                // A caller with no tenant gets 403, because both repository calls are scoped by
                // tenant id.
                if (callerInfo.tenantId == null)
                {
                    return StatusCode(HttpStatusCode.Forbidden);
                }

                MeshServersCommon.code.OperationResult result = _amtProfileRepository.GetAMTProfileById(
                    callerInfo.tenantId.Value, amtProfileId);
                // Failures are told apart by message text: an unexpected exception becomes 500,
                // and any other failure, such as the profile not existing in this tenant, becomes
                // 404.
                if (!result.Success && result.Message.Contains("Unexpected exception"))
                {
                    WebApiLogger.GetNLogger(callerInfo.userId).Error($"Error occured while getting the amt profile by Id{amtProfileId}:{result.Message}");
                    return InternalServerError();
                }
                else if (!result.Success)
                {
                    return NotFound();
                }

                // Passes the tenant and user id so the lookup stays within the caller's tenant;
                // the out message explains a null result.
                endpointGroups = _amtProfileRepository.GetMeshesByProfileIdAndTenantId(amtProfileId, callerInfo.tenantId.Value, callerInfo.userId, out message);

                // A null result whose message lacks the exception text is not treated as an error,
                // so the method returns 200 with a null body.
                if (endpointGroups == null && message.Contains("Unexpected exception"))
                {
                    WebApiLogger.GetNLogger(callerInfo.userId).Error($"Error occured while getting the endpoint groups associated to ProfileId{amtProfileId}:{message}");
                    return InternalServerError();
                }
            }
            catch (Exception ex)
            {
                WebApiLogger.GetNLogger(callerInfo.userId).Error(ex, $"Unexpected failure for user {callerInfo.userName} while getting EndpointGroups associated with the Amt Profile Id {amtProfileId}");
                return InternalServerError();
            }
            return Ok(endpointGroups);
        }


    }
}
