using System;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Security.Claims;
using System.Threading.Tasks;
using System.Web;
using System.Web.Http;
using System.Web.Http.Description;
using System.Web.Http.Hosting;
using MeshServersCommon;
using static MeshServersCommon.code.Globals;
using MeshServersCommon.code.Logging;
using MeshServersCommon.code.ServerSettings;
using static MeshServersCommon.MeshDatabase;
using MeshServersCommon.UserRoleSystem.Repositories;
using MeshWebCore.WebApi.Filters;
using MeshWebCore.WebApi.Helpers;
using MeshWebCore.WebApi.Loggers;
using MeshWebCore.WebApi.V12.Models;
using MeshWebCore.WebApi.V12.Models.Repositories;
using MeshWebCore.WebApi.WebToolsWrappers;
using WindowsCredential = MeshWebCore.WebApi.Models.WindowsCredential;

namespace MeshWebCore.WebApi.V12.Controllers
{
    [RouteMultiPrefix("api/v12/accessTokens")]
    public class AccessTokensV12Controller : ApiController
    {
        private readonly ICallerInfoHelper callerInfoHelper;
        private readonly IAccessTokenRepository accessTokenRepository;
        private readonly IClaimsIdentityCreator claimsIdentityCreator;
        private readonly IWebToolsWrapper webToolsWrapper;
        private readonly IEmaAuditLogger emaAuditLogger;
        private readonly ICurrentIdentityHelper currentIdentity;
        private readonly IAuthenticationTools _authenticationTools;
        public AccessTokensV12Controller(ICallerInfoHelper callerInfoHelper,IAccessTokenRepository accessTokenRepository,
            IClaimsIdentityCreator claimsIdentityCreator,IWebToolsWrapper webToolsWrapper, IEmaAuditLogger emaAuditLogger, 
            ICurrentIdentityHelper currentIdentity, IAuthenticationTools authenticationTools)
        {
            this.callerInfoHelper = callerInfoHelper;
            this.accessTokenRepository = accessTokenRepository;
            this.claimsIdentityCreator = claimsIdentityCreator;
            this.webToolsWrapper = webToolsWrapper;
            this.emaAuditLogger = emaAuditLogger;
            this.currentIdentity = currentIdentity;
            _authenticationTools = authenticationTools;
        }

        /// <summary>
        /// Leaves every dependency null. The actions work only when the injecting constructor was
        /// used.
        /// </summary>
        public AccessTokensV12Controller()
        {
        }

