/*
 * Issues, revokes and supplements bearer access tokens for callers of a versioned Web API route.
 * Three actions hand out a token: one renews it from the caller's already authenticated identity,
 * one uses the Windows identity the request runs under, and one uses a posted domain user name and
 * password. The last two share GetAccessToken, which checks the configured authentication mode,
 * then the password when one is given, then group membership and registration, before it builds a
 * claims identity and asks the token repository for a token. Each success or refusal writes an
 * audit entry, while exceptions go to the error log and come back as 500. Error responses are
 * built on a private HttpRequestMessage that is disposed before the method returns.
 */
using MeshServersCommon.code;
using MeshServersCommon.code.Logging;
using MeshServersCommon.code.ServerSettings;
using static MeshServersCommon.MeshDatabase;
using MeshWebCore.WebApi.Filters;
using MeshWebCore.WebApi.Helpers;
using MeshWebCore.WebApi.Loggers;
using MeshWebCore.WebApi.Models;
using AccessToken = MeshWebCore.WebApi.V13.Models.AccessToken;
using MeshWebCore.WebApi.V13.Models;
using MeshWebCore.WebApi.V13.Models.Repositories;
using MeshWebCore.WebApi.WebToolsWrappers;
using System;
using System.Net;
using System.Net.Http;
using System.Security.Claims;
using System.Threading.Tasks;
using System.Web;
using System.Web.Http;
using System.Web.Http.Description;
using System.Web.Http.Hosting;
using static MeshServersCommon.UserRoleSystem.Repositories.RolesRepository;

namespace MeshWebCore.WebApi.V13.Controllers
{
    /// <summary>
    /// Access is set per action rather than per class: the renew, delete and CSRF actions need one
    /// of the listed roles and scopes, while both Windows-credential actions allow anonymous
    /// callers.
    /// </summary>
    [RouteMultiPrefix("api/v13/accessTokens")]
    public class AccessTokensV13Controller : ApiController
    {

        /// <summary>
        /// Resolves the caller's user name, user id and tenant, either from a request principal or
        /// from a user id.
        /// </summary>
        private readonly ICallerInfoHelper callerInfoHelper;
        /// <summary>
        /// Issues tokens from a claims identity, deletes the caller's token and creates CSRF
        /// tokens; the delete and CSRF calls take the current HttpContext.
        /// </summary>
        private readonly IAccessTokenRepository accessTokenRepository;
        private readonly IClaimsIdentityCreator claimsIdentityCreator;
        /// <summary>
        /// Checks a domain user name and password, using the global catalog port from
        /// configuration.
        /// </summary>
        private readonly IWebToolsWrapper webToolsWrapper;
        private readonly IEmaAuditLogger emaAuditLogger;
        /// <summary>
        /// Reports the name and authMode of the identity the current request runs under.
        /// </summary>
        private readonly ICurrentIdentityHelper currentIdentity;
        private readonly IAuthenticationTools _authenticationTools;
        /// <summary>
        /// Checks that a domain user exists and belongs to the required groups, and returns an
        /// ErrorCode where SUCCESS means it may proceed.
        /// </summary>
        private readonly IAdGroupsAuthenticationHelper _adGroupsAuthenticationHelper;

        /// <summary>
        /// All collaborators are injected here; every action below dereferences at least one of
        /// them.
        /// </summary>
        public AccessTokensV13Controller(
            ICallerInfoHelper callerInfoHelper,
            IAccessTokenRepository accessTokenRepository,
            IClaimsIdentityCreator claimsIdentityCreator,
            IWebToolsWrapper webToolsWrapper,
            IEmaAuditLogger emaAuditLogger,
            ICurrentIdentityHelper currentIdentity,
            IAuthenticationTools authenticationTools,
            IAdGroupsAuthenticationHelper adGroupsAuthenticationHelper)
        {
            this.callerInfoHelper = callerInfoHelper;
            this.accessTokenRepository = accessTokenRepository;
            this.claimsIdentityCreator = claimsIdentityCreator;
            this.webToolsWrapper = webToolsWrapper;
            this.emaAuditLogger = emaAuditLogger;
            this.currentIdentity = currentIdentity;
            _authenticationTools = authenticationTools;
            _adGroupsAuthenticationHelper = adGroupsAuthenticationHelper;
        }

