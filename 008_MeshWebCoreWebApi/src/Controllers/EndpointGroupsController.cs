/*
 * Serves the REST endpoints for endpoint groups: list them, fetch one by hex ID, download its .msh
 * file, create one, change its description, delete one, and report the caller's rights on a group.
 * Each action resolves the caller through the caller-info helper and reads or writes through the
 * endpoint group repository. Per-group actions are gated on the rights bits from the endpoint
 * group manager. Create, update and delete write an audit entry once the repository call succeeds,
 * and create and update then re-read the group to return it.
 */
using MeshInterface;
using TaldaVel.MeshAgent;
using static MeshServersCommon.code.Globals;
using MeshServersCommon.code.AccessRight.Manager;
using MeshServersCommon.code.Logging;
using static MeshServersCommon.MeshDatabase;
using MeshWebCore.Identity;
using MeshWebCore.Identity.Models;
using MeshWebCore.WebApi.Filters;
using MeshWebCore.WebApi.Helpers;
using MeshWebCore.WebApi.Loggers;
using MeshWebCore.WebApi.Models;
using MeshWebCore.WebApi.Models.Repositories;
using MeshServersCommon.UserRoleSystem.Repositories;
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using System.Threading;
using System.Web.Http;
using System.Web.Http.Description;
using MeshServersCommon.code.AccessRight.Model;
using MeshUtils = TaldaVel.MeshAgent.MeshUtils;

namespace MeshWebCore.WebApi.Controllers
{
  /// <summary>
  /// Both prefixes map the same actions, so the v14 and latest URLs behave identically.
  /// </summary>
  [RouteMultiPrefix("api/v14/endpointGroups")]    // DIAG: 1.14
  [RouteMultiPrefix("api/latest/endpointGroups")]
  public class EndpointGroupsController : ApiController
  {
    private readonly IEndpointGroupRepository _endpointGroupRepository;
    private readonly ICallerInfoHelper        _callerInfoHelper;
    private readonly IEndpointGroupManager    _endpointGroupRights;
    private readonly IEmaAuditLogger          _emaAuditLogger;
    /// <summary>
    /// Set once in the constructor and used as ExecutionStartTimeUtc in every audit entry this
    /// instance writes, so the logged duration runs from controller construction to just before the
    /// audit call.
    /// </summary>
    private readonly DateTime                 execStartTime;

    /// <summary>
    /// All four collaborators arrive by constructor injection; none are checked for null here.
    /// </summary>
    public EndpointGroupsController(IEndpointGroupRepository endpointGroupRepository, ICallerInfoHelper callerInfoHelper,
                                    IEndpointGroupManager endpointGroupRights, IEmaAuditLogger emaAuditLogger)
    {
      _endpointGroupRepository = endpointGroupRepository;
      _callerInfoHelper        = callerInfoHelper;
      _endpointGroupRights     = endpointGroupRights;
      _emaAuditLogger          = emaAuditLogger;
      execStartTime            = DateTime.UtcNow;
    }

    /// <summary>
    /// Returns whatever summaries GetEndpointGroups yields for the current identity user; which
    /// groups that includes is decided by the repository, not here. The list starts empty, and any
    /// exception becomes a bare 500 after logging.
    /// </summary>
    [Route("")]
    [BuiltInRoleAuthorizationFilter(RolesRepository.RoleEnum.TenantAdministrator,      // DIAG: 1.14
                                    RolesRepository.RoleEnum.EndpointGroupsCreator,
                                    RolesRepository.RoleEnum.EndpointGroupsUser) ]
    [ScopeAuthorizationFilter(CC_ScopeEnum.TenantManager,
                              CC_ScopeEnum.EndpointManager) ]
    [HttpGet]
    [ResponseType(typeof(List<EndpointGroupSummary>))]
    public IHttpActionResult GetSummariesCollection()
    {
      var endpointGroups = new List<EndpointGroupSummary>();
      // Resolved before the try so the catch can log with the caller's ID and name.
      CallerUserInfo callerInfo = _callerInfoHelper.GetCallerUserInfo(RequestContext.Principal.Identity);

      try
      {
        MeshIdentityUser callerUser = IdentityWebTools.GetUser();
        endpointGroups = _endpointGroupRepository.GetEndpointGroups(callerUser);
      }
      catch (Exception ex)
      {
        // Logged under the caller's ID; the client gets a 500 with no details.
        WebApiLogger.GetNLogger(callerInfo.userId).Error(ex, "the user " + callerInfo.userName + " had Unexpected failure getting all the Amt Profiles from repository.");
        return InternalServerError();
      }

      return Ok(endpointGroups);
    }