        /// <summary>
        /// Checks whether the OAuth authentication bearer token provided in the header of the request is a valid token.
        /// If valid, returns a new valid token. if not, it returns an error code. 
        /// </summary>
        /// <returns>A new valid access token</returns>
        /// <remarks>
        /// ## **Method summary** ##
        /// 
        /// Checks whether the user has sent a valid token to request a new one. The user must be currently in the Commandcenter or
        /// Web application. 
        ///
        /// Returns a new valid authentication token.
        /// 
        /// **Note:** 
        /// The token that was used for this operation with immediately become invalid once the operation is complete. 
        /// 
        /// | Implementation Notes  | |
        /// | ------------- |-------------|
        /// | Authentication: | Windows Authentication
        /// | Http Method:    | GET |
        /// | Required roles: | User, Tech, Manager, Admin, Primary Admin |
        /// | Recommended sub role:| N/A |
        /// | Required scope: | USE, ADMINISTER |
        /// | Errors: |  **400 Bad Request** - The bearer token is invalid  |                        
        /// | | **401 Unauthorized** - The user does not have a valid bearer token or is unauthorized to use this Api. Only valid users who are logged into Commandcenter or Web Application can use this Api|
        /// </remarks>
        [Obsolete]
        [ResponseType(typeof(AccessToken))]
        [BuiltInRoleAuthorizationFilter(new[]
        {
            RolesRepository.RoleEnum.EndpointGroupsUser, RolesRepository.RoleEnum.EndpointGroupsCreator,
            RolesRepository.RoleEnum.AccountManager, RolesRepository.RoleEnum.TenantAdministrator,
            RolesRepository.RoleEnum.GlobalAdministrator
        })]
        [ScopeAuthorizationFilter(new[] { CC_ScopeEnum.EndpointManager, CC_ScopeEnum.TenantManager })]
        [Route("getUsingExistingToken")]
        [HttpGet]
        public async Task<IHttpActionResult> getUsingExistingToken()
        {
            var execTimeStartUtc = DateTime.UtcNow;
            // Kept apart from execTimeStartUtc and taken before any lookup, so the timing guard in
            // finally measures the whole call. The audit entries use the UTC value instead.
            var startTime = DateTime.Now;
            // This standalone request exists only to build error responses. Every return path
            // below disposes it, including the catch.
            var request = new HttpRequestMessage();
            // CreateErrorResponse reads the HttpConfiguration from the request properties. Without
            // this entry it cannot produce the response.
            request.Properties.Add(HttpPropertyKeys.HttpConfigurationKey, new HttpConfiguration());

            // A null result skips the whole try. It falls through to the 403 below, whose audit
            // entry has no tenant or caller fields.
            var callerIdentity = callerInfoHelper.GetCallerUserInfo(RequestContext.Principal.Identity);
            var httpCallerInfo = emaAuditLogger.GetHttpCallerInfo(Request);
            if (callerIdentity != null)
            {
                string userName = callerIdentity.userName;
                try
                {
                    var claimsIdentity = await claimsIdentityCreator.Create(HttpContext.Current, userName);
                    // Short-circuits when no claims identity was built, so both failures reach the
                    // same 403 below.
                    var accessToken = claimsIdentity != null ? accessTokenRepository.GetUsingExistingToken(claimsIdentity, HttpContext.Current, false) : null;
                    if (claimsIdentity != null && accessToken != null)
                    {
                        // The audit write is awaited before the token is returned. If it throws,
                        // the catch turns the call into a 500.
                        await emaAuditLogger.LogAuditAsync(
                            new EmaAuditLogEntry
                            {
                                Source = LogEventSource.WebApi,
                                Action = LogEventAction.Login,
                                //we can't look up cluster from the caller, as they are already authenticated so they are using
                                //a machine name or ip and similar 
                                TenantId = callerIdentity.tenantId,
                                Uri = httpCallerInfo.Uri,
                                ResourceType = LogResourceType.BEARER_TOKEN,
                                CallerId = callerIdentity.userId,
                                CallerName = callerIdentity.userName,
                                CallerIpAddress = httpCallerInfo.CallerIPAddress,
                                CallerUserAgent = httpCallerInfo.CallerUserAgent,
                                Event = "Token issued",
                                ExecutionStartTimeUtc = execTimeStartUtc,
                                ExecutionEndTimeUtc = DateTime.UtcNow
                            }
                        );

                        request.Dispose();
                        return Ok(accessToken);
                    }

                    await emaAuditLogger.LogAuditAsync(
                        new EmaAuditLogEntry
                        {
                            Source = LogEventSource.WebApi,
                            Action = LogEventAction.Login,
                            //we can't look up cluster from the caller, as they are already authenticated so they are using
                            //a machine name or ip and similar 
                            TenantId = callerIdentity.tenantId,
                            Uri = httpCallerInfo.Uri,
                            ResourceType = LogResourceType.BEARER_TOKEN,
                            CallerId = callerIdentity.userId,
                            CallerName = callerIdentity.userName,
                            CallerIpAddress = httpCallerInfo.CallerIPAddress,
                            CallerUserAgent = httpCallerInfo.CallerUserAgent,
                            Event = "Unable to get token using provided bearer token",
                            ExecutionStartTimeUtc = execTimeStartUtc,
                            ExecutionEndTimeUtc = DateTime.UtcNow
                        }
                    );

                    // A missing claims identity and a missing token both map to 403
                    // USER_LOCKED_OR_DELETED, not to the 400/401 listed in the remarks.
                    var errorResponse = request.CreateErrorResponse(HttpStatusCode.Forbidden, ExtendedError.Create(ErrorCode.USER_LOCKED_OR_DELETED_403).ToString());
                    request.Dispose();
                    return ResponseMessage(errorResponse);

                }
                catch (Exception e)
                {
                    WebApiLogger.GetNLogger().Error(e, "Error trying to locate user "+userName);
                    // Disposed here because the finally only applies the timing guard.
                    request.Dispose();
                    return InternalServerError(e);
                }
                finally 
                {
                    // Runs on every exit from the try, including the early returns and the catch,
                    // so the response time of success, refusal and failure is padded the same way
                    // from startTime. The arguments 400 and 5 are passed through unchanged in all
                    // three endpoints that use it.
                    GuardSideChannelHelper.GuardSideChannelAttack(startTime, 400, 5);
                }
            }
            // Reached only when the caller identity could not be resolved. No tenant or caller
            // fields are set because none are known.
            await emaAuditLogger.LogAuditAsync(
                new EmaAuditLogEntry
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
                }
            );

