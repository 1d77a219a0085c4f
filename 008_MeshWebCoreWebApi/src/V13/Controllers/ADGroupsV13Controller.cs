#region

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
using MeshServersCommon.code.ServerSettings;
using static MeshServersCommon.MeshDatabase;
using MeshServersCommon.UserRoleSystem.Models;
using MeshServersCommon.UserRoleSystem.Repositories;
using MeshWebCore.WebApi.Filters;
using MeshWebCore.WebApi.Helpers;
using MeshWebCore.WebApi.UserRoleWrappers;
using MeshWebCore.WebApi.V13.Models;
using MeshWebCore.WebApi.V13.Models.Repositories;
using ITenantsRepository = MeshWebCore.WebApi.V13.Models.Repositories.ITenantsRepository;
using MeshWebCore.WebApi.WebToolsWrappers;
using Microsoft.AspNet.Identity;
using static MeshServersCommon.UserRoleSystem.Repositories.RolesRepository;

#endregion


namespace MeshWebCore.WebApi.V13.Controllers
{
  /// <summary>
  /// API for adGroups management
  /// </summary>
  [RouteMultiPrefix("api/v13/ADGroups")]
  public class ADGroupsV13Controller : ApiController
  {
    #region iOC

    /// <summary>
    ///   Dependency injection constructor
    /// </summary>
    /// <param name="adGroupRepository"></param>
    /// <param name="callerInfoHelper"></param>
    /// <param name="webToolsWrapper">Used for doing ADGroup validations in AD</param>
    /// <param name="tenantsRepository"></param>
    /// <param name="emaAuditLogger"></param>
    /// <param name="rolesRepository"></param>
    /// <param name="userManagerWrapper"></param>
    /// <param name="endpointGroupRepository"></param>
    public ADGroupsV13Controller(
      IAdGroupRepository adGroupRepository,
      ICallerInfoHelper callerInfoHelper,
      IWebToolsWrapper webToolsWrapper,
      ITenantsRepository tenantsRepository,
      IEmaAuditLogger emaAuditLogger,
      IRolesRepository rolesRepository,
      IUserManagerWrapper userManagerWrapper,
      IEndpointGroupRepository endpointGroupRepository)
    {
      _emaAuditLogger = emaAuditLogger;
      _adGroupRepository = adGroupRepository;
      _callerInfoHelper = callerInfoHelper;
      _tenantsRepository = tenantsRepository;
      _webToolsWrapper = webToolsWrapper;
      // Web API builds a controller for each request, so this serves as the request's start time
      // in audit entries.
      _execStartTime = DateTime.UtcNow;
      _rolesRepository = rolesRepository;
      _userManagerWrapper = userManagerWrapper;
      _endpointGroupRepository = endpointGroupRepository;
    }

    #endregion

    #region Endpoints

    #region POST