        /// <summary>
        /// Leaves every dependency field null, so any action reached through an instance built this
        /// way has nothing to call.
        /// </summary>
        public AccessTokensV13Controller()
        {
        }

        /// <summary>
        /// Get an access Token using an existing access token.  
        /// Normally used if the client software is running on a different AD domain than the server and would need to login with a different user name in AD.
        /// </summary>
        [Route("getUsingExistingToken")]
        [HttpGet]
        [BuiltInRoleAuthorizationFilter(RoleEnum.EndpointGroupsUser, RoleEnum.EndpointGroupsCreator, RoleEnum.AccountManager, RoleEnum.TenantAdministrator, RoleEnum.GlobalAdministrator)]
        [ScopeAuthorizationFilter(MeshServersCommon.code.Globals.CC_ScopeEnum.EndpointManager, MeshServersCommon.code.Globals.CC_ScopeEnum.TenantManager)]
        [ResponseType(typeof(AccessToken))]
        public async Task<IHttpActionResult> getUsingExistingToken()
        {
            // The UTC start goes into the audit entries, and the local start at the next line
            // feeds the timing guard in the finally block; both are taken before any work so that
            // each covers the whole call.
            var execTimeStartUtc = DateTime.UtcNow;
            var startTime = DateTime.Now;
            // CreateErrorResponse throws unless the request carries an HttpConfiguration under
            // this property key. This standalone request is given a fresh one so that error
            // responses can be built here, and each return below disposes it.
            var request = new HttpRequestMessage();
            request.Properties.Add(HttpPropertyKeys.HttpConfigurationKey, new HttpConfiguration());

            // Maps the authenticated principal to a user record; a null result means no user
            // matched, and that case is handled after the try block.
            var callerIdentity = callerInfoHelper.GetCallerUserInfo(RequestContext.Principal.Identity);
            var httpCallerInfo = emaAuditLogger.GetHttpCallerInfo(Request);

            if (callerIdentity != null)
            {
                var userName = callerIdentity.userName;
                try
                {
                    // Builds a fresh claims identity for the caller's user name from the current
                    // HttpContext. If the result is null, the token lookup is skipped, both values
                    // stay null and the 403 path below is taken.
                    ClaimsIdentity ci = await claimsIdentityCreator.Create(System.Web.HttpContext.Current, userName);
                    AccessToken at = ci != null ? accessTokenRepository.GetUsingExistingToken(ci, System.Web.HttpContext.Current, false) : null;

                    if (ci != null && at != null)
                    {
                        // A token was obtained, so the login is audited with the caller's id, name
                        // and tenant before the token is returned with 200.
                        await emaAuditLogger.LogAuditAsync(new EmaAuditLogEntry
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
                            ExecutionEndTimeUtc = DateTime.UtcNow,
                        });

                        request.Dispose();
                        return Ok(at);
                    }

                    // Reached when either the claims identity or the token is null.
                    await emaAuditLogger.LogAuditAsync(new EmaAuditLogEntry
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
                        ExecutionEndTimeUtc = DateTime.UtcNow,
                    });
                    // The same 403 code, USER_LOCKED_OR_DELETED, is used whether identity creation
                    // or token lookup failed, so the response does not tell the caller which step
                    // refused.
                    var response403 = request.CreateErrorResponse(HttpStatusCode.Forbidden, ExtendedError.Create(ErrorCode.USER_LOCKED_OR_DELETED_403).ToString());
                    request.Dispose();
                    return ResponseMessage(response403);
                }
                catch (Exception ex)
                {
                    // Any exception from identity creation, token lookup or the audit writes is
                    // logged with the user name and returned as 500 carrying the exception.
                    WebApiLogger.GetNLogger().Error(ex, "Error trying to locate user " + callerIdentity.userName);
                    request.Dispose();
                    return InternalServerError(ex);
                }
                finally
                {
                    // The finally block runs on every exit from the try, the 200, 403 and 500
                    // returns alike. The null-caller path below lies outside the try and does not
                    // reach this guard.
                    GuardSideChannelHelper.GuardSideChannelAttack(startTime, 400, 5);
                }
            }
            // No user record matched, so the audit entry carries only request details and no
            // caller id, name or tenant.
            await emaAuditLogger.LogAuditAsync(new EmaAuditLogEntry
            {
                Source = LogEventSource.WebApi,
                Action = LogEventAction.Login,
                Uri = httpCallerInfo.Uri,
                ResourceType = LogResourceType.BEARER_TOKEN,
                CallerIpAddress = httpCallerInfo.CallerIPAddress,
                CallerUserAgent = httpCallerInfo.CallerUserAgent,
                Event = "Unable to get token using an existing token. User is locked or deleted",
                ExecutionStartTimeUtc = execTimeStartUtc,
                ExecutionEndTimeUtc = DateTime.UtcNow,
            });