            // The same 403 code is used as when the token lookup fails, so the two cases look
            // identical to the client.
            var response = request.CreateErrorResponse(HttpStatusCode.Forbidden, ExtendedError.Create(ErrorCode.USER_LOCKED_OR_DELETED_403).ToString());
            request.Dispose();
            return ResponseMessage(response);
        }

        /// <summary>
        /// Should only be used by the CommandCenter or Web Android/Iphone/Web Tool App. Validates User and their Password and returns an auth token. 
        /// </summary>
        /// <returns>Returns an Auth Token</returns>
        /// <remarks>
        /// ## **Method summary** ##
        /// 
        /// Validates User and their Password and returns an auth token.
        ///
        /// Returns an Access Token
        /// 
        /// **Note:** 
        /// The user must be logged in and using windows authentication to get an access token using this Api 
        /// 
        /// | Implementation Notes  | |
        /// | ------------- |-------------|
        /// | Input Parameters: | None
        /// | Authentication: | None
        /// | Http Method:    | GET |
        /// | Required roles: | None |
        /// | Recommended sub role:| N/A |
        /// | Required scope: | None |
        /// | Errors: |  **401 Unauthorized** - The user does not have a valid authentication token or is unauthorized to use this Api |                        
        /// </remarks>
        [HttpGet]
        [Route("getUsingWindowsCredentials")]
        [ResponseType(typeof(AccessToken))]        
        [AllowAnonymous]
        [Obsolete]
        public async Task<IHttpActionResult> getUsingWindowsCredentials()
        {
            var startTime = DateTime.Now;
            try
            {
                // With no WindowsCredential passed on, GetAccessToken skips the password check.
                // This path relies solely on the request's own Windows identity.
                var currentIdentityInfo = currentIdentity.GetCurrentIdentityInfo();
                // The identity name is used as the lookup key as-is, domain part included.
                var userNameWithDomain = currentIdentityInfo.name;
                return await GetAccessToken(userNameWithDomain);
            }
            catch (Exception e)
            {
                WebApiLogger.GetNLogger().Error(e, "Error trying to locate user in domain");
                return InternalServerError(e);
            }
            finally 
            {
                // Also covers everything GetAccessToken does, because it is awaited inside this
                // try. That includes the auth-mode refusal, the password check and the user
                // lookup.
                GuardSideChannelHelper.GuardSideChannelAttack(startTime, 400, 5);
            }
        }