    /// <summary>
    ///   Create a new AD Group
    /// </summary>
    /// <param name="adGroupRequest">The updated AD Group object</param>
    /// <returns></returns>
    [Route("")]
    [HttpPost]
    [ResponseType(typeof(ADGroupResponse))]
    [AuthenticationTypeFilter(AuthType.NormalAuthentication, AuthType.WindowsAuthentication)]
    [BuiltInRoleAuthorizationFilter(RoleEnum.GlobalAdministrator, RoleEnum.TenantAdministrator, RoleEnum.AccountManager)]
    [ScopeAuthorizationFilter(CC_ScopeEnum.TenantManager)]
    public async Task<IHttpActionResult> AddAdGroup([FromBody] ADGroupCreateRequest adGroupRequest)
    {
      if (adGroupRequest == null)
      {
        return BadRequest(ExtendedError.Create(ErrorCode.MODEL_CANNOT_BE_NULL_400).ToString());
      }
      if (!ModelState.IsValid)
      {
        return BadRequest(WebTools.GetInvalidModelStateErrorMessage(ModelState));
      }

      // The name is trimmed before the uniqueness lookup and the domain lookup. A padded copy of
      // an existing name therefore gets 409.
      adGroupRequest.Name = adGroupRequest.Name.Trim();

      //Enforce name unicity 
      if (_adGroupRepository.GetAdGroupByName(adGroupRequest.Name).Success)
      {
        return ResponseMessage(Request.CreateErrorResponse(HttpStatusCode.Conflict,
          ExtendedError.Create(ErrorCode.AD_USER_GROUP_NAME_CONFLICT_409).ToString()));
      }

      // Get user info 
      var callerInfo = _callerInfoHelper.GetCallerUserInfo(RequestContext.Principal.Identity);
      var callingUser = _userManagerWrapper.GetUserById(callerInfo.userId);
      var callingUserRole = _userManagerWrapper.GetRoleByUserId(callingUser.UserId);

      var adGroupRole = _rolesRepository.GetRoleById(adGroupRequest.RoleId).Result as Role;
      if (adGroupRole==null || !adGroupRole.SysRoleId.HasValue) //Invalid Guid 
        return BadRequest(ExtendedError.Create(ErrorCode.ROLEID_PARAMETER_INVALID_400).ToString());

      var errorCode =
        await GeneralValidations(adGroupRequest, callingUser, callingUserRole, adGroupRole,
          LogEventAction.NewAdGroup);

      if (errorCode != ErrorCode.SUCCESS)
        return BadRequest(ExtendedError.Create( errorCode).ToString());


      // Validate that ADGroup exists in AD.
      if (!_webToolsWrapper.IsSecurityGroupInDomain(adGroupRequest.Name))
      {
        return BadRequest(ExtendedError.Create(ErrorCode.AD_USER_GROUP_NOT_FOUND_404).ToString());
      }

      var adGroup = adGroupRequest.ToAdGroup(Guid.NewGuid(), callingUser.UserId);

      var postResult = _adGroupRepository.Add(adGroup);
      // The response is refilled from the stored row. If that re-read fails, the result becomes
      // Error: the client gets 500 and no audit entry is written, although the row was already
      // added.
      GetAdGroupPostDataFromDbAndUpdateResponseModel(postResult);

      return
        await HandleOperationResult(postResult, callingUser, adGroup, LogEventAction.NewAdGroup);

    }

    #endregion

    #region PUT

    /// <summary>
    ///   Update an AD Group
    /// </summary>
    /// <param name="adGroupRequest">The updated AD Group object</param>
    /// <param name="adGroupId">A Guid of an existing AD Group</param>
    /// <returns></returns>
    [Route("{adGroupId}")]
    [HttpPut]
    [ResponseType(typeof(ADGroupResponse))]
    [AuthenticationTypeFilter(AuthType.NormalAuthentication, AuthType.WindowsAuthentication)]
    [BuiltInRoleAuthorizationFilter(RoleEnum.GlobalAdministrator, RoleEnum.TenantAdministrator, RoleEnum.AccountManager)]
    [ScopeAuthorizationFilter(CC_ScopeEnum.TenantManager)]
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

      // Get user info 
      var callerInfo = _callerInfoHelper.GetCallerUserInfo(RequestContext.Principal.Identity);
      //if tenantId is not forwarded from the client it should be assigned based on the tenantId of the connected user
      var callingUser = _userManagerWrapper.GetUserById(callerInfo.userId);
      var callingUserRole = _userManagerWrapper.GetRoleByUserId(callingUser.UserId);

      // A missing tenant defaults to the caller's tenant before validation runs. An explicit
      // tenant still has to match the stored group.
      if (!adGroupRequest.TenantId.HasValue && callingUser.TenantId.HasValue)
        adGroupRequest.TenantId = callingUser.TenantId;

      // Get the new role and validate it
      var adGroupRole = _rolesRepository.GetRoleById(adGroupRequest.RoleId).Result as Role;
      if (adGroupRole==null || !adGroupRole.SysRoleId.HasValue) //Invalid Guid 
        return BadRequest(ExtendedError.Create(ErrorCode.ROLEID_PARAMETER_INVALID_400).ToString());

