/*
 * Serves a read-only Web API endpoint that returns the endpoint groups assigned to one AMT profile
 * within the caller's tenant. The caller is resolved from the request identity first. Next, the
 * repository confirms that the profile exists for that tenant. Only then does it fetch the
 * profile's group assignments. Repository failures are sorted by their message text: one
 * containing "Unexpected exception" is logged and answered with 500, and any other profile lookup
 * failure becomes 404.
 */
using MeshServersCommon;
using MeshServersCommon.code;
using MeshServersCommon.UserRoleSystem.Repositories;
using MeshWebCore.WebApi.Filters;
using MeshWebCore.WebApi.Helpers;
using MeshWebCore.WebApi.Loggers;
using MeshWebCore.WebApi.Models;
using MeshWebCore.WebApi.Models.Repositories;
using System;
using System.Linq;
using System.Net;
using System.Web.Http;
using System.Web.Http.Description;

namespace MeshWebCore.WebApi.Controllers
{
    /// <summary>
    /// Both prefixes route to the same actions, so the versioned path and the "latest" path behave
    /// identically.
    /// </summary>
    [RouteMultiPrefix("api/v14/amtProfileToEndpointGroupsAssignments")]
    [RouteMultiPrefix("api/latest/amtProfileToEndpointGroupsAssignments")]
    public class AmtProfileToEndpointGroupsAssignmentsController : ApiController
    {
        private readonly IAMTProfileRepository _amtProfileRepository;
        private readonly ICallerInfoHelper _callerInfoHelper;

        public AmtProfileToEndpointGroupsAssignmentsController(IAMTProfileRepository amtProfilesRepository, ICallerInfoHelper callerInfoHelper)
        {
            _amtProfileRepository = amtProfilesRepository;
            _callerInfoHelper = callerInfoHelper;
        }

        /// <summary>
        /// Gets the EndpointGroups associated to AMT Profile Id.
        /// </summary>
        [Route("{amtProfileId?}")]
        [HttpGet]
        [BuiltInRoleAuthorizationFilter(RolesRepository.RoleEnum.TenantAdministrator, RolesRepository.RoleEnum.EndpointGroupsCreator, RolesRepository.RoleEnum.EndpointGroupsUser)]
        [ScopeAuthorizationFilter(MeshServersCommon.code.Globals.CC_ScopeEnum.TenantManager)]
        [ResponseType(typeof(AmtProfileToEndpointGroupsAssignments))]
        public IHttpActionResult GetEndpointGroups(int amtProfileId)
        {
            // Zero and negative ids are rejected with a 400 before any caller lookup or repository
            // access.
            if (amtProfileId <= 0)
            {
                return BadRequest(ExtendedError.Create(ErrorCode.AMTPROFILE_ID_INVALID_400).ToString());
            }

            AmtProfileToEndpointGroupsAssignments amtProfileToEndpointGroups;
            string errorMessage;
            // Resolved outside the try block so that the catch block can still log with the
            // caller's user id and name.
            var callerInfo = _callerInfoHelper.GetCallerUserInfo(RequestContext.Principal.Identity);

            try
            {
                // Every repository call below is scoped to a tenant, so a caller without a tenant
                // id is refused with 403.
                if (!callerInfo.tenantId.HasValue)
                {
                    return StatusCode(HttpStatusCode.Forbidden);
                }

                // Existence check. A failed result whose message lacks "Unexpected exception" is
                // treated as the profile not being found in this tenant.
                var operationResult = _amtProfileRepository.GetAMTProfileById(callerInfo.tenantId.Value, amtProfileId);
                if (!operationResult.Success)
                {
                    if (operationResult.Message.Contains("Unexpected exception"))
                    {
                        WebApiLogger.GetNLogger(callerInfo.userId).Error(string.Format("Error occured while getting the amt profile by Id{0}:{1}", amtProfileId, operationResult.Message));
                        return InternalServerError();
                    }
                    else
                    {
                        return NotFound();
                    }
                }

                amtProfileToEndpointGroups = _amtProfileRepository.GetMeshesByProfileIdAndTenantId(amtProfileId, callerInfo.tenantId.Value, callerInfo.userId, out errorMessage);

                if (amtProfileToEndpointGroups == null)
                {
                    if (errorMessage.Contains("Unexpected exception"))
                    {
                        WebApiLogger.GetNLogger(callerInfo.userId).Error(string.Format("Error occured while getting the endpoint groups associated to ProfileId{0}:{1}", amtProfileId, errorMessage));
                        return InternalServerError();
                    }
                }
            }
            catch (Exception ex)
            {
                // Any exception thrown by the repository calls is logged with the caller's name
                // and the profile id, then answered with a 500 response.
                WebApiLogger.GetNLogger(callerInfo.userId).Error(ex, string.Format("Unexpected failure for user {0} while getting EndpointGroups associated with the Amt Profile Id {1}", callerInfo.userName, amtProfileId));
                return InternalServerError();
            }
            return Ok(amtProfileToEndpointGroups);
        }
    }
}
