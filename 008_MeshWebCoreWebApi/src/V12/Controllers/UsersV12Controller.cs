/*
 * Serves the v12 user endpoints for listing, creating, reading by id or by name, updating,
 * resetting passwords and deleting users. Most actions resolve the caller from the request
 * principal, answer 401 when no user record matches or the caller is not Valid, then load the
 * caller's role and ask the user manager wrapper whether that caller may see and act on the target
 * user. A target the caller may not see gives 404, and a visible target the caller may not act on
 * gives 403. Changes are written to the identity store through _usersProvider and to the user-role
 * store through _userManagerWrapper, and successful writes are audited through _emaAuditLogger. A
 * role with SysRoleId 0 is treated as Global Administrator, and IsLastGlobalAdmin stops the last
 * such non-AD account from being demoted or deleted.
 */
using System;
using System.Collections.Generic;
using System.Data.Entity;
using System.Data.Entity.Infrastructure;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Mail;
using System.Security.Principal;
using System.Threading.Tasks;
using System.Web;
using System.Web.Http;
using System.Web.Http.Description;
using System.Web.Http.ModelBinding;
using MeshServersCommon;
using MeshServersCommon.code.Logging;
using MeshServersCommon.code.ServerSettings;
using MeshServersCommon.code.SecretPolicy;
using static MeshServersCommon.code.Globals;
using static MeshServersCommon.MeshDatabase;
using MeshServersCommon.UserRoleSystem.Models;
using MeshServersCommon.UserRoleSystem.Repositories;

using MeshWebCore.Identity.Models;
using MeshWebCore.WebApi.Filters;
using MeshWebCore.WebApi.UserRoleWrappers;
using MeshWebCore.WebApi;
using MeshWebCore.WebApi.Helpers;
using MeshWebCore.WebApi.V12.Models;
using MeshWebCore.WebApi.V12.Models.Repositories;
using MeshWebCore.WebApi.Loggers;
using MeshWebCore.WebApi.WebToolsWrappers;

using static MeshServersCommon.UserRoleSystem.Repositories.AllowedActionsRepository;

using User = MeshServersCommon.UserRoleSystem.Models.User;
using NewUser = MeshWebCore.WebApi.Models.NewUser;
using ResetPassword = MeshWebCore.WebApi.Models.ResetPassword;
using UserSummary = MeshWebCore.WebApi.Models.UserSummary;
using Role = MeshServersCommon.UserRoleSystem.Models.Role;

namespace MeshWebCore.WebApi.V12.Controllers
{
    /// <summary>
    /// Provides Create / Read / Update / Delete operations on Users.
    /// </summary>
    [RouteMultiPrefix("api/v12/users")]
    public class UsersV12Controller : ApiController
    {
        /// <summary>
        /// The users repository
        /// </summary>
        private readonly IUsersRepository _usersRepository;
        /// <summary>
        /// The users provider
        /// </summary>
        private readonly IUsersProvider _usersProvider;
        /// <summary>
        /// The caller information helper
        /// </summary>
        private readonly ICallerInfoHelper _callerInfo;
        /// <summary>
        /// The user manager wrapper.
        /// </summary>
        private readonly IUserManagerWrapper _userManagerWrapper;
        /// <summary>
        /// The role manager wrapper.
        /// </summary>
        private readonly IRoleManagerWrapper _roleManagerWrapper;
        /// <summary>
        /// The web tools wrapper.
        /// </summary>
        private readonly IWebToolsWrapper _webToolsWrapper;
        /// <summary>
        /// The ema audit logger.
        /// </summary>
        private readonly IEmaAuditLogger _emaAuditLogger;
        /// <summary>
        /// The execute start time
        /// </summary>
        private readonly DateTime execStartTime;
        /// <summary>
        /// The access token repository.
        /// </summary>
        private readonly IAccessTokenRepository _accessTokenRepository;
        /// <summary>
        /// The client credentials repository.
        /// </summary>
        private readonly IClientCredentialsRepository _clientCredentialsRepository;

        /// <summary>
        /// The secret policy enforcer
        /// </summary>
        private readonly ISecretPolicyEnforcer _secretPolicyEnforcer;

        /// <summary>
        /// The secret policy getter.
        /// </summary>
        private readonly ISecretPolicyGetter _secretPolicyGetter;

        /// <summary>
        /// The authentication tools.
        /// </summary>
        private readonly IAuthenticationTools _authenticationTools;

        public UsersV12Controller()
        {

        }

        public UsersV12Controller(IUsersRepository usersRepository, IUsersProvider usersProvider, ICallerInfoHelper callerInfoHelper, 
            IUserManagerWrapper userManagerWrapper, IRoleManagerWrapper roleManagerWrapper, IWebToolsWrapper webToolsWrapper, 
            IEmaAuditLogger emaAuditLogger, IAccessTokenRepository accessTokenRepository, IClientCredentialsRepository clientCredentialsRepository,
            ISecretPolicyEnforcer secretPolicyEnforcer, ISecretPolicyGetter secretPolicyGetter, IAuthenticationTools authenticationTools)
        {
            _usersRepository = usersRepository;
            _usersProvider = usersProvider;
            _callerInfo = callerInfoHelper;

            _userManagerWrapper = userManagerWrapper;
            _roleManagerWrapper = roleManagerWrapper;
            _webToolsWrapper = webToolsWrapper;

            _emaAuditLogger = emaAuditLogger;

            // Stamped once per controller instance and used as ExecutionStartTimeUtc in every
            // audit entry this controller writes. Web API builds one controller per request, so
            // the logged span runs from construction to the moment each entry is built.
            execStartTime = DateTime.UtcNow;

            _accessTokenRepository = accessTokenRepository;
            _clientCredentialsRepository = clientCredentialsRepository;

            _secretPolicyEnforcer = secretPolicyEnforcer;
            _secretPolicyGetter = secretPolicyGetter;

            _authenticationTools = authenticationTools;
        }

        /// <summary>
        /// API call preferring the use of GetSummariesCollection on future code revisions. Returns a list of users.
        /// </summary>
        /// <returns></returns>
        [Obsolete]
        [Route("")]
        [HttpGet]
        [BuiltInRoleAuthorizationFilter(RolesRepository.RoleEnum.GlobalAdministrator, RolesRepository.RoleEnum.TenantAdministrator,
        RolesRepository.RoleEnum.AccountManager, RolesRepository.RoleEnum.EndpointGroupsCreator)]
        [ScopeAuthorizationFilter(CC_ScopeEnum.TenantManager)]
        [ResponseType(typeof(List<UserSummary>))]
        public async Task<IHttpActionResult> GetSummariesCollection()
        {
            // Starts empty and only gains users that pass the visibility test below, so a caller
            // who may read nobody gets 200 with an empty list rather than an error.
            List<UserSummary> users = new List<UserSummary>();

            // A null result means no user record matches the authenticated identity, so it is
            // logged as a possibly deleted caller and rejected before any data is read.
            var callerInfo = _callerInfo.GetCallerUserInfo(RequestContext.Principal.Identity);
            if (callerInfo is null)
            {
                WebApiLogger.GetNLogger().Error("Error occurred while getting all the users: caller might be deleted");
                return Unauthorized();
            }

            // The caller record is loaded again so that its Valid flag can be checked. A caller
            // whose Valid is false is treated as locked and gets 401 even though its token was
            // accepted.
            User caller = _userManagerWrapper.GetUserById(callerInfo.userId);
            if (!caller.Valid)
            {
                WebApiLogger.GetNLogger().Error("Error occurred while getting all the users: caller might be locked");
                return Unauthorized();
            }

            // Loaded once before the loop and reused in every per-user permission check below.
            var callerRole = _userManagerWrapper.GetRoleByUserId(callerInfo.userId);
            try
            {
                // Global Administrator status is taken from the role carried in callerInfo, not
                // from callerRole. A Global Administrator sees every user returned by the
                // repository, whatever the permission check says.
                bool isCallerGA = callerInfo.role == RolesRepository.RoleEnum.GlobalAdministrator;

                // A caller without a tenant queries with Guid.Empty, the same key
                // IsLastGlobalAdmin uses. CreateUser stores Global Administrators with a null
                // TenantId. A failed repository result is logged with its message and answered
                // with 500.
                var tenantUsers = _usersRepository.GetTenantUsers(callerInfo.tenantId ?? Guid.Empty);
                if (!tenantUsers.Success)
                {
                    WebApiLogger.GetNLogger(callerInfo.userId).Error("Error occurred calling GetTenantUsers: " + tenantUsers.Message);
                    return InternalServerError();
                }

                // The result is cast with as. If Result is not a List<User>, the cast yields null
                // and the loop throws, which the handler below turns into 500.
                List<User> lstUsers = tenantUsers.Result as List<User>;
                foreach (var user in lstUsers)
                {
                    // The role is fetched per user, so listing N users makes N role lookups in
                    // addition to the permission checks.
                    var userRole = _userManagerWrapper.GetRoleByUserId(user.UserId);
                    // The Read permission is computed for every user, even for a Global
                    // Administrator caller, whose result is ignored by the OR below.
                    bool isUserAllowedToGetTargetUser = _userManagerWrapper.CheckUserManagementPermissions(caller, callerRole, user, userRole, AllowedActionsEnum.Read);

                    // For example, a Global Administrator caller with three tenant users gets all
                    // three. A Tenant Administrator gets only those for which
                    // CheckUserManagementPermissions grants Read.
                    var showUser = isCallerGA || isUserAllowedToGetTargetUser;
                    if (showUser)
                    {
                        // The summary maps the stored Valid flag to Enabled and casts the numeric
                        // SysRoleId straight to RoleEnum, so the two numbering schemes must stay
                        // aligned.
                        UserSummary tmpUser = new UserSummary();
                        tmpUser.UserId = user.UserId.ToString();
                        tmpUser.Username = user.Name;
                        tmpUser.Enabled = user.Valid;
                        tmpUser.TenantId = user.TenantId;
                        tmpUser.Description = user.Description;
                        tmpUser.RoleId = userRole.RoleId;
                        tmpUser.SysRole = (RolesRepository.RoleEnum)userRole.SysRoleId;
                        users.Add(tmpUser);
                    }
                }

                // Both branches log the same outcome and differ only in the wording of the debug
                // message.
                if (!isCallerGA)
                {
                    WebApiLogger.GetNLogger(callerInfo.userId).Debug("GetUsers operation was executed correctly. Returning all users for non-Global Admin user:" + callerInfo.userName);
                }
                else
                {
                    WebApiLogger.GetNLogger(callerInfo.userId).Debug("GetUsers operation was executed correctly. Returning all users for Global Admin user:" + callerInfo.userName);
                }

                // The work above is synchronous. Task.FromResult only wraps the finished result to
                // fit the async signature.
                return await Task.FromResult(Ok(users));
            }
            catch (Exception ex)
            {
                // Any failure after caller resolution, including repository or wrapper exceptions,
                // is logged against the caller and answered with a bare 500.
                WebApiLogger.GetNLogger(callerInfo.userId).Error(ex, "Error occurred trying to retrieve users list");
                return InternalServerError();
            }
        }

