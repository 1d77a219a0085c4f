/*
 * Serves REST endpoints under api/v12/clientCredentials that create, list, update and delete
 * client-credentials accounts, with filters on each action allowing only global or tenant
 * administrators holding the TenantManager scope. Every action first resolves the caller from the
 * request principal and answers 401 when the caller can't be found or the caller's user record
 * isn't Valid. Creation writes in order to the identity store, the security user table, the role
 * mapping and the client-credentials repository, and deletes the security user again if a later
 * step fails. Update and delete look up the account by its client id and keep tenant
 * administrators to accounts of their own tenant. In create and update a failed audit write is
 * only logged, so the success response still goes out.
 */
using MeshServersCommon.code.Logging;
using MeshServersCommon.code.SecretPolicy;
using static MeshServersCommon.MeshDatabase;
using MeshServersCommon.UserRoleSystem.Models;
using MeshServersCommon.UserRoleSystem.Repositories;
using MeshWebCore.Identity;
using MeshWebCore.Identity.Models;
using MeshWebCore.WebApi.Filters;
using MeshWebCore.WebApi.Helpers;
using MeshWebCore.WebApi.Loggers;
using MeshWebCore.WebApi.UserRoleWrappers;
using MeshWebCore.WebApi.V12.Models;
using MeshWebCore.WebApi.V12.Models.Repositories;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.DirectoryServices.AccountManagement;
using System.Data.Entity;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using System.Web;
using System.Web.Http;
using System.Web.Http.Description;
using static MeshServersCommon.UserRoleSystem.Repositories.RolesRepository;
using static MeshServersCommon.code.Globals;
using Microsoft.AspNet.Identity;
using ITenantsRepository = MeshWebCore.WebApi.V12.Models.Repositories.ITenantsRepository;
using NewUser = MeshWebCore.WebApi.Models.NewUser;
using Role = MeshServersCommon.UserRoleSystem.Models.Role;

namespace MeshWebCore.WebApi.V12.Controllers
{
    /// <summary>
    /// API Description: Client Credential Policy and APIs to perform CRUD on Client Credentials account for the tenant.
    /// </summary>
    [RouteMultiPrefix("api/v12/clientCredentials")]
    public class ClientCredentialsV12Controller : ApiController
    {
        /// <summary>
        /// Stores client-credentials records; every action reads or writes through it.
        /// </summary>
        private readonly IClientCredentialsRepository _clientCredentialsRepository;
        private readonly ICallerInfoHelper _callerInfoHelper;
        /// <summary>
        /// Looks up callers (to check the Valid flag) and adds, deletes and re-roles the
        /// security-database users behind client-credentials accounts.
        /// </summary>
        private readonly IUserManagerWrapper _userManagerWrapper;
        private readonly IRolesRepository _rolesRepository;
        private readonly IUsersProvider _usersProvider;
        /// <summary>
        /// Used only by the update action, to drop existing tokens after a secret change or a
        /// disable.
        /// </summary>
        private readonly IAccessTokenRepository _accessTokenRepository;
        private readonly IEmaAuditLogger _emaAuditLogger;
        /// <summary>
        /// Set when the controller is constructed. Web API builds a new controller for each
        /// request, so this serves as the request start time in audit entries.
        /// </summary>
        private readonly DateTime execStartTime;
        private readonly ITenantsRepository _usrTenantsRepository;
        /// <summary>
        /// The enforcer checks a secret against the policy that _secretPolicyGetter returns. Create
        /// and update both use the pair in the same order.
        /// </summary>
        private readonly ISecretPolicyEnforcer _secretPolicyEnforcer;
        private readonly ISecretPolicyGetter _secretPolicyGetter;
        /// <summary>
        /// Fixed description given to both the identity user and the security user of every new
        /// account.
        /// </summary>
        private readonly string _description = "Faceless account for client credentials grant";
        /// <summary>
        /// Name prefix for the generated account names; the trailing space separates it from the
        /// scope, so scope TenantManager gives "CC Grant TenantManager ...".
        /// </summary>
        private readonly string _username = "CC Grant ";

