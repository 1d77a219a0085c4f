using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Web;
using System.Web.Http;
using System.Web.Http.Description;
using MeshServersCommon;
using MeshServersCommon.code;
using static MeshServersCommon.code.Globals;
using MeshServersCommon.code.Logging;
using MeshServersCommon.Manageability.AMT.Profiles.ConfigurationItems;
using static MeshServersCommon.MeshDatabase;
using MeshServersCommon.UserRoleSystem.Repositories;
using MeshWebCore.WebApi.Filters;
using MeshWebCore.WebApi.Helpers;
using MeshWebCore.WebApi.Loggers;
using MeshWebCore.WebApi.V13.Models;
using MeshWebCore.WebApi.V13.Models.Repositories;

namespace MeshWebCore.WebApi.V13.Controllers
{
  /// <summary>
  ///   Operations related to WiFi Setups
  /// </summary>
  [RouteMultiPrefix("api/v13/wifiSetups")]
  public class WifiSetupsV13Controller : ApiController
  {
    // default page size for paging
    private const int defaultPageSize = 20;

    // default off set for paging
    private const int defaultOffSet = 0;

    // max page size
    private const int maxPageSize = 100;
    private readonly ICallerInfoHelper _callerInfoHelper;
    private readonly IWifiSetupRepository _wifiRepositoryRepository;
    private readonly IEmaAuditLogger _emaAuditLogger;
    private readonly DateTime execStartTime;

    /// <summary>
    ///   Creates an instance of WifiSetupsV13Controller class with the passed repository and caller info.
    /// </summary>
    /// <param name="wifiSetupRepository"></param>
    /// <param name="callerInfoHelper"></param>
    public WifiSetupsV13Controller(IWifiSetupRepository wifiSetupRepository, ICallerInfoHelper callerInfoHelper, IEmaAuditLogger emaAuditLogger)
    {
      _wifiRepositoryRepository = wifiSetupRepository;
      _callerInfoHelper = callerInfoHelper;
      _emaAuditLogger = emaAuditLogger;
      // Web API creates a controller per request, so this time marks when the request started and
      // serves as the audit start time.
      this.execStartTime = DateTime.UtcNow;
    }

