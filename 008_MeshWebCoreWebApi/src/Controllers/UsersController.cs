/*
 * Serves the users resource over HTTP: listing, creating, reading by id or by name, updating,
 * changing passwords and deleting accounts. Each action first resolves the caller through
 * _callerInfo and _userManagerWrapper and answers 401 when the caller has no stored record or its
 * Valid flag is false. Most actions on an existing user then load the target and its role. They
 * gate the work on IsUserAllowedToGetTargetUser, answering 404 when false, and on
 * CheckUserManagementPermissions, answering 403 or 400 when false. Successful writes delete access
 * tokens where roles or passwords change and record audit entries timed from execStartTime. The
 * private helpers at the end hold the shared caller lookup, id parsing and
 * last-Global-Administrator rules used by UpdateUser and DeleteUser.
 */
using MeshServersCommon.UserRoleSystem;
using MeshServersCommon.UserRoleSystem.Repositories;
using System;
using System.Collections.Generic;
using System.Net.Http.Headers;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using System.Web.Http;
using MeshWebCore.WebApi.Models;
using System.Security.Principal;
using MeshWebCore.WebApi.Helpers;
using MeshWebCore.WebApi.Loggers;
using MeshWebCore.WebApi.Models.EntityData;
using System.Web.Http.Description;
using System.Web;
using System.Web.Http.Results;
using System.Text.RegularExpressions;
using System.Net.Mail;
using MeshWebCore.Identity.Models;
using MeshServersCommon.code.SecretPolicy;
using MeshWebCore.WebApi.Filters;
using MeshWebCore.WebApi.UserRoleWrappers;
using MeshWebCore.WebApi.WebToolsWrappers;
using MeshWebCore.WebApi.Models.Repositories;
using MeshWebCore.Identity;
using MeshServersCommon.code.Logging;
using static MeshServersCommon.code.Globals;
using MeshServersCommon.code.ServerSettings;
using MeshServersCommon;
using static MeshWebCore.WebApi.Helpers.Utilities;
using User = MeshWebCore.WebApi.Models.User;
using Role = MeshServersCommon.UserRoleSystem.Models.Role;

namespace MeshWebCore.WebApi.Controllers
{
    [RouteMultiPrefix("api/v14/users")]
    [RouteMultiPrefix("api/latest/users")]
    public class UsersController : ApiController
    {
        /// <summary>
        /// The collaborators below are readonly and are assigned only by the injecting constructor.
        /// Nothing in the actions reassigns them, so every request handled by one instance sees the
        /// same set.
        /// </summary>
        private readonly IUsersRepository _usersRepository;
        private readonly IUsersProvider _usersProvider;
        private readonly ICallerInfoHelper _callerInfo;
        private readonly IUserManagerWrapper _userManagerWrapper;
        private readonly IRoleManagerWrapper _roleManagerWrapper;
        private readonly IWebToolsWrapper _webToolsWrapper;
        private readonly IEmaAuditLogger _emaAuditLogger;
        /// <summary>
        /// This is set to UTC now in the injecting constructor and copied into
        /// ExecutionStartTimeUtc of every audit entry this class writes. Each entry's recorded
        /// duration therefore runs from construction of the controller to the moment that entry is
        /// built.
        /// </summary>
        private readonly DateTime execStartTime;       //cached on first Controller invocation
        private readonly IAccessTokenRepository _accessTokenRepository;
        private readonly IClientCredentialsRepository _clientCredentialsRepository;
        private readonly ISecretPolicyEnforcer _secretPolicyEnforcer;
        private readonly ISecretPolicyGetter _secretPolicyGetter;
        private readonly IAuthenticationTools _authenticationTools;

        /// <summary>
        /// Builds an instance without dependencies. Every readonly field stays null, execStartTime
        /// stays default(DateTime), and nothing in the class assigns them later.
        /// </summary>
        public UsersController()
        {

        }

        /// <summary>
        /// Receives every collaborator the actions use and stamps execStartTime, so audit timing
        /// starts when the controller is created rather than when an individual action begins.
        /// </summary>
        public UsersController(IUsersRepository usersRepository, IUsersProvider usersProvider, ICallerInfoHelper callerInfoHelper,
            IUserManagerWrapper userManagerWrapper, IRoleManagerWrapper roleManagerWrapper, IWebToolsWrapper webToolsWrapper,
            IEmaAuditLogger emaAuditLogger, IAccessTokenRepository accessTokenRepository,
            IClientCredentialsRepository clientCredentialsRepository, ISecretPolicyEnforcer secretPolicyEnforcer, 
            ISecretPolicyGetter secretPolicyGetter,
            IAuthenticationTools authenticationTools)
        {
            _usersRepository = usersRepository;
            _usersProvider = usersProvider;
            _callerInfo = callerInfoHelper;
            _userManagerWrapper = userManagerWrapper;
            _roleManagerWrapper = roleManagerWrapper;
            _webToolsWrapper = webToolsWrapper;
            _emaAuditLogger = emaAuditLogger;
            this.execStartTime = DateTime.UtcNow;
            _accessTokenRepository = accessTokenRepository;
            _clientCredentialsRepository = clientCredentialsRepository;
            _secretPolicyEnforcer = secretPolicyEnforcer;
            _secretPolicyGetter = secretPolicyGetter;
            _authenticationTools = authenticationTools;
        }

        /// <summary>
        /// Lists the users of the caller's tenant as UserSummary objects, keeping only those the
        /// caller may Read. A caller whose CallerUserInfo role is Global Administrator keeps every
        /// user the repository returned. This role list omits EndpointGroupsUser, which GetById
        /// admits.
        /// </summary>
        [Route("")]
        [HttpGet]
        [BuiltInRoleAuthorizationFilter(RolesRepository.RoleEnum.GlobalAdministrator, RolesRepository.RoleEnum.TenantAdministrator, RolesRepository.RoleEnum.AccountManager, RolesRepository.RoleEnum.EndpointGroupsCreator)]
        [ScopeAuthorizationFilter(CC_ScopeEnum.TenantManager)]
        [ResponseType(typeof(List<UserSummary>))]
        public async Task<IHttpActionResult> GetSummariesCollection()
        {
            var users = new List<UserSummary>();

            // A null CallerUserInfo means the presented identity no longer maps to a stored user.
            // It is answered with 401 before anything else is looked up.
            var callerInfo = _callerInfo.GetCallerUserInfo(RequestContext.Principal.Identity);

            if (callerInfo == null)
            {
                WebApiLogger.GetNLogger().Error("Error occurred while getting all the users: caller might be deleted");
                return Unauthorized();
            }

            // The caller's own stored record is loaded so its Valid flag can be checked. A
            // disabled caller gets 401 here, just like a missing one.
            var caller = _userManagerWrapper.GetUserById(callerInfo.userId);
            if (!caller.Valid)
            {
                WebApiLogger.GetNLogger().Error("Error occurred while getting all the users: caller might be locked");
                return Unauthorized();
            }

            // The caller's role is loaded once, outside the loop, and reused for every per-user
            // permission check below.
            Role callerRole = _userManagerWrapper.GetRoleByUserId(callerInfo.userId);
            try
            {
                // The Global Administrator bypass uses the role carried in CallerUserInfo, not the
                // freshly loaded callerRole.
                bool callerIsGlobalAdmin = callerInfo.role == RolesRepository.RoleEnum.GlobalAdministrator;

                // A caller without a tenant, whose tenantId is null, queries with Guid.Empty, the
                // same argument IsLastGlobalAdmin passes when it scans for other Global
                // Administrators.
                var tenantUsersResult = _usersRepository.GetTenantUsers(callerInfo.tenantId != null ? (Guid)callerInfo.tenantId : Guid.Empty);

                // A failed repository result is logged with its Message and mapped to 500; no
                // partial list is returned.
                if (!tenantUsersResult.Success)
                {
                    WebApiLogger.GetNLogger(callerInfo.userId).Error("Error occurred calling GetTenantUsers: " + tenantUsersResult.Message);
                    return InternalServerError();
                }

                // Result is cast with as to a list of stored User models. Each entry's role is
                // fetched separately, so one request makes as many role lookups as there are users
                // returned, plus one permission check per user.
                foreach (var user in tenantUsersResult.Result as List<MeshServersCommon.UserRoleSystem.Models.User>)
                {
                    Role role = _userManagerWrapper.GetRoleByUserId(user.UserId);
                    // Read permission is evaluated for every user with both sides' roles. For a
                    // Global Administrator caller the value is computed, but the OR below accepts
                    // the user regardless.
                    bool callerHasPermissionOnUser = _userManagerWrapper.CheckUserManagementPermissions(caller, callerRole, user, role, AllowedActionsRepository.AllowedActionsEnum.Read);
                    if (callerIsGlobalAdmin || callerHasPermissionOnUser)
                    {
                        // SysRole is cast from the role's SysRoleId integer, so the enum member
                        // reported follows the number stored with the role.
                        users.Add(new UserSummary()
                        {
                            UserId = user.UserId.ToString(),
                            Username = user.Name,
                            Enabled = user.Valid,
                            TenantId = user.TenantId,
                            Description = user.Description,
                            RoleId = role.RoleId,
                            SysRole = (RolesRepository.RoleEnum)role.SysRoleId,
                            MfaMethod = user.MfaMethod,
                            AdGroupId = user.AdGroupId,
                            AdGroupName = user.AdGroupName
                        });
                    }
                }

                // The two branches differ only in their debug text; both return the same filtered
                // list built above.
                if (!callerIsGlobalAdmin)
                {
                    WebApiLogger.GetNLogger(callerInfo.userId).Debug("GetUsers operation was executed correctly. Returning all users for non-Global Admin user:" + callerInfo.userName);
                }

                else
                {
                    WebApiLogger.GetNLogger(callerInfo.userId).Debug("GetUsers operation was executed correctly. Returning all users for Global Admin user:" + callerInfo.userName);
                }

                // The method has no earlier await, so Task.FromResult wraps the already built 200
                // response to fit the async signature.
                return await Task.FromResult(Ok(users));
            }
            catch (Exception ex)
            {
                // Any exception inside the loop, such as one from a role lookup, discards the
                // partially built list and yields 500.
                WebApiLogger.GetNLogger(callerInfo.userId).Error(ex, "Error occurred trying to retrieve users list");
                return InternalServerError();
            }
        }