        /// <summary>
        /// This constructor is indeed used by the dependency injector
        /// </summary>
        /// <param name="clientCredentialsRepository"></param>
        /// <param name="callerInfoHelper"></param>
        /// <param name="userManagerWrapper"></param>
        /// <param name="rolesRepository"></param>
        /// <param name="usersProvider"></param>
        /// <param name="emaAuditLogger"></param>
        /// <param name="usrTenantsRepository"></param>
        /// <param name="accessTokenRepository"></param>
        /// <param name="secretPolicyEnforcer"></param>
        /// <param name="secretPolicyGetter"></param>
        public ClientCredentialsV12Controller(IClientCredentialsRepository clientCredentialsRepository
                                            , ICallerInfoHelper callerInfoHelper
                                            , IUserManagerWrapper userManagerWrapper
                                            , IRolesRepository rolesRepository
                                            , IUsersProvider usersProvider
                                            , IEmaAuditLogger emaAuditLogger
                                            , ITenantsRepository usrTenantsRepository
                                            , IAccessTokenRepository accessTokenRepository
                                            , ISecretPolicyEnforcer secretPolicyEnforcer
                                            , ISecretPolicyGetter secretPolicyGetter
                                            )
        {
            _clientCredentialsRepository = clientCredentialsRepository;
            _callerInfoHelper = callerInfoHelper;
            _userManagerWrapper = userManagerWrapper;
            _rolesRepository = rolesRepository;
            _usersProvider = usersProvider;
            _accessTokenRepository = accessTokenRepository;
            _emaAuditLogger = emaAuditLogger;
            // Taken once here rather than in each action, so ExecutionStartTimeUtc in the audit
            // entry covers the whole request.
            execStartTime = DateTime.UtcNow;
            _usrTenantsRepository = usrTenantsRepository;
            _secretPolicyEnforcer = secretPolicyEnforcer;
            _secretPolicyGetter = secretPolicyGetter;
        }

