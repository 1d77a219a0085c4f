/*
 * Issues, revokes and supports bearer access tokens over Web API. An authenticated caller can get
 * a token for the identity it already holds, and a Windows user can get one from the ambient
 * identity (GET) or from a posted UPN and password (POST). A caller can also delete the token
 * bound to the current HTTP context or ask for a CSRF token. Both Windows routes pass through
 * GetAccessToken, which checks the auth mode, optionally checks the password, checks directory
 * group membership, resolves a user id, builds a claims identity and asks the token repository for
 * a token. Each success or refusal branch writes an audit entry, while exceptions go to the NLog
 * logger and become 500 responses.
 */
using static MeshServersCommon.MeshDatabase;
using MeshWebCore.WebApi.Filters;
using MeshWebCore.WebApi.Models;
using MeshServersCommon.UserRoleSystem.Repositories;
using MeshWebCore.WebApi.WebToolsWrappers;
using static MeshServersCommon.code.Globals;
using MeshServersCommon.code.ServerSettings;
using MeshWebCore.WebApi.Models.Repositories;
using MeshWebCore.WebApi.Helpers;
using MeshWebCore.WebApi.Loggers;
using System;
using System.Net;
using System.Net.Http;
using System.Web;
using System.Web.Http;
using System.Web.Http.Description;
using System.Security.Claims;
using System.Threading.Tasks;
using MeshServersCommon.code.Logging;

namespace MeshWebCore.WebApi.Controllers
{
    /// <summary>
    /// Both prefixes are registered, so every action below can be reached under the versioned path
    /// and under the latest path.
    /// </summary>
    [RouteMultiPrefix("api/v14/accessTokens")]
    [RouteMultiPrefix("api/latest/accessTokens")]
    public class AccessTokensController : ApiController
    {
        /// <summary>
        /// Resolves caller details (user id, name, tenant) either from the request identity or from
        /// a user id; these details are used only to fill audit entries.
        /// </summary>
        readonly ICallerInfoHelper callerInfoHelper;
        /// <summary>
        /// Issues tokens for a claims identity, and deletes tokens or creates CSRF tokens by HTTP
        /// context.
        /// </summary>
        readonly IAccessTokenRepository accessTokenRepository;
        /// <summary>
        /// Builds the claims identity that the repository issues a token for, and maps a Windows
        /// user name to a user id.
        /// </summary>
        readonly IClaimsIdentityCreator claimsIdentityCreator;
        readonly MeshWebCore.WebApi.WebToolsWrappers.IWebToolsWrapper webToolsWrapper;
        /// <summary>
        /// Receives every audit entry and also extracts URI, IP address and user agent from the
        /// incoming request.
        /// </summary>
        readonly IEmaAuditLogger emaAuditLogger;
        /// <summary>
        /// Supplies the ambient identity name and its auth mode, which GetAccessToken compares
        /// against "Bearer".
        /// </summary>
        readonly ICurrentIdentityHelper currentIdentity;
        readonly IAuthenticationTools _authenticationTools;
        readonly IAdGroupsAuthenticationHelper _adGroupsAuthenticationHelper;

        /// <summary>
        /// Constructor used with dependency injection; every action reads these fields, so this is
        /// the constructor that makes the controller usable.
        /// </summary>
        public AccessTokensController(
            ICallerInfoHelper callerInfoHelper,
            IAccessTokenRepository accessTokenRepository, 
            IClaimsIdentityCreator claimsIdentityCreator, 
            MeshWebCore.WebApi.WebToolsWrappers.IWebToolsWrapper webToolsWrapper,
            IEmaAuditLogger emaAuditLogger, 
            ICurrentIdentityHelper currentIdentity,
            IAuthenticationTools authenticationTools,
            IAdGroupsAuthenticationHelper adGroupsAuthenticationHelper
        )
        {
            this.callerInfoHelper = callerInfoHelper;
            this.accessTokenRepository = accessTokenRepository;
            this.claimsIdentityCreator = claimsIdentityCreator;
            this.webToolsWrapper = webToolsWrapper;
            this.emaAuditLogger = emaAuditLogger;
            this.currentIdentity = currentIdentity;
            this._authenticationTools = authenticationTools;
            this._adGroupsAuthenticationHelper = adGroupsAuthenticationHelper;
        }

