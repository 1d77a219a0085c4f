/*
 * Issues an ajax cookie to the authenticated caller, attaches it to the caller's tracked access
 * token and records the issuance in the audit log. The single GET action resolves the caller's
 * identity and HTTP details, asks the cookie repository for a cookie keyed by the caller's user
 * id, and loads the token tracked for the current HttpContext. It then copies the cookie onto that
 * token, saves the token and writes an audit entry. A missing token or any exception inside the
 * try block ends in a 500 response after an error log.
 */
using MeshServersCommon.code.Logging;
using MeshServersCommon.code.DB;
using static MeshServersCommon.MeshDatabase;
using MeshServersCommon.UserRoleSystem.Repositories;
using static MeshServersCommon.code.Globals;
using MeshWebCore.WebApi.Helpers;
using MeshWebCore.WebApi.Filters;
using MeshWebCore.WebApi.Models;
using MeshWebCore.WebApi.Models.Repositories;
using System;
using System.Data.Entity.Infrastructure;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using System.Web;
using System.Web.Http;
using System.Web.Http.Description;
using MeshWebCore.WebApi.Loggers;
using static MeshWebCore.WebApi.Controllers.UsersController;
using static MeshServersCommon.UserRoleSystem.Repositories.RolesRepository;
using System.Net.Http;

namespace MeshWebCore.WebApi.Controllers
{
    [RouteMultiPrefix("api/v14/ajaxCookies")]
    [RouteMultiPrefix("api/latest/ajaxCookies")]
    public class AjaxCookiesController : ApiController
    {
        /// <summary>
        /// Set only by the injecting constructor; the parameterless constructor leaves all four
        /// fields null, so the action would fail if that constructor were used.
        /// </summary>
        private readonly IAjaxCookiesRepository ajaxCookieRepository;
		private readonly IAccessTokenRepository accessTokenRepository;
		private readonly ICallerInfoHelper callerInfoHelper;
		private readonly IEmaAuditLogger emaAuditLogger;

		// following attributes are for logging
		DateTime execTimeStart;

		//constructor
		public AjaxCookiesController(IAjaxCookiesRepository ajaxCookieRepository
            , IAccessTokenRepository accessTokenRepository
            , ICallerInfoHelper callerInfoHelper
            , IEmaAuditLogger emaAuditLogger)
        {
            this.ajaxCookieRepository = ajaxCookieRepository;
			this.accessTokenRepository = accessTokenRepository;
			this.callerInfoHelper = callerInfoHelper;
			this.emaAuditLogger = emaAuditLogger;
		}

        // OData need a no parameter constructor in order to build, we have to add this constructor (but not used). 
        public AjaxCookiesController() { }

        // GET: api/AjaxCookies
        [Route("")]
        [HttpGet]
        [ResponseType(typeof(AjaxCookie))]
        [BuiltInRoleAuthorizationFilter(RoleEnum.GlobalAdministrator, RoleEnum.TenantAdministrator, RoleEnum.AccountManager, 
            RoleEnum.EndpointGroupsCreator, RoleEnum.EndpointGroupsUser)]
        [ScopeAuthorizationFilter(CC_ScopeEnum.TenantManager, CC_ScopeEnum.EndpointManager)]
        public async Task<IHttpActionResult> GetAjaxCookie()
        {
            // Instance field rather than a local, captured before any lookup so the audit entry's
            // start and end times span the whole request handling.
            execTimeStart = DateTime.UtcNow;
            // These three calls sit outside the try block, so an exception from them is not caught
            // or logged by the catch below.
            CallerUserInfo callerUserInfo = this.callerInfoHelper.GetCallerUserInfo(base.RequestContext.Principal.Identity);
            Guid callerUserId = callerUserInfo.userId;
            HttpCallerInfo callerInfo = this.emaAuditLogger.GetHttpCallerInfo(Request);
			
            AjaxCookie ajaxCookie;
            try
            {
                // create an ajax cookie
                ajaxCookie = ajaxCookieRepository.GetAjaxCookie(callerUserId);
                // now write the ajax cookiet into access token table so the cookie can be verified on real API call
                JWToken userAccessToken = this.accessTokenRepository.GetUserTokenByContext(HttpContext.Current);
                // Without a tracked token there is nowhere to store the cookie, so the request
                // fails before anything is saved.
                if (userAccessToken is null)
                {
                    WebApiLogger.GetNLogger(callerUserId).Error($"Cannot get the tracked token object for user {callerUserInfo.userName}.");
                    return InternalServerError();
                }

                // The cookie must be assigned before SaveUserToken, otherwise the saved token
                // would not hold the issued cookie.
                userAccessToken.cookie = ajaxCookie.cookie;
                this.accessTokenRepository.SaveUserToken(userAccessToken);

				// write audit log for user get an ajax cookie
				await this.emaAuditLogger.LogAuditAsync(new EmaAuditLogEntry
				{
					Source = LogEventSource.WebApi,
					Action = LogEventAction.CreateAjaxCookie,
					TenantId = callerUserInfo.tenantId is null ? (Guid?)null : callerUserInfo.tenantId,
					Uri = callerInfo.Uri,
					ResourceType = LogResourceType.AJAXCOOKIE,
					CallerId = callerUserInfo.userId,
					CallerName = callerUserInfo.userName,
					CallerIpAddress = callerInfo.CallerIPAddress,
					CallerUserAgent = callerInfo.CallerUserAgent,
					Event = "Ajax Cookie issued",
					ExecutionStartTimeUtc = execTimeStart,
					ExecutionEndTimeUtc = DateTime.UtcNow
				});
			}
            catch (Exception e)
            {
                // Any failure, including one from the audit call after the token was already
                // saved, ends here with the caller's id attached to the log.
                WebApiLogger.GetNLogger(callerUserId).Error(e, "Unexpected failure generating the Ajax Cookie from repository.");
                return InternalServerError();
            }

            // Returns the cookie object as the body of a 200 response.
            return Ok(ajaxCookie);
        }

    }
}