        /// <summary>
        /// Should only be used by the CommandCenter or Web Android/Iphone/Web Tool App. Validates a provided windows cedentials and returns an auth token. 
        /// </summary>
        /// <returns>Returns an Access Token. Throws an error if cedentials are invalid</returns>
        /// <remarks>
        /// ## **Method summary** ##
        /// 
        /// Validates a provided windows credentials and returns an auth token. This method is a POST, unlike the GET method, it passes credentials
        /// independent of the user being logged into our system. 
        /// 
        /// Returns an Access Token
        /// 
        /// | Input Parameters: | |
        /// | ------------- |-------------|
        /// |  **windowsCredential** | An object containing the Username and Credentials of the user you want to get an authorizaton token for |
        /// |   | |
        /// |   | |
        /// | Implementation Notes  | |
        /// | ------------- |-------------|
        /// | Authentication: | None
        /// | Http Method:    | POST |
        /// | Required roles: | None |
        /// | Recommended sub role:| N/A |
        /// | Required scope: | None |
        /// | Errors: |  **400 Bad Request** - The credential object is missing or invalid |
        /// | | **401 Unauthorized** - InvalidUsernameOrPassword - The user name or password are not correct. Check and try again. |
        /// | | UnauthorizedUserNotRegistered - The user is not registered with our system. Please register the user first |
        /// </remarks>
        [HttpPost]
        [Route("getUsingWindowsCredentials")]
        [ResponseType(typeof(AccessToken))]
        [AllowAnonymous]
        [Obsolete]
        public async Task<IHttpActionResult> GetUsingWindowsCredentials(WindowsCredential windowsCredential)
        {
            var startTime = DateTime.Now;
            try
            {
                // Checked before ModelState, so a missing body gets the specific
                // MODEL_CANNOT_BE_NULL error rather than a generic validation result.
                if (windowsCredential == null)
                {
                    return BadRequest(ExtendedError.Create(ErrorCode.MODEL_CANNOT_BE_NULL_400).ToString());
                }

                if (!ModelState.IsValid)
                {
                    return BadRequest(ModelState);
                }

                // Surrounding whitespace is trimmed from the UPN before lookup, but the password
                // is passed untouched. If Upn is null and validation let it through, Trim throws
                // and the catch returns 500.
                return await GetAccessToken(windowsCredential.Upn.Trim(), windowsCredential);
            }
            catch (Exception e)
            {
                WebApiLogger.GetNLogger().Error(e, "Error trying to locate user credentials");
                return InternalServerError(e);
            }
            finally
            {
                // Also covers the null-body and ModelState returns. A malformed request is padded
                // like a real credential check.
                GuardSideChannelHelper.GuardSideChannelAttack(startTime, 400, 5);
            }
        }

        /// <summary>
        /// Checks run in a fixed order: auth mode, then password (only when winCred is given), then
        /// registration, then token. A wrong password is therefore reported as 401
        /// INVALID_USERNAME_OR_PASSWORD even for an unregistered user.
        /// UNAUTHORIZED_USER_NOT_REGISTERED is reachable only after the password passed, or on the
        /// GET path.
        /// </summary>
        private async Task<IHttpActionResult> GetAccessToken(string userNameWithDomain, WindowsCredential winCred = null)
        {
            var execTimeStartUtc = DateTime.UtcNow;
            var request = new HttpRequestMessage();
            request.Properties.Add(HttpPropertyKeys.HttpConfigurationKey, new HttpConfiguration());
            var httpCallerInfo = emaAuditLogger.GetHttpCallerInfo(Request);
            // Read again here so the POST path also sees how the current request was
            // authenticated.
            var currentIdentityInfo = currentIdentity.GetCurrentIdentityInfo();

            // Both the GET and POST callers are refused with 405 unless the server runs Windows
            // authentication and the request did not arrive with a bearer token. Renewing from a
            // bearer token goes through getUsingExistingToken instead.
            if (_authenticationTools.GetAuthType() != AuthType.WindowsAuthentication || currentIdentityInfo.authMode == "Bearer")
            {
                await emaAuditLogger.LogAuditAsync(
                    new EmaAuditLogEntry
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
                    }
                );

                var errorResponse = request.CreateErrorResponse(HttpStatusCode.MethodNotAllowed, ExtendedError.Create(ErrorCode.METHOD_NOT_ALLOWED_WRONG_AUTH_MODE_405).ToString());
                request.Dispose();
                return ResponseMessage(errorResponse);
            }