        /// <summary>
        /// Leaves every injected field null, so any action run on an instance built this way fails
        /// on its first field access.
        /// </summary>
        public AccessTokensController()
        {
        }

        /// <summary>
        /// Exchanges the caller's current authenticated identity for a token; the role and scope
        /// filters must pass before the body runs.
        /// </summary>
        [Route("getUsingExistingToken")]
        [HttpGet]
        [BuiltInRoleAuthorizationFilter(
            RolesRepository.RoleEnum.EndpointGroupsUser,
            RolesRepository.RoleEnum.EndpointGroupsCreator,
            RolesRepository.RoleEnum.AccountManager,
            RolesRepository.RoleEnum.TenantAdministrator,
            RolesRepository.RoleEnum.GlobalAdministrator)]
        [ScopeAuthorizationFilter(
            CC_ScopeEnum.EndpointManager,
            CC_ScopeEnum.TenantManager)]
        [ResponseType(typeof(AccessToken))]
        public async Task<IHttpActionResult> getUsingExistingToken()
        {
            // UTC start time for the audit entries, while startTime below uses local time and is
            // only passed to the side-channel guard.
            DateTime execTimeStartUtc = DateTime.UtcNow;
            DateTime startTime = DateTime.Now;

            // A fresh request message that is used only to build error responses;
            // CreateErrorResponse needs an HttpConfiguration attached to the request to pick a
            // formatter, which is why one is added.
            HttpRequestMessage request = new HttpRequestMessage();
            request.Properties.Add(System.Web.Http.Hosting.HttpPropertyKeys.HttpConfigurationKey, new System.Web.Http.HttpConfiguration());

            // Returns null when the identity cannot be mapped to a known user, which leads to the
            // 403 branch after the if block.
            CallerUserInfo callerIdentity = this.callerInfoHelper.GetCallerUserInfo(User.Identity);

            HttpCallerInfo httpCallerInfo = this.emaAuditLogger.GetHttpCallerInfo(this.Request);

            if (callerIdentity != null)
            {
                string userName = callerIdentity.userName;
                try
                {

                    // Builds the claims identity from the user name; a null result means no token
                    // is requested and the code falls through to the 403 path.
                    var group = await claimsIdentityCreator.Create(System.Web.HttpContext.Current, userName);

                    
                    // The current HttpContext is passed here, whereas GetAccessToken passes null
                    // for the same argument.
                    AccessToken accessToken = (group != null) ? this.accessTokenRepository.GetUsingExistingToken(group, System.Web.HttpContext.Current, false) : null;

                    // A token is returned only when both the identity and the token exist; any
                    // other combination is audited and answered with 403.
                    if ((group != null) && (accessToken != null))
                    {
                        await this.emaAuditLogger.LogAuditAsync(new EmaAuditLogEntry()
                        {
                            Source = LogEventSource.WebApi,
                            Action = LogEventAction.Login,
                            TenantId = callerIdentity.tenantId ?? null,
                            Uri = httpCallerInfo.Uri,
                            ResourceType = LogResourceType.BEARER_TOKEN,
                            CallerId = callerIdentity.userId,
                            CallerName = callerIdentity.userName,
                            CallerIpAddress = httpCallerInfo.CallerIPAddress,
                            CallerUserAgent = httpCallerInfo.CallerUserAgent,
                            Event = "Token issued",
                            ExecutionStartTimeUtc = execTimeStartUtc,
                            ExecutionEndTimeUtc = DateTime.UtcNow
                        });

                        // Disposed here because the success path never uses the helper request.
                        request.Dispose();
                        return this.Ok(accessToken);
                    }

                    // Reached when the identity builder or the repository returned null, even
                    // though the caller mapped to a user.
                    await this.emaAuditLogger.LogAuditAsync(new EmaAuditLogEntry()
                    {
                        Source = LogEventSource.WebApi,
                        Action = LogEventAction.Login,
                        TenantId = callerIdentity.tenantId ?? null,
                        Uri = httpCallerInfo.Uri,
                        ResourceType = LogResourceType.BEARER_TOKEN,
                        CallerId = callerIdentity.userId,
                        CallerName = callerIdentity.userName,
                        CallerIpAddress = httpCallerInfo.CallerIPAddress,
                        CallerUserAgent = httpCallerInfo.CallerUserAgent,
                        Event = "Unable to get token using provided bearer token",
                        ExecutionStartTimeUtc = execTimeStartUtc,
                        ExecutionEndTimeUtc = DateTime.UtcNow
                    });

                    // Uses the same USER_LOCKED_OR_DELETED code as the unknown-caller path, so the
                    // response body does not show which step failed.
                    HttpResponseMessage res = request.CreateErrorResponse(
                        HttpStatusCode.Forbidden,
                        ExtendedError.Create(ErrorCode.USER_LOCKED_OR_DELETED_403).ToString());

                    request.Dispose();

                    return ResponseMessage(res);
                }
                catch (Exception e)
                {
                    // Exceptions are logged with the user name and turned into a 500 that carries
                    // the exception; no audit entry is written on this path.
                    WebApiLogger.GetNLogger().Error(e, "Error trying to locate user " + userName);
                    request.Dispose();


                    return InternalServerError(e);
                }
                finally
                {
                    // Runs in finally, so it receives the entry start time on the success, refusal
                    // and exception paths alike.
                    GuardSideChannelHelper.GuardSideChannelAttack(startTime, 400, 5);
                }
            }

            // Unknown-caller path: caller id, name and tenant are absent from the entry because no
            // caller info was resolved.
            await this.emaAuditLogger.LogAuditAsync(new EmaAuditLogEntry()
            {
                Source = LogEventSource.WebApi,
                Action = LogEventAction.Login,
                Uri = httpCallerInfo.Uri,
                ResourceType = LogResourceType.BEARER_TOKEN,
                CallerIpAddress = httpCallerInfo.CallerIPAddress,
                CallerUserAgent = httpCallerInfo.CallerUserAgent,
                Event = "Unable to get token using an existing token. User is locked or deleted",
                ExecutionStartTimeUtc = execTimeStartUtc,
                ExecutionEndTimeUtc = DateTime.UtcNow                
            });

            HttpResponseMessage resp = request.CreateErrorResponse(
                HttpStatusCode.Forbidden,
                ExtendedError.Create(ErrorCode.USER_LOCKED_OR_DELETED_403).ToString());

            request.Dispose();

            return ResponseMessage(resp);
        }