        /// <summary>
        /// Creates a new User.
        /// </summary>
        /// <param name="newUser">The new user model.</param>
        /// <returns></returns>
        [Obsolete]
        [Route("")]
        [HttpPost]
        [ResponseType(typeof(WebApi.Models.User))]
        [BuiltInRoleAuthorizationFilter(RolesRepository.RoleEnum.TenantAdministrator, RolesRepository.RoleEnum.GlobalAdministrator, RolesRepository.RoleEnum.AccountManager)]
        [ScopeAuthorizationFilter(CC_ScopeEnum.TenantManager)]
        public async Task<IHttpActionResult> CreateUser(NewUser newUser)
        {
            // Captured before any await because later continuations run after
            // ConfigureAwait(false), where HttpContext.Current is not guaranteed. The captured
            // context is passed explicitly to every provider call.
            var httpContext = HttpContext.Current;

            // Check user object
            if (newUser is null)
            {
                // A missing body is reported before ModelState is checked, so the client gets the
                // specific null-model error code instead of generic validation output.
                return BadRequest(ExtendedError.Create(ErrorCode.MODEL_CANNOT_BE_NULL_400).ToString());
            }

            if (!ModelState.IsValid)
            {
                return BadRequest(ModelState);
            }

            // Creating a user in a disabled state is refused outright. Enabled must be true, and
            // it is then copied into the stored Valid flag.
            if (!newUser.Enabled)
            {
                return BadRequest(ExtendedError.Create(ErrorCode.CREATE_DISABLED_USER_NOT_ALLOWED_400).ToString());
            }

            // Get caller info
            var callerInfo = _callerInfo.GetCallerUserInfo(RequestContext.Principal.Identity);
            // Caller resolution sits outside the try because the catch handlers below log through
            // callerInfo.userId and need it to be non-null.
            if (callerInfo is null)
            {
                WebApiLogger.GetNLogger().Error("Error occurred while creating a user: caller might be deleted");
                return Unauthorized();
            }

            try
            {
                // Normalize the user name as a mail address
                var address = new MailAddress(newUser.Username);
                newUser.Username = address.Address;

                // The caller's Valid flag is checked inside the try here, unlike in the list
                // action. A locked caller still gets 401.
                User userCaller = _userManagerWrapper.GetUserById(callerInfo.userId);
                if (!userCaller.Valid)
                {
                    WebApiLogger.GetNLogger().Error("Error occurred while creating a user: caller might be locked");
                    return Unauthorized();
                }
                var callerRole = _userManagerWrapper.GetRoleByUserId(callerInfo.userId);

                // The requested role must exist. A null role gives 400 before any permission or
                // tenant logic runs.
                var newUserRole = _roleManagerWrapper.GetRoleById(newUser.RoleId);
                if (newUserRole is null)
                {
                    return BadRequest(ExtendedError.Create(ErrorCode.ROLEID_PARAMETER_INVALID_400).ToString());
                }


                // SysRoleId 0 marks a Global Administrator role, as IsLastGlobalAdmin also
                // assumes. Such roles are not tied to a tenant, so the tenant match below is
                // skipped for them.
                var isUserGlobalAdmin = newUserRole.SysRoleId is 0;

                if (!isUserGlobalAdmin)
                {
                    // A tenant role may only be given to a user of the same tenant. For example, a
                    // role owned by tenant A requested for a user of tenant B is rejected with
                    // 400.
                    if (newUserRole.TenantId != newUser.TenantId)
                    {
                        return BadRequest(ExtendedError.Create(ErrorCode.TENANTID_OF_REQUESTED_ROLE_AND_TARGET_USER_DO_NOT_MATCH_400).ToString());
                    }
                }

                // The target user is passed as null because it does not exist yet. The check is
                // whether this caller, with its role, may create any user holding newUserRole.
                var hasUserRequestedRoleCreationPermissions = _userManagerWrapper.CheckUserManagementPermissions(
                    userCaller, 
                    callerRole, 
                    null, 
                    newUserRole, 
                    AllowedActionsEnum.Create);

                if (!hasUserRequestedRoleCreationPermissions)
                {
                    WebApiLogger.GetNLogger(callerInfo.userId).Error("User " + callerInfo.userName + " does not have permision to create the target user with the selected role.");
                    return BadRequest(ExtendedError.Create(ErrorCode.CALLER_NOT_PERMITTED_TO_CREATE_USER_HAVING_SELECTED_ROLE_400).ToString());
                }

                // Only name, description and Valid come from the request. TenantId, audit fields
                // and UserId are filled in step by step below.
                var userToCreate = new MeshServersCommon.UserRoleSystem.Models.User
                {
                    Name = newUser.Username,
                    Description = newUser.Description,
                    Valid = newUser.Enabled
                };
                // Global Administrators are stored without a tenant, and any TenantId sent with
                // the request is discarded for them.
                userToCreate.TenantId = isUserGlobalAdmin ? null : newUser.TenantId;
                // Every non-Global-Administrator user needs a real tenant. Both null and
                // Guid.Empty count as missing.
                if (!isUserGlobalAdmin && (userToCreate.TenantId == null || userToCreate.TenantId == Guid.Empty))
                {
                    WebApiLogger.GetNLogger(callerInfo.userId).Error("User " + callerInfo.userName + " does not have permision to create the target user without a tenant.");
                    return BadRequest(ExtendedError.Create(ErrorCode.CALLER_NOT_PERMITTED_TO_CREATE_USER_WITHOUT_TENANTID_400).ToString());
                }
                // A caller whose own role is not SysRoleId 0 may only create users in its own
                // tenant. For example, a Tenant Administrator of tenant A asking for tenant B gets
                // 400.
                if (callerRole.SysRoleId != 0 && newUser.TenantId != callerInfo.tenantId)
                {
                    WebApiLogger.GetNLogger(callerInfo.userId).Error("User " + callerInfo.userName + " is forbidden to create a user having a different tenantId");
                    return BadRequest(ExtendedError.Create(ErrorCode.CALLER_NOT_PERMITTED_TO_CREATE_USER_WITH_SELECTED_TENANTID_400).ToString());
                }

                // The existence check runs on the normalized address, so two spellings that
                // normalize to the same address conflict with 409.
                bool existsUser = await _usersProvider.UserExistsAsync(newUser.Username);
                if (existsUser)
                {
                    return ResponseMessage(Request.CreateErrorResponse(HttpStatusCode.Conflict, ExtendedError.Create(ErrorCode.USER_NAME_CONFLICT_409).ToString()));
                }

                // Creation metadata is stamped before the identity user exists. The record itself
                // is only written after the identity step succeeds.
                userToCreate.CreatedBy = callerInfo.userId;
                userToCreate.CreatedOn = DateTime.UtcNow;

                // Attempt to create new user
                AuthType authType = _authenticationTools.GetAuthType();

                MeshIdentityUser createdIdentityUser = null;

                switch (authType)
                {
                    case AuthType.SamlAuthentication:
                        // In SAML mode the username must already exist in Azure AD. Otherwise the
                        // response is 404 and nothing has been written yet.
                        var userExists = await _authenticationTools.DoesUserExistInAzureAdAsync(newUser.Username).ConfigureAwait(false);
                        if (!userExists)
                        {
                            return NotFound();
                        }

                        createdIdentityUser = await _usersProvider.CreateIdentityUserAsync(httpContext, newUser.Username);
                        break;

                    case AuthType.WindowsAuthentication:
                        // In Windows mode the UPN must belong to the domain according to the web
                        // tools wrapper. Otherwise the response is 400.
                        if (_webToolsWrapper.IsUpnInDomain(newUser.Username))
                        {
                            createdIdentityUser = await _usersProvider.CreateIdentityUserAsync(httpContext, newUser.Username);
                        }
                        else
                        {
                            return BadRequest(ExtendedError.Create(ErrorCode.UPN_IS_NOT_IN_DOMAIN_400).ToString());
                        }
                        break;

                    default:
                        // An empty password is refused. A non-empty one must first satisfy the
                        // policy's complexity rules and then must not appear in its disallowed
                        // list, and that order decides which error code the client sees.
                        if (!string.IsNullOrEmpty(newUser.Password))
                        {
                            // Check password complexity
                            var policy = _secretPolicyGetter.GetUserPasswordPolicy();
                            bool resultPasswordPolicy = _secretPolicyEnforcer.IsSecretCompliant(newUser.Password, policy);
                            if (!resultPasswordPolicy)
                            {
                                return BadRequest(ExtendedError.Create(ErrorCode.INVALID_PASSWORD_FORMAT_400).ToString());
                            }

                            bool isPasswordInDisallowedList = _secretPolicyEnforcer.IsPasswordInDisallowedList(newUser.Password, policy);
                            if (isPasswordInDisallowedList)
                            {
                                return BadRequest(ExtendedError.Create(ErrorCode.DISALLOWED_PASSWORD_USED_400).ToString());
                            }
                            createdIdentityUser = await _usersProvider.CreateIdentityUserAsync(httpContext, newUser.Username, newUser.Password);
                        }
                        else
                        {
                            return BadRequest(ExtendedError.Create(ErrorCode.CURRENT_PASSWORD_CANNOT_BE_NULL_OR_EMPTY_400).ToString());
                        }
                        break;
                }

                // A null identity user is treated as a server failure. No user-role record has
                // been written at this point.
                if (createdIdentityUser is null)
                {
                    WebApiLogger.GetNLogger(callerInfo.userId).Error("Error occurred trying to create identity user " + newUser.Username);
                    return InternalServerError();
                }

                // The user-role record takes the identity user's Id, which is what links the two
                // stores for every later lookup by id.
                userToCreate.UserId = createdIdentityUser.Id;

                try
                {
                    // If adding the record fails, the record is deleted again as a rollback. A
                    // failed rollback is only logged, and the response is 500 either way.
                    _userManagerWrapper.AddUsers(new List<MeshServersCommon.UserRoleSystem.Models.User> { userToCreate });
                }
                catch (Exception ex)
                {
                    WebApiLogger.GetNLogger(callerInfo.userId).Error(ex, "Error occurred trying to create user " + userToCreate.Name);

                    // Perform rollback
                    try
                    {
                        _userManagerWrapper.DeleteUsers(new List<MeshServersCommon.UserRoleSystem.Models.User> { userToCreate });
                    }
                    catch
                    {
                        WebApiLogger.GetNLogger(callerInfo.userId).Error("Failed to rollback creation of " + userToCreate.Name);
                    }

                    return InternalServerError();
                }

                Models.EntityData.User createdUser;
                try
                {
                    // The user is reloaded by name so that role assignment and the response use
                    // the stored record. Any failure here or in the role update triggers the same
                    // rollback and a 500.
                    createdUser = await _usersProvider.GetUserAsync(userToCreate.Name);

                    // The map goes from role id to the user ids to place in it. For example, a
                    // role id of 7 maps to a one-element list holding the new user's id.
                    var usersPerRole = new Dictionary<int, List<Guid>>
                    {
                        { newUserRole.RoleId, new List<Guid> { createdUser.UserId } }
                    };

                    _userManagerWrapper.UpdateUsersInRoles(usersPerRole);
                }
                catch (Exception ex)
                {
                    WebApiLogger.GetNLogger(callerInfo.userId).Error(ex, "Error occurred trying to create user " + newUser.Username);

                    // Perform rollback
                    try
                    {
                        _userManagerWrapper.DeleteUsers(new List<MeshServersCommon.UserRoleSystem.Models.User> { userToCreate });
                    }
                    catch
                    {
                        WebApiLogger.GetNLogger(callerInfo.userId).Error(ex, "Error occurred trying to delete user " + newUser.Username + " during rollback operation");
                    }

                    return InternalServerError();
                }

                // Only a fully successful creation is audited. GetHttpCallerInfo supplies the
                // request URI, the caller's IP address and the caller's user agent.
                var httpCallerInfo = _emaAuditLogger.GetHttpCallerInfo(Request);

                await _emaAuditLogger.LogAuditAsync(new EmaAuditLogEntry
                {
                    Source = LogEventSource.WebApi,
                    Action = LogEventAction.NewUser,
                    TenantId = createdUser.TenantId,
                    Uri = httpCallerInfo.Uri,
                    ResourceId = createdUser.UserId.ToString(),
                    ResourceType = LogResourceType.USER,
                    ResourceName = createdUser.Name,
                    CallerId = callerInfo.userId,
                    CallerName = callerInfo.userName,
                    CallerIpAddress = httpCallerInfo.CallerIPAddress,
                    CallerUserAgent = httpCallerInfo.CallerUserAgent,
                    Event = $"Created User '{createdUser.Name}'",
                    ExecutionStartTimeUtc = execStartTime,
                    ExecutionEndTimeUtc = DateTime.UtcNow
                });

                // The response combines the reloaded stored user with the role resolved earlier,
                // so RoleId and SysRole reflect the role actually assigned.
                var user = new WebApi.Models.User
                {
                    UserId = createdUser.UserId,
                    Username = createdUser.Name,
                    CreatedOn = createdUser.CreatedOn,
                    CreatedBy = createdUser.CreatedBy,
                    ModifiedOn = createdUser.ModifiedOn,
                    ModifiedBy = createdUser.ModifiedBy,
                    Enabled = createdUser.Valid,
                    TenantId = createdUser.TenantId,
                    Description = createdUser.Description,
                    RoleId = newUserRole.RoleId,
                    SysRole = (RolesRepository.RoleEnum)newUserRole.SysRoleId
                };
                return Ok(user);
            }
            catch (FormatException ex)
            {
                // Any FormatException raised in the try, such as one from MailAddress, is reported
                // as an invalid username with 400 instead of 500.
                WebApiLogger.GetNLogger(callerInfo.userId).Error(ex, "Error occurred trying to create new user " + newUser.Username);
                return BadRequest(ExtendedError.Create(ErrorCode.INVALID_USERNAME_FORMAT_400).ToString());
            }
            catch (Exception ex)
            {
                // Other exceptions become 500 after logging. Rollback only happens in the two
                // inner handlers, not here.
                WebApiLogger.GetNLogger(callerInfo.userId).Error(ex, "Error occurred trying to create new user " + newUser.Username);
                return InternalServerError();
            }
        }