        /// <summary>
        /// This is a POST REST API to add Client Credentials for a tenant.
        /// </summary>
        /// <remarks>
        /// Request Sample:
        ///
        ///     {
        ///         "scope": "TenantManager",
        ///         "client_secret": "nKUem8*@aBC",
        ///         "maxFailedLoginAttempts": 5,
        ///         "tokenLifetimeHours": 1,
        ///         "comments": "xxxxxxxxxxxxxxxxxxxxxxxxx"
        ///     }
        /// </remarks>
        /// <param name="clientCredentials"></param>
        /// <response code="200">Success Response</response>
        /// <response code="400">if the missing or invalid parameters is supplied</response>
        /// <response code="401">if the user is not properly authenticated or the user does not have enough permission</response>
        /// <response code="500">if there was an issue on the server, please see the error message for more information</response>
        [Obsolete]
        [Route("")]
        [HttpPost]
        [BuiltInRoleAuthorizationFilter(RoleEnum.GlobalAdministrator, RoleEnum.TenantAdministrator)]
        [ScopeAuthorizationFilter(CC_ScopeEnum.TenantManager)]
        [ResponseType(typeof(ClientCredentialsAccount))]
        public async Task<IHttpActionResult> PostClientCredentials([FromBody] ClientCredentials clientCredentials)
        {
            // Taken before the first await and passed on to CreateIdentityUserAsync, so that call
            // gets the request's context whatever thread the method resumes on.
            HttpContext HttpContext = System.Web.HttpContext.Current;

            // Stays Guid.Empty until the caller checks below pick the target tenant; every later
            // write uses this value.
            Guid tenantId = Guid.Empty;
            // A body that is missing or can't be bound gives a null model. That is caught here
            // before ModelState, so the client gets the specific MODEL_CANNOT_BE_NULL error.
            if (clientCredentials == null)
            {
                return BadRequest(ExtendedError.Create(ErrorCode.MODEL_CANNOT_BE_NULL_400).ToString());
            }

            if (!ModelState.IsValid)
            {
                return BadRequest(ModelState);
            }

            // Resolves the caller's user id, name, role and tenant from the authenticated
            // identity. A null result means the caller no longer resolves to a user.
            var callerInfo = _callerInfoHelper.GetCallerUserInfo(RequestContext.Principal.Identity);
            if (callerInfo == null)
            {
                WebApiLogger.GetNLogger().Error("Error occurred while creating a user: caller might be deleted");
                return Unauthorized();
            }
            else
            {
                //Confirm the caller is valid, either locked or not
                var getCallerUser = _userManagerWrapper.GetUserById(callerInfo.userId);
                // Passing the filters isn't enough on its own: the stored record must still be
                // Valid, so a locked account holding a live token gets 401.
                if (!getCallerUser.Valid)
                {
                    WebApiLogger.GetNLogger().Error("Error occurred while creating a user: caller might be locked");
                    return Unauthorized();
                }

                // A global administrator has no tenant of their own, so the target tenant must
                // come from the request body.
                if (callerInfo.role == RoleEnum.GlobalAdministrator)
                {
                    if (clientCredentials.tenantId == Guid.Empty || clientCredentials.tenantId == null)
                    {
                        WebApiLogger.GetNLogger(callerInfo.userId).Error($"User {callerInfo.userName} does not have permision to create the target user without a tenant id.");
                        return BadRequest(ExtendedError.Create(ErrorCode.CALLER_NOT_PERMITTED_TO_CREATE_USER_WITHOUT_TENANTID_400).ToString());
                    }
                }

                tenantId = callerInfo.role != RoleEnum.GlobalAdministrator ? callerInfo.tenantId.Value : clientCredentials.tenantId.Value;
            }


            #region Secret checking
            // A secret is required for creation. It must first pass the client-credentials policy
            // and then must not appear on the policy's disallowed list, and each failure has its
            // own 400 code.
            if (!string.IsNullOrEmpty(clientCredentials.client_secret))
            {
                SecretPolicy cc_policy = _secretPolicyGetter.GetClientCredentialSecretPolicy();

                if (!_secretPolicyEnforcer.IsSecretCompliant(clientCredentials.client_secret, cc_policy))
                {
                    return BadRequest(ExtendedError.Create(ErrorCode.INVALID_PASSWORD_FORMAT_400).ToString());
                }


                if (_secretPolicyEnforcer.IsPasswordInDisallowedList(clientCredentials.client_secret, cc_policy))
                {
                    return BadRequest(ExtendedError.Create(ErrorCode.DISALLOWED_PASSWORD_USED_400).ToString());
                }
            }
            else
            {
                // An empty or missing secret is rejected with the same error code the password
                // APIs use.
                return BadRequest(ExtendedError.Create(ErrorCode.CURRENT_PASSWORD_CANNOT_BE_NULL_OR_EMPTY_400).ToString());
            }
            #endregion

            // Rejects scope values that are not members of the Scope enum, such as a numeric value
            // outside its range, before anything is written.
            if (!Enum.IsDefined(typeof(Scope), clientCredentials.scope))
            {
                WebApiLogger.GetNLogger(callerInfo.userId).Error("Invalid scope value provided to create client credentials");
                return BadRequest(ExtendedError.Create(ErrorCode.SCOPE_PARAMETER_INVALID_400).ToString());
            }



            // An omitted value means 10 failed logins are allowed before the account is affected.
            if (clientCredentials.maxFailedLoginAttempts == null)
            {
                clientCredentials.maxFailedLoginAttempts = 10;
            }

            // An omitted lifetime defaults to one hour; the GET sample shows this as
            // tokenLifetimeSec 3600.
            if (clientCredentials.tokenLifetimeHours == null)
            {
                clientCredentials.tokenLifetimeHours = 1;
            }


            // The identity-side account. Username and RoleId stay unset until the client id and
            // the tenant role are known inside the try block.
            var aspNetUser = new NewUser()
            {
                TenantId = tenantId,
                Description = _description,
                Enabled = true,
                Password = ""
            };

            // The security-database record. Valid mirrors the identity Enabled flag (true), and
            // Name is replaced once the client id exists.
            var secUser = new User()
            {
                Name = _username,
                Description = _description,
                CreatedBy = callerInfo.userId,
                CreatedOn = DateTime.UtcNow,
                Valid = aspNetUser.Enabled,
            };

            // Assigned only inside the try block. Every path that leaves that block without
            // assigning it returns early, so it is set by the time Ok(newCC) runs.
            ClientCredentialsAccount newCC;

            try
            {
                // The client id is always generated here, and any client_id sent in the body is
                // discarded.
                clientCredentials.client_id = Guid.NewGuid();

                //Set the user name from the scope and the start of the client id
                secUser.Name = _username + clientCredentials.scope.ToString() + " " + clientCredentials.client_id.ToString().Substring(0, 8);

                // Both stores get the same name, e.g. "CC Grant TenantManager dcc7cacb" for client
                // id dcc7cacb-c226-…: the first eight characters of the Guid's default
                // 36-character form.
                aspNetUser.Username = secUser.Name;

                //Validate the target tenantId 
                if (_usrTenantsRepository.GetTenantById(tenantId) == null)
                {
                    WebApiLogger.GetNLogger(callerInfo.userId).Error("Error trying to get Tenant details with the provided id, please check the TenantId is valid");
                    return BadRequest(ExtendedError.Create(ErrorCode.TENANTID_PARAMETER_INVALID_400).ToString());
                }

                //Get the TenantAdministrator role to assign to the client credentials account
                Role tenantRole = _rolesRepository.GetTenantRolesBySysRoleId(tenantId, (int)RoleEnum.TenantAdministrator);
                // Without the tenant's TenantAdministrator role the account couldn't be given its
                // permissions, so the method stops with 500 before creating anything.
                if (tenantRole == null)
                {
                    WebApiLogger.GetNLogger(callerInfo.userId).Error($"Error occurred trying to fetch the Tenant Admin role for {tenantId}");
                    return InternalServerError();
                }
                // New client-credentials accounts get the tenant's TenantAdministrator role, and
                // the same role id is used for the role mapping below.
                aspNetUser.RoleId = tenantRole.RoleId;



                //Add user in OWIN database
                var newOwinUser = await _usersProvider.CreateIdentityUserAsync(HttpContext, aspNetUser.Username);
                // This is the first persistent write. A null result returns 500 with nothing else
                // to undo.
                if (newOwinUser == null)
                {
                    WebApiLogger.GetNLogger(callerInfo.userId).Error("Error occurred trying to create identity user " + aspNetUser.Username);
                    return InternalServerError();
                }
                // The security user reuses the identity user's id, which links the two stores; the
                // role mapping and the client-credentials record both key on it.
                secUser.UserId = newOwinUser.Id;
                secUser.TenantId = tenantId;

                //Assign value to Client Credentials
                clientCredentials.userId = newOwinUser.Id;
                // Overwrites the body's tenantId with the resolved tenant, so the stored record
                // always matches the tenant the user was created in.
                clientCredentials.tenantId = tenantId;

                //Add user in Security database
                _userManagerWrapper.AddUsers(new List<User> { secUser });

                //Add user to role
                _userManagerWrapper.UpdateUsersInRoles(new Dictionary<int, List<Guid>> { { tenantRole.RoleId, new List<Guid> { secUser.UserId } } });

                //Add Client Credentials
                newCC = _clientCredentialsRepository.AddClientCredentials(clientCredentials);
                // A null result means the client-credentials record wasn't stored. The security
                // user added just before is removed so the tenant isn't left with a user whose
                // client-credentials record is missing.
                if (newCC == null)
                {
                    //Delete user in security database
                    _userManagerWrapper.DeleteUsers(new List<User> { secUser });

                    WebApiLogger.GetNLogger(callerInfo.userId).Error($"Error occurred trying to create client credentials for Tenant {clientCredentials.tenantId}");
                    // The rollback above runs before this return; the client gets a bare 500.
                    return InternalServerError();
                }
            }
            catch (Exception e)
            {
                // Any exception from the steps above ends here, whether from the tenant lookup,
                // the role fetch, identity creation, the security insert, the role mapping or the
                // repository insert.
                WebApiLogger.GetNLogger(callerInfo.userId).Error(e, "Error occurred trying to create user " + secUser.Name);

                //Delete user from security database
                try
                {
                    // Attempts the same security-user removal as the null-result path. secUser may
                    // not have reached the database yet, so this delete can itself throw.
                    _userManagerWrapper.DeleteUsers(new List<User> { secUser });
                }
                catch
                {
                    // A failed rollback is only logged, and the response stays 500 either way.
                    WebApiLogger.GetNLogger(callerInfo.userId).Error("Failed to rollback creation of " + secUser.Name);
                }
                // The caller learns only that creation failed; the detail stays in the log written
                // above.
                return InternalServerError();
            }



            try
            {
                // Gets the request URI, client IP address and user agent for the audit entry.
                HttpCallerInfo callerStuff = _emaAuditLogger.GetHttpCallerInfo(Request);
                // The account already exists at this point. The audit write is in its own try so
                // that a logging failure can't turn a completed creation into an error response.
                await _emaAuditLogger.LogAuditAsync(new EmaAuditLogEntry
                {
                    Source = LogEventSource.WebApi,
                    Action = LogEventAction.NewUser,
                    TenantId = tenantId,
                    Uri = callerStuff.Uri,
                    ResourceId = "",
                    ResourceType = LogResourceType.USER,
                    ResourceName = _username,
                    CallerId = callerInfo.userId,
                    CallerName = callerInfo.userName,
                    CallerIpAddress = callerStuff.CallerIPAddress,
                    CallerUserAgent = callerStuff.CallerUserAgent,
                    Event = $"Created User '{_username}'",
                    ExecutionStartTimeUtc = execStartTime,
                    ExecutionEndTimeUtc = DateTime.UtcNow
                });
            }
            catch (Exception e)
            {
                // Only logged; the method still returns 200 with the new account.
                WebApiLogger.GetNLogger(callerInfo.userId).Error(e, $"Error occurred trying to log the event for new Client Credentials for {secUser.TenantId}");
            }

            // Returns the record the repository stored, not the request model.
            return Ok(newCC);
        }