        /// <summary>
        /// Anonymous route that takes the user name from the ambient identity and delegates without
        /// a credential, so GetAccessToken skips the password check.
        /// </summary>
        [Route("getUsingWindowsCredentials")]
        [HttpGet]
        [AllowAnonymous]
        [ResponseType(typeof(AccessToken))]
        public async Task<IHttpActionResult> getUsingWindowsCredentials()
        {
            DateTime startTime = DateTime.Now;

            try
            {
                // The name is expected in a domain-qualified form, and it is the key for the
                // group-membership check and the user-id lookup.
                string userNameWithDomain = currentIdentity.GetCurrentIdentityInfo().name;
                return await GetAccessToken(userNameWithDomain);
            }
            catch (Exception e)
            {
                WebApiLogger.GetNLogger().Error(e, "Error trying to locate user in domain");
                // Refusals return normally from GetAccessToken, so only thrown exceptions reach
                // this 500.
                return InternalServerError(e);
            }
            finally
            {
                // Runs in finally, so every exit path of this action passes through the guard,
                // including the one that throws.
                GuardSideChannelHelper.GuardSideChannelAttack(startTime, 400, 5);
            }
        }


        /// <summary>
        /// Anonymous POST on the same route; the body carries a UPN and password that are checked
        /// against the directory before a token is issued.
        /// </summary>
        [Route("getUsingWindowsCredentials")]
        [HttpPost]
        [AllowAnonymous]
        [ResponseType(typeof(AccessToken))]
        public async Task<IHttpActionResult> GetUsingWindowsCredentials(WindowsCredential windowsCredential)
        {
            DateTime startTime = DateTime.Now;

            try
            {
                // A missing or unparseable body binds to null; this check runs before ModelState
                // so the caller gets the specific MODEL_CANNOT_BE_NULL error.
                if (windowsCredential == null)
                {
                    return BadRequest(ExtendedError.Create(ErrorCode.MODEL_CANNOT_BE_NULL_400).ToString());
                }

                if(!ModelState.IsValid)
                {
                    // Validation errors go back as the model state itself rather than as an
                    // ExtendedError string.
                    return BadRequest(ModelState);
                }

                // The UPN is trimmed before both the password check and the user lookup, so "
                // user@domain " and "user@domain" resolve to the same account.
                return await GetAccessToken(windowsCredential.Upn.Trim(), windowsCredential);
            }
            catch (Exception e)
            {
                WebApiLogger.GetNLogger().Error(e, "Error trying to locate user credentials");
                return InternalServerError(e);
            }
            finally
            {
                // Also covers the early BadRequest returns, so null-body and invalid-model
                // responses pass through the guard as well.
                GuardSideChannelHelper.GuardSideChannelAttack(startTime, 400, 5);
            }
        }