        /// <summary>
        /// API call preferring the use of getById on future code revisions. Returns data relevant to the specified user
        /// </summary>
        /// <param name="userId">The user identifier.</param>
        /// <returns></returns>
        [Obsolete]
        [Route("{userId?}")]
        [HttpGet]
        [ResponseType(typeof(WebApi.Models.User))]
        [BuiltInRoleAuthorizationFilter(RolesRepository.RoleEnum.GlobalAdministrator, RolesRepository.RoleEnum.TenantAdministrator,
            RolesRepository.RoleEnum.AccountManager, RolesRepository.RoleEnum.EndpointGroupsCreator,
            RolesRepository.RoleEnum.EndpointGroupsUser)]
        [ScopeAuthorizationFilter(CC_ScopeEnum.TenantManager)]
        public IHttpActionResult GetById(string userId = null)
        {
            // Get userId
            Guid userIdGuid;
            try
            {
                // GetUserIdGuid throws for a null or empty id, which becomes 400 below, and
                // returns Guid.Empty for unparsable text. So "abc" gives 404 and "" gives 400.
                userIdGuid = GetUserIdGuid(userId);
                if (userIdGuid == Guid.Empty)
                {
                    return NotFound(); // Empty GUIDs are accepted JSON input but not valid as User Id
                }
            }
            catch (ArgumentException)
            {
                return BadRequest(ExtendedError.Create(ErrorCode.USER_ID_INVALID_400).ToString());
            }

            // GetCallerInfo returns only Unauthorized or OK. On OK, callerInfo, caller and
            // callerRole are all set.
            var (statusCode, callerInfo, caller, callerRole) = GetCallerInfo(RequestContext.Principal.Identity, AllowedActionsEnum.Read);
            if (statusCode == HttpStatusCode.Unauthorized)
            {
                return Unauthorized();
            }

            // Returned data is secured in case an Endpoint Group User tries to obtain information about other users' data
            if (callerRole.SysRoleId == (int)RolesRepository.RoleEnum.EndpointGroupsUser && caller.UserId != userIdGuid)
            {
                // An Endpoint Groups User may only read its own record. Any other id gets 403
                // before the target is even looked up.
                WebApiLogger.GetNLogger(callerInfo.userId).Debug($"Endpoint Group User {caller} cannot get information from other users");
                return StatusCode(HttpStatusCode.Forbidden);
            }

            try
            {
                // A missing target gives 404. The lookup sits inside the try so that a store
                // exception becomes 500.
                var targetUser = _userManagerWrapper.GetUserById(userIdGuid);
                if (targetUser is null)
                {
                    WebApiLogger.GetNLogger(callerInfo.userId).Debug("User not found");
                    return NotFound();
                }

                // The target's role is needed by both checks below and by the SysRole field of the
                // response.
                Role targetUserRole = _userManagerWrapper.GetRoleByUserId(targetUser.UserId);

                // Visibility is checked before permission. A user outside the caller's reach gets
                // 404, which hides its existence. Swapping the two checks would let 403 reveal
                // that the id exists.
                if (!_userManagerWrapper.IsUserAllowedToGetTargetUser(caller, callerRole, targetUser, targetUserRole))
                {
                    return NotFound();
                }

                // A visible target still needs Read permission. Failing it gives 403.
                if (!_userManagerWrapper.CheckUserManagementPermissions(caller, callerRole, targetUser, targetUserRole, AllowedActionsEnum.Read))
                {
                    return StatusCode(HttpStatusCode.Forbidden);
                }

                WebApiLogger.GetNLogger(callerInfo.userId).Debug("Returning user details");
                // Stored Valid is exposed as Enabled, and SysRole is the numeric SysRoleId cast to
                // RoleEnum.
                var user = new WebApi.Models.User
                {
                    UserId = targetUser.UserId,
                    Username = targetUser.Name,
                    CreatedOn = targetUser.CreatedOn,
                    CreatedBy = targetUser.CreatedBy,
                    ModifiedOn = targetUser.ModifiedOn,
                    ModifiedBy = targetUser.ModifiedBy,
                    Enabled = targetUser.Valid,
                    TenantId = targetUser.TenantId,
                    Description = targetUser.Description,
                    RoleId = targetUserRole.RoleId,
                    SysRole = (RolesRepository.RoleEnum)targetUserRole.SysRoleId
                };

                return Ok(user);
            }
            catch (Exception ex)
            {
                // Any failure after the caller checks is logged against the caller and answered
                // with 500.
                WebApiLogger.GetNLogger(callerInfo.userId).Error(ex, "Error occurred trying to retrieve user details");
                return InternalServerError();
            }
        }