      // Get the existing AD Group
      var existingAdGroupResult = _adGroupRepository.GetAdGroupById(adGroupId);
      if (existingAdGroupResult == null || !existingAdGroupResult.Success)
      {
        return BadRequest(ExtendedError.Create(ErrorCode.AD_USER_GROUP_NOT_FOUND_404).ToString());
      }

      // Validate that the requested tenant matches the tenant of the existing AD Group
      var existingAdGroup = existingAdGroupResult.Result;
      // This is rejected only when both tenants are set and differ. If either one is null, the
      // check falls through to GeneralValidations.
      if (existingAdGroup.TenantId != null && adGroupRequest.TenantId != null &&
          existingAdGroup.TenantId != adGroupRequest.TenantId)
      {
        return BadRequest(ExtendedError.Create(ErrorCode.TENANTID_PARAMETER_INVALID_400).ToString());
      }

      var existingAdGroupRole = _rolesRepository.GetRoleById(existingAdGroup.RoleId).Result as Role;

      // Permission, endpoint group and tenant validation always run, also when the stored
      // group's role does not resolve or has no SysRoleId.
      var errorCode =
        await GeneralValidations(adGroupRequest, callingUser,
          callingUserRole, adGroupRole, LogEventAction.EditAdGroup, existingAdGroupRole);
      if (errorCode != ErrorCode.SUCCESS)
        return BadRequest(ExtendedError.Create( errorCode).ToString());
      // Name and creation time are always taken from the stored group, so PUT cannot rename a
      // group. That is also why no domain lookup is repeated here.
      var adGroup = adGroupRequest.ToAdGroup(adGroupId, callingUser.UserId,
        existingAdGroup.Name, existingAdGroup.CreatedOn);

      var putResult = _adGroupRepository.Update(adGroup);
      GetAdGroupPutDataFromDbAndUpdateResponseModel(putResult);
      return
        await HandleOperationResult(putResult, callingUser, adGroup, LogEventAction.EditAdGroup);
    }

    #endregion

    #region GET

    /// <summary>
    ///   Return the AD Groups the calling user is allowed to view
    /// </summary>
    /// <returns></returns>
    [Route("")]
    [HttpGet]
    [ResponseType(typeof(List<ADGroupResponse>))]
    [AuthenticationTypeFilter(AuthType.NormalAuthentication, AuthType.WindowsAuthentication)]
    [BuiltInRoleAuthorizationFilter(RoleEnum.GlobalAdministrator, RoleEnum.TenantAdministrator, RoleEnum.AccountManager)]
    [ScopeAuthorizationFilter(CC_ScopeEnum.TenantManager)]
    public async Task<IHttpActionResult> GetAdGroups()
    {
      var callerInfo = _callerInfoHelper.GetCallerUserInfo(RequestContext.Principal.Identity);
      var callingUser = _userManagerWrapper.GetUserById(callerInfo.userId);
      var callingUserRole = _userManagerWrapper.GetRoleByUserId(callingUser.UserId);

      var result = _adGroupRepository.GetAdGroups();
      if (!result.Success)
      {
        return await HandleOperationResult(result);
      }

      //Check which data from AD Groups is valid for calling user (by tenantId and validating role assigned to AD Group is legal)
      var filteredResult = new List<ADGroupResponse>();
      foreach (var adGroup in result.Result)
      {
        var role = (Role)_rolesRepository.GetRoleById(adGroup.RoleId).Result;
        // A group is listed only when both the caller's role and the group's role have a SysRoleId
        // and the matrix allows NoAction, which is the list/view action. Groups that fail this are
        // left out silently.
        if (callingUserRole.SysRoleId != null && role.SysRoleId != null && 
            CheckUserPermissions((int)callingUserRole.SysRoleId, (int)role.SysRoleId, LogEventAction.NoAction))
        {
          filteredResult.Add(adGroup);
        }
      }
      // This tenant filter uses callerInfo.role, not the SysRoleId checked above. Every non-GlobalAdministrator
      // caller sees only groups of its own tenant.
      return Ok(callerInfo.role != RoleEnum.GlobalAdministrator
          ? filteredResult.Where(x => x.TenantId == callerInfo.tenantId).ToList()
          : filteredResult);
    }

