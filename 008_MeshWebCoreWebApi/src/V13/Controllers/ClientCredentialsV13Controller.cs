using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Web;
using System.Web.Http;
using System.Web.Http.Description;

using MeshWebCore.WebApi.V13.Models;
using MeshServersCommon.UserRoleSystem.Models;
using MeshServersCommon.UserRoleSystem.Repositories;
using MeshWebCore.WebApi.V13.Models.Repositories;
using ITenantsRepository = MeshWebCore.WebApi.V13.Models.Repositories.ITenantsRepository;
using MeshWebCore.WebApi.Filters;
using MeshWebCore.WebApi.Loggers;
using MeshWebCore.WebApi.UserRoleWrappers;
using MeshWebCore.WebApi.Helpers;
using ClientCredentials = MeshWebCore.WebApi.Models.ClientCredentials;
using ClientCredentialsAccount = MeshWebCore.WebApi.Models.ClientCredentialsAccount;
using ClientCredentialsDTO = MeshWebCore.WebApi.Models.ClientCredentialsDTO;
using NewUser = MeshWebCore.WebApi.Models.NewUser;

using static MeshServersCommon.code.Globals;
using static MeshServersCommon.MeshDatabase;
using MeshServersCommon.code.Logging;
using MeshServersCommon.code.SecretPolicy;
using Microsoft.AspNet.Identity;
using Microsoft.AspNet.Identity.EntityFramework; // For UserRoleSystem HTTPResponse (DTO) Classes
using static MeshServersCommon.UserRoleSystem.Repositories.RolesRepository;

namespace MeshWebCore.WebApi.V13.Controllers
{
    /// <summary>
    /// Endpoints for machine-to-machine client credential accounts. Each account is backed by an
    /// identity user placed in the tenant's TenantAdministrator role. Every action is limited to
    /// GlobalAdministrator and TenantAdministrator callers with the Administrator scope.
    /// </summary>
    [RouteMultiPrefix("api/v13/clientCredentials")]
    public class ClientCredentialsV13Controller : ApiController
    {
        private readonly IClientCredentialsRepository _clientCredentialsRepository;
        private readonly ICallerInfoHelper _callerInfoHelper;
        private readonly IUserManagerWrapper _userManagerWrapper;
        private readonly IRolesRepository _rolesRepository;
        private readonly IUsersProvider _usersProvider;
        private readonly IAccessTokenRepository _accessTokenRepository;
        private readonly IEmaAuditLogger _emaAuditLogger;
        private readonly DateTime execStartTime;
        private readonly ITenantsRepository _usrTenantsRepository;
        private readonly ISecretPolicyEnforcer _secretPolicyEnforcer;
        private readonly ISecretPolicyGetter _secretPolicyGetter;
        /// <summary>
        /// Used as the description for both the identity user and the security user of every
        /// account created here.
        /// </summary>
        private readonly string _description = "Faceless account for client credentials grant";
        /// <summary>
        /// The trailing space separates the prefix from the scope in generated names. Audit entries
        /// for create and delete record only this prefix as the resource name.
        /// </summary>
        private readonly string _username = "CC Grant ";
        