    /// <summary>
    /// Checks run in this order: 400 for a missing ID, 404 when the repository has no such group,
    /// then 403 when the rights check fails, so a caller without rights can still learn whether an
    /// ID exists.
    /// </summary>
    [Route("{endpointGroupId?}")]
    [BuiltInRoleAuthorizationFilter(RolesRepository.RoleEnum.TenantAdministrator,      // DIAG: 1.14
                                    RolesRepository.RoleEnum.EndpointGroupsCreator,
                                    RolesRepository.RoleEnum.EndpointGroupsUser) ]
    [ScopeAuthorizationFilter(CC_ScopeEnum.TenantManager, 
                              CC_ScopeEnum.EndpointManager) ]
    [HttpGet]
    [ResponseType(typeof(EndpointGroup))]
    public async Task<IHttpActionResult> GetEndpointGroupById(string endpointGroupId = null)  // null=don't specify
    {
      if (string.IsNullOrEmpty(endpointGroupId)) { return BadRequest(ExtendedError.Create(ErrorCode.ENDPOINTGROUPID_PARAMETER_INVALID_400).ToString()); }

      // The byte form is used only for the rights lookup, while the repository reads by the hex
      // string. The conversion runs outside the try, so its exceptions do not go through the
      // logged 500 below.
      byte[] endpointGroupIdBytes = MeshUtils.HexToBytes(endpointGroupId);

      CallerUserInfo callerInfo = _callerInfoHelper.GetCallerUserInfo(RequestContext.Principal.Identity);

      EndpointGroup endpointGroup = null;
      try
      {
        endpointGroup = await _endpointGroupRepository.GetById(endpointGroupId);
        if (endpointGroup == null) return NotFound();

        // An AccessRights built from false is passed to HasAnyAccess together with the caller's
        // rights bits; a false result ends the request with 403 before the group is returned.
        AccessRights Accessrights = new AccessRights(false);
        int isHasRightBits = _endpointGroupRights.GetRightByUserIdAndEndpointGroupId(callerInfo.userId, endpointGroupIdBytes);
        if (!AccessRights.HasAnyAccess(Accessrights, isHasRightBits)) return StatusCode(HttpStatusCode.Forbidden);  // 403
      }
      catch (Exception ex)
      {
        WebApiLogger.GetNLogger(callerInfo.userId).Error(ex, "Unexpected error occurred getting endpoint group with ID " + endpointGroupId);
        return InternalServerError();
      }

      return Ok(endpointGroup);
    }