    /// <summary>
    ///   Add a new WiFiSetup to the tenant that owns the identity.
    /// </summary>
    /// <param name="postedWifiSetup">A new WiFiSetup profile</param>
    /// <response code="404">If the specified tenant or its default group cannot be found.</response>
    /// <response code="400">
    ///   Posted JSON is missing or invalid. The posted JSON can contain any of these fields with the prescribed
    ///   constraints: Eg. For example, Key Management Protocol cannot be set to “WPA2 Enterprise” or “WPA Enterprise”
    ///   without supplying an IEEE 802.1x Setup ID.
    /// </response>
    [Route("")]
    [HttpPost]
    [ResponseType(typeof(WifiSetup))]
    [BuiltInRoleAuthorizationFilter(RolesRepository.RoleEnum.TenantAdministrator)]
    [ScopeAuthorizationFilter(CC_ScopeEnum.TenantManager)]
    public IHttpActionResult Post(WifiSetupNew postedWifiSetup)
    {
      if (postedWifiSetup == null)
        return BadRequest(ExtendedError.Create(ErrorCode.MODEL_CANNOT_BE_NULL_400).ToString());

      if (!ModelState.IsValid)
      {
        //Return the first models errors
        return BadRequest(ModelState);
      }

      //Remove whitespaces
      postedWifiSetup.SetupName = postedWifiSetup.SetupName.Trim();

      var userInfo = _callerInfoHelper.GetCallerUserInfo(RequestContext.Principal.Identity);
      // Mapping happens after the trim, so the duplicate check and the stored row both use the
      // trimmed name. For example, " Home " and "Home" collide.
      var wifiSetup = GetMappedWifiSetupNew(postedWifiSetup, userInfo);

      try
      {
        // A successful lookup means the name is already taken in this tenant, which gives 409.
        var getresult = _wifiRepositoryRepository.GetWiFiSetup(userInfo.tenantId.Value, wifiSetup.SetupName);
        if (getresult.Success)
        {
          return ResponseMessage(Request.CreateErrorResponse(HttpStatusCode.Conflict,
            ExtendedError.Create(ErrorCode.WIFISETUP_NAME_CONFLICT_409).ToString()));
        }

        //Clear Pwh or Key based on selected Key Management Protocol.
        if (wifiSetup.KeyManagementProtocol == WiFiSetup.AuthenticationMethod.WPA2PSK ||
            wifiSetup.KeyManagementProtocol == WiFiSetup.AuthenticationMethod.WPAPSK)
        {
          // Personal protocols use only the passphrase, so any 802.1x key sent along is dropped
          // before storing.
          wifiSetup._802_1_SetupLookupKey = null;
        }
        else if (wifiSetup.KeyManagementProtocol == WiFiSetup.AuthenticationMethod.WPA2IEEE802_1 ||
                 wifiSetup.KeyManagementProtocol == WiFiSetup.AuthenticationMethod.WPAIEEE802_1)
        {
          // Enterprise protocols use only the 802.1x setup, so any passphrase sent along is
          // dropped before storing.
          wifiSetup.Passphrase = null;
        }

        // Post passes no setup id and Put passes the route id. That id is the only difference
        // between the two writes.
        var insertresult = _wifiRepositoryRepository.AddUpdateWiFiSetup(wifiSetup, userInfo.tenantId.Value, null, userInfo.userId);

        if (!insertresult.Success)
        {
          return BadRequest();
        }

        // The write result holds the setup id, which the audit entry and the reply need.
        wifiSetup.SetupId = (int)insertresult.Result;

        HttpCallerInfo callerInfo = _emaAuditLogger.GetHttpCallerInfo(this.Request);
        EmaAuditLogEntry entry = new EmaAuditLogEntry
        {
          Source = LogEventSource.WebApi,
          Action = LogEventAction.NewWiFiSetup,
          TenantId = userInfo.tenantId,
          Uri = callerInfo.Uri,
          ResourceId = wifiSetup.SetupId.ToString(),
          ResourceType = LogResourceType.WIFISETUP,
          ResourceName = postedWifiSetup.SetupName,
          CallerId = userInfo.userId,
          CallerName = userInfo.userName,
          CallerIpAddress = callerInfo.CallerIPAddress,
          CallerUserAgent = callerInfo.CallerUserAgent,
          Event = $"Created WiFi Setup '{postedWifiSetup.SetupName}'",
          ExecutionStartTimeUtc = this.execStartTime,
          ExecutionEndTimeUtc = DateTime.UtcNow
        };
        // An audit entry is written only after the repository reports success. A failed write is
        // never logged as a change.
        _emaAuditLogger.LogAudit(entry);

        // The reply is built from the object just written, not re-read from the store, and the
        // passphrase is masked by the mapper.
        var apiResultModel = GetMappedWifiSetupFromDBObjectToModel(wifiSetup);
        return Ok(apiResultModel);
      }
      catch (Exception ex)
      {
        // The cast assumes the caller always has a user id. A null id would throw inside this
        // catch.
        WebApiLogger.GetNLogger((Guid)userInfo.userId).Error(ex.Message);
        return InternalServerError();
      }
    }
    /// <summary>
    ///   Get All WiFi Setups
    /// </summary>
    /// <response code="500">Database connection error or internal server error</response>
    [Route("")]
    [HttpGet]
    [ResponseType(typeof(List<WifiSetup>))]
    [BuiltInRoleAuthorizationFilter(RolesRepository.RoleEnum.GlobalAdministrator, RolesRepository.RoleEnum.TenantAdministrator, RolesRepository.RoleEnum.EndpointGroupsCreator, RolesRepository.RoleEnum.EndpointGroupsUser)]
    [ScopeAuthorizationFilter(CC_ScopeEnum.TenantManager, CC_ScopeEnum.EndpointManager)]
    public IHttpActionResult GetCollection()
    {
      List<WifiSetup> apiResultModel = null;
      var userInfo = _callerInfoHelper.GetCallerUserInfo(RequestContext.Principal.Identity);
      try
      {
        var getresult = _wifiRepositoryRepository.GetAll(userInfo.tenantId.Value);
        // Only failures whose message contains "Unexpected exception" become 500. Any other
        // failure falls through, and its Result is returned as is.
        if (!getresult.Success && getresult.Message.Contains("Unexpected exception"))
        {
          //Doesn't handle the special not found empty list result case
          WebApiLogger.GetNLogger((Guid)userInfo.userId).Error($"Error occured while getting the wifi setups:{getresult.Message}");
          return InternalServerError();
        }
        apiResultModel = (List<WifiSetup>)getresult.Result;
      }
      catch (Exception ex)
      {
        WebApiLogger.GetNLogger((Guid)userInfo.userId).Error(ex, "Unexpected failure getting all the wifi setups from repository.");
        return InternalServerError();
      }

      return Ok(apiResultModel);
    }