        /// <summary>
        /// API call preferring the use of getUserByName on future code revisions. Returns single user data by username. 
        /// </summary>
        /// <param name="username">The username.</param>
        /// <returns></returns>
        [Obsolete]
        [Route("getUserByName")]
        [HttpGet]
        [ResponseType(typeof(WebApi.Models.User))]
        [BuiltInRoleAuthorizationFilter(RolesRepository.RoleEnum.GlobalAdministrator, RolesRepository.RoleEnum.TenantAdministrator,
            RolesRepository.RoleEnum.AccountManager, RolesRepository.RoleEnum.EndpointGroupsCreator,
            RolesRepository.RoleEnum.EndpointGroupsUser)]
        [ScopeAuthorizationFilter(CC_ScopeEnum.TenantManager)]
        public async Task<IHttpActionResult> GetByName(string username = null)
        {
            if (string.IsNullOrEmpty(username))
            {
                // A null or empty name is reported with the invalid-username code rather than a
                // missing-parameter code.
                return BadRequest(ExtendedError.Create(ErrorCode.INVALID_USERNAME_FORMAT_400).ToString());
            }

            // Caller resolution stays outside the try because the catch handler logs through
            // callerInfo.userId.
            var callerInfo = _callerInfo.GetCallerUserInfo(RequestContext.Principal.Identity);
            if (callerInfo is null)
            {
                WebApiLogger.GetNLogger().Error("Error occurred while getting a user by it's name: caller might be deleted");
                return Unauthorized();
            }

            try
            {
                // The caller record is reloaded to check its Valid flag. A locked caller gets 401.
                var caller = _userManagerWrapper.GetUserById(callerInfo.userId);
                if (!caller.Valid)
                {
                    WebApiLogger.GetNLogger().Error("Error occurred while getting a user by it's name: caller might be locked");
                    return Unauthorized();
                }

                // The role decides both the Endpoint Groups User restriction below and the later
                // permission checks.
                var callerRole = _userManagerWrapper.GetRoleByUserId(callerInfo.userId);
                // Returned data is secured in case an Endpoint Group User tries to obtain information about other users' data
                if (callerRole.SysRoleId == (int)RolesRepository.RoleEnum.EndpointGroupsUser && caller.Name != username)
                {
                    // Endpoint Groups Users may only look up their own name. The comparison uses
                    // C# string inequality, which is ordinal and case-sensitive.
                    WebApiLogger.GetNLogger(callerInfo.userId).Debug("Endpoint Group User " + caller + " cannot get information from other users");
                    return StatusCode(HttpStatusCode.Forbidden);
                }

                // Obtain the identity user by its username.
                Models.EntityData.User dbUser = await _usersProvider.GetUserAsync(username);
                // The identity lookup only yields the id. A null result or an empty id is answered
                // with 404.
                if (dbUser is null || dbUser.UserId == Guid.Empty)
                {
                    WebApiLogger.GetNLogger(callerInfo.userId).Debug("User " + username + " not found");
                    return NotFound();
                }

                // Now query the DB for more detailed user info (since the Asp.net Identity user only contains basic information such as username and id)
                var targetUser = _userManagerWrapper.GetUserById(dbUser.UserId);
                // The detailed record is fetched by the identity id, so both stores must agree on
                // the id for this lookup to succeed.
                Role targetUserRole = _userManagerWrapper.GetRoleByUserId(targetUser.UserId);

                // As in GetById, a target outside the caller's reach gives 404 so that the name's
                // existence is not revealed, and a reachable target without Read permission gives
                // 403.
                if (!_userManagerWrapper.IsUserAllowedToGetTargetUser(caller, callerRole, targetUser, targetUserRole))
                {
                    return StatusCode(HttpStatusCode.NotFound);
                }

                if (!_userManagerWrapper.CheckUserManagementPermissions(caller, callerRole, targetUser, targetUserRole, AllowedActionsEnum.Read))
                {
                    return StatusCode(HttpStatusCode.Forbidden);
                }

                WebApiLogger.GetNLogger(callerInfo.userId).Debug("Returning user details");
                // The response is built from the user-role record, not from the identity record
                // used only to find the id.
                var user = new WebApi.Models.User
                {
                    UserId = targetUser.UserId,
                    Username = targetUser.Name,
                    CreatedOn = targetUser.CreatedOn,
                    CreatedBy = targetUser.CreatedBy,
                    ModifiedOn = targetUser.ModifiedOn,
                    ModifiedBy = targetUser.ModifiedBy,
                    Enabled = targetUser.Valid,
                    TenantId = targetUser.TenantId,
                    Description = targetUser.Description,
                    RoleId = targetUserRole.RoleId,
                    SysRole = (RolesRepository.RoleEnum)targetUserRole.SysRoleId
                };

                return Ok(user);
            }
            catch (Exception ex)
            {
                // Exceptions from either store are logged and answered with 500.
                WebApiLogger.GetNLogger(callerInfo.userId).Error(ex, "Error occurred trying to retrieve user details");
                return InternalServerError();
            }
        }