    /// <summary>
    /// Unlike the other per-group reads, the rights check runs before the existence check, so a
    /// caller without rights gets 403 even for an ID that does not exist. Only the EndpointManager
    /// scope is listed in the filter, and no try/catch wraps the body.
    /// </summary>
    [Route("{endpointGroupId?}/getMshFile")]
    [BuiltInRoleAuthorizationFilter(RolesRepository.RoleEnum.TenantAdministrator,     // DIAG: 1.14
                                    RolesRepository.RoleEnum.EndpointGroupsCreator,  
                                    RolesRepository.RoleEnum.EndpointGroupsUser) ]
    [ScopeAuthorizationFilter(CC_ScopeEnum.EndpointManager) ]
    [HttpGet]
    public async Task<IHttpActionResult> GetMshFile(string endpointGroupId = null)  // null=don't specify, endpointGroupId=hex string
    {
      if (string.IsNullOrEmpty(endpointGroupId)) { return BadRequest(ExtendedError.Create(ErrorCode.ENDPOINTGROUPID_PARAMETER_INVALID_400).ToString()); }

      // Convert endpoint group ID from a hex string to a byte[] array. 
      byte[] endpointGroupIdBytes = MeshUtils.HexToBytes(endpointGroupId);

      var callerInfo = _callerInfoHelper.GetCallerUserInfo(RequestContext.Principal.Identity);
      AccessRights Accessrights = new AccessRights(false);
      int isHasRightBits = _endpointGroupRights.GetRightByUserIdAndEndpointGroupId(callerInfo.userId, endpointGroupIdBytes);
      if (!AccessRights.HasAnyAccess(Accessrights, isHasRightBits)) return StatusCode(HttpStatusCode.Forbidden);  // 403

      // See if the endpoint group exists.
      if (!await _endpointGroupRepository.ExistsAsync(endpointGroupIdBytes)) return NotFound();

      // Get the .msh file.
      byte[] mshFileBytes = _endpointGroupRepository.GetMshFile(endpointGroupId);
      // A group that exists but yields no file bytes is logged as an error and still reported to
      // the client as 404.
      if (mshFileBytes == null)
      {
        WebApiLogger.GetNLogger(callerInfo.userId).Error("Unexpected error occurred getting .msh file for endpoint group with ID " + endpointGroupId);
        return NotFound();
      }

      // The raw bytes go out as an octet-stream attachment with the fixed name EmaAgent.msh, so
      // clients save the file rather than render it; ResponseMessage sends this message as built,
      // with no content negotiation.
      var responseMsg = new HttpResponseMessage(HttpStatusCode.OK);
      responseMsg.Content = new ByteArrayContent(mshFileBytes);
      responseMsg.Content.Headers.ContentDisposition = new System.Net.Http.Headers.ContentDispositionHeaderValue("attachment") { FileName = "EmaAgent.msh" };
      responseMsg.Content.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue("application/octet-stream");
      return ResponseMessage(responseMsg);   // 200 OK HttpResponseMessage
    }

    /// <summary>
    /// Creates a group in the caller's tenant. The steps are: validate, trim, require a name unique
    /// in the tenant (409 if not), create, audit, then re-read by the new hex ID so the response
    /// has the same shape as GetEndpointGroupById.
    /// </summary>
    [Route("")]
    [BuiltInRoleAuthorizationFilter(RolesRepository.RoleEnum.TenantAdministrator,         // DIAG: 1.14
                                    RolesRepository.RoleEnum.EndpointGroupsCreator)   ]
    [ScopeAuthorizationFilter(CC_ScopeEnum.TenantManager)]
    [HttpPost]
    [ResponseType(typeof(EndpointGroup))]
    public async Task<IHttpActionResult> Post(NewEndpointGroup newEndpointGroup)
    {
      // A null body and an invalid model give separate 400s: the first carries an extended error
      // code, the second the model-state errors.
      if (newEndpointGroup == null) { return BadRequest(ExtendedError.Create(ErrorCode.MODEL_CANNOT_BE_NULL_400).ToString()); }
      if (!ModelState.IsValid) { return BadRequest(ModelState); }

      // Trimming happens before the uniqueness check, so " Lab " and "Lab" are treated as the same
      // name.
      newEndpointGroup.Name        = newEndpointGroup.Name.Trim();
      newEndpointGroup.Description = newEndpointGroup.Description.Trim();

      var callerInfo = _callerInfoHelper.GetCallerUserInfo(RequestContext.Principal.Identity);

      try
      {
        // The tenant ID is read with .Value, so this path expects the caller to carry a tenant.
        if (!_endpointGroupRepository.IsNameUnique(newEndpointGroup.Name, callerInfo.tenantId.Value, null))
          return ResponseMessage(Request.CreateErrorResponse(HttpStatusCode.Conflict, ExtendedError.Create(ErrorCode.ENDPOINT_GROUP_NAME_CONFLICT_409).ToString()));

        // The returned block supplies PolicyIdHex and Name for the audit entry and the follow-up
        // read; a null result is logged and reported as a creation 500.
        var newPolicyInfoBlock = await _endpointGroupRepository.CreateEndpointGroup(newEndpointGroup, callerInfo.userId);
        if (newPolicyInfoBlock == null)
        {
          WebApiLogger.GetNLogger(callerInfo.userId).Error("Error recovering Endpoint Group");
          return ResponseMessage(Request.CreateErrorResponse(HttpStatusCode.InternalServerError, ExtendedError.Create(ErrorCode.ENDPOINT_GROUP_CREATION_500).ToString()));
        }

        var   execEndTime = DateTime.UtcNow;
        HttpCallerInfo httpCallerInfo = _emaAuditLogger.GetHttpCallerInfo(Request);
        // The audit write and the re-read sit inside the same try. An exception from either is
        // reported as a creation 500 even after CreateEndpointGroup has returned a group.
        await _emaAuditLogger.LogAuditAsync(new EmaAuditLogEntry
        {
          Source             = LogEventSource.WebApi,
          Action             = LogEventAction.NewMesh, 
          TenantId           = callerInfo.tenantId.Value,
          Uri                = httpCallerInfo.Uri,
          ResourceId         = newPolicyInfoBlock.PolicyIdHex, 
          ResourceName       = newPolicyInfoBlock.Name, 
          ResourceType       = LogResourceType.ENDPOINT_GROUP, 
          CallerId           = callerInfo.userId,
          CallerName         = callerInfo.userName,
          CallerIpAddress    = httpCallerInfo.CallerIPAddress,
          CallerUserAgent    = httpCallerInfo.CallerUserAgent,
          Event              = "Created Endpoint Group '" + newPolicyInfoBlock.Name + "'",
          ExecutionStartTimeUtc = execStartTime, 
          ExecutionEndTimeUtc   = execEndTime
        });

        EndpointGroup endpointGroup = await _endpointGroupRepository.GetById(newPolicyInfoBlock.PolicyIdHex);

        return Ok(endpointGroup);
      }
      catch (Exception ex)
      {
        WebApiLogger.GetNLogger(callerInfo.userId).Error(ex, "Error occurred while creating endpoint group.");
        return ResponseMessage(Request.CreateErrorResponse(HttpStatusCode.InternalServerError, ExtendedError.Create(ErrorCode.ENDPOINT_GROUP_CREATION_500).ToString()));
      }
    }
  