    /// <summary>
    ///   Given an AD Group id - return the object
    /// </summary>
    /// <param name="adGroupId">A Guid of an existing AD Group</param>
    /// <returns></returns>
    [Route("{adGroupId}")]
    [HttpGet]
    [ResponseType(typeof(ADGroupResponse))]
    [AuthenticationTypeFilter(AuthType.NormalAuthentication, AuthType.WindowsAuthentication)]
    [BuiltInRoleAuthorizationFilter(RoleEnum.GlobalAdministrator, RoleEnum.TenantAdministrator, RoleEnum.AccountManager)]
    [ScopeAuthorizationFilter(CC_ScopeEnum.TenantManager)]
    public async Task<IHttpActionResult> GetAdGroup(Guid adGroupId)
    {
      if (adGroupId == Guid.Empty)
      {
        return BadRequest(ExtendedError.Create(ErrorCode.USERGROUPID_PARAMETER_INVALID_400).ToString());
      }

      var callerInfo = _callerInfoHelper.GetCallerUserInfo(RequestContext.Principal.Identity);
      var callingUser = _userManagerWrapper.GetUserById(callerInfo.userId);
      var callingUserRole = _userManagerWrapper.GetRoleByUserId(callingUser.UserId);

      var getResult = _adGroupRepository.GetAdGroupById(adGroupId);
      if (!getResult.Success)
      {
        return await HandleOperationResult(getResult);
      }
      var adGroup = getResult.Result;

      //Check if calling user is allowed to view the role of this AD Group 
      var adGroupRole = _rolesRepository.GetRoleById(adGroup.RoleId).Result as Role;
      // The role check is skipped when either role or its SysRoleId is missing.
      if (callingUserRole.SysRoleId != null && adGroupRole != null)
      {
        if (adGroupRole.SysRoleId != null)
        {
          // A role the caller may not view answers 404 rather than a permission error. This hides
          // whether the group exists.
          if (!CheckUserPermissions((int)callingUserRole.SysRoleId, (int)adGroupRole.SysRoleId, LogEventAction.NoAction))
            return NotFound();
        }
      }

      //Check if the user is allowed simple user to view the AD Group
      if (callerInfo.role != RoleEnum.GlobalAdministrator)
      {
        // A tenant mismatch here answers 400, unlike the 404 used for the role check above.
        if (adGroup.TenantId != callerInfo.tenantId)
          return BadRequest(ExtendedError.Create(ErrorCode.TENANTID_OF_REQUESTED_ROLE_AND_TARGET_USER_DO_NOT_MATCH_400).ToString());
      }

      return Ok(adGroup);
    }

    #endregion

    #region DELETE