    /// <summary>
    ///   Get WiFi Setup
    /// </summary>
    /// <param name="wifiSetupId"></param>
    /// <response code="200">returned WiFiSetup</response>
    /// <response code="404">WiFiSetup with given id is unassociated to tenant of user or is not found</response>
    /// <response code="400">Invalid wifiSetupId given</response>
    /// <response code="500">Database connection error or internal server error</response>
    [Route("{wifiSetupId?}")]
    [HttpGet]
    [ResponseType(typeof(WifiSetup))]
    [BuiltInRoleAuthorizationFilter(RolesRepository.RoleEnum.GlobalAdministrator, RolesRepository.RoleEnum.TenantAdministrator, RolesRepository.RoleEnum.EndpointGroupsCreator, RolesRepository.RoleEnum.EndpointGroupsUser)]
    [ScopeAuthorizationFilter(CC_ScopeEnum.TenantManager, CC_ScopeEnum.EndpointManager)]
    public IHttpActionResult GetById(int wifiSetupId)
    {
      // Ids start at 1. Zero or negative values are rejected before any repository call.
      if (wifiSetupId <= 0)
        return BadRequest(ExtendedError.Create(ErrorCode.WIFISETUP_ID_INVALID).ToString());

      var userInfo = _callerInfoHelper.GetCallerUserInfo(RequestContext.Principal.Identity);
      try
      {
        // The lookup is scoped to the caller's tenant, so another tenant's id looks the same as a
        // missing one.
        var getresult = _wifiRepositoryRepository.GetById(wifiSetupId, userInfo.tenantId.Value);
        // Only failures whose message contains "Unexpected exception" are server errors. Every
        // other failure below is reported as not found.
        if (!getresult.Success && getresult.Message.Contains("Unexpected exception"))
        {
          //Doesn't handle the special not found empty list result case
          WebApiLogger.GetNLogger((Guid)userInfo.userId).Error($"Error occured while getting the wifi setup By Id:{wifiSetupId}:{getresult.Message}");
          return InternalServerError();
        }

        if (!getresult.Success)
        {
          //Doesn't handle the special not found empty list result case
          return NotFound();
        }

        var apiResultModel = GetMappedWifiSetupFromDBObjectToModel((WiFiSetup)getresult.Result);

        return Ok(apiResultModel);
      }
      catch (Exception ex)
      {
        WebApiLogger.GetNLogger((Guid)userInfo.userId).Error($"Error GetById Wifi Setup: {ex.Message}");
        return InternalServerError();
      }
    }

