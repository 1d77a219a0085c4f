/*
 * Handles a POST that sets which screen an endpoint's AMT KVM session shows by default. The action
 * checks the endpoint id, turns the screen id text into an AmtKvmScreenSelection with
 * ParseScreenIdString, and calls the KVM repository. It then passes the returned EndpointOpStatus
 * to ParseOpResult, which picks the HTTP result and writes an audit entry only on success. Bad
 * input returns 400 before the repository is reached, and repository exceptions are logged and
 * become a bare 500.
 */
using System;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using System.Web.Http;
using System.Web.Http.Description;
using MeshServersCommon.code;
using static MeshServersCommon.code.Globals;
using MeshServersCommon.code.Logging;
using MeshServersCommon.UserRoleSystem.Repositories;
using MeshWebCore.WebApi.Filters;
using MeshWebCore.WebApi.Frameworks.AmtApiStack.DataModels;
using static MeshWebCore.WebApi.Frameworks.AmtApiStack.DataModels.Endpoint;
using MeshWebCore.WebApi.Helpers;
using MeshWebCore.WebApi.Loggers;
using MeshWebCore.WebApi.Models.Repositories;

namespace MeshWebCore.WebApi.Controllers
{
    [RouteMultiPrefix("api/v14/endpointOOBOperations/Single/Kvm")]
    [RouteMultiPrefix("api/latest/endpointOOBOperations/Single/Kvm")]
    public class AmtKvmController : ApiController
    {
        private readonly IAmtKvmRepository _amtKvmRepository;
        private readonly ICallerInfoHelper _callerInfoHelper;
        private readonly IEmaAuditLogger _emaAuditLogger;
        private readonly IEmaUtils _emaUtils;
        /// <summary>
        /// Set in the constructor and used as the audit entry's start time, so the logged duration
        /// runs from when the controller was created, not from when the action began.
        /// </summary>
        private readonly DateTime _execStartTime;

        public AmtKvmController(ICallerInfoHelper callerInfoHelper, IEmaAuditLogger emaAuditLogger, IEmaUtils emaUtils, IAmtKvmRepository amtKvmRepository)
        {
            _callerInfoHelper = callerInfoHelper;
            _emaAuditLogger = emaAuditLogger;
            _emaUtils = emaUtils;
            _amtKvmRepository = amtKvmRepository;
            _execStartTime = DateTime.UtcNow;
        }

        [HttpPost]
        [BuiltInRoleAuthorizationFilter(RolesRepository.RoleEnum.TenantAdministrator, RolesRepository.RoleEnum.EndpointGroupsCreator, RolesRepository.RoleEnum.EndpointGroupsUser)]
        [ScopeAuthorizationFilter(CC_ScopeEnum.EndpointManager)]
        [Route("{endpointId?}/ChangeScreen/{screenId?}")]
        [ResponseType(typeof(void))]
        public async Task<IHttpActionResult> SetDefaultScreen(string endpointId, string screenId)
        {
            // The endpoint id is checked before the screen id, so a request where both are wrong
            // reports only the endpoint error.
            if (!_emaUtils.IsValidEndpointId(endpointId))
                return BadRequest(ExtendedError.Create(ErrorCode.ENDPOINTID_PARAMETER_INVALID_400).ToString());

            // Parse the screenId parameter into an enum value.
            // Any invalid values are treated as an invalid API usage.
            (bool, AmtKvmScreenSelection) screenSelectionTuple = ParseScreenIdString(screenId);
            // Item1 false means the text was not a defined screen value, so the placeholder in
            // Item2 is never used.
            if (!screenSelectionTuple.Item1)
                return BadRequest(ExtendedError.Create(ErrorCode.AMT_KVM_SCREEN_SELECTION_INVALID_400).ToString());

            // Don't bubble up exceptions through repository layers, just convert them to a generic error result for now.
            CallerUserInfo userInfo = _callerInfoHelper.GetCallerUserInfo(RequestContext.Principal.Identity);
            // userInfo is resolved before the try so the catch can log under its user id; an
            // exception while resolving it is not handled here.
            try
            {
                // The status returned here is the only input ParseOpResult uses to choose the
                // response.
                EndpointOpStatus setDefaultScreenResult = await _amtKvmRepository.SetDefaultScreen(userInfo, endpointId, screenSelectionTuple.Item2);
                return ParseOpResult(userInfo, endpointId, screenId, setDefaultScreenResult);
            }
            catch (Exception ex)
            {
                // The exception detail goes only to the log; the caller gets a 500 with no body.
                WebApiLogger.GetNLogger(userInfo.userId).Error(ex, "SetDefaultScreen failed.");
                return InternalServerError();
            }
        }