    /// <summary>
    /// Only the description can change. The body must carry the same EndpointGroupId as the route;
    /// then the stored group is loaded, rights are checked, and only its Description is overwritten
    /// before saving.
    /// </summary>
    [Route("{endpointGroupId?}")]
    [BuiltInRoleAuthorizationFilter(RolesRepository.RoleEnum.TenantAdministrator,           // DIAG: 1.14
                                    RolesRepository.RoleEnum.EndpointGroupsCreator)   ]
    [ScopeAuthorizationFilter(CC_ScopeEnum.TenantManager)]
    [HttpPut]
    [ResponseType(typeof(EndpointGroup))]
    public async Task<IHttpActionResult> Put([FromBody] EndpointGroupUpdate endpointgroup, string endpointGroupId = null)    // null means don't specify
    {
      // Check Null and valid model.
      if (string.IsNullOrEmpty(endpointGroupId)) { return BadRequest(ExtendedError.Create(ErrorCode.ENDPOINTGROUPID_PARAMETER_INVALID_400).ToString()); }
      if (endpointgroup == null) { return BadRequest(ExtendedError.Create(ErrorCode.MODEL_CANNOT_BE_NULL_400).ToString()); }
      if (!ModelState.IsValid) { return BadRequest(ModelState); }

      // The route-versus-body ID check that follows is an exact string match, so "0a1b" in the
      // route and "0A1B" in the body are rejected with 400 even though they name the same bytes.
      endpointgroup.Description = endpointgroup.Description.Trim();

      // Check EndpointGroupId parameter in uri vs model.
      if (endpointgroup.EndpointGroupId != endpointGroupId) { return BadRequest(ExtendedError.Create(ErrorCode.ENDPOINTGROUPID_PARAMETER_INVALID_400).ToString()); }

      byte[] endpointGroupIdBytes = MeshUtils.HexToBytes(endpointGroupId);

      var callerInfo = _callerInfoHelper.GetCallerUserInfo(RequestContext.Principal.Identity);

      try
      {
        // Check for Endpoint group existence
        var existingEndpointGroup = await _endpointGroupRepository.GetById(endpointGroupId);

        // Existence is checked before rights, so a missing group is 404 whatever access the caller
        // has.
        if (existingEndpointGroup == null) { return NotFound(); }

        AccessRights Accessrights = new AccessRights(false);
        int isHasRightBits = _endpointGroupRights.GetRightByUserIdAndEndpointGroupId(callerInfo.userId, endpointGroupIdBytes);
        if (!AccessRights.HasAnyAccess(Accessrights, isHasRightBits)) return StatusCode(HttpStatusCode.Forbidden);  // 403

        // Only allow description to change
        existingEndpointGroup.Description = endpointgroup.Description;

        // The whole loaded group is sent back with only Description replaced; a false result gives
        // a bare 500 without any log entry.
        var updated = await _endpointGroupRepository.UpdateEndpointGroup(existingEndpointGroup, callerInfo.userId);
        if (!updated)
        {
          return InternalServerError();
        }

        var execEndTime = DateTime.UtcNow;
        HttpCallerInfo httpCallerInfo = _emaAuditLogger.GetHttpCallerInfo(Request);
        // ResourceId comes from the body, which the earlier check requires to equal the route ID.
        await _emaAuditLogger.LogAuditAsync(new EmaAuditLogEntry
        {
          Source             = LogEventSource.WebApi,
          Action             = LogEventAction.MeshUpdate,
          TenantId           = callerInfo.tenantId.Value,
          Uri                = httpCallerInfo.Uri,
          ResourceId         = endpointgroup.EndpointGroupId,
          ResourceName       = existingEndpointGroup.Name,
          ResourceType       = LogResourceType.ENDPOINT_GROUP,
          CallerId           = callerInfo.userId,
          CallerName         = callerInfo.userName,
          CallerIpAddress    = httpCallerInfo.CallerIPAddress,
          CallerUserAgent    = httpCallerInfo.CallerUserAgent,
          Event              = "Updated Endpoint Group '" + existingEndpointGroup.Name  + "'",
          ExecutionStartTimeUtc = execStartTime,
          ExecutionEndTimeUtc   = execEndTime
        });

        // Return the updated endpoint group
        EndpointGroup endpointGroup = await _endpointGroupRepository.GetById(endpointGroupId);
        return Ok(endpointGroup);
      }
      catch (Exception ex)
      {
        WebApiLogger.GetNLogger(callerInfo.userId).Error(ex, "Unexpected occurred trying to update endpoint group " + endpointgroup.EndpointGroupId);
        // Unlike the other actions, this 500 passes the exception object into the response.
        return InternalServerError(ex);
      }
    }

