/*
 * Exposes create, list, delete and update operations for client-credentials accounts, limited by
 * filters to global and tenant administrators holding the tenant-manager scope. Each action
 * resolves the caller from the request principal and answers 401 when no caller record exists or
 * the caller's user is not valid. Creating an account builds a faceless user: an identity user, a
 * security user placed in the tenant's Tenant Admin role, then the credentials record linked to
 * the identity user id. If a step fails after that, the code tries to delete the security user.
 * Updating checks any new secret against the secret policy and deletes the account's access tokens
 * when the secret changes or the account ends up disabled. Create, delete and update each write an
 * audit entry, stamped with the time the controller was constructed.
 */
using MeshServersCommon;
using MeshServersCommon.code;
using static MeshServersCommon.code.Globals;
using MeshServersCommon.code.Logging;
using MeshServersCommon.code.SecretPolicy;
using static MeshServersCommon.MeshDatabase;
using MeshServersCommon.UserRoleSystem.Models;
using MeshServersCommon.UserRoleSystem.Repositories;
using MeshWebCore.WebApi.Filters;
using MeshWebCore.WebApi.Helpers;
using MeshWebCore.WebApi.Loggers;
using MeshWebCore.WebApi.Models;
using MeshWebCore.WebApi.Models.Repositories;
using MeshWebCore.WebApi.UserRoleWrappers;
using System;
using System.Collections.Generic;
using System.Net;
using System.Threading.Tasks;
using System.Web;
using System.Web.Http;
using System.Web.Http.Description;
using ITenantsRepository = MeshWebCore.WebApi.Models.Repositories.ITenantsRepository;
using User = MeshServersCommon.UserRoleSystem.Models.User;
using Role = MeshServersCommon.UserRoleSystem.Models.Role;

namespace MeshWebCore.WebApi.Controllers
{
    /// <summary>
    /// Two route prefixes are applied, one versioned and one "latest", so the actions below are
    /// bound under both.
    /// </summary>
    [RouteMultiPrefix("api/v14/clientCredentials")]
    [RouteMultiPrefix("api/latest/clientCredentials")]
    public class ClientCredentialsController : ApiController
    {
        private readonly IClientCredentialsRepository _clientCredentialsRepository;
        private readonly ICallerInfoHelper _callerInfoHelper;
        private readonly IUserManagerWrapper _userManagerWrapper;
        private readonly IRolesRepository _rolesRepository;
        private readonly IUsersProvider _usersProvider;
        private readonly IAccessTokenRepository _accessTokenRepository;
        private readonly IEmaAuditLogger _emaAuditLogger;
        /// <summary>
        /// Set in the constructor and used as ExecutionStartTimeUtc in every audit entry, so logged
        /// durations are measured from controller construction, not from when the action starts.
        /// </summary>
        private readonly DateTime execStartTime;
        private readonly ITenantsRepository _usrTenantsRepository;
        private readonly ISecretPolicyEnforcer _secretPolicyEnforcer;
        private readonly ISecretPolicyGetter _secretPolicyGetter;

        /// <summary>
        /// Description given to both the identity-side NewUser and the security User of every
        /// created account.
        /// </summary>
        private readonly string _description = "Faceless account for client credentials grant";
        /// <summary>
        /// Prefix for generated account names; the trailing space separates it from the scope
        /// appended in PostClientCredentials, and the same constant is written as ResourceName in
        /// the create and delete audit entries.
        /// </summary>
        private readonly string _username = "CC Grant ";