        /// <summary>
        /// The text must parse as an int and also be a defined member of the enum. "1" gives (true,
        /// that member) if 1 is defined; "abc", null or an undefined number such as "99" gives
        /// (false, …).
        /// </summary>
        private static (bool, AmtKvmScreenSelection) ParseScreenIdString(string screenId)
        {
            if (int.TryParse(screenId, out int intScreenId) && Enum.IsDefined(typeof(AmtKvmScreenSelection), intScreenId))
            {
                return (true, (AmtKvmScreenSelection)intScreenId);
            }
            // PrimaryScreen is only a filler for the failed case; callers must check Item1 first.
            return (false, AmtKvmScreenSelection.PrimaryScreen);
        }

        /// <summary>
        /// Maps each repository status to one HTTP result. Only Success writes an audit entry, and
        /// any status not listed falls to the default 500.
        /// </summary>
        private IHttpActionResult ParseOpResult(CallerUserInfo userInfo, string endpointId, string screenId, EndpointOpStatus endpointOpStatus)
        {
            switch (endpointOpStatus)
            {
                case EndpointOpStatus.Success:
                {
                    // Caller URI, IP and user agent are read from the current request only when
                    // there is something to audit.
                    HttpCallerInfo httpCallerInfo = _emaAuditLogger.GetHttpCallerInfo(Request);
                    _emaAuditLogger.LogAudit(new EmaAuditLogEntry
                    {
                        Source = MeshServersCommon.MeshDatabase.LogEventSource.WebApi,
                        Action = MeshServersCommon.MeshDatabase.LogEventAction.SetAmtKvmDefaultScreen,
                        TenantId = userInfo.tenantId,
                        Uri = httpCallerInfo.Uri,
                        ResourceId = endpointId,
                        ResourceName = MeshServersCommon.MeshDatabase.LogEventAction.SetAmtKvmDefaultScreen.ToString(),
                        ResourceType = MeshServersCommon.MeshDatabase.LogResourceType.ENDPOINT,
                        CallerId = userInfo.userId,
                        CallerName = userInfo.userName,
                        CallerIpAddress = httpCallerInfo.CallerIPAddress,
                        CallerUserAgent = httpCallerInfo.CallerUserAgent,
                        Event = "Set AMT KVM default screen with ID \"" + screenId + "\".",
                        ExecutionStartTimeUtc = _execStartTime,
                        ExecutionEndTimeUtc = DateTime.UtcNow
                    });
                    // Success returns 204 with no body; the audit entry is written before this
                    // return.
                    return StatusCode(HttpStatusCode.NoContent);
                }
                case EndpointOpStatus.AmtNotPresent:
                    return BadRequest(ExtendedError.Create(ErrorCode.AMT_NOT_SUPPORTED_400).ToString());

                case EndpointOpStatus.BadProvisioningState:
                    return BadRequest(ExtendedError.Create(ErrorCode.BAD_PROVISIONING_STATE_400).ToString());

                case EndpointOpStatus.NotRoutable:
                    return BadRequest(ExtendedError.Create(ErrorCode.ENDPOINT_NOT_ROUTABLE_400).ToString());

                case EndpointOpStatus.ServiceNotAllowed:
                    // ServiceNotAllowed and UserWithoutAccess both become 403 responses, each
                    // carrying its own extended error text so the caller can tell them apart.
                    return ResponseMessage(Request.CreateErrorResponse(HttpStatusCode.Forbidden, ExtendedError.Create(ErrorCode.SERVICE_OP_NOT_ALLOWED_403).ToString()));

                case EndpointOpStatus.UserWithoutAccess:
                    return ResponseMessage(Request.CreateErrorResponse(HttpStatusCode.Forbidden, ExtendedError.Create(ErrorCode.OP_USER_FORBIDDEN_403).ToString()));

                case EndpointOpStatus.NotFound:
                    // Unlike the other failures, NotFound returns an empty 404 with no extended
                    // error.
                    return NotFound();

                case EndpointOpStatus.InvalidEndpointId:
                    // Returns the same 400 code as the controller's own endpoint id check, so a
                    // caller cannot tell which layer rejected the id.
                    return BadRequest(ExtendedError.Create(ErrorCode.ENDPOINTID_PARAMETER_INVALID_400).ToString());

                default:
                    // Any status not matched above, including ones added to the enum later,
                    // becomes a 500.
                    return InternalServerError();
            }
        }
    }
}