        /// <summary>
        /// Creates a user in two stores. An identity account is created through _usersProvider
        /// according to the configured authentication type. The user record and its role membership
        /// are then created through _userManagerWrapper, and the record is deleted again if a later
        /// step throws. Validation runs from body checks through role, tenant and permission checks
        /// to the uniqueness check, and nothing is written before all of them pass.
        /// </summary>
        [Route("")]
        [HttpPost]
        [ResponseType(typeof(User))]
        [BuiltInRoleAuthorizationFilter(RolesRepository.RoleEnum.TenantAdministrator, RolesRepository.RoleEnum.GlobalAdministrator, RolesRepository.RoleEnum.AccountManager)]
        [ScopeAuthorizationFilter(CC_ScopeEnum.TenantManager)]
        public async Task<IHttpActionResult> CreateUser(NewUser newUser)
        {
            // HttpContext.Current is read while still on the request thread. The captured
            // reference is handed to the provider calls below, some of which run after an await
            // that uses ConfigureAwait(false).
            var httpContext = HttpContext.Current;

            // The null body is checked before ModelState so the response carries the specific
            // error code rather than model validation output.
            if (newUser == null)
            {
                return BadRequest(ExtendedError.Create(ErrorCode.MODEL_CANNOT_BE_NULL_400).ToString());
            }

            if (!ModelState.IsValid)
            {
                return BadRequest(ModelState);
            }

            // New accounts must be enabled. A body with Enabled set to false is rejected before
            // the caller is even resolved.
            if (newUser.Enabled == false)
            {
                return BadRequest(ExtendedError.Create(ErrorCode.CREATE_DISABLED_USER_NOT_ALLOWED_400).ToString());
            }

            CallerUserInfo callerInfo = _callerInfo.GetCallerUserInfo(RequestContext.Principal.Identity);

            if (callerInfo == null)
            {
                WebApiLogger.GetNLogger().Error("Error occurred while creating a user: caller might be deleted");
                return Unauthorized();
            }

            try
            {
                // MailAddress both validates and normalises the username. A malformed value throws
                // FormatException, caught at the bottom as 400 INVALID_USERNAME_FORMAT. A
                // display-name form such as 'Name <local@domain>' is reduced to its bare address
                // part, and that value is the one checked for conflicts and stored.
                MailAddress m = new MailAddress(newUser.Username);
                newUser.Username = m.Address;

                // The caller's Valid flag is checked inside the try, unlike the listing action, so
                // an exception from this lookup becomes 500 rather than escaping.
                var caller = _userManagerWrapper.GetUserById(callerInfo.userId);
                if (!caller.Valid)
                {
                    WebApiLogger.GetNLogger().Error("Error occurred while creating a user: caller might be locked");
                    return Unauthorized();
                }

                var callerRole = _userManagerWrapper.GetRoleByUserId(callerInfo.userId);
                // The role to grant comes from the body's RoleId. An unknown id yields null and
                // therefore a 400.
                var newUserRole = _roleManagerWrapper.GetRoleById(newUser.RoleId);

                if (ReferenceEquals(newUserRole, null))
                {
                    return BadRequest(ExtendedError.Create(ErrorCode.ROLEID_PARAMETER_INVALID_400).ToString());
                }

                // A non-global role belongs to a tenant, and the body's TenantId must equal that
                // tenant. A Global Administrator role skips this test because such users are
                // stored without a tenant.
                if (newUserRole.SysRoleId != (int)RolesRepository.RoleEnum.GlobalAdministrator)
                {
                    if (newUserRole.TenantId != newUser.TenantId)
                    {
                        return BadRequest(ExtendedError.Create(ErrorCode.TENANTID_OF_REQUESTED_ROLE_AND_TARGET_USER_DO_NOT_MATCH_400).ToString());
                    }
                }

                // Create permission is checked with a null target user, since at this point only
                // the role being granted exists.
                if (!_userManagerWrapper.CheckUserManagementPermissions(caller, callerRole, null, newUserRole, AllowedActionsRepository.AllowedActionsEnum.Create))
                {
                    WebApiLogger.GetNLogger(callerInfo.userId).Error("User " + callerInfo.userName + " does not have permision to create the target user with the selected role.");
                    return BadRequest(ExtendedError.Create(ErrorCode.CALLER_NOT_PERMITTED_TO_CREATE_USER_HAVING_SELECTED_ROLE_400).ToString());
                }

                // Only the name, description and Valid come from the body here. TenantId,
                // CreatedBy, CreatedOn and UserId are filled in by the steps below once they are
                // decided.
                var userToCreate = new MeshServersCommon.UserRoleSystem.Models.User
                {
                    Name = newUser.Username,
                    Description = newUser.Description,
                    Valid = newUser.Enabled

                };
                var newUserIsGlobalAdmin = newUserRole.SysRoleId == (int)RolesRepository.RoleEnum.GlobalAdministrator;
                // A Global Administrator is always stored with a null tenant, whatever TenantId
                // the body supplied.
                userToCreate.TenantId = newUserIsGlobalAdmin ? null : newUser.TenantId;

                // This is evaluated as (not Global Administrator and TenantId null) or TenantId
                // equals Guid.Empty. For a new Global Administrator TenantId is null, which never
                // equals Guid.Empty, so the test passes. For any other role, a missing or
                // Guid.Empty tenant is refused.
                if (!newUserIsGlobalAdmin && userToCreate.TenantId == null || userToCreate.TenantId == Guid.Empty)
                {
                    WebApiLogger.GetNLogger(callerInfo.userId).Error("User " + callerInfo.userName + " does not have permision to create the target user without a tenant.");
                    return BadRequest(ExtendedError.Create(ErrorCode.CALLER_NOT_PERMITTED_TO_CREATE_USER_WITHOUT_TENANTID_400).ToString());
                }

                // Only a caller whose loaded role is Global Administrator may place the new user
                // in a tenant other than the caller's own. The comparison uses the body's TenantId
                // as sent.
                if (callerRole.SysRoleId != (int)RolesRepository.RoleEnum.GlobalAdministrator && newUser.TenantId != callerInfo.tenantId)
                {
                    WebApiLogger.GetNLogger(callerInfo.userId).Error("User " + callerInfo.userName + " is forbidden to create a user having a different tenantId");
                    return BadRequest(ExtendedError.Create(ErrorCode.CALLER_NOT_PERMITTED_TO_CREATE_USER_WITH_SELECTED_TENANTID_400).ToString());
                }

                // Uniqueness is checked against the normalised address, after all other
                // validation, and a clash is reported as 409 Conflict.
                if (await _usersProvider.UserExistsAsync(newUser.Username))
                {
                    return ResponseMessage(Request.CreateErrorResponse(HttpStatusCode.Conflict, ExtendedError.Create(ErrorCode.USER_NAME_CONFLICT_409).ToString()));
                }

                // The creation stamp uses the caller's id and the current UTC time.
                userToCreate.CreatedBy = callerInfo.userId;
                userToCreate.CreatedOn = DateTime.UtcNow;

                // The configured authentication type decides how the identity account is created.
                // SAML and Azure AD accounts get no password, and Azure AD also requires the name
                // to exist in the directory. Windows requires the UPN to belong to the domain.
                // Every other type, including unlisted ones, takes the password path.
                var authType = _authenticationTools.GetAuthType();
                MeshIdentityUser identityUser = null;

                switch (authType)
                {
                    case AuthType.SamlAuthentication:
                        identityUser = await _usersProvider.CreateIdentityUserAsync(httpContext, newUser.Username);
                        break;

                    case AuthType.AzureAdAuthentication:
                        // A name unknown to Azure AD yields 404 rather than 400. Code after this
                        // await may run without HttpContext.Current, which is why httpContext was
                        // captured at the start.
                        if (!await _authenticationTools.DoesUserExistInAzureAdAsync(newUser.Username).ConfigureAwait(false))
                        {
                            return NotFound();
                        }
                        identityUser = await _usersProvider.CreateIdentityUserAsync(httpContext, newUser.Username);
                        break;

                    case AuthType.WindowsAuthentication:
                        // A Windows account is created only for a UPN that IsUpnInDomain accepts;
                        // any other UPN is answered with 400 UPN_IS_NOT_IN_DOMAIN.
                        if (_webToolsWrapper.IsUpnInDomain(newUser.Username))
                        {
                            identityUser = await _usersProvider.CreateIdentityUserAsync(httpContext, newUser.Username);
                        }
                        else
                        {
                            return BadRequest(ExtendedError.Create(ErrorCode.UPN_IS_NOT_IN_DOMAIN_400).ToString());
                        }
                        break;

                    case AuthType.NormalAuthentication:
                    default:
                        // Password accounts need a non-empty password that satisfies the
                        // configured user password policy and is absent from its disallowed list.
                        // The two policy failures return distinct 400 codes, checked in that
                        // order.
                        if (!string.IsNullOrEmpty(newUser.Password))
                        {
                            SecretPolicy policy = _secretPolicyGetter.GetUserPasswordPolicy();
                            if (!_secretPolicyEnforcer.IsSecretCompliant(newUser.Password, policy))
                            {
                                return BadRequest(ExtendedError.Create(ErrorCode.INVALID_PASSWORD_FORMAT_400).ToString());
                            }
                            if (_secretPolicyEnforcer.IsPasswordInDisallowedList(newUser.Password, policy))
                            {
                                return BadRequest(ExtendedError.Create(ErrorCode.DISALLOWED_PASSWORD_USED_400).ToString());
                            }
                            identityUser = await _usersProvider.CreateIdentityUserAsync(httpContext, newUser.Username, newUser.Password);
                        }
                        else
                        {
                            return BadRequest(ExtendedError.Create(ErrorCode.CURRENT_PASSWORD_CANNOT_BE_NULL_OR_EMPTY_400).ToString());
                        }
                        break;
                }

                // Every switch branch either returns or assigns identityUser, so a null here means
                // the provider did not create the account.
                if (identityUser == null)
                {
                    WebApiLogger.GetNLogger(callerInfo.userId).Error("Error occurred trying to create identity user " + newUser.Username);
                    return InternalServerError();
                }

                // The stored user record takes the identity account's id, so both stores refer to
                // the user by the same Guid.
                userToCreate.UserId = identityUser.Id;

                try
                {
                    // If adding the record throws, a delete of the same record is attempted. A
                    // failure of that delete is only logged, and the request ends in 500 either
                    // way.
                    _userManagerWrapper.AddUsers(new List<MeshServersCommon.UserRoleSystem.Models.User>() { userToCreate });
                }
                catch (Exception ex)
                {
                    WebApiLogger.GetNLogger(callerInfo.userId).Error(ex, "Error occurred trying to create user " + userToCreate.Name);
                    try
                    {
                        _userManagerWrapper.DeleteUsers(new List<MeshServersCommon.UserRoleSystem.Models.User>() { userToCreate });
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
                    // The user is re-read by name to obtain the stored copy. Its UserId is then
                    // put into the requested role; UpdateUsersInRoles takes a map from role id to
                    // the list of user ids to assign.
                    createdUser = await _usersProvider.GetUserAsync(userToCreate.Name);
                    _userManagerWrapper.UpdateUsersInRoles(new Dictionary<int, List<Guid>>() { { newUserRole.RoleId, new List<Guid>() { createdUser.UserId } } });
                }

                catch (Exception ex)
                {
                    // A failure while re-reading or assigning the role also attempts to delete the
                    // record added above before returning 500.
                    WebApiLogger.GetNLogger(callerInfo.userId).Error(ex, "Error occurred trying to create user " + newUser.Username);
                    try
                    {
                        _userManagerWrapper.DeleteUsers(new List<MeshServersCommon.UserRoleSystem.Models.User>() { userToCreate });
                    }
                    catch
                    {
                        WebApiLogger.GetNLogger(callerInfo.userId).Error(ex, "Error occurred trying to delete user " + newUser.Username + " during rollback operation");
                    }
                    return InternalServerError();
                }

                // The audit entry is written only after the record and its role are both stored,
                // using the values read back from storage.
                var httpCallerInfo = _emaAuditLogger.GetHttpCallerInfo(Request);
                await _emaAuditLogger.LogAuditAsync(new EmaAuditLogEntry()
                {
                    Source = MeshDatabase.LogEventSource.WebApi,
                    Action = MeshDatabase.LogEventAction.NewUser,
                    TenantId = createdUser.TenantId,
                    Uri = httpCallerInfo.Uri,
                    ResourceId = createdUser.UserId.ToString(),
                    ResourceType = MeshDatabase.LogResourceType.USER,
                    ResourceName = createdUser.Name,
                    CallerId = callerInfo.userId,
                    CallerName = callerInfo.userName,
                    CallerIpAddress = httpCallerInfo.CallerIPAddress,
                    CallerUserAgent = httpCallerInfo.CallerUserAgent,
                    Event = $"Created User '{createdUser.Name}'",
                    ExecutionStartTimeUtc = execStartTime,
                    ExecutionEndTimeUtc = DateTime.UtcNow
                });

                // The response is built from the stored copy plus the requested role, so the
                // username returned is the normalised address.
                var user = new User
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
                WebApiLogger.GetNLogger(callerInfo.userId).Error(ex, "Error occurred trying to create new user " + newUser.Username);
                return BadRequest(ExtendedError.Create(ErrorCode.INVALID_USERNAME_FORMAT_400).ToString());
            }
            catch (Exception ex)
            {
                WebApiLogger.GetNLogger(callerInfo.userId).Error(ex, "Error occurred trying to create new user " + newUser.Username);
                return InternalServerError();
            }

        }

        /// <summary>
        /// Returns one user by id. Id parsing, caller resolution and the Endpoint Group User
        /// self-only rule run before the lookup. The target must then be within the caller's reach
        /// (404 otherwise) and readable by the caller (403 otherwise).
        /// </summary>
        [Route("{userId?}")]
        [HttpGet]
        [ResponseType(typeof(User))]
        [BuiltInRoleAuthorizationFilter(RolesRepository.RoleEnum.GlobalAdministrator, RolesRepository.RoleEnum.TenantAdministrator,
            RolesRepository.RoleEnum.AccountManager, RolesRepository.RoleEnum.EndpointGroupsCreator, RolesRepository.RoleEnum.EndpointGroupsUser)]
        [ScopeAuthorizationFilter(CC_ScopeEnum.TenantManager)]
        public IHttpActionResult GetById(string userId = null)
        {
            Guid userIdGuid;
            try
            {
                // GetUserIdGuid throws ArgumentException only for a null or empty id, which
                // becomes 400. A non-empty value that is not a Guid comes back as Guid.Empty and
                // gets 404, like an explicit Guid.Empty. For example, 'abc' yields 404 while an
                // omitted id yields 400.
                userIdGuid = GetUserIdGuid(userId);
                if (userIdGuid == Guid.Empty)
                {
                    return NotFound();
                }
            }
            catch (ArgumentException)
            {
                return BadRequest(ExtendedError.Create(ErrorCode.USER_ID_INVALID_400).ToString());
            }

            // GetCallerInfo returns a Tuple that is deconstructed into four values. When error is
            // Unauthorized the other three are null, so the return below must happen before caller
            // or role is used.
            var (error, callerInfo, caller, role) = this.GetCallerInfo(RequestContext.Principal.Identity, AllowedActionsRepository.AllowedActionsEnum.Read);
            if (error == HttpStatusCode.Unauthorized)
            {
                return Unauthorized();
            }

            // Endpoint Group Users may read only their own record. This is decided before the
            // lookup, so any other id, existing or not, gets 403.
            if (role.SysRoleId == (int)RolesRepository.RoleEnum.EndpointGroupsUser && caller.UserId != userIdGuid)
            {
                WebApiLogger.GetNLogger(callerInfo.userId).Debug("Endpoint Group User " + caller + " cannot get information from other users");
                return StatusCode(HttpStatusCode.Forbidden);
            }

            try
            {
                // A null lookup result is reported as 404 with a debug log.
                var user = _userManagerWrapper.GetUserById(userIdGuid);
                if (user == null)
                {
                    WebApiLogger.GetNLogger(callerInfo.userId).Debug("User not found");
                    return NotFound();
                }

                var targetUserRole = _userManagerWrapper.GetRoleByUserId(user.UserId);

                // A target outside the caller's reach is answered like a missing user, with 404. A
                // reachable target without Read permission gets 403 instead.
                if (!_userManagerWrapper.IsUserAllowedToGetTargetUser(caller, role, user, targetUserRole))
                {
                    return NotFound();
                }

                if (!_userManagerWrapper.CheckUserManagementPermissions(caller, role, user, targetUserRole, AllowedActionsRepository.AllowedActionsEnum.Read))
                {
                    return StatusCode(HttpStatusCode.Forbidden);
                }

                WebApiLogger.GetNLogger(callerInfo.userId).Debug("Returning user details");

                // Maps the stored model to the API model, including the MFA and AD group fields,
                // with SysRole cast from the role's integer id.
                User userModel = new User()
                {
                    UserId = user.UserId,
                    Username = user.Name,
                    CreatedOn = user.CreatedOn,
                    CreatedBy = user.CreatedBy,
                    ModifiedOn = user.ModifiedOn,
                    ModifiedBy = user.ModifiedBy,
                    Enabled = user.Valid,
                    TenantId = user.TenantId,
                    Description = user.Description,
                    RoleId = targetUserRole.RoleId,
                    SysRole = (RolesRepository.RoleEnum)targetUserRole.SysRoleId,
                    MfaMethod = user.MfaMethod,
                    AdGroupId = user.AdGroupId,
                    AdGroupName = user.AdGroupName
                };

                return Ok(userModel);

            }
            catch (Exception ex)
            {
                WebApiLogger.GetNLogger(callerInfo.userId).Error(ex, "Error occurred trying to retrieve user details");
                return InternalServerError();
            }
        }

        /// <summary>
        /// Follows the same rules as GetById, but the target is found by username through the
        /// identity provider. It is then reloaded by id from the user manager, so the permission
        /// checks and the response use the same model type as the other actions.
        /// </summary>
        [Route("getUserByName")]
        [HttpGet]
        [ResponseType(typeof(User))]
        [BuiltInRoleAuthorizationFilter(RolesRepository.RoleEnum.GlobalAdministrator, RolesRepository.RoleEnum.TenantAdministrator,
            RolesRepository.RoleEnum.AccountManager, RolesRepository.RoleEnum.EndpointGroupsCreator, RolesRepository.RoleEnum.EndpointGroupsUser)]
        [ScopeAuthorizationFilter(CC_ScopeEnum.TenantManager)]
        public async Task<IHttpActionResult> GetByName(string username = null)
        {
            // An empty or missing username is treated as a format error, 400, before the caller is
            // resolved.
            if (string.IsNullOrEmpty(username))
            {
                return BadRequest(ExtendedError.Create(ErrorCode.INVALID_USERNAME_FORMAT_400).ToString());
            }

            CallerUserInfo callerInfo = _callerInfo.GetCallerUserInfo(RequestContext.Principal.Identity);
            if (callerInfo == null)
            {
                WebApiLogger.GetNLogger().Error("Error occurred while getting a user by it's name: caller might be deleted");
                return Unauthorized();
            }

            try
            {
                var caller = _userManagerWrapper.GetUserById(callerInfo.userId);
                if (!caller.Valid)
                {
                    WebApiLogger.GetNLogger().Error("Error occurred while getting a user by it's name: caller might be locked");
                    return Unauthorized();
                }

                Role callerRole = _userManagerWrapper.GetRoleByUserId(callerInfo.userId);

                // Endpoint Group Users may query only their own name. The test is an ordinal,
                // case-sensitive string inequality, so a different casing of the caller's own name
                // is refused with 403.
                if (callerRole.SysRoleId == (int)RolesRepository.RoleEnum.EndpointGroupsUser && caller.Name != username)
                {
                    WebApiLogger.GetNLogger(callerInfo.userId).Debug($"Endpoint Group User " + caller + " cannot get information from other users");
                    return StatusCode(HttpStatusCode.Forbidden);
                }

                // Both a null result and one carrying Guid.Empty mean the name is unknown, and
                // both give 404.
                Models.EntityData.User user = await _usersProvider.GetUserAsync(username);
                if (user == null || user.UserId == Guid.Empty)
                {
                    WebApiLogger.GetNLogger(callerInfo.userId).Debug($"User " + username + " not found");
                    return NotFound();
                }

                // The user manager copy, not the provider copy, supplies every field of the
                // response and the role used in the checks.
                var targetUser = _userManagerWrapper.GetUserById(user.UserId);
                var targetUserRole = _userManagerWrapper.GetRoleByUserId(targetUser.UserId);

                if (!_userManagerWrapper.IsUserAllowedToGetTargetUser(caller, callerRole, targetUser, targetUserRole))
                {
                    return NotFound();
                }

                if (!_userManagerWrapper.CheckUserManagementPermissions(caller, callerRole, targetUser, targetUserRole, AllowedActionsRepository.AllowedActionsEnum.Read))
                {
                    return StatusCode(HttpStatusCode.Forbidden);
                }

                WebApiLogger.GetNLogger(callerInfo.userId).Debug("Returning user details");
                User userModel = new User()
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
                    SysRole = (RolesRepository.RoleEnum)targetUserRole.SysRoleId,
                    MfaMethod = targetUser.MfaMethod,
                    AdGroupId = targetUser.AdGroupId,
                    AdGroupName = targetUser.AdGroupName
                };

                return Ok(userModel);
            }
            catch (Exception ex)
            {
                WebApiLogger.GetNLogger(callerInfo.userId).Error(ex, "Error occurred trying to retrieve user details");
                return InternalServerError();
            }
        }