        /// <summary>
        /// API call preferring the use of UpdateUser on future code revisions. Updates a user's description and lock/unlock a user.
        /// Please note that role updates will still be managed by this method on future code revisions.
        /// </summary>
        /// <param name="userId">The user identifier.</param>
        /// <param name="user">The user.</param>
        /// <returns></returns>
        [Obsolete]
        [Route("{userId?}")]
        [HttpPut]
        [ResponseType(typeof(WebApi.Models.User))]
        [BuiltInRoleAuthorizationFilter(RolesRepository.RoleEnum.TenantAdministrator, RolesRepository.RoleEnum.GlobalAdministrator, RolesRepository.RoleEnum.AccountManager)]
        [ScopeAuthorizationFilter(CC_ScopeEnum.TenantManager)]
        public async Task<IHttpActionResult> UpdateUser(string userId, [FromBody] WebApi.Models.User user)
        {
            // Get userId
            Guid userIdGuid;
            // Validation runs in a fixed order: empty id gives 400, missing body gives 400,
            // unparsable id gives 404, empty GUID gives 404, disabled flag gives 400, invalid
            // model gives 400, and a path/body id mismatch gives 400.
            if (string.IsNullOrEmpty(userId))
            {
                return BadRequest(ExtendedError.Create(ErrorCode.USER_ID_INVALID_400).ToString());
            }

            // Check user object
            if (user == null)
            {
                return BadRequest(ExtendedError.Create(ErrorCode.MODEL_CANNOT_BE_NULL_400).ToString());
            }

            // An id that is not a GUID cannot match any user, so it is reported as not found
            // rather than as a bad request.
            if (!Guid.TryParse(userId, out userIdGuid))
            {
                return NotFound(); // Invalid GUID will never match a valid User Id
            }

            if (userIdGuid == Guid.Empty)
            {
                return NotFound(); // Empty GUIDs are accepted JSON input but not valid as User Id
            }

            // Enabled must be true, so this action can never lock a user. As a result,
            // isRequestingEnabledUpdate below can only be true when the stored user is currently
            // not Valid, meaning an unlock.
            if (!user.Enabled)
            {
                return BadRequest(ExtendedError.Create(ErrorCode.MANUAL_USER_LOCKING_NOT_SUPPORTED_400).ToString());
            }

            if (!ModelState.IsValid)
            {
                return BadRequest(ModelState);
            }


            // The body's UserId must equal the id in the route. Otherwise a client could address
            // one user in the path and a different one in the body.
            if (userIdGuid != user.UserId)
            {
                return BadRequest(ExtendedError.Create(ErrorCode.RESOURCEID_ON_PATH_AND_MODEL_DO_NOT_MATCH_400).ToString());
            }

            var callerInfo = _callerInfo.GetCallerUserInfo(RequestContext.Principal.Identity);
            if (callerInfo is null)
            {
                WebApiLogger.GetNLogger().Error("Error occurred while updating the user: caller might be deleted");
                return Unauthorized();
            }

            try
            {
                // Ids that belong to client credentials cannot be updated through this user
                // endpoint.
                if (_clientCredentialsRepository.IsUserIdClientCredential(userIdGuid))
                {
                    return BadRequest(ExtendedError.Create(ErrorCode.INVALID_CLIENT_CREDENTIALS_UPDATE_400).ToString());
                }

                // The caller's Valid flag is checked inside the try. A locked caller gets 401.
                var caller = _userManagerWrapper.GetUserById(callerInfo.userId);
                if (!caller.Valid)
                {
                    WebApiLogger.GetNLogger().Error("Error occurred while updating the user: caller might be locked");
                    return Unauthorized();
                }

                var callerRole = _userManagerWrapper.GetRoleByUserId(callerInfo.userId);


                // Get the user to be updated
                var targetUser = _userManagerWrapper.GetUserById(userIdGuid);
                // A missing target gives 404 before its role or permissions are examined.
                if (targetUser is null)
                {
                    return NotFound();
                }
                Role targetUserRole = _userManagerWrapper.GetRoleByUserId(userIdGuid);

                // Visibility is checked first for a 404 that hides other tenants' users, then the
                // Update permission for a 403.
                if (!_userManagerWrapper.IsUserAllowedToGetTargetUser(caller, callerRole, targetUser, targetUserRole))
                {
                    return NotFound();
                }

                if (!_userManagerWrapper.CheckUserManagementPermissions(caller, callerRole, targetUser, targetUserRole, AllowedActionsEnum.Update))
                {
                    return StatusCode(HttpStatusCode.Forbidden);
                }

                // Check that AD user is not being updated
                if (targetUser.AdGroupId != null)
                {
                    // Users tied to an AD group cannot be edited here at all, whatever fields the
                    // request changes.
                    return BadRequest(ExtendedError.Create(ErrorCode.USER_CANNOT_BE_EDITED_400).ToString());
                }

                // Description is trimmed before it is compared. A change made only of surrounding
                // whitespace therefore does not count as a description update.
                user.Description = user.Description.Trim();

                // Each flag compares the request with the stored state. For example, a body RoleId
                // of 5 against a current RoleId of 3 makes this a role update.
                bool isRequestingRoleUpdate = user.RoleId != targetUserRole.RoleId;
                bool isRequestingEnabledUpdate = user.Enabled != targetUser.Valid;
                bool isRequestingDescriptionUpdate = user.Description != targetUser.Description;

                Role newRole = null;

                if (isRequestingRoleUpdate)
                {
                    // Under SAML authentication the root account's role cannot be changed, and the
                    // request gets 403.
                    if (_authenticationTools.GetAuthType() == AuthType.SamlAuthentication && _authenticationTools.IsRootAccount(targetUser))
                    {
                        return StatusCode(HttpStatusCode.Forbidden);
                    }

                    // The requested role must exist. A null role gives 400.
                    newRole = _roleManagerWrapper.GetRoleById(user.RoleId);
                    if (newRole is null)
                    {
                        return BadRequest(ExtendedError.Create(ErrorCode.ROLEID_PARAMETER_INVALID_400).ToString());
                    }

                    // A tenant role must belong to the tenant given in the body. Global
                    // Administrator roles skip this check.
                    if (newRole.SysRoleId != 0)
                    {
                        if (newRole.TenantId != user.TenantId)
                        {
                            return BadRequest(ExtendedError.Create(ErrorCode.TENANTID_OF_REQUESTED_ROLE_AND_TARGET_USER_DO_NOT_MATCH_400).ToString());
                        }
                    }

                    bool isNewRoleGlobalAdmin = newRole.SysRoleId == 0;
                    bool isCurrentRoleGlobalAdmin = targetUserRole.SysRoleId == 0;

                    // Only a Global Administrator caller may promote someone to Global
                    // Administrator. A promoted user loses its tenant, matching how CreateUser
                    // stores Global Administrators.
                    if (isNewRoleGlobalAdmin)
                    {
                        if (callerInfo.role != RolesRepository.RoleEnum.GlobalAdministrator)
                        {
                            WebApiLogger.GetNLogger(callerInfo.userId).Error("Caller " + callerInfo.userName + " is not permitted to promote " +
                                targetUser.Name + " to global administrator.");
                            return BadRequest(ExtendedError.Create(ErrorCode.CALLER_NOT_PERMITTED_TO_UPDATE_USER_WITH_SELECTED_ROLE_ID_400).ToString());
                        }
                        targetUser.TenantId = null;
                    }
                    else if (isCurrentRoleGlobalAdmin)
                    {
                        // Demoting a Global Administrator is refused with 403 if no other non-AD
                        // Global Administrator remains. The new tenant then comes from the body
                        // and must exist.
                        if (IsLastGlobalAdmin(targetUser.UserId))
                        {
                            return StatusCode(HttpStatusCode.Forbidden);
                        }

                        if (!await _usersProvider.TenantExistsAsync(user.TenantId.Value))
                        {
                            return BadRequest(ExtendedError.Create(ErrorCode.TENANTID_PARAMETER_INVALID_400).ToString());
                        }
                        // The tenant is changed only in memory here. It is persisted by
                        // UpdateUsers below together with the other fields.
                        targetUser.TenantId = user.TenantId;
                    }
                    else if (newRole.TenantId != targetUser.TenantId)
                    {
                        WebApiLogger.GetNLogger(callerInfo.userId).Error(
                            $"Cannot update role of user {targetUser.Name} because role with ID of {newRole.RoleId} does not exist."
                        );
                        // Moving between two tenant roles requires the new role to belong to the
                        // target's current tenant. For example, a target in tenant A cannot take a
                        // role owned by tenant B.
                        return BadRequest(ExtendedError.Create(ErrorCode.TENANTID_OF_REQUESTED_ROLE_AND_TARGET_USER_DO_NOT_MATCH_400).ToString());
                    }
                    else if (newRole.SysRoleId < callerRole.SysRoleId)
                    {
                        WebApiLogger.GetNLogger(callerInfo.userId).Error(
                            $"Cannot update role of user {targetUser.Name} because {callerInfo.userId} role ID is lower than {newRole.RoleId}."
                        );
                        // A caller cannot hand out a role with a lower SysRoleId than its own. For
                        // example, a caller with SysRoleId 2 asking for a role with SysRoleId 1
                        // gets 403.
                        return StatusCode(HttpStatusCode.Forbidden);
                    }
                }

                // The fields and modification stamps are set on the in-memory record every time,
                // but they are written only when at least one flag below is true.
                targetUser.Valid = user.Enabled;
                targetUser.Description = user.Description;
                targetUser.ModifiedOn = DateTime.UtcNow;
                targetUser.ModifiedBy = callerInfo.userId;
                
                // The non-short-circuit | evaluates all three flags. Their values are unaffected
                // and the outcome equals ||.
                if (isRequestingDescriptionUpdate | isRequestingEnabledUpdate | isRequestingRoleUpdate)
                {
                    // This write also persists any TenantId change made in the role branch above,
                    // before the role mapping itself is updated.
                    _userManagerWrapper.UpdateUsers(new List<MeshServersCommon.UserRoleSystem.Models.User> { targetUser });
                }

                if (isRequestingRoleUpdate)
                {
                    try
                    {
                        var usersPerRole = new Dictionary<int, List<Guid>>
                        {
                            { user.RoleId, new List<Guid> { userIdGuid } }
                        };

                        // Role membership is changed after the user record has been written. A
                        // failure here is answered with 500, and the record update stays in place.
                        _userManagerWrapper.UpdateUsersInRoles(usersPerRole);
                    }
                    catch (Exception ex)
                    {
                        WebApiLogger.GetNLogger(callerInfo.userId).Error(ex,
                            $"Error occurred trying to update user {user.Username} with RoleId {user.RoleId}");
                        return InternalServerError();
                    }
                    // After a role change the user's access tokens are deleted, so the user must
                    // obtain new ones under the new role.
                    _accessTokenRepository.DeleteUserTokenByUserId(userIdGuid);

                    // Delete associated groups
                    if(newRole.SysRoleId <= 2 && targetUserRole.SysRoleId > 2)
                    {
                        // When the new role's SysRoleId is at most 2 and the old one was above 2,
                        // the user is removed from each of its groups, one RemoveUsersFromGroups
                        // call per group. For example, moving from SysRoleId 3 to 1 removes
                        // memberships, while moving from 2 to 1 does not.
                        _userManagerWrapper.GetUserGroups(userIdGuid).ForEach(g =>
                        {
                            var usersPerGroup = new Dictionary<int, List<Guid>>
                            {
                                { g.GroupId, new List<Guid>() { userIdGuid } }
                            };

                            _userManagerWrapper.RemoveUsersFromGroups(usersPerGroup);
                        });
                    }
                    
                }

                // One caller snapshot is shared by up to three audit entries, one for each kind of
                // change that happened.
                var httpCallerInfo = _emaAuditLogger.GetHttpCallerInfo(Request);

                if (isRequestingDescriptionUpdate)
                {
                    await _emaAuditLogger.LogAuditAsync(new EmaAuditLogEntry
                    {
                        Source = LogEventSource.WebApi,
                        Action = LogEventAction.EditUser,
                        TenantId = targetUser.TenantId,
                        Uri = httpCallerInfo.Uri,
                        ResourceId = targetUser.UserId.ToString(),
                        ResourceType = LogResourceType.USER,
                        ResourceName = targetUser.Name,
                        CallerId = callerInfo.userId,
                        CallerName = callerInfo.userName,
                        CallerIpAddress = httpCallerInfo.CallerIPAddress,
                        CallerUserAgent = httpCallerInfo.CallerUserAgent,
                        Event = $"Updated User '{targetUser.Name}': Description change",
                        ExecutionStartTimeUtc = execStartTime,
                        ExecutionEndTimeUtc = DateTime.UtcNow
                    });
                }
                if (isRequestingEnabledUpdate)
                {
                    // Because disabling is rejected earlier, this branch in practice logs
                    // "Enabled".
                    string operation = targetUser.Valid ? "Enabled" : "Disabled";
                    // The identity record's lockout state is read by name. A null result gives
                    // 500, even though the user record has already been updated.
                    UserAspAndInternalInfo aspUserInfo = MeshDatabase.GetUserAspAndInternalInfo(targetUser.Name);
                    if (aspUserInfo is null)
                    {
                        WebApiLogger.GetNLogger(callerInfo.userId).Error("Error occurred trying to get user info.");
                        return InternalServerError();
                    }
                    // Re-enabling a user also clears the identity-level lockout, when lockout
                    // applies to that account.
                    if (aspUserInfo.LockoutEnabled && targetUser.Valid)
                    {
                        MeshDatabase.UnlockUser(targetUser.UserId);
                    }
                    await _emaAuditLogger.LogAuditAsync(new EmaAuditLogEntry
                    {
                        Source = LogEventSource.WebApi,
                        Action = LogEventAction.EditUser,
                        TenantId = targetUser.TenantId,
                        Uri = httpCallerInfo.Uri,
                        ResourceId = targetUser.UserId.ToString(),
                        ResourceType = LogResourceType.USER,
                        ResourceName = targetUser.Name,
                        CallerId = callerInfo.userId,
                        CallerName = callerInfo.userName,
                        CallerIpAddress = httpCallerInfo.CallerIPAddress,
                        CallerUserAgent = httpCallerInfo.CallerUserAgent,
                        Event = $"Updated User '{targetUser.Name}': {operation}",
                        ExecutionStartTimeUtc = execStartTime,
                        ExecutionEndTimeUtc = DateTime.UtcNow
                    });
                }
                if (isRequestingRoleUpdate)
                {
                    // The role entry names the new role. newRole is always set here because the
                    // role branch above either assigns it or returns.
                    await _emaAuditLogger.LogAuditAsync(new EmaAuditLogEntry
                    {
                        Source = LogEventSource.WebApi,
                        Action = LogEventAction.EditUser,
                        TenantId = targetUser.TenantId,
                        Uri = httpCallerInfo.Uri,
                        ResourceId = targetUser.UserId.ToString(),
                        ResourceType = LogResourceType.USER,
                        ResourceName = targetUser.Name,
                        CallerId = callerInfo.userId,
                        CallerName = callerInfo.userName,
                        CallerIpAddress = httpCallerInfo.CallerIPAddress,
                        CallerUserAgent = httpCallerInfo.CallerUserAgent,
                        Event = $"Updated User '{targetUser.Name}': Role changed to '{newRole.Name}'",
                        ExecutionStartTimeUtc = execStartTime,
                        ExecutionEndTimeUtc = DateTime.UtcNow
                    });
                }

                // The user is reloaded so that the response shows the stored values. RoleId is
                // echoed from the body, and SysRole comes from the new role when one was assigned,
                // otherwise from the current role.
                var updatedUser = _userManagerWrapper.GetUserById(userIdGuid);

                var updatedUserInfo = new WebApi.Models.User
                {
                    UserId = updatedUser.UserId,
                    Username = updatedUser.Name,
                    Description = updatedUser.Description,
                    Enabled = updatedUser.Valid,
                    RoleId = user.RoleId,
                    SysRole = (RolesRepository.RoleEnum)(newRole is null ? targetUserRole.SysRoleId : newRole.SysRoleId),
                    TenantId = updatedUser.TenantId,
                    CreatedBy = updatedUser.CreatedBy,
                    CreatedOn = updatedUser.CreatedOn,
                    ModifiedBy = updatedUser.ModifiedBy,
                    ModifiedOn = updatedUser.ModifiedOn
                };
                return Ok(updatedUserInfo);
            }
            catch (Exception ex)
            {
                // Any exception after caller resolution, from either store, is logged and answered
                // with 500.
                WebApiLogger.GetNLogger(callerInfo.userId).Error(ex, "Error occurred trying to update user details");
                return InternalServerError();
            }
        }