        /// <summary>
        /// Shared Windows path: the mode gate, then the password check only when winCred is given,
        /// then group membership, then the user id, then the claims identity and token. Each failed
        /// step audits and returns at once, so later steps never run.
        /// </summary>
        private async Task<IHttpActionResult> GetAccessToken(string userNameWithDomain, WindowsCredential winCred = null)
        {
            DateTime execTimeStartUtc = DateTime.UtcNow;

            // Helper request used only to build error responses, with the configuration that
            // CreateErrorResponse needs.
            HttpRequestMessage request = new HttpRequestMessage();
            request.Properties.Add(System.Web.Http.Hosting.HttpPropertyKeys.HttpConfigurationKey, new System.Web.Http.HttpConfiguration());

            HttpCallerInfo httpCallerInfo = this.emaAuditLogger.GetHttpCallerInfo(this.Request);

            // The gate refuses with 405 when the server is not set to Windows authentication, or
            // when the caller arrived with a bearer token. For example, a server in Windows mode
            // with authMode "Bearer" is still refused.
            CurrentIdentityInfo currentIdentityInfo = currentIdentity.GetCurrentIdentityInfo();
            // Ensure there is configured windows authentication before letting anyone make a token for any user using their windows crentials
            if (_authenticationTools.GetAuthType() != AuthType.WindowsAuthentication || currentIdentityInfo.authMode == "Bearer")
            {
                await this.emaAuditLogger.LogAuditAsync(new EmaAuditLogEntry()
                {
                    Source = LogEventSource.WebApi,
                    Action = LogEventAction.Login,
                    Uri = httpCallerInfo.Uri,
                    ResourceType = LogResourceType.BEARER_TOKEN,
                    CallerIpAddress = httpCallerInfo.CallerIPAddress,
                    CallerUserAgent = httpCallerInfo.CallerUserAgent,
                    Event = "Method not allowed. Wrong authentication mode.",
                    ExecutionStartTimeUtc = execTimeStartUtc,
                    ExecutionEndTimeUtc = DateTime.UtcNow
                });

                HttpResponseMessage res = request.CreateErrorResponse(
                HttpStatusCode.MethodNotAllowed,
                ExtendedError.Create(ErrorCode.METHOD_NOT_ALLOWED_WRONG_AUTH_MODE_405).ToString());

                request.Dispose();

                return ResponseMessage(res);
            }

            if (winCred != null)
            {
                // The global catalog port comes from the process-wide configuration singleton and
                // is passed through to the credential check.
                int port = WebApiGlobalConfiguration.Singleton.GlobalCatalogPort;
                // A false result ends the request with 401 before any directory group or user
                // lookup is done.
                if (!webToolsWrapper.IsWindowsCredentialsValid(port, userNameWithDomain, winCred.Password))
                {
                    await this.emaAuditLogger.LogAuditAsync(new EmaAuditLogEntry()
                    {
                        Source = LogEventSource.WebApi,
                        Action = LogEventAction.Login,
                        Uri = httpCallerInfo.Uri,
                        ResourceType = LogResourceType.BEARER_TOKEN,
                        CallerIpAddress = httpCallerInfo.CallerIPAddress,
                        CallerUserAgent = httpCallerInfo.CallerUserAgent,
                        Event = "Invalid Username or password.",
                        ExecutionStartTimeUtc = execTimeStartUtc,
                        ExecutionEndTimeUtc = DateTime.UtcNow                        
                    });

                    HttpResponseMessage res = request.CreateErrorResponse(
                        HttpStatusCode.Unauthorized,
                        ExtendedError.Create(ErrorCode.INVALID_USERNAME_OR_PASSWORD_401).ToString());

                    request.Dispose();

                    return ResponseMessage(res);
                }
            }

            // The helper receives the caller info and start time together with the user name; any
            // code other than OK_200_EMPTY counts as failure.
            var errorCode = await _adGroupsAuthenticationHelper.CheckUserAndAdGroupMembership(userNameWithDomain, httpCallerInfo, execTimeStartUtc);
            if (errorCode != ErrorCode.OK_200_EMPTY)
            {
                await this.emaAuditLogger.LogAuditAsync(
                    new EmaAuditLogEntry()
                    {
                        Source = LogEventSource.WebApi,
                        Action = LogEventAction.Login,
                        Uri = httpCallerInfo.Uri,
                        ResourceType = LogResourceType.BEARER_TOKEN,
                        CallerIpAddress = httpCallerInfo.CallerIPAddress,
                        CallerUserAgent = httpCallerInfo.CallerUserAgent,
                        Event = "User does not exist or is not authorized",
                        ExecutionStartTimeUtc = execTimeStartUtc,
                        ExecutionEndTimeUtc = DateTime.UtcNow
                    });

                // The helper's own error code is returned with 401, so the body can differ from
                // case to case while the audit text stays the same.
                HttpResponseMessage res = request.CreateErrorResponse(
                    HttpStatusCode.Unauthorized,                    
                    ExtendedError.Create(errorCode).ToString());

                request.Dispose();

                return ResponseMessage(res);
            }

            // Guid.Empty means the name is not registered as a Windows-authenticated user; it is
            // handled separately with the UNAUTHORIZED_USER_NOT_REGISTERED code.
            Guid userId = claimsIdentityCreator.GetUserId(userNameWithDomain, AuthType.WindowsAuthentication);

            if (userId == Guid.Empty)
            {
                await this.emaAuditLogger.LogAuditAsync(new EmaAuditLogEntry()
                {
                    Source = LogEventSource.WebApi,
                    Action = LogEventAction.Login,
                    Uri = httpCallerInfo.Uri,
                    ResourceType = LogResourceType.BEARER_TOKEN,
                    CallerIpAddress = httpCallerInfo.CallerIPAddress,
                    CallerUserAgent = httpCallerInfo.CallerUserAgent,
                    Event = "User does not exist or is not authorized",
                    ExecutionStartTimeUtc = execTimeStartUtc,
                    ExecutionEndTimeUtc = DateTime.UtcNow
                });

                HttpResponseMessage res = request.CreateErrorResponse(
                    HttpStatusCode.Unauthorized,
                    ExtendedError.Create(ErrorCode.UNAUTHORIZED_USER_NOT_REGISTERED_401).ToString());

                request.Dispose();

                return ResponseMessage(res);
            }
            // This overload builds the identity from the resolved user id rather than from a name,
            // after the registration check above has passed.
            var group = await claimsIdentityCreator.Create(System.Web.HttpContext.Current, userId);

            // A null identity skips the repository call and leaves accessToken null, so it ends in
            // the same 403 branch as a refused token.
            AccessToken accessToken = (group != null) ? this.accessTokenRepository.GetUsingExistingToken(group, null, false) : null;

            // Caller info is looked up by user id here because the request identity may be
            // anonymous on these routes; it fills the audit entries below.
            CallerUserInfo callerIdentity = this.callerInfoHelper.GetCallerUserInfo(userId);

            // Both a missing identity and a token refused by the repository end here with 403
            // USER_LOCKED_OR_DELETED.
            if (accessToken == null)
            {
                await this.emaAuditLogger.LogAuditAsync(new EmaAuditLogEntry()
                {
                    Source = LogEventSource.WebApi,
                    Action = LogEventAction.Login,
                    TenantId = callerIdentity.tenantId ?? null,
                    Uri = httpCallerInfo.Uri,
                    ResourceType = LogResourceType.BEARER_TOKEN,
                    CallerId = callerIdentity.userId,
                    CallerName = callerIdentity.userName,
                    CallerIpAddress = httpCallerInfo.CallerIPAddress,
                    CallerUserAgent = httpCallerInfo.CallerUserAgent,
                    Event = "Unable to get token using provided credentials",
                    ExecutionStartTimeUtc = execTimeStartUtc,
                    ExecutionEndTimeUtc = DateTime.UtcNow
                });

                HttpResponseMessage res = request.CreateErrorResponse(
                    HttpStatusCode.Forbidden,
                    ExtendedError.Create(ErrorCode.USER_LOCKED_OR_DELETED_403).ToString());

                request.Dispose();

                return ResponseMessage(res);
            }

            // Success path: the audit entry names the resolved user, and the token is returned
            // with 200.
            await this.emaAuditLogger.LogAuditAsync(new EmaAuditLogEntry()
            {
                Source = LogEventSource.WebApi,
                Action = LogEventAction.Login,
                TenantId = callerIdentity.tenantId ?? null,
                Uri = httpCallerInfo.Uri,
                ResourceType = LogResourceType.BEARER_TOKEN,
                CallerId = callerIdentity.userId,
                CallerName = callerIdentity.userName,
                CallerIpAddress = httpCallerInfo.CallerIPAddress,
                CallerUserAgent = httpCallerInfo.CallerUserAgent,
                Event = "Successfully issued a new bearer token",
                ExecutionStartTimeUtc = execTimeStartUtc,
                ExecutionEndTimeUtc = DateTime.UtcNow
            });

            request.Dispose();
            return this.Ok(accessToken);
        }