            var response = request.CreateErrorResponse(HttpStatusCode.Forbidden, ExtendedError.Create(ErrorCode.USER_LOCKED_OR_DELETED_403).ToString());
            request.Dispose();
            return ResponseMessage(response);
        }

        /// <summary>
        /// Get access token based on Windows login.  Must be running MeshWebCore on a domain machine.  
        /// </summary>        
        [Route("getUsingWindowsCredentials")]
        [HttpGet]
        [AllowAnonymous]
        [ResponseType(typeof(AccessToken))]
        public async Task<IHttpActionResult> getUsingWindowsCredentials()
        {
            // Taken before the identity lookup so that the guard in finally measures the whole
            // call.
            var startTime = DateTime.Now;
            try
            {
                // The name comes from the identity the request runs under and includes the domain
                // part.
                string userNameWithDomain = currentIdentity.GetCurrentIdentityInfo().name;
                // No credential is passed, so GetAccessToken skips the password check and trusts
                // the running Windows identity.
                return await GetAccessToken(userNameWithDomain);
            }
            catch (Exception ex)
            {
                // Exceptions from the identity lookup or from GetAccessToken end up here and
                // return 500.
                WebApiLogger.GetNLogger().Error(ex, "Error trying to locate user in domain");
                return InternalServerError(ex);
            }
            finally
            {
                // Runs on every exit, including the return from GetAccessToken and the 500 above.
                GuardSideChannelHelper.GuardSideChannelAttack(startTime, 400, 5);
            }

        }

        /// <summary>
        /// Checks if Windows credentials are correct and based on role returns back an access token.
        /// </summary> 
        /// <param name="windowsCredential">Provide domain\Windows username and password if authType is set to Windows or Basic</param>
        [Route("getUsingWindowsCredentials")]
        [HttpPost]
        [AllowAnonymous]
        [ResponseType(typeof(AccessToken))]
        public async Task<IHttpActionResult> GetUsingWindowsCredentials(WindowsCredential windowsCredential)
        {
            var startTime = DateTime.Now;
            try
            {
                // An absent body is refused with a 400 code of its own before model validation
                // runs.
                if (windowsCredential == null)
                {
                    return BadRequest(ExtendedError.Create(ErrorCode.MODEL_CANNOT_BE_NULL_400).ToString());
                }

                // Returns the validation errors of the bound model as the 400 body.
                if (!ModelState.IsValid)
                {
                    return BadRequest(ModelState);
                }

                // Whitespace around the UPN is trimmed before it is used as the lookup name.
                // Passing the credential makes GetAccessToken verify the password; a null Upn
                // would throw at Trim, and the catch below turns that into 500.
                return await GetAccessToken(windowsCredential.Upn.Trim(), windowsCredential);
            }
            catch (Exception ex)
            {
                // Logs without the user name, since the credential may not have been read.
                WebApiLogger.GetNLogger().Error(ex, "Error trying to locate user credentials");
                return InternalServerError(ex);
            }
            finally
            {
                // Applies the timing guard to the 400, 500 and GetAccessToken exits alike.
                GuardSideChannelHelper.GuardSideChannelAttack(startTime, 400, 5);
            }

        }

        /// <summary>
        /// Steps are ordered from cheapest refusal to full issuance: authentication mode (405),
        /// password when winCred is given (401), group membership (401 with the helper's code),
        /// registration (401), then token issuance (403 if none). Each refusal writes an audit
        /// entry and returns at once.
        /// </summary>
        private async Task<IHttpActionResult> GetAccessToken(string userNameWithDomain, WindowsCredential winCred = null)
        {
            var execTimeStartUtc = DateTime.UtcNow;
            var request = new HttpRequestMessage();
            request.Properties.Add(HttpPropertyKeys.HttpConfigurationKey, new HttpConfiguration());

            var httpCallerInfo = emaAuditLogger.GetHttpCallerInfo(Request);
            // The caller's authMode is read from the running identity, not taken from the request.
            var callerType = currentIdentity.GetCurrentIdentityInfo();
            // Refuses when the server is not set to Windows authentication, or when the caller
            // came in with a bearer token. For example, on a Windows-auth server a caller whose
            // authMode is "Bearer" still gets 405.
            if (_authenticationTools.GetAuthType() != AuthType.WindowsAuthentication || callerType.authMode == "Bearer")
            {
                await emaAuditLogger.LogAuditAsync(new EmaAuditLogEntry
                {
                    Source = LogEventSource.WebApi,
                    Action = LogEventAction.Login,
                    Uri = httpCallerInfo.Uri,
                    ResourceType = LogResourceType.BEARER_TOKEN,
                    CallerIpAddress = httpCallerInfo.CallerIPAddress,
                    CallerUserAgent = httpCallerInfo.CallerUserAgent,
                    Event = "Method not allowed. Wrong authentication mode.",
                    ExecutionStartTimeUtc = execTimeStartUtc,
                    ExecutionEndTimeUtc = DateTime.UtcNow,
                });
                var response = request.CreateErrorResponse(HttpStatusCode.MethodNotAllowed, ExtendedError.Create(ErrorCode.METHOD_NOT_ALLOWED_WRONG_AUTH_MODE_405).ToString());
                request.Dispose();
                return ResponseMessage(response);
            }

            if (winCred != null)
            {
                // The port is read from shared configuration on each call.
                var globalCatalogPort = WebApiGlobalConfiguration.Singleton.GlobalCatalogPort;
                // Reached only from the POST action; the GET action relies on the running identity
                // instead.
                if (!webToolsWrapper.IsWindowsCredentialsValid(globalCatalogPort, userNameWithDomain, winCred.Password))
                {
                    await emaAuditLogger.LogAuditAsync(new EmaAuditLogEntry
                    {
                        Source = LogEventSource.WebApi,
                        Action = LogEventAction.Login,
                        Uri = httpCallerInfo.Uri,
                        ResourceType = LogResourceType.BEARER_TOKEN,
                        CallerIpAddress = httpCallerInfo.CallerIPAddress,
                        CallerUserAgent = httpCallerInfo.CallerUserAgent,
                        Event = "Invalid Username or password.",
                        ExecutionStartTimeUtc = execTimeStartUtc,
                        ExecutionEndTimeUtc = DateTime.UtcNow,
                    });
                    // A bad password gets 401 INVALID_USERNAME_OR_PASSWORD, unlike the group and
                    // registration refusals below.
                    var response = request.CreateErrorResponse(HttpStatusCode.Unauthorized, ExtendedError.Create(ErrorCode.INVALID_USERNAME_OR_PASSWORD_401).ToString());
                    request.Dispose();
                    return ResponseMessage(response);
                }
            }

            // The helper is given the caller info and start time along with the name.
            var statusCode = await  _adGroupsAuthenticationHelper.CheckUserAndAdGroupMembership(userNameWithDomain, httpCallerInfo, execTimeStartUtc);
            // Any code other than SUCCESS is passed through as the 401 body, so the caller sees
            // the helper's specific reason.
            if(statusCode != MeshWebCore.WebApi.ErrorCode.SUCCESS)
            {
                await emaAuditLogger.LogAuditAsync(new EmaAuditLogEntry
                {
                    Source = LogEventSource.WebApi,
                    Action = LogEventAction.Login,
                    Uri = httpCallerInfo.Uri,
                    ResourceType = LogResourceType.BEARER_TOKEN,
                    CallerIpAddress = httpCallerInfo.CallerIPAddress,
                    CallerUserAgent = httpCallerInfo.CallerUserAgent,
                    Event = "User does not exist or is not authorized",
                    ExecutionStartTimeUtc = execTimeStartUtc,
                    ExecutionEndTimeUtc = DateTime.UtcNow,
                });
                var response401 = request.CreateErrorResponse(HttpStatusCode.Unauthorized, MeshWebCore.WebApi.ExtendedError.Create(statusCode).ToString());
                request.Dispose();
                return ResponseMessage(response401);
            }

            // Maps the domain name to a registered user id under Windows authentication;
            // Guid.Empty means no such user.
            Guid userId = claimsIdentityCreator.GetUserId(userNameWithDomain, AuthType.WindowsAuthentication);
            if (userId == Guid.Empty)
            {
                await emaAuditLogger.LogAuditAsync(new EmaAuditLogEntry
                {
                    Source = LogEventSource.WebApi,
                    Action = LogEventAction.Login,
                    Uri = httpCallerInfo.Uri,
                    ResourceType = LogResourceType.BEARER_TOKEN,
                    CallerIpAddress = httpCallerInfo.CallerIPAddress,
                    CallerUserAgent = httpCallerInfo.CallerUserAgent,
                    Event = "User does not exist or is not authorized",
                    ExecutionStartTimeUtc = execTimeStartUtc,
                    ExecutionEndTimeUtc = DateTime.UtcNow,
                });
                // Uses a fixed not-registered code, whereas the group check above returns the
                // helper's own code.
                var response401 = request.CreateErrorResponse(HttpStatusCode.Unauthorized, ExtendedError.Create(ErrorCode.UNAUTHORIZED_USER_NOT_REGISTERED_401).ToString());
                request.Dispose();
                return ResponseMessage(response401);
            }

            // Unlike the renew action, the identity is built from the user id rather than the user
            // name.
            ClaimsIdentity ci = await claimsIdentityCreator.Create(System.Web.HttpContext.Current, userId);
            // Passes a null HttpContext here, whereas the renew action passes the current one. A
            // null identity yields a null token and the 403 path.
            AccessToken at = ci != null ? accessTokenRepository.GetUsingExistingToken(ci, null, false) : null;

            // Caller info is looked up by user id because the request principal may be anonymous
            // on these routes. The result is dereferenced below without a null check.
            var callerIdentity = callerInfoHelper.GetCallerUserInfo(userId);

            // The user passed every earlier check but no token came back, so the refusal uses the
            // locked-or-deleted 403 code.
            if (at == null)
            {
                await emaAuditLogger.LogAuditAsync(new EmaAuditLogEntry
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
                    ExecutionEndTimeUtc = DateTime.UtcNow,
                });
                var response = request.CreateErrorResponse(HttpStatusCode.Forbidden, ExtendedError.Create(ErrorCode.USER_LOCKED_OR_DELETED_403).ToString());
                request.Dispose();
                return ResponseMessage(response);
            }

            // Success is audited with the resolved user's id, name and tenant before the token is
            // returned.
            await emaAuditLogger.LogAuditAsync(new EmaAuditLogEntry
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
                ExecutionEndTimeUtc = DateTime.UtcNow,
            });

            request.Dispose();
            return Ok(at);
        }

        /// <summary>
        /// Delete the access token used by the caller.
        /// </summary>
        [Route("disableExistingToken")]
        [HttpDelete]
        [BuiltInRoleAuthorizationFilter(RoleEnum.EndpointGroupsUser, RoleEnum.EndpointGroupsCreator, RoleEnum.AccountManager, RoleEnum.TenantAdministrator, RoleEnum.GlobalAdministrator)]
        [ScopeAuthorizationFilter(MeshServersCommon.code.Globals.CC_ScopeEnum.EndpointManager, MeshServersCommon.code.Globals.CC_ScopeEnum.TenantManager)]
        public async Task<IHttpActionResult> DeleteUsingExistingToken()
        {
            // Caller info is read before the try so that the catch can name the user.
            var execTimeStartUtc = DateTime.UtcNow;
            var callerIdentity = callerInfoHelper.GetCallerUserInfo(RequestContext.Principal.Identity);
            var httpCallerInfo = emaAuditLogger.GetHttpCallerInfo(Request);
            try
            {
                // The repository locates the token from the current HttpContext and reports by
                // boolean whether it deleted it.
                if (accessTokenRepository.DeleteUserTokenByContext(System.Web.HttpContext.Current))
                {
                    await emaAuditLogger.LogAuditAsync(new EmaAuditLogEntry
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
                        ExecutionStartTimeUtc = execTimeStartUtc,
                        ExecutionEndTimeUtc = DateTime.UtcNow,
                    });
                    // A deleted token yields 204 with no body.
                    return StatusCode(HttpStatusCode.NoContent);
                }
                await emaAuditLogger.LogAuditAsync(new EmaAuditLogEntry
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
                    ExecutionStartTimeUtc = execTimeStartUtc,
                    ExecutionEndTimeUtc = DateTime.UtcNow,
                });
                // A false result from the repository becomes a bare 500 with no error code.
                return InternalServerError();
            }
            catch (Exception ex)
            {
                // The user name may be null here, in which case the log message ends without a
                // name.
                WebApiLogger.GetNLogger().Error(ex, "Error trying to delete Token for user " + callerIdentity?.userName);
                return InternalServerError(ex);
            }
        }

        /// <summary>
        /// Create a secure CSRF token for the caller.
        /// </summary>
        [Route("getCSRFToken")]
        [HttpGet]
        [BuiltInRoleAuthorizationFilter(RoleEnum.EndpointGroupsUser, RoleEnum.EndpointGroupsCreator, RoleEnum.AccountManager, RoleEnum.TenantAdministrator, RoleEnum.GlobalAdministrator)]
        [ScopeAuthorizationFilter(MeshServersCommon.code.Globals.CC_ScopeEnum.EndpointManager, MeshServersCommon.code.Globals.CC_ScopeEnum.TenantManager)]
        public async Task<IHttpActionResult> getCSRFToken()
        {
            // Same preamble as the delete action; caller info may be null and is read with
            // null-conditionals below.
            var execTimeStartUtc = DateTime.UtcNow;
            var callerIdentity = callerInfoHelper.GetCallerUserInfo(RequestContext.Principal.Identity);
            var httpCallerInfo = emaAuditLogger.GetHttpCallerInfo(Request);
            try
            {
                // The repository works from the current HttpContext and reports success only by
                // boolean.
                if (accessTokenRepository.CreateCSRFTokenByContext(System.Web.HttpContext.Current))
                {
                    await emaAuditLogger.LogAuditAsync(new EmaAuditLogEntry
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
                        ExecutionStartTimeUtc = execTimeStartUtc,
                        ExecutionEndTimeUtc = DateTime.UtcNow,
                    });
                    // Success returns 204 with no body; the action itself puts nothing from the
                    // repository into the response.
                    return StatusCode(HttpStatusCode.NoContent);
                }

                await emaAuditLogger.LogAuditAsync(new EmaAuditLogEntry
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
                    ExecutionStartTimeUtc = execTimeStartUtc,
                    ExecutionEndTimeUtc = DateTime.UtcNow,
                });
                // A false result from the repository is reported as 400 EMASECURECOOKIE_REQUIRED
                // rather than 500, unlike the delete action.
                return BadRequest(ExtendedError.Create(ErrorCode.EMASECURECOOKIE_REQUIRED_400).ToString());
            }
            catch (Exception ex)
            {
                // Exceptions from the repository or from the audit writes are logged with the user
                // name and returned as 500.
                WebApiLogger.GetNLogger().Error(ex, "Error trying to create CSRF token for user " + callerIdentity?.userName);
                return InternalServerError(ex);
            }
        }

    }
}