    /// <summary>
    ///   Replace an existing WiFi Setup.
    /// </summary>
    /// <param name="wifiSetupId">The wifiSetupId of the WiFi Setup you want to replace.</param>
    /// <param name="putWifiSetup">Updated WiFi Setup.</param>
    /// <response code="400">
    ///   Posted JSON is missing or invalid. The posted JSON can contain any of these fields with the prescribed
    ///   constraints: Eg. For example, Key Management Protocol cannot be set to “WPA2 Enterprise” or “WPA Enterprise”
    ///   without supplying an IEEE 802.1x Setup ID.
    /// </response>
    /// <response code="404">If the WiFi Setup with the specified wifiSetupId is not found.</response>
    [Route("{wifiSetupId?}")]
    [HttpPut]
    [ResponseType(typeof(WifiSetup))]
    [BuiltInRoleAuthorizationFilter(RolesRepository.RoleEnum.TenantAdministrator)]
    [ScopeAuthorizationFilter(CC_ScopeEnum.TenantManager)]
    public IHttpActionResult Put(int wifiSetupId, [FromBody] WifiSetup putWifiSetup)
    {
      if (wifiSetupId <= 0)
        return BadRequest(ExtendedError.Create(ErrorCode.WIFISETUP_ID_INVALID).ToString());

      if (putWifiSetup == null)
        return BadRequest(ExtendedError.Create(ErrorCode.MODEL_CANNOT_BE_NULL_400).ToString());

      // This starts as true and is reset only after protocol-specific clearing, so cleared
      // passphrases count as not sent.
      var passphraseIsGiven = true;
      if ((putWifiSetup.KeyManagementProtocol == WiFiSetup.AuthenticationMethod.WPA2PSK ||
          putWifiSetup.KeyManagementProtocol == WiFiSetup.AuthenticationMethod.WPAPSK))
      {
        // Same clearing rule as Post: personal protocols drop the 802.1x key.
        putWifiSetup._802_1_SetupLookupKey = null;
      }
      else if (putWifiSetup.KeyManagementProtocol == WiFiSetup.AuthenticationMethod.WPA2IEEE802_1 ||
              putWifiSetup.KeyManagementProtocol == WiFiSetup.AuthenticationMethod.WPAIEEE802_1)
      {
        // Same clearing rule as Post: enterprise protocols drop the passphrase.
        putWifiSetup.Passphrase = null;
      }

      // A null or whitespace passphrase counts as not sent. Enterprise protocols always land here,
      // because the passphrase was just cleared above.
      if (String.IsNullOrWhiteSpace(putWifiSetup.Passphrase))
      {
        passphraseIsGiven = false;
      }

      if (putWifiSetup == null || !ModelState.IsValid)
      {
        //Return the first models errors
        if (!passphraseIsGiven)
        {
          foreach (System.Web.Http.ModelBinding.ModelState modelState in ModelState.Values)
          {
            // Only a single "Passphrase cannot be empty" error on a field is tolerated, and only
            // when no passphrase was sent. Any other error, or more than one error on a field,
            // rejects the request. This depends on the exact message text from the model
            // validation.
            if (modelState.Errors.Count > 1 || (modelState.Errors.Count == 1 && modelState.Errors[0].ErrorMessage != "Passphrase cannot be empty"))
            {
              return BadRequest(ModelState);
            }
          }

        }
        else
        {
          return BadRequest(ModelState);
        }
      }

      // The id in the body must equal the id in the route. A mismatch is answered as not found
      // rather than as a bad request.
      if (putWifiSetup.WifiSetupId != wifiSetupId)
        return NotFound();

      //Remove whitespaces
      putWifiSetup.SetupName = putWifiSetup.SetupName.Trim();

      var userInfo = _callerInfoHelper.GetCallerUserInfo(RequestContext.Principal.Identity);
      var wifiSetup = GetMappedWifiSetup(putWifiSetup, userInfo);

      try
      {
        //If a profile with the same name already exists, return a conflict
        var getresult = _wifiRepositoryRepository.GetWiFiSetup(userInfo.tenantId.Value, wifiSetup.SetupName);
        if (getresult.Success)
        {
          // A name match is a conflict only when another setup holds the name. A setup that keeps
          // its own name passes.
          if (((WiFiSetup)getresult.Result).SetupId != wifiSetup.SetupId)
          {
            return ResponseMessage(Request.CreateErrorResponse(HttpStatusCode.Conflict,
              ExtendedError.Create(ErrorCode.WIFISETUP_NAME_CONFLICT_409).ToString()));
          }
        }

        // The stored setup is read after the name check. It supplies the passphrase fallback and
        // the old protocol, and it yields 404 when the id belongs to another tenant.
        var getOneResult = _wifiRepositoryRepository.GetById(wifiSetupId, userInfo.tenantId.Value);
        if (!getOneResult.Success && getOneResult.Message.Contains("Unexpected exception"))
        {
          //Doesn't handle the special not found empty list result case
          WebApiLogger.GetNLogger((Guid)userInfo.userId).Error($"Error occured while getting the wifi setup By Id{wifiSetupId}:{getOneResult.Message}");
          return InternalServerError();
        }

        if (!getOneResult.Success)
        {
          //Doesn't handle the special not found empty list result case
          return NotFound();
        }

        WiFiSetup getWifiSetup = (WiFiSetup)getOneResult.Result;

        // Enterprise setups are stored without a passphrase, so there is none to fall back on. A
        // switch from enterprise to personal must bring a passphrase that passes
        // CheckPassphraseValid; any non-empty message from it is returned as a 400.
        if (getWifiSetup.KeyManagementProtocol == WiFiSetup.AuthenticationMethod.WPA2IEEE802_1 ||
          getWifiSetup.KeyManagementProtocol == WiFiSetup.AuthenticationMethod.WPAIEEE802_1)
        {

          if (wifiSetup.KeyManagementProtocol == WiFiSetup.AuthenticationMethod.WPA2PSK ||
              wifiSetup.KeyManagementProtocol == WiFiSetup.AuthenticationMethod.WPAPSK)
          {
            string exceptionMessage = wifiSetup.CheckPassphraseValid();
            if (exceptionMessage != string.Empty)
            {
              return BadRequest(exceptionMessage);
            }
          }
        }

        if (wifiSetup.KeyManagementProtocol == WiFiSetup.AuthenticationMethod.WPA2PSK ||
              wifiSetup.KeyManagementProtocol == WiFiSetup.AuthenticationMethod.WPAPSK)
        {
          if(!passphraseIsGiven)
          {
            // A personal-protocol update without a passphrase keeps the one already stored, so
            // clients can change other fields without resending the secret.
            wifiSetup.Passphrase = getWifiSetup.Passphrase;
          }          
        }



        // The route id selects the row to update. The mapped SetupId equals it because of the
        // check above.
        var updateresult = _wifiRepositoryRepository.AddUpdateWiFiSetup(wifiSetup, userInfo.tenantId.Value, wifiSetupId, userInfo.userId);

        if (!updateresult.Success)
        {
          return BadRequest();
        }

        // The write result replaces the id, so the audit entry and the reply use the id the store
        // reports.
        wifiSetup.SetupId = (int)updateresult.Result;

        HttpCallerInfo callerInfo = _emaAuditLogger.GetHttpCallerInfo(this.Request);
        EmaAuditLogEntry entry = new EmaAuditLogEntry
        {
          Source = LogEventSource.WebApi,
          Action = LogEventAction.EditWiFiSetup,
          TenantId = userInfo.tenantId,
          Uri = callerInfo.Uri,
          ResourceId = wifiSetup.SetupId.ToString(),
          ResourceType = LogResourceType.WIFISETUP,
          ResourceName = putWifiSetup.SetupName,
          CallerId = userInfo.userId,
          CallerName = userInfo.userName,
          CallerIpAddress = callerInfo.CallerIPAddress,
          CallerUserAgent = callerInfo.CallerUserAgent,
          Event = $"Modified WiFi Setup '{putWifiSetup.SetupName}'",
          ExecutionStartTimeUtc = this.execStartTime,
          ExecutionEndTimeUtc = DateTime.UtcNow
        };
        _emaAuditLogger.LogAudit(entry);

        var apiResultModel = GetMappedWifiSetupFromDBObjectToModel(wifiSetup);
        return Ok(apiResultModel);
      }
      catch (Exception ex)
      {
        WebApiLogger.GetNLogger((Guid)userInfo.userId).Error(ex.Message);
        return InternalServerError();
      }
    }