        /// <summary>
        /// This is a GET REST API to fetch the list of Client Credentials of the tenant
        /// </summary>
        /// <remarks>
        /// Response Sample:
        /// 
        ///     [
        ///         {
        ///             "client_id": "dcc7cacb-c226-49d6-bdbd-0284bbd02a87",
        ///             "userId": "4ef06b69-cfee-421f-8bcb-811a5145870b",
        ///             "name": "EMA Client Credentials Grant meshAdmin ",
        ///             "tenantId": "T0",
        ///             "comments": "This account was automatically created by the system using Client Credentials Grant,You should not delete this account.",
        ///             "clientName": "Client Credentials :2c79b9ce9328c68c5385",
        ///             "enabled": true,
        ///             "scope": "TenantManager",
        ///             "lastModifiedBy": "667e0936-58de-4b5b-a04d-d353a6b3e3a2",
        ///             "legacyClientId": 0,
        ///             "tokenLifetimeSec": 3600,
        ///             "maxFailedLoginAttempts": 10,
        ///             "lastLogin": null
        ///         },
        ///     ]
        /// </remarks>
        /// <param name="tenantId"></param>
        /// <response code="200">Success Response</response>
        /// <response code="400">if the missing or invalid parameters is supplied</response>
        /// <response code="401">if the user is not properly authenticated or the user does not have enough permission</response>
        /// <response code="500">if there was an issue on the server, please see the error message for more information</response>
        [Obsolete]
        [Route("")]
        [HttpGet]
        [BuiltInRoleAuthorizationFilter(RoleEnum.GlobalAdministrator, RoleEnum.TenantAdministrator)]
        [ScopeAuthorizationFilter(CC_ScopeEnum.TenantManager)]
        [ResponseType(typeof(List<ClientCredentialsAccount>))]
        public IHttpActionResult GetClientCredentials(string tenantId = null)
        {
            // Same caller resolution and Valid check as the other actions; both failures answer
            // 401 before any tenant handling.
            var callerInfo = _callerInfoHelper.GetCallerUserInfo(RequestContext.Principal.Identity);
            if (callerInfo == null)
            {
                WebApiLogger.GetNLogger().Error("Error occurred while getting list of Client Credentials: caller might be deleted");
                return Unauthorized();
            }
            else
            {
                //Confirm the caller is valid, either locked or not
                var getCallerUser = _userManagerWrapper.GetUserById(callerInfo.userId);
                if (!getCallerUser.Valid)
                {
                    WebApiLogger.GetNLogger().Error("Error occurred while getting list of Client Credentials: caller might be locked");
                    return Unauthorized();
                }
            }
            // Picks the tenant to filter on. A global administrator may pass any tenant id, a
            // tenant administrator is held to their own tenant whatever the query says, and for
            // any other role this stays Guid.Empty.
            Guid callerTenantId = Guid.Empty;
            if (callerInfo.role == RoleEnum.GlobalAdministrator && tenantId != null)
            {
                // A tenantId that isn't a Guid gives 400 for a global administrator. For a tenant
                // administrator the query value is never parsed.
                if (!Guid.TryParse(tenantId, out callerTenantId))
                {
                    WebApiLogger.GetNLogger().Error("Error occurred while getting the tenant due to input tenant Id not being valid Guid");
                    return BadRequest(ExtendedError.Create(ErrorCode.TENANTID_PARAMETER_INVALID_400).ToString());
                }
            }
            if (callerInfo.role == RoleEnum.TenantAdministrator)
            {
                // Overrides any query value. For example, a tenant admin calling
                // ?tenantId=other-tenant still gets only their own tenant's accounts.
                callerTenantId = callerInfo.tenantId.Value;
            }

            List<ClientCredentialsAccount> clientCreds = null;
            try
            {
                // Only a global administrator with no tenantId gets the unfiltered list across all
                // tenants; every other case filters by callerTenantId.
                if (callerInfo.role == RoleEnum.GlobalAdministrator && tenantId == null)
                {
                    clientCreds = _clientCredentialsRepository.GetClientCredentials();
                }
                else
                {
                    clientCreds = _clientCredentialsRepository.GetClientCredentials(callerTenantId);
                }
            }
            catch (Exception e)
            {
                // Repository failures give 500 with no partial list.
                WebApiLogger.GetNLogger(callerInfo.userId).Error(e, $"Error occurred trying to fetch Client Credentials by " + callerInfo.userName);
                return InternalServerError();  
            }
            
            // The repository's list is returned as is, so a null result gives 200 with a null
            // body.
            return Ok(clientCreds);
        }