    /// <summary>
    ///   Delete an AD Group
    /// </summary>
    /// <param name="adGroupId"></param>
    /// <returns></returns>
    [Route("{adGroupId}")]
    [HttpDelete]
    [ResponseType(typeof(void))]
    [AuthenticationTypeFilter(AuthType.NormalAuthentication, AuthType.WindowsAuthentication)]
    [BuiltInRoleAuthorizationFilter(RoleEnum.GlobalAdministrator, RoleEnum.TenantAdministrator, RoleEnum.AccountManager)]
    [ScopeAuthorizationFilter(CC_ScopeEnum.TenantManager)]
    public async Task<IHttpActionResult> DeleteAdGroup(Guid adGroupId)
    {
      if (adGroupId == Guid.Empty)
      {
        return BadRequest(ExtendedError.Create(ErrorCode.USERGROUPID_PARAMETER_INVALID_400).ToString());
      }

      // Get user info 
      var callerInfo = _callerInfoHelper.GetCallerUserInfo(RequestContext.Principal.Identity);
      var callingUser = _userManagerWrapper.GetUserById(callerInfo.userId);
      var callingUserRole = _userManagerWrapper.GetRoleByUserId(callingUser.UserId);

      var result = _adGroupRepository.GetAdGroupById(adGroupId);
      if (!result.Success)
      {
        return await HandleOperationResult(result);
      }

      // This converted copy is what the audit entry records, since the row is gone once the delete
      // runs.
      var adGroup = result.Result.ToAdGroup();

      // tenantId validation
      var adGroupRole = (Role)_rolesRepository.GetRoleById(adGroup.RoleId).Result;

      // The tenant is validated before the role permission, so a foreign tenant reports a tenant
      // error even when the role would also be refused.
      var tenantError = ValidateTenant(adGroup.TenantId, callingUser, callingUserRole, adGroupRole);
      if (tenantError != ErrorCode.SUCCESS)
      {
        return BadRequest(ExtendedError.Create(tenantError).ToString());
      }

      if (callingUserRole.SysRoleId != null && adGroupRole.SysRoleId != null)
      {
        // The delete action is passed, so a GlobalAdministrator may delete any group and an AccountManager only
        // groups whose role value is at least its own.
        if (!CheckUserPermissions((int)callingUserRole.SysRoleId, (int)adGroupRole.SysRoleId, LogEventAction.RemoveAdGroup))
        {
          return BadRequest(ExtendedError.Create(ErrorCode.CALLER_NOT_PERMITTED_TO_DELETE_ADGROUP_HAVING_SELECTED_ROLE_400).ToString());
        }
      }

      result = _adGroupRepository.DeleteAdGroup(adGroupId);

      return await HandleOperationResult(result, callingUser, adGroup, LogEventAction.RemoveAdGroup);
    }
    #endregion

    #endregion

    #region Private methods

    private async Task<ErrorCode> GeneralValidations(ADGroupRequest adGroupRequest,
      User callingUser, Role callingUserRole, Role adGroupRole, LogEventAction action, Role existingAdGroupRole = null)
    {
      if (adGroupRole.SysRoleId != null && callingUserRole.SysRoleId != null)
      {
        if (!CheckUserPermissions((int) callingUserRole.SysRoleId, (int)adGroupRole.SysRoleId,
          action, existingAdGroupRole?.SysRoleId ?? -1))
          return action == LogEventAction.NewAdGroup
            ? ErrorCode.GROUP_ROLE_ASSIGNMENT_NOT_PERMITTED_FOR_CALLING_SYSTEM_ROLE_400
            : ErrorCode.GROUP_NOT_PERMITTED_TO_CHANGE_THE_ROLE_TO_THE_REQUESTED_ROLE; 
      }

      // Checks run in a fixed order: role permission, then endpoint groups, then tenant. The first
      // failure decides the error code returned.
      bool endpointGroupResult = await CheckEndpointGroups(callingUser, callingUserRole,
        adGroupRequest.GroupConfiguration, adGroupRole);
      if (!endpointGroupResult)
        return ErrorCode.AD_USER_GROUP_CONFIGURATION_PARAMETER_INVALID_400;

      return ValidateTenant(adGroupRequest.TenantId, callingUser, callingUserRole, adGroupRole);
    }

