/*
 * Exposes one GET that returns the data of a named WS-Man class read from a managed endpoint, for
 * callers that pass the role and scope filters. The endpoint id and class name are validated
 * first, then the caller is resolved from the request principal. The repository call returns a
 * status plus rows of key/value pairs, and the status is turned into an HTTP result. WS-Man
 * failures map to 409, and any other exception maps to a bare 500.
 */
using MeshWebCore.WebApi.Filters;
using static MeshWebCore.WebApi.Frameworks.AmtApiStack.DataModels.Endpoint;
using MeshWebCore.WebApi.Helpers;
using MeshWebCore.WebApi.Models.Repositories;
using Intel.Manageability.WSManagement;
using MeshInterface;
using MeshServersCommon;
using MeshServersCommon.code;
using static MeshServersCommon.code.Globals;
using MeshServersCommon.UserRoleSystem.Repositories;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using System.Web.Http;
using System.Web.Http.Description;
using System;

namespace MeshWebCore.WebApi.Controllers
{
    [RouteMultiPrefix("api/v14/endpoints")]
    [RouteMultiPrefix("api/latest/endpoints")]
    public class WsManBrowserController : ApiController
    {
        private readonly IWsManBrowserRepository wsManBrowserRepository;
        private readonly ICallerInfoHelper callerInfoHelper;
        private readonly IEmaUtils emaUtils;

        /// <summary>
        /// All three dependencies come from the constructor and there are no defaults, so the
        /// controller relies on whatever builds it supplying them.
        /// </summary>
        public WsManBrowserController(IWsManBrowserRepository wsManBrowserRepository, 
                                      ICallerInfoHelper callerInfoHelper, 
                                      IEmaUtils emaUtils)
        {
            this.wsManBrowserRepository = wsManBrowserRepository;
            this.callerInfoHelper = callerInfoHelper;
            this.emaUtils = emaUtils;
        }

        [Route("{endpointId}/wsmanBrowser/{wsmanClass}")]
        [HttpGet]
        [ResponseType(typeof(List<List<KeyValuePair<string, string>>>))]
        [BuiltInRoleAuthorizationFilter(RolesRepository.RoleEnum.TenantAdministrator)]
        [ScopeAuthorizationFilter(MeshServersCommon.code.Globals.CC_ScopeEnum.EndpointManager)]
        public async Task<IHttpActionResult> GetWsmanClassData(string endpointId, string wsmanClass)
        {
            try
            {
                // A malformed endpoint id is rejected with a 400 before any lookup or caller
                // resolution takes place.
                if (!emaUtils.IsValidEndpointId(endpointId))
                {
                    return BadRequest(ExtendedError.Create(ErrorCode.ENDPOINTID_PARAMETER_INVALID_400).ToString());
                }

                // Enum.IsDefined with a string matches member names exactly and case-sensitively.
                // A numeric string such as "3" is not a name, so it gets a 404, although
                // Enum.Parse alone would accept it. This check guarantees the Parse below only
                // ever sees a valid name.
                if (!System.Enum.IsDefined(typeof(WsManClass), wsmanClass))
                    return NotFound();

                CallerUserInfo callerUserInfo = callerInfoHelper.GetCallerUserInfo(RequestContext.Principal.Identity);

                WsManClass wsmanClassEnumValue = (WsManClass)System.Enum.Parse(typeof(WsManClass), wsmanClass);

                var (statusCode, listKeyValuePairs) =
                    await wsManBrowserRepository.GetWsManClassData(endpointId, callerUserInfo, wsmanClassEnumValue).ConfigureAwait(false);

                return GetHttpActionResultForStatus(statusCode, listKeyValuePairs);
            }
            catch (WSManException ex)
            {
                // A WSManException is reported as a 409 that carries the exception's message text
                // to the caller.
                return ResponseMessage(Request.CreateErrorResponse(HttpStatusCode.Conflict, ex.Message));
            }
            catch
            {
                // Any other exception becomes a 500 with no detail in the body.
                return InternalServerError();
            }
        }

        /// <summary>
        /// Maps each repository status to an HTTP result: Success gives 200 with the rows, four
        /// statuses give 400 with their error codes, two give 409, one gives 403, NotFound gives
        /// 404, and anything else gives 500.
        /// </summary>
        private IHttpActionResult GetHttpActionResultForStatus(EndpointOpStatus statusCode,
            List<List<KeyValuePair<string, string>>> listKeyValuePairs)
        {
            using (var message = new HttpRequestMessage())
            {
                switch (statusCode)
                {
                    case EndpointOpStatus.Success:
                        return Ok(listKeyValuePairs);
                    case EndpointOpStatus.AmtNotPresent:
                        return BadRequest( ExtendedError.Create(ErrorCode.AMT_NOT_SUPPORTED_400).ToString());
                    case EndpointOpStatus.BadProvisioningState:
                        return BadRequest(ExtendedError.Create(ErrorCode.BAD_PROVISIONING_STATE_400).ToString());
                    case EndpointOpStatus.NotRoutable:
                        return BadRequest(ExtendedError.Create(ErrorCode.ENDPOINT_NOT_ROUTABLE_400).ToString());
                    case EndpointOpStatus.FwNotReady:
                        // ApiController's Conflict() cannot carry a body, so CreateErrorResponse
                        // is used to attach the error code text to the 409.
                        return ResponseMessage(Request.CreateErrorResponse(HttpStatusCode.Conflict, ExtendedError.Create(ErrorCode.FW_NOT_READY_409).ToString()));
                    case EndpointOpStatus.RealmConflict:
                        return ResponseMessage(Request.CreateErrorResponse(HttpStatusCode.Conflict, ExtendedError.Create(ErrorCode.REALM_CONFLICT_409).ToString()));
                    case EndpointOpStatus.UserWithoutAccess:
                        // A caller who passes the role and scope filters but lacks access to this
                        // endpoint gets a 403 with an error code.
                        return ResponseMessage(Request.CreateErrorResponse(HttpStatusCode.Forbidden, ExtendedError.Create(ErrorCode.OP_USER_FORBIDDEN_403).ToString()));
                    case EndpointOpStatus.NotFound:
                        return NotFound();
                    case EndpointOpStatus.InvalidEndpointId:
                        // The repository can also reject the endpoint id, and this yields the same
                        // 400 as the check made up front.
                        return BadRequest(ExtendedError.Create(ErrorCode.ENDPOINTID_PARAMETER_INVALID_400).ToString());
                    default:
                        // A status with no case of its own falls through to a 500.
                        return InternalServerError();
                }
            }
        }
    }
}