    /// <summary>
    ///   Delete an existing WiFi Setup
    /// </summary>
    /// <param name="wifiSetupId">The specific WiFi Setup ID</param>
    /// <response code="404">The specified wifiSetupId does not exist.</response>
    [Route("{wifiSetupId?}")]
    [HttpDelete]
    [ResponseType(typeof(void))]
    [BuiltInRoleAuthorizationFilter(RolesRepository.RoleEnum.TenantAdministrator)]
    [ScopeAuthorizationFilter(CC_ScopeEnum.TenantManager)]
    public IHttpActionResult Delete(int wifiSetupId)
    {
      if (wifiSetupId <= 0)
        return BadRequest(ExtendedError.Create(ErrorCode.WIFISETUP_ID_INVALID).ToString());

      var userInfo = _callerInfoHelper.GetCallerUserInfo(RequestContext.Principal.Identity);
      // The tenant-scoped read both proves ownership and keeps the data the audit entry needs
      // after the delete.
      var getOneResult = _wifiRepositoryRepository.GetById(wifiSetupId, userInfo.tenantId.Value);
      if (!getOneResult.Success && getOneResult.Message.Contains("Unexpected exception"))
      {
        //Doesn't handle the special not found empty list result case
        WebApiLogger.GetNLogger((Guid)userInfo.userId).Error($"Error occured while getting the wifi setup By Id:{wifiSetupId}:{getOneResult.Message}");
        return InternalServerError();
      }

      if (!getOneResult.Success)
      {
        //Doesn't handle the special not found empty list result case
        return NotFound();
      }

      // Check that the WiFi Setup is not linked to any AMTProfile 
      var linkedResult = _wifiRepositoryRepository.CheckWifiSetupLinkedToAMTProfile(wifiSetupId, userInfo.tenantId.Value);
      // A setup still referenced by an AMT profile is refused with 409 and left in place.
      if (!linkedResult.Success && linkedResult.Message.Contains("Unexpected exception"))
      {
        WebApiLogger.GetNLogger((Guid)userInfo.userId).Error($"Error occured while check if wifiSetupId {wifiSetupId} is linked to AMT Profile: {linkedResult.Message}");
        return InternalServerError();
      }
      else if ((bool)linkedResult.Result)
      {
          WebApiLogger.GetNLogger((Guid)userInfo.userId).Error($"Error occured while trying to delete wifiSetupId {wifiSetupId} because is linked to existing AMT Profile");
          return ResponseMessage(Request.CreateErrorResponse(HttpStatusCode.Conflict,
            ExtendedError.Create(ErrorCode.WIFISETUP_STILL_LINKED_TO_AMTPROFILE_CONFLICT_409).ToString()));
      }

      // The delete is keyed by id alone. Tenant ownership is proven only by the tenant-scoped
      // GetById above, so that lookup must stay before this call.
      var deleteresult = _wifiRepositoryRepository.DeleteWiFiSetup(wifiSetupId);
      if (!deleteresult.Success)
      {
        WebApiLogger.GetNLogger((Guid)userInfo.userId).Error($"Error occured while deleting the wifi setup By Id{wifiSetupId}:{deleteresult.Message}");
        return InternalServerError();
      }

      // The name and id for the audit entry come from the read made before the delete, since the
      // row no longer exists here.
      var deletedWifiSetup = (WiFiSetup)getOneResult.Result;

      HttpCallerInfo callerInfo = _emaAuditLogger.GetHttpCallerInfo(this.Request);
      EmaAuditLogEntry entry = new EmaAuditLogEntry
      {
        Source = LogEventSource.WebApi,
        Action = LogEventAction.DeleteWiFiSetup,
        TenantId = userInfo.tenantId,
        Uri = callerInfo.Uri,
        ResourceId = deletedWifiSetup.SetupId.ToString(),
        ResourceType = LogResourceType.WIFISETUP,
        ResourceName = deletedWifiSetup.SetupName,
        CallerId = userInfo.userId,
        CallerName = userInfo.userName,
        CallerIpAddress = callerInfo.CallerIPAddress,
        CallerUserAgent = callerInfo.CallerUserAgent,
        Event = $"Deleted WiFi Setup '{deletedWifiSetup.SetupName}'",
        ExecutionStartTimeUtc = this.execStartTime,
        ExecutionEndTimeUtc = DateTime.UtcNow
      };
      _emaAuditLogger.LogAudit(entry);

      return StatusCode(HttpStatusCode.NoContent);
    }