        public ClientCredentialsV13Controller(IClientCredentialsRepository clientCredentialsRepository, ICallerInfoHelper callerInfoHelper, IUserManagerWrapper userManagerWrapper, IRolesRepository rolesRepository, IUsersProvider usersProvider, IEmaAuditLogger emaAuditLogger, ITenantsRepository usrTenantsRepository, IAccessTokenRepository accessTokenRepository, ISecretPolicyEnforcer secretPolicyEnforcer, ISecretPolicyGetter secretPolicyGetter)
        {
            _clientCredentialsRepository = clientCredentialsRepository;
            _callerInfoHelper = callerInfoHelper;
            _userManagerWrapper = userManagerWrapper;
            _rolesRepository = rolesRepository;
            _usersProvider = usersProvider;
            _accessTokenRepository = accessTokenRepository;
            _emaAuditLogger = emaAuditLogger;
            // Web API creates a controller per request, so this marks the start of the request.
            // Every audit entry below uses it as its execution start time.
            execStartTime = DateTime.UtcNow;
            _usrTenantsRepository = usrTenantsRepository;
            _secretPolicyEnforcer = secretPolicyEnforcer;
            _secretPolicyGetter = secretPolicyGetter;
        }
        /// <summary>
        /// Route for creating a client credentials account (¹admin)
        /// </summary>
        /// <response code="201">Created a new client credentials account</response>
        /// <response code="400">
        /// - Invalid user data
        /// - Client Secret not specified
        /// - Invalid password format
        /// - Invalid scope value
        /// </response>
        /// /// <response code="401">
        /// - Caller does not exist
        /// - Caller account is locked
        /// </response>
        /// <response code="403">Invalid scopes: A non-administrator user does not have access to all created client credentials API</response>
        /// <response code="500">
        /// - Error with the database or user config file
        /// - Error occured while creating the client credentials
        /// </response>
        [Route("")]
        [HttpPost]
        [BuiltInRoleAuthorizationFilter(RoleEnum.GlobalAdministrator, RoleEnum.TenantAdministrator)]
        [ScopeAuthorizationFilter(CC_ScopeEnum.TenantManager)]
        [ResponseType(typeof(ClientCredentialsAccount))]
        public async Task<IHttpActionResult> PostClientCredentials([FromBody] ClientCredentials clientCredentials)
        {
            // Read before the first await and handed to the users provider when the identity user
            // is created.
            var context = HttpContext.Current;
            var tenantId = Guid.Empty;
            if (clientCredentials == null)
            {
                return BadRequest(ExtendedError.Create(ErrorCode.MODEL_CANNOT_BE_NULL_400).ToString());
            }

            if (!ModelState.IsValid)
            {
                return BadRequest(ModelState);
            }

            var callerInfo = _callerInfoHelper.GetCallerUserInfo(RequestContext.Principal.Identity);
            if (callerInfo == null)
            {
                WebApiLogger.GetNLogger().Error("Error occurred while creating a user: caller might be deleted");
                return Unauthorized();
            }

            // A caller whose account is no longer valid is rejected, even though its token passed
            // the role and scope filters.
            if (!_userManagerWrapper.GetUserById(callerInfo.userId).Valid)
            {
                WebApiLogger.GetNLogger().Error("Error occurred while creating a user: caller might be locked");
                return Unauthorized();
            }
            
            // tenantId in the body is nullable. Both null and Guid.Empty are rejected for a
            // GlobalAdministrator, who has no tenant of its own to fall back on.
            if (callerInfo.role == RoleEnum.GlobalAdministrator && (clientCredentials.tenantId == Guid.Empty || clientCredentials.tenantId == null))
            {
                WebApiLogger.GetNLogger(callerInfo.userId).Error("User " + callerInfo.userName + " does not have permision to create the target user without a tenant id.");
                return BadRequest(ExtendedError.Create(ErrorCode.CALLER_NOT_PERMITTED_TO_CREATE_USER_WITHOUT_TENANTID_400).ToString());
            }
            // A TenantAdministrator always creates accounts in its own tenant, and a body tenantId
            // is ignored. For a GlobalAdministrator, the check above guarantees that the cast gets
            // a non-empty value.
            tenantId = callerInfo.role != RoleEnum.GlobalAdministrator ? (Guid)callerInfo.tenantId : (Guid)clientCredentials.tenantId;

            // Enforce Secret Policy
            if (!string.IsNullOrEmpty(clientCredentials.client_secret))
            {
                // Compliance is checked before the disallowed list. A secret that fails both is
                // reported as INVALID_PASSWORD_FORMAT_400.
                var secretPolicy = _secretPolicyGetter.GetClientCredentialSecretPolicy();
                if (!_secretPolicyEnforcer.IsSecretCompliant(clientCredentials.client_secret, secretPolicy))
                {
                    return BadRequest(ExtendedError.Create(ErrorCode.INVALID_PASSWORD_FORMAT_400).ToString());
                }

                if (_secretPolicyEnforcer.IsPasswordInDisallowedList(clientCredentials.client_secret, secretPolicy))
                {
                    return BadRequest(ExtendedError.Create(ErrorCode.DISALLOWED_PASSWORD_USED_400).ToString());
                }
            }
            else
            {
                // A secret is required on create. A null or empty value is rejected before the
                // scope is validated.
                return BadRequest(ExtendedError.Create(ErrorCode.CURRENT_PASSWORD_CANNOT_BE_NULL_OR_EMPTY_400).ToString());
            }

            // Validated after the secret, so a request with a bad secret and a bad scope reports
            // the secret error.
            if (!Enum.IsDefined(typeof(Scope), clientCredentials.scope))
            {
                WebApiLogger.GetNLogger(callerInfo.userId).Error("Invalid scope value provided to create client credentials");
                return BadRequest(ExtendedError.Create(ErrorCode.SCOPE_PARAMETER_INVALID_400).ToString());
            }
            // Default applied only when the field is omitted. An explicit value, including 0, is
            // kept as sent.
            if (clientCredentials.maxFailedLoginAttempts == null)
            {
                clientCredentials.maxFailedLoginAttempts = 10;
            }
            // Defaults to one hour when omitted.
            if (clientCredentials.tokenLifetimeHours == null)
            {
                clientCredentials.tokenLifetimeHours = 1;
            }

            // Generate the ASP.NET User before creating the SecUser
            NewUser aspNetUser = new NewUser
            {
                TenantId = tenantId,
                Description = _description,
                Enabled = true,
                Password = ""
            };

            User secUser = new User()
            {
                Name = _username,
                Description = _description,
                CreatedBy = callerInfo.userId,
                CreatedOn = DateTime.UtcNow,
                Valid = aspNetUser.Enabled
            };

            ClientCredentialsAccount newCC;
            try
            {
                // Set the client_id as a client credentials object
                clientCredentials.client_id = Guid.NewGuid();
                // The name is the prefix, then the scope's string form, a space, and the first 8
                // characters of the new client_id. For example, client_id
                // 3f2a9c1e-7b40-4d2e-9a11-0c5e6f7a8b9d makes the name end in " 3f2a9c1e". The same
                // name is used for the identity user and for secUser.
                var name = _username + clientCredentials.scope + " " + ((Guid)clientCredentials.client_id).ToString().Substring(0, 8);
                secUser.Name = name;
                aspNetUser.Username = name;

                // Checked before any user is created, so returning here leaves nothing to roll
                // back, only a discarded client_id.
                if (_usrTenantsRepository.GetTenantById(tenantId) == null)
                {
                    WebApiLogger.GetNLogger(callerInfo.userId).Error("Error trying to get Tenant details with the provided id, please check the TenantId is valid");
                    return BadRequest(ExtendedError.Create(ErrorCode.TENANTID_PARAMETER_INVALID_400).ToString());
                }

                // Find the TenantAdmin role for the target Tenant
                var tenantRole = _rolesRepository.GetTenantRolesBySysRoleId(tenantId, (int)RoleEnum.TenantAdministrator);
                // Nothing has been persisted by this method yet, so no rollback is needed.
                if (tenantRole == null)
                {
                    WebApiLogger.GetNLogger(callerInfo.userId).Error($"Error occurred trying to fetch the Tenant Admin role for {tenantId}");
                    return InternalServerError();
                }

                // Fill in the tenant admin role id to be assigned the new user.
                aspNetUser.RoleId = tenantRole.RoleId;

                // Create the AS.NET user and add it to the tenant admin role
                var newIdentity = await _usersProvider.CreateIdentityUserAsync(context, aspNetUser.Username);
                // secUser has not been added yet, so returning here does not call DeleteUsers.
                if (newIdentity == null)
                {
                    WebApiLogger.GetNLogger(callerInfo.userId).Error($"Error occurred trying to create identity user {aspNetUser.Username}");
                    return InternalServerError();
                }

                // Fill in the user id and tenant id of the new user
                secUser.UserId = newIdentity.Id;
                // secUser shares the identity user's id. The role assignment and the client
                // credentials row both refer to that id.
                secUser.TenantId = tenantId;

                // Fill in the user id and tenant id of the client credentials object
                clientCredentials.userId = (Guid)newIdentity.Id;
                // The stored tenant is the one resolved above, whatever the body contained.
                clientCredentials.tenantId = tenantId;

                // Add Sec User
                _userManagerWrapper.AddUsers(new List<User>() { secUser });

                // Fill User's to Tenant's Admin role
                _userManagerWrapper.UpdateUsersInRoles(new Dictionary<int, List<Guid>>()
                {
                    { tenantRole.RoleId, new List<Guid>() {secUser.UserId} }
                });

                // Update the ClientSecret Table to include capture the new client credentials account
                newCC = _clientCredentialsRepository.AddClientCredentials(clientCredentials);

                // The user added above is deleted before returning 500. The role assignment made
                // just before is not undone by this method.
                if (newCC == null)
                {
                    _userManagerWrapper.DeleteUsers(new List<User>() {secUser});

                    WebApiLogger.GetNLogger(callerInfo.userId).Error($"Error occurred trying to create client credentials for Tenant {clientCredentials.tenantId}");
                    return InternalServerError();
                }
            }
            catch (Exception e)
            {
                WebApiLogger.GetNLogger(callerInfo.userId).Error(e, $"Error occurred trying to create user {secUser.Name}");

                // The rollback is best effort. If it throws, the failure is only logged and the
                // response is still 500.
                try
                {
                    // Roll back by deleting the user
                    _userManagerWrapper.DeleteUsers(new List<User>() { secUser });
                }
                catch
                {
                    WebApiLogger.GetNLogger(callerInfo.userId).Error($"Failed to rollback creation of {secUser.Name}");
                }
                
                return InternalServerError();
            }
            
            // Sending Log
            try
            {
                // An audit failure here is only logged. The account stays created and the response
                // still carries it.
                var httpCallerInfo = _emaAuditLogger.GetHttpCallerInfo(Request);
                await _emaAuditLogger.LogAuditAsync(new EmaAuditLogEntry() 
                {
                    Source = LogEventSource.WebApi
                    ,Action = LogEventAction.NewUser
                    ,TenantId = secUser.TenantId
                    ,Uri = httpCallerInfo.Uri
                    ,ResourceId = "" /*No Resource Id*/
                    ,ResourceType = LogResourceType.USER
                    ,ResourceName = _username
                    ,CallerId = callerInfo.userId
                    ,CallerName = callerInfo.userName
                    ,CallerIpAddress = httpCallerInfo.CallerIPAddress
                    ,CallerUserAgent = httpCallerInfo.CallerUserAgent
                    ,Event = "Created User '" + _username + "'"
                    ,ExecutionStartTimeUtc = execStartTime
                    ,ExecutionEndTimeUtc = DateTime.UtcNow
                });
                
            }
            catch (Exception ex)
            {
                WebApiLogger.GetNLogger(callerInfo.userId).Error(ex, $"Error occurred trying to log the event for new Client Credentials for {secUser.TenantId}");
            }
            
            return Ok(newCC);
        }