    /// <summary>
    ///   This method will return true if the user is an admin or if the endpoint groups are the users
    /// </summary>
    /// <param name="groupConfiguration">The requested group configuration</param>
    /// <param name="callingUser">The calling user object</param>
    /// <param name="callingUserRole"></param>
    /// <param name="role"></param>
    /// <returns>
    ///   True - if the JSON values are valid,
    ///   False - if the JSON is invalid (includes invalid endpoint group IDs, invalid permissions etc.)
    /// </returns>
    private async Task<bool> CheckEndpointGroups(User callingUser, Role callingUserRole,
      GroupConfiguration groupConfiguration, Role role)
    {
      //Roles with a system role below 3 need no endpoint groups, 
      //for all other roles endpoint groups are required
      if ((role.SysRoleId ?? 3) < 3)
        return true;

      // A role whose SysRoleId is 3 or more, or null (it defaults to 3 above), needs between 1 and
      // 50 endpoint groups. A missing configuration or an empty list is rejected.
      if (groupConfiguration == null || groupConfiguration.EndpointGroups.Count == 0 || groupConfiguration.EndpointGroups.Count > 50) //50 is the maximum for now.
        return false;

      //Validate that the endpoint groups can be assigned to the group
      foreach (var endpointGroupId in groupConfiguration.EndpointGroups)
      {
        // Returns false at the first id that cannot be resolved or fails the tenant rules. One bad
        // id rejects the whole configuration.
        var endpointGroup = await _endpointGroupRepository.GetById(endpointGroupId);
        if (endpointGroup != null)
        {
          //If the group's role tenantId is the same as the endpoint group's tenantId - it is OK
          if (endpointGroup.TenantId == role.TenantId.ToString())
          {
            // A system administrator may link any endpoint group whose tenant matches the role's
            // tenant. Anyone else also needs that tenant to be their own.
            if (callingUserRole.SysRoleId == (int)RoleEnum.GlobalAdministrator) //if it is a system administrator
              continue;
            if (endpointGroup.TenantId == callingUser.TenantId.ToString()) //if it is a  tenant administrator of the same tenant
              continue; //if it is this tenantId and the client is tenant admin - return true
          }
        }
        return false;
      }
      return true;
    }

    /// <summary>
    ///   This method will create an audit log event for creating, updating, deleting Adgroup
    /// </summary>
    /// <param name="callingUser"></param>
    /// <param name="adGroup"></param>
    /// <param name="action"></param>
    /// <returns></returns>
    private Task CreateAuditLog(User callingUser, AdGroup adGroup, LogEventAction action)
    {
      if (callingUser == null)
        throw new ArgumentNullException(nameof(callingUser));
      if (adGroup == null)
        throw new ArgumentNullException(nameof(adGroup));

      var httpCallerInfo = _emaAuditLogger.GetHttpCallerInfo(Request);

      string @event;
      // Only create, delete and edit produce audit text. Any other action throws.
      switch (action)
      {
        case LogEventAction.NewAdGroup:
          @event = "Created AD Group '" + adGroup.Name + "'";

          break;

        case LogEventAction.RemoveAdGroup:
          @event = "Removed AD Group '" + adGroup.Name + "'";
          break;

        case LogEventAction.EditAdGroup:
          @event = "Edited AD Group '" + adGroup.Name + "'";
          break;

        default:
          throw new ArgumentOutOfRangeException(nameof(action), action, null);
      }
      
      return _emaAuditLogger.LogAuditAsync(new EmaAuditLogEntry
      {
        Source = LogEventSource.WebApi,
        Action = action,
        TenantId = adGroup.TenantId,
        Uri = httpCallerInfo.Uri,
        ResourceId = adGroup.Id.ToString(),
        ResourceType = LogResourceType.ADGROUP,
        ResourceName = adGroup.Name,
        CallerId = callingUser.UserId,
        CallerName = callingUser.Name,
        CallerIpAddress = httpCallerInfo.CallerIPAddress,
        CallerUserAgent = httpCallerInfo.CallerUserAgent,
        Event = @event,
        ExecutionStartTimeUtc = _execStartTime,
        ExecutionEndTimeUtc = DateTime.UtcNow
      });
    }