            // Only the POST path passes credentials. The GET path reaches the registration check
            // without a password test.
            if (winCred != null)
            {
                // The global catalog port comes from the process-wide configuration singleton, not
                // from the request.
                var globalCatalogPort = WebApiGlobalConfiguration.Singleton.GlobalCatalogPort;
                // The trimmed UPN is validated, not the raw value from the body.
                if (!webToolsWrapper.IsWindowsCredentialsValid(globalCatalogPort, userNameWithDomain, winCred.Password))
                {

                    await emaAuditLogger.LogAuditAsync(
                        new EmaAuditLogEntry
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
                        }
                    );

                    var errorResponse = request.CreateErrorResponse(HttpStatusCode.Unauthorized, ExtendedError.Create(ErrorCode.INVALID_USERNAME_OR_PASSWORD_401).ToString());
                    request.Dispose();
                    return ResponseMessage(errorResponse);
                }
            }

            
            // Guid.Empty is the not-found signal. The lookup is always done as Winauth, whatever
            // path led here.
            var userId = claimsIdentityCreator.GetUserId(userNameWithDomain, AuthType.WindowsAuthentication);
            // An unknown or unauthorized user stops here with 401 before any claims identity is
            // built.
            if (userId == Guid.Empty)
            {

                await emaAuditLogger.LogAuditAsync(
                    new EmaAuditLogEntry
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
                    }
                );

                var errorResponse = request.CreateErrorResponse(HttpStatusCode.Unauthorized, ExtendedError.Create(ErrorCode.UNAUTHORIZED_USER_NOT_REGISTERED_401).ToString());
                request.Dispose();
                return ResponseMessage(errorResponse);
            }
            // This overload takes the resolved user id, whereas getUsingExistingToken builds the
            // identity from the user name.
            var claimsIdentity = await claimsIdentityCreator.Create(HttpContext.Current, userId);
            // No HttpContext is passed here, unlike the existing-token path. The third argument is
            // false in both calls.
            var accessToken = claimsIdentity != null ? accessTokenRepository.GetUsingExistingToken(claimsIdentity, null, false) : null;
            // Looked up before the null check because both the failure and the success audit
            // entries need tenant and caller fields.
            var callerInfo = callerInfoHelper.GetCallerUserInfo(userId);
            if (accessToken == null)
            {
                await emaAuditLogger.LogAuditAsync(
                    new EmaAuditLogEntry
                    {
                        Source = LogEventSource.WebApi,
                        Action = LogEventAction.Login,
                        TenantId = callerInfo.tenantId,
                        Uri = httpCallerInfo.Uri,
                        ResourceType = LogResourceType.BEARER_TOKEN,
                        CallerId = callerInfo.userId,
                        CallerName = callerInfo.userName,
                        CallerIpAddress = httpCallerInfo.CallerIPAddress,
                        CallerUserAgent = httpCallerInfo.CallerUserAgent,
                        Event = "Unable to get token using provided credentials",
                        ExecutionStartTimeUtc = execTimeStartUtc,
                        ExecutionEndTimeUtc = DateTime.UtcNow
                    }
                );

                // A null token is reported as 403 USER_LOCKED_OR_DELETED, the same code
                // getUsingExistingToken uses.
                var errorResponse = request.CreateErrorResponse(HttpStatusCode.Forbidden, ExtendedError.Create(ErrorCode.USER_LOCKED_OR_DELETED_403).ToString());
                request.Dispose();
                return ResponseMessage(errorResponse);

            }

            // The success audit is awaited before the token is returned. An exception here
            // surfaces as 500 through the caller's catch.
            await emaAuditLogger.LogAuditAsync(
                new EmaAuditLogEntry
                {
                    Source = LogEventSource.WebApi,
                    Action = LogEventAction.Login,
                    TenantId = callerInfo.tenantId,
                    Uri = httpCallerInfo.Uri,
                    ResourceType = LogResourceType.BEARER_TOKEN,
                    CallerId = callerInfo.userId,
                    CallerName = callerInfo.userName,
                    CallerIpAddress = httpCallerInfo.CallerIPAddress,
                    CallerUserAgent = httpCallerInfo.CallerUserAgent,
                    Event = "Successfully issued a new bearer token",
                    ExecutionStartTimeUtc = execTimeStartUtc,
                    ExecutionEndTimeUtc = DateTime.UtcNow
                }
            );

            request.Dispose();
            return Ok(accessToken);
        }

        /// <summary>
        /// Deletes the current token that is in use by this Identity. 
        /// </summary>
        /// <returns>Returns a NoContent HTTP message if delete succeeds</returns>
        /// <remarks>
        /// This will mark the currently in use token as deleted, as well as delete the claims identity associated with it.
        /// Another token will need to be re-issued after deleting it. 
        /// 
        /// 
        /// | Implementation Notes  | |
        /// | ------------- |-------------|
        /// | Authentication: | Windows Authentication
        /// | Http Method:    | DELETE |
        /// | Required roles: | User, Tech, Manager, Admin, Primary Admin |
        /// | Recommended sub role:| N/A |
        /// | Required scope: |USE, ADMINISTER |
        /// | Errors: |  **400 Bad Request** - The bearer token is invalid  |                        
        /// | | **401 Unauthorized** - The user does not have a valid bearer token or is unauthorized to use this Api. Only valid users who are logged into Commandcenter or Web Application can use this Api|
        /// |  | **403 Permission Denied** - User does not have the Authorization to Use or Administrator this Api|
        /// </remarks>
        [Obsolete]
        [BuiltInRoleAuthorizationFilter(new[]
        {
            RolesRepository.RoleEnum.EndpointGroupsUser, RolesRepository.RoleEnum.EndpointGroupsCreator,
            RolesRepository.RoleEnum.AccountManager, RolesRepository.RoleEnum.TenantAdministrator,
            RolesRepository.RoleEnum.GlobalAdministrator
        })]
        [ScopeAuthorizationFilter(new[] { CC_ScopeEnum.EndpointManager, CC_ScopeEnum.TenantManager })]
        [Route("disableExistingToken")]
        [HttpDelete]
        public async Task<IHttpActionResult> DeleteUsingExistingToken()
        {
            var execTimeStartUtc = DateTime.UtcNow;
            // Resolved outside the try because the catch logs callerIdentity.userName. It is null
            // for a caller whose user record is gone; the audit entries then carry no caller.
            var callerIdentity = callerInfoHelper.GetCallerUserInfo(RequestContext.Principal.Identity);
            var httpCallerInfo = emaAuditLogger.GetHttpCallerInfo(Request);
            try
            {
                // A false result, not an exception, means the token was not deleted. It is audited
                // and answered with a 500 that has no body.
                if (accessTokenRepository.DeleteUserTokenByContext(HttpContext.Current))
                {
                    await emaAuditLogger.LogAuditAsync(
                        new EmaAuditLogEntry
                        {
                            Source = LogEventSource.WebApi,
                            Action = LogEventAction.Logout,
                            TenantId = callerIdentity?.tenantId,
                            Uri = httpCallerInfo.Uri,
                            ResourceType = LogResourceType.BEARER_TOKEN,
                            CallerId = callerIdentity?.userId,
                            CallerName = callerIdentity?.userName,
                            CallerIpAddress = httpCallerInfo.CallerIPAddress,
                            CallerUserAgent = httpCallerInfo.CallerUserAgent,
                            Event = "Token deleted",
                            ExecutionStartTimeUtc = execTimeStartUtc,
                            ExecutionEndTimeUtc = DateTime.UtcNow
                        }
                    );

                    // 204 carries no body. The caller must obtain a new token afterwards, since
                    // the remarks say the one in use is now invalid.
                    return StatusCode(HttpStatusCode.NoContent);
                }

                await emaAuditLogger.LogAuditAsync(
                    new EmaAuditLogEntry
                    {
                        Source = LogEventSource.WebApi,
                        Action = LogEventAction.Logout,
                        TenantId = callerIdentity?.tenantId,
                        Uri = httpCallerInfo.Uri,
                        ResourceType = LogResourceType.BEARER_TOKEN,
                        CallerId = callerIdentity?.userId,
                        CallerName = callerIdentity?.userName,
                        CallerIpAddress = httpCallerInfo.CallerIPAddress,
                        CallerUserAgent = httpCallerInfo.CallerUserAgent,
                        Event = "Unable to delete token",
                        ExecutionStartTimeUtc = execTimeStartUtc,
                        ExecutionEndTimeUtc = DateTime.UtcNow
                    }
                );

                // InternalServerError without an exception sends no error details to the client.
                return InternalServerError();
            }
            catch (Exception e)
            {

                // Logged through NLog only. The audit log has no entry for this failure.
                WebApiLogger.GetNLogger().Error(e, "Error trying to delete Token for user "+ callerIdentity?.userName);
                return InternalServerError(e);
            }
        }

        /// <summary>
        /// Create a CSRF Token. Checks whether the OAuth authentication bearer token provided in the header of the request is a valid token.
        /// If valid, returns a new valid CSRF token in the cookie. if not, it returns an error code. 
        /// </summary>
        /// <returns>A new valid access token</returns>
        /// <remarks>
        /// ## **Method summary** ##
        /// 
        /// Checks whether the user has sent a valid token to request a new one. The user must be currently in the Commandcenter or
        /// Web application. 
        ///
        /// Returns a new valid authentication token.
        /// 
        /// **Note:** 
        /// The token that was used for this operation with immediately become invalid once the operation is complete. 
        /// 
        /// | Implementation Notes  | |
        /// | ------------- |-------------|
        /// | Authentication: | Windows Authentication
        /// | Http Method:    | GET |
        /// | Required roles: | User, Tech, Manager, Admin, Primary Admin |
        /// | Recommended sub role:| N/A |
        /// | Required scope: | USE, ADMINISTER |
        /// | Errors: |  **400 Bad Request** - The bearer token is invalid  |                        
        /// | | **401 Unauthorized** - The user does not have a valid bearer token or is unauthorized to use this Api. Only valid users who are logged into Commandcenter or Web Application can use this Api|
        /// </remarks>
        [Obsolete]
        [BuiltInRoleAuthorizationFilter(new[]
        {
            RolesRepository.RoleEnum.EndpointGroupsUser, RolesRepository.RoleEnum.EndpointGroupsCreator,
            RolesRepository.RoleEnum.AccountManager, RolesRepository.RoleEnum.TenantAdministrator,
            RolesRepository.RoleEnum.GlobalAdministrator
        })]
        [ScopeAuthorizationFilter(new[] { CC_ScopeEnum.EndpointManager, CC_ScopeEnum.TenantManager })]
        [Route("getCSRFToken")]
        [HttpGet]
        public async Task<IHttpActionResult> getCSRFToken()
        {
            var execTimeStartUtc = DateTime.UtcNow;
            // Resolved outside the try because the catch logs callerIdentity.userName.
            var callerIdentity = callerInfoHelper.GetCallerUserInfo(RequestContext.Principal.Identity);
            var httpCallerInfo = emaAuditLogger.GetHttpCallerInfo(Request);
            try
            {
                // Success is answered with 204 and no body. Any token the repository creates is
                // not returned in the response content.
                if (accessTokenRepository.CreateCSRFTokenByContext(HttpContext.Current))
                {
                    await emaAuditLogger.LogAuditAsync(
                        new EmaAuditLogEntry
                        {
                            Source = LogEventSource.WebApi,
                            Action = LogEventAction.Login,
                            //we can't look up cluster from the caller, as they are already authenticated so they are using
                            //a machine name or ip and similar 
                            TenantId = callerIdentity?.tenantId,
                            Uri = httpCallerInfo.Uri,
                            ResourceType = LogResourceType.BEARER_TOKEN,
                            CallerId = callerIdentity?.userId,
                            CallerName = callerIdentity?.userName,
                            CallerIpAddress = httpCallerInfo.CallerIPAddress,
                            CallerUserAgent = httpCallerInfo.CallerUserAgent,
                            Event = "CSRF token created",
                            ExecutionStartTimeUtc = execTimeStartUtc,
                            ExecutionEndTimeUtc = DateTime.UtcNow
                        }
                    );

                    return StatusCode(HttpStatusCode.NoContent);
                }

                await emaAuditLogger.LogAuditAsync(
                    new EmaAuditLogEntry
                    {
                        Source = LogEventSource.WebApi,
                        Action = LogEventAction.Login,
                        //we can't look up cluster from the caller, as they are already authenticated so they are using
                        //a machine name or ip and similar 
                        TenantId = callerIdentity?.tenantId,
                        Uri = httpCallerInfo.Uri,
                        ResourceType = LogResourceType.BEARER_TOKEN,
                        CallerId = callerIdentity?.userId,
                        CallerName = callerIdentity?.userName,
                        CallerIpAddress = httpCallerInfo.CallerIPAddress,
                        CallerUserAgent = httpCallerInfo.CallerUserAgent,
                        Event = "Unable to create CSRF token",
                        ExecutionStartTimeUtc = execTimeStartUtc,
                        ExecutionEndTimeUtc = DateTime.UtcNow
                    }
                );


                // A false result from the repository is answered with 400
                // EMASECURECOOKIE_REQUIRED, after the failure has been audited.
                return BadRequest(ExtendedError.Create(ErrorCode.EMASECURECOOKIE_REQUIRED_400).ToString());

            }
            catch (Exception e)
            {
                // Logged through NLog only. No audit entry is written when creating the CSRF token
                // throws.
                WebApiLogger.GetNLogger().Error(e, "Error trying to create CSRF token for user " + callerIdentity?.userName);
                return InternalServerError(e);
            }

        }
    }
}