        /// <summary>
        /// Stores every injected dependency unchanged and records execStartTime.
        /// </summary>
        public ClientCredentialsController(IClientCredentialsRepository clientCredentialsRepository, ICallerInfoHelper callerInfoHelper, IUserManagerWrapper userManagerWrapper, IRolesRepository rolesRepository, IUsersProvider usersProvider, IEmaAuditLogger emaAuditLogger, ITenantsRepository usrTenantsRepository, IAccessTokenRepository accessTokenRepository, ISecretPolicyEnforcer secretPolicyEnforcer, ISecretPolicyGetter secretPolicyGetter)
        {
            _clientCredentialsRepository = clientCredentialsRepository;
            _callerInfoHelper = callerInfoHelper;
            _userManagerWrapper = userManagerWrapper;
            _rolesRepository = rolesRepository;
            _usersProvider = usersProvider;
            _accessTokenRepository = accessTokenRepository;
            _emaAuditLogger = emaAuditLogger;
            execStartTime = DateTime.UtcNow;
            _usrTenantsRepository = usrTenantsRepository;
            _secretPolicyEnforcer = secretPolicyEnforcer;
            _secretPolicyGetter = secretPolicyGetter;
        }



        /// <summary>
        /// Validation order is: null body, model state, caller existence and validity, tenant
        /// requirement, secret policy, scope. Only after all of these pass is anything created.
        /// </summary>
        [Route("")]
        [HttpPost]
        [BuiltInRoleAuthorizationFilter(RolesRepository.RoleEnum.GlobalAdministrator, RolesRepository.RoleEnum.TenantAdministrator)]
        [ScopeAuthorizationFilter(CC_ScopeEnum.TenantManager)]
        [ResponseType(typeof(ClientCredentialsAccount))]
        public async Task<IHttpActionResult> PostClientCredentials([FromBody] ClientCredentials clientCredentials)
        {
            // Captured before the first await and passed to CreateIdentityUserAsync, so the
            // request context the provider receives is the one taken here.
            var context = HttpContext.Current;
            // Overwritten once the caller's role is known: global admins get the tenant from the
            // request body, and everyone else gets their own tenant.
            Guid tenantId = Guid.Empty;

            if (clientCredentials == null)
            {
                return BadRequest(ExtendedError.Create(ErrorCode.MODEL_CANNOT_BE_NULL_400).ToString());
            }

            if (!ModelState.IsValid)
            {
                return BadRequest(ModelState);
            }

            // get the caller info and check for permssions to create the target user
            CallerUserInfo callerInfo = _callerInfoHelper.GetCallerUserInfo(RequestContext.Principal.Identity);

            if (callerInfo == null)
            {
                WebApiLogger.GetNLogger().Error("Error occurred while creating a user: caller might be deleted");
                return Unauthorized();
            }

            // Caller might be suspended, disabled or deleted
            if (!_userManagerWrapper.GetUserById(callerInfo.userId).Valid)
            {
                WebApiLogger.GetNLogger().Error("Error occurred while creating a user: caller might be locked");
                return Unauthorized();
            }

            // Only global admins must supply a tenant. For a tenant admin, any tenantId in the
            // body is ignored and the caller's own tenant is used instead.
            if (callerInfo.role == RolesRepository.RoleEnum.GlobalAdministrator)
            {
                // Checks both the empty GUID and null. The null case matters because the ternary
                // below reads tenantId.Value.
                if (clientCredentials.tenantId == Guid.Empty || clientCredentials.tenantId == null)
                {
                    WebApiLogger.GetNLogger(callerInfo.userId).Error("User " + callerInfo.userName + " does not have permision to create the target user without a tenant id.");
                    return BadRequest(ExtendedError.Create(ErrorCode.CALLER_NOT_PERMITTED_TO_CREATE_USER_WITHOUT_TENANTID_400).ToString());
                }
            }

            // if tenant admin then assign callers tenant to new user
            tenantId = (callerInfo.role == RolesRepository.RoleEnum.GlobalAdministrator) ? clientCredentials.tenantId.Value : callerInfo.tenantId.Value;

            // Check our password policy. First check it's not null
            if (!string.IsNullOrEmpty(clientCredentials.client_secret))
            {
                // The policy is fetched only when a secret is present. A null or empty secret is
                // rejected with 400 in the else branch below.
                SecretPolicy secretPolicy = _secretPolicyGetter.GetClientCredentialSecretPolicy();

                // Now check compliance with IsSecretCompliant
                if (!_secretPolicyEnforcer.IsSecretCompliant(clientCredentials.client_secret, secretPolicy))
                {
                    // The format check runs before the disallowed-list check, so a secret failing
                    // both reports INVALID_PASSWORD_FORMAT.
                    return BadRequest(ExtendedError.Create(ErrorCode.INVALID_PASSWORD_FORMAT_400).ToString());
                }

                // Now see if it's in disallowed list
                if (_secretPolicyEnforcer.IsPasswordInDisallowedList(clientCredentials.client_secret, secretPolicy))
                {
                    return BadRequest(ExtendedError.Create(ErrorCode.DISALLOWED_PASSWORD_USED_400).ToString());
                }
            }
            else
            {
                return BadRequest(ExtendedError.Create(ErrorCode.CURRENT_PASSWORD_CANNOT_BE_NULL_OR_EMPTY_400).ToString());
            }

            //check for valid scopes here
            if (Enum.IsDefined(typeof(Scope), clientCredentials.scope) == false)
            {
                // Enum.IsDefined rejects any numeric scope value that has no named Scope member.
                // This keeps the scope name used in the generated account name meaningful.
                WebApiLogger.GetNLogger(callerInfo.userId).Error("Invalid scope value provided to create client credentials");
                return BadRequest(ExtendedError.Create(ErrorCode.SCOPE_PARAMETER_INVALID_400).ToString());
            }

            // set the default values if the input values are null
            if (!clientCredentials.maxFailedLoginAttempts.HasValue) clientCredentials.maxFailedLoginAttempts = 10;
            // The defaults (10 failed attempts, 1 hour token lifetime) are written into the
            // request object itself, so AddClientCredentials stores them.
            if (!clientCredentials.tokenLifetimeHours.HasValue) clientCredentials.tokenLifetimeHours = 1;


            // create the User in User role system
            NewUser aspNetUser = new NewUser()
            {
                TenantId = tenantId,
                Description = _description,
                Enabled = true,
                Password = "",
            };

            // Name is a placeholder here; it is replaced with the generated name inside the try.
            // Valid copies Enabled, so the security user starts valid.
            User secUser = new User()
            {
                Name = _username,
                Description = _description,
                CreatedBy = callerInfo.userId,
                CreatedOn = DateTime.UtcNow,
                Valid = aspNetUser.Enabled
            };

            // Assigned only inside the try; every path that reaches the final Ok has set it to a
            // non-null account.
            ClientCredentialsAccount newCC;

            
            // Covers everything from id generation to the credentials insert, so an exception at
            // any step falls through to the rollback in the catch.
            try
            {
                // The client id is always generated on the server, replacing whatever the body
                // carried.
                clientCredentials.client_id = Guid.NewGuid();

                // The name is the prefix, the scope's enum name, a space and the first 8 hex
                // characters of the new id. For an id beginning 1a2b3c4d, the name ends in "
                // 1a2b3c4d".
                string secUserName = _username + clientCredentials.scope.ToString() + " " + clientCredentials.client_id.ToString().Substring(0, 8);

                secUser.Name = secUserName;

                aspNetUser.Username = secUserName;

                // does tenant exist
                var tenant = _usrTenantsRepository.GetTenantById(tenantId);
                // The tenant is checked before any user is created, so a bad tenant id returns 400
                // with nothing to roll back.
                if (tenant == null)
                {
                    WebApiLogger.GetNLogger(callerInfo.userId).Error("Error trying to get Tenant details with the provided id, please check the TenantId is valid");
                    return BadRequest(ExtendedError.Create(ErrorCode.TENANTID_PARAMETER_INVALID_400).ToString());
                }

                // get user's Tenant Admin role
                Role tenantRole = _rolesRepository.GetTenantRolesBySysRoleId(tenantId, (int)(RolesRepository.RoleEnum.TenantAdministrator));
                // Looks up the tenant's role whose system role is Tenant Administrator. The
                // faceless account receives this role, so it acts with tenant-admin rights inside
                // that tenant.
                if (tenantRole == null)
                {
                    WebApiLogger.GetNLogger(callerInfo.userId).Error($"Error occurred trying to fetch the Tenant Admin role for {tenantId}");
                    return InternalServerError();
                }

                // add new user to the Tenant Admin role
                aspNetUser.RoleId = tenantRole.RoleId;


                // attempt to create new identity user object
                Identity.Models.MeshIdentityUser newIdenUser =  await _usersProvider.CreateIdentityUserAsync(context, aspNetUser.Username);
                // A null result returns 500 before the security user is added, so there is nothing
                // for DeleteUsers to remove yet.
                if (newIdenUser == null)
                {
                    WebApiLogger.GetNLogger(callerInfo.userId).Error("Error occurred trying to create identity user " + aspNetUser.Username);
                    return InternalServerError();
                }

                // set new user's id for security user
                secUser.UserId = newIdenUser.Id;
                // The security user shares the identity user's id, which is how the two records
                // and the credentials row are tied together.
                secUser.TenantId = tenantId;

                // Links the credentials to the identity user and fixes tenantId to the resolved
                // tenant, replacing the body value for tenant admins.
                clientCredentials.userId = newIdenUser.Id;
                clientCredentials.tenantId = tenantId;

                // add new user security roles
                _userManagerWrapper.AddUsers(new List<User>() { secUser });
                // The dictionary maps a role id to the user ids to place in it; here it holds one
                // role with one user.
                _userManagerWrapper.UpdateUsersInRoles(new Dictionary<int, List<Guid>> { { tenantRole.RoleId, new List<Guid>() { secUser.UserId } } });


                // Finally create the CC_User using IdenUser as userId
                newCC = _clientCredentialsRepository.AddClientCredentials(clientCredentials);

                // check new client credentials was created
                if (newCC == null)
                {
                    // Removes the security user already added when the credentials insert returns
                    // null, then answers 500.
                    _userManagerWrapper.DeleteUsers(new List<User>() { secUser });
                    WebApiLogger.GetNLogger(callerInfo.userId).Error($"Error occurred trying to create client credentials for Tenant {clientCredentials.tenantId}");
                    return InternalServerError();
                }

            }
            catch (Exception ex)
            {
                // Logs the generated name if the exception came after the rename; otherwise it
                // logs the bare prefix.
                WebApiLogger.GetNLogger(callerInfo.userId).Error(ex, "Error occurred trying to create user " + secUser.Name);

                // attempt to delete new sec user if any error after creating
                try
                {
                    // DeleteUsers is attempted whichever step threw, including steps before
                    // AddUsers ran. A failure here is only logged, and the response is still 500.
                    _userManagerWrapper.DeleteUsers(new List<User>() { secUser });
                }
                catch
                {
                    WebApiLogger.GetNLogger(callerInfo.userId).Error("Failed to rollback creation of " + secUser.Name);
                }

                return InternalServerError();

            }

            // audit log event
            try
            {
                // Audit logging runs in its own try after creation has succeeded. A logging
                // failure is written to the log but still returns 200 with the new account.
                var httpCallerInfo = _emaAuditLogger.GetHttpCallerInfo(Request);
                
                var ccEntry = new EmaAuditLogEntry
                {
                    Source = LogEventSource.WebApi,
                    Action = LogEventAction.NewUser,
                    TenantId = tenantId,
                    Uri = httpCallerInfo.Uri,
                    ResourceId = "",
                    ResourceType = LogResourceType.USER,
                    ResourceName = _username,
                    CallerId = callerInfo.userId,
                    CallerName = callerInfo.userName,
                    CallerIpAddress = httpCallerInfo.CallerIPAddress,
                    CallerUserAgent = httpCallerInfo.CallerUserAgent,
                    Event = $"Created User '{_username}'",
                    ExecutionStartTimeUtc = execStartTime,
                    ExecutionEndTimeUtc = DateTime.UtcNow
                };



                // ResourceName and Event use the fixed prefix rather than the generated account
                // name, and ResourceId is empty.
                await _emaAuditLogger.LogAuditAsync(ccEntry);
            }
            catch (Exception ex)
            {
                WebApiLogger.GetNLogger(callerInfo.userId).Error(ex, $"Error occurred trying to log the event for new Client Credentials for {secUser.TenantId}");
            }

            return Ok(newCC);
        }