    /// <summary>
    /// The existence and rights checks run outside the try, so only the repository delete and the
    /// audit write are covered by the logged 500. Success returns 204 with no body.
    /// </summary>
    [Route("{endpointGroupId?}")]
    [BuiltInRoleAuthorizationFilter(RolesRepository.RoleEnum.TenantAdministrator,            // DIAG: 1.14
                                    RolesRepository.RoleEnum.EndpointGroupsCreator)      ]
    [ScopeAuthorizationFilter(CC_ScopeEnum.TenantManager) ]
    [HttpDelete]
    [ResponseType(typeof(void))]
    public async Task<IHttpActionResult> Delete(string endpointGroupId = null)      // null means don't specify
    {
      if (string.IsNullOrEmpty(endpointGroupId)) { return BadRequest(ExtendedError.Create(ErrorCode.ENDPOINTGROUPID_PARAMETER_INVALID_400).ToString()); }

      byte[] endpointGroupIdBytes = MeshUtils.HexToBytes(endpointGroupId);

      var callerInfo = _callerInfoHelper.GetCallerUserInfo(RequestContext.Principal.Identity);

      // Check for Endpoint group existence
      EndpointGroup endpointGroup = await _endpointGroupRepository.GetById(endpointGroupId);
      // The loaded group is kept so its Name can still go into the audit entry after the row is
      // deleted.
      if (endpointGroup == null)
      {
        return NotFound();
      }

      AccessRights Accessrights = new AccessRights(false);
      int isHasRightBits = _endpointGroupRights.GetRightByUserIdAndEndpointGroupId(callerInfo.userId, endpointGroupIdBytes);
      if (!AccessRights.HasAnyAccess(Accessrights, isHasRightBits)) return StatusCode(HttpStatusCode.Forbidden);  // 403

      // Handle database call
      try
      {
        // The audit entry is written only when DeleteEndpointGroup returns true; false is logged
        // and returned as 500.
        if (await _endpointGroupRepository.DeleteEndpointGroup(endpointGroupId, callerInfo.userId))
        {
          var execEndTime = DateTime.UtcNow;
          HttpCallerInfo httpCallerInfo = _emaAuditLogger.GetHttpCallerInfo(Request);
          await _emaAuditLogger.LogAuditAsync(new EmaAuditLogEntry
          {
            Source             = LogEventSource.WebApi,
            Action             = LogEventAction.MeshDelete, 
            TenantId           = callerInfo.tenantId.Value,
            Uri                = httpCallerInfo.Uri,
            ResourceId         = endpointGroupId,
            ResourceName       = endpointGroup.Name,
            ResourceType       = LogResourceType.ENDPOINT_GROUP, 
            CallerId           = callerInfo.userId,
            CallerName         = callerInfo.userName,
            CallerIpAddress    = httpCallerInfo.CallerIPAddress,
            CallerUserAgent    = httpCallerInfo.CallerUserAgent,
            Event              = "Deleted Endpoint Group '" + endpointGroup.Name + "'",
            ExecutionStartTimeUtc = execStartTime,
            ExecutionEndTimeUtc   = execEndTime
          });
        }
        else
        {
          WebApiLogger.GetNLogger(callerInfo.userId).Error("Failed to delete endpoint group with Id " + endpointGroupId);
          return InternalServerError();
        }
      }
      catch (Exception ex)
      {
        WebApiLogger.GetNLogger(callerInfo.userId).Error(ex, "Unexpected occurred trying to delete endpoint group with Id " + endpointGroupId);
        return InternalServerError();
      }

      return StatusCode(HttpStatusCode.NoContent);
    }