        /// <summary>
        /// API call indicating an Identity user password.
        /// </summary>
        /// <param name="userId">The user identifier.</param>
        /// <param name="passwordInfo">The password information.</param>
        /// <returns></returns>
        [Obsolete]
        [Route("{userId?}/resetPassword")]
        [HttpPost]
        [BuiltInRoleAuthorizationFilter(RolesRepository.RoleEnum.GlobalAdministrator, RolesRepository.RoleEnum.TenantAdministrator,
            RolesRepository.RoleEnum.AccountManager, RolesRepository.RoleEnum.EndpointGroupsCreator,
            RolesRepository.RoleEnum.EndpointGroupsUser)]
        [ScopeAuthorizationFilter(CC_ScopeEnum.TenantManager)]
        [ResponseType(typeof(void))]
        public async Task<IHttpActionResult> UpdatePassword(string userId, ResetPassword passwordInfo)
        {
            // Get userId
            if (string.IsNullOrEmpty(userId))
            {
                // The checks that need no caller come first: empty id, missing body, Windows mode,
                // bad or empty GUID, model validation and password policy.
                return BadRequest(ExtendedError.Create(ErrorCode.USER_ID_INVALID_400).ToString());
            }

            // Check passwordInfo object
            if (passwordInfo == null)
            {
                return BadRequest(ExtendedError.Create(ErrorCode.MODEL_CANNOT_BE_NULL_400).ToString());
            }

            AuthType authType = _authenticationTools.GetAuthType();
            if (authType == AuthType.WindowsAuthentication)
            {
                // Passwords cannot be reset under Windows authentication. The request is rejected
                // before the id is even parsed.
                return BadRequest(ExtendedError.Create(ErrorCode.METHOD_NOT_ALLOWED_WRONG_AUTH_MODE_405).ToString());
            }

            Guid userIdGuid;
            if (!Guid.TryParse(userId, out userIdGuid))
            {
                // Text that is not a GUID cannot name a user, so the result is 404 rather than
                // 400.
                return NotFound(); // Invalid GUID will never match a valid User Id
            }

            if (userIdGuid == Guid.Empty)
            {
                return NotFound(); // Empty GUIDs are accepted JSON input but not valid as User Id
            }

            // Captured before any await so that the same context can be passed to the provider and
            // token calls below.
            var httpContext = HttpContext.Current;

            if (!ModelState.IsValid)
            {
                return BadRequest(ModelState);
            }

            // Check password complexity
            var policy = _secretPolicyGetter.GetUserPasswordPolicy();
            // The new password must pass the complexity policy and must not be in the disallowed
            // list. Because this happens before the caller is resolved, a weak password gets 400
            // even from a caller who would later be refused.
            bool resultPasswordPolicy = _secretPolicyEnforcer.IsSecretCompliant(passwordInfo.NewPassword, policy);
            if (!resultPasswordPolicy)
            {
                return BadRequest(ExtendedError.Create(ErrorCode.INVALID_PASSWORD_FORMAT_400).ToString());
            }

            bool isPasswordInDisallowedList = _secretPolicyEnforcer.IsPasswordInDisallowedList(passwordInfo.NewPassword, policy);
            if (isPasswordInDisallowedList)
            {
                return BadRequest(ExtendedError.Create(ErrorCode.DISALLOWED_PASSWORD_USED_400).ToString());
            }

            // Get caller info
            var callerInfo = _callerInfo.GetCallerUserInfo(RequestContext.Principal.Identity);
            if (callerInfo is null)
            {
                WebApiLogger.GetNLogger().Error("Error occurred while updating a user's password: caller might be deleted");
                return Unauthorized();
            }

            User targetUser = null;
            try
            {
                // Ids belonging to client credentials cannot have their password changed here.
                if (_clientCredentialsRepository.IsUserIdClientCredential(userIdGuid))
                {
                    return BadRequest(ExtendedError.Create(ErrorCode.INVALID_CLIENT_CREDENTIALS_UPDATE_400).ToString());
                }

                // A caller whose Valid flag is false is treated as locked and gets 401.
                var caller = _userManagerWrapper.GetUserById(callerInfo.userId);
                if (!caller.Valid)
                {
                    WebApiLogger.GetNLogger().Error("Error occurred while updating the user's password: caller might be locked");
                    return Unauthorized();
                }
                var callerRole = _userManagerWrapper.GetRoleByUserId(callerInfo.userId);

                // The target's role is loaded before the target's existence is confirmed. It is
                // used only in the branch for resetting another user's password.
                Role targetUserRole = _userManagerWrapper.GetRoleByUserId(userIdGuid);

                // Get the user to be updated
                targetUser = _userManagerWrapper.GetUserById(userIdGuid);

                if (targetUser is null)
                {
                    return NotFound();
                }

                // Under SAML authentication only the root account has a password that can be reset
                // here. Every other account gets 400.
                if (authType == AuthType.SamlAuthentication && !_authenticationTools.IsRootAccount(targetUser))
                {
                    return BadRequest(ExtendedError.Create(ErrorCode.METHOD_NOT_ALLOWED_WRONG_AUTH_MODE_405).ToString());
                }

                // The identity record is what ChangePasswordAsync acts on, so it is fetched for
                // both branches.
                MeshIdentityUser user = await _usersProvider.GetUserAsync(httpContext, userIdGuid);

                // A self-change needs no visibility or permission check. Supplying the current
                // password, which the three-argument ChangePasswordAsync verifies, serves as the
                // proof instead.
                if (callerInfo.userId == userIdGuid)
                {
                    // The user is updating its own password : check old password must be provided
                    if (string.IsNullOrEmpty(passwordInfo.CurrentPassword))
                    {
                        // The current password must be supplied for a self-change. A wrong one
                        // gives 400 with the bad-credentials code rather than 500.
                        return BadRequest(ExtendedError.Create(ErrorCode.CURRENT_PASSWORD_CANNOT_BE_NULL_OR_EMPTY_400).ToString());
                    }

                    if (!await _usersProvider.ChangePasswordAsync(httpContext, user, passwordInfo.CurrentPassword, passwordInfo.NewPassword))
                    {
                        WebApiLogger.GetNLogger(callerInfo.userId).Error("Error occurred when user " + callerInfo.userName + " tried to update its password");
                        return BadRequest(ExtendedError.Create(ErrorCode.PASSWORD_RESET_FAILED_DUE_TO_BAD_CREDENTIALS_400).ToString());
                    }
                    // Delete tokens associated to the target user
                    _accessTokenRepository.DeleteUserTokenByUserId(userIdGuid, httpContext);

                    var httpCallerInfo1 = _emaAuditLogger.GetHttpCallerInfo(Request);
                    await _emaAuditLogger.LogAuditAsync(new EmaAuditLogEntry
                    {
                        Source = LogEventSource.WebApi,
                        Action = LogEventAction.EditUser,
                        TenantId = targetUser.TenantId,
                        Uri = httpCallerInfo1.Uri,
                        ResourceId = targetUser.UserId.ToString(),
                        ResourceType = LogResourceType.USER,
                        ResourceName = targetUser.Name,
                        CallerId = callerInfo.userId,
                        CallerName = callerInfo.userName,
                        CallerIpAddress = httpCallerInfo1.CallerIPAddress,
                        CallerUserAgent = httpCallerInfo1.CallerUserAgent,
                        Event = $"User '{targetUser.Name}' reset its own password",
                        ExecutionStartTimeUtc = execStartTime,
                        ExecutionEndTimeUtc = DateTime.UtcNow
                    });
                    // The self-change branch returns here. The other-user branch falls through to
                    // the final 204.
                    return StatusCode(HttpStatusCode.NoContent);
                }

                else
                {
                    // The user is updating another user's password : check caller permissions
                    if (!_userManagerWrapper.IsUserAllowedToGetTargetUser(caller, callerRole, targetUser, targetUserRole))
                    {
                        // Resetting another user's password follows the same rules as an update:
                        // 404 when the target is not visible, 403 without Update permission.
                        return NotFound();
                    }

                    if (!_userManagerWrapper.CheckUserManagementPermissions(caller, callerRole, targetUser, targetUserRole, AllowedActionsEnum.Update))
                    {
                        return StatusCode(HttpStatusCode.Forbidden);
                    }

                    // The caller has the necessary permissions for resetting the target user's password
                    if (!await _usersProvider.ChangePasswordAsync(httpContext, user, passwordInfo.NewPassword))
                    {
                        WebApiLogger.GetNLogger(callerInfo.userId).Error("Error occurred trying to update user password");
                        return InternalServerError();
                    }
                    // Delete tokens associated to the target user
                    _accessTokenRepository.DeleteUserTokenByUserId(userIdGuid);

                    var httpCallerInfo2 = _emaAuditLogger.GetHttpCallerInfo(Request);
                    await _emaAuditLogger.LogAuditAsync(new EmaAuditLogEntry
                    {
                        Source = LogEventSource.WebApi,
                        Action = LogEventAction.EditUser,
                        TenantId = targetUser.TenantId,
                        Uri = httpCallerInfo2.Uri,
                        ResourceId = targetUser.UserId.ToString(),
                        ResourceType = LogResourceType.USER,
                        ResourceName = targetUser.Name,
                        CallerId = callerInfo.userId,
                        CallerName = callerInfo.userName,
                        CallerIpAddress = httpCallerInfo2.CallerIPAddress,
                        CallerUserAgent = httpCallerInfo2.CallerUserAgent,
                        Event = $"User '{callerInfo.userName}' reset the password of User '{targetUser.Name}'",
                        ExecutionStartTimeUtc = execStartTime,
                        ExecutionEndTimeUtc = DateTime.UtcNow
                    });
                }
            }
            catch (Exception ex)
            {
                // The log names the target only when it had been loaded before the failure.
                if (targetUser != null)
                {
                    WebApiLogger.GetNLogger(callerInfo.userId).Error(ex,
                        "Error occurred trying to update password of user " + targetUser.Name);
                }
                else
                {
                    WebApiLogger.GetNLogger(callerInfo.userId).Error(ex,
                        "Error occurred trying to update password, target user is null");
                }

                return InternalServerError();
            }

            // The other-user branch has no return of its own and ends here with 204.
            return StatusCode(HttpStatusCode.NoContent);
        }