        /// <summary>
        /// Deletes the token tied to the current HTTP context; it has the same role and scope
        /// filters as the token-exchange action.
        /// </summary>
        [Route("disableExistingToken")]
        [HttpDelete]
        [BuiltInRoleAuthorizationFilter(
            RolesRepository.RoleEnum.EndpointGroupsUser,
            RolesRepository.RoleEnum.EndpointGroupsCreator,
            RolesRepository.RoleEnum.AccountManager,
            RolesRepository.RoleEnum.TenantAdministrator,
            RolesRepository.RoleEnum.GlobalAdministrator)]
        [ScopeAuthorizationFilter(
            CC_ScopeEnum.EndpointManager,
            CC_ScopeEnum.TenantManager)]
        public async Task<IHttpActionResult> DeleteUsingExistingToken()
        {
            DateTime auditTimeStamp = DateTime.UtcNow;

            // May be null, which is why every use below goes through the null-conditional
            // operator; the entry is then written without caller fields.
            CallerUserInfo callerIdentity = this.callerInfoHelper.GetCallerUserInfo(User.Identity);

            HttpCallerInfo httpCallerInfo = this.emaAuditLogger.GetHttpCallerInfo(this.Request);

            try
            {
                // The repository works from HttpContext.Current and only reports success or
                // failure; true becomes 204.
                if (this.accessTokenRepository.DeleteUserTokenByContext(HttpContext.Current))
                {
                    await this.emaAuditLogger.LogAuditAsync(new EmaAuditLogEntry()
                    {
                        Source = LogEventSource.WebApi,
                        Action = LogEventAction.Logout,
                        TenantId = callerIdentity?.tenantId ?? null,
                        Uri = httpCallerInfo.Uri,
                        ResourceType = LogResourceType.BEARER_TOKEN,
                        CallerId = callerIdentity?.userId,
                        CallerName = callerIdentity?.userName,
                        CallerIpAddress = httpCallerInfo.CallerIPAddress,
                        CallerUserAgent = httpCallerInfo.CallerUserAgent,
                        Event = "Token deleted",
                        ExecutionStartTimeUtc = auditTimeStamp,
                        ExecutionEndTimeUtc = DateTime.UtcNow
                    });

                    return StatusCode(HttpStatusCode.NoContent);
                }


                // A false result from the repository is audited and answered with a bodiless 500,
                // which is not the same as the exception path.
                await this.emaAuditLogger.LogAuditAsync(new EmaAuditLogEntry()
                {
                    Source = LogEventSource.WebApi,
                    Action = LogEventAction.Logout,
                    TenantId = callerIdentity?.tenantId ?? null,
                    Uri = httpCallerInfo.Uri,
                    ResourceType = LogResourceType.BEARER_TOKEN,
                    CallerId = callerIdentity?.userId,
                    CallerName = callerIdentity?.userName,
                    CallerIpAddress = httpCallerInfo.CallerIPAddress,
                    CallerUserAgent = httpCallerInfo.CallerUserAgent,
                    Event = "Unable to delete token",
                    ExecutionStartTimeUtc = auditTimeStamp,
                    ExecutionEndTimeUtc = DateTime.UtcNow
                });
                return InternalServerError();
            }
            catch (Exception e)
            {
                // The user name is read with ?. so that logging still works when caller info is
                // null.
                WebApiLogger.GetNLogger().Error(e, "Error trying to delete Token for user " + callerIdentity?.userName);
                return InternalServerError(e);
            }
        }