        /// <summary>
        /// Route for getting client credentials of a tenant (¹admin)
        /// </summary>
        /// <response code="200">
        /// Successfully fetched all client credentials accounts for a tenant
        /// </response>
        /// <response code="400">TenantId parameter not a valid guid</response>
        /// <response code="401">Unauthorized user: Caller does not exist or locked</response>
        /// <response code="403">Invalid scopes: A non-administrator user does not have access to all created client credentials API</response>
        /// <response code="500">
        /// Error Fetching all client credentials accounts for a tenant.
        /// </response>
        [Route("")]
        [HttpGet]
        [BuiltInRoleAuthorizationFilter(RoleEnum.GlobalAdministrator, RoleEnum.TenantAdministrator)]
        [ScopeAuthorizationFilter(CC_ScopeEnum.TenantManager)]
        [ResponseType(typeof(List<ClientCredentialsAccount>))]
        public IHttpActionResult GetClientCredentials(string tenantId = null)
        {
            var callerInfo = _callerInfoHelper.GetCallerUserInfo(RequestContext.Principal.Identity);
            if (callerInfo == null)
            {
                WebApiLogger.GetNLogger().Error("Error occurred while getting list of Client Credentials: caller might be deleted");
                return Unauthorized();
            }

            if (!_userManagerWrapper.GetUserById(callerInfo.userId).Valid)
            {
                WebApiLogger.GetNLogger().Error("Error occurred while getting list of Client Credentials: caller might be locked");
                return Unauthorized();
            }

            Guid tId = Guid.Empty;
            // Only a GlobalAdministrator's tenantId is parsed. A value that is not a GUID gives
            // 400, and an omitted value lists every tenant (see below).
            if (callerInfo.role == RoleEnum.GlobalAdministrator && tenantId != null && !Guid.TryParse(tenantId, out tId))
            {
                WebApiLogger.GetNLogger().Error("Error occurred while getting the tenant due to input tenant Id not being valid Guid");
                return BadRequest(ExtendedError.Create(ErrorCode.TENANTID_PARAMETER_INVALID_400).ToString());
            }

            // A TenantAdministrator is always limited to its own tenant, and the tenantId argument
            // is ignored.
            if (callerInfo.role == RoleEnum.TenantAdministrator)
            {
                tId = (Guid)callerInfo.tenantId;
            }

            List<ClientCredentialsAccount> clientCredentials = null;
            try
            {
                // With no tenantId, a GlobalAdministrator gets accounts across all tenants through
                // the parameterless overload.
                if (callerInfo.role == RoleEnum.GlobalAdministrator && tenantId == null)
                {
                    clientCredentials = _clientCredentialsRepository.GetClientCredentials();
                }
                else
                {
                    clientCredentials = _clientCredentialsRepository.GetClientCredentials(tId);
                }
            }
            catch (Exception e)
            {
                WebApiLogger.GetNLogger(callerInfo.userId).Error(e, $"Error occurred trying to fetch Client Credentials by {callerInfo.userName}");
                return InternalServerError();
            }
            
            return Ok(clientCredentials);
        }