    /// <summary>
    ///   Get the <see cref="WiFiSetup"> for PUT operations.
    /// </summary>
    /// <param name="postedwifiSetup"></param>
    /// <param name="userInfo"></param>
    /// <returns></returns>
    private static WiFiSetup GetMappedWifiSetup(WifiSetup postedwifiSetup, CallerUserInfo userInfo)
    {
      // SetupId is taken from the body, which has already been checked to match the route id.
      return new WiFiSetup
      {
        SetupId = postedwifiSetup.WifiSetupId,
        TenantId = userInfo.tenantId.Value,
        SetupName = postedwifiSetup.SetupName,
        Priority = postedwifiSetup.Priority,
        SSID = postedwifiSetup.SSID,
        EncryptionAlgorithm = postedwifiSetup.EncryptionAlgorithm,
        KeyManagementProtocol = postedwifiSetup.KeyManagementProtocol,
        Passphrase = postedwifiSetup.Passphrase,
        _802_1_SetupLookupKey = postedwifiSetup._802_1_SetupLookupKey
      };
    }

    /// <summary>
    ///   Get the <see cref="WiFiSetup"> for POST operations.
    /// </summary>
    /// <param name="postedwifiSetup"></param>
    /// <param name="userInfo"></param>
    /// <returns></returns>
    private static WiFiSetup GetMappedWifiSetupNew(WifiSetupNew postedwifiSetup, CallerUserInfo userInfo)
    {
      // New setups start with id 0. The real id is assigned from the insert result.
      return new WiFiSetup
      {
        SetupId = 0,
        TenantId = userInfo.tenantId.Value,
        SetupName = postedwifiSetup.SetupName,
        SSID = postedwifiSetup.SSID,
        Priority = postedwifiSetup.Priority,
        EncryptionAlgorithm = postedwifiSetup.EncryptionAlgorithm,
        KeyManagementProtocol = postedwifiSetup.KeyManagementProtocol,
        Passphrase = postedwifiSetup.Passphrase,
        _802_1_SetupLookupKey = postedwifiSetup._802_1_SetupLookupKey
      };
    }

    /// <summary>
    /// Maps WiFiSetup DBObject to WiFiSetup API Model.
    /// </summary>
    /// <param name="dbObject"></param>
    /// <returns></returns>
    private static WifiSetup GetMappedWifiSetupFromDBObjectToModel(WiFiSetup dbObject)
    {
      // Replies never carry the stored passphrase. A stored passphrase comes back as an empty
      // string and a missing one as null, so a client can tell whether one is set without seeing
      // it.
      return new WifiSetup
      {
        WifiSetupId = dbObject.SetupId,
        SetupName = dbObject.SetupName,
        Priority = dbObject.Priority,
        TenantId = dbObject.TenantId.ToString(),
        SSID = dbObject.SSID,
        EncryptionAlgorithm = dbObject.EncryptionAlgorithm,
        KeyManagementProtocol = dbObject.KeyManagementProtocol,
        Passphrase = dbObject.Passphrase == null ? null : "",
        _802_1_SetupLookupKey = dbObject._802_1_SetupLookupKey == null ? null : (int?)dbObject._802_1_SetupLookupKey

      };
    }

  }
}