    /// <summary>
    ///   This method will validate that the TenantId parameter sent from the client (if exist) matches the TenantId
    ///   of the AD group Role and the TenantId of the user
    /// </summary>
    /// <param name="adGroupTenantId">The tenantId of the AD Group</param>
    /// <param name="callingUser">Current user</param>
    /// <param name="callingUserRole">Current user role</param>
    /// <param name="adGroupRole">AD Group role</param>
    /// <returns></returns>
    private ErrorCode ValidateTenant(Guid? adGroupTenantId, User callingUser,
      Role callingUserRole, Role adGroupRole)
    {
      //In case of a system administrator assigned role
      if (adGroupRole.SysRoleId == (int) RoleEnum.GlobalAdministrator)
      {
        return ErrorCode.SUCCESS;
      }

      // If the AD Group TenantId is null or the tenantId parameter sent from the client is of tenant which does not exist 
      if (adGroupTenantId == null || _tenantsRepository.GetTenantById((Guid) adGroupTenantId) == null)
      {
        return ErrorCode.TENANTID_PARAMETER_INVALID_400;
      }

      //If the client is not sys admin - than adGroup tenantId should match calling user's one
      if (callingUserRole.SysRoleId != (int)RoleEnum.GlobalAdministrator)
      {
        if (adGroupTenantId != callingUser.TenantId)
        {
          return ErrorCode.TENANTID_OF_REQUESTED_ROLE_AND_TARGET_USER_DO_NOT_MATCH_400;
        }
      }

      //In case of tenant standard assigned role, both role and adgroup tenant ids should be the same as well
      return adGroupRole.TenantId == adGroupTenantId ? ErrorCode.SUCCESS : ErrorCode.TENANTID_OF_REQUESTED_ROLE_AND_TARGET_USER_DO_NOT_MATCH_400;
    }

    /// <summary>
    ///   This method will check which user is allowed to perform a specific network adgroup action
    /// </summary>
    /// <param name="callerRole">The calling user system role</param>
    /// <param name="adGroupRole">The system adgroup role</param>
    /// <param name="action">The requested action to be performed</param>
    /// <param name="previousAdGroupRole">The previous AD Group role - for editing actions</param>
    /// <returns></returns>
    private static bool CheckUserPermissions(int callerRole, int adGroupRole, LogEventAction action,
      int previousAdGroupRole = -1)
    {
      // Permission matrix by caller system role. A GlobalAdministrator may create or change only groups whose
      // role is GlobalAdministrator, TenantAdministrator or AccountManager, and may delete or list any group. A TenantAdministrator may do
      // any action on a group whose role is not GlobalAdministrator. An AccountManager may create or change only
      // AccountManager groups, and may delete or list groups whose role value is at least its own
      // by numeric RoleEnum value. Every other caller role is refused.
      switch ((RoleEnum) callerRole)
      {
        case RoleEnum.GlobalAdministrator:
          if (action == LogEventAction.EditAdGroup || action == LogEventAction.NewAdGroup)
          {
            if (new[] {RoleEnum.GlobalAdministrator, RoleEnum.TenantAdministrator, RoleEnum.AccountManager}.Contains((RoleEnum) adGroupRole))
            {
              return true;
            }
          }

          if (action == LogEventAction.RemoveAdGroup || action == LogEventAction.NoAction)
          {
            return true;
          }

          break;
        case RoleEnum.TenantAdministrator:
          if (adGroupRole != (int) RoleEnum.GlobalAdministrator)
          {
            return true;
          }

          break;
        case RoleEnum.AccountManager:
          if (action == LogEventAction.EditAdGroup || action == LogEventAction.NewAdGroup)
          {
            // An AccountManager cannot edit a group that used to hold a GlobalAdministrator or TenantAdministrator role, even
            // when moving it to AccountManager. On create the previous role is -1, so only the
            // target role counts.
            if (!new[] {RoleEnum.GlobalAdministrator, RoleEnum.TenantAdministrator}.Contains((RoleEnum) previousAdGroupRole) &&
                adGroupRole == (int) RoleEnum.AccountManager)
            {
              return true;
            }
          }

          if (action == LogEventAction.RemoveAdGroup || action == LogEventAction.NoAction)
          {
            if (adGroupRole >= callerRole)
            {
              return true;
            }
          }

          break;
        default:
          return false;
      }

      return false;
    }

