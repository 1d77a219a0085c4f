/*
 * Exposes REST endpoints to list, read, add, update and delete records that map an Active
 * Directory security group to a role, a tenant and a set of endpoint groups. Each action resolves
 * the caller from the request principal and loads the caller's user and role. It then compares the
 * caller's SysRoleId with the group role's SysRoleId through CheckUserPermissions. Adds and
 * updates also pass GeneralValidations, which checks permission, then endpoint groups, then
 * tenant, in that order. Only adds confirm that the group exists in Active Directory before
 * storing it. HandleOperationResult turns repository results into HTTP responses and writes an
 * audit entry for successful writes; any other exception is logged against the caller and answered
 * with 500.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using System.Web.Http;
using System.Web.Http.Description;
using MeshInterface;
using MeshServersCommon.code;
using static MeshServersCommon.code.Globals;
using MeshServersCommon.code.Logging;
using static MeshServersCommon.MeshDatabase;
using MeshServersCommon.UserRoleSystem.Models;
using MeshServersCommon.UserRoleSystem.Repositories;
using MeshWebCore.WebApi.Filters;
using MeshWebCore.WebApi.Helpers;
using MeshWebCore.WebApi.Loggers;
using MeshWebCore.WebApi.Models;
using MeshWebCore.WebApi.Models.Repositories;
using MeshWebCore.WebApi.UserRoleWrappers;
using MeshWebCore.WebApi.Factory;
using User = MeshServersCommon.UserRoleSystem.Models.User;
using Role = MeshServersCommon.UserRoleSystem.Models.Role;
using ITenantsRepository = MeshWebCore.WebApi.Models.Repositories.ITenantsRepository;

namespace MeshWebCore.WebApi.Controllers
{
    /// <summary>
    /// Both prefixes route to the same actions, so the versioned path and the latest path behave
    /// identically.
    /// </summary>
    [RouteMultiPrefix("api/v14/ADGroups")]
    [RouteMultiPrefix("api/latest/ADGroups")]
    public class ADGroupsController : ApiController
    {
        private readonly ITenantsRepository _tenantsRepository;
        private readonly IEmaAuditLogger _emaAuditLogger;
        private readonly IAdGroupRepository _adGroupRepository;
        private readonly ICallerInfoHelper _callerInfoHelper;
        /// <summary>
        /// Captured when the controller is constructed and later written as ExecutionStartTimeUtc
        /// in audit entries, so the audited duration runs from construction to the moment the entry
        /// is built.
        /// </summary>
        private readonly DateTime _execStartTime;
        private readonly IRolesRepository _rolesRepository;
        private readonly IUserManagerWrapper _userManagerWrapper;
        private readonly IEndpointGroupRepository _endpointGroupRepository;
        private readonly IAdServiceFactory _adServiceFactory;


        public ADGroupsController(IAdGroupRepository adGroupRepository, ICallerInfoHelper callerInfoHelper, IAdServiceFactory adServiceFactory,
            ITenantsRepository tenantsRepository, IEmaAuditLogger emaAuditLogger, IRolesRepository rolesRepository,
            IUserManagerWrapper userManagerWrapper, IEndpointGroupRepository endpointGroupRepository)
        {
            _emaAuditLogger = emaAuditLogger;
            _adGroupRepository = adGroupRepository;
            _callerInfoHelper = callerInfoHelper;
            _tenantsRepository = tenantsRepository;
            _execStartTime = DateTime.UtcNow;
            _rolesRepository = rolesRepository;
            _userManagerWrapper = userManagerWrapper;
            _endpointGroupRepository = endpointGroupRepository;
            _adServiceFactory = adServiceFactory;
        }

        /// <summary>
        /// Adds an Ad group to the EMA database if it exists in Active Directory
        /// </summary>
        /// <param name="adGroupRequest">Request model that consists of the name, role and configuration of the Ad group</param>
        /// <returns>The details of the added Ad group and 200 (OK). 400 if the request is badly formed or the group is not found, 409 if the name is already in use.</returns>
        [Route]
        [HttpPost]
        [AuthenticationTypeFilter(MeshServersCommon.code.ServerSettings.AuthType.NormalAuthentication, MeshServersCommon.code.ServerSettings.AuthType.WindowsAuthentication)]
        [BuiltInRoleAuthorizationFilter(RolesRepository.RoleEnum.GlobalAdministrator, RolesRepository.RoleEnum.TenantAdministrator, RolesRepository.RoleEnum.AccountManager)]
        [ScopeAuthorizationFilter(MeshServersCommon.code.Globals.CC_ScopeEnum.TenantManager)]
        [ResponseType(typeof(ADGroupResponse))]
        public async Task<IHttpActionResult> AddAdGroup([FromBody] ADGroupCreateRequest adGroupRequest)
        {
            // A missing or empty body binds to null. It is checked before ModelState so the caller
            // gets the dedicated null-model error code rather than a generic validation message.
            if (adGroupRequest == null)
            {
                return BadRequest(ExtendedError.Create(ErrorCode.MODEL_CANNOT_BE_NULL_400).ToString());
            }

            if (!ModelState.IsValid)
            {
                return BadRequest(WebTools.GetInvalidModelStateErrorMessage(ModelState));
            }

            // Resolved outside the try block. If this returns null, the first member access inside
            // the try throws, and the catch then skips logging because there is no user id to log
            // against.
            var callerInfo = _callerInfoHelper.GetCallerUserInfo(RequestContext.Principal.Identity);

            try
            {
                // The name is trimmed before the duplicate lookup and before it is stored. For
                // example, " Sales " and "Sales" collide and both produce a 409.
                adGroupRequest.Name = adGroupRequest.Name.Trim();
                var groupNameResult = _adGroupRepository.GetAdGroupByName(adGroupRequest.Name);
                // A successful lookup by name means a record already exists, so the add is refused
                // before any role or Active Directory work.
                if (groupNameResult.Success)
                {
                    return ResponseMessage(Request.CreateErrorResponse(HttpStatusCode.Conflict, ExtendedError.Create(ErrorCode.AD_USER_GROUP_NAME_CONFLICT_409).ToString()));
                }

                var callingUser = _userManagerWrapper.GetUserById(callerInfo.userId);
                var callingUserRole = _userManagerWrapper.GetRoleByUserId(callingUser.UserId);
                var roleResult = _rolesRepository.GetRoleById(adGroupRequest.RoleId);
                // The requested role must resolve to a Role with a SysRoleId. A role without one
                // cannot be compared in CheckUserPermissions or ValidateTenant, so it is refused
                // here.
                if (!(roleResult.Result is Role adGroupRole) || !adGroupRole.SysRoleId.HasValue)
                {
                    return BadRequest(ExtendedError.Create(ErrorCode.ROLEID_PARAMETER_INVALID_400).ToString());
                }

                // Runs the permission, endpoint-group and tenant checks. The first failure's code
                // is returned as a 400.
                ErrorCode errorCode = await GeneralValidations(adGroupRequest, callingUser, callingUserRole, adGroupRole, LogEventAction.NewAdGroup);
                if (errorCode != ErrorCode.SUCCESS)
                {
                    return BadRequest(ExtendedError.Create(errorCode).ToString());
                }

                // The Active Directory query runs only after every local check has passed, so
                // refused requests never reach the directory service.
                bool groupExists = await _adServiceFactory.CreateAdService().SecurityGroupExists(adGroupRequest.Name).ConfigureAwait(false);
                if (!groupExists)
                {
                    // A group absent from Active Directory is answered with 400, carrying the
                    // not-found error code.
                    return BadRequest(ExtendedError.Create(ErrorCode.AD_USER_GROUP_NOT_FOUND_404).ToString());
                }

                // The record receives a freshly generated id and the caller's user id. Add then
                // stores it.
                var adGroup = adGroupRequest.ToAdGroup(Guid.NewGuid(), callingUser.UserId);
                var result = _adGroupRepository.Add(adGroup);
                // Re-reads the stored row into the result. If that read fails, the result code
                // becomes Error and HandleOperationResult answers 500.
                GetAdGroupPostDataFromDbAndUpdateResponseModel(result);

                // On Added this writes the audit entry and returns 200 with the refreshed group.
                return await HandleOperationResult(result, callingUser, adGroup, LogEventAction.NewAdGroup);
            }
            catch (Exception e)
            {
                if (callerInfo != null)
                {
                    WebApiLogger.GetNLogger(callerInfo.userId).Error(e, "Unexpected failure while adding Ad group.");
                }
                return InternalServerError();
            }
        }

        /// <summary>
        /// Updates the Ad group's description and it's associated role if it is present in EMA database
        /// </summary>
        /// <param name="adGroupRequest">Request model that consists of the description and role information that needs to be updated</param>
        /// <param name="adGroupId">The guid of the Ad group</param>
        /// <returns>The current details of the requested Ad group and 200 (OK). 400 if the request is badly formed, 404 if not found or caller has no access.</returns>
        [Route("{adGroupId}")]
        [HttpPut]
        [AuthenticationTypeFilter(MeshServersCommon.code.ServerSettings.AuthType.NormalAuthentication, MeshServersCommon.code.ServerSettings.AuthType.WindowsAuthentication)]
        [BuiltInRoleAuthorizationFilter(RolesRepository.RoleEnum.GlobalAdministrator, RolesRepository.RoleEnum.TenantAdministrator, RolesRepository.RoleEnum.AccountManager)]
        [ScopeAuthorizationFilter(MeshServersCommon.code.Globals.CC_ScopeEnum.TenantManager)]
        [ResponseType(typeof(ADGroupResponse))]
        public async Task<IHttpActionResult> UpdateAdGroup([FromBody] ADGroupUpdateRequest adGroupRequest, Guid adGroupId)
        {
            if (adGroupRequest == null)
            {
                return BadRequest(ExtendedError.Create(ErrorCode.MODEL_CANNOT_BE_NULL_400).ToString());
            }

            if (!ModelState.IsValid)
            {
                return BadRequest(WebTools.GetInvalidModelStateErrorMessage(ModelState));
            }

            var callerInfo = _callerInfoHelper.GetCallerUserInfo(RequestContext.Principal.Identity);

            try
            {
                var callingUser = _userManagerWrapper.GetUserById(callerInfo.userId);
                var callingUserRole = _userManagerWrapper.GetRoleByUserId(callingUser.UserId);

                // A request without a tenant inherits the caller's tenant. A caller who has no
                // tenant leaves it null, and ValidateTenant then accepts it only for a target role
                // with SysRoleId 0.
                if (!adGroupRequest.TenantId.HasValue && callingUser.TenantId.HasValue)
                {
                    adGroupRequest.TenantId = callingUser.TenantId;
                }

                // Validates the new role first, in the same way as on add, before the existing
                // group is even looked up.
                var adGroupResult = _rolesRepository.GetRoleById(adGroupRequest.RoleId);
                if (!(adGroupResult.Result is Role adGroupRole) || !adGroupRole.SysRoleId.HasValue)
                {
                    return BadRequest(ExtendedError.Create(ErrorCode.ROLEID_PARAMETER_INVALID_400).ToString());
                }

                // A null result covers both a missing row and a failed read. Either way the answer
                // is 400 with the not-found code.
                var existingAdGroup = GetAdGroupById(adGroupId);
                if (existingAdGroup == null)
                {
                    return BadRequest(ExtendedError.Create(ErrorCode.AD_USER_GROUP_NOT_FOUND_404).ToString());
                }

                // Stops a PUT from moving a group from one tenant to another; see
                // IsValidTenantChange for the cases that are allowed.
                if (!IsValidTenantChange(existingAdGroup, adGroupRequest))
                {
                    return BadRequest(ExtendedError.Create(ErrorCode.TENANTID_PARAMETER_INVALID_400).ToString());
                }

                var existingAdGroupRoleFetchResult = _rolesRepository.GetRoleById(existingAdGroup.RoleId);
                // The existing group's role may not resolve to a Role. In that case this is null,
                // and GeneralValidations passes -1 as the previous role.
                Role existingAdGroupRole = existingAdGroupRoleFetchResult.Result as Role;

                // Passing the existing role lets CheckUserPermissions stop an account manager from
                // changing a group that currently holds an administrator role.
                ErrorCode errorCode = await GeneralValidations(adGroupRequest, callingUser, callingUserRole, adGroupRole,
                    LogEventAction.EditAdGroup, existingAdGroupRole);
                if (errorCode != ErrorCode.SUCCESS)
                {
                    return BadRequest(ExtendedError.Create(errorCode).ToString());
                }

                // Name and CreatedOn are copied from the stored group, so a PUT can never rename a
                // group or alter its creation time.
                var adGroup = adGroupRequest.ToAdGroup(adGroupId, callingUser.UserId, existingAdGroup.Name, existingAdGroup.CreatedOn);
                var result = _adGroupRepository.Update(adGroup);
                // Re-reads the row after the update. A failed read turns the result into Error,
                // which produces a 500.
                GetAdGroupPutDataFromDbAndUpdateResponseModel(result);

                return await HandleOperationResult(result, callingUser, adGroup, LogEventAction.EditAdGroup);
            }
            catch (Exception e)
            {
                if (callerInfo != null)
                {
                    WebApiLogger.GetNLogger(callerInfo.userId).Error(e, "Unexpected failure while updating Ad group.");
                }
                return InternalServerError();
            }
        }

        /// <summary>
        /// Refuses only when both tenants are set and differ. Existing A with requested B fails.
        /// Existing null with requested B passes, and existing A with requested null also passes.
        /// </summary>
        private static bool IsValidTenantChange(ADGroupResponse existingAdGroup, ADGroupUpdateRequest adGroupRequest)
        {
            if (existingAdGroup.TenantId != null && adGroupRequest.TenantId != null &&
                existingAdGroup.TenantId != adGroupRequest.TenantId)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Collapses a null repository result and an unsuccessful one into null, so the caller
        /// needs a single check.
        /// </summary>
        private ADGroupResponse GetAdGroupById(Guid adGroupId)
        {
            DbOperationResult<ADGroupResponse> getResult = _adGroupRepository.GetAdGroupById(adGroupId);
            if (getResult == null || !getResult.Success)
            {
                return null;
            }

            return getResult.Result;
        }

        /// <summary>
        /// Returns the ad group details 
        /// </summary>
        /// <returns>The current details of the requested Ad Group and 200 (OK). 400 if the request is badly formed, 404 if not found or caller has no access.</returns>
        [Route]
        [HttpGet]
        [AuthenticationTypeFilter(MeshServersCommon.code.ServerSettings.AuthType.NormalAuthentication, MeshServersCommon.code.ServerSettings.AuthType.WindowsAuthentication)]
        [BuiltInRoleAuthorizationFilter(RolesRepository.RoleEnum.GlobalAdministrator, RolesRepository.RoleEnum.TenantAdministrator, RolesRepository.RoleEnum.AccountManager)]
        [ScopeAuthorizationFilter(MeshServersCommon.code.Globals.CC_ScopeEnum.TenantManager)]
        [ResponseType(typeof(List<ADGroupResponse>))]
        public async Task<IHttpActionResult> GetAdGroups()
        {
            var callerInfo = _callerInfoHelper.GetCallerUserInfo(RequestContext.Principal.Identity);
            try
            {
                var callingUser = _userManagerWrapper.GetUserById(callerInfo.userId);
                var callingUserRole = _userManagerWrapper.GetRoleByUserId(callingUser.UserId);

                // On failure, HandleOperationResult is called without audit arguments. Nothing
                // maps to 404, Error to 500, and any other code to 400.
                var result = _adGroupRepository.GetAdGroups();
                if (!result.Success)
                {
                    return await HandleOperationResult(result);
                }

                List<ADGroupResponse> filteredAdGroups = new List<ADGroupResponse>();
                // Each group costs one role lookup, so the number of repository calls grows with
                // the number of stored groups.
                foreach (ADGroupResponse adGroup in result.Result)
                {
                    var adGroupRole = (Role)_rolesRepository.GetRoleById(adGroup.RoleId).Result;
                    // The role filter runs with NoAction, meaning read access. A group is listed
                    // only when both SysRoleIds are present and permitted, so a group whose role
                    // lacks a SysRoleId is never listed here.
                    if (callingUserRole.SysRoleId != null && adGroupRole.SysRoleId != null && CheckUserPermissions(callingUserRole.SysRoleId.Value, adGroupRole.SysRoleId.Value, LogEventAction.NoAction))
                    {
                        filteredAdGroups.Add(adGroup);
                    }
                }

                // Callers who are not global administrators additionally see only groups in their own
                // tenant. This is applied after the role filter.
                return Ok(callerInfo.role != RolesRepository.RoleEnum.GlobalAdministrator ? filteredAdGroups.Where(x => x.TenantId == callerInfo.tenantId).ToList() : filteredAdGroups);
            }
            catch (Exception e)
            {
                if (callerInfo != null)
                {
                    WebApiLogger.GetNLogger(callerInfo.userId).Error(e, "Unexpected failure while getting Ad groups.");
                }
                return InternalServerError();
            }
        }

        /// <summary>
        /// Returns the information of an ad group
        /// </summary>
        /// <param name="adGroupId">The Active Directory Security Group(Id & Name mapping already stored in EMA DB) Id whose details need to be fetched</param>
        /// <returns>200 (OK) with details of the configured group. 404 if not found.</returns>
        [Route("{adGroupId}")]
        [HttpGet]
        [AuthenticationTypeFilter(MeshServersCommon.code.ServerSettings.AuthType.NormalAuthentication, MeshServersCommon.code.ServerSettings.AuthType.WindowsAuthentication)]
        [BuiltInRoleAuthorizationFilter(RolesRepository.RoleEnum.GlobalAdministrator, RolesRepository.RoleEnum.TenantAdministrator, RolesRepository.RoleEnum.AccountManager)]
        [ScopeAuthorizationFilter(MeshServersCommon.code.Globals.CC_ScopeEnum.TenantManager)]
        [ResponseType(typeof(ADGroupResponse))]
        public async Task<IHttpActionResult> GetAdGroup(Guid adGroupId)
        {
            // An empty id is refused before the caller is even resolved.
            if (adGroupId == Guid.Empty)
            {
                return BadRequest(ExtendedError.Create(ErrorCode.USERGROUPID_PARAMETER_INVALID_400).ToString());
            }

            var callerInfo = _callerInfoHelper.GetCallerUserInfo(RequestContext.Principal.Identity);
            try
            {
                var callingUser = _userManagerWrapper.GetUserById(callerInfo.userId);
                var callingUserRole = _userManagerWrapper.GetRoleByUserId(callingUser.UserId);

                // A failed read is mapped by HandleOperationResult: Nothing gives 404 and Error
                // gives 500.
                var result = _adGroupRepository.GetAdGroupById(adGroupId);
                if (!result.Success)
                {
                    return await HandleOperationResult(result);
                }

                var adGroup = result.Result;
                var adGroupRole = _rolesRepository.GetRoleById(adGroup.RoleId).Result as Role;
                // Unlike the list endpoint, this refuses only when every SysRoleId is known and
                // permission is denied. A group whose role is missing or has no SysRoleId is still
                // returned. A denial answers 404 rather than a permission error.
                if (callingUserRole.SysRoleId != null && adGroupRole != null && adGroupRole.SysRoleId != null && !CheckUserPermissions(callingUserRole.SysRoleId.Value, adGroupRole.SysRoleId.Value, LogEventAction.NoAction))
                {
                    return NotFound();
                }

                // Callers other than global administrators are limited to their own tenant, and a mismatch answers
                // 400.
                if (callerInfo.role != RolesRepository.RoleEnum.GlobalAdministrator
                    && adGroup.TenantId != callerInfo.tenantId)
                {
                    return BadRequest(ExtendedError.Create(ErrorCode.TENANTID_OF_REQUESTED_ROLE_AND_TARGET_USER_DO_NOT_MATCH_400).ToString());
                }

                return Ok(adGroup);
            }
            catch (Exception e)
            {
                if (callerInfo != null)
                {
                    WebApiLogger.GetNLogger(callerInfo.userId).Error(e, "Unexpected failure while getting Ad group.");
                }
                return InternalServerError();
            }
        }

        /// <summary>
        /// Deletes an Active Directory group details if already present in EMA DB.
        /// </summary>
        /// <param name="adGroupId">The Ad Group Id whose details need to be deleted. This is the key the user provides to lookup the Active Directory group Name already present in EMA DB.</param>
        /// <returns>204 (No Content) if successful. 404 Not found if not found or caller has no access.</returns>
        [Route("{adGroupId}")]
        [HttpDelete]
        [AuthenticationTypeFilter(MeshServersCommon.code.ServerSettings.AuthType.NormalAuthentication, MeshServersCommon.code.ServerSettings.AuthType.WindowsAuthentication)]
        [BuiltInRoleAuthorizationFilter(RolesRepository.RoleEnum.GlobalAdministrator, RolesRepository.RoleEnum.TenantAdministrator, RolesRepository.RoleEnum.AccountManager)]
        [ScopeAuthorizationFilter(MeshServersCommon.code.Globals.CC_ScopeEnum.TenantManager)]
        [ResponseType(typeof(void))]
        public async Task<IHttpActionResult> DeleteAdGroup(Guid adGroupId)
        {
            // As in GetAdGroup, an empty id is rejected before any lookup.
            if (adGroupId == Guid.Empty)
            {
                return BadRequest(ExtendedError.Create(ErrorCode.USERGROUPID_PARAMETER_INVALID_400).ToString());
            }

            var callerInfo = _callerInfoHelper.GetCallerUserInfo(RequestContext.Principal.Identity);

            try
            {
                var callingUser = _userManagerWrapper.GetUserById(callerInfo.userId);
                var callingUserRole = _userManagerWrapper.GetRoleByUserId(callingUser.UserId);

                // A failed lookup answers 404 for Nothing or 500 for Error, and no audit entry is
                // written.
                var adGroupResult = _adGroupRepository.GetAdGroupById(adGroupId);
                if (!adGroupResult.Success)
                {
                    return await HandleOperationResult(adGroupResult);
                }

                // The stored response is converted to an AdGroup so its tenant, role and name can
                // feed the tenant check and the audit entry.
                var adGroup = adGroupResult.Result.ToAdGroup();
                var adGroupRole = (Role)_rolesRepository.GetRoleById(adGroup.RoleId).Result;

                // The tenant check runs before the role check, so a caller from another tenant
                // receives a tenant error even when the role would also be refused.
                var errorCode = ValidateTenant(adGroup.TenantId, callingUser, callingUserRole, adGroupRole);
                if (errorCode != ErrorCode.SUCCESS)
                {
                    return BadRequest(ExtendedError.Create(errorCode).ToString());
                }

                // RemoveAdGroup is the action checked here. Global administrators may always
                // remove, while account managers may remove only groups whose role value is not
                // below their own.
                if (callingUserRole.SysRoleId != null && adGroupRole.SysRoleId != null && !CheckUserPermissions(callingUserRole.SysRoleId.Value, adGroupRole.SysRoleId.Value, LogEventAction.RemoveAdGroup))
                {
                    return BadRequest(ExtendedError.Create(ErrorCode.CALLER_NOT_PERMITTED_TO_DELETE_ADGROUP_HAVING_SELECTED_ROLE_400).ToString());
                }

                // The result variable is reused for the delete. HandleOperationResult answers 204
                // only if the repository reports Added or Updated for it; any code other than
                // Nothing or Error gives 400.
                adGroupResult = _adGroupRepository.DeleteAdGroup(adGroupId);

                return await HandleOperationResult(adGroupResult, callingUser, adGroup, LogEventAction.RemoveAdGroup);
            }
            catch (Exception e)
            {
                if (callerInfo != null)
                {
                    WebApiLogger.GetNLogger(callerInfo.userId).Error(e, "Unexpected failure while deleting Ad group.");
                }
                return InternalServerError();
            }
        }

        /// <summary>
        /// Maps a repository result code to an HTTP result. Only the write endpoints supply the
        /// user, group and action that auditing needs.
        /// </summary>
        private async Task<IHttpActionResult> HandleOperationResult<T>(DbOperationResult<T> result,
            User callingUser = null, AdGroup adGroup = null, LogEventAction eventAction = LogEventAction.NoAction)
            where T : class
        {
            switch (result.ResultCode)
            {
                // Nothing means no matching row, which becomes 404.
                case DbReturn.Nothing:
                    return NotFound();
                case DbReturn.Error:
                    return InternalServerError();
                case DbReturn.Added:
                case DbReturn.Updated:
                    // The audit entry is awaited before responding. If callingUser or adGroup is
                    // null, CreateAuditLog throws, and the action's catch turns that into 500.
                    await CreateAuditLog(callingUser, adGroup, eventAction);
                    // A delete reports success through Added or Updated as well, and this branch
                    // turns it into 204 with no body.
                    if (eventAction == LogEventAction.RemoveAdGroup)
                    {
                        return StatusCode(HttpStatusCode.NoContent);
                    }
                    return Ok(result.Result);
                default:
                    // Any other result code, for which no case is written, answers 400 without an
                    // error message.
                    return BadRequest();
            }
        }

        /// <summary>
        /// Returns true when the role needs no endpoint groups, or when each listed group exists,
        /// belongs to the target role's tenant and may be assigned by the caller. It stops at the
        /// first group that fails.
        /// </summary>
        private async Task<bool> CheckEndpointGroups(User callingUser, Role callingUserRole, GroupConfiguration groupConfiguration, Role role)
        {
            // Roles with SysRoleId below 3 skip the endpoint-group check entirely. A null
            // SysRoleId makes this comparison false, so such a role falls through to the checks
            // below.
            if (role.SysRoleId < 3)
            {
                return true;
            }

            // Other roles need between 1 and 50 endpoint groups. For example, 0 or 51 entries
            // fail, while 1 or 50 entries go on to the ownership checks.
            if (groupConfiguration == null || groupConfiguration.EndpointGroups.Count == 0 || groupConfiguration.EndpointGroups.Count > 50)
            {
                return false;
            }

            // Any given endpoint group must be owned by the same tenant as that configured in the AdGroup
            foreach (var endpointGroup in groupConfiguration.EndpointGroups)
            {
                // Each entry is fetched separately, duplicates included. The comparison is on
                // strings, so the stored tenant text must match the Guid's ToString form exactly.
                var eg = await _endpointGroupRepository.GetById(endpointGroup);
                if (eg != null && eg.TenantId == role.TenantId.ToString())
                {
                    // Global admin can associate any endpoint group that belongs to adGroup's tenant
                    if (callingUserRole.SysRoleId is 0)
                    {
                        continue;
                    }

                    // Non-Admin must own the target endpoint group
                    if (eg.TenantId == callingUser.TenantId.ToString())
                    {
                        continue;
                    }
                }

                // Reached when a group is missing, belongs to another tenant, or is not owned by a
                // caller whose SysRoleId is not 0. For example, with three entries where the
                // second fails, the third is never fetched.
                return false;
            }

            return true;
        }

        /// <summary>
        /// The method is not async. Its two argument checks throw synchronously, and on success it
        /// returns the logger's task unawaited, leaving the await to HandleOperationResult.
        /// </summary>
        private Task CreateAuditLog(User callingUser, AdGroup adGroup, LogEventAction action)
        {
            if (callingUser == null)
            {
                throw new ArgumentNullException(nameof(callingUser));
            }

            if (adGroup == null)
            {
                throw new ArgumentNullException(nameof(adGroup));
            }

            // Reads the request URI, IP address and user agent from the current request for the
            // entry.
            HttpCallerInfo callerInfo = _emaAuditLogger.GetHttpCallerInfo(Request);

            string evt;
            switch (action)
            {
                case LogEventAction.NewAdGroup:
                    evt = "Created AD Group '" + adGroup.Name + "'";
                    break;
                case LogEventAction.RemoveAdGroup:
                    evt = "Removed AD Group '" + adGroup.Name + "'";
                    break;
                case LogEventAction.EditAdGroup:
                    evt = "Edited AD Group '" + adGroup.Name + "'";
                    break;
                default:
                    // Only the three write actions are auditable. NoAction, or any other value,
                    // throws here.
                    throw new ArgumentOutOfRangeException(nameof(action), action, null);
            }

            // The entry's TenantId, ResourceId and ResourceName come from the group being written,
            // not from the caller. The caller is recorded separately by user id and name.
            return _emaAuditLogger.LogAuditAsync(new EmaAuditLogEntry
            {
                Source = LogEventSource.WebApi,
                Action = action,
                TenantId = adGroup.TenantId,
                Uri = callerInfo.Uri,
                ResourceId = adGroup.Id.ToString(),
                ResourceType = LogResourceType.ADGROUP,
                ResourceName = adGroup.Name,
                CallerId = callingUser.UserId,
                CallerName = callingUser.Name,
                CallerIpAddress = callerInfo.CallerIPAddress,
                CallerUserAgent = callerInfo.CallerUserAgent,
                Event = evt,
                ExecutionStartTimeUtc = _execStartTime,
                ExecutionEndTimeUtc = DateTime.UtcNow,
            });
        }

        /// <summary>
        /// Runs three checks in a fixed order and returns the first failing code, or
        /// ValidateTenant's result when the first two pass. existingAdGroupRole is null on add,
        /// which becomes -1 below.
        /// </summary>
        private async Task<ErrorCode> GeneralValidations(ADGroupRequest adGroupRequest,
            User callingUser, Role callingUserRole, Role adGroupRole, LogEventAction action, Role existingAdGroupRole = null)
        {
            // This check is skipped when either SysRoleId is null. Such requests then rely only on
            // the endpoint-group and tenant checks.
            if ((callingUserRole.SysRoleId != null) && (adGroupRole.SysRoleId != null) &&
                (!(CheckUserPermissions(callingUserRole.SysRoleId.Value, adGroupRole.SysRoleId.Value, action, existingAdGroupRole?.SysRoleId ?? -1))))
            {
                // The error code depends on the action: NewAdGroup gets the not-permitted code,
                // while an edit gets the does-not-match-existing-role code.
                return action == LogEventAction.NewAdGroup ? ErrorCode.ADGROUP_ROLEID_NOT_PERMITTED_400 : ErrorCode.ADGROUP_ROLEID_DOES_NOT_MATCH_EXISTING_ROLE_400;
            }

            // Runs against the new role, so moving a group to a role with SysRoleId below 3 needs
            // no endpoint groups.
            var result = await CheckEndpointGroups(callingUser, callingUserRole, adGroupRequest.GroupConfiguration, adGroupRole);
            if (result == false)
            {
                return ErrorCode.AD_USER_GROUP_CONFIGURATION_PARAMETER_INVALID_400;
            }

            return ValidateTenant(adGroupRequest.TenantId, callingUser, callingUserRole, adGroupRole);
        }

        /// <summary>
        /// A target role with SysRoleId 0 needs no tenant. Any other role needs an existing tenant
        /// that equals both the role's tenant and, for callers whose SysRoleId is not 0, the
        /// caller's own tenant.
        /// </summary>
        private ErrorCode ValidateTenant(Guid? adGroupTenantId, User callingUser, Role callingUserRole, Role adGroupRole)
        {
            if (adGroupRole.SysRoleId is 0)
            {
                return ErrorCode.SUCCESS;
            }

            // Tenant-scoped roles require a tenant id. For example, an update from a caller
            // without a tenant who sends no tenant fails here.
            if (adGroupTenantId == null)
            {
                return ErrorCode.TENANTID_PARAMETER_INVALID_400;
            }

            // The tenant id must refer to a tenant that actually exists in the repository.
            var tenant = _tenantsRepository.GetTenantById(adGroupTenantId.Value);
            if (tenant == null)
            {
                return ErrorCode.TENANTID_PARAMETER_INVALID_400;
            }

            // A caller role with a null SysRoleId also enters this branch, so such a caller is
            // limited to its own tenant.
            if (callingUserRole.SysRoleId != 0)
            {
                if (adGroupTenantId != callingUser.TenantId)
                {
                    return ErrorCode.TENANTID_OF_REQUESTED_ROLE_AND_TARGET_USER_DO_NOT_MATCH_400;
                }
            }

            // Prevents pairing a role with a group from another tenant. For example, role tenant A
            // with group tenant B is refused even for a caller whose SysRoleId is 0.
            if (adGroupRole.TenantId != adGroupTenantId)
            {
                return ErrorCode.TENANTID_OF_REQUESTED_ROLE_AND_TARGET_USER_DO_NOT_MATCH_400;
            }

            return ErrorCode.SUCCESS;
        }

        /// <summary>
        /// Decides whether a caller's built-in role may act on a group that carries a given
        /// built-in role. Roles are compared as integer SysRoleIds cast to
        /// RolesRepository.RoleEnum. LogEventAction.NoAction stands for read access in the list and
        /// single-group endpoints. previousAdGroupRole is -1 when no previous role exists, as on
        /// add. Any role not matched by a case, including None, is refused.
        /// </summary>
        private static bool CheckUserPermissions(int callerRole, int adGroupRole, LogEventAction action, int previousAdGroupRole = -1)
        {
            switch (callerRole)
            {
                case (int)RolesRepository.RoleEnum.GlobalAdministrator:
                    // Global administrators may add or edit only when the target role is one of the three
                    // built-in roles GlobalAdministrator, TenantAdministrator and AccountManager. They may always delete or read.
                    if ((new[] { LogEventAction.EditAdGroup, LogEventAction.NewAdGroup }).Contains(action) &&
                        new[] { RolesRepository.RoleEnum.GlobalAdministrator, RolesRepository.RoleEnum.TenantAdministrator, RolesRepository.RoleEnum.AccountManager }.Contains((RolesRepository.RoleEnum)adGroupRole))
                    {
                        return true;
                    }
                    if ((new[] { LogEventAction.RemoveAdGroup, LogEventAction.NoAction }).Contains(action))
                    {
                        return true;
                    }
                    break;
                case (int)RolesRepository.RoleEnum.TenantAdministrator:
                    // Tenant administrators may do anything, for any action, except touch a group whose role
                    // is GlobalAdministrator.
                    if (adGroupRole != (int)RolesRepository.RoleEnum.GlobalAdministrator)
                    {
                        return true;
                    }
                    break;
                case (int)RolesRepository.RoleEnum.AccountManager:
                    // Account managers may add or edit only when assigning the AccountManager role to a group
                    // whose previous role was neither GlobalAdministrator nor TenantAdministrator. The -1 passed on
                    // add satisfies the second condition.
                    if ((new[] { LogEventAction.EditAdGroup, LogEventAction.NewAdGroup }).Contains(action) &&
                        !new[] { RolesRepository.RoleEnum.GlobalAdministrator, RolesRepository.RoleEnum.TenantAdministrator }.Contains((RolesRepository.RoleEnum)previousAdGroupRole) &&
                        adGroupRole == (int)RolesRepository.RoleEnum.AccountManager)
                    {
                        return true;
                    }
                    // Compares the raw SysRoleId numbers, so whether an account manager may remove
                    // or read a group depends on the numeric order of the role values.
                    if ((new[] { LogEventAction.RemoveAdGroup, LogEventAction.NoAction }).Contains(action) && adGroupRole >= callerRole)
                    {
                        return true;
                    }
                    break;
                case (int)RolesRepository.RoleEnum.None:
                default:
                    break;
            }
            return false;
        }

        /// <summary>
        /// Refreshes the add result from the database so the response reflects what was stored. It
        /// does nothing unless the add reported Added.
        /// </summary>
        private void GetAdGroupPostDataFromDbAndUpdateResponseModel(DbOperationResult<ADGroupResponse> postResult)
        {
            if (postResult.ResultCode != DbReturn.Added)
            {
                return;
            }

            DbOperationResult<ADGroupResponse> getResult = _adGroupRepository.GetAdGroupById(postResult.Result.Id);
            // A successful read is recognised here by DbReturn.Added. Any other code, including
            // Nothing, turns the original add result into Error, and the response becomes 500 even
            // though the row was written.
            if (getResult.ResultCode == DbReturn.Added)
            {
                // Copies the stored fields into the object that HandleOperationResult returns in
                // the 200 body.
                postResult.Result.Id = getResult.Result.Id;
                postResult.Result.Name = getResult.Result.Name;
                postResult.Result.RoleId = getResult.Result.RoleId;
                postResult.Result.TenantId = getResult.Result.TenantId;
                postResult.Result.GroupConfiguration = getResult.Result.GroupConfiguration;
            }
            else
            {
                postResult.ResultCode = DbReturn.Error;
            }

            return;
        }

        /// <summary>
        /// Does the same as the add refresh, but for update results. It runs only when the update
        /// reported Updated.
        /// </summary>
        private void GetAdGroupPutDataFromDbAndUpdateResponseModel(DbOperationResult<ADGroupUpdateResponse> putResult)
        {
            if (putResult.ResultCode != DbReturn.Updated)
            {
                return;
            }

            DbOperationResult<ADGroupResponse> getResult = _adGroupRepository.GetAdGroupById(putResult.Result.Id);
            // The read is again treated as successful only when it reports Added. Any other code
            // turns the update into Error, giving 500 and no audit entry.
            if (getResult.ResultCode == DbReturn.Added)
            {
                // These copies replace the update response's fields with the stored values before
                // the response is returned.
                putResult.Result.Id = getResult.Result.Id;
                putResult.Result.Name = getResult.Result.Name;
                putResult.Result.RoleId = getResult.Result.RoleId;
                putResult.Result.TenantId = getResult.Result.TenantId;
                putResult.Result.GroupConfiguration = getResult.Result.GroupConfiguration;
            }
            else
            {
                putResult.ResultCode = DbReturn.Error;
            }

            return;
        }
    }
}
