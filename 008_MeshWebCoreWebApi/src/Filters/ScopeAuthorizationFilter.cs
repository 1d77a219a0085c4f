using MeshServersCommon.code.Logging;
using static MeshServersCommon.MeshDatabase;

using MeshWebCore.WebApi.Models.Repositories;

using Microsoft.AspNet.Identity;

using System;
using System.Net;
using System.Net.Http;
using System.Web.Http;
using System.Web.Http.Controllers;
using System.Web.Http.Dependencies;

using static MeshServersCommon.code.Globals;

namespace MeshWebCore.WebApi.Filters
{
    /// <summary>
    /// Authentication Validation on client credentials scope 
    /// </summary>
    public class ScopeAuthorizationFilter : AuthorizeAttribute
    {
        /// <summary>
        /// Scopes a caller must hold for the decorated API. They are set once in the constructor
        /// and passed unchanged to ClientCredentialsRepository.UserHasScope.
        /// </summary>
        public CC_ScopeEnum[] AllowedScopes { get; private set; }
        /// <summary>
        /// The constructor to retrieve the allowed scopes
        /// </summary>
        /// <param name="scopes">scopes allowed for this api</param>
        public ScopeAuthorizationFilter(params CC_ScopeEnum[] scopes)
        {
            AllowedScopes = scopes;
        }

        /// <summary>
        /// Validates your scopes for Authorization
        /// This filter is used when global authorization is on to authenticate user credentials rather than allowing all users access.  It requires JWT token auth.
        /// </summary>
        /// <param name="actionContext"></param>
        /// <returns>void</returns>
        protected override bool IsAuthorized(HttpActionContext actionContext)
        {
            // The built-in AuthorizeAttribute check runs first. The scope lookup is reached only
            // for a request it accepts.
            bool success = base.IsAuthorized(actionContext); //Check the user is valid through the built in authentication

            // Any exception while checking counts as a refusal, so the request ends in
            // HandleUnauthorizedRequest instead of an error response.
            try
            {
                if (success == false)
                    return false;

                Guid callerId;
                string userId = actionContext.RequestContext.Principal.Identity.GetUserId(); //Get the user ID, should be authenticated
                // The user id claim must parse as a Guid. Any other value, including null, is
                // refused before the repository is asked.
                if (!Guid.TryParse(userId, out callerId))
                {
                    return false;
                }
                return ClientCredentialsRepository.UserHasScope(callerId, AllowedScopes);
            }
            catch
            {
                return false;   //Some problem occurred validating the user otherwise
            }
                
        }

        /// <summary>
        /// If an incorrect scoped set is defined this will produce a 403 unauthorized request.
        /// It also expected for requests to go through the standard JWT authentication at the start of a server session.
        /// </summary>
        /// <param name="actionContext">The session context</param>
        protected override void HandleUnauthorizedRequest(HttpActionContext actionContext)
        {
            var auditLogger = actionContext
                ?.RequestContext
                ?.Configuration
                ?.DependencyResolver
                .GetService(typeof(IEmaAuditLogger)) as IEmaAuditLogger;

            var httpCallerInfo = auditLogger.GetHttpCallerInfo(actionContext.Request);

            Guid callerId;
            string userGuid = actionContext.RequestContext.Principal.Identity.GetUserId();
            // The checks run in this order: an id that is not a Guid, then an unauthenticated
            // identity, then missing scopes. The first two fall back to the built-in 401 handling;
            // only the third produces 403.
            if (!Guid.TryParse(userGuid, out callerId))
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

                // The base AuthorizeAttribute handler sets a 401 Unauthorized response.
                base.HandleUnauthorizedRequest(actionContext); //normal handle for when the user auth isn't valid for the whole API
                return;
            }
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

            // The scope check is repeated here to decide between 403 and the earlier 401 cases.
            if (!ClientCredentialsRepository
                .UserHasScope(callerId, AllowedScopes))
            {
                // If the user is not valid for the scopes in the scope filter they are not authorizd for this server REST API
                string userId = actionContext.RequestContext.Principal.Identity.GetUserId(); //Get the user ID, should be authenticated
                // userId is the same claim already parsed into callerId above, so Guid.Parse
                // cannot fail at this point.
                auditLogger.LogAudit(new EmaAuditLogEntry()
                {
                    Source = LogEventSource.WebApi,
                    Action = LogEventAction.AccessDenied,
                    ResourceType = LogResourceType.BEARER_TOKEN,
                    Uri = actionContext.RequestContext.Url.Request.RequestUri.PathAndQuery,
                    CallerId = Guid.Parse(userId),
                    CallerName = userId,
                    CallerIpAddress = httpCallerInfo.CallerIPAddress,
                    CallerUserAgent = httpCallerInfo.CallerUserAgent,
                    Event = "Caller is not authorized"
                });
                // 403 rather than 401: the caller is authenticated but lacks the scopes, so
                // presenting the same token again would not help.
                actionContext.Response = new HttpResponseMessage(HttpStatusCode.Forbidden);
            }
            else
            {
                actionContext.Response = new HttpResponseMessage(HttpStatusCode.Forbidden);
            }
        }//End HandleUnauthorizedRequest
    } //End ScopeAuthorisationFilter Class
}
