/*
 * Issues an AJAX cookie and binds it to the caller's tracked access token, so the cookie is stored
 * as a pair with that token. The single action records its start time and resolves the caller and
 * HTTP request details. It then fetches a cookie for the user id and writes its value into the
 * token found from the current HTTP context. Finally it saves the token and writes an audit entry.
 * A missing token or any exception gives 500; otherwise the cookie object is returned with 200.
 */
using MeshServersCommon.code;
using MeshServersCommon.code.DB;
using static MeshServersCommon.code.Globals;
using MeshServersCommon.code.Logging;
using static MeshServersCommon.MeshDatabase;
using MeshServersCommon.UserRoleSystem.Repositories;
using MeshWebCore.WebApi.Frameworks.AmtApiStack;
using MeshWebCore.WebApi.Filters;
using MeshWebCore.WebApi.Helpers;
using MeshWebCore.WebApi.Loggers;
using MeshWebCore.WebApi.V12.Models.Repositories;
using MeshWebCore.WebApi.V12.Models;
using MeshWebCore.WebApi.V12.Models.Repositories;
using System;
using System.Web;
using System.Web.Http;
using System.Web.Http.Description;
using System.Security.Principal;
using System.Net.Http;
using System.Threading.Tasks;
using System.Net.Http.Formatting;
using System.Security.Cryptography;
using Newtonsoft.Json;

namespace MeshWebCore.WebApi.V12.Controllers
{
    [RouteMultiPrefix("api/v12/ajaxCookies")]
    public class AjaxCookiesV12Controller : ApiController
    {
        private readonly IAjaxCookiesRepository ajaxCookieRepository;
        private readonly IAccessTokenRepository accessTokenRepository;
        private readonly ICallerInfoHelper callerInfoHelper;
        private readonly IEmaAuditLogger emaAuditLogger;
        /// <summary>
        /// Holds the start time of the current GetAjaxCookie call and is reported as the audit
        /// entry's execution start.
        /// </summary>
        private DateTime execTimeStart;

        public AjaxCookiesV12Controller(IAjaxCookiesRepository ajaxCookieRepository, IAccessTokenRepository accessTokenRepository, ICallerInfoHelper callerInfoHelper, IEmaAuditLogger emaAuditLogger)
        {
            this.ajaxCookieRepository = ajaxCookieRepository;
            this.accessTokenRepository = accessTokenRepository;
            this.callerInfoHelper = callerInfoHelper;
            this.emaAuditLogger = emaAuditLogger;
        }

        /// <summary>
        /// Sets no dependencies; GetAjaxCookie uses all four injected fields, so it only works on
        /// an instance built through the other constructor.
        /// </summary>
        public AjaxCookiesV12Controller()
        {
        }

        /// <summary>
        /// Retrieves an AJAX anti-CSRF cookie.
        /// If operations are performed on member objects of EMA (Endpoints, Devices, EmaPolicies,...), remote attackers can exploit an AJAX Cross-Site Request Forgery (CSRF) vulnerability to cause unspecified operations to be performed.
        /// </summary>
        /// <response code="200">Type: <see cref="AjaxCookie"/></response>
        [Route("")]
        [HttpGet]
        [ResponseType(typeof(AjaxCookie))]
        [BuiltInRoleAuthorizationFilter(RolesRepository.RoleEnum.GlobalAdministrator, RolesRepository.RoleEnum.TenantAdministrator, RolesRepository.RoleEnum.AccountManager, RolesRepository.RoleEnum.EndpointGroupsCreator, RolesRepository.RoleEnum.EndpointGroupsUser)]
        [ScopeAuthorizationFilter(CC_ScopeEnum.TenantManager, CC_ScopeEnum.EndpointManager)]
        [Obsolete]
        public async Task<IHttpActionResult> GetAjaxCookie()
        {
            execTimeStart = DateTime.UtcNow;

            System.Security.Principal.IIdentity callerIdentity = base.RequestContext.Principal.Identity;
            CallerUserInfo callerInfo = this.callerInfoHelper.GetCallerUserInfo(callerIdentity);
            Guid callerUserId = callerInfo.userId;
            HttpCallerInfo httpCallerInfo = emaAuditLogger.GetHttpCallerInfo(base.Request);

            AjaxCookie fetchedAjaxCookie;

            try
            {
                // The cookie is fetched before the token lookup; if no token is found afterwards,
                // this cookie is dropped and never reaches the caller.
                fetchedAjaxCookie = this.ajaxCookieRepository.GetAjaxCookie(callerUserId);

                // Pair the generated AJAX cookie with the token for the sake of validation
                JWToken tempUserToken = accessTokenRepository.GetUserTokenByContext(HttpContext.Current);
                // With no tracked token there is nothing to pair the cookie with, so the call ends
                // with 500 instead of returning a cookie stored against no token.
                if (tempUserToken == null)
                {
                    WebApiLogger.GetNLogger(callerUserId).Error("Cannot get the tracked token object for user " + callerInfo.userName + ".");
                    return InternalServerError();
                }
                // Overwrites any cookie previously stored on the token, so each call replaces the
                // pairing; the token is saved before the audit and the response.
                tempUserToken.cookie = fetchedAjaxCookie.cookie;
                accessTokenRepository.SaveUserToken(tempUserToken);

                // The audit write sits inside the try, so if it throws the caller gets 500 even
                // though the token was already saved with the new cookie.
                await emaAuditLogger.LogAuditAsync(new EmaAuditLogEntry()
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
            catch (Exception ex)
            {
                WebApiLogger.GetNLogger(callerUserId).Error(ex, "Unexpected failure generating the Ajax Cookie from repository.");
                return InternalServerError();
            }

            // Reached only when every step in the try succeeded; the cookie object returned is the
            // same one whose value was stored on the token.
            return Ok(fetchedAjaxCookie);
        }
    }
}