        /// <summary>
        /// Route for deleting a client crendentials account (¹admin)
        /// </summary>
        /// <response code="204">Deleted a client credentials account</response>
        /// <response code="400">
        /// - Invalid Client Credentials Id
        /// </response>
        /// <response code="401">
        /// - Caller does not exist
        /// - Caller account is locked
        /// - Caller does not belong to the targeted tenant
        /// </response>
        /// <response code="404">
        /// - The client credentials id does not match with any client credentials account.
        /// - Client credentials Id is invalid Guid.
        /// </response>
        /// <response code="403">Invalid scopes: A non-administrator user does not have access to all created client credentials API</response>
        /// /// <response code="500">
        /// - Error occured while deleting the client credentials.
        /// - Error occured while logging the action.
        /// </response>
        [Route("{clientCredentialsId?}")]
        [HttpDelete]
        [BuiltInRoleAuthorizationFilter(RoleEnum.GlobalAdministrator, RoleEnum.TenantAdministrator)]
        [ScopeAuthorizationFilter(CC_ScopeEnum.TenantManager)]
        [ResponseType(typeof(void))]
        public IHttpActionResult DeleteClientCredentials(string clientCredentialsId = null)
        {
            // Only a missing or empty id gives 400. A malformed or empty GUID gives 404 below.
            if (string.IsNullOrEmpty(clientCredentialsId))
            {
                return BadRequest(ExtendedError.Create(ErrorCode.CLIENT_CREDENTIALS_ID_INVALID_400).ToString());
            }

            Guid clientId;
            if (!Guid.TryParse(clientCredentialsId, out clientId))
                return NotFound();

            if (clientId == Guid.Empty)
                return NotFound();

            var callerInfo = _callerInfoHelper.GetCallerUserInfo(RequestContext.Principal.Identity);
            if (callerInfo == null)
            {
                WebApiLogger.GetNLogger().Error("Error occurred while deleting Client Credentials: caller might be deleted");
                return Unauthorized();
            }

            if (!_userManagerWrapper.GetUserById(callerInfo.userId).Valid)
            {
                WebApiLogger.GetNLogger().Error("Error occurred while deleting Client Credentials: caller might be locked");
                return Unauthorized();
            }
            try
            {
                var clientCredentials = _clientCredentialsRepository.GetClientCredentialsAccount(clientId);
                // Checked before the tenant comparison, so an id from another tenant and an
                // unknown id both fail here first when no record exists.
                if (clientCredentials == null)
                {
                    return NotFound();
                }
                
                // A record with an empty client_id is treated the same as a missing one.
                if (clientCredentials.client_id == Guid.Empty)
                {
                    return NotFound();
                }
                
                // If callerInfo.tenantId has a value, it is a TenantAdmin calling this function
                // In this case, the target tenant id must be the same as the tenant id of the caller.
                if (callerInfo.tenantId.HasValue && callerInfo.tenantId.Value != clientCredentials.tenantId)
                {
                    return Unauthorized();
                }

                // The delete is keyed by the account's userId, not by the client_id taken from the
                // route.
                _clientCredentialsRepository.DeleteClientCredentials(clientCredentials.userId);
                
                // The audit entry is written inside the same try as the delete. If logging throws,
                // the caller gets 500 even though the account has already been deleted.
                var httpCallerInfo = _emaAuditLogger.GetHttpCallerInfo(Request);
                _emaAuditLogger.LogAudit(new EmaAuditLogEntry() 
                {
                    Source = LogEventSource.WebApi,
                    Action = LogEventAction.RemoveUser,
                    TenantId = clientCredentials.tenantId,
                    Uri = httpCallerInfo.Uri,
                    ResourceId = "" /*No Resource Id*/,
                    ResourceType = LogResourceType.USER,
                    ResourceName = _username,
                    CallerId = callerInfo.userId,
                    CallerName = callerInfo.userName,
                    CallerIpAddress = httpCallerInfo.CallerIPAddress,
                    CallerUserAgent = httpCallerInfo.CallerUserAgent,
                    Event = $"Deleted Client Credential  '{clientCredentials.client_id}'",
                    ExecutionStartTimeUtc = execStartTime,
                    ExecutionEndTimeUtc = DateTime.UtcNow
                });

                return StatusCode(System.Net.HttpStatusCode.NoContent);
            }
            catch (Exception e)
            {
                WebApiLogger.GetNLogger(callerInfo.userId).Error(e, $"Error occurred trying to delete Client Credentials by {callerInfo.userName}");
                return InternalServerError();
            }
        }