        /// <summary>
        /// Global admins may pass an optional tenantId query value; tenant admins always get their
        /// own tenant's accounts.
        /// </summary>
        [Route("")]
        [HttpGet]
        [BuiltInRoleAuthorizationFilter(RolesRepository.RoleEnum.GlobalAdministrator, RolesRepository.RoleEnum.TenantAdministrator)]
        [ScopeAuthorizationFilter(CC_ScopeEnum.TenantManager)]
        [ResponseType(typeof(List<ClientCredentialsAccount>))]
        public IHttpActionResult GetClientCredentials(string tenantId = null)
        {
            CallerUserInfo callerInfo = _callerInfoHelper.GetCallerUserInfo(RequestContext.Principal.Identity);

            if (callerInfo == null)
            {
                WebApiLogger.GetNLogger().Error("Error occurred while getting list of Client Credentials: caller might be deleted");
                return Unauthorized();
            }

            // Caller might be suspended, disabled or deleted
            if (!_userManagerWrapper.GetUserById(callerInfo.userId).Valid)
            {
                WebApiLogger.GetNLogger().Error("Error occurred while getting list of Client Credentials: caller might be locked");
                return Unauthorized();
            }

            // Stays empty only on the global-admin path with no tenantId, where the unfiltered
            // overload is used instead.
            Guid tid = Guid.Empty;

            // An unparsable tenantId from a global admin returns 400 rather than being ignored.
            if (callerInfo.role == RolesRepository.RoleEnum.GlobalAdministrator && tenantId != null)
            {
                if (!Guid.TryParse(tenantId, out tid))
                {
                     WebApiLogger.GetNLogger().Error("Error occurred while getting the tenant due to input tenant Id not being valid Guid");
                     return BadRequest(ExtendedError.Create(ErrorCode.TENANTID_PARAMETER_INVALID_400).ToString());
                }
            }

            if (callerInfo.role == RolesRepository.RoleEnum.TenantAdministrator)
            { 
                // Overrides any query value, so a tenant admin cannot list another tenant's
                // accounts.
                tid = (Guid)callerInfo.tenantId;
            }

            List<ClientCredentialsAccount> clientCredentials = null;
            try
            {
                // Repeats the role and null test from above so that only the global-admin,
                // no-tenant case reaches the unfiltered overload. Every other caller is filtered
                // by tid.
                if (callerInfo.role == RolesRepository.RoleEnum.GlobalAdministrator && tenantId == null)
                {
                    clientCredentials = _clientCredentialsRepository.GetClientCredentials();
                }
                else
                {
                    clientCredentials = _clientCredentialsRepository.GetClientCredentials(tid);
                }
            }
            catch (Exception ex)
            {
                // Any repository exception becomes a 500, and the caller's name is recorded in the
                // log.
                WebApiLogger.GetNLogger(callerInfo.userId).Error(ex, "Error occurred trying to fetch Client Credentials by " + callerInfo.userName);
                return InternalServerError();
            }

            return Ok(clientCredentials);
        }