        /// <summary>
        /// API call preferring the use of DeleteUser on future code revisions. Deletes the user specified.
        /// </summary>
        /// <param name="userId">The user identifier.</param>
        /// <returns></returns>
        [Obsolete]
        [Route("{userId?}")]
        [HttpDelete]
        [BuiltInRoleAuthorizationFilter(RolesRepository.RoleEnum.GlobalAdministrator, RolesRepository.RoleEnum.TenantAdministrator,
            RolesRepository.RoleEnum.AccountManager, RolesRepository.RoleEnum.EndpointGroupsCreator,
            RolesRepository.RoleEnum.EndpointGroupsUser)]
        [ScopeAuthorizationFilter(CC_ScopeEnum.TenantManager)]
        [ResponseType(typeof(void))]
        public IHttpActionResult DeleteUser(string userId = null)
        {
            // Get userId
            Guid userIdGuid;
            try
            {
                // Same id rules as GetById: null or empty gives 400, unparsable text or the empty
                // GUID gives 404.
                userIdGuid = GetUserIdGuid(userId);
                if (userIdGuid == Guid.Empty)
                {
                    return NotFound(); // Empty GUIDs are accepted JSON input but not valid as User Id
                }
            }
            catch (ArgumentException)
            {
                return BadRequest(ExtendedError.Create(ErrorCode.USER_ID_INVALID_400).ToString());
            }

            // Passing Delete only changes the wording of GetCallerInfo's log messages. The
            // permission check itself happens in IsDeleteUserForbidden.
            var (statusCode, callerInfo, caller, callerRole) = GetCallerInfo(RequestContext.Principal.Identity, AllowedActionsEnum.Delete);
            if (statusCode == HttpStatusCode.Unauthorized)
            {
                return Unauthorized();
            }

            User targetUser = null;
            try
            {
                // The client-credential check has its own handler so that a failure to verify the
                // link is logged with a specific message before the 500.
                if (_clientCredentialsRepository.IsUserIdClientCredential(userIdGuid))
                {
                    return BadRequest(ExtendedError.Create(ErrorCode.USER_DELETING_CLIENT_CREDENTIALS_400).ToString());
                }
            }
            catch (Exception ex)
            {
                WebApiLogger.GetNLogger(callerInfo.userId).Error(ex, "Error occurred trying to delete user. Unable to verify if it's linked to Client Credentials");
                return InternalServerError();
            }

            try
            {
                // Get the user to delete. 
                targetUser = _userManagerWrapper.GetUserById(userIdGuid);
                // A missing target gives 404 before its role is looked up.
                if (targetUser is null)
                {
                    WebApiLogger.GetNLogger(callerInfo.userId).Debug("User " + userIdGuid + " not found");
                    return NotFound();
                }

                Role targetUserRole = _userManagerWrapper.GetRoleByUserId(userIdGuid);

                // A target outside the caller's reach gives 404, which hides its existence, before
                // any delete rule is applied.
                if (!_userManagerWrapper.IsUserAllowedToGetTargetUser(caller, callerRole, targetUser, targetUserRole))
                {
                    return NotFound();
                }


                // Covers the Delete permission, the last-Global-Administrator guard and the SAML
                // root account. Any of them gives 403.
                if (IsDeleteUserForbidden(caller, callerRole, targetUser, targetUserRole))
                {
                    return StatusCode(HttpStatusCode.Forbidden);
                }

                // The record is deleted through the user manager wrapper, and the audit entry is
                // written afterwards with the synchronous LogAudit, since this action is not
                // async.
                _userManagerWrapper.DeleteUsers(new List<MeshServersCommon.UserRoleSystem.Models.User> { targetUser });

                var httpCallerInfo = _emaAuditLogger.GetHttpCallerInfo(Request);
                _emaAuditLogger.LogAudit(new EmaAuditLogEntry
                {
                    Source = LogEventSource.WebApi,
                    Action = LogEventAction.RemoveUser,
                    TenantId = targetUser.TenantId,
                    Uri = httpCallerInfo.Uri,
                    ResourceId = targetUser.UserId.ToString(),
                    ResourceType = LogResourceType.USER,
                    ResourceName = targetUser.Name,
                    CallerId = callerInfo.userId,
                    CallerName = callerInfo.userName,
                    CallerIpAddress = httpCallerInfo.CallerIPAddress,
                    CallerUserAgent = httpCallerInfo.CallerUserAgent,
                    Event = $"Deleted User '{targetUser.Name}'",
                    ExecutionStartTimeUtc = execStartTime,
                    ExecutionEndTimeUtc = DateTime.UtcNow
                });

                return StatusCode(HttpStatusCode.NoContent);
            }
            catch (Exception ex)
            {
                // The log names the target when it was loaded. Any exception, including one from
                // IsLastGlobalAdmin, ends as 500.
                if (targetUser != null)
                {
                    WebApiLogger.GetNLogger(callerInfo.userId).Error(ex, "Error occurred trying to delete user " + targetUser.Name);
                }
                else
                {
                    WebApiLogger.GetNLogger(callerInfo.userId).Error(ex, "Error occurred trying to delete user, target user is null");
                }

                return InternalServerError();
            }
        }