    /// <summary>
    /// Reports the caller's own rights on a group as an AccessRights object, with CC_ScopeEnum.None
    /// given to the scope filter. Instead of HasAnyAccess it checks tenant membership and then only
    /// that the rights value is not negative, so a caller with zero rights still gets a 200
    /// carrying that result.
    /// </summary>
    [Route("{endpointGroupId?}/getUserAccessRights")]
    [HttpGet]
    [BuiltInRoleAuthorizationFilter(RolesRepository.RoleEnum.TenantAdministrator,         // DIAG: 1.14
                                    RolesRepository.RoleEnum.EndpointGroupsCreator, 
                                    RolesRepository.RoleEnum.EndpointGroupsUser) ]
    [ScopeAuthorizationFilter(CC_ScopeEnum.None)]
    [ResponseType(typeof(AccessRights))]
    public async Task<IHttpActionResult> GetMaxUserRightsByEndpointGroup(string endpointGroupId = null)  // null means not provided
    {
      if (string.IsNullOrEmpty(endpointGroupId)) { return BadRequest(ExtendedError.Create(ErrorCode.ENDPOINTGROUPID_PARAMETER_INVALID_400).ToString()); }

      byte[] endpointGroupIdBytes = MeshUtils.HexToBytes(endpointGroupId);

      var callerInfo = _callerInfoHelper.GetCallerUserInfo(RequestContext.Principal.Identity);

      try
      {
        var endpointGroup = await _endpointGroupRepository.GetById(endpointGroupId);
        // The tenant check that follows compares the caller's Guid in its default string form
        // (lowercase, hyphenated), so it matches only a TenantId stored in that same form.
        if (endpointGroup == null) return NotFound();

        // Allow only callers in the same tenant
        if (callerInfo.tenantId.Value.ToString() != endpointGroup?.TenantId)
        {
          return StatusCode(HttpStatusCode.Forbidden);  // 403
        }

        int rights = _endpointGroupRights.GetRightByUserIdAndEndpointGroupId(callerInfo.userId, endpointGroupIdBytes);
        if (rights < 0) { return StatusCode(HttpStatusCode.Forbidden); }  // -1 is any error; 403

        // ToObject turns the integer bit set into the AccessRights model that is returned to the
        // client.
        AccessRights maxrights = rights.ToObject();

        return Ok(maxrights);
      }
      catch (Exception ex)
      {
        WebApiLogger.GetNLogger(callerInfo.userId).Error(ex, "Unexpected error occurred getting endpoint group with ID " + endpointGroupId);
        return InternalServerError();
      }
    }
  }   // EndpointGroupsController
}     // namespace