        /// <summary>
        /// This is a DELETE REST API to delete a Client Credentials Account by using the Client Credentials Id.
        /// </summary>
        /// <remarks>
        ///
        /// Request Sample:
        ///
        ///     DELETE /api/v12/clientCredentials/dcc7cacb-c226-49d6-bdbd-0284bbd02a87
        /// 
        /// </remarks>
        /// <param name="clientCredentialsId"></param>
        /// <response code="204">Success Response</response>
        /// <response code="400">if the missing or invalid parameters is supplied</response>
        /// <response code="401">if the user is not properly authenticated or the user does not have enough permission</response>
        /// <response code="500">if there was an issue on the server, please see the error message for more information</response>
        [Obsolete]
        [Route("{clientCredentialsId?}")]
        [HttpDelete]
        [BuiltInRoleAuthorizationFilter(RoleEnum.GlobalAdministrator, RoleEnum.TenantAdministrator)]
        [ScopeAuthorizationFilter(CC_ScopeEnum.TenantManager)]
        [ResponseType(typeof(void))]
        public IHttpActionResult DeleteClientCredentials(string clientCredentialsId = null)
        {
            // The route parameter is optional, so a bare DELETE reaches this action and is
            // rejected here with 400.
            if (string.IsNullOrEmpty(clientCredentialsId))
            {
                return BadRequest(ExtendedError.Create(ErrorCode.CLIENT_CREDENTIALS_ID_INVALID_400).ToString());
            }

            Guid callerTenantId;
            // callerTenantId holds the parsed client-credentials id. A value that isn't a Guid
            // gives 404, not 400, as if no such account existed.
            if (!Guid.TryParse(clientCredentialsId, out callerTenantId))
            {
                return NotFound();
            }

            // Guid.Empty can never be a generated client id, so it is treated as not found without
            // a repository call.
            if (callerTenantId == Guid.Empty)
            {
                return NotFound();
            }

            // The caller checks come after the id checks, so a malformed id gives 404 even to a
            // caller who would get 401.
            var callerInfo = _callerInfoHelper.GetCallerUserInfo(RequestContext.Principal.Identity);
            if (callerInfo == null)
            {
                WebApiLogger.GetNLogger().Error("Error occurred while deleting Client Credentials: caller might be deleted");
                return Unauthorized();
            }
            else
            {
                //Confirm the caller is valid, either locked or not
                var getCallerUser = _userManagerWrapper.GetUserById(callerInfo.userId);
                if (!getCallerUser.Valid)
                {
                    WebApiLogger.GetNLogger().Error("Error occurred while deleting Client Credentials: caller might be locked");
                    return Unauthorized();
                }
            }

            try
            {
                // Looks the account up by client id. Both a null result and an empty client_id
                // mean no such account.
                var clientCreds = _clientCredentialsRepository.GetClientCredentialsAccount(callerTenantId);
                if (clientCreds == null)
                {
                    return NotFound();
                }
                if (clientCreds.client_id == System.Guid.Empty)
                {
                    return NotFound();
                }
                // A caller bound to a tenant may only delete accounts of that tenant. A caller
                // with no tenant id, as a global administrator is treated in the create and update
                // actions, skips this check.
                if ((callerInfo.tenantId != null) && (callerInfo.tenantId.Value != clientCreds.tenantId))
                {
                    return Unauthorized();
                }

                // Deletes by the account's user id, which is the identity user id assigned at
                // creation, not by the client id used in the route.
                _clientCredentialsRepository.DeleteClientCredentials(clientCreds.userId);

                HttpCallerInfo callerStuff = _emaAuditLogger.GetHttpCallerInfo(Request);
                // Logged synchronously inside the same try block, so the entry is written before
                // the 204 goes out.
                _emaAuditLogger.LogAudit(new EmaAuditLogEntry
                {
                    Source = LogEventSource.WebApi,
                    Action = LogEventAction.RemoveUser,
                    TenantId = clientCreds.tenantId,

                    Uri = callerStuff.Uri,
                    ResourceId = "",
                    ResourceType = LogResourceType.USER,
                    ResourceName = _username,
                    CallerId = callerInfo.userId,
                    CallerName = callerInfo.userName,
                    CallerIpAddress = callerStuff.CallerIPAddress,
                    CallerUserAgent = callerStuff.CallerUserAgent,
                    Event = $"Deleted Client Credential  '{clientCreds.client_id}'",
                    ExecutionStartTimeUtc = execStartTime,
                    ExecutionEndTimeUtc = DateTime.UtcNow
                });

                // On success the action returns 204 with no body, matching its void response type.
                return StatusCode(HttpStatusCode.NoContent);
            }
            catch (Exception e)
            {
                // Exceptions from the lookup, the delete or the audit call all give 500.
                WebApiLogger.GetNLogger(callerInfo.userId).Error(e, "Error occurred trying to delete Client Credentials by " + callerInfo.userName);
                return InternalServerError();
            }
        }