        /// <summary>
        /// Performs checks in order to validate the current target user is a Global  Administrator and if it is the last one remaining.
        /// </summary>
        /// <param name="userId">The user identifier.</param>
        /// <returns>true if is the last global administrator, false if not.</returns>
        private bool IsLastGlobalAdmin(Guid userId)
        {
            // Users are listed with Guid.Empty as the tenant key, the same key the list action
            // uses for tenantless callers, and scanned for another Global Administrator.
            var tenantUsers = _usersRepository.GetTenantUsers(Guid.Empty);
            if (!tenantUsers.Success)
            {
                WebApiLogger.GetNLogger(userId).Error("While checking for existance of another Global Admin an error occurred calling GetTenantUsers method: " + tenantUsers.Message);
                // A plain exception is thrown so that the calling action's catch block turns it
                // into its usual 500.
                throw new Exception(); // Caught by caller method to deliver a consistent response to the client
            }

            List<User> lstUsers = tenantUsers.Result as List<User>;
            // The scan returns false at the first other user whose role has SysRoleId 0 and whose
            // AdGroupId is null or empty. For example, with target A, AD-group administrator B and
            // plain administrator C, the result is false because of C. With only A and B it is
            // true.
            foreach (var user in lstUsers)
            {
                if (user.UserId != userId) // Excluded in case target user is an AD user and it is moved to another group in which uses another Role
                {
                    var role = _userManagerWrapper.GetRoleByUserId(user.UserId);
                    if (role != null && role.SysRoleId == 0 && ( user.AdGroupId == null || user.AdGroupId == Guid.Empty)) // 0 Is the SysRoleId for Global Administrator
                    {
                        return false; // There's still another Global Administrator that is not AD user
                    }
                }
            }
            // Reached when no other non-AD Global Administrator was found, including when the list
            // holds only the target.
            return true;
        }

        /// <summary>
        /// Combines the permission and last-Global-Administrator rules with the SAML rule that the
        /// root account can never be deleted.
        /// </summary>
        private bool IsDeleteUserForbidden(User caller, Role callerRole, User targetUser, Role targetUserRole)
        {
            // The permission and last-Global-Administrator test runs first. It can throw for a
            // null argument, which DeleteUser turns into 500.
            if (IsDeleteUserForbiddenDueToPermissionOrLastGa(caller, callerRole, targetUser, targetUserRole))
            {
                return true;
            }

            if (_authenticationTools.GetAuthType() == AuthType.SamlAuthentication && _authenticationTools.IsRootAccount(targetUser))
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Returns true when deletion must be refused. callerRole is not null-checked here and is
        /// only passed on to the permission check.
        /// </summary>
        private bool IsDeleteUserForbiddenDueToPermissionOrLastGa(User caller, Role callerRole, User targetUser, Role targetUserRole)
        {
            if (caller is null)
            {
                // Null arguments throw instead of returning a verdict, so a missing record never
                // counts as permission.
                throw new ArgumentNullException(nameof(caller));
            }
            if (targetUser is null)
            {
                throw new ArgumentNullException(nameof(targetUser));
            }
            if (targetUserRole is null)
            {
                throw new ArgumentNullException(nameof(targetUserRole));
            }

            // Deleting another user requires Delete permission. Deleting oneself skips the
            // permission check and goes on to the rules below.
            if (targetUser.UserId != caller.UserId && !_userManagerWrapper.CheckUserManagementPermissions(caller, callerRole, targetUser, targetUserRole, AllowedActionsEnum.Delete))
            {
                return true;
            }

            // A caller deleting itself while tied to an AD group is allowed without the
            // last-Global-Administrator guard, since IsLastGlobalAdmin only counts non-AD
            // administrators.
            if (targetUser.UserId == caller.UserId && !Helpers.Utilities.IsNullOrEmpty(caller.AdGroupId))
            {
                return false;
            }
            // If last GA, do not allow 
            if (targetUserRole.SysRoleId == 0 && IsLastGlobalAdmin(targetUser.UserId))
            {
                // Removing the last non-AD Global Administrator is refused. For example, a
                // self-deletion by the only such account returns true here.
                return true;
            }

            return false;
        }

        /// <summary>
        /// Obtains the user resource identifier as a GUID. 
        /// </summary>
        /// <param name="userId">The user identifier.</param>
        /// <returns>The GUID for the user id provided, otherwise Guid.Empty.</returns>
        private static Guid GetUserIdGuid(string userId)
        {
            // A null or empty id throws ArgumentException, which GetById and DeleteUser map to
            // 400.
            if (string.IsNullOrEmpty(userId))
            {
                // http code: 400
                throw new ArgumentException("userId");
            }

            // Unparsable text returns Guid.Empty rather than throwing. So "xyz" and the all-zero
            // GUID both reach the callers' empty-GUID branch and give 404.
            if (Guid.TryParse(userId, out Guid res))
            {
                return res;
            }

            // http code: 404
            return Guid.Empty;
        }

        /// <summary>
        /// Gets the caller information given the identity and requested action.
        /// </summary>
        /// <param name="callerIdentity">The caller identity.</param>
        /// <param name="requestedAction">The requested action.</param>
        /// <returns></returns>
        /// <exception cref="ArgumentNullException">callerIdentity</exception>
        private (HttpStatusCode, CallerUserInfo, User, Role) GetCallerInfo(IIdentity callerIdentity, AllowedActionsEnum requestedAction)
        {
            // A null identity throws rather than returning Unauthorized. Both callers call this
            // outside their try blocks.
            if (callerIdentity is null)
            {
                throw new ArgumentNullException(nameof(callerIdentity));
            }

            //Obtain caller information
            var action = requestedAction == AllowedActionsEnum.Delete ?
                        "Error occurred while deleting a user" : "Error occurred while getting a user by it's Id";

            // The requested action only picks the prefix of the log messages below. No permission
            // is checked here.
            var callerInfo = _callerInfo.GetCallerUserInfo(callerIdentity);
            if (callerInfo is null)
            {
                WebApiLogger.GetNLogger().Error(action + ": caller might be deleted");
                // On failure every other tuple element is null, so callers must test the status
                // code before using them.
                return (HttpStatusCode.Unauthorized, null, null, null);
            }

            var caller = _userManagerWrapper.GetUserById(callerInfo.userId);
            // The caller's Valid flag is read from the user-role store. Valid false is reported as
            // a locked caller.
            if (!caller.Valid)
            {
                WebApiLogger.GetNLogger().Error(action + ": caller might be locked");
                return (HttpStatusCode.Unauthorized, null, null, null);
            }

            var callerRole = _userManagerWrapper.GetRoleByUserId(callerInfo.userId);

            // Only this path returns OK, with callerInfo, caller and callerRole filled in for the
            // action's own checks.
            return (HttpStatusCode.OK, callerInfo, caller, callerRole);
        }


    }
}
