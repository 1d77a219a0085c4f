/*
 * Serves tenant-scoped REST endpoints that list, read, create, update and delete AMT profiles,
 * answering under both a versioned and a "latest" route prefix. Each action resolves the caller
 * from the request principal, validates the posted model, and uses private mappers to convert
 * between the API models and the storage AMTProfile type before calling the profile repository.
 * Repository failures whose message contains "Unexpected exception" become 500 responses, while
 * other failures become 404, 409 or 400 depending on the action. Create and update also confirm
 * that the referenced Wi-Fi setups exist and that every 802.1x setup involved shares one
 * organization unit. The constructor records a start time that every audit entry written by
 * create, update and delete reuses.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Web.Http;
using System.Web.Http.Description;
using MeshInterface;
using static MeshServersCommon.code.Globals;
using MeshServersCommon.code.Logging;
using MeshServersCommon.code.Manageability.AMT.Profiles.ConfigurationItems;
using MeshServersCommon.code.Manageability.AMT.Repositories;
using MeshServersCommon.Manageability.AMT.Profiles;
using static MeshServersCommon.MeshDatabase;
using MeshServersCommon.UserRoleSystem.Repositories;
using MeshWebCore.Common;
using MeshWebCore.WebApi.Filters;
using MeshWebCore.WebApi.Helpers;
using MeshWebCore.WebApi.Loggers;
using MeshWebCore.WebApi.Models;
using MeshWebCore.WebApi.Models.Repositories;
using AmtProfile = MeshWebCore.WebApi.Models.AmtProfile;
using Power = MeshWebCore.WebApi.Models.Power;
using Proxy = MeshWebCore.WebApi.Models.Proxy;
using WiFiConnection = MeshWebCore.WebApi.V12.Models.WiFiConnection;
using WiFiConnectionServers = MeshServersCommon.Manageability.AMT.Profiles.ConfigurationItems.WiFiConnection;
using AdvancedBootOptions = MeshServersCommon.Manageability.AMT.Profiles.ConfigurationItems.AdvancedBootOptions;
using IPSettings = MeshWebCore.WebApi.V12.Models.IPSettings;
using FQDNSettings = MeshWebCore.WebApi.V12.Models.FQDNSettings;
using Wired802_1X = MeshWebCore.WebApi.V12.Models.Wired802_1X;

namespace MeshWebCore.WebApi.Controllers;

/// <summary>
/// Each route prefix attribute binds the same actions to its own base path, so both prefixes reach
/// identical behavior.
/// </summary>
[RouteMultiPrefix("api/v14/amtProfiles")]
[RouteMultiPrefix("api/latest/amtProfiles")]
public class AmtProfilesController: ApiController
{
    /// <summary>
    /// Length passed to the string generator when a profile needs a new environment detection
    /// suffix, which happens when both the CIRA tunnel and always-use-CIRA are on.
    /// </summary>
    public const uint EnvironmentSuffixLength = 16;
    /// <summary>
    /// Used by both request mappers as the idle timeout whenever the request leaves
    /// PowerStateIdleTimeoutInMinutes null.
    /// </summary>
    private const int MaximumPowerStateIdleTimeoutInMinutes = 65535;
    
    /// <summary>
    /// Profile storage: lookups by tenant and id or name, insert/update, delete, and the
    /// endpoint-group links checked before deletion.
    /// </summary>
    readonly IAMTProfileRepository _amtProfileRepository;
    /// <summary>
    /// Wi-Fi setup storage, used to confirm that the listed setup ids exist and to load each setup
    /// for the organization unit check.
    /// </summary>
    readonly IWifiSetupRepository _wifiSetupRepository;

    /// <summary>
    /// Turns the request principal into the caller's user id, name and optional tenant id, which
    /// every action reads.
    /// </summary>
    readonly ICallerInfoHelper _callerInfoHelper;
    /// <summary>
    /// Writes audit entries after successful writes and extracts the caller's URI, IP address and
    /// user agent from the request.
    /// </summary>
    readonly IEmaAuditLogger _emaAuditLogger;
    /// <summary>
    /// Captured once per controller instance and written as ExecutionStartTimeUtc, so the recorded
    /// span starts at construction rather than at the repository call.
    /// </summary>
    readonly DateTime _execStartTime;
    /// <summary>
    /// Supplies the random lower-case suffix for CIRA environment detection.
    /// </summary>
    private readonly IStringGenerator _stringGenerator;
    /// <summary>
    /// Loads 802.1x setups by id and tenant so their organization units can be compared.
    /// </summary>
    private readonly I802_1Repository _ieee802_1Repository;

    /// <summary>
    /// All collaborators arrive through the constructor, and each one is stored unchanged in its
    /// read-only field.
    /// </summary>
    public AmtProfilesController(IAMTProfileRepository amtProfilesRepository, IWifiSetupRepository wifiSetupRepository, ICallerInfoHelper callerInfoHelper, IEmaAuditLogger emaAuditLogger, IStringGenerator stringGenerator, I802_1Repository ieee8021Repository)
    {
        _amtProfileRepository = amtProfilesRepository;
        _wifiSetupRepository = wifiSetupRepository;
        _callerInfoHelper = callerInfoHelper;
        _emaAuditLogger = emaAuditLogger;
        // UTC is used here and for the end time in the audit entries, so the two timestamps are
        // directly comparable.
        _execStartTime = DateTime.UtcNow;
        _stringGenerator = stringGenerator;
        _ieee802_1Repository = ieee8021Repository;
    }

    /// <summary>
    /// Returns summaries of all profiles of the caller's tenant, with no paging or filtering.
    /// </summary>
    [Route("")]
    [HttpGet]
    [BuiltInRoleAuthorizationFilter(RolesRepository.RoleEnum.GlobalAdministrator, RolesRepository.RoleEnum.TenantAdministrator, RolesRepository.RoleEnum.EndpointGroupsCreator)]
    [ScopeAuthorizationFilter(CC_ScopeEnum.TenantManager, CC_ScopeEnum.EndpointManager)]
    [ResponseType(typeof(List<MeshWebCore.WebApi.Models.AmtProfileSummary>))]
    public IHttpActionResult GetCollection()
    {
        List<AmtProfileSummary> amtProfiles;
        // The tenant id taken from here scopes the repository query; unlike the single-item GET,
        // this action does not test HasValue before reading Value.
        var callerInfo = _callerInfoHelper.GetCallerUserInfo(RequestContext.Principal.Identity);

        try
        {
            var operationResult = _amtProfileRepository.GetAll(callerInfo.tenantId.Value);
            // Only a failure carrying the "Unexpected exception" marker is treated as a server
            // error; any other unsuccessful result falls through to the cast below.
            if(!operationResult.Success && operationResult.Message.Contains("Unexpected exception"))
            {
                WebApiLogger.GetNLogger(callerInfo.userId).Error("Error occured while getting all Amt profiles:" + operationResult.Message);
                return InternalServerError();
            }
            // A Result of another type throws InvalidCastException, which the catch below logs and
            // turns into a 500.
            amtProfiles = (List<AmtProfileSummary>) operationResult.Result;
        }
        catch (Exception e)
        {
            WebApiLogger.GetNLogger(callerInfo.userId).Error(e, $"the user {callerInfo.userName} had Unexpected failure getting all the Amt Profiles from repository.");
            return InternalServerError();
        }

        return Ok(amtProfiles);
    }

    [Route("{amtProfileId?}")]
    [HttpGet]
    [BuiltInRoleAuthorizationFilter(RolesRepository.RoleEnum.GlobalAdministrator, RolesRepository.RoleEnum.TenantAdministrator, RolesRepository.RoleEnum.EndpointGroupsCreator)]
    [ScopeAuthorizationFilter(CC_ScopeEnum.TenantManager, CC_ScopeEnum.EndpointManager)]
    [ResponseType(typeof(MeshWebCore.WebApi.Models.AmtProfile))]
    public IHttpActionResult GetAmtProfile(int amtProfileId)
    {
        // Profile ids are positive, so zero or a negative id is rejected before any caller lookup
        // or storage access.
        if (amtProfileId <= 0)
        {
            return BadRequest(ExtendedError.Create(ErrorCode.AMTPROFILE_ID_INVALID_400).ToString());
        }

        var callerInfo = _callerInfoHelper.GetCallerUserInfo(RequestContext.Principal.Identity);

        // A caller without a tenant cannot be scoped, so the request is refused with 403 rather
        // than being queried.
        if (!callerInfo.tenantId.HasValue)
        {
            return StatusCode(HttpStatusCode.Forbidden);
        }

        try
        {
            var operationResult = _amtProfileRepository.GetAMTProfileById(callerInfo.tenantId.Value, amtProfileId);

            // The unexpected-exception case must be tested first, because the next check sends
            // every remaining failure to 404.
            if (!operationResult.Success && operationResult.Message.Contains("Unexpected exception"))
            {
                WebApiLogger.GetNLogger(callerInfo.userId).Error($"Error occured while getting the amt profile by Id{amtProfileId}:{operationResult.Message}");
                return InternalServerError();
            }

            if (!operationResult.Success)
            {
                return NotFound();
            }
            
            // The storage object is converted to the API model; if the mapper fails it logs the
            // error and returns null, and that null is what Ok receives.
            var amtProfile = GetMappedAmtProfileFromDBObjectToModel((MeshServersCommon.Manageability.AMT.Profiles.AMTProfile) operationResult.Result, callerInfo);
            return Ok(amtProfile);
        }
        catch (Exception e)
        {
            WebApiLogger.GetNLogger(callerInfo.userId).Error("Error GetById Wifi Setup: " + e.Message);
            return InternalServerError();
        }
    }
  
    [Route("")]
    [HttpPost]
    [ResponseType(typeof(AmtProfile))]
    [BuiltInRoleAuthorizationFilter(RolesRepository.RoleEnum.GlobalAdministrator, RolesRepository.RoleEnum.TenantAdministrator)]
    [ScopeAuthorizationFilter(CC_ScopeEnum.TenantManager)]
    public IHttpActionResult Post(AmtProfileNew postedProfile)
    {
        // A missing or unparseable body binds to null, which gets a specific error code instead of
        // the generic model-state response.
        if (postedProfile == null)
        {
            return BadRequest(ExtendedError.Create(ErrorCode.MODEL_CANNOT_BE_NULL_400).ToString());
        }

        if (!ModelState.IsValid)
        {
            return BadRequest(ModelState);
        }

       // Trimming happens before mapping, so the duplicate-name lookup and the stored name both
       // use the trimmed value, and " Lab " conflicts with "Lab".
       postedProfile.Name = postedProfile.Name.Trim();

        //WiFiConnectionEnabledConfiguration == 0 => Disabled
        if (postedProfile.WiFiConnectionSettings.WiFiConnectionEnabledConfiguration ==
            WiFiConnectionServers.WiFiConnectionConfigurationType.NoSetup && postedProfile.WiFiConnectionSettings.WiFiSetups !=
            null && postedProfile.WiFiConnectionSettings.WiFiSetups.Count > 0)
        {
            // Wi-Fi setups may only be listed when the configuration allows setups; listing any
            // while it is NoSetup is contradictory.
            return BadRequest(ExtendedError.Create(ErrorCode.WIFISETUP_NOT_ENABLED_BUT_WIFISETUPID_SELECTED_400).ToString());
        }
        //WiFiConnectionEnabledConfiguration == 1 => Active management enabled
        if(postedProfile.WiFiConnectionSettings.WiFiConnectionEnabledConfiguration ==
           WiFiConnectionServers.WiFiConnectionConfigurationType.SetupEnabled)
        {
            // With SetupEnabled, at least one Wi-Fi setup id is required; both a null list and an
            // empty list are rejected.
            if (postedProfile.WiFiConnectionSettings.WiFiSetups == null || postedProfile.WiFiConnectionSettings.WiFiSetups.Count == 0)
            {
                return BadRequest(ExtendedError.Create(ErrorCode.WIFISETUP_ENABLED_BUT_NO_WIFISETUPID_SELECTED_400).ToString());
            }
        }

        if (postedProfile.Proxies != null)
        {
            // At most 15 proxies are accepted: 15 passes and 16 is rejected.
            if (postedProfile.Proxies.Count > 15)
            {
                return BadRequest(ExtendedError.Create(ErrorCode.PROXY_LIMIT_EXCEEDED).ToString());
            }
        }

        // A missing CIRA block becomes both flags false, and a disabled tunnel forces
        // always-use-CIRA off, so always-use-CIRA is never saved as true without the tunnel.
        if (postedProfile.CIRASettings == null)
        {
            postedProfile.CIRASettings = new V12.Models.CIRASettings
            {
                CIRATunnel = false,
                AlwaysUseCira = false,
            };
        }
        else if (!postedProfile.CIRASettings.CIRATunnel)
        {
            postedProfile.CIRASettings.AlwaysUseCira = false;
        }

        // An empty list replaces null so the mapper and the response always carry a proxy
        // collection.
        if (postedProfile.Proxies == null)
        {
            postedProfile.Proxies = new List<Proxy>();
        }

        // A new profile has no earlier suffix to keep, so one is generated whenever both flags are
        // true; if the tunnel is on but always-use-CIRA is off, the suffix sent by the client is
        // passed to the mapper as it is.
        if (postedProfile.CIRASettings.CIRATunnel && postedProfile.CIRASettings.AlwaysUseCira)
        {
            postedProfile.CIRASettings.EnvironmentDetectionDomainSuffix = _stringGenerator.GenerateAlphabeticLowerCaseString(EnvironmentSuffixLength);
        }

        // In this action the caller is resolved after validation, so malformed requests are
        // rejected without a caller lookup.
        var callerInfo = _callerInfoHelper.GetCallerUserInfo(RequestContext.Principal.Identity);
        // The mapper boxes the Wi-Fi setup ids into lookup keys and derives the advanced boot
        // option from the two recovery flags.
        var postedProfileMapped = GetMappedProfileNew(postedProfile, callerInfo);

        // A successful lookup by name means another profile in this tenant already uses it, so the
        // create is refused with 409 before anything is written.
        var operationResult = _amtProfileRepository.GetAMTProfile(callerInfo.tenantId.Value, postedProfileMapped.Name);
        if (operationResult.Success)
        {
            return ResponseMessage(Request.CreateErrorResponse(
                HttpStatusCode.Conflict, ExtendedError.Create(ErrorCode.AMTPROFILE_NAME_CONFLICT_409).ToString()));
        }

        try
        {
            // The mapper fills these keys only when the request listed setups, so the existence
            // and organization unit checks below run only when Wi-Fi setups are present.
            if (postedProfileMapped.WiFiConnectionSettings.WiFiSetupLookupKeys.Count > 0)
            {
                // The ids are checked as a set against the caller's tenant, so one missing or
                // foreign id fails the whole request.
                if (!_wifiSetupRepository.WifiSetupIdsExistInDB(postedProfileMapped.WiFiConnectionSettings.WiFiSetupLookupKeys, callerInfo.tenantId.Value))
                {
                return BadRequest(ExtendedError.Create(ErrorCode.WIFISETUP_IDS_NOT_IN_DATABASE_400).ToString());
                }

                //Verify OU of 802.1x Setups used by the Wifi Profiles.
                var OUError = OrganizationUnitValidation(postedProfileMapped, callerInfo);
                // The organization unit check returns SUCCESS or a 400 error code; a repository
                // failure inside it throws, and the catch below turns that into a 500.
                if (OUError != ErrorCode.SUCCESS)
                {
                    WebApiLogger.GetNLogger(callerInfo.userId).Error($"The specified 802.1x setups for the profile {postedProfileMapped.Name}: do not have a matching OU configuration.");
                    return BadRequest(ExtendedError.Create(OUError).ToString());
                }
            }
            
            // No profile id is passed here, unlike in Put; on success the Result holds the new id,
            // which feeds both the audit ResourceId and the response.
            var insertResult = _amtProfileRepository.AddUpdateAMTProfile(postedProfileMapped, callerInfo.userId);
            if (!insertResult.Success)
            {
                WebApiLogger.GetNLogger(callerInfo.userId).Error(insertResult.Message);
                return InternalServerError();
            }

            // The audit entry is written only after the insert succeeds, so failed creates leave
            // no audit record.
            var httpCallerInfo = _emaAuditLogger.GetHttpCallerInfo(Request);
            _emaAuditLogger.LogAudit(new EmaAuditLogEntry
            {
                Source = LogEventSource.WebApi,
                Action = LogEventAction.NewAmtProfile,
                TenantId = callerInfo.tenantId,
                Uri = httpCallerInfo.Uri,
                ResourceId = insertResult.Result.ToString(),
                ResourceType = LogResourceType.AMTPROFILE,
                ResourceName = postedProfile.Name,
                CallerId = callerInfo.userId,
                CallerName = callerInfo.userName,
                CallerIpAddress = httpCallerInfo.CallerIPAddress,
                CallerUserAgent = httpCallerInfo.CallerUserAgent,
                Event = $"Created AMT Profile '{postedProfile.Name}'",
                ExecutionStartTimeUtc = _execStartTime,
                ExecutionEndTimeUtc = DateTime.UtcNow,
            });

            // The new id is copied onto the mapped object so that the response, built from this
            // in-memory object rather than reread from storage, carries it.
            postedProfileMapped.ProfileId = (int) insertResult.Result;
            
            var mappedAmtProfile = GetMappedAmtProfileFromDBObjectToModel(postedProfileMapped, callerInfo);
            return Ok(mappedAmtProfile);
        }
        catch (Exception e)
        {
            WebApiLogger.GetNLogger(callerInfo.userId).Error(e.Message);
            return InternalServerError();
        }
    }

    [Route("{amtProfileId?}")]
    [HttpPut]
    [ResponseType(typeof(AmtProfile))]
    [BuiltInRoleAuthorizationFilter(RolesRepository.RoleEnum.GlobalAdministrator, RolesRepository.RoleEnum.TenantAdministrator)]
    [ScopeAuthorizationFilter(CC_ScopeEnum.TenantManager)]
    public IHttpActionResult Put(int amtProfileId, [FromBody] AmtProfile putProfile)
    {
        // Both the route id and the body are validated before the caller is resolved.
        if (amtProfileId <= 0)
        {
            return BadRequest(ExtendedError.Create(ErrorCode.AMTPROFILE_ID_INVALID_400).ToString());
        }
        
        if (putProfile == null)
        {
            return BadRequest(ExtendedError.Create(ErrorCode.MODEL_CANNOT_BE_NULL_400).ToString());
        }

        if (!ModelState.IsValid)
        {
            return BadRequest(ModelState);
        }

        // The id in the body must equal the route id; a mismatch gets a plain 400 without an
        // extended error code.
        if (putProfile.AmtProfileId != amtProfileId)
        {
            return BadRequest();
        }

        if (putProfile.Proxies != null)
        {
            // The same 15-proxy limit as on create.
            if (putProfile.Proxies.Count() > 15)
            {
                return BadRequest(ExtendedError.Create(ErrorCode.PROXY_LIMIT_EXCEEDED).ToString());
            }
        }

        // A missing CIRA block becomes a tunnel-off block; AlwaysUseCira is left at the model's
        // default here, while a present block with the tunnel off has it cleared.
        if (putProfile.CIRASettings == null)
        {
            putProfile.CIRASettings = new V12.Models.CIRASettings
            {
                CIRATunnel = false
            };
        }
        else if (!putProfile.CIRASettings.CIRATunnel)
        {
            putProfile.CIRASettings.AlwaysUseCira = false;
        }

        if (putProfile.Proxies == null)
        {
            putProfile.Proxies = new List<Proxy>();
        }

        // Unlike Post, the name is trimmed after the CIRA and proxy defaults are applied but still
        // before mapping, so the conflict check sees the trimmed name.
        putProfile.Name = putProfile.Name.Trim();
        var callerInfo = _callerInfoHelper.GetCallerUserInfo(RequestContext.Principal.Identity);
        // This mapper also copies AmtProfileId, so the storage object carries the id being
        // updated.
        var profileToUpdate = GetMappedProfile(putProfile, callerInfo);

        try
        {
            //WiFiConnectionEnabledConfiguration == 0 => Disabled
            if (putProfile.WiFiConnectionSettings.WiFiConnectionEnabledConfiguration ==
                WiFiConnectionServers.WiFiConnectionConfigurationType.NoSetup && putProfile.WiFiConnectionSettings.WiFiSetups !=
                null && putProfile.WiFiConnectionSettings.WiFiSetups.Count > 0)
            {
                return BadRequest(ExtendedError.Create(ErrorCode.WIFISETUP_NOT_ENABLED_BUT_WIFISETUPID_SELECTED_400).ToString());
            }
            //WiFiConnectionEnabledConfiguration == 1 => Active management enabled
            if(putProfile.WiFiConnectionSettings.WiFiConnectionEnabledConfiguration ==
               WiFiConnectionServers.WiFiConnectionConfigurationType.SetupEnabled)
            {
                if (putProfile.WiFiConnectionSettings.WiFiSetups == null || putProfile.WiFiConnectionSettings.WiFiSetups.Count == 0)
                {
                    return BadRequest(ExtendedError.Create(ErrorCode.WIFISETUP_ENABLED_BUT_NO_WIFISETUPID_SELECTED_400).ToString());
                }
            }

            // All Wi-Fi and organization unit validation finishes before the existence check, so a
            // request that is invalid and also targets an unknown id gets 400 rather than 404.
            if (profileToUpdate.WiFiConnectionSettings.WiFiSetupLookupKeys.Count > 0)
            {
               if (!_wifiSetupRepository.WifiSetupIdsExistInDB(profileToUpdate.WiFiConnectionSettings.WiFiSetupLookupKeys, callerInfo.tenantId.Value))
               { 
                return BadRequest(ExtendedError.Create(ErrorCode.WIFISETUP_IDS_NOT_IN_DATABASE_400).ToString());
               }

              //Verify OU of 802.1x Setups used by the Wifi Profiles.
              var OUError = OrganizationUnitValidation(profileToUpdate, callerInfo);
              if (OUError != ErrorCode.SUCCESS)
              {
                  WebApiLogger.GetNLogger(callerInfo.userId).Error($"The specified 802.1x setups for the profile {profileToUpdate.Name} do not have a matching OU configuration.");
                  return BadRequest(ExtendedError.Create(OUError).ToString());
              }
            }

           
            // The stored profile is loaded for two reasons: to confirm it exists in this tenant,
            // and to reuse its CIRA suffix further down.
            var operationResult = _amtProfileRepository.GetAMTProfileById(callerInfo.tenantId.Value, amtProfileId);
            if (!operationResult.Success && operationResult.Message.Contains("Unexpected exception"))
            {
                WebApiLogger.GetNLogger(callerInfo.userId).Error($"Error occured while getting the amt profile By Id{amtProfileId}:{operationResult.Message}");
                return InternalServerError();
            }

            if (!operationResult.Success)
            {
                return NotFound();
            }

            //check for the duplicate name.
            var operationResultProfileByName =
                _amtProfileRepository.GetAMTProfile(callerInfo.tenantId.Value, profileToUpdate.Name);
            // A name match is a conflict only when it belongs to a different profile; keeping a
            // profile's own name is allowed.
            if (operationResultProfileByName.Success)
            {
                //check if the profile Id from db does not equals the id to update then return conflict error.
                if (((MeshServersCommon.Manageability.AMT.Profiles.AMTProfile) operationResultProfileByName.Result)
                    .ProfileId != amtProfileId)
                    return ResponseMessage(Request.CreateErrorResponse(
                        HttpStatusCode.Conflict,
                        ExtendedError.Create(ErrorCode.AMTPROFILE_NAME_CONFLICT_409).ToString()));
            }
            
            //Regarding BEST-5029 - Reporting an AMT Profile as "Always Use CIRA", this value is being always regenerated, so when the user uncheck and check later the
            //same value is not always state to the user, this is because the value may be updated if there is other update. For a solution to keep the value the same
            //if the "Always use CIRA" is enabled previously and the user ticked it from the begining.
            if (profileToUpdate.CIRASettings.AlwaysUseCira)
            {
                // Example trace: the stored profile has always-use-CIRA on with suffix S, and the
                // request keeps it on, so S is copied. If the stored flag is off, a new suffix is
                // generated. A request with always-use-CIRA off skips this block and keeps
                // whatever suffix the mapper copied.
                var existingProfileMapping = (MeshServersCommon.Manageability.AMT.Profiles.AMTProfile) operationResult.Result;
                if (existingProfileMapping.CIRASettings != null && existingProfileMapping.CIRASettings.AlwaysUseCira)
                {
                    profileToUpdate.CIRASettings.EnvironmentDetectionDomainSuffix = existingProfileMapping.CIRASettings.EnvironmentDetectionDomainSuffix;
                }
                else
                {
                    profileToUpdate.CIRASettings.EnvironmentDetectionDomainSuffix = _stringGenerator.GenerateAlphabeticLowerCaseString(EnvironmentSuffixLength);
                }
            }
            
            // Passing amtProfileId makes the repository update that row instead of inserting a new
            // one.
            var updateResult = _amtProfileRepository.AddUpdateAMTProfile(profileToUpdate, callerInfo.userId, amtProfileId);
            // A failed update returns 500 without logging the repository message.
            if (!updateResult.Success)
            {
                return InternalServerError();
            }
            var httpCallerInfo = _emaAuditLogger.GetHttpCallerInfo(Request);

            _emaAuditLogger.LogAudit(new EmaAuditLogEntry
            {
                Source = LogEventSource.WebApi,
                Action = LogEventAction.EditAmtProfile,
                TenantId = callerInfo.tenantId,
                Uri = httpCallerInfo.Uri,
                ResourceId = amtProfileId.ToString(),
                ResourceType = LogResourceType.AMTPROFILE,
                ResourceName = putProfile.Name,
                CallerId = callerInfo.userId,
                CallerName = callerInfo.userName,
                CallerIpAddress = httpCallerInfo.CallerIPAddress,
                CallerUserAgent = httpCallerInfo.CallerUserAgent,
                Event = $"Modified AMT Profile '{putProfile.Name}'",
                ExecutionStartTimeUtc = _execStartTime,
                ExecutionEndTimeUtc = DateTime.UtcNow,
            });

            // The response is built from the mapped request, so values the repository might change
            // are not reflected.
            var mappedAmtProfileToUpdate = GetMappedAmtProfileFromDBObjectToModel(profileToUpdate, callerInfo);
            return Ok(mappedAmtProfileToUpdate);

        }
        catch (Exception e)
        {
            WebApiLogger.GetNLogger(callerInfo.userId).Error(e.Message);
            return InternalServerError();
        }
    }

    [ResponseType(typeof(void))]
    [Route("{amtProfileId?}")]
    [HttpDelete]
    [BuiltInRoleAuthorizationFilter(RolesRepository.RoleEnum.GlobalAdministrator, RolesRepository.RoleEnum.TenantAdministrator)]
    [ScopeAuthorizationFilter(CC_ScopeEnum.TenantManager)]
    public IHttpActionResult Delete(int amtProfileId)
    {
        // Same id rule as GET and PUT.
        if (amtProfileId <= 0)
        {
            return BadRequest(ExtendedError.Create(ErrorCode.AMTPROFILE_ID_INVALID_400).ToString());
        }

        var callerInfo = _callerInfoHelper.GetCallerUserInfo(RequestContext.Principal.Identity);

        // The lookup takes only the profile id, not the tenant. A profile still linked to endpoint
        // groups cannot be deleted; a failed lookup does not block the delete, only a successful
        // one with at least one entry does.
        var operationResultEndpointgroup = _amtProfileRepository.GetMeshesByProfileId(amtProfileId);
        if (operationResultEndpointgroup.Success && ((Dictionary<byte[], string>)operationResultEndpointgroup.Result).Count > 0)
        {
            return ResponseMessage(Request.CreateErrorResponse(
                HttpStatusCode.Conflict,
                ExtendedError.Create(ErrorCode.AMTPROFILE_STILL_LINKED_TO_ENDPOINTGROUP_CONFLICT_409).ToString()));
        }

        // The profile is read before it is deleted, because its name is needed for the audit entry
        // after the row is gone.
        var operationResult = _amtProfileRepository.GetAMTProfileById(callerInfo.tenantId.Value, amtProfileId);
        
        var deleteResult = _amtProfileRepository.DeleteAMTProfileByIdAndTenantId(amtProfileId, callerInfo.tenantId.Value);
        // As elsewhere, only the "Unexpected exception" marker is treated as a server fault at
        // this stage.
        if (!deleteResult.Success && deleteResult.Message.Contains("Unexpected exception"))
        {
            WebApiLogger.GetNLogger(callerInfo.userId).Error($"Failed to delete AMT profile Id {amtProfileId}: {deleteResult.Message}");
            return InternalServerError(); 
        }

        if (!deleteResult.Success)
        {
            // Remaining failures are sorted by outcome: DbReturn.Nothing means no matching row
            // (404), a message saying the profile is in use means a 409, and anything else is
            // logged and returns 500.
            if (deleteResult.Result.Equals(DbReturn.Nothing))
            {
                return NotFound();
            }
            else
            {
                if (deleteResult.Message.Contains("The profile cannot be deleted because it is in use"))
                {
                    return ResponseMessage(Request.CreateErrorResponse(HttpStatusCode.Conflict,
                        ExtendedError.Create(ErrorCode.AMTPROFILE_STILL_LINKED_TO_INTELAMTSETUP_CONFLICT_409).ToString()));
                }
                WebApiLogger.GetNLogger(callerInfo.userId).Error($"Error occured while deleting the amt profile By Id{amtProfileId}:{deleteResult.Message}");
                return InternalServerError();
            }
           
        }
        else //deleted successfully
        {
            // This uses the lookup made before deletion; the delete has just succeeded for this id
            // and tenant, so that lookup is expected to hold the profile.
            var profileDeleted = (MeshServersCommon.Manageability.AMT.Profiles.AMTProfile) operationResult.Result;

            var httpCallerInfo = _emaAuditLogger.GetHttpCallerInfo(Request);
            _emaAuditLogger.LogAudit(new EmaAuditLogEntry
            {
                Source = LogEventSource.WebApi,
                Action = LogEventAction.DeleteAmtProfile,
                TenantId = callerInfo.tenantId,
                Uri = httpCallerInfo.Uri,
                ResourceId = amtProfileId.ToString(),
                ResourceType = LogResourceType.AMTPROFILE,
                ResourceName = profileDeleted.Name,
                CallerId = callerInfo.userId,
                CallerName = callerInfo.userName,
                CallerIpAddress = httpCallerInfo.CallerIPAddress,
                CallerUserAgent = httpCallerInfo.CallerUserAgent,
                Event = $"Deleted AMT Profile '{profileDeleted.Name}'",
                ExecutionStartTimeUtc = _execStartTime,
                ExecutionEndTimeUtc = DateTime.UtcNow,
            });
            // A successful delete returns 204 with no body.
            return StatusCode(HttpStatusCode.NoContent);
        }
    }
    
    #region Private Methods

    /// <summary>
    /// Maps the API model to the storage object for updates, including the profile id. Any
    /// exception is logged and rethrown.
    /// </summary>
    private static MeshServersCommon.Manageability.AMT.Profiles.AMTProfile GetMappedProfile(AmtProfile postedProfile, CallerUserInfo userInfo)
    {
        // Builds a new storage object and copies every section from the request; nested sections
        // other than CIRA and 802.1x are read without null checks.
        var profileToPut = new MeshServersCommon.Manageability.AMT.Profiles.AMTProfile();

        try
        {
            profileToPut.ProfileId = postedProfile.AmtProfileId;
            profileToPut.Name = postedProfile.Name;
            profileToPut.Description = postedProfile.Description;
            profileToPut.TenantId = userInfo.tenantId.Value;
            profileToPut.TlsAuthType = postedProfile.TlsAuthType;
            
            if (postedProfile.CIRASettings != null)
            {
                // The suffix is kept only while the tunnel is on; with the tunnel off, an empty
                // string is stored whatever the client sent.
                var environmentDetectionText = "";
                if (postedProfile.CIRASettings.CIRATunnel)
                {
                    environmentDetectionText = postedProfile.CIRASettings.EnvironmentDetectionDomainSuffix;
                }
                profileToPut.CIRASettings = new MeshServersCommon.Manageability.AMT.Profiles.ConfigurationItems.CIRASettings
                {
                    CIRATunnel = postedProfile.CIRASettings.CIRATunnel,
                    AlwaysUseCira = postedProfile.CIRASettings.AlwaysUseCira,
                    EnvironmentDetectionDomainSuffix = environmentDetectionText
                };
            }

            // Proxies always end up as a list, empty when the request has none, and each format
            // enum is cast to ushort for storage.
            var proxies = new List<MeshServersCommon.code.Manageability.AMT.Profiles.ConfigurationItems.Proxy>();
            if (postedProfile.Proxies != null)
            {
                proxies.AddRange(postedProfile.Proxies.Select(proxy =>
                     (new MeshServersCommon.code.Manageability.AMT.Profiles.ConfigurationItems.Proxy
                        {
                            AccessInfo = proxy.AccessInfo,
                            InfoFormat = (ushort) proxy.InfoFormat,
                            Port = proxy.Port,
                            DNSSuffix = proxy.DNSSuffix,
                        }
                    )));
            }

            profileToPut.Proxies = proxies;

            profileToPut.IpSettings = new MeshServersCommon.Manageability.AMT.Profiles.ConfigurationItems.IPSettings
            {
                DefaultGateway = postedProfile.IpSettings.DefaultGateway,
                DHCPEnabled = postedProfile.IpSettings.DHCPEnabled,
                IP = postedProfile.IpSettings.IP,
                PrimaryDNS = postedProfile.IpSettings.PrimaryDNS,
                SecondaryDNS = postedProfile.IpSettings.SecondaryDNS,
                SubnetMask = postedProfile.IpSettings.SubnetMask,
                SharedStaticIp = postedProfile.IpSettings.SharedStaticIp,
                Source = postedProfile.IpSettings.Source
            };

            // A null idle timeout is replaced with the maximum constant, so storage never holds a
            // missing value.
            profileToPut.PowerPackageSettings = new MeshServersCommon.Manageability.AMT.Profiles.ConfigurationItems.Power
            {
                PowerActiveOn = postedProfile.PowerPackageSettings.PowerActiveOn,
                PowerStateIdleTimeoutInMinutes = postedProfile.PowerPackageSettings.PowerStateIdleTimeoutInMinutes ?? MaximumPowerStateIdleTimeoutInMinutes
            };
            
            profileToPut.FqdnSettings = new MeshServersCommon.Manageability.AMT.Profiles.ConfigurationItems.FQDNSettings
            {
                FqdnSource = postedProfile.FqdnSettings.FqdnSource
            };

            // Lookup keys are assigned only when setups were sent; otherwise the key list is
            // whatever a new WiFiConnection starts with, and callers read its Count.
            profileToPut.WiFiConnectionSettings = new MeshServersCommon.Manageability.AMT.Profiles.ConfigurationItems.WiFiConnection();
            profileToPut.WiFiConnectionSettings.AMTHostWiFiSyncEnabled =
                postedProfile.WiFiConnectionSettings.AMTHostWiFiSyncEnabled;
            profileToPut.WiFiConnectionSettings.WiFiConnectionEnabledConfiguration =
                postedProfile.WiFiConnectionSettings.WiFiConnectionEnabledConfiguration;
            profileToPut.WiFiConnectionSettings.WiFiEnabledInPowerState = postedProfile.WiFiConnectionSettings.WiFiEnabledInPowerState;
            profileToPut.WiFiConnectionSettings.UEFIWiFiProfileShareEnabled =
                postedProfile.WiFiConnectionSettings.UEFIWiFiProfileShareEnabled;

            if (postedProfile.WiFiConnectionSettings.WiFiSetups != null && postedProfile.WiFiConnectionSettings.WiFiSetups.Count > 0)
            {
                // The int ids are boxed into an object list, the storage key type; ConvertToInt
                // unboxes them again when mapping back.
                List<object> wifiSetupLookupKeyList = new List<object>();
                foreach (var wifiSetupId in postedProfile.WiFiConnectionSettings.WiFiSetups)
                {
                    wifiSetupLookupKeyList.Add(wifiSetupId);
                }
                profileToPut.WiFiConnectionSettings.WiFiSetupLookupKeys = wifiSetupLookupKeyList;
            }

            // The two recovery booleans of the request are folded into a single
            // AdvancedBootOptions value by GetBootOptionsFromSettings.
            profileToPut.ManagementInterfacesSettings = new MeshServersCommon.Manageability.AMT.Profiles.ConfigurationItems.ManagementInterfaces
            {
                IDEREnabled = postedProfile.ManagementInterfacesSettings.IDEREnabled,
                SOLEnabled = postedProfile.ManagementInterfacesSettings.SOLEnabled,
                KVMInterfaceState = postedProfile.ManagementInterfacesSettings.KVMInterfaceState,
                UserConsentDisplayTimeout = postedProfile.ManagementInterfacesSettings.UserConsentDisplayTimeout,
                UserConsentRequired = postedProfile.ManagementInterfacesSettings.UserConsentRequired,
                WebUIServiceEnabledState = postedProfile.ManagementInterfacesSettings.WebUIServiceEnabledState,
                AdvancedBootOptions = GetBootOptionsFromSettings(postedProfile.ManagementInterfacesSettings)
            };

            // The null-conditional read means a missing wired 802.1x block yields a null key, and
            // the organization unit check then skips the wired setup.
            profileToPut.Wired802_1XSettings = new MeshServersCommon.Manageability.AMT.Profiles.ConfigurationItems.Wired802_1X()
            {
                _802_1Setup_DBLookupKey = postedProfile.Wired802_1XSettings?._802_1Setup_DBLookupKey
            };
        }
        catch (Exception e)
        {
            // The error is logged with the caller's id and then rethrown, so the action still sees
            // the exception.
            WebApiLogger.GetNLogger(userInfo.userId).Error(e.Message);
            throw;
        }

        return profileToPut;
    }
    
    /// <summary>
    /// Same mapping as GetMappedProfile but for creation: ProfileId is not set, so the stored id
    /// comes from the repository insert.
    /// </summary>
    private static MeshServersCommon.Manageability.AMT.Profiles.AMTProfile GetMappedProfileNew(AmtProfileNew postedProfile, CallerUserInfo userInfo)
    {
        var profileToPost = new MeshServersCommon.Manageability.AMT.Profiles.AMTProfile();

        try
        {
            profileToPost.Name = postedProfile.Name;
            profileToPost.Description = postedProfile.Description;
            profileToPost.TenantId = userInfo.tenantId.Value;
            profileToPost.TlsAuthType = postedProfile.TlsAuthType;
            
            if (postedProfile.CIRASettings != null)
            {
                // As in the update mapper, the client's suffix survives only when the tunnel is
                // on.
                var environmentDetectionText = "";
                if (postedProfile.CIRASettings.CIRATunnel)
                {
                    environmentDetectionText = postedProfile.CIRASettings.EnvironmentDetectionDomainSuffix;
                }
                profileToPost.CIRASettings = new MeshServersCommon.Manageability.AMT.Profiles.ConfigurationItems.CIRASettings
                {
                    CIRATunnel = postedProfile.CIRASettings.CIRATunnel,
                    AlwaysUseCira = postedProfile.CIRASettings.AlwaysUseCira,
                    EnvironmentDetectionDomainSuffix = environmentDetectionText
                };
            }

            // Proxies are mapped the same way as in GetMappedProfile, so the stored list is never
            // null.
            var proxies = new List<MeshServersCommon.code.Manageability.AMT.Profiles.ConfigurationItems.Proxy>();
            if (postedProfile.Proxies != null)
            {
                proxies.AddRange(postedProfile.Proxies.Select(proxy =>
                     (new MeshServersCommon.code.Manageability.AMT.Profiles.ConfigurationItems.Proxy
                        {
                            AccessInfo = proxy.AccessInfo,
                            InfoFormat = (ushort) proxy.InfoFormat,
                            Port = proxy.Port,
                            DNSSuffix = proxy.DNSSuffix,
                        }
                    )));
            }

            profileToPost.Proxies = proxies;

            profileToPost.IpSettings = new MeshServersCommon.Manageability.AMT.Profiles.ConfigurationItems.IPSettings
            {
                DefaultGateway = postedProfile.IpSettings.DefaultGateway,
                DHCPEnabled = postedProfile.IpSettings.DHCPEnabled,
                IP = postedProfile.IpSettings.IP,
                PrimaryDNS = postedProfile.IpSettings.PrimaryDNS,
                SecondaryDNS = postedProfile.IpSettings.SecondaryDNS,
                SubnetMask = postedProfile.IpSettings.SubnetMask,
                SharedStaticIp = postedProfile.IpSettings.SharedStaticIp,
                Source = postedProfile.IpSettings.Source
            };

            // A null idle timeout again falls back to the maximum constant.
            profileToPost.PowerPackageSettings = new MeshServersCommon.Manageability.AMT.Profiles.ConfigurationItems.Power
            {
                PowerActiveOn = postedProfile.PowerPackageSettings.PowerActiveOn,
                PowerStateIdleTimeoutInMinutes = postedProfile.PowerPackageSettings.PowerStateIdleTimeoutInMinutes ?? MaximumPowerStateIdleTimeoutInMinutes
            };
          
            profileToPost.FqdnSettings = new MeshServersCommon.Manageability.AMT.Profiles.ConfigurationItems.FQDNSettings
            {
                FqdnSource = postedProfile.FqdnSettings.FqdnSource
            };

            profileToPost.WiFiConnectionSettings = new MeshServersCommon.Manageability.AMT.Profiles.ConfigurationItems.WiFiConnection();
            profileToPost.WiFiConnectionSettings.AMTHostWiFiSyncEnabled =
                postedProfile.WiFiConnectionSettings.AMTHostWiFiSyncEnabled;
            profileToPost.WiFiConnectionSettings.WiFiConnectionEnabledConfiguration =
                postedProfile.WiFiConnectionSettings.WiFiConnectionEnabledConfiguration;
            profileToPost.WiFiConnectionSettings.WiFiEnabledInPowerState = postedProfile.WiFiConnectionSettings.WiFiEnabledInPowerState;
            profileToPost.WiFiConnectionSettings.UEFIWiFiProfileShareEnabled =
                postedProfile.WiFiConnectionSettings.UEFIWiFiProfileShareEnabled;

            // A null or empty setup list leaves the lookup keys unassigned, which is why Post
            // tests their Count before validating.
            if (postedProfile.WiFiConnectionSettings.WiFiSetups != null && postedProfile.WiFiConnectionSettings.WiFiSetups.Count > 0)
            {
                List<object> wifiSetupLookupKeyList = new List<object>();
                foreach (var wifiSetupId in postedProfile.WiFiConnectionSettings.WiFiSetups)
                {
                    wifiSetupLookupKeyList.Add(wifiSetupId);
                }
                profileToPost.WiFiConnectionSettings.WiFiSetupLookupKeys = wifiSetupLookupKeyList;
            }

            profileToPost.ManagementInterfacesSettings = new MeshServersCommon.Manageability.AMT.Profiles.ConfigurationItems.ManagementInterfaces
            {
                IDEREnabled = postedProfile.ManagementInterfacesSettings.IDEREnabled,
                SOLEnabled = postedProfile.ManagementInterfacesSettings.SOLEnabled,
                KVMInterfaceState = postedProfile.ManagementInterfacesSettings.KVMInterfaceState,
                UserConsentDisplayTimeout = postedProfile.ManagementInterfacesSettings.UserConsentDisplayTimeout,
                UserConsentRequired = postedProfile.ManagementInterfacesSettings.UserConsentRequired,
                WebUIServiceEnabledState = postedProfile.ManagementInterfacesSettings.WebUIServiceEnabledState,
                AdvancedBootOptions = GetBootOptionsFromSettings(postedProfile.ManagementInterfacesSettings)
            };
            
            // With no wired 802.1x block in the request, the stored key is null.
            profileToPost.Wired802_1XSettings = new MeshServersCommon.Manageability.AMT.Profiles.ConfigurationItems.Wired802_1X()
            {
                _802_1Setup_DBLookupKey = postedProfile.Wired802_1XSettings?._802_1Setup_DBLookupKey
            };
        }
        catch (Exception e)
        {
            WebApiLogger.GetNLogger(userInfo.userId).Error(e.Message);
            // Rethrown after logging; Post calls this mapper outside its try block.
            throw;
        }

        return profileToPost;
    }
    
    /// <summary>
    /// Converts a storage profile back into the API model. Any exception, for example a null nested
    /// section, is logged and turned into a null return instead of propagating.
    /// </summary>
    private static AmtProfile GetMappedAmtProfileFromDBObjectToModel(MeshServersCommon.Manageability.AMT.Profiles.AMTProfile dbObject, CallerUserInfo userInfo)
    {
        try
        {
            var amtProfile = new AmtProfile
            {
                AmtProfileId = dbObject.ProfileId,
                Name = dbObject.Name,
                Description = dbObject.Description,
                TenantId = dbObject.TenantId.ToString(),
                TlsAuthType = dbObject.TlsAuthType,
            };
            
            // Without stored CIRA settings the response leaves CIRASettings unset rather than
            // defaulting it.
            if (dbObject.CIRASettings != null)
            {
                amtProfile.CIRASettings = new V12.Models.CIRASettings
                {
                    CIRATunnel = dbObject.CIRASettings.CIRATunnel,
                    AlwaysUseCira = dbObject.CIRASettings.AlwaysUseCira,
                    EnvironmentDetectionDomainSuffix = dbObject.CIRASettings.EnvironmentDetectionDomainSuffix
                };
            }
            
            // Without stored proxies, Proxies is left unset, and each stored ushort format is cast
            // back to the API enum.
            if (dbObject.Proxies != null)
            {
                var proxies = dbObject.Proxies.Select(proxy =>
                    new Proxy
                    {
                        AccessInfo = proxy.AccessInfo,
                        InfoFormat = (Proxy.AmtProxyFormats) proxy.InfoFormat,
                        Port = proxy.Port,
                        DNSSuffix = proxy.DNSSuffix,
                    }).ToList();
                amtProfile.Proxies = proxies;
            }

            amtProfile.IpSettings = new IPSettings
            {
                DefaultGateway = dbObject.IpSettings.DefaultGateway,
                DHCPEnabled = dbObject.IpSettings.DHCPEnabled,
                IP = dbObject.IpSettings.IP,
                PrimaryDNS = dbObject.IpSettings.PrimaryDNS,
                SecondaryDNS = dbObject.IpSettings.SecondaryDNS,
                SharedStaticIp = dbObject.IpSettings.SharedStaticIp,
                Source = dbObject.IpSettings.Source,
                SubnetMask = dbObject.IpSettings.SubnetMask
            };

            // The idle timeout is copied as stored; the null-to-maximum fallback happens only on
            // the way in.
            amtProfile.PowerPackageSettings = new Power
            {
                PowerActiveOn = dbObject.PowerPackageSettings.PowerActiveOn,
                PowerStateIdleTimeoutInMinutes = dbObject.PowerPackageSettings
                    .PowerStateIdleTimeoutInMinutes
            };

            amtProfile.FqdnSettings = new FQDNSettings
            {
                FqdnSource = dbObject.FqdnSettings.FqdnSource
            };

            // Stored lookup keys are unboxed with ConvertToInt, which requires every key to be a
            // boxed int.
            amtProfile.WiFiConnectionSettings = new WiFiConnection
            {
                AMTHostWiFiSyncEnabled = dbObject.WiFiConnectionSettings.AMTHostWiFiSyncEnabled,
                WiFiConnectionEnabledConfiguration =
                    dbObject.WiFiConnectionSettings.WiFiConnectionEnabledConfiguration,
                WiFiEnabledInPowerState = dbObject.WiFiConnectionSettings.WiFiEnabledInPowerState,
                UEFIWiFiProfileShareEnabled = dbObject.WiFiConnectionSettings.UEFIWiFiProfileShareEnabled,
                WiFiSetups = dbObject.WiFiConnectionSettings.WiFiSetupLookupKeys.ConvertAll(ConvertToInt),
            };

            // The inverse of GetBootOptionsFromSettings: OcrAndRpe sets both flags, OcrOnly sets
            // only recovery, RpeOnly sets only erase, and any other value sets neither.
            amtProfile.ManagementInterfacesSettings = new Models.ManagementInterfaces()
            {
                IDEREnabled = dbObject.ManagementInterfacesSettings.IDEREnabled,
                KVMInterfaceState = dbObject.ManagementInterfacesSettings.KVMInterfaceState,
                SOLEnabled = dbObject.ManagementInterfacesSettings.SOLEnabled,
                UserConsentDisplayTimeout = dbObject.ManagementInterfacesSettings.UserConsentDisplayTimeout,
                UserConsentRequired = dbObject.ManagementInterfacesSettings.UserConsentRequired,
                WebUIServiceEnabledState = dbObject.ManagementInterfacesSettings.WebUIServiceEnabledState,
                OneClickRecoveryEnabled =
                    dbObject.ManagementInterfacesSettings.AdvancedBootOptions ==
                    AdvancedBootOptions.OcrAndRpe ||
                    dbObject.ManagementInterfacesSettings.AdvancedBootOptions ==
                    AdvancedBootOptions.OcrOnly,
                RemotePlatformEraseEnabled =
                    dbObject.ManagementInterfacesSettings.AdvancedBootOptions ==
                    AdvancedBootOptions.OcrAndRpe ||
                    dbObject.ManagementInterfacesSettings.AdvancedBootOptions ==
                    AdvancedBootOptions.RpeOnly
            };

            // A null wired block or a null key both produce a null key in the response.
            amtProfile.Wired802_1XSettings = new Wired802_1X()
            {
                _802_1Setup_DBLookupKey = dbObject.Wired802_1XSettings != null && dbObject.Wired802_1XSettings._802_1Setup_DBLookupKey != null ? (int?) dbObject.Wired802_1XSettings._802_1Setup_DBLookupKey : null
            };
            
            return amtProfile;
        }
        catch (Exception e)
        {
            WebApiLogger.GetNLogger(userInfo.userId).Error(e.Message);
            return null;
        }
    }

    /// <summary>
    /// Unboxing cast used as the converter for ConvertAll; a boxed value that is not an int throws
    /// InvalidCastException.
    /// </summary>
    public static int ConvertToInt(object i)
    {
        return (int)i;
    }
    
    /// <summary>
    /// Mapping table: both flags on gives OcrAndRpe, only one-click recovery gives OcrOnly, only
    /// remote erase gives RpeOnly, and neither gives OcrAndRpeDisabled. Both flags are checked
    /// first so that the single-flag branches only see one flag set.
    /// </summary>
    private static AdvancedBootOptions GetBootOptionsFromSettings(Models.ManagementInterfaces managementInterfaceSettings)
    {
        if (managementInterfaceSettings.OneClickRecoveryEnabled && managementInterfaceSettings.RemotePlatformEraseEnabled)
        {
            return AdvancedBootOptions.OcrAndRpe;
        }

        if (managementInterfaceSettings.OneClickRecoveryEnabled)
        {
            return AdvancedBootOptions.OcrOnly;
        }

        if (managementInterfaceSettings.RemotePlatformEraseEnabled)
        {
            return AdvancedBootOptions.RpeOnly;
        }

        return AdvancedBootOptions.OcrAndRpeDisabled;
    }
    
    /// <summary>
    /// Takes the wired 802.1x setup's organization unit, when the profile has one, as the reference
    /// value, then checks every Wi-Fi setup against it. Repository failures throw
    /// InvalidOperationException, while a missing 802.1x setup returns a 400 code.
    /// </summary>
    ErrorCode OrganizationUnitValidation(MeshServersCommon.Manageability.AMT.Profiles.AMTProfile profile, CallerUserInfo userInfo)
    {
        // An empty string means no reference organization unit has been fixed yet.
        var _802_1XSetupDomainName = "";
        //Check the OU in 802.1x setup
        if (profile.Wired802_1XSettings._802_1Setup_DBLookupKey != null)
        {
            var setupOperationresult =
                _ieee802_1Repository.Get802_1SetupById((int) profile.Wired802_1XSettings._802_1Setup_DBLookupKey,
                   userInfo.tenantId.Value);
            if (!setupOperationresult.Success)
            {
                throw new InvalidOperationException(setupOperationresult.Message);
            }

            // A successful lookup with no result means the id does not name a setup in this
            // tenant.
            if (setupOperationresult.Result == null)
            {
                return ErrorCode._802_1X_SETUP_ID_DOESNT_EXIST_400;
            }

            // The organization unit is read from the setup's AD integration settings without null
            // checks.
            _802_1XSetupDomainName = ((MeshServersCommon.Manageability.AMT.Profiles.ConfigurationItems._802_1Setup) setupOperationresult.Result)
                .Data.ADIntegrationSettings.OrganizationUnit;
        }

        // The wired value is passed as the starting reference, so Wi-Fi 802.1x setups must match
        // it when it is not empty.
        return ValidateWifiProfilesOU(profile.WiFiConnectionSettings.WiFiSetupLookupKeys, userInfo, _802_1XSetupDomainName);
    } 
   
    /// <summary>
    /// Walks the Wi-Fi setups in order and skips those without an 802.1x setup. The first non-empty
    /// organization unit becomes the reference, and any later one that differs returns a conflict.
    /// Example: wired unit empty, Wi-Fi A has X, Wi-Fi B has Y, so A fixes X and B returns the
    /// conflict code.
    /// </summary>
    private ErrorCode ValidateWifiProfilesOU(List<object> wifiSetupIds, CallerUserInfo userInfo, string organizationUnit)
    {
        foreach (var setupId in wifiSetupIds)
        {
            // Each key is unboxed to int for the lookup, and the lookup is scoped to the caller's
            // tenant.
            var wifiOperationResult = _wifiSetupRepository.GetById((int) setupId, userInfo.tenantId.Value);
            if (!wifiOperationResult.Success)
            {
                throw new InvalidOperationException(wifiOperationResult.Message);
            }

            var wifiSetup = (MeshServersCommon.Manageability.AMT.Profiles.ConfigurationItems.WiFiSetup) wifiOperationResult.Result;

            if (wifiSetup._802_1_SetupLookupKey != null)
            {
                var setupResult = _ieee802_1Repository.Get802_1SetupById((int) wifiSetup._802_1_SetupLookupKey,
                    userInfo.tenantId.Value);
                if (!setupResult.Success)
                {
                    throw new InvalidOperationException(setupResult.Message);
                }

                // A dangling 802.1x reference on a Wi-Fi setup gets the same "does not exist" code
                // as a dangling wired reference.
                if (setupResult.Result == null)
                {
                    return ErrorCode._802_1X_SETUP_ID_DOESNT_EXIST_400;
                }

                string setupDomainName = ((
                        MeshServersCommon.Manageability.AMT.Profiles.ConfigurationItems._802_1Setup)
                    setupResult.Result).Data.ADIntegrationSettings.OrganizationUnit;

                // If the reference is still empty, it is taken from this setup; a setup whose own
                // unit is empty leaves the reference empty, so the next setup fixes it.
                if (organizationUnit == "")
                {
                    organizationUnit = setupDomainName;
                }
                else if (setupDomainName != organizationUnit)
                {
                    return ErrorCode._802_1X_SETUP_ORGANIZATIONUNIT_CONFLICT_400;
                }
            }
        }
        
        // Reached when every 802.1x setup found agrees, including the cases with no Wi-Fi setups
        // or no 802.1x references at all.
        return ErrorCode.SUCCESS;
    }
    #endregion
}
