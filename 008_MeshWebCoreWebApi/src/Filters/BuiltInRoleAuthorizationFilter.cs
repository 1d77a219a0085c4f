using System;
using System.Net;
using System.Net.Http;
using System.Web.Http;
using System.Web.Http.Controllers;
using System.Web.Http.Dependencies;

using Microsoft.AspNet.Identity;

using MeshServersCommon.code.Logging;
using static MeshServersCommon.MeshDatabase;
using MeshServersCommon.UserRoleSystem.Managers;
using MeshServersCommon.UserRoleSystem.Models;
using MeshServersCommon.UserRoleSystem.Repositories;

using MeshWebCore.WebApi.Helpers;

namespace MeshWebCore.WebApi.Filters
{
    /// <summary>
    /// Authentication Validation on roles
    /// </summary>
    public class BuiltInRoleAuthorizationFilter : AuthorizeAttribute
    {
        /// <summary>
        /// Roles checked through UserManager.IsUserInRole, passed as roles. They are set once in
        /// the constructor.
        /// </summary>
        public RolesRepository.RoleEnum[] RequiredRoles { get; private set; }

        public BuiltInRoleAuthorizationFilter(params RolesRepository.RoleEnum[] roles)
        {
            RequiredRoles = roles;
        }

        /// <summary>
        /// Validates user identity for Authorization
        /// This filter is used when global authorization is on to authenticate user credentials rather than allowing all users access.  It requires JWT token auth.
        /// </summary>
        /// <param name="actionContext"></param>
        /// <returns>void</returns>
        protected override bool IsAuthorized(HttpActionContext actionContext)
        {
            // The built-in AuthorizeAttribute check runs first. The role lookup is reached only
            // for a request it accepts.
            bool success = base.IsAuthorized(actionContext); //Check the user is valid through the built in authentication

            // If authentication fails
            if (!success)
            {
                return false;
            }


            // The authenticated user id is expected to be a Guid string; Guid.Parse is used
            // without a fallback here.
            return UserManager.IsUserInRole(
                Guid.Parse(actionContext.RequestContext.Principal.Identity.GetUserId()),
                null,
                RequiredRoles
                );
        }

        /// <summary>
        /// If an incorrectcombination of roles sets are defined this will produce a 401 unauthorized request.
        /// </summary>
        /// <param name="actionContext">The session context</param>
        protected override void HandleUnauthorizedRequest(HttpActionContext actionContext)
        {
            // The audit logger is resolved per request from the dependency resolver of the request
            // configuration.
            var auditLogger = actionContext?.RequestContext?.Configuration?.DependencyResolver.GetService(typeof(IEmaAuditLogger)) as IEmaAuditLogger;

            var httpCallerInfo = auditLogger.GetHttpCallerInfo(actionContext.Request);

            // An unauthenticated caller is logged and handed to the base handler, which sets a 401
            // response.
            if (!actionContext.RequestContext.Principal.Identity.IsAuthenticated)
            {
                auditLogger.LogAudit(new EmaAuditLogEntry()
                {
                    Source = LogEventSource.WebApi,
                    Action = LogEventAction.AccessDenied,
                    ResourceType = LogResourceType.BEARER_TOKEN,
                    Uri = actionContext.RequestContext.Url.Request.RequestUri.PathAndQuery,
                    CallerIpAddress = httpCallerInfo.CallerIPAddress,
                    CallerUserAgent = httpCallerInfo.CallerUserAgent,
                    Event = "Caller does not have a valid token"
                });
                base.HandleUnauthorizedRequest(actionContext); //normal handle for when the user auth isn't valid for the whole API
                return;
            }

            string userId = actionContext.RequestContext.Principal.Identity.GetUserId(); //Get the user ID, should be authenticated
            // The caller is loaded so the audit entry can carry the name. A null result means no
            // user exists for that id.
            User caller = UserManager.GetUserById(Guid.Parse(userId));

            if (caller == null)
            {
                auditLogger.LogAudit(new EmaAuditLogEntry()
                {
                    Source = LogEventSource.WebApi,
                    Action = LogEventAction.AccessDenied,
                    ResourceType = LogResourceType.BEARER_TOKEN,
                    Uri = actionContext.RequestContext.Url.Request.RequestUri.PathAndQuery,
                    CallerId = Guid.Parse(userId),
                    CallerIpAddress = httpCallerInfo.CallerIPAddress,
                    CallerUserAgent = httpCallerInfo.CallerUserAgent,
                    Event = "Error occured while getting caller by ID: user might be deleted"
                });
                // 401 rather than 403: the token names no known user, so there is no identity
                // whose roles could be judged.
                actionContext.Response = new HttpResponseMessage(HttpStatusCode.Unauthorized);
                return;
            }

            // The role check is repeated to decide whether this refusal is a 403. A known,
            // authenticated user without the required roles is refused here.
            if (!UserManager.IsUserInRole(
                Guid.Parse(userId),
                null,
                RequiredRoles
                ))
            {
                // If the user is not valid for the roles in the role filter they are not authorizd for this REST API action
                auditLogger.LogAudit(new EmaAuditLogEntry()
                {
                    Source = LogEventSource.WebApi,
                    Action = LogEventAction.AccessDenied,
                    ResourceType = LogResourceType.BEARER_TOKEN,
                    Uri = actionContext.RequestContext.Url.Request.RequestUri.PathAndQuery,
                    CallerId = Guid.Parse(userId),
                    CallerName = caller.Name,
                    CallerIpAddress = httpCallerInfo.CallerIPAddress,
                    CallerUserAgent = httpCallerInfo.CallerUserAgent,
                    Event = "Caller is not authorized"
                });
                // 403 because the caller is known and authenticated but lacks the required roles.
                actionContext.Response = new HttpResponseMessage(HttpStatusCode.Forbidden);
            }
            else
            {
                actionContext.Response = new HttpResponseMessage(HttpStatusCode.Forbidden);
            }
        }//End HandleUnauthorizedRequest
    } //End BuiltInRoleAuthorisationFilter class
}