        /// <summary>
        /// Updates the description and role of the user named by the path id. Enabled must be true
        /// in the body, so this action can re-enable a user but never disable one. Validation,
        /// target resolution and permission checks come first. The stored record is written only if
        /// something changed, followed by role assignment, token deletion, group cleanup and one
        /// audit entry per kind of change.
        /// </summary>
        [Route("{userId?}")]
        [HttpPut]
        [ResponseType(typeof(User))]
        [BuiltInRoleAuthorizationFilter(RolesRepository.RoleEnum.TenantAdministrator, RolesRepository.RoleEnum.GlobalAdministrator, RolesRepository.RoleEnum.AccountManager)]
        [ScopeAuthorizationFilter(CC_ScopeEnum.TenantManager)]
        public async Task<IHttpActionResult> UpdateUser(string userId, [FromBody] User user)
        {
            if (string.IsNullOrEmpty(userId))
            {
                return BadRequest(ExtendedError.Create(ErrorCode.USER_ID_INVALID_400).ToString());
            }

            if (user == null)
            {
                return BadRequest(ExtendedError.Create(ErrorCode.MODEL_CANNOT_BE_NULL_400).ToString());
            }

            // Unlike GetById, a malformed id here gives 404 and only a null or empty id gives 400.
            if (!Guid.TryParse(userId, out Guid userIdGuid))
            {
                return NotFound();
            }

            if (userIdGuid == Guid.Empty)
            {
                return NotFound();
            }

            // Manual disabling is refused outright. Together with the assignment from the body
            // further down, this makes Valid true after every successful update.
            if (!user.Enabled)
            {
                return BadRequest(ExtendedError.Create(ErrorCode.MANUAL_USER_LOCKING_NOT_SUPPORTED_400).ToString());
            }

            if (!ModelState.IsValid)
            {
                return BadRequest(ModelState);
            }

            // The parsed path id must equal the UserId in the body.
            if (userIdGuid != user.UserId)
            {
                return BadRequest(ExtendedError.Create(ErrorCode.RESOURCEID_ON_PATH_AND_MODEL_DO_NOT_MATCH_400).ToString());
            }

            var callerInfo = _callerInfo.GetCallerUserInfo(RequestContext.Principal.Identity);
            if (callerInfo == null)
            {
                WebApiLogger.GetNLogger().Error("Error occurred while updating the user: caller might be deleted");
                return Unauthorized();
            }

            try
            {
                // Users that back client credentials cannot be edited here. The check runs before
                // the caller's own record is loaded.
                if (_clientCredentialsRepository.IsUserIdClientCredential(userIdGuid))
                {
                    return BadRequest(ExtendedError.Create(ErrorCode.INVALID_CLIENT_CREDENTIALS_UPDATE_400).ToString());
                }

                var caller = _userManagerWrapper.GetUserById(callerInfo.userId);
                if (!caller.Valid)
                {
                    WebApiLogger.GetNLogger().Error("Error occurred while updating the user: caller might be locked");
                    return Unauthorized();
                }

                Role callerRole = _userManagerWrapper.GetRoleByUserId(callerInfo.userId);

                // The target is loaded through the same wrapper as the caller, and its current
                // role is read separately so a role change can be detected.
                var targetUser = _userManagerWrapper.GetUserById(userIdGuid);
                if (targetUser == null)
                {
                    return NotFound();
                }

                var targetUserRole = _userManagerWrapper.GetRoleByUserId(userIdGuid);

                if (!_userManagerWrapper.IsUserAllowedToGetTargetUser(caller, callerRole, targetUser, targetUserRole))
                {
                    return NotFound();
                }

                // Update permission is judged against the target's current role, before any
                // requested role is considered.
                if (!_userManagerWrapper.CheckUserManagementPermissions(caller, callerRole, targetUser, targetUserRole, AllowedActionsRepository.AllowedActionsEnum.Update))
                {
                    return StatusCode(HttpStatusCode.Forbidden);
                }

                // Users linked to an AD group are rejected here, so the reset of the AD group
                // fields below only runs on users whose AdGroupId is already null.
                if (targetUser.AdGroupId != null)
                {
                    return BadRequest(ExtendedError.Create(ErrorCode.USER_CANNOT_BE_EDITED_400).ToString());
                }

                // The description is trimmed before comparing, so surrounding whitespace alone
                // does not count as a change: ' text ' against a stored 'text' leaves
                // isRequestingDescriptionUpdate false.
                user.Description = user.Description.Trim();
                // Each flag compares the body with the stored state, and a role change is detected
                // by RoleId alone. Because Enabled is forced true, the enabled flag is set only
                // when the stored user was disabled.
                bool isRequestingRoleUpdate = user.RoleId != targetUserRole.RoleId;
                bool isRequestingEnabledUpdate = user.Enabled != targetUser.Valid;
                bool isRequestingDescriptionUpdate = user.Description != targetUser.Description;
                Role newRole = null;
                if (isRequestingRoleUpdate)
                {
                    // Under Azure AD or SAML the root account's role cannot change. This test runs
                    // only when a role change is requested.
                    var authType = _authenticationTools.GetAuthType();
                    if (authType == AuthType.AzureAdAuthentication || authType == AuthType.SamlAuthentication)
                    {
                        if (_authenticationTools.IsRootAccount(targetUser))
                        {
                            return StatusCode(HttpStatusCode.Forbidden);
                        }
                    }

                    newRole = _roleManagerWrapper.GetRoleById(user.RoleId);
                    if (ReferenceEquals(newRole, null))
                    {
                        return BadRequest(ExtendedError.Create(ErrorCode.ROLEID_PARAMETER_INVALID_400).ToString());
                    }

                    // As in CreateUser, a non-global role must belong to the tenant named in the
                    // body.
                    if (newRole.SysRoleId != (int)RolesRepository.RoleEnum.GlobalAdministrator)
                    {
                        if (newRole.TenantId != user.TenantId)
                        {
                            return BadRequest(ExtendedError.Create(ErrorCode.TENANTID_OF_REQUESTED_ROLE_AND_TARGET_USER_DO_NOT_MATCH_400).ToString());
                        }
                    }

                    // Three cases follow: promotion to Global Administrator, demotion from it, or
                    // a move between non-global roles.
                    var newRoleIsGa = newRole.SysRoleId == (int)RolesRepository.RoleEnum.GlobalAdministrator;
                    var targetUserRoleIsGa = targetUserRole.SysRoleId == (int)RolesRepository.RoleEnum.GlobalAdministrator;
                    if (newRoleIsGa)
                    {
                        // Only a caller whose CallerUserInfo role is Global Administrator may
                        // promote; a promoted user loses its tenant.
                        if (callerInfo.role != RolesRepository.RoleEnum.GlobalAdministrator)
                        {
                            WebApiLogger.GetNLogger(callerInfo.userId).Error("Caller " + callerInfo.userName + " is not permitted to promote " + targetUser.Name + " to global administrator.");
                            return BadRequest(ExtendedError.Create(ErrorCode.CALLER_NOT_PERMITTED_TO_UPDATE_USER_WITH_SELECTED_ROLE_ID_400).ToString());
                        }

                        targetUser.TenantId = null;
                    }
                    else if (targetUserRoleIsGa)
                    {
                        // Demotion is refused with 403 when the target is the last Global
                        // Administrator not linked to an AD group, as counted by
                        // IsLastGlobalAdmin. Otherwise the body's TenantId must name an existing
                        // tenant and becomes the user's tenant.
                        if (IsLastGlobalAdmin(targetUser.UserId))
                        {
                            return StatusCode(HttpStatusCode.Forbidden);
                        }

                        if (!await _usersProvider.TenantExistsAsync(user.TenantId.Value))
                        {
                            return BadRequest(ExtendedError.Create(ErrorCode.TENANTID_PARAMETER_INVALID_400).ToString());
                        }

                        targetUser.TenantId = user.TenantId;
                    }
                    else
                    {
                        // For a move between non-global roles, the new role must belong to the
                        // user's current tenant, which stays unchanged.
                        if (newRole.TenantId != targetUser.TenantId)
                        {
                            WebApiLogger.GetNLogger(callerInfo.userId).Error($"Cannot update role of user {targetUser.Name} because role with ID of {newRole.RoleId} does not exist.");
                            return BadRequest(ExtendedError.Create(ErrorCode.TENANTID_OF_REQUESTED_ROLE_AND_TARGET_USER_DO_NOT_MATCH_400).ToString());
                        }

                        // Roles are compared by their SysRoleId numbers: a new role with a smaller
                        // number than the caller's own is refused with 403. For example, a caller
                        // whose SysRoleId is 3 may assign roles numbered 3 or higher but not 2.
                        if(newRole.SysRoleId < callerRole.SysRoleId)
                        {
                            WebApiLogger.GetNLogger(callerInfo.userId).Error($"Cannot update role of user {targetUser.Name} because {callerInfo.userId} role ID is lower than {newRole.RoleId}.");
                            return StatusCode(HttpStatusCode.Forbidden);
                        }
                    }
                }

                // These values are set on the in-memory copy in every case, but they reach storage
                // only if one of the three flags is set.
                targetUser.Valid = user.Enabled;
                targetUser.Description = user.Description;
                targetUser.ModifiedOn = DateTime.UtcNow;
                targetUser.ModifiedBy = callerInfo.userId;
                // Reset the AD group information of the user
                targetUser.AdGroupId = null;
                targetUser.AdGroupName = null;

                // Only update the user on database if there is any changes made to the user
                if (isRequestingDescriptionUpdate || isRequestingEnabledUpdate || isRequestingRoleUpdate)
                {
                    _userManagerWrapper.UpdateUsers(new List<MeshServersCommon.UserRoleSystem.Models.User>() { targetUser });
                }

                // Role assignment runs after the record update and has its own catch, so a failure
                // is logged with the requested RoleId before 500 is returned.
                if (isRequestingRoleUpdate)
                {
                    try
                    {
                        _userManagerWrapper.UpdateUsersInRoles(new Dictionary<int, List<Guid>>()
                        {
                            {user.RoleId, new List<Guid>(){ userIdGuid } }
                        });
                    }
                    catch (Exception ex)
                    {
                        WebApiLogger.GetNLogger(callerInfo.userId).Error(ex, $"Error occurred trying to update user {user.Username} with RoleId {user.RoleId}");
                        return InternalServerError();
                    }

                    // After role updated - delete access tokens for updated user
                    _accessTokenRepository.DeleteUserTokenByUserId(userIdGuid);

                    // Remove user from groups when moved from a lower role to Normal User or a higher role
                    if (newRole.SysRoleId <= (int)RolesRepository.RoleEnum.AccountManager && targetUserRole.SysRoleId > (int)RolesRepository.RoleEnum.AccountManager)
                    {
                        // The test is numeric: the new SysRoleId is at most AccountManager's value
                        // and the previous one is above it. Groups are read once, then each is
                        // passed to RemoveUsersFromGroups in its own single-entry dictionary, one
                        // call per group.
                        _userManagerWrapper.GetUserGroups(userIdGuid).ForEach(g => {
                            _userManagerWrapper.RemoveUsersFromGroups(new Dictionary<int, List<Guid>>() { { g.GroupId, new List<Guid>(){ userIdGuid } } });
                        });
                    }
                }

                // The caller's HTTP details are read once and shared by up to three audit entries,
                // written in the order description, enabled state, role.
                var httpCallerInfo = _emaAuditLogger.GetHttpCallerInfo(Request);
                if (isRequestingDescriptionUpdate)
                {
                    await _emaAuditLogger.LogAuditAsync(new EmaAuditLogEntry()
                    {
                        Source = MeshDatabase.LogEventSource.WebApi,
                        Action = MeshDatabase.LogEventAction.EditUser,
                        TenantId = targetUser.TenantId,
                        Uri = httpCallerInfo.Uri,
                        ResourceId = targetUser.UserId.ToString(),
                        ResourceType = MeshDatabase.LogResourceType.USER,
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
                    // Valid was copied from the body, which must be true, so eventMsg is always
                    // 'Enabled' when this block runs.
                    string eventMsg = targetUser.Valid ? "Enabled" : "Disabled";
                    // The login record is read to see whether lockout is enabled; a null result
                    // yields 500.
                    var attributes = MeshDatabase.GetUserAspAndInternalInfo(targetUser.Name);

                    if(attributes is null)
                    {
                        WebApiLogger.GetNLogger(callerInfo.userId).Error("Error occurred trying to get user info.");
                        return InternalServerError();
                    }

                    // Re-enabling also calls UnlockUser when the login record has LockoutEnabled
                    // set.
                    if (attributes.LockoutEnabled && targetUser.Valid)
                    {
                        MeshDatabase.UnlockUser(targetUser.UserId);
                    }

                    await _emaAuditLogger.LogAuditAsync(new EmaAuditLogEntry()
                    {
                        Source = MeshDatabase.LogEventSource.WebApi,
                        Action = MeshDatabase.LogEventAction.EditUser,
                        TenantId = targetUser.TenantId,
                        Uri = httpCallerInfo.Uri,
                        ResourceId = targetUser.UserId.ToString(),
                        ResourceType = MeshDatabase.LogResourceType.USER,
                        ResourceName = targetUser.Name,
                        CallerId = callerInfo.userId,
                        CallerName = callerInfo.userName,
                        CallerIpAddress = httpCallerInfo.CallerIPAddress,
                        CallerUserAgent = httpCallerInfo.CallerUserAgent,
                        Event = $"Updated User '{targetUser.Name}': {eventMsg}",
                        ExecutionStartTimeUtc = execStartTime,
                        ExecutionEndTimeUtc = DateTime.UtcNow
                    });
                }

                if (isRequestingRoleUpdate)
                {
                    await _emaAuditLogger.LogAuditAsync(new EmaAuditLogEntry()
                    {
                        Source = MeshDatabase.LogEventSource.WebApi,
                        Action = MeshDatabase.LogEventAction.EditUser,
                        TenantId = targetUser.TenantId,
                        Uri = httpCallerInfo.Uri,
                        ResourceId = targetUser.UserId.ToString(),
                        ResourceType = MeshDatabase.LogResourceType.USER,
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

                // The record is reloaded for the response. RoleId comes from the body, and SysRole
                // comes from newRole, or from the unchanged role when no role change was
                // requested. AD group fields are not included.
                var userUpdated = _userManagerWrapper.GetUserById(userIdGuid);
                var userModel = new User
                {
                    UserId = userUpdated.UserId,
                    Username = userUpdated.Name,
                    Description = userUpdated.Description,
                    Enabled = userUpdated.Valid,
                    RoleId = user.RoleId,
                    SysRole = (RolesRepository.RoleEnum)(newRole?.SysRoleId ?? targetUserRole.SysRoleId),
                    TenantId = userUpdated.TenantId,
                    CreatedBy = userUpdated.CreatedBy,
                    CreatedOn = userUpdated.CreatedOn,
                    ModifiedBy = userUpdated.ModifiedBy,
                    ModifiedOn = userUpdated.ModifiedOn,
                    MfaMethod = userUpdated.MfaMethod
                };

                return Ok(userModel);
            }
            catch (Exception ex)
            {
                WebApiLogger.GetNLogger(callerInfo.userId).Error(ex, "Error occurred trying to update user details");
                return InternalServerError();
            }
        }

        /// <summary>
        /// Changes a user's password. A caller changing its own password must supply the current
        /// one, while a permitted administrator sets a new one directly. Both paths delete the
        /// target's access tokens, write an audit entry and answer 204.
        /// </summary>
        [Route("{userId?}/resetPassword")]
        [HttpPost]
        [BuiltInRoleAuthorizationFilter(RolesRepository.RoleEnum.GlobalAdministrator, RolesRepository.RoleEnum.TenantAdministrator, 
            RolesRepository.RoleEnum.AccountManager, RolesRepository.RoleEnum.EndpointGroupsCreator, RolesRepository.RoleEnum.EndpointGroupsUser)]
        [ScopeAuthorizationFilter(CC_ScopeEnum.TenantManager)]
        [ResponseType(typeof(void))]
        public async Task<IHttpActionResult> UpdatePassword(string userId, ResetPassword passwordInfo)
        {
            if (string.IsNullOrEmpty(userId))
            {
                return BadRequest(ExtendedError.Create(ErrorCode.USER_ID_INVALID_400).ToString());
            }

            if (passwordInfo == null)
            {
                return BadRequest(ExtendedError.Create(ErrorCode.MODEL_CANNOT_BE_NULL_400).ToString());
            }

            // Under Windows authentication the action is refused before the id is parsed, with a
            // 400 carrying the METHOD_NOT_ALLOWED code.
            var authType = _authenticationTools.GetAuthType();
            if (authType == AuthType.WindowsAuthentication)
            {
                return BadRequest(ExtendedError.Create(ErrorCode.METHOD_NOT_ALLOWED_WRONG_AUTH_MODE_405).ToString());
            }

            if (!Guid.TryParse(userId, out Guid userIdGuid))
            {
                return NotFound();
            }

            if (userIdGuid == Guid.Empty)
            {
                return NotFound();
            }

            var httpContext = HttpContext.Current;

            if (!ModelState.IsValid)
            {
                return BadRequest(ModelState);
            }

            // The new password is checked against policy before the caller is resolved, so a
            // non-compliant password is rejected even for a caller that would later get 401.
            SecretPolicy policy = _secretPolicyGetter.GetUserPasswordPolicy();
            if (!_secretPolicyEnforcer.IsSecretCompliant(passwordInfo.NewPassword, policy))
            {
                return BadRequest(ExtendedError.Create(ErrorCode.INVALID_PASSWORD_FORMAT_400).ToString());
            }
            if (_secretPolicyEnforcer.IsPasswordInDisallowedList(passwordInfo.NewPassword, policy))
            {
                return BadRequest(ExtendedError.Create(ErrorCode.DISALLOWED_PASSWORD_USED_400).ToString());
            }

            var callerInfo = _callerInfo.GetCallerUserInfo(RequestContext.Principal.Identity);
            if (callerInfo == null)
            {
                WebApiLogger.GetNLogger().Error("Error occurred while updating a user's password: caller might be deleted");
                return Unauthorized();
            }

            MeshServersCommon.UserRoleSystem.Models.User userToModify = null;

            try
            {
                // Client credential users are excluded, as in UpdateUser.
                if (_clientCredentialsRepository.IsUserIdClientCredential(userIdGuid))
                {
                    return BadRequest(ExtendedError.Create(ErrorCode.INVALID_CLIENT_CREDENTIALS_UPDATE_400).ToString());
                }

                var caller = _userManagerWrapper.GetUserById(callerInfo.userId);
                if (!caller.Valid)
                {
                    WebApiLogger.GetNLogger().Error("Error occurred while updating the user's password: caller might be locked");
                    return Unauthorized();
                }

                Role callerRole = _userManagerWrapper.GetRoleByUserId(callerInfo.userId);
                var targetUserRole = _userManagerWrapper.GetRoleByUserId(userIdGuid);

                // A target not found by the user manager gives 404 before any identity provider
                // call.
                userToModify = _userManagerWrapper.GetUserById(userIdGuid);
                if (userToModify == null)
                {
                    return NotFound();
                }

                // Under Azure AD or SAML, only the root account may have its password changed; any
                // other target gets the METHOD_NOT_ALLOWED code.
                if (authType == AuthType.AzureAdAuthentication || authType == AuthType.SamlAuthentication)
                {
                    if (!_authenticationTools.IsRootAccount(userToModify))
                    {
                        return BadRequest(ExtendedError.Create(ErrorCode.METHOD_NOT_ALLOWED_WRONG_AUTH_MODE_405).ToString());
                    }
                }

                // ChangePasswordAsync operates on the identity-provider copy of the target. The
                // user manager copy supplies the name and tenant for the audit.
                var identityUserToModify = await _usersProvider.GetUserAsync(httpContext, userIdGuid);

                MeshServersCommon.code.Logging.HttpCallerInfo httpCallerInfo;
                Guid resourceId;

                // A caller changing its own password returns from this block before the reach and
                // permission checks, so those checks apply only when the target is someone else.
                if (callerInfo.userId == userIdGuid)
                {
                    if (string.IsNullOrEmpty(passwordInfo.CurrentPassword))
                    {
                        return BadRequest(ExtendedError.Create(ErrorCode.CURRENT_PASSWORD_CANNOT_BE_NULL_OR_EMPTY_400).ToString());
                    }

                    // This overload also takes the current password; a false result is treated as
                    // wrong credentials and answered with 400.
                    if(!await _usersProvider.ChangePasswordAsync(httpContext, identityUserToModify, 
                        passwordInfo.CurrentPassword, passwordInfo.NewPassword))
                    {
                        WebApiLogger.GetNLogger(callerInfo.userId).Error("Error occurred when user " + callerInfo.userName + " tried to update its password");
                        return BadRequest(ExtendedError.Create(ErrorCode.PASSWORD_RESET_FAILED_DUE_TO_BAD_CREDENTIALS_400).ToString());
                    }

                    // Token deletion on the self path passes httpContext, unlike the administrator
                    // path below.
                    _accessTokenRepository.DeleteUserTokenByUserId(userIdGuid, httpContext);

                    httpCallerInfo = _emaAuditLogger.GetHttpCallerInfo(Request);
                    resourceId = userToModify.UserId;
                    await _emaAuditLogger.LogAuditAsync(new EmaAuditLogEntry()
                    {
                        Source = MeshDatabase.LogEventSource.WebApi,
                        Action = MeshDatabase.LogEventAction.EditUser,
                        TenantId = userToModify.TenantId,
                        Uri = httpCallerInfo.Uri,
                        ResourceId = resourceId.ToString(),
                        ResourceType = MeshDatabase.LogResourceType.USER,
                        ResourceName = userToModify.Name,
                        CallerId = callerInfo.userId,
                        CallerName = callerInfo.userName,
                        CallerIpAddress = httpCallerInfo.CallerIPAddress,
                        CallerUserAgent = httpCallerInfo.CallerUserAgent,
                        Event = $"User '{userToModify.Name}' reset its own password",
                        ExecutionStartTimeUtc = this.execStartTime,
                        ExecutionEndTimeUtc = DateTime.UtcNow
                    });

                    return StatusCode(HttpStatusCode.NoContent);
                }

                // For another user the usual pattern applies: a target out of reach gives 404, and
                // one without Update permission gives 403.
                if (!_userManagerWrapper.IsUserAllowedToGetTargetUser(caller, callerRole, userToModify, targetUserRole))
                {
                    return NotFound();
                }

                bool hasPermission = _userManagerWrapper.CheckUserManagementPermissions(
                    caller, callerRole, userToModify, targetUserRole, AllowedActionsRepository.AllowedActionsEnum.Update);
                if (!hasPermission)
                {
                    return StatusCode(HttpStatusCode.Forbidden);
                }

                // The administrator overload takes only the new password. A false result is
                // treated as a server failure, 500, not as a credential error.
                if(!await _usersProvider.ChangePasswordAsync(httpContext, identityUserToModify, passwordInfo.NewPassword))
                {
                    WebApiLogger.GetNLogger(callerInfo.userId).Error("Error occurred trying to update user password");
                    return InternalServerError();
                }

                _accessTokenRepository.DeleteUserTokenByUserId(userIdGuid);

                httpCallerInfo = _emaAuditLogger.GetHttpCallerInfo(Request);
                resourceId = userToModify.UserId;
                await _emaAuditLogger.LogAuditAsync(new EmaAuditLogEntry()
                {
                    Source = MeshDatabase.LogEventSource.WebApi,
                    Action = MeshDatabase.LogEventAction.EditUser,
                    TenantId = userToModify.TenantId,
                    Uri = httpCallerInfo.Uri,
                    ResourceId = resourceId.ToString(),
                    ResourceType = MeshDatabase.LogResourceType.USER,
                    ResourceName = userToModify.Name,
                    CallerId = callerInfo.userId,
                    CallerName = callerInfo.userName,
                    CallerIpAddress = httpCallerInfo.CallerIPAddress,
                    CallerUserAgent = httpCallerInfo.CallerUserAgent,
                    Event = $"User '{callerInfo.userName}' reset the password of User '{userToModify.Name}'",
                    ExecutionStartTimeUtc = this.execStartTime,
                    ExecutionEndTimeUtc = DateTime.UtcNow
                });
            }
            catch (Exception ex)
            {
                // userToModify is declared outside the try so the log can name the target whenever
                // the failure came after it was loaded.
                if (userToModify != null)
                {
                    WebApiLogger.GetNLogger(callerInfo.userId).Error(ex, "Error occurred trying to update password of user " + userToModify.Name);
                }
                else
                {
                    WebApiLogger.GetNLogger(callerInfo.userId).Error(ex, "Error occurred trying to update password, target user is null");
                }
                return InternalServerError();
            }

            // Only the administrator path reaches this line; the self path has already returned
            // 204.
            return StatusCode(HttpStatusCode.NoContent);
        }

        /// <summary>
        /// Deletes a user by id after the client-credential, reach and forbidden checks. A caller
        /// may delete itself without Delete permission, subject to the last Global Administrator
        /// and root account rules in IsDeleteUserForbidden.
        /// </summary>
        [Route("{userId?}")]
        [HttpDelete]
        [BuiltInRoleAuthorizationFilter(RolesRepository.RoleEnum.GlobalAdministrator, RolesRepository.RoleEnum.TenantAdministrator, RolesRepository.RoleEnum.AccountManager,
            RolesRepository.RoleEnum.EndpointGroupsCreator, RolesRepository.RoleEnum.EndpointGroupsUser)]
        [ScopeAuthorizationFilter(CC_ScopeEnum.TenantManager)]
        [ResponseType(typeof(void))]
        public IHttpActionResult DeleteUser(string userId = null)
        {
            Guid userIdGuid;
            try
            {
                // The id rules match GetById: a missing id gives 400, and a malformed id or
                // Guid.Empty gives 404.
                userIdGuid = GetUserIdGuid(userId);
                if (userIdGuid == Guid.Empty)
                {
                    return NotFound();
                }
            }
            catch (ArgumentException)
            {
                return BadRequest(ExtendedError.Create(ErrorCode.USER_ID_INVALID_400).ToString());
            }

            // Passing Delete changes only the wording of the caller-lookup log messages.
            var (error, callerInfo, caller, role) = this.GetCallerInfo(RequestContext.Principal.Identity, AllowedActionsRepository.AllowedActionsEnum.Delete);
            if (error == HttpStatusCode.Unauthorized)
            {
                return Unauthorized();
            }

            MeshServersCommon.UserRoleSystem.Models.User userToDelete = null;
            try
            {
                // The client credential check has its own try, so a repository failure is logged
                // with a specific message before 500 is returned.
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
                userToDelete = _userManagerWrapper.GetUserById(userIdGuid);
                if (userToDelete == null)
                {
                    WebApiLogger.GetNLogger(callerInfo.userId).Debug("User " + userIdGuid.ToString() + " not found");
                    return NotFound();
                }

                var targetUserRole = _userManagerWrapper.GetRoleByUserId(userIdGuid);

                if (!_userManagerWrapper.IsUserAllowedToGetTargetUser(caller, role, userToDelete, targetUserRole))
                {
                    return NotFound();
                }

                // IsDeleteUserForbidden combines the permission, last Global Administrator and
                // root account rules; any of them gives 403.
                if (IsDeleteUserForbidden(caller, role, userToDelete, targetUserRole))
                {
                    return StatusCode(HttpStatusCode.Forbidden);
                }

                _userManagerWrapper.DeleteUsers(new List<MeshServersCommon.UserRoleSystem.Models.User>() { userToDelete });

                var httpCallerInfo = _emaAuditLogger.GetHttpCallerInfo(Request);
                // This action is not async, so the audit entry uses the synchronous LogAudit
                // rather than LogAuditAsync.
                _emaAuditLogger.LogAudit(new EmaAuditLogEntry()
                {
                    Source = MeshDatabase.LogEventSource.WebApi,
                    Action = MeshDatabase.LogEventAction.RemoveUser,
                    TenantId = userToDelete.TenantId,
                    Uri = httpCallerInfo.Uri,
                    ResourceId = userToDelete.UserId.ToString(),
                    ResourceType = MeshDatabase.LogResourceType.USER,
                    ResourceName = userToDelete.Name,
                    CallerId = callerInfo.userId,
                    CallerName = callerInfo.userName,
                    CallerIpAddress = httpCallerInfo.CallerIPAddress,
                    CallerUserAgent = httpCallerInfo.CallerUserAgent,
                    Event = $"Deleted User '{userToDelete.Name}'",
                    ExecutionStartTimeUtc = this.execStartTime,
                    ExecutionEndTimeUtc = DateTime.UtcNow
                });

                return StatusCode(HttpStatusCode.NoContent);
            }
            catch (Exception ex)
            {
                if (userToDelete != null)
                {
                    WebApiLogger.GetNLogger(callerInfo.userId).Error(ex, "Error occurred trying to delete user " + userToDelete.Name);
                }
                else
                {
                    WebApiLogger.GetNLogger(callerInfo.userId).Error(ex, "Error occurred trying to delete user, target user is null");
                }
                return InternalServerError();
            }
        }

        /// <summary>
        /// Scans the users returned by GetTenantUsers(Guid.Empty). It returns false at the first
        /// other user whose role is Global Administrator and whose AdGroupId passes IsNullOrEmpty,
        /// and true otherwise. Example: target A is a Global Administrator, B is one linked to an
        /// AD group and C is a tenant administrator; B is skipped and the result is true. A
        /// repository failure throws a plain Exception, which the calling action's catch turns into
        /// 500.
        /// </summary>
        private bool IsLastGlobalAdmin(Guid userId)
        {
            var tenantUsersResult = this._usersRepository.GetTenantUsers(Guid.Empty);
            if (!tenantUsersResult.Success)
            {
                WebApiLogger.GetNLogger(userId).Error("While checking for existance of another Global Admin an error occurred calling GetTenantUsers method: " + tenantUsersResult.Message);
                throw new Exception();
            }

            // Identify if there is any other GA in the system
            foreach (var user in tenantUsersResult.Result as List<MeshServersCommon.UserRoleSystem.Models.User>)
            {
                if (user.UserId != userId)
                {
                    var role = this._userManagerWrapper.GetRoleByUserId(user.UserId);
                    // Users with no role are skipped rather than counted.
                    if (role != null)
                    {
                        if (role.SysRoleId == (int)RolesRepository.RoleEnum.GlobalAdministrator)
                        {
                            // Only Global Admins not linked to an AD group are counted
                            if (IsNullOrEmpty(user.AdGroupId))
                            {
                                return false;
                            }
                        }
                    }
                }
            }

            return true;
        }

        /// <summary>
        /// Indicates if user deletion is forbidden
        /// </summary>
        /// <param name="caller">The user attempting to remove another user</param>
        /// <param name="callerRole">The calling user's role (permissions)</param>
        /// <param name="targetUser">The user attempted to be removed</param>
        /// <param name="targetUserRole">The current role of the user being removed</param>
        /// <returns>Whether or not the user deletion should be forbidden</returns>
        private bool IsDeleteUserForbidden(MeshServersCommon.UserRoleSystem.Models.User caller, Role callerRole, MeshServersCommon.UserRoleSystem.Models.User targetUser, Role targetUserRole)
        {
            // The permission and last Global Administrator rules are checked first; the root
            // account rule below can only add forbidden cases.
            if (IsDeleteUserForbiddenDueToPermissionOrLastGa(caller, callerRole, targetUser, targetUserRole))
            {
                return true;
            }

            // With Azure AD or SAML authentication the root account cannot be deleted
            var authType = _authenticationTools.GetAuthType();
            if (authType == AuthType.AzureAdAuthentication || authType == AuthType.SamlAuthentication)
            {
                if (_authenticationTools.IsRootAccount(targetUser))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Indicates if user deletion is forbidden
        /// </summary>
        /// <param name="caller">The user attempting to remove another user</param>
        /// <param name="callerRole">The calling user's role (permissions)</param>
        /// <param name="targetUser">The user to be deleted</param>
        /// <param name="targetUserRole">The targetUser's role (permissions)</param>
        /// <returns>Whether or not the user deletion should be forbidden</returns>
        private bool IsDeleteUserForbiddenDueToPermissionOrLastGa(MeshServersCommon.UserRoleSystem.Models.User caller, Role callerRole, MeshServersCommon.UserRoleSystem.Models.User targetUser, Role targetUserRole)
        {
            // callerRole is not null-checked here and is passed as given to
            // CheckUserManagementPermissions.
            if (caller is null)
            {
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

            // Forbidden if the caller has no permission on the target user, unless deleting itself
            if (targetUser.UserId != caller.UserId && !_userManagerWrapper.CheckUserManagementPermissions(caller, callerRole, targetUser, targetUserRole, AllowedActionsRepository.AllowedActionsEnum.Delete))
            {
                return true;
            }

            // A user linked to an AD group is always allowed to delete itself
            if (targetUser.UserId == caller.UserId && !IsNullOrEmpty(caller.AdGroupId))
            {
                return false;
            }

            // This is reached by self-deletion without an AD group and by permitted deletion of
            // others. Either is refused when the target is a Global Administrator and no other
            // Global Administrator without an AD group exists.
            var targetUserRoleIsGa = targetUserRole.SysRoleId == (int)RolesRepository.RoleEnum.GlobalAdministrator;
            if (targetUserRoleIsGa && IsLastGlobalAdmin(targetUser.UserId))
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Maps a route id to a Guid with three outcomes. A null or empty id throws
        /// ArgumentException, whose message is the parameter name. A valid Guid string returns the
        /// parsed value. Anything else returns Guid.Empty, which callers treat as not found.
        /// </summary>
        private static Guid GetUserIdGuid(string userId)
        {
            if (string.IsNullOrEmpty(userId))
            {
                throw new ArgumentException(nameof(userId));
            }

            if (Guid.TryParse(userId, out Guid userIdGuid))
            {
                return userIdGuid;
            }
            return Guid.Empty;
        }

        /// <summary>
        /// Shared caller resolution for GetById and DeleteUser. It returns (OK, info, user, role)
        /// when the caller maps to a stored user whose Valid flag is true. It returns
        /// (Unauthorized, null, null, null) when CallerUserInfo is null or the stored user is not
        /// Valid. A null identity throws instead.
        /// </summary>
        private Tuple<HttpStatusCode, CallerUserInfo, MeshServersCommon.UserRoleSystem.Models.User, Role> GetCallerInfo(IIdentity callerIdentity, AllowedActionsRepository.AllowedActionsEnum requestedAction)
        {
            if (callerIdentity == null)
            {
                throw new ArgumentNullException(nameof(callerIdentity));
            }
            // Only Delete changes the log prefix; every other action value uses the get-by-id
            // wording.
            string unableToRetrieveCaller = requestedAction switch
            {
                AllowedActionsRepository.AllowedActionsEnum.Delete => "Error occurred while deleting a user",
                _ => "Error occurred while getting a user by it's Id",
            };

            CallerUserInfo callerInfo = _callerInfo.GetCallerUserInfo(callerIdentity);
            if (callerInfo == null)
            {
                WebApiLogger.GetNLogger().Error(unableToRetrieveCaller + ": caller might be deleted");
                return new Tuple<HttpStatusCode, CallerUserInfo, MeshServersCommon.UserRoleSystem.Models.User, Role>(HttpStatusCode.Unauthorized, null, null, null);
            }

            var caller = _userManagerWrapper.GetUserById(callerInfo.userId);
            if (!caller.Valid)
            {
                WebApiLogger.GetNLogger().Error(unableToRetrieveCaller + ": caller might be locked");
                return new Tuple<HttpStatusCode, CallerUserInfo, MeshServersCommon.UserRoleSystem.Models.User, Role>(HttpStatusCode.Unauthorized, null, null, null);
            }

            var role = _userManagerWrapper.GetRoleByUserId(callerInfo.userId);

            // Tuple.Create infers the same four type arguments as the explicit constructor used
            // for the Unauthorized returns, so both paths share one return type.
            return Tuple.Create(HttpStatusCode.OK, callerInfo, caller, role);
        }
    }
}