        /// <summary>
        /// Asks the repository to create a CSRF token for the current HTTP context; the action
        /// returns no body in any case.
        /// </summary>
        [Route("getCSRFToken")]
        [HttpGet]
        [BuiltInRoleAuthorizationFilter(
            RolesRepository.RoleEnum.EndpointGroupsUser,
            RolesRepository.RoleEnum.EndpointGroupsCreator,
            RolesRepository.RoleEnum.AccountManager,
            RolesRepository.RoleEnum.TenantAdministrator,
            RolesRepository.RoleEnum.GlobalAdministrator)]
        [ScopeAuthorizationFilter(
            CC_ScopeEnum.EndpointManager,
            CC_ScopeEnum.TenantManager)]
        public async Task<IHttpActionResult> getCSRFToken()
        {
            // A single UTC timestamp serves as the start time for both outcomes of this action.
            DateTime auditTimeStamp = DateTime.UtcNow;

            CallerUserInfo callerIdentity = this.callerInfoHelper.GetCallerUserInfo(User.Identity);

            HttpCallerInfo httpCallerInfo = this.emaAuditLogger.GetHttpCallerInfo(this.Request);

            try
            {
                // Success gives 204 No Content; the audit action is recorded as Login, the same as
                // for token issue.
                if (this.accessTokenRepository.CreateCSRFTokenByContext(HttpContext.Current))
                {
                    await this.emaAuditLogger.LogAuditAsync(new EmaAuditLogEntry()
                    {
                        Source = LogEventSource.WebApi,
                        Action = LogEventAction.Login,
                        TenantId = callerIdentity?.tenantId ?? null,
                        Uri = httpCallerInfo.Uri,
                        ResourceType = LogResourceType.BEARER_TOKEN,
                        CallerId = callerIdentity?.userId,
                        CallerName = callerIdentity?.userName,
                        CallerIpAddress = httpCallerInfo.CallerIPAddress,
                        CallerUserAgent = httpCallerInfo.CallerUserAgent,
                        Event = "CSRF token created",
                        ExecutionStartTimeUtc = auditTimeStamp,
                        ExecutionEndTimeUtc = DateTime.UtcNow
                    });

                    return StatusCode(HttpStatusCode.NoContent);
                }

                // When the repository reports false, the caller gets 400 EMASECURECOOKIE_REQUIRED
                // after the failure is audited.
                await this.emaAuditLogger.LogAuditAsync(new EmaAuditLogEntry()
                {
                    Source = LogEventSource.WebApi,
                    Action = LogEventAction.Login,
                    TenantId = callerIdentity?.tenantId ?? null,
                    Uri = httpCallerInfo.Uri,
                    ResourceType = LogResourceType.BEARER_TOKEN,
                    CallerId = callerIdentity?.userId,
                    CallerName = callerIdentity?.userName,
                    CallerIpAddress = httpCallerInfo.CallerIPAddress,
                    CallerUserAgent = httpCallerInfo.CallerUserAgent,
                    Event = "Unable to create CSRF token",
                    ExecutionStartTimeUtc = auditTimeStamp,
                    ExecutionEndTimeUtc = DateTime.UtcNow
                });
                return BadRequest(ExtendedError.Create(ErrorCode.EMASECURECOOKIE_REQUIRED_400).ToString());
            }
            catch (Exception e)
            {
                // Exceptions are logged with the caller name, which may be null, and returned as
                // 500 with the exception; no audit entry is written.
                WebApiLogger.GetNLogger().Error(e, "Error trying to create CSRF token for user " + callerIdentity?.userName);
                return InternalServerError(e);
            }
        }
    }
}