    /// <summary>
    ///   This method will extract the post data from the DB and update the response model
    /// </summary>
    /// <param name="postResult">The database response post action</param>
    private void GetAdGroupPostDataFromDbAndUpdateResponseModel(DbOperationResult<ADGroupResponse> postResult)
    {
      // Only DbReturn.Added is refilled here. The update variant below keys on DbReturn.Updated
      // instead.
      if (postResult.ResultCode != DbReturn.Added)
        return;
      //Go to DB and get the users entities
      var getResult = _adGroupRepository.GetAdGroupById(postResult.Result.Id);
      if (getResult.ResultCode == DbReturn.Added)
      {
        postResult.Result.Id = getResult.Result.Id;
        postResult.Result.Name = getResult.Result.Name;
        postResult.Result.RoleId = getResult.Result.RoleId;
        postResult.Result.TenantId = getResult.Result.TenantId;
        postResult.Result.GroupConfiguration = getResult.Result.GroupConfiguration;
        return;
      }
      postResult.ResultCode = DbReturn.Error;
    }

    /// <summary>
    ///   This method will extract the put data from the DB and update the response model
    /// </summary>
    /// <param name="putResult">The database response put action</param>
    private void GetAdGroupPutDataFromDbAndUpdateResponseModel(DbOperationResult<ADGroupUpdateResponse> putResult)
    {
      // Update returns DbReturn.Updated rather than Added. Any other code leaves the result
      // untouched for HandleOperationResult.
      if (putResult.ResultCode != DbReturn.Updated)
        return;
      //Go to DB and get the users entities
      var getResult = _adGroupRepository.GetAdGroupById(putResult.Result.Id);
      if (getResult.ResultCode == DbReturn.Added)
      {
        putResult.Result.Id = getResult.Result.Id;
        putResult.Result.Name = getResult.Result.Name;
        putResult.Result.RoleId = getResult.Result.RoleId;
        putResult.Result.TenantId = getResult.Result.TenantId;
        putResult.Result.GroupConfiguration = getResult.Result.GroupConfiguration;
        return;
      }
      putResult.ResultCode = DbReturn.Error;
    }
    #endregion

    #region HandleOperationResult
    private async Task<IHttpActionResult> HandleOperationResult<T>(DbOperationResult<T> result, User callingUser = null,
      AdGroup adGroup = null, LogEventAction eventAction = LogEventAction.NoAction) where T : class
    {
      switch (result.ResultCode)
      {
        case DbReturn.Nothing:
          return NotFound();

        case DbReturn.Error:
          return InternalServerError();

        // Both success codes write the audit entry before responding. CreateAuditLog throws on a
        // null user or group, and on the default NoAction action, so every call that can succeed must
        // pass all three.
        case DbReturn.Added:
        case DbReturn.Updated:
          await CreateAuditLog(callingUser, adGroup, eventAction);
          // A delete answers 204 with no body. Create and update return the refreshed model.
          if (eventAction == LogEventAction.RemoveAdGroup)
            return StatusCode(HttpStatusCode.NoContent);
          return Ok(result.Result);

        // Any result code not handled above becomes a bare 400.
        default:
          return BadRequest();
      }
    }
    #endregion

    #region Inject Classes
    private readonly IAdGroupRepository _adGroupRepository;
    private readonly ICallerInfoHelper _callerInfoHelper;
    private readonly IEmaAuditLogger _emaAuditLogger;
    private readonly DateTime _execStartTime;
    private readonly IRolesRepository _rolesRepository;
    private readonly IUserManagerWrapper _userManagerWrapper;
    private readonly ITenantsRepository _tenantsRepository;
    private readonly IWebToolsWrapper _webToolsWrapper;
    private readonly IEndpointGroupRepository _endpointGroupRepository; 
    #endregion
  }
}