        /// <summary>
        /// The id is optional in the route, so a request without one reaches the action and gets
        /// the specific 400 below.
        /// </summary>
        [Route("{clientCredentialsId?}")]
        [HttpDelete]
        [BuiltInRoleAuthorizationFilter(RolesRepository.RoleEnum.GlobalAdministrator, RolesRepository.RoleEnum.TenantAdministrator)]
        [ScopeAuthorizationFilter(CC_ScopeEnum.TenantManager)]
        [ResponseType(typeof(void))]
        public IHttpActionResult DeleteClientCredentials(string clientCredentialsId = null)
        {
            // The id is validated before the caller lookup, so a malformed request fails without
            // touching the user stores.
            if (string.IsNullOrEmpty(clientCredentialsId))
            {
                return BadRequest(ExtendedError.Create(ErrorCode.CLIENT_CREDENTIALS_ID_INVALID_400).ToString());
            }

            Guid gclientCredentialsId;
            // An unparsable id returns 404, not 400; only a missing id gets the 400.
            if(!Guid.TryParse(clientCredentialsId, out gclientCredentialsId)){
                return NotFound();   
            }
            
            // The empty GUID parses successfully but is treated as matching no account.
            if (gclientCredentialsId == Guid.Empty)
            {
                return NotFound();
            }

            CallerUserInfo callerInfo = _callerInfoHelper.GetCallerUserInfo(RequestContext.Principal.Identity);

            if (callerInfo == null)
            {
                WebApiLogger.GetNLogger().Error("Error occurred while deleting Client Credentials: caller might be deleted");
                return Unauthorized();
            }

            // Caller might be suspended, disabled or deleted
            if (!_userManagerWrapper.GetUserById(callerInfo.userId).Valid)
            {
                WebApiLogger.GetNLogger().Error("Error occurred while deleting Client Credentials: caller might be locked");
                return Unauthorized();
            }

            try
            {
                var existingCCDetails = _clientCredentialsRepository.GetClientCredentialsAccount(gclientCredentialsId);
                // A missing account and one whose client_id is empty are both reported as 404.
                if (existingCCDetails == null) return NotFound();

                if (existingCCDetails.client_id == Guid.Empty) return NotFound();

                // Only callers carrying a tenant id are checked for ownership. A caller whose
                // tenant differs from the account's gets 401, while callers without a tenant id
                // may delete in any tenant.
                if (callerInfo.tenantId != null && callerInfo.tenantId != existingCCDetails.tenantId)
                    return Unauthorized();

                // Deletion is keyed by the account's userId, not the client id from the route.
                _clientCredentialsRepository.DeleteClientCredentials(existingCCDetails.userId);

                // Finally log event
                var httpCallerInfo = _emaAuditLogger.GetHttpCallerInfo(Request);

                var ccEntry = new EmaAuditLogEntry
                {
                    Source = LogEventSource.WebApi,
                    Action = LogEventAction.RemoveUser,
                    TenantId = existingCCDetails.tenantId,
                    Uri = httpCallerInfo.Uri,
                    ResourceId = "",
                    ResourceType = LogResourceType.USER,
                    ResourceName = _username,
                    CallerId = callerInfo.userId,
                    CallerName = callerInfo.userName,
                    CallerIpAddress = httpCallerInfo.CallerIPAddress,
                    CallerUserAgent = httpCallerInfo.CallerUserAgent,
                    Event = $"Deleted Client Credential  '{existingCCDetails.client_id}'",
                    ExecutionStartTimeUtc = execStartTime,
                    ExecutionEndTimeUtc = DateTime.UtcNow
                };

                // Here the audit call sits inside the same try as the deletion, so a logging error
                // returns 500 after the account has already been removed.
                _emaAuditLogger.LogAudit(ccEntry);

            }
            catch (Exception ex)
            {
                WebApiLogger.GetNLogger(callerInfo.userId).Error(ex, "Error occurred trying to delete Client Credentials by " + callerInfo.userName);
                return InternalServerError();
            }

            // Success returns 204 with no body.
            return StatusCode(HttpStatusCode.NoContent);
        }