        /// <summary>
        /// Route for updating client credentials account (¹admin)
        /// </summary>
        /// <response code="200">Updated the client credentials account</response>
        /// <response code="400">
        /// - Invalid Client credentials data
        /// - Invalid password format
        /// </response>
        /// /// <response code="401">
        /// - Caller does not exist
        /// - Caller account does not belong to the target account.
        /// </response>
        /// <response code="403">Invalid scopes: A non-administrator user does not have access to all created client credentials API</response>
        /// <response code="404">
        /// - The client credentials id does not match with any client credentials account.
        /// - Client credentials Id is invalid Guid
        /// </response>
        /// <response code="500">
        /// - Error occured while updating the client credentials.
        /// - Error occured while deleting the client credentials token.
        /// </response>

        [Route("{clientCredentialsId?}")]
        [HttpPut]
        [BuiltInRoleAuthorizationFilter(RoleEnum.GlobalAdministrator, RoleEnum.TenantAdministrator)]
        [ResponseType(typeof(ClientCredentialsAccount))]
        [ScopeAuthorizationFilter(CC_ScopeEnum.TenantManager)]
        public async Task<IHttpActionResult> UpdateClientCredentials(string clientCredentialsId, [FromBody] ClientCredentialsDTO updateClientCredentials)
        {
            if (string.IsNullOrEmpty(clientCredentialsId))
            {
                return BadRequest(ExtendedError.Create(ErrorCode.CLIENT_CREDENTIALS_ID_INVALID_400).ToString());
            }

            if (updateClientCredentials == null)
            {
                return BadRequest(ExtendedError.Create(ErrorCode.MODEL_CANNOT_BE_NULL_400).ToString());
            }

            // Fetched before the id and model checks, but only tested for null after them.
            // Malformed requests therefore get 404 or 400 before any caller check.
            var callerInfo = _callerInfoHelper.GetCallerUserInfo(RequestContext.Principal.Identity);
            ClientCredentialsAccount updatedClientCredentials;
            bool clientSecretChanged = false;
            bool tokenLifeChanged = false;
            bool enabledChanged = false;

            
            Guid tId;
            // tId here holds the parsed client credentials id, not a tenant id. An id that is not
            // a GUID, or that parses to Guid.Empty, gives 404 rather than 400.
            if(!Guid.TryParse(clientCredentialsId, out tId))
                return NotFound();

            if (tId == Guid.Empty)
                return NotFound();

            if (!ModelState.IsValid)
            {
                return BadRequest(ModelState);
            }

            if (callerInfo == null)
            {
                WebApiLogger.GetNLogger().Error("Error occured while updating a user: caller might be deleted");
                return Unauthorized();
            }

            if (!_userManagerWrapper.GetUserById(callerInfo.userId).Valid)
            {
                WebApiLogger.GetNLogger().Error("Error occured while updating a user: caller might be locked");
                return Unauthorized();
            }

            try
            {
                // For TenantAdministraton (role = 1), depending on what they are updating they need to be within the same tenant
                if (callerInfo.role == RoleEnum.TenantAdministrator)
                {
                    ClientCredentialsAccount clientCredsAccount = _clientCredentialsRepository.GetClientCredentialsAccount(tId); 
                    if (clientCredsAccount == null || clientCredsAccount.client_id == Guid.Empty)
                    {
                        return NotFound();
                    }
                    
                    if (callerInfo.tenantId != clientCredsAccount.tenantId)
                    {
                        WebApiLogger.GetNLogger(callerInfo.userId).Error("User " + callerInfo.userName + " does not have permision to update the target user.");
                        return Unauthorized();
                    }
                }

                // A null or empty secret means the secret is left out of the update. Policy checks
                // run only when a new secret is supplied.
                if (!string.IsNullOrEmpty(updateClientCredentials.client_secret))
                {
                    // Enforce Secret Policy
                    var secretPolicy = _secretPolicyGetter.GetClientCredentialSecretPolicy();
                    if (!_secretPolicyEnforcer.IsSecretCompliant(updateClientCredentials.client_secret, secretPolicy))
                    {
                        return BadRequest(ExtendedError.Create(ErrorCode.INVALID_PASSWORD_FORMAT_400).ToString());
                    }

                    if (_secretPolicyEnforcer.IsPasswordInDisallowedList(updateClientCredentials.client_secret, secretPolicy))
                    {
                        return BadRequest(ExtendedError.Create(ErrorCode.DISALLOWED_PASSWORD_USED_400).ToString());
                    }

                    // Set only after both policy checks pass. Token revocation and the audit text
                    // depend on it.
                    clientSecretChanged = true;
                }

                // A non-null value marks the field as supplied. It feeds the audit text only and
                // does not revoke tokens.
                if (updateClientCredentials.tokenLifetimeHours != null)
                {
                    tokenLifeChanged = true;
                }

                // A non-null value marks the field as supplied. Combined with the stored result,
                // it decides whether tokens are revoked.
                if (updateClientCredentials.enabled != null)
                {
                    enabledChanged = true;
                }

                // For a GlobalAdministrator caller this is the only existence check. A null result
                // means no account matched the id, and it becomes 404.
                updatedClientCredentials = _clientCredentialsRepository.UpdateClientCredentials(updateClientCredentials, tId);
                if (updatedClientCredentials == null)
                {
                    WebApiLogger.GetNLogger(callerInfo.userId).Error("The client credentials Id does not match with any client credentials account.");
                    return NotFound();
                }
                // Tokens are revoked only when a new secret was accepted, or when enabled was
                // supplied and the stored account ends up disabled. Re-enabling an account or
                // changing the token lifetime leaves existing tokens in place. A failed revocation
                // is only logged, and the update still returns 200.
                if (clientSecretChanged || (enabledChanged && !updatedClientCredentials.enabled))
                {
                    if(!_accessTokenRepository.DeleteUserTokenByUserId(updatedClientCredentials.userId))
                    {
                            WebApiLogger.GetNLogger(callerInfo.userId).Error("Error occurred trying to delete the client credentials token.");
                    }
                }
            }
            catch (Exception e)
            {
                WebApiLogger.GetNLogger(callerInfo.userId).Error("Error occurred trying to update client credentials - Message: " + e.Message);
                return InternalServerError();
            }
            
            try
            {
            
                // The text lists only supplied fields, comma separated. For example, a new secret
                // with enabled false gives "client secret, enabled status to 'False'".
                string modifiedField = string.Empty;
                if (clientSecretChanged)
                {
                    modifiedField = "client secret";
                }
                if (tokenLifeChanged)
                {
                    if (!string.IsNullOrEmpty(modifiedField))
                        modifiedField += ", ";
                    modifiedField += $"token lifetime hours to '{updatedClientCredentials.tokenLifetimeHours}'";
                }
                if (enabledChanged)
                {
                    if (!string.IsNullOrEmpty(modifiedField))
                        modifiedField += ", ";
                    modifiedField += $"enabled status to '{updatedClientCredentials.enabled}'";
                }

                var httpCallerInfo = _emaAuditLogger.GetHttpCallerInfo(Request);
                _emaAuditLogger.LogAudit(new EmaAuditLogEntry() 
                {
                    Source = LogEventSource.WebApi
                    ,Action = LogEventAction.EditUser
                    ,TenantId = updatedClientCredentials.tenantId
                    ,Uri = httpCallerInfo.Uri
                    ,ResourceId = updatedClientCredentials.userId.ToString()
                    ,ResourceType = LogResourceType.USER
                    ,ResourceName = updatedClientCredentials.name
                    ,CallerId = callerInfo.userId
                    ,CallerName = callerInfo.userName
                    ,CallerIpAddress = httpCallerInfo.CallerIPAddress
                    ,CallerUserAgent = httpCallerInfo.CallerUserAgent
                    ,Event = "User '" + callerInfo.userName + "' updated the " + modifiedField + " for User '" + updatedClientCredentials.name + "'"
                    ,ExecutionStartTimeUtc = execStartTime
                    ,ExecutionEndTimeUtc = DateTime.UtcNow
                });
            }
            catch (Exception e)
            {
                // An audit failure is only logged. The update has already been applied and 200 is
                // returned.
                WebApiLogger.GetNLogger(callerInfo.userId).Error(e, $"Error occurred trying to log the event for new Client Credentials for {updatedClientCredentials.tenantId}");
            }
            
            return Ok(updatedClientCredentials);
        }

    }
}
