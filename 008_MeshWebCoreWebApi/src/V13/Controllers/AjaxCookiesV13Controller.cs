using static MeshServersCommon.code.Globals;
using MeshServersCommon.code.Logging;
using MeshServersCommon.UserRoleSystem.Repositories;
using MeshWebCore.WebApi.Filters;
using MeshWebCore.WebApi.Helpers;
using MeshWebCore.WebApi.Loggers;
using System;
using System.Threading.Tasks;
using System.Web;
using System.Web.Http;
using System.Web.Http.Description;
using MeshWebCore.WebApi.V13.Models;
using MeshWebCore.WebApi.V13.Models.Repositories;
using LogResourceType = MeshServersCommon.MeshDatabase.LogResourceType;
using LogEventSource = MeshServersCommon.MeshDatabase.LogEventSource;
using LogEventAction = MeshServersCommon.MeshDatabase.LogEventAction;

namespace MeshWebCore.WebApi.V13.Controllers
{
    /// <summary>
    /// Web API controller to generate WebSocket ajax cookies.
    /// </summary>
    [RouteMultiPrefix("api/v13/ajaxCookies")]
    public class AjaxCookiesV13Controller : ApiController
    {
        /// <summary>
        /// Ajax Cookie repository and access Token repository (needed to track token).
        /// </summary>
        readonly IAjaxCookiesRepository ajaxCookieRepository;
        /// <summary>
        /// The access token repository holds the caller's tracked token, which this controller
        /// links to the issued cookie.
        /// </summary>
        readonly IAccessTokenRepository accessTokenRepository;
        readonly ICallerInfoHelper callerInfoHelper;
        readonly IEmaAuditLogger emaAuditLogger;

        /// <summary>
        /// Time when the WebSocket Cookie Controller is executed.
        /// Used for calculating the controller execution time.
        /// </summary>
        DateTime execTimeStart;

        /// <summary>
        /// Constructor with dependency injection of ajax cookie repository and access token
        /// repository (needed to track token).
        /// </summary>
        public AjaxCookiesV13Controller(
            IAjaxCookiesRepository ajaxCookieRepository, 
            IAccessTokenRepository accessTokenRepository,
            ICallerInfoHelper callerInfoHelper,
            IEmaAuditLogger emaAuditLogger)
        {
            // Store the injections.
            this.ajaxCookieRepository = ajaxCookieRepository;
            this.accessTokenRepository = accessTokenRepository;
            this.callerInfoHelper = callerInfoHelper;
            this.emaAuditLogger = emaAuditLogger;
        }

        /// <summary>
        /// Parameterless constructor.
        /// </summary>
        public AjaxCookiesV13Controller()
        {
        }

        /// <summary>
        /// Async Get method to receive the web socket ajax cookie for the specified user.
        /// </summary>
        /// <returns>Ajax cookie.</returns>
        [HttpGet]
        [Route("")]
        [ResponseType(typeof(AjaxCookie))]
        [ScopeAuthorizationFilter(CC_ScopeEnum.TenantManager, CC_ScopeEnum.EndpointManager)]
        [BuiltInRoleAuthorizationFilter(
            RolesRepository.RoleEnum.GlobalAdministrator,
            RolesRepository.RoleEnum.TenantAdministrator,
            RolesRepository.RoleEnum.AccountManager,
            RolesRepository.RoleEnum.EndpointGroupsCreator,
            RolesRepository.RoleEnum.EndpointGroupsUser
            )]
        public async Task<IHttpActionResult> GetAjaxCookie()
        {
            // Save the controller start time.
            execTimeStart = DateTime.UtcNow;

            // Get the caller info.
            CallerUserInfo callerInfo = callerInfoHelper.GetCallerUserInfo(RequestContext.Principal.Identity);
            // Kept apart so the catch block can still log under the caller after the try block is
            // entered.
            Guid callerUserId = callerInfo.userId;

            // Prepare the EMA Audit Log object. But do not submit until we are sure we can get token repository object.
            HttpCallerInfo httpCallerInfo = emaAuditLogger.GetHttpCallerInfo(Request);

            // Declared outside the try block because the final Ok outside it returns this cookie.
            AjaxCookie fetchedAjaxCookie;
            try
            {
                // Get the ajax cookie from the repository.
                fetchedAjaxCookie = ajaxCookieRepository.GetAjaxCookie(callerUserId);

                // Retrieve the tracked token from HTTP request context.
                var trackedTokenFromContext = accessTokenRepository.GetUserTokenByContext(HttpContext.Current);

                // Without a tracked token the cookie cannot be linked to the caller's session. The
                // call then ends with a 500 and no audit entry, and the cookie already fetched is
                // not returned.
                if (trackedTokenFromContext == null)
                {
                    WebApiLogger.GetNLogger(callerUserId)
                                .Error("Cannot get the tracked token object for user " + callerInfo.userName + ".");
                    return InternalServerError();
                }

                // The cookie has to be set on the token before SaveUserToken, so the saved token
                // carries it.
                trackedTokenFromContext.cookie = fetchedAjaxCookie.cookie;

                // Save the token for cookie to the token timer.
                accessTokenRepository.SaveUserToken(trackedTokenFromContext);

                // Log the successful ajax cookie handling.
                await emaAuditLogger.LogAuditAsync(new EmaAuditLogEntry
                {
                    Source = LogEventSource.WebApi,
                    Action = LogEventAction.CreateAjaxCookie,
                    TenantId = callerInfo.tenantId,
                    Uri = httpCallerInfo.Uri,
                    ResourceType = LogResourceType.AJAXCOOKIE,
                    CallerId = callerInfo.userId,
                    CallerName = callerInfo.userName,
                    CallerIpAddress = httpCallerInfo.CallerIPAddress,
                    CallerUserAgent = httpCallerInfo.CallerUserAgent,
                    Event = "Ajax Cookie issued",
                    ExecutionStartTimeUtc = execTimeStart,
                    ExecutionEndTimeUtc = DateTime.UtcNow
                });
            }
            catch (Exception e)
            {
                // This also catches a failing audit write. In that case the token has already been
                // saved with the cookie, yet the caller still gets a 500 and no cookie.
                WebApiLogger.GetNLogger(callerUserId)
                            .Error(e, "Unexpected failure generating the Ajax Cookie from repository.");
                return InternalServerError();
            }

            // Return Ok/fetchedAjaxCookie if the caller is authorized and ajax cookie is sent.
            return Ok(fetchedAjaxCookie);
        }
    }
}
