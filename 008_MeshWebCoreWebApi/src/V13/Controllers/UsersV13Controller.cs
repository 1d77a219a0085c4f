/*
 * Exposes HTTP endpoints under api/v13/users to list, create, read, update, change the password of
 * and delete user accounts. Each action first turns the request principal into caller info. It
 * rejects callers whose info is missing or whose stored record is not Valid. It then asks the user
 * manager wrapper whether the caller's role may act on the target user and that user's role.
 * Writes go to the user manager (Mesh user records, roles, groups), the users provider (identity
 * accounts) and the database helpers, and each successful change is recorded through the audit
 * logger with the controller's construction time as the execution start. The private helpers at
 * the end parse route ids, load the caller as a tuple, and decide whether a deletion or a demotion
 * would leave no Global Administrator without an AD group.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Net.Mail;
using System.Threading.Tasks;
using System.Web;
using System.Web.Http;
using System.Web.Http.Routing;
using System.Web.Http.Description;
using System.Security.Principal;
using Microsoft.AspNet.Identity;

using MeshServersCommon;
using MeshServersCommon.code;
using static MeshServersCommon.code.Globals;
using MeshServersCommon.code.Logging;
using MeshServersCommon.code.SecretPolicy;
using static MeshServersCommon.MeshDatabase;
using MeshServersCommon.UserRoleSystem.Models;
using MeshServersCommon.UserRoleSystem.Repositories;

using MeshWebCore.WebApi.Loggers;
using MeshWebCore.WebApi.Filters;
using MeshWebCore.WebApi.Helpers;
using MeshWebCore.WebApi.UserRoleWrappers;
using MeshWebCore.WebApi.V13.Models;
using MeshWebCore.WebApi.V13.Models.Repositories;
using MeshWebCore.WebApi.WebToolsWrappers;
using MeshWebCore.Identity.Models;
using NewUser = MeshWebCore.WebApi.Models.NewUser;
using ResetPassword = MeshWebCore.WebApi.Models.ResetPassword;
using UserSummary = MeshWebCore.WebApi.Models.UserSummary;

using User = MeshServersCommon.UserRoleSystem.Models.User;

namespace MeshWebCore.WebApi.V13.Controllers
{
    /// <summary>
    /// Provides APIs related to Mesh Users
    /// </summary>
    [RouteMultiPrefix("api/v13/users")]
    public class UsersV13Controller : ApiController
    {
        /// <summary>
        /// Collaborators set by the injecting constructor; the parameterless constructor leaves all
        /// of these and execStartTime at their default values.
        /// </summary>
        private readonly IUsersRepository _usersRepository;
        private readonly IUsersProvider _usersProvider;
        private readonly ICallerInfoHelper _callerInfo;
        private readonly IUserManagerWrapper _userManagerWrapper;
        private readonly IRoleManagerWrapper _roleManagerWrapper;
        private readonly IWebToolsWrapper _webToolsWrapper;
        private readonly IEmaAuditLogger _emaAuditLogger;

        /// <summary>
        /// Set by the injecting constructor and used as ExecutionStartTimeUtc in every audit entry
        /// this controller writes, so each entry's duration is measured from controller
        /// construction rather than from the start of the audited step.
        /// </summary>
        private readonly DateTime execStartTime;

        /// <summary>
        /// Token, client-credential, password-policy and authentication-mode helpers, used by the
        /// update, password, create and delete actions.
        /// </summary>
        private readonly IAccessTokenRepository _accessTokenRepository;
        private readonly IClientCredentialsRepository _clientCredentialsRepository;
        private readonly ISecretPolicyEnforcer _secretPolicyEnforcer;
        private readonly ISecretPolicyGetter _secretPolicyGetter;
        private readonly IAuthenticationTools _authenticationTools;

        /// <summary>
        /// Initializes the controller with default values, without dependency injection
        /// </summary>
        public UsersV13Controller()
        {
        }

        /// <summary>
        /// Initializes the controller with the specified DI values
        /// </summary>
        /// <param name="usersRepository">The users repository to use.</param>
        /// <param name="usersProvider">The users provider to use</param>
        /// <param name="callerInfoHelper">The caller info to use</param>
        /// <param name="userManagerWrapper">The user manager to use</param>
        /// <param name="roleManagerWrapper">The role manager to use</param>
        /// <param name="webToolsWrapper">The WebTools wrapper to use</param>
        /// <param name="emaAuditLogger">The Ema Audit Logger to use</param>
        /// <param name="accessTokenRepository">The Access Tokenr epository to use</param>
        /// <param name="clientCredentialsRepository">The Client Credentials repository to use</param>
        /// <param name="secretPolicyEnforcer">The Secret Policy Enforcer to use</param>
        /// <param name="secretPolicyGetter">The Secret Policy Getter to use</param>
        /// <param name="authenticationTools">The Authentication Tools wrapper to use</param>
        public UsersV13Controller(IUsersRepository usersRepository, IUsersProvider usersProvider,
            ICallerInfoHelper callerInfoHelper, IUserManagerWrapper userManagerWrapper, IRoleManagerWrapper roleManagerWrapper,
            IWebToolsWrapper webToolsWrapper, IEmaAuditLogger emaAuditLogger, IAccessTokenRepository accessTokenRepository,
            IClientCredentialsRepository clientCredentialsRepository, ISecretPolicyEnforcer secretPolicyEnforcer,
            ISecretPolicyGetter secretPolicyGetter, IAuthenticationTools authenticationTools)
        {
            // Plain assignments with no null checks, so a missing dependency shows up only when an
            // action first dereferences it.
            _usersRepository = usersRepository;
            _usersProvider = usersProvider;
            _callerInfo = callerInfoHelper;
            _userManagerWrapper = userManagerWrapper;
            _roleManagerWrapper = roleManagerWrapper;
            _webToolsWrapper = webToolsWrapper;
            _emaAuditLogger = emaAuditLogger;
            // Web API creates one controller instance per request by default, so this timestamp
            // sits close to the start of handling that request.
            execStartTime = DateTime.UtcNow;
            _accessTokenRepository = accessTokenRepository;
            _clientCredentialsRepository = clientCredentialsRepository;
            _secretPolicyEnforcer = secretPolicyEnforcer;
            _secretPolicyGetter = secretPolicyGetter;
            _authenticationTools = authenticationTools;
        }

        /// <summary>
        /// Gets a collection with all users
        /// </summary>
        /// <returns>A collection containing all the users details of all users in the System.</returns>
        // GET: api/v13/users
        [HttpGet]
        [Route("")]
        [BuiltInRoleAuthorizationFilter(RolesRepository.RoleEnum.GlobalAdministrator, RolesRepository.RoleEnum.TenantAdministrator, RolesRepository.RoleEnum.AccountManager, RolesRepository.RoleEnum.EndpointGroupsCreator)]
        [ScopeAuthorizationFilter(CC_ScopeEnum.TenantManager)]
        [ResponseType(typeof(List<UserSummary>))]
        public async Task<IHttpActionResult> GetSummariesCollection()
        {
            // Filled only with users that pass the test in the loop; if none pass, the action
            // still answers 200 with an empty list.
            List<UserSummary> usersSummaries = new List<UserSummary>();

            // Maps the request principal to a CallerUserInfo whose userId, tenantId, role and
            // userName drive the rest of the method; a null result ends the request with 401.
            var callerInfo = _callerInfo.GetCallerUserInfo(RequestContext.Principal.Identity);

            if (callerInfo == null)
            {
                // Caller might be deleted
                WebApiLogger.GetNLogger().Error("Error occurred while getting all the users: caller might be deleted");
                return Unauthorized();
            }

            // The stored record is read again, so a caller whose Valid flag is false gets 401 even
            // though the authorization filters admitted the request.
            var caller = _userManagerWrapper.GetUserById(callerInfo.userId);
            if (caller.Valid == false)
            {
                // Caller might be locked
                WebApiLogger.GetNLogger().Error("Error occurred while getting all the users: caller might be locked");
                return Unauthorized();
            }

            // Read once and reused for every per-user permission check in the loop below.
            var callerRole = _userManagerWrapper.GetRoleByUserId(callerInfo.userId);

            try
            {
                // Taken from callerInfo.role rather than from callerRole; when it is true every
                // user returned by GetTenantUsers is included whatever the permission check says.
                var isCallerGlobalAdmin = callerInfo.role == RolesRepository.RoleEnum.GlobalAdministrator;

                // A caller without a tenant id is passed as Guid.Empty; which users come back for
                // that value is decided by the repository. A failed result is logged with its
                // Message and answered with 500.
                var GetTenantUsersResult = _usersRepository.GetTenantUsers(callerInfo.tenantId ?? Guid.Empty);
                if (GetTenantUsersResult.Success == false)
                {
                    WebApiLogger.GetNLogger(callerInfo.userId).Error("Error occurred calling GetTenantUsers: " + GetTenantUsersResult.Message);
                    return InternalServerError();
                }

                // Each user costs one role lookup and one permission check, so the number of calls
                // grows with the number of users returned.
                foreach (var user in GetTenantUsersResult.Result as List<MeshServersCommon.UserRoleSystem.Models.User>)
                {
                    // The target's role is needed both for the Read permission check and for
                    // RoleId and SysRole in the summary.
                    var userRole = _userManagerWrapper.GetRoleByUserId(user.UserId);
                    var isCallerAllowed = _userManagerWrapper.CheckUserManagementPermissions(
                        caller, callerRole, user, userRole, AllowedActionsRepository.AllowedActionsEnum.Read);

                    // Either test is enough; SysRole is the role record's integer SysRoleId cast
                    // to the enum, and RoleId is that same record's id.
                    if (isCallerGlobalAdmin || isCallerAllowed)
                    {
                        // Adding what caller requires: unlocked users and users he has permission to manage
                        usersSummaries.Add(new UserSummary
                        {
                            UserId = user.UserId.ToString(),
                            Username = user.Name,
                            Enabled = user.Valid,
                            TenantId = user.TenantId,
                            Description = user.Description,
                            RoleId = userRole.RoleId,
                            SysRole = (RolesRepository.RoleEnum)userRole.SysRoleId,
                            MfaMethod = user.MfaMethod,
                            AdGroupId = user.AdGroupId,
                            AdGroupName = user.AdGroupName
                        });
                    }
                }

                // Only the log text differs between the two branches; the response is the same
                // list either way.
                if (!isCallerGlobalAdmin)
                {
                    WebApiLogger.GetNLogger(callerInfo.userId).Debug("GetUsers operation was executed correctly. Returning all users for non-Global Admin user:" + callerInfo.userName);
                }
                else
                {
                    WebApiLogger.GetNLogger(callerInfo.userId).Debug("GetUsers operation was executed correctly. Returning all users for Global Admin user:" + callerInfo.userName);
                }
                // Wraps the already computed result in a completed task; this is the method's only
                // await, so the action runs synchronously.
                return await Task.FromResult(Ok(usersSummaries));
            }
            catch (Exception ex)
            {
                // Any exception from the repository, the role lookups or the permission checks
                // ends here as a generic 500 after logging.
                WebApiLogger.GetNLogger(callerInfo.userId).Error(ex, "Error occurred trying to retrieve users list");
                return InternalServerError();
            }
        }

        /// <summary>
        /// Creates a new user.
        /// </summary>
        /// <param name="newUser">Details of the user details to be created.</param>
        /// <returns> Http result indicating the result of the operation.</returns>
        [HttpPost]
        [Route("")]
        [BuiltInRoleAuthorizationFilter(RolesRepository.RoleEnum.TenantAdministrator, RolesRepository.RoleEnum.GlobalAdministrator, RolesRepository.RoleEnum.AccountManager)]
        [ScopeAuthorizationFilter(CC_ScopeEnum.TenantManager)]
        [ResponseType(typeof(MeshWebCore.WebApi.Models.User))]
        public async Task<IHttpActionResult> CreateUser(NewUser newUser)
        {
            // HttpContext.Current is bound to the request thread; reading it once before any await
            // keeps a reference for the identity calls later, including those after the
            // ConfigureAwait(false) await in the Azure AD branch, whose continuation may run on
            // another thread.
            HttpContext currentHttpContext = HttpContext.Current;

            if (newUser == null)
            {
                return BadRequest(ExtendedError.Create(ErrorCode.MODEL_CANNOT_BE_NULL_400).ToString());
            }

            if (!ModelState.IsValid)
            {
                return BadRequest(ModelState);
            }

            // Users can only be created enabled; a body with Enabled false is rejected before the
            // caller is even resolved.
            if (newUser.Enabled == false)
            {
                return BadRequest(ExtendedError.Create(ErrorCode.CREATE_DISABLED_USER_NOT_ALLOWED_400).ToString());
            }

            var callerInfo = _callerInfo.GetCallerUserInfo(RequestContext.Principal.Identity);

            if (callerInfo == null)
            {
                // Caller might be deleted
                WebApiLogger.GetNLogger().Error("Error occurred while creating a user: caller might be deleted");
                return Unauthorized();
            }

            // Everything from here on shares two handlers: a FormatException becomes
            // INVALID_USERNAME_FORMAT_400 and any other exception a logged 500.
            try
            {
                // MailAddress throws FormatException when the username is not a valid mail
                // address; otherwise Address keeps only the address itself, so a value with a
                // display name before an angle-bracketed address is stored as the bracketed part
                // alone.
                var ma = new MailAddress(newUser.Username);
                newUser.Username = ma.Address;

                var caller = _userManagerWrapper.GetUserById(callerInfo.userId);
                if (caller.Valid == false)
                {
                    // Caller might be locked
                    WebApiLogger.GetNLogger().Error("Error occurred while creating a user: caller might be locked");
                    return Unauthorized();
                }
                var callerRole = _userManagerWrapper.GetRoleByUserId(callerInfo.userId);

                // The requested role must exist; an unknown RoleId gives 400 before any permission
                // check runs.
                Role newUserRole = _roleManagerWrapper.GetRoleById(newUser.RoleId);
                if (newUserRole == null)
                {
                    return BadRequest(ExtendedError.Create(ErrorCode.ROLEID_PARAMETER_INVALID_400).ToString());
                }

                // Any role other than the Global Administrator system role must carry the same
                // TenantId as the request, e.g. a role whose TenantId is tenant A cannot be given
                // to a new user whose TenantId is tenant B.
                if (newUserRole.SysRoleId != (int)RolesRepository.RoleEnum.GlobalAdministrator && newUserRole.TenantId != newUser.TenantId)
                {
                    return BadRequest(ExtendedError.Create(ErrorCode.TENANTID_OF_REQUESTED_ROLE_AND_TARGET_USER_DO_NOT_MATCH_400).ToString());
                }

                // Passes null as the target user because it does not exist yet; only the caller,
                // the caller's role and the requested role are judged for the Create action.
                if (!_userManagerWrapper.CheckUserManagementPermissions(
                    caller, callerRole, null, newUserRole, AllowedActionsRepository.AllowedActionsEnum.Create))
                {
                    WebApiLogger.GetNLogger(callerInfo.userId).Error($"User {callerInfo.userName} does not have permision to create the target user with the selected role.");
                    return BadRequest(ExtendedError.Create(ErrorCode.CALLER_NOT_PERMITTED_TO_CREATE_USER_HAVING_SELECTED_ROLE_400).ToString());
                }

                // Valid is copied from Enabled, which is always true here because disabled
                // creation was rejected earlier.
                var userToCreate = new MeshServersCommon.UserRoleSystem.Models.User { Name = newUser.Username, Description = newUser.Description, Valid = newUser.Enabled };
                bool isRoleGlobalAdmin = newUserRole.SysRoleId == (int)RolesRepository.RoleEnum.GlobalAdministrator;
                // A Global Administrator user is stored without a tenant whatever TenantId the
                // request carried; any other role needs a non-null, non-empty tenant id, which the
                // next check enforces.
                userToCreate.TenantId = (isRoleGlobalAdmin ? null : newUser.TenantId);
                if (!isRoleGlobalAdmin && (userToCreate.TenantId == null || userToCreate.TenantId == Guid.Empty))
                {
                    WebApiLogger.GetNLogger(callerInfo.userId).Error($"User {callerInfo.userName} does not have permision to create the target user without a tenant.");
                    return BadRequest(ExtendedError.Create(ErrorCode.CALLER_NOT_PERMITTED_TO_CREATE_USER_WITHOUT_TENANTID_400).ToString());
                }
                // Uses callerRole from the user manager rather than callerInfo.role, and compares
                // the request's TenantId (not userToCreate.TenantId) with the caller's own tenant.
                if (callerRole.SysRoleId != (int)RolesRepository.RoleEnum.GlobalAdministrator)
                {
                    // Tenant admins should not be able to create users with a different tenant id
                    if (newUser.TenantId != callerInfo.tenantId)
                    {
                        WebApiLogger.GetNLogger(callerInfo.userId).Error($"User {callerInfo.userName} is forbidden to create a user having a different tenantId");
                        return BadRequest(ExtendedError.Create(ErrorCode.CALLER_NOT_PERMITTED_TO_CREATE_USER_WITH_SELECTED_TENANTID_400).ToString());
                    }
                }

                // Duplicate names get 409 before the authentication switch, so no identity account
                // is created for a name that already exists.
                if (await _usersProvider.UserExistsAsync(newUser.Username))
                {
                    return ResponseMessage(Request.CreateErrorResponse(HttpStatusCode.Conflict, ExtendedError.Create(ErrorCode.USER_NAME_CONFLICT_409).ToString()));
                }

                // CreatedBy and CreatedOn are set now; UserId can only be filled once the identity
                // account exists below.
                userToCreate.CreatedBy = callerInfo.userId;
                userToCreate.CreatedOn = DateTime.UtcNow;

                // The server's authentication mode decides how the identity account is made: Azure
                // AD and Windows modes create it from the name alone, while normal mode and any
                // unlisted value require a password that passes the policy.
                var authType = _authenticationTools.GetAuthType();
                MeshIdentityUser identityUser = null;

                switch (authType)
                {
                    case MeshServersCommon.code.ServerSettings.AuthType.AzureAdAuthentication:
                        // A name that Azure AD does not know gives 404 rather than 400, and no
                        // identity account is created.
                        var userExistsInAdTask = _authenticationTools.DoesUserExistInAzureAdAsync(newUser.Username).ConfigureAwait(false);
                        if (await userExistsInAdTask == false)
                        {
                            return NotFound();
                        }
                        identityUser = await _usersProvider.CreateIdentityUserAsync(currentHttpContext, newUser.Username);
                        break;
                    case MeshServersCommon.code.ServerSettings.AuthType.WindowsAuthentication:
                        // In Windows mode the UPN must belong to the domain; otherwise the request
                        // ends with 400 before any account is created.
                        if (_webToolsWrapper.IsUpnInDomain(newUser.Username))
                        {
                            identityUser = await _usersProvider.CreateIdentityUserAsync(currentHttpContext, newUser.Username);
                        }
                        else
                        {
                            return BadRequest(ExtendedError.Create(ErrorCode.UPN_IS_NOT_IN_DOMAIN_400).ToString());
                        }
                        break;
                    case MeshServersCommon.code.ServerSettings.AuthType.NormalAuthentication:
                    default:
                        // The password must first satisfy the policy's format rules and then must
                        // not be on its disallowed list; each failure has its own 400 code, and an
                        // empty password gets CURRENT_PASSWORD_CANNOT_BE_NULL_OR_EMPTY_400.
                        if (!string.IsNullOrEmpty(newUser.Password))
                        {
                            var secretPolicy = _secretPolicyGetter.GetUserPasswordPolicy();
                            if (!_secretPolicyEnforcer.IsSecretCompliant(newUser.Password, secretPolicy)) {
                                return BadRequest(ExtendedError.Create(ErrorCode.INVALID_PASSWORD_FORMAT_400).ToString());
                            }
                            else if (_secretPolicyEnforcer.IsPasswordInDisallowedList(newUser.Password, secretPolicy)) {
                                return BadRequest(ExtendedError.Create(ErrorCode.DISALLOWED_PASSWORD_USED_400).ToString());
                            }
                            identityUser = await _usersProvider.CreateIdentityUserAsync(currentHttpContext, newUser.Username, newUser.Password);
                        }
                        else {
                            return BadRequest(ExtendedError.Create(ErrorCode.CURRENT_PASSWORD_CANNOT_BE_NULL_OR_EMPTY_400).ToString());
                        }
                        break;
                }

                // Null means the provider returned no account; nothing has been written to the
                // Mesh user store at this point.
                if (identityUser == null)
                {
                    WebApiLogger.GetNLogger(callerInfo.userId).Error("Error occurred trying to create identity user " + newUser.Username);
                    return InternalServerError();
                }

                // The Mesh user record takes the identity account's id, which is what links the
                // two stores.
                userToCreate.UserId = identityUser.Id;

                try
                {
                    // If AddUsers throws, DeleteUsers is tried on the same object; a failure of
                    // that step is only logged, and the response is 500 in both cases.
                    _userManagerWrapper.AddUsers(new List<User> { userToCreate });
                }
                catch (Exception ex)
                {
                    WebApiLogger.GetNLogger(callerInfo.userId).Error(ex, "Error occurred trying to create user " + userToCreate.Name);
                    try
                    {
                        _userManagerWrapper.DeleteUsers(new List<User> { userToCreate });
                    }
                    catch
                    {
                        WebApiLogger.GetNLogger(callerInfo.userId).Error("Failed to rollback creation of " + userToCreate.Name);
                    }
                    return InternalServerError();
                }

                MeshWebCore.WebApi.V13.Models.EntityData.User createdUser;
                try
                {
                    // Reads the user back by name so the response carries stored values such as
                    // CreatedOn, then puts its UserId into the requested role through a one-entry
                    // role-to-users map.
                    createdUser = await _usersProvider.GetUserAsync(userToCreate.Name);
                    _userManagerWrapper.UpdateUsersInRoles(new Dictionary<int, List<Guid>> { { newUserRole.RoleId, new List<Guid> { createdUser.UserId } } });
                }
                catch (Exception ex)
                {
                    // A failure to read back or to assign the role triggers the same DeleteUsers
                    // attempt on the new record and ends in 500; a failed delete is only logged.
                    WebApiLogger.GetNLogger(callerInfo.userId).Error(ex, "Error occurred trying to create user " + newUser.Username);
                    try
                    {
                        _userManagerWrapper.DeleteUsers(new List<User> { userToCreate });
                    }
                    catch
                    {
                        WebApiLogger.GetNLogger(callerInfo.userId).Error(ex, "Error occurred trying to delete user " + newUser.Username + " during rollback operation");
                    }

                    return InternalServerError();
                }

                // audit ok
                var callerHttpCallerInfo = _emaAuditLogger.GetHttpCallerInfo(Request);
                // Written only after the record and the role assignment succeed; the call is
                // awaited inside the outer try, so an exception here reaches the general catch and
                // produces 500 even though the user now exists.
                await _emaAuditLogger.LogAuditAsync(new EmaAuditLogEntry()
                {
                    Source = LogEventSource.WebApi,
                    Action = LogEventAction.NewUser,
                    TenantId = createdUser.TenantId,
                    Uri = callerHttpCallerInfo.Uri,
                    ResourceId = createdUser.UserId.ToString(),
                    ResourceType = LogResourceType.USER,
                    ResourceName = createdUser.Name,
                    CallerId = callerInfo.userId,
                    CallerName = callerInfo.userName,
                    CallerIpAddress = callerHttpCallerInfo.CallerIPAddress,
                    CallerUserAgent = callerHttpCallerInfo.CallerUserAgent,
                    Event = "Created User '" + createdUser.Name + "'",
                    ExecutionStartTimeUtc = execStartTime,
                    ExecutionEndTimeUtc = DateTime.UtcNow
                });

                // RoleId and SysRole come from the requested role loaded earlier, not from a new
                // read of the stored assignment.
                var user = new MeshWebCore.WebApi.Models.User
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
            catch (System.FormatException fe)
            {

                // Reached when MailAddress rejects the username, or when any other FormatException
                // is thrown inside the try.
                WebApiLogger.GetNLogger(callerInfo.userId).Error(fe, "Error occurred trying to create new user " + newUser.Username);
                return BadRequest(ExtendedError.Create(ErrorCode.INVALID_USERNAME_FORMAT_400).ToString());
            }
            catch (Exception ex)
            {

                // Any other failure, including ones from the identity provider or the audit
                // logger, is logged with the username and answered with 500.
                WebApiLogger.GetNLogger(callerInfo.userId).Error(ex, "Error occurred trying to create new user " + newUser.Username);
                return InternalServerError();
            }
        }

        /// <summary>
        /// Gets the details of a User by his Id
        /// </summary>
        /// <param name="userId">The user's ID.</param>
        /// <returns>Details of the user.</returns>
        [HttpGet]
        [Route("{userId?}")]
        [BuiltInRoleAuthorizationFilter(RolesRepository.RoleEnum.GlobalAdministrator, RolesRepository.RoleEnum.TenantAdministrator, RolesRepository.RoleEnum.AccountManager, RolesRepository.RoleEnum.EndpointGroupsCreator, RolesRepository.RoleEnum.EndpointGroupsUser)]
        [ScopeAuthorizationFilter(CC_ScopeEnum.TenantManager)]
        [ResponseType(typeof(MeshWebCore.WebApi.Models.User))]
        public IHttpActionResult GetById(string userId = null)
        {
            Guid userIdGuid;
            try
            {
                // GetUserIdGuid throws ArgumentException for a null or empty id, mapped to 400
                // below, and returns Guid.Empty for text that is not a GUID, mapped to 404 here;
                // so "abc" gives 404 and a missing id gives 400.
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

            // Loads caller info, caller record and caller role in one call; only Unauthorized
            // needs testing because OK is the only other status GetCallerInfo returns.
            var callerInfoResult = GetCallerInfo(
                RequestContext.Principal.Identity, AllowedActionsRepository.AllowedActionsEnum.Read);

            if (callerInfoResult.Item1 == HttpStatusCode.Unauthorized)
            {
                return Unauthorized();
            }

            var callerInfo = callerInfoResult.Item2;
            var caller = callerInfoResult.Item3;
            var callerRole = callerInfoResult.Item4;

            // EndpointGroupsUser callers may only read their own record; any other id gets 403
            // before the target is looked up, so they cannot learn whether that id exists.
            if ((callerRole.SysRoleId == (int)RolesRepository.RoleEnum.EndpointGroupsUser) && (caller.UserId != userIdGuid))
            {
                WebApiLogger.GetNLogger(callerInfo.userId).Debug("Endpoint Group User " + caller + " cannot get information from other users");
                return StatusCode(HttpStatusCode.Forbidden);
            }

            try
            {
                // Inside this try a null record becomes 404, while any exception from the lookups
                // or checks becomes 500.
                var targetUser = _userManagerWrapper.GetUserById(userIdGuid);
                if (targetUser == null)
                {
                    WebApiLogger.GetNLogger(callerInfo.userId).Debug("User not found");
                    return NotFound();
                }

                var targetUserRole = _userManagerWrapper.GetRoleByUserId(targetUser.UserId);

                // A target the caller is not allowed to see is answered with 404 rather than 403,
                // so its existence is not revealed; only a visible target that fails the Read
                // permission gets 403.
                if (_userManagerWrapper.IsUserAllowedToGetTargetUser(caller, callerRole, targetUser, targetUserRole) == false)
                {
                    return NotFound();
                }

                // Is caller allowed to view target user?
                if (!_userManagerWrapper.CheckUserManagementPermissions(caller, callerRole, targetUser, targetUserRole,
                    AllowedActionsRepository.AllowedActionsEnum.Read))
                {
                    return StatusCode(HttpStatusCode.Forbidden);
                }

                WebApiLogger.GetNLogger(callerInfo.userId).Debug("Returning user details");

                // Same fields as the list summary plus the created and modified audit fields.
                return Ok(new MeshWebCore.WebApi.Models.User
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
                });
            }
            catch (Exception ex)
            {
                WebApiLogger.GetNLogger(callerInfo.userId).Error(ex, "Error occurred trying to retrieve user details");
                return InternalServerError();
            }
        }

        /// <summary>
        /// Gets the details of a User by his username
        /// </summary>
        /// <param name="username">The username.</param>
        /// <returns>Details of the user</returns>
        [HttpGet]
        [Route("getUserByName")]
        [BuiltInRoleAuthorizationFilter(RolesRepository.RoleEnum.GlobalAdministrator, RolesRepository.RoleEnum.TenantAdministrator, RolesRepository.RoleEnum.AccountManager, RolesRepository.RoleEnum.EndpointGroupsCreator, RolesRepository.RoleEnum.EndpointGroupsUser)]
        [ScopeAuthorizationFilter(CC_ScopeEnum.TenantManager)]
        [ResponseType(typeof(MeshWebCore.WebApi.Models.User))]
        public async Task<IHttpActionResult> GetByName(string username = null)
        {
            // Only a null or empty name is rejected here; its format is not checked, and an
            // unknown name reaches the provider and gives 404.
            if (string.IsNullOrEmpty(username))
            {
                return BadRequest(ExtendedError.Create(ErrorCode.INVALID_USERNAME_FORMAT_400).ToString());
            }

            var callerInfo = _callerInfo.GetCallerUserInfo(RequestContext.Principal.Identity);

            if (callerInfo == null)
            {
                // Caller might be deleted
                WebApiLogger.GetNLogger().Error("Error occurred while getting a user by it's name: caller might be deleted");
                return Unauthorized();
            }

            try
            {
                // Unlike GetById, the caller lookups run inside the try, so an exception while
                // loading the caller gives 500 rather than escaping the action.
                var caller = _userManagerWrapper.GetUserById(callerInfo.userId);
                if (caller.Valid == false)
                {
                    // Caller might be locked
                    WebApiLogger.GetNLogger().Error("Error occurred while getting a user by it's name: caller might be locked");
                    return Unauthorized();
                }

                var callerRole = _userManagerWrapper.GetRoleByUserId(callerInfo.userId);

                // The self-only rule for EndpointGroupsUser compares names with string inequality,
                // which is ordinal and case-sensitive, so a differently cased spelling of the
                // caller's own name gets 403.
                if ((callerRole.SysRoleId == (int)RolesRepository.RoleEnum.EndpointGroupsUser) && (caller.Name != username))
                {
                    WebApiLogger.GetNLogger(callerInfo.userId).Debug("Endpoint Group User " + caller + " cannot get information from other users");
                    return StatusCode(HttpStatusCode.Forbidden);
                }

                // The provider resolves the name; a null result and a Guid.Empty UserId both count
                // as not found.
                var targetUser = await _usersProvider.GetUserAsync(username);
                if (targetUser == null || targetUser.UserId == Guid.Empty)
                {
                    WebApiLogger.GetNLogger(callerInfo.userId).Debug("User " + username + " not found");
                    return NotFound();
                }

                // The record and role are then reloaded by id from the user manager, so the
                // visibility check, the permission check and the response use the same source as
                // GetById.
                var targetUserEntity = _userManagerWrapper.GetUserById(targetUser.UserId);
                var targetUserRole = _userManagerWrapper.GetRoleByUserId(targetUserEntity.UserId);

                if (_userManagerWrapper.IsUserAllowedToGetTargetUser(caller, callerRole, targetUserEntity, targetUserRole) == false)
                {
                    return NotFound();
                }

                // Is caller allowed to view target user?
                if (!_userManagerWrapper.CheckUserManagementPermissions(caller, callerRole, targetUserEntity, targetUserRole,
                    AllowedActionsRepository.AllowedActionsEnum.Read))
                {
                    return StatusCode(HttpStatusCode.Forbidden);
                }

                WebApiLogger.GetNLogger(callerInfo.userId).Debug("Returning user details");

                return Ok(new MeshWebCore.WebApi.Models.User
                {
                    UserId = targetUserEntity.UserId,
                    Username = targetUserEntity.Name,
                    CreatedOn = targetUserEntity.CreatedOn,
                    CreatedBy = targetUserEntity.CreatedBy,
                    ModifiedOn = targetUserEntity.ModifiedOn,
                    ModifiedBy = targetUserEntity.ModifiedBy,
                    Enabled = targetUserEntity.Valid,
                    TenantId = targetUserEntity.TenantId,
                    Description = targetUserEntity.Description,
                    RoleId = targetUserRole.RoleId,
                    SysRole = (RolesRepository.RoleEnum)targetUserRole.SysRoleId,
                    MfaMethod = targetUserEntity.MfaMethod,
                    AdGroupId = targetUserEntity.AdGroupId,
                    AdGroupName = targetUserEntity.AdGroupName
                });
            }
            catch (Exception ex)
            {
                WebApiLogger.GetNLogger(callerInfo.userId).Error(ex, "Error occurred trying to retrieve user details");
                return InternalServerError();
            }
        }

        /// <summary>
        /// Updates the details of a user.
        /// </summary>
        /// <param name="userId">The Id of the user in the database.</param>
        /// <param name="user">The details of the user to be updated.</param>
        /// <returns>HTTP code 200 (OK) in case of success.</returns>
        [HttpPut]
        [Route("{userId?}")]
        [BuiltInRoleAuthorizationFilter(RolesRepository.RoleEnum.TenantAdministrator, RolesRepository.RoleEnum.GlobalAdministrator, RolesRepository.RoleEnum.AccountManager)]
        [ScopeAuthorizationFilter(CC_ScopeEnum.TenantManager)]
        [ResponseType(typeof(MeshWebCore.WebApi.Models.User))]
        public async Task<IHttpActionResult> UpdateUser(string userId, [FromBody] MeshWebCore.WebApi.Models.User user)
        {
            Guid userIdGuid;

            // Validation runs in a fixed order before the caller is resolved: a missing id or null
            // body gives 400, an id that is not a GUID or is Guid.Empty gives 404, then Enabled
            // false, model errors and a path/body id mismatch give 400.
            if (string.IsNullOrEmpty(userId))
            {
                return BadRequest(ExtendedError.Create(ErrorCode.USER_ID_INVALID_400).ToString());
            }
            if (user == null)
            {
                return BadRequest(ExtendedError.Create(ErrorCode.MODEL_CANNOT_BE_NULL_400).ToString());
            }

            if (!Guid.TryParse(userId, out userIdGuid))
            {
                return NotFound();
            }

            if (userIdGuid == Guid.Empty)
            {
                return NotFound();
            }

            // Because Enabled false is rejected here, this endpoint can enable a user but never
            // disable one.
            if (user.Enabled == false)
            {
                return BadRequest(ExtendedError.Create(ErrorCode.MANUAL_USER_LOCKING_NOT_SUPPORTED_400).ToString());
            }

            if (!ModelState.IsValid)
            {
                return BadRequest(ModelState);
            }

            // Querystring userId doesn't match the one in the model
            if (userIdGuid != user.UserId)
            {
                return BadRequest(ExtendedError.Create(ErrorCode.RESOURCEID_ON_PATH_AND_MODEL_DO_NOT_MATCH_400).ToString());
            }

            var callerInfo = _callerInfo.GetCallerUserInfo(RequestContext.Principal.Identity);

            if (callerInfo == null)
            {
                // Caller might be deleted
                WebApiLogger.GetNLogger().Error("Error occurred while updating the user: caller might be deleted");
                return Unauthorized();
            }

            try
            {
                // Ids that belong to client credentials cannot be updated through this endpoint
                // and get 400.
                if (_clientCredentialsRepository.IsUserIdClientCredential(userIdGuid))
                {
                    return BadRequest(ExtendedError.Create(ErrorCode.INVALID_CLIENT_CREDENTIALS_UPDATE_400).ToString());
                }

                var caller = _userManagerWrapper.GetUserById(callerInfo.userId);
                if (caller.Valid == false)
                {
                    // Caller might be locked
                    WebApiLogger.GetNLogger().Error("Error occurred while updating the user: caller might be locked");
                    return Unauthorized();
                }
                var callerRole = _userManagerWrapper.GetRoleByUserId(callerInfo.userId);

                //Check if the target user exists in DB
                var targetUser = _userManagerWrapper.GetUserById(userIdGuid);
                if (targetUser == null)
                {
                    return NotFound();
                }

                var targetUserRole = _userManagerWrapper.GetRoleByUserId(userIdGuid);

                // Same order as GetById: an invisible target gives 404, then a visible one without
                // Update permission gives 403.
                if (_userManagerWrapper.IsUserAllowedToGetTargetUser(caller, callerRole, targetUser, targetUserRole) == false)
                {
                    return NotFound();
                }

                // Is caller allowed to update target user?
                if (!_userManagerWrapper.CheckUserManagementPermissions(caller, callerRole,
                    targetUser, targetUserRole, AllowedActionsRepository.AllowedActionsEnum.Update))
                {
                    return StatusCode(HttpStatusCode.Forbidden);
                }

                // Users with an AdGroupId cannot be edited here, which also means AdGroupId is
                // already null when it is cleared further down.
                if (targetUser.AdGroupId != null)
                {
                    return BadRequest(ExtendedError.Create(ErrorCode.USER_CANNOT_BE_EDITED_400).ToString());
                }

                // Trimmed before the comparison, so a description that differs only by surrounding
                // whitespace counts as unchanged.
                user.Description = user.Description.Trim();

                // The three flags compare the request with stored values before anything is
                // changed; isRequestingEnabledUpdate can only be true when the stored user is
                // disabled, since the request is always Enabled.
                var isRequestingRoleUpdate = !(user.RoleId == targetUserRole.RoleId);
                var isRequestingEnabledUpdate = !(user.Enabled == targetUser.Valid);
                var isRequestingDescriptionUpdate = user.Description != targetUser.Description;

                Role newRole = null;

                if (isRequestingRoleUpdate)
                {
                    // Under Azure AD authentication the root account's role cannot be changed; the
                    // request gets 403.
                    if (_authenticationTools.GetAuthType() == MeshServersCommon.code.ServerSettings.AuthType.AzureAdAuthentication && _authenticationTools.IsRootAccount(targetUser))
                    {
                        return StatusCode(HttpStatusCode.Forbidden);
                    }

                    newRole = _roleManagerWrapper.GetRoleById(user.RoleId);
                    if (newRole == null)
                    {
                        return BadRequest(ExtendedError.Create(ErrorCode.ROLEID_PARAMETER_INVALID_400).ToString());
                    }

                    // A non-Global Administrator role must carry the TenantId given in the body,
                    // otherwise 400.
                    if (newRole.SysRoleId != (int)RolesRepository.RoleEnum.GlobalAdministrator
                        && newRole.TenantId != user.TenantId)
                    {
                        return BadRequest(ExtendedError.Create(ErrorCode.TENANTID_OF_REQUESTED_ROLE_AND_TARGET_USER_DO_NOT_MATCH_400).ToString());
                    }

                    // Both flags look at system roles: the requested one and the target's current
                    // one.
                    var isNewRoleGlobalAdmin = newRole.SysRoleId == (int)RolesRepository.RoleEnum.GlobalAdministrator;
                    var isTargetUserGlobalAdmin = targetUserRole.SysRoleId == (int)RolesRepository.RoleEnum.GlobalAdministrator;

                    // If new role is Global Admin, caller must be Global Admin
                    if (isNewRoleGlobalAdmin)
                    {
                        // Only callers whose callerInfo.role is Global Administrator may promote;
                        // the promoted user's tenant is then cleared to null, matching how
                        // CreateUser stores Global Administrators.
                        if (callerInfo.role != RolesRepository.RoleEnum.GlobalAdministrator)
                        {
                            WebApiLogger.GetNLogger(callerInfo.userId).Error($"Caller {callerInfo.userName} is not permitted to promote {targetUser.Name} to global administrator.");
                            return BadRequest(ExtendedError.Create(ErrorCode.CALLER_NOT_PERMITTED_TO_UPDATE_USER_WITH_SELECTED_ROLE_ID_400).ToString());
                        }
                        targetUser.TenantId = null;
                    }
                    else if (isTargetUserGlobalAdmin)
                    {
                        //Check if user is last administrator
                        if (IsLastGlobalAdmin(targetUser.UserId))
                        {
                            // Nothing has been written yet, so this 403 leaves the stored user and
                            // role unchanged.
                            return StatusCode(HttpStatusCode.Forbidden);
                        }

                        // The body's TenantId is cast to Guid and must name an existing tenant;
                        // that tenant becomes the demoted user's tenant.
                        if (await _usersProvider.TenantExistsAsync((Guid)user.TenantId) == false)
                        {
                            return BadRequest(ExtendedError.Create(ErrorCode.TENANTID_PARAMETER_INVALID_400).ToString());
                        }
                        targetUser.TenantId = user.TenantId;
                    }
                    else
                    {
                        // Moving between two non-Global Administrator roles keeps the user in its
                        // tenant: the new role's TenantId must equal the user's stored one.
                        if (newRole.TenantId != targetUser.TenantId)
                        {
                            WebApiLogger.GetNLogger(callerInfo.userId).Error($"Cannot update role of user {targetUser.Name} because role with ID of {newRole.RoleId} does not exist.");
                            return BadRequest(ExtendedError.Create(ErrorCode.TENANTID_OF_REQUESTED_ROLE_AND_TARGET_USER_DO_NOT_MATCH_400).ToString());
                        }

                        // Compares numeric SysRoleId values: a caller whose role has SysRoleId 3
                        // cannot assign a role with SysRoleId 2, but may assign 3 or higher.
                        if (newRole.SysRoleId < callerRole.SysRoleId)
                        {
                            WebApiLogger.GetNLogger(callerInfo.userId).Error($"Cannot update role of user {targetUser.Name} because {callerInfo.userId} role ID is lower than {newRole.RoleId}.");
                            return StatusCode(HttpStatusCode.Forbidden);
                        }
                    }
                }

                //For users it only makes sense to modify the description and the enabled states, thus rest of the values will remain the same
                //with an update to the ModifiedOn and ModifiedBy values
                targetUser.Valid = user.Enabled;
                targetUser.Description = user.Description;
                // ModifiedOn and ModifiedBy are set on every call but stored only when a flag
                // triggers UpdateUsers; with no change the response, read back from the store,
                // shows the old values.
                targetUser.ModifiedOn = DateTime.UtcNow;
                targetUser.ModifiedBy = callerInfo.userId;
                // Both AD group fields are cleared; AdGroupId is already null because of the check
                // above.
                targetUser.AdGroupId = null;
                targetUser.AdGroupName = null;

                // Skipped when nothing changed, so an unchanged body turns the request into a read
                // that still returns 200.
                if (isRequestingDescriptionUpdate || isRequestingEnabledUpdate || isRequestingRoleUpdate)
                {
                    _userManagerWrapper.UpdateUsers(new List<User> { targetUser });
                }

                if (isRequestingRoleUpdate)
                {
                    try
                    {
                        // The user record was already written above; if the role assignment
                        // throws, that write stays in place and the request returns 500 with no
                        // audit entry.
                        _userManagerWrapper.UpdateUsersInRoles(new Dictionary<int, List<Guid>> { { user.RoleId, new List<Guid> { userIdGuid } } });
                    }
                    catch (Exception ex)
                    {
                        WebApiLogger.GetNLogger(callerInfo.userId).Error(ex, $"Error occurred trying to update user {user.Username} with RoleId {user.RoleId}");
                        return InternalServerError();
                    }

                    // Runs only after a role change, not after an enable or description change;
                    // the token repository is asked to delete the target's tokens by user id.
                    _accessTokenRepository.DeleteUserTokenByUserId(userIdGuid);

                    // Fires only when moving from a system role above AccountManager to one at or
                    // below it. Every group membership of the user is then removed, with one
                    // RemoveUsersFromGroups call per group. The comparison uses targetUserRole,
                    // the role read before the update.
                    if (
                        newRole.SysRoleId <= (int)RolesRepository.RoleEnum.AccountManager
                        && targetUserRole.SysRoleId > (int)RolesRepository.RoleEnum.AccountManager)
                    {
                        _userManagerWrapper.GetUserGroups(userIdGuid).ForEach(g =>
                        {
                            _userManagerWrapper.RemoveUsersFromGroups(new Dictionary<int, List<Guid>>
                            {
                                { g.GroupId, new List<Guid>{ userIdGuid } }
                            });
                        });
                    }
                }

                // audit ok
                var callerHttpCallerInfo = _emaAuditLogger.GetHttpCallerInfo(Request);

                // Each kind of change gets its own audit entry, so a request that changes
                // description, status and role writes three.
                if (isRequestingDescriptionUpdate)
                {
                    await _emaAuditLogger.LogAuditAsync(new EmaAuditLogEntry()
                    {
                        Source = LogEventSource.WebApi,
                        Action = LogEventAction.EditUser,
                        TenantId = targetUser.TenantId,
                        Uri = callerHttpCallerInfo.Uri,
                        ResourceId = targetUser.UserId.ToString(),
                        ResourceType = LogResourceType.USER,
                        ResourceName = targetUser.Name,
                        CallerId = callerInfo.userId,
                        CallerName = callerInfo.userName,
                        CallerIpAddress = callerHttpCallerInfo.CallerIPAddress,
                        CallerUserAgent = callerHttpCallerInfo.CallerUserAgent,
                        Event = "Updated User '" + targetUser.Name + "': Description change",
                        ExecutionStartTimeUtc = execStartTime,
                        ExecutionEndTimeUtc = DateTime.UtcNow
                    });
                }

                if (isRequestingEnabledUpdate)
                {
                    // Always "Enabled" here, because targetUser.Valid was set from user.Enabled,
                    // which cannot be false at this point.
                    var newStatus = targetUser.Valid == true ? "Enabled" : "Disabled";

                    // unlock user if being enabled
                    var info = MeshDatabase.GetUserAspAndInternalInfo(targetUser.Name);
                    // Lockout details are read by name; a null result returns 500 even though the
                    // update above has already been stored.
                    if (info == null)
                    {
                        WebApiLogger.GetNLogger(callerInfo.userId).Error("Error occurred trying to get user info.");
                        return InternalServerError();
                    }

                    // When LockoutEnabled is set and the user is now Valid, UnlockUser is called
                    // by user id.
                    if (info.LockoutEnabled && targetUser.Valid == true)
                    {
                        MeshDatabase.UnlockUser(targetUser.UserId);
                    }

                    await _emaAuditLogger.LogAuditAsync(new EmaAuditLogEntry()
                    {
                        Source = LogEventSource.WebApi,
                        Action = LogEventAction.EditUser,
                        TenantId = targetUser.TenantId,
                        Uri = callerHttpCallerInfo.Uri,
                        ResourceId = targetUser.UserId.ToString(),
                        ResourceType = LogResourceType.USER,
                        ResourceName = targetUser.Name,
                        CallerId = callerInfo.userId,
                        CallerName = callerInfo.userName,
                        CallerIpAddress = callerHttpCallerInfo.CallerIPAddress,
                        CallerUserAgent = callerHttpCallerInfo.CallerUserAgent,
                        Event = "Updated User '" + targetUser.Name + "': " + newStatus,
                        ExecutionStartTimeUtc = execStartTime,
                        ExecutionEndTimeUtc = DateTime.UtcNow
                    });
                }

                if (isRequestingRoleUpdate)
                {
                    await _emaAuditLogger.LogAuditAsync(new EmaAuditLogEntry()
                    {
                        Source = LogEventSource.WebApi,
                        Action = LogEventAction.EditUser,
                        TenantId = targetUser.TenantId,
                        Uri = callerHttpCallerInfo.Uri,
                        ResourceId = targetUser.UserId.ToString(),
                        ResourceType = LogResourceType.USER,
                        ResourceName = targetUser.Name,
                        CallerId = callerInfo.userId,
                        CallerName = callerInfo.userName,
                        CallerIpAddress = callerHttpCallerInfo.CallerIPAddress,
                        CallerUserAgent = callerHttpCallerInfo.CallerUserAgent,
                        Event = $"Updated User '{targetUser.Name}': Role changed to '{ newRole.Name }'",
                        ExecutionStartTimeUtc = execStartTime,
                        ExecutionEndTimeUtc = DateTime.UtcNow
                    });
                }
                // The response re-reads the record, but RoleId comes from the body and SysRole
                // from the new role when one was loaded, otherwise from the role read before the
                // update; without a role change the body's RoleId equals the stored one, by the
                // flag test.
                var updatedEntityUser = _userManagerWrapper.GetUserById(userIdGuid);
                return Ok(new MeshWebCore.WebApi.Models.User
                {
                    UserId = updatedEntityUser.UserId,
                    Username = updatedEntityUser.Name,
                    Description = updatedEntityUser.Description,
                    Enabled = updatedEntityUser.Valid,
                    RoleId = user.RoleId,
                    SysRole = (RolesRepository.RoleEnum)(newRole?.SysRoleId ?? targetUserRole.SysRoleId),
                    TenantId = updatedEntityUser.TenantId,
                    CreatedBy = updatedEntityUser.CreatedBy,
                    CreatedOn = updatedEntityUser.CreatedOn,
                    ModifiedBy = updatedEntityUser.ModifiedBy,
                    ModifiedOn = updatedEntityUser.ModifiedOn,
                    MfaMethod = updatedEntityUser.MfaMethod
                });
            }
            catch (Exception ex)
            {
                // Any exception during the checks, writes or audits ends as 500; writes completed
                // before it are not undone.
                WebApiLogger.GetNLogger(callerInfo.userId).Error(ex, "Error occurred trying to update user details");
                return InternalServerError();
            }
        }

        /// <summary>
        /// Updates the user's password.
        /// </summary>
        /// <param name="userId">The user identifier.</param>
        /// <param name="passwordInfo">The data regarding the new password.</param>
        /// <returns>HTTP code 204 (No Content) in case of success.</returns>
        [HttpPost]
        [Route("{userId?}/resetPassword")]
        [ScopeAuthorizationFilter(CC_ScopeEnum.TenantManager)]
        [BuiltInRoleAuthorizationFilter(RolesRepository.RoleEnum.GlobalAdministrator, RolesRepository.RoleEnum.TenantAdministrator, RolesRepository.RoleEnum.AccountManager, RolesRepository.RoleEnum.EndpointGroupsCreator, RolesRepository.RoleEnum.EndpointGroupsUser)]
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

            var authType = _authenticationTools.GetAuthType();

            // Password changes are refused outright under Windows authentication, with a
            // BadRequest that carries METHOD_NOT_ALLOWED_WRONG_AUTH_MODE_405.
            if (authType == MeshServersCommon.code.ServerSettings.AuthType.WindowsAuthentication)
            {
                return BadRequest(ExtendedError.Create(ErrorCode.METHOD_NOT_ALLOWED_WRONG_AUTH_MODE_405).ToString());
            }

            Guid userIdGuid;

            // Same mapping as UpdateUser: text that is not a GUID, or Guid.Empty, gives 404.
            if (!Guid.TryParse(userId, out userIdGuid))
            {
                return NotFound();
            }

            if (userIdGuid == Guid.Empty)
            {
                return NotFound();
            }

            // Captured before the awaits below so the identity provider and token calls receive
            // the request context.
            System.Web.HttpContext currentHttpContext = System.Web.HttpContext.Current;
            if (!ModelState.IsValid)
            {
                return BadRequest(ModelState);
            }

            // The new password is checked against the policy before the caller is resolved, so a
            // non-compliant password gets 400 whatever the caller's status.
            var secretPolicy = _secretPolicyGetter.GetUserPasswordPolicy();
            if (!_secretPolicyEnforcer.IsSecretCompliant(passwordInfo.NewPassword, secretPolicy))
            {
                return BadRequest(ExtendedError.Create(ErrorCode.INVALID_PASSWORD_FORMAT_400).ToString());
            }
            else if (_secretPolicyEnforcer.IsPasswordInDisallowedList(passwordInfo.NewPassword, secretPolicy))
            {
                return BadRequest(ExtendedError.Create(ErrorCode.DISALLOWED_PASSWORD_USED_400).ToString());
            }

            var callerInfo = _callerInfo.GetCallerUserInfo(RequestContext.Principal.Identity);

            if (callerInfo == null)
            {
                // Caller might be deleted
                WebApiLogger.GetNLogger().Error("Error occurred while updating a user's password: caller might be deleted");
                return Unauthorized();
            }

            User targetUser = null;
            try
            {
                // Passwords of client-credential ids cannot be changed here.
                if (_clientCredentialsRepository.IsUserIdClientCredential(userIdGuid))
                {
                    return BadRequest(ExtendedError.Create(ErrorCode.INVALID_CLIENT_CREDENTIALS_UPDATE_400).ToString());
                }

                var caller = _userManagerWrapper.GetUserById(callerInfo.userId);
                if (caller.Valid == false)
                {
                    // Caller might be locked
                    WebApiLogger.GetNLogger().Error("Error occurred while updating the user's password: caller might be locked");
                    return Unauthorized();
                }

                var callerRole = _userManagerWrapper.GetRoleByUserId(callerInfo.userId);

                //Check if the target user exists in DB
                var targetUserRole = _userManagerWrapper.GetRoleByUserId(userIdGuid);
                // The role is read before the null check; a missing user then gets 404.
                targetUser = _userManagerWrapper.GetUserById(userIdGuid);
                if (targetUser == null)
                {
                    return NotFound();
                }

                // Under Azure AD only the root account's password can be changed through this
                // endpoint; any other target gets the wrong-auth-mode error.
                if (authType == MeshServersCommon.code.ServerSettings.AuthType.AzureAdAuthentication && _authenticationTools.IsRootAccount(targetUser) == false)
                {
                    return BadRequest(ExtendedError.Create(ErrorCode.METHOD_NOT_ALLOWED_WRONG_AUTH_MODE_405).ToString());
                }

                // The identity account, loaded by id, is used by both the self path and the
                // administrator path below.
                var identityUser = await _usersProvider.GetUserAsync(currentHttpContext, userIdGuid);

                //It is a user changing their own password
                if (callerInfo.userId == userIdGuid)
                {
                    // The self-change path skips the visibility and Edit_User checks below. Every
                    // role in the filter, Read_Only and EndpointGroupsUser included, may change
                    // its own password, but only by supplying the current one.
                    if (string.IsNullOrEmpty(passwordInfo.CurrentPassword))
                    {
                        return BadRequest(ExtendedError.Create(ErrorCode.CURRENT_PASSWORD_CANNOT_BE_NULL_OR_EMPTY_400).ToString());
                    }

                    // The overload that takes the current password is used; a false result is
                    // reported as bad credentials with 400.
                    if (!await _usersProvider.ChangePasswordAsync(currentHttpContext, identityUser, passwordInfo.CurrentPassword, passwordInfo.NewPassword))
                    {
                        WebApiLogger.GetNLogger(callerInfo.userId).Error("Error occurred when user " + callerInfo.userName + " tried to update its password");
                        return BadRequest(ExtendedError.Create(ErrorCode.PASSWORD_RESET_FAILED_DUE_TO_BAD_CREDENTIALS_400).ToString());
                    }
                    // This path passes the request context to the token deletion; the
                    // administrator path below does not.
                    _accessTokenRepository.DeleteUserTokenByUserId(userIdGuid, currentHttpContext);

                    // audit ok
                    var callerHttpCallerInfo = _emaAuditLogger.GetHttpCallerInfo(Request);
                    await _emaAuditLogger.LogAuditAsync(new EmaAuditLogEntry()
                    {
                        Source = LogEventSource.WebApi,
                        Action = LogEventAction.EditUser,
                        TenantId = targetUser.TenantId,
                        Uri = callerHttpCallerInfo.Uri,
                        ResourceId = targetUser.UserId.ToString(),
                        ResourceType = LogResourceType.USER,
                        ResourceName = targetUser.Name,
                        CallerId = callerInfo.userId,
                        CallerName = callerInfo.userName,
                        CallerIpAddress = callerHttpCallerInfo.CallerIPAddress,
                        CallerUserAgent = callerHttpCallerInfo.CallerUserAgent,
                        Event = "User '" + targetUser.Name + "' reset its own password",
                        ExecutionStartTimeUtc = execStartTime,
                        ExecutionEndTimeUtc = DateTime.UtcNow
                    });

                    // The self path returns here; the 204 at the end of the method belongs to the
                    // administrator path.
                    return StatusCode(HttpStatusCode.NoContent);
                }

                //It's another user changing the target user's password
                if (_userManagerWrapper.IsUserAllowedToGetTargetUser(caller, callerRole, targetUser, targetUserRole) == false)
                {
                    // A target the caller cannot see gives 404; a visible one without Update
                    // permission gives 403.
                    return NotFound();
                }

                // Is caller allowed to update target user?
                if (!_userManagerWrapper.CheckUserManagementPermissions(caller, callerRole, targetUser, targetUserRole,
                    AllowedActionsRepository.AllowedActionsEnum.Update))
                {
                    return StatusCode(HttpStatusCode.Forbidden);
                }

                // The overload without the current password sets the new one directly; a false
                // result is treated as a server error, not bad credentials.
                if (!await _usersProvider.ChangePasswordAsync(currentHttpContext, identityUser, passwordInfo.NewPassword))
                {
                    WebApiLogger.GetNLogger(callerInfo.userId).Error("Error occurred trying to update user password");
                    return InternalServerError();
                }

                // Tokens are deleted after the change, as on the self path.
                _accessTokenRepository.DeleteUserTokenByUserId(userIdGuid);

                // audit ok
                var callerHttpCallerInfoPass = _emaAuditLogger.GetHttpCallerInfo(Request);
                await _emaAuditLogger.LogAuditAsync(new EmaAuditLogEntry()
                {
                    Source = LogEventSource.WebApi,
                    Action = LogEventAction.EditUser,
                    TenantId = targetUser.TenantId,
                    Uri = callerHttpCallerInfoPass.Uri,
                    ResourceId = targetUser.UserId.ToString(),
                    ResourceType = LogResourceType.USER,
                    ResourceName = targetUser.Name,
                    CallerId = callerInfo.userId,
                    CallerName = callerInfo.userName,
                    CallerIpAddress = callerHttpCallerInfoPass.CallerIPAddress,
                    CallerUserAgent = callerHttpCallerInfoPass.CallerUserAgent,
                    Event = "User '" + callerInfo.userName + "' reset the password of User '" + targetUser.Name + "'",
                    ExecutionStartTimeUtc = execStartTime,
                    ExecutionEndTimeUtc = DateTime.UtcNow
                });
            }
            catch (Exception ex)
            {
                // targetUser is declared outside the try so the log can name the user when the
                // failure came after it was loaded.
                if (targetUser != null)
                {
                    WebApiLogger.GetNLogger(callerInfo.userId).Error(ex, "Error occurred trying to update password of user " + targetUser.Name);
                }
                else
                {
                    WebApiLogger.GetNLogger(callerInfo.userId).Error(ex, "Error occurred trying to update password, target user is null");
                }
                return InternalServerError();
            }
            return StatusCode(HttpStatusCode.NoContent);
        }

        /// <summary>
        /// Deletes the specified user.
        /// </summary>
        /// <param name="userId">The identifier.</param>
        /// <returns>HTTP code 204 (Success) in case of success.</returns>
        [HttpDelete]
        [Route("{userId?}")]
        [BuiltInRoleAuthorizationFilter(RolesRepository.RoleEnum.GlobalAdministrator, RolesRepository.RoleEnum.TenantAdministrator, RolesRepository.RoleEnum.AccountManager, RolesRepository.RoleEnum.EndpointGroupsCreator, RolesRepository.RoleEnum.EndpointGroupsUser)]
        [ScopeAuthorizationFilter(CC_ScopeEnum.TenantManager)]
        [ResponseType(typeof(void))]
        public IHttpActionResult DeleteUser(string userId = null)
        {
            Guid userIdGuid;
            try
            {
                // Same mapping as GetById: null or empty id gives 400, text that is not a GUID
                // gives 404.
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

            // Passing Delete changes only the log text GetCallerInfo writes when it rejects the
            // caller.
            var callerInfoResult = GetCallerInfo(RequestContext.Principal.Identity, AllowedActionsRepository.AllowedActionsEnum.Delete);

            if (callerInfoResult.Item1 == HttpStatusCode.Unauthorized)
            {
                return Unauthorized();
            }

            var callerInfo = callerInfoResult.Item2;
            var caller = callerInfoResult.Item3;
            var callerRole = callerInfoResult.Item4;
            User targetUser = null;

            try
            {
                // Kept in its own try so a failure of this check is logged with its own message;
                // client-credential users are never deleted through this endpoint.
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
                // Delete is allowed for Read_Only and EndpointGroupsUser callers by the filter.
                // What they may actually delete is decided by IsDeleteUserForbidden.
                targetUser = _userManagerWrapper.GetUserById(userIdGuid);
                // A missing user gets 404 and is logged at debug level only.
                if (targetUser == null)
                {
                    WebApiLogger.GetNLogger(callerInfo.userId).Debug("User " + userIdGuid.ToString() + " not found");
                    return NotFound();
                }

                var targetUserRole = _userManagerWrapper.GetRoleByUserId(userIdGuid);

                // Visibility is checked before any delete rule, so a user the caller cannot see
                // looks absent rather than protected.
                if (_userManagerWrapper.IsUserAllowedToGetTargetUser(caller, callerRole, targetUser, targetUserRole) == false)
                {
                    return NotFound();
                }

                // Covers missing Delete permission on another user, removing the last Global
                // Administrator, and the Azure AD root account.
                if (IsDeleteUserForbidden(caller, callerRole, targetUser, targetUserRole))
                {
                    return StatusCode(HttpStatusCode.Forbidden);
                }

                // remove user
                _userManagerWrapper.DeleteUsers(new List<User> { targetUser });

                var callerHttpCallerInfo = _emaAuditLogger.GetHttpCallerInfo(Request);
                // This action is synchronous, so it uses LogAudit rather than LogAuditAsync; an
                // exception here comes after the delete and still yields 500.
                _emaAuditLogger.LogAudit(new EmaAuditLogEntry()
                {
                    Source = LogEventSource.WebApi,
                    Action = LogEventAction.RemoveUser,
                    TenantId = targetUser.TenantId,
                    Uri = callerHttpCallerInfo.Uri,
                    ResourceId = targetUser.UserId.ToString(),
                    ResourceType = LogResourceType.USER,
                    ResourceName = targetUser.Name,
                    CallerId = callerInfo.userId,
                    CallerName = callerInfo.userName,
                    CallerIpAddress = callerHttpCallerInfo.CallerIPAddress,
                    CallerUserAgent = callerHttpCallerInfo.CallerUserAgent,
                    Event = "Deleted User '" + targetUser.Name + "'",
                    ExecutionStartTimeUtc = execStartTime,
                    ExecutionEndTimeUtc = DateTime.UtcNow
                });

                return StatusCode(HttpStatusCode.NoContent);
            }
            catch (Exception ex)
            {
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
        /// Returns false as soon as it finds a user other than userId whose role has the Global
        /// Administrator system role and whose AdGroupId passes Utilities.IsNullOrEmpty, and true
        /// otherwise, including when no other user is returned. Example: with A and B both Global
        /// Administrators but B having an AdGroupId, checking A returns true.
        /// </summary>
        private bool IsLastGlobalAdmin(Guid userId)
        {
            // Uses Guid.Empty, the same value GetSummariesCollection passes for a caller without a
            // tenant.
            var GetTenantUsersResult = _usersRepository.GetTenantUsers(Guid.Empty);
            if (GetTenantUsersResult.Success == false)
            {
                WebApiLogger.GetNLogger(userId).Error("While checking for existance of another Global Admin an error occurred calling GetTenantUsers method: " + GetTenantUsersResult.Message);
                // A plain Exception with no message; the calling action's catch logs it and
                // answers 500.
                throw new Exception();
            }

            foreach (var user in GetTenantUsersResult.Result as List<User>)
            {
                if (user.UserId != userId)
                {
                    var targetUserRole = _userManagerWrapper.GetRoleByUserId(user.UserId);
                    // Users whose role lookup returns null are skipped rather than counted.
                    if (targetUserRole != null)
                    {
                        if (targetUserRole.SysRoleId == (int)RolesRepository.RoleEnum.GlobalAdministrator && Utilities.IsNullOrEmpty(user.AdGroupId))
                        {
                            return false;
                        }
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// Verify why user deleting is forbidden
        /// </summary>
        /// <param name="caller">Caller</param>
        /// <param name="callerRole">Caller role</param>
        /// <param name="targetUser">Target user</param>
        /// <param name="targetUserRole">Target user role</param>
        /// <returns>True if action is forbidden</returns>
        private bool IsDeleteUserForbidden(User caller, Role callerRole, User targetUser, Role targetUserRole)
        {
            // Permission and last-administrator rules run first; the Azure AD root-account rule
            // applies even when those pass, self-deletion included.
            if (IsDeleteUserForbiddenDueToPermissionOrLastGa(caller, callerRole, targetUser, targetUserRole))
            {
                return true;
            }

            if (_authenticationTools.GetAuthType() == MeshServersCommon.code.ServerSettings.AuthType.AzureAdAuthentication && _authenticationTools.IsRootAccount(targetUser))
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Throws ArgumentNullException for a null caller, target or target role, checked in that
        /// order; callerRole is not checked here.
        /// </summary>
        private bool IsDeleteUserForbiddenDueToPermissionOrLastGa(User caller, Role callerRole, User targetUser, Role targetUserRole)
        {
            if (caller == null)
            {
                throw new ArgumentNullException(nameof(caller));
            }
            else if (targetUser == null)
            {
                throw new ArgumentNullException(nameof(targetUser));
            }
            else if (targetUserRole == null)
            {
                throw new ArgumentNullException(nameof(targetUserRole));
            }

            // If target user is not the caller and the caller doesn't have permissions to delete the target user, then deleting is forbidden
            if (targetUser.UserId != caller.UserId
                && !_userManagerWrapper.CheckUserManagementPermissions(caller, callerRole, targetUser, targetUserRole,
                    AllowedActionsRepository.AllowedActionsEnum.Delete))
            {
                return true;
            }

            // If target user is AD user, anyone with enough permissions is allowed to delete it (E.g. lock out from system)
            if (targetUser.UserId == caller.UserId && Utilities.IsNullOrEmpty(caller.AdGroupId) == false)
            {
                // Self-deletion by a caller whose AdGroupId is set is allowed without the
                // last-administrator test.
                return false;
            }

            // Otherwise a Global Administrator target is protected when no other Global
            // Administrator without an AdGroupId remains; e.g. the only such administrator
            // deleting itself gets 403.
            if (targetUserRole.SysRoleId == (int)RolesRepository.RoleEnum.GlobalAdministrator && IsLastGlobalAdmin(targetUser.UserId))
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Three outcomes: ArgumentException for null or empty input, the parsed value, or
        /// Guid.Empty when Guid.TryParse fails; TryParse accepts the standard forms, with or
        /// without hyphens or braces.
        /// </summary>
        private static Guid GetUserIdGuid(string userId)
        {
            if (string.IsNullOrEmpty(userId))
            {
                // nameof(userId) is passed as the exception message, not as the parameter name.
                throw new ArgumentException(nameof(userId));
            }
            if (Guid.TryParse(userId, out Guid userIdGuid))
            {
                return userIdGuid;
            }
            return Guid.Empty;
        }

        /// <summary>
        /// Bundles the caller lookup shared by GetById and DeleteUser into (status, caller info,
        /// caller record, caller role); on Unauthorized the last three items are null, so callers
        /// must test Item1 first.
        /// </summary>
        private Tuple<HttpStatusCode, CallerUserInfo, User, Role> GetCallerInfo(
            IIdentity callerIdentity, AllowedActionsRepository.AllowedActionsEnum requestedAction)
        {
            if (callerIdentity == null)
            {
                throw new ArgumentNullException(nameof(callerIdentity));
            }

            // Only the log text depends on the requested action; Delete gets the delete message
            // and every other action the get-by-id message.
            string constMessage = (requestedAction == AllowedActionsRepository.AllowedActionsEnum.Delete) ? "Error occurred while deleting a user" : "Error occurred while getting a user by it's Id";
            var callerInfo = _callerInfo.GetCallerUserInfo(callerIdentity);
            if (callerInfo == null)
            {
                // Caller might be deleted
                WebApiLogger.GetNLogger().Error(constMessage + ": caller might be deleted");
                return new Tuple<HttpStatusCode, CallerUserInfo, User, Role>(HttpStatusCode.Unauthorized, null, null, null);
            }

            var caller = _userManagerWrapper.GetUserById(callerInfo.userId);
            // A stored record with Valid false yields Unauthorized, the same outcome as missing
            // caller info.
            if (caller.Valid == false)
            {
                // Caller might be locked
                WebApiLogger.GetNLogger().Error(constMessage + ": caller might be locked");
                return new Tuple<HttpStatusCode, CallerUserInfo, User, Role>(HttpStatusCode.Unauthorized, null, null, null);
            }

            var callerRole = _userManagerWrapper.GetRoleByUserId(callerInfo.userId);

            // OK always carries a non-null caller info and caller record.
            return Tuple.Create(HttpStatusCode.OK, callerInfo, caller, callerRole);
        }
    }
}