        /// <summary>
        /// This is a PUT REST API to update Client Credentials account info by client id.
        /// </summary>
        /// <remarks>
        /// 
        /// Request sample:
        ///
        ///     PUT /api/v12/clientCredentials/dcc7cacb-c226-49d6-bdbd-0284bbd02a87
        ///     {
        ///         "enabled": false,
        ///         "tokenLifetimeHours": 4
        ///     }
        ///     
        /// Response Sample:
        /// 
        ///     {
        ///      "client_id": "adcca330-5601-4160-899f-b6edc8d5948c",
        ///      "userId": "86fdf828-0273-463d-b9fa-4a6ad72262e5",
        ///      "name": "EMA Client Credentials Grant meshAdmin ",
        ///      "tenantId": "3d32a011-98ae-42fb-bc78-bc54a8d37b76",
        ///      "comments": "This account was automatically created by the system using Client Credentials Grant,You should not delete this account.",
        ///      "clientName": "Client Credentials :ec2b063289901d1ca381",
        ///      "enabled": false,
        ///      "scope": "TenantManager",
        ///      "lastModifiedBy": "667e0936-58de-4b5b-a04d-d353a6b3e3a2",
        ///      "legacyClientId": 3,
        ///      "tokenLifetimeSec": 14400,
        ///      "maxFailedLoginAttempts": 10,
        ///      "lastLogin": null
        ///     }
        /// 
        /// </remarks>
        /// <param name="clientCredentialsId"></param>
        /// <param name="updateClientCredentials"></param>
        /// <response code="200">Success Response</response>
        /// <response code="400">if the missing or invalid parameters is supplied</response>
        /// <response code="401">if the user is not properly authenticated or the user does not have enough permission</response>
        /// <response code="500">if there was an issue on the server, please see the error message for more information</response>
        [Obsolete]
        [Route("{clientCredentialsId?}")]
        [HttpPut]
        [BuiltInRoleAuthorizationFilter(RoleEnum.GlobalAdministrator, RoleEnum.TenantAdministrator)]
        [ScopeAuthorizationFilter(CC_ScopeEnum.TenantManager)]
        [ResponseType(typeof(ClientCredentialsAccount))]
        public async Task<IHttpActionResult> UpdateClientCredentials(string clientCredentialsId, ClientCredentialsDTO updateClientCredentials)
        {
            // As with delete, the optional route parameter means a PUT with no id reaches this
            // action and gets 400.
            if (string.IsNullOrEmpty(clientCredentialsId))
            {
                return BadRequest(ExtendedError.Create(ErrorCode.CLIENT_CREDENTIALS_ID_INVALID_400).ToString());
            }

            if (updateClientCredentials == null)
            {
                return BadRequest(ExtendedError.Create(ErrorCode.MODEL_CANNOT_BE_NULL_400).ToString());
            }
            // The caller is resolved before the id is parsed, but its null check comes only after
            // the id and model checks below.
            var callerInfo = _callerInfoHelper.GetCallerUserInfo(RequestContext.Principal.Identity);
            ClientCredentialsAccount cc, ccUpdated;

            // The three flags record which fields the request carries. They decide whether tokens
            // are dropped and which changes go into the audit text.
            bool isChangingSecret = false;
            bool isChangingScope = false;
            bool isChangingEnabledState = false;
            Guid callerTenantId;
            // callerTenantId holds the parsed client-credentials id, and an unparseable or empty
            // id gives 404.
            if (!Guid.TryParse(clientCredentialsId, out callerTenantId))
            {
                return NotFound();
            }

            if (callerTenantId == Guid.Empty)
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
            else
            {
                //Confirm the caller is valid, either locked or not
                var getCallerUser = _userManagerWrapper.GetUserById(callerInfo.userId);
                if (!getCallerUser.Valid)
                {
                    WebApiLogger.GetNLogger().Error("Error occured while updating a user: caller might be locked");
                    return Unauthorized();
                }
            }

            // Reading, the ownership check, validation, the update and the token cleanup share one
            // try, so any exception in them gives 500.
            try
            {
                //Confirm the caller is either valid built-in admin or tenant admin as per API authorization done above.
                if (callerInfo.role == RoleEnum.TenantAdministrator)
                {
                    //Confirm the client credentials belongs to the caller's tenant by comparing the tenant Id in Client Credentials 
                    cc = _clientCredentialsRepository.GetClientCredentialsAccount(callerTenantId);
                    if (cc == null || cc.client_id == System.Guid.Empty)
                    {
                        return NotFound();
                    }

                    // Compares the caller's nullable tenant id with the account's tenant; a
                    // mismatch gives 401 before anything is changed.
                    if (callerInfo.tenantId != cc.tenantId)
                    {
                        WebApiLogger.GetNLogger(callerInfo.userId).Error($"User {callerInfo.userName} does not have permision to update the target user.");
                        return Unauthorized();
                    }
                }


                #region Secret checking
                // A new secret is optional on update. When one is sent it must pass the same
                // policy and disallowed-list checks as at creation, in the same order.
                if (!string.IsNullOrEmpty(updateClientCredentials.client_secret))
                {
                    SecretPolicy cc_policy = _secretPolicyGetter.GetClientCredentialSecretPolicy();

                    if (!_secretPolicyEnforcer.IsSecretCompliant(updateClientCredentials.client_secret, cc_policy))
                    {
                        return BadRequest(ExtendedError.Create(ErrorCode.INVALID_PASSWORD_FORMAT_400).ToString());
                    }


                    if (_secretPolicyEnforcer.IsPasswordInDisallowedList(updateClientCredentials.client_secret, cc_policy))
                    {
                        return BadRequest(ExtendedError.Create(ErrorCode.DISALLOWED_PASSWORD_USED_400).ToString());
                    }

                    // Set only after both checks pass, so a rejected secret never reaches the
                    // repository or the token cleanup.
                    isChangingSecret = true;
                }
                #endregion

                // A non-null lifetime marks a lifetime change; the audit text below reports it as
                // "token lifetime hours".
                if (updateClientCredentials.tokenLifetimeHours != null)
                {
                    isChangingScope = true;
                }

                // Any non-null enabled value counts as a change, even one equal to the current
                // state.
                if (updateClientCredentials.enabled != null)
                {
                    isChangingEnabledState = true;
                }
                //Update the client credentials account

                ccUpdated = _clientCredentialsRepository.UpdateClientCredentials(updateClientCredentials, callerTenantId);
                if (ccUpdated == null)
                {
                    WebApiLogger.GetNLogger(callerInfo.userId).Error($"The client credentials Id does not match with any client credentials account.");
                    return NotFound();
                }

                //Delete user tokens to force users to get new access tokens
                if (isChangingSecret || (isChangingEnabledState && ccUpdated.enabled == false))
                {
                    // A false result is only logged, and the update still succeeds.
                    if (!_accessTokenRepository.DeleteUserTokenByUserId(ccUpdated.userId))
                    {
                        WebApiLogger.GetNLogger(callerInfo.userId).Error("Error occurred trying to delete the client credentials token.");
                    }
                }

            }
            catch (Exception e)
            {
                // Only the exception message is logged, not the exception object.
                WebApiLogger.GetNLogger(callerInfo.userId).Error($"Error occurred trying to update client credentials - Message: {e.Message}");
                return InternalServerError();
            }

            try
            {
                // Builds a comma-separated list of the changes for the audit event, e.g. "client
                // secret, enabled status to 'False'" when a new secret and enabled=false are both
                // sent.
                string changes = string.Empty;
                if (isChangingSecret)
                {
                    changes = $"client secret";
                }
                if (isChangingScope)
                {
                    // A separator is added only when an earlier part exists, so one change gives
                    // no leading comma.
                    if (!string.IsNullOrEmpty(changes))
                    {
                        changes += ", ";
                    }
                    changes += $"token lifetime hours to '{ccUpdated.tokenLifetimeHours}'";
                }
                if (isChangingEnabledState)
                {
                    if (!string.IsNullOrEmpty(changes))
                    {
                        changes += ", ";
                    }
                    changes += $"enabled status to '{ccUpdated.enabled}'";
                }
                HttpCallerInfo callerStuff = _emaAuditLogger.GetHttpCallerInfo(Request);
                // Unlike delete, this entry carries the account's user id and stored name, taken
                // from the updated record.
                _emaAuditLogger.LogAudit(new EmaAuditLogEntry
                {
                    Source = LogEventSource.WebApi,
                    Action = LogEventAction.EditUser,
                    TenantId = ccUpdated.tenantId,
                    Uri = callerStuff.Uri,
                    ResourceId = ccUpdated.userId.ToString(),
                    ResourceType = LogResourceType.USER,
                    ResourceName = ccUpdated.name,
                    CallerId = callerInfo.userId,
                    CallerName = callerInfo.userName,
                    CallerIpAddress = callerStuff.CallerIPAddress,
                    CallerUserAgent = callerStuff.CallerUserAgent,
                    Event = $"User '{callerInfo.userName}' updated the {changes} for User '{ccUpdated.name}'",
                    ExecutionStartTimeUtc = execStartTime,
                    ExecutionEndTimeUtc = DateTime.UtcNow
                });
            }
            catch (Exception auditE)
            {
                // A failed audit write is only logged, and the caller still gets 200 with the
                // updated account.
                WebApiLogger.GetNLogger(callerInfo.userId).Error(auditE, $"Error occurred trying to log the event for new Client Credentials for {ccUpdated.tenantId}");
            }

            // Returns the account as the repository gave it back after the update.
            return Ok(ccUpdated);
        }
    }
}