        /// <summary>
        /// Only the fields present in the DTO are treated as changed. The three flags below drive
        /// both token revocation and the audit message.
        /// </summary>
        [Route("{clientCredentialsId?}")]
        [HttpPut]
        [BuiltInRoleAuthorizationFilter(RolesRepository.RoleEnum.GlobalAdministrator, RolesRepository.RoleEnum.TenantAdministrator)]
        [ScopeAuthorizationFilter(CC_ScopeEnum.TenantManager)]
        [ResponseType(typeof(ClientCredentialsAccount))]
        public async Task<IHttpActionResult> UpdateClientCredentials(string clientCredentialsId, ClientCredentialsDTO updateClientCredentials)
        {
            if (string.IsNullOrEmpty(clientCredentialsId))
            {
                return BadRequest(ExtendedError.Create(ErrorCode.CLIENT_CREDENTIALS_ID_INVALID_400).ToString());
            }
            if (updateClientCredentials == null)
            {
                return BadRequest(ExtendedError.Create(ErrorCode.MODEL_CANNOT_BE_NULL_400).ToString());
            }

            // Fetched before the id and model checks, but the null result is only acted on further
            // down, after those checks.
            CallerUserInfo callerInfo = _callerInfoHelper.GetCallerUserInfo(RequestContext.Principal.Identity);
            HttpCallerInfo httpCallerInfo;
            ClientCredentialsAccount clientCredentials = null;

            bool client_secret_changed = false;
            bool token_lifetimehours_changed = false;
            bool enabled_changed = false;

            Guid gclientCredentialsId;
            // As in delete, an unparsable id or the empty GUID returns 404.
            if (!Guid.TryParse(clientCredentialsId, out gclientCredentialsId))
            {
                return NotFound();
            }

            if (gclientCredentialsId == Guid.Empty)
            {
                return NotFound();
            }

            if (!ModelState.IsValid)
            {
                return BadRequest(ModelState);
            }

            if (callerInfo == null)
            {
                WebApiLogger.GetNLogger().Error("Error occured while updating a user: caller might be deleted");
                return Unauthorized();
            }

            // Caller might be suspended, disabled or deleted
            if (!_userManagerWrapper.GetUserById(callerInfo.userId).Valid)
            {
                WebApiLogger.GetNLogger().Error("Error occured while updating a user: caller might be locked");
                return Unauthorized();
            }


            try
            {
                // Only tenant admins have ownership checked before the update. For global admins,
                // a missing account is detected by the null result of UpdateClientCredentials
                // below.
                if (callerInfo.role == RolesRepository.RoleEnum.TenantAdministrator)
                {
                    var clientCredentialsDetails = _clientCredentialsRepository.GetClientCredentialsAccount(gclientCredentialsId);
                    // Either a missing record or an empty client_id counts as not found.
                    if (clientCredentialsDetails == null || clientCredentialsDetails.client_id == Guid.Empty) return NotFound();
                    if (callerInfo.tenantId != clientCredentialsDetails.tenantId)
                    {
                        WebApiLogger.GetNLogger(callerInfo.userId).Error("User " + callerInfo.userName + " does not have permision to update the target user.");
                        return Unauthorized();
                    }
                }


                // The secret is optional on update; policy checks run only when one is supplied,
                // in the same order as on create.
                if (!string.IsNullOrEmpty(updateClientCredentials.client_secret))
                {
                    SecretPolicy secretPolicy = _secretPolicyGetter.GetClientCredentialSecretPolicy();

                    if (!_secretPolicyEnforcer.IsSecretCompliant(updateClientCredentials.client_secret, secretPolicy))
                    {
                        return BadRequest(ExtendedError.Create(ErrorCode.INVALID_PASSWORD_FORMAT_400).ToString());
                    }
                   

                    if (_secretPolicyEnforcer.IsPasswordInDisallowedList(updateClientCredentials.client_secret, secretPolicy))
                    {
                        return BadRequest(ExtendedError.Create(ErrorCode.DISALLOWED_PASSWORD_USED_400).ToString());
                    }

                    client_secret_changed = true;
                }

                // Supplying a lifetime marks it changed even if the value equals the stored one.
                if (updateClientCredentials.tokenLifetimeHours != null)
                {
                    token_lifetimehours_changed = true;
                }

                // Supplying enabled marks it changed in either direction; whether tokens are
                // revoked depends on the stored result.
                if (updateClientCredentials.enabled != null)
                {
                    enabled_changed = true;
                }

                //Now do the repository update
                clientCredentials = _clientCredentialsRepository.UpdateClientCredentials(updateClientCredentials, gclientCredentialsId);

                if (clientCredentials == null)
                {
                    WebApiLogger.GetNLogger(callerInfo.userId).Error("The client credentials Id does not match with any client credentials account.");
                    return NotFound();
                }


                //The tokens are removed if the client secret changed or the account was disabled.
                if (client_secret_changed || (enabled_changed && clientCredentials.enabled == false))
                {
                    // A failed token deletion is only logged; the update still succeeds and
                    // returns 200.
                    if (!_accessTokenRepository.DeleteUserTokenByUserId(clientCredentials.userId))
                    {
                        WebApiLogger.GetNLogger(callerInfo.userId).Error("Error occurred trying to delete the client credentials token.");
                    }
                }
            }
            catch (Exception ex)
            {
                // Only the exception message is logged here, not the exception object.
                WebApiLogger.GetNLogger(callerInfo.userId).Error("Error occurred trying to update client credentials - Message: " + ex.Message);
                return InternalServerError();
            }

            // Finally log event
            try
            {

                // Builds a comma-joined list of what changed. For example, a new secret plus
                // enabled=false gives "client secret, enabled status to 'False'".
                var updateMsg = "";

                if (client_secret_changed)
                {
                    updateMsg = "client secret";
                }

                if (token_lifetimehours_changed)
                {
                    if(!string.IsNullOrEmpty(updateMsg)) { updateMsg = updateMsg + ", "; }
                    // Reads the lifetime from the saved account, not the request, so the audit
                    // shows the stored value.
                    updateMsg = updateMsg + $"token lifetime hours to '{clientCredentials.tokenLifetimeHours}'";
                }

                if (enabled_changed)
                {
                    if (!string.IsNullOrEmpty(updateMsg)) { updateMsg = updateMsg + ", "; }
                    updateMsg = updateMsg + $"enabled status to '{clientCredentials.enabled}'";
                }

                // Audit failures in this block are logged only; the response is still 200 with the
                // updated account.
                httpCallerInfo = _emaAuditLogger.GetHttpCallerInfo(Request);

                _emaAuditLogger.LogAudit(new EmaAuditLogEntry
                {
                    Source = LogEventSource.WebApi,
                    Action = LogEventAction.EditUser,
                    TenantId = clientCredentials.tenantId,
                    Uri = httpCallerInfo.Uri,
                    ResourceId = clientCredentials.userId.ToString(),
                    ResourceType = LogResourceType.USER,
                    ResourceName = clientCredentials.name,
                    CallerId = callerInfo.userId,
                    CallerName = callerInfo.userName,
                    CallerIpAddress = httpCallerInfo.CallerIPAddress,
                    CallerUserAgent = httpCallerInfo.CallerUserAgent,
                    Event = $"User '{callerInfo.userName}' updated the {updateMsg} for User '{clientCredentials.name}'",
                    ExecutionStartTimeUtc = execStartTime,
                    ExecutionEndTimeUtc = DateTime.UtcNow
                });

            }
            catch (Exception ex)
            {
                WebApiLogger.GetNLogger(callerInfo.userId).Error(ex, $"Error occurred trying to log the event for new Client Credentials for {clientCredentials.tenantId}");
            }

            // Returns the account as the repository saved it, reflecting every applied change.
            return Ok(clientCredentials);
        }

    }
}
