/*
 * Serves the api/v13/amtProfiles routes, which list, read, create, update and delete AMT profiles
 * within the caller's tenant. Each action turns the request principal into a CallerUserInfo whose
 * tenantId scopes the repository calls and whose userId picks the logger. Writes go through a
 * fixed path: the request model is normalised, mapped to the repository AMTProfile by
 * GetMappedProfileNew or GetMappedProfile, checked for name conflicts and for valid Wi-Fi and
 * 802.1X references, saved, audit-logged, and mapped back by
 * GetMappedAmtProfileFromDBObjectToModel. Repository results carry Success, Message and Result; a
 * failure whose Message contains "Unexpected exception" becomes 500, while other failures become
 * 404 or 409 depending on the action.
 */
using MeshInterface;
using MeshServersCommon.code;
using static MeshServersCommon.code.Globals;
using MeshServersCommon.code.Logging;
using MeshServersCommon.code.Manageability.AMT.Repositories;
using static MeshServersCommon.MeshDatabase;
using MeshServersCommon.UserRoleSystem.Repositories;
using MeshWebCore.Common;
using MeshWebCore.WebApi.Filters;
using MeshWebCore.WebApi.Helpers;
using MeshWebCore.WebApi.Loggers;
using MeshWebCore.WebApi.V13.Models;
using MeshWebCore.WebApi.V13.Models.Repositories;
using NLog;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Security.Principal;
using System.Web.Http;
using System.Web.Http.Description;
using System.Web.UI;
using AMTProfile = MeshServersCommon.Manageability.AMT.Profiles.AMTProfile;
using AdvancedBootOptions = MeshServersCommon.Manageability.AMT.Profiles.ConfigurationItems.AdvancedBootOptions;
using WiFiSetup = MeshServersCommon.Manageability.AMT.Profiles.ConfigurationItems.WiFiSetup;
using _802_1Setup = MeshServersCommon.Manageability.AMT.Profiles.ConfigurationItems._802_1Setup;
using WiFiConnectionConfigurationType = MeshServersCommon.Manageability.AMT.Profiles.ConfigurationItems.WiFiConnection.WiFiConnectionConfigurationType;

namespace MeshWebCore.WebApi.V13.Controllers
{
    // Controller for managing AMT profiles in the Mesh system.
    // Implements CRUD operations and related functionality for AMT profiles.
    [RouteMultiPrefix("api/v13/amtProfiles")]
    public class AmtProfilesV13Controller : ApiController
    {
        /// <summary>
        /// Post and Put pass this length to the string generator, so every generated environment
        /// detection domain suffix is 16 lowercase letters.
        /// </summary>
        public const uint EnvironmentSuffixLength = 16;               // Length of the environment suffix string
        /// <summary>
        /// Both request mappers use this when the client sends no PowerStateIdleTimeoutInMinutes
        /// (null), so an omitted timeout is stored as 65535, which equals ushort.MaxValue.
        /// </summary>
        private const int MaximumPowerStateIdleTimeoutInMinutes = 65535;// Maximum power state idle timeout value

        // Private fields with readonly modifier for immutability
        private readonly IAMTProfileRepository _amtProfileRepository;         // Repository for AMT profile operations
        /// <summary>
        /// Post and Put use it to confirm that the posted Wi-Fi setup IDs exist for the tenant, and
        /// ValidateWifiProfilesOU uses it to load each setup for its 802.1X reference.
        /// </summary>
        private readonly IWifiSetupRepository _wifiSetupRepository;           // Repository for WiFi setup operations  
        /// <summary>
        /// The returned CallerUserInfo supplies the tenantId passed to every repository call here,
        /// plus the userId and userName used for logging and audit entries.
        /// </summary>
        private readonly ICallerInfoHelper _callerInfoHelper;                 // Helper for getting caller user information
        /// <summary>
        /// Called only after a write succeeds in Post, Put or Delete; it reads the request URI,
        /// caller IP address and user agent for the audit entry.
        /// </summary>
        private readonly IEmaAuditLogger _emaAuditLogger;                     // Logger for audit events
        /// <summary>
        /// Set once in the constructor and written as ExecutionStartTimeUtc on every audit entry,
        /// while ExecutionEndTimeUtc is taken when the entry is built, so the logged span starts at
        /// construction.
        /// </summary>
        private readonly DateTime _execStartTime;                             // Timestamp of controller execution start
        /// <summary>
        /// Only GenerateAlphabeticLowerCaseString is used, with EnvironmentSuffixLength, to create
        /// CIRA environment detection domain suffixes.
        /// </summary>
        private readonly IStringGenerator _stringGenerator;                   // Generator for random strings
        /// <summary>
        /// Used only by the organization unit checks, to load wired and Wi-Fi 802.1X setups by ID
        /// within the caller's tenant.
        /// </summary>
        private readonly I802_1Repository _ieee802_1Repository;               // Repository for IEEE 802.1X operations

        // Constructor to initialize the controller with required dependencies
        // <param name="amtProfilesRepository">Repository for AMT profile operations</param>
        // <param name="wifiSetupRepository">Repository for WiFi setup operations</param>  
        // <param name="callerInfoHelper">Helper for getting caller information</param>
        // <param name="emaAuditLogger">Logger for audit events</param>
        // <param name="stringGenerator">Generator for random strings</param>
        // <param name="ieee8021Repository">Repository for IEEE 802.1X operations</param>
        public AmtProfilesV13Controller(IAMTProfileRepository amtProfilesRepository, IWifiSetupRepository wifiSetupRepository, ICallerInfoHelper callerInfoHelper, IEmaAuditLogger emaAuditLogger, IStringGenerator stringGenerator, I802_1Repository ieee8021Repository)
        {
            // Dependencies are stored as given; the constructor runs no other logic besides
            // capturing the start time.
            _amtProfileRepository = amtProfilesRepository;
            _wifiSetupRepository = wifiSetupRepository;
            _callerInfoHelper = callerInfoHelper;
            _emaAuditLogger = emaAuditLogger;
            // UTC time taken here, not inside each action, becomes the start time of every audit
            // entry this instance writes.
            _execStartTime = DateTime.UtcNow;
            _stringGenerator = stringGenerator;
            _ieee802_1Repository = ieee8021Repository;
        }

        // Retrieves a list of all AMT profiles.
        // Requires GlobalAdministrator, TenantAdministrator or EndpointGroupsCreator role and read permissions.
        // <returns>List of AMT profile summaries</returns>
        [Route("")]
        [HttpGet]
        [BuiltInRoleAuthorizationFilter(RolesRepository.RoleEnum.GlobalAdministrator, RolesRepository.RoleEnum.TenantAdministrator, RolesRepository.RoleEnum.EndpointGroupsCreator)]
        [ScopeAuthorizationFilter(CC_ScopeEnum.TenantManager, CC_ScopeEnum.EndpointManager)]
        [ResponseType(typeof(List<AmtProfileSummary>))]
        public IHttpActionResult GetCollection()
        {
            // Assigned only on the success path inside the try; every other path returns before Ok
            // is reached.
            List<AmtProfileSummary> response;

            // Get caller information from the request context
            CallerUserInfo callerInfo = _callerInfoHelper.GetCallerUserInfo(this.RequestContext.Principal.Identity);

            // Both the repository call and the cast of its result are inside this try, so either
            // one throwing produces a logged 500.
            try
            {
                // Only the caller's tenant is listed; the tenant ID is read from the nullable
                // tenantId with Value.
                var profileResult = _amtProfileRepository.GetAll(callerInfo.tenantId.Value);
                // Failures are split by message text. Only a failure whose Message contains
                // "Unexpected exception" is logged and turned into 500; any other result goes on
                // to the cast below.
                if (!profileResult.Success && profileResult.Message.Contains("Unexpected exception"))
                {
                    // The repository's message is logged under the caller's user ID; the response
                    // carries no detail.
                    WebApiLogger.GetNLogger(callerInfo.userId).Error("Error occured while getting all Amt profiles:" + profileResult.Message);
                    return InternalServerError();
                }
                // Result is typed as object, so it is cast to the summary list; a Result of
                // another type throws InvalidCastException, which the catch turns into 500.
                response = (List<AmtProfileSummary>)profileResult.Result;
            }
            catch (Exception ex)
            {
                // Any exception, including a failed cast, is logged with the caller's user name
                // and reported only as a bare 500.
                WebApiLogger.GetNLogger(callerInfo.userId).Error(ex, "the user " + callerInfo.userName + " had Unexpected failure getting all the Amt Profiles from repository.");
                return InternalServerError();
            }

            // An empty tenant yields 200 with an empty list, not 404.
            return Ok(response);
        }

        // Retrieves a specific AMT profile by ID.
        // <param name="amtProfileId">ID of the AMT profile to retrieve</param>
        // <returns>Requested AMT profile or appropriate error response</returns>
        [Route("{amtProfileId?}")]
        [HttpGet]
        [BuiltInRoleAuthorizationFilter(RolesRepository.RoleEnum.GlobalAdministrator, RolesRepository.RoleEnum.TenantAdministrator, RolesRepository.RoleEnum.EndpointGroupsCreator)]
        [ScopeAuthorizationFilter(CC_ScopeEnum.TenantManager, CC_ScopeEnum.EndpointManager)]
        [ResponseType(typeof(AmtProfile))]
        public IHttpActionResult GetAmtProfile(int amtProfileId)
        {
            // The ID is checked before the caller is resolved, so 0 or a negative ID returns 400
            // with the AMTPROFILE_ID_INVALID_400 code, serialized as a string, without any lookup.
            if (amtProfileId <= 0)
            {
                return BadRequest(ExtendedError.Create(ErrorCode.AMTPROFILE_ID_INVALID_400).ToString());
            }
            // Caller info is needed here because the profile lookup is scoped by tenant.
            CallerUserInfo callerInfo = _callerInfoHelper.GetCallerUserInfo(this.RequestContext.Principal.Identity);

            // A caller with no tenant gets 403 before any repository call, because the lookup
            // below needs a tenant ID.
            if (!callerInfo.tenantId.HasValue)
            {
                // Forbidden is returned with no error body.
                return StatusCode(HttpStatusCode.Forbidden);
            }
            // Both the lookup and the mapping back to the API model run inside this try.
            try
            {
                // The lookup takes both the caller's tenant ID and the profile ID.
                var profileResult = _amtProfileRepository.GetAMTProfileById(callerInfo.tenantId.Value, amtProfileId);

                // The same message-based split as in the other actions: "Unexpected exception"
                // becomes 500, and any other failure is treated as not found.
                if (!profileResult.Success && profileResult.Message.Contains("Unexpected exception"))
                {
                    // The log entry includes the requested ID and the repository message.
                    WebApiLogger.GetNLogger(callerInfo.userId).Error(string.Format("Error occured while getting the amt profile by Id{0}:{1}", amtProfileId, profileResult.Message));
                    // The client receives a bare 500; details are only in the log.
                    return InternalServerError();
                }
                else if (!profileResult.Success)
                {
                    // Any unsuccessful lookup without the "Unexpected exception" text is reported
                    // as 404.
                    return NotFound();
                }

                // Result is cast to the repository AMTProfile and converted to the API model. If
                // the mapper catches an exception it logs it and returns null, and that null is
                // what Ok receives.
                var response = GetMappedAmtProfileFromDBObjectToModel((AMTProfile)profileResult.Result, callerInfo);

                // On success the API model carries the stored settings, including the CIRA suffix
                // and the decoded boot flags.
                return Ok(response);
            }
            catch (Exception ex)
            {
                // Only the exception message is logged, not the stack trace.
                WebApiLogger.GetNLogger(callerInfo.userId).Error("Error GetById Wifi Setup: " + ex.Message);
                // The client sees no detail about the failure.
                return InternalServerError();
            }
        }

        // Creates a new AMT profile.
        // Requires GlobalAdministrator or TenantAdministrator role and modify permissions.
        // <param name="postedProfile">AMT profile to create</param>
        // <returns>Created AMT profile or validation errors</returns>
        [Route("")]
        [HttpPost]
        [ResponseType(typeof(AmtProfile))]
        [BuiltInRoleAuthorizationFilter(RolesRepository.RoleEnum.GlobalAdministrator, RolesRepository.RoleEnum.TenantAdministrator)]
        [ScopeAuthorizationFilter(CC_ScopeEnum.TenantManager)]
        public IHttpActionResult Post(AmtProfileNew postedProfile)
        {
            // A missing body is rejected first, with MODEL_CANNOT_BE_NULL_400, before ModelState
            // is consulted.
            if (postedProfile == null)
            {
                return BadRequest(ExtendedError.Create(ErrorCode.MODEL_CANNOT_BE_NULL_400).ToString());
            }
            // Binding and validation-attribute errors are returned as the ModelState dictionary
            // rather than an ExtendedError code.
            if (!ModelState.IsValid)
            {
                return BadRequest(ModelState);
            }
            // The name is trimmed before mapping and before the duplicate lookup, so the saved
            // name and the compared name match; for example "  Lab " is saved and checked as
            // "Lab".
            postedProfile.Name = postedProfile.Name.Trim();
            // With NoSetup, any selected Wi-Fi setup ID is a contradiction: a non-empty WiFiSetups
            // list returns 400, while a null or empty list passes.
            if (postedProfile.WiFiConnectionSettings.WiFiConnectionEnabledConfiguration == WiFiConnectionConfigurationType.NoSetup)
            {
                if (postedProfile.WiFiConnectionSettings.WiFiSetups != null && postedProfile.WiFiConnectionSettings.WiFiSetups.Count > 0)
                {
                    // This names the specific contradiction for the client.
                    return BadRequest(ExtendedError.Create(ErrorCode.WIFISETUP_NOT_ENABLED_BUT_WIFISETUPID_SELECTED_400).ToString());
                }
            }
            // With SetupEnabled, at least one Wi-Fi setup ID is required; a null or empty list
            // returns 400. Other configuration values are not checked against the list here.
            if (postedProfile.WiFiConnectionSettings.WiFiConnectionEnabledConfiguration == WiFiConnectionConfigurationType.SetupEnabled)
            {
                if (postedProfile.WiFiConnectionSettings.WiFiSetups == null || postedProfile.WiFiConnectionSettings.WiFiSetups.Count == 0)
                {
                    // This is the reverse of the NoSetup rule above.
                    return BadRequest(ExtendedError.Create(ErrorCode.WIFISETUP_ENABLED_BUT_NO_WIFISETUPID_SELECTED_400).ToString());
                }
            }
            // At most 15 proxies are accepted. For example, 15 passes and 16 returns 400
            // PROXY_LIMIT_EXCEEDED. A null list passes and is replaced by an empty one below.
            if (postedProfile.Proxies != null && postedProfile.Proxies.Count > 15)
            {
                // The limit is checked before any defaults are applied or anything is mapped.
                return BadRequest(ExtendedError.Create(ErrorCode.PROXY_LIMIT_EXCEEDED).ToString());
            }

            // Handle CIRA settings and environment detection domain suffix
            if (postedProfile.CIRASettings == null)
            {
                // Missing CIRA settings default to both flags off, so the suffix check below and
                // the mapper can read CIRASettings without a null check.
                postedProfile.CIRASettings = new CIRASettings()
                {
                    CIRATunnel = false,
                    AlwaysUseCira = false
                };
            }
            else if (!postedProfile.CIRASettings.CIRATunnel)
            {
                // AlwaysUseCira only makes sense with the tunnel on. For example,
                // {CIRATunnel:false, AlwaysUseCira:true} is stored as both false.
                postedProfile.CIRASettings.AlwaysUseCira = false;
            }

            if (postedProfile.Proxies == null)
            {
                // An empty list replaces null so the mapper and the repository always receive a
                // list.
                postedProfile.Proxies = new List<Proxy>();
            }

            // When both flags are on, a fresh suffix is generated and overwrites any client-sent
            // value. With only the tunnel on, the mapper keeps the client's suffix; with the
            // tunnel off, the mapper stores an empty string.
            if (postedProfile.CIRASettings.CIRATunnel && postedProfile.CIRASettings.AlwaysUseCira)
            {
                // The generated suffix is always EnvironmentSuffixLength (16) lowercase letters.
                postedProfile.CIRASettings.EnvironmentDetectionDomainSuffix = _stringGenerator.GenerateAlphabeticLowerCaseString(EnvironmentSuffixLength);
            }

            // Get caller information and map profile
            CallerUserInfo callerInfo = _callerInfoHelper.GetCallerUserInfo(this.RequestContext.Principal.Identity);
            // Caller info is resolved only after all body checks pass; the mapper also reads the
            // caller's tenant ID.
            AMTProfile profile = GetMappedProfileNew(postedProfile, callerInfo);
            // Null means the mapper caught an exception, for example a missing IpSettings or
            // FqdnSettings object, and logged it; the request is rejected with a bare 400.
            if (profile == null)
            {
                return BadRequest();
            }

            // Check for existing profile with same name
            var profileResult = _amtProfileRepository.GetAMTProfile(callerInfo.tenantId.Value, profile.Name);

            // Any successful lookup of the trimmed name in the tenant counts as a duplicate and
            // returns 409. An unsuccessful lookup lets creation continue.
            if (profileResult.Success)
            {
                // The conflict is built with CreateErrorResponse because the base class has no 409
                // helper; the ExtendedError string is the message.
                return ResponseMessage(Request.CreateErrorResponse(HttpStatusCode.Conflict, ExtendedError.Create(ErrorCode.AMTPROFILE_NAME_CONFLICT_409).ToString()));
            }

            // Everything from reference validation through saving, auditing and response mapping
            // is covered by one catch that returns 500.
            try
            {
                // The existence and organization unit checks run only when Wi-Fi setups were
                // chosen. A profile with only a wired 802.1X setup and no Wi-Fi setups therefore
                // skips OrganizationUnitValidation.
                if (profile.WiFiConnectionSettings.WiFiSetupLookupKeys.Count > 0)
                {
                    // All selected IDs are checked against the caller's tenant in one call, so the
                    // per-setup loads in the OU check only see setups that exist.
                    if (!_wifiSetupRepository.WifiSetupIdsExistInDB(profile.WiFiConnectionSettings.WiFiSetupLookupKeys, callerInfo.tenantId.Value))
                    {
                        return BadRequest(ExtendedError.Create(ErrorCode.WIFISETUP_IDS_NOT_IN_DATABASE_400).ToString());
                    }

                    // The 802.1X setups referenced by the wired settings and by each Wi-Fi setup
                    // must agree on one organization unit. Repository failures inside the check
                    // throw InvalidOperationException and end up in the catch as 500.
                    ErrorCode ouErrorCode = OrganizationUnitValidation(profile, callerInfo);
                    if (ouErrorCode != ErrorCode.SUCCESS)
                    {
                        // The log names the profile; the client gets the specific error code
                        // returned by the check.
                        WebApiLogger.GetNLogger(callerInfo.userId).Error("The specified 802.1x setups for the profile " + profile.Name + ": do not have a matching OU configuration.");
                        return BadRequest(ExtendedError.Create(ouErrorCode).ToString());
                    }
                }
                // This is called without a profile ID, unlike the three-argument call in Put, and
                // Result is later cast to int and used as the new profile's ID.
                var addResult = _amtProfileRepository.AddUpdateAMTProfile(profile, callerInfo.userId);
                // A failed save is logged with the repository message and returns 500, and no
                // audit entry is written.
                if (!addResult.Success)
                {
                    WebApiLogger.GetNLogger(callerInfo.userId).Error(addResult.Message);
                    return InternalServerError();
                }

                // The audit entry is written only after the save succeeds, so rejected or failed
                // creations never appear in the audit log.
                HttpCallerInfo httpCallerInfo = _emaAuditLogger.GetHttpCallerInfo(Request);

                // The entry records the new ID from addResult and the trimmed posted name; the
                // execution span runs from construction to this point.
                _emaAuditLogger.LogAudit(new EmaAuditLogEntry()
                {
                    Source = LogEventSource.WebApi,
                    Action = LogEventAction.NewAmtProfile,
                    TenantId = callerInfo.tenantId,
                    Uri = httpCallerInfo.Uri,
                    ResourceId = addResult.Result.ToString(),
                    ResourceType = LogResourceType.AMTPROFILE,
                    ResourceName = postedProfile.Name,
                    CallerId = callerInfo.userId,
                    CallerName = callerInfo.userName,
                    CallerIpAddress = httpCallerInfo.CallerIPAddress,
                    CallerUserAgent = httpCallerInfo.CallerUserAgent,
                    Event = "Created AMT Profile '" + postedProfile.Name + "'",
                    ExecutionStartTimeUtc = _execStartTime,
                    ExecutionEndTimeUtc = DateTime.UtcNow
                });

                // The generated ID is copied onto the in-memory profile, so the response carries
                // the ID without re-reading the profile from the repository.
                profile.ProfileId = (int)addResult.Result;

                // The response is built from the object that was saved, including any suffix
                // generated above.
                var response = GetMappedAmtProfileFromDBObjectToModel(profile, callerInfo);
                return Ok(response);
            }
            catch (Exception ex)
            {
                // Exceptions from validation, saving, auditing or mapping are logged by message
                // only.
                WebApiLogger.GetNLogger(callerInfo.userId).Error(ex.Message);
                return InternalServerError();
            }
        }

        // Updates an existing AMT profile.
        // Requires GlobalAdministrator or TenantAdministrator role and modify permissions.
        // <param name="amtProfileId">ID of profile to update</param>
        // <param name="putProfile">Updated profile data</param>
        // <returns>Updated AMT profile or error status</returns>
        [Route("{amtProfileId?}")]
        [HttpPut]
        [ResponseType(typeof(AmtProfile))]
        [BuiltInRoleAuthorizationFilter(RolesRepository.RoleEnum.GlobalAdministrator, RolesRepository.RoleEnum.TenantAdministrator)]
        [ScopeAuthorizationFilter(CC_ScopeEnum.TenantManager)]
        public IHttpActionResult Put(int amtProfileId, [FromBody] AmtProfile putProfile)
        {
            // The route ID is checked first, so 0 or a negative ID returns 400 before the body is
            // examined.
            if (amtProfileId <= 0)
            {
                return BadRequest(ExtendedError.Create(ErrorCode.AMTPROFILE_ID_INVALID_400).ToString());
            }
            // A missing body returns MODEL_CANNOT_BE_NULL_400 before validation.
            if (putProfile == null)
            {
                return BadRequest(ExtendedError.Create(ErrorCode.MODEL_CANNOT_BE_NULL_400).ToString());
            }
            // Binding and validation errors are returned as the ModelState dictionary.
            if (!ModelState.IsValid)
            {
                return BadRequest(ModelState);
            }
            // The body must name the same profile as the route. For example, PUT .../7 with
            // AmtProfileId 8 returns a bare 400.
            if (putProfile.AmtProfileId != amtProfileId)
            {
                return BadRequest();
            }

            // The same 15-proxy limit as Post; Count() here is the LINQ extension.
            if (putProfile.Proxies != null && putProfile.Proxies.Count() > 15)
            {
                return BadRequest(ExtendedError.Create(ErrorCode.PROXY_LIMIT_EXCEEDED).ToString());
            }

            // Handle CIRA settings
            if (putProfile.CIRASettings == null)
            {
                // With no CIRA settings, the tunnel is set off so the code below and the mapper
                // can rely on a non-null CIRASettings.
                putProfile.CIRASettings = new CIRASettings()
                {
                    CIRATunnel = false
                };
            }
            else if (!putProfile.CIRASettings.CIRATunnel)
            {
                // With the tunnel off, AlwaysUseCira is forced false, so the AlwaysUseCira suffix
                // branch below cannot run for a tunnel-less profile.
                putProfile.CIRASettings.AlwaysUseCira = false;
            }

            if (putProfile.Proxies == null)
            {
                // An empty list replaces null so the mapper always receives a proxy list.
                putProfile.Proxies = new List<Proxy>();
            }

            // The name is trimmed before mapping, so both the stored name and the name-conflict
            // lookup use the trimmed form.
            putProfile.Name = putProfile.Name.Trim();
            // Caller info is resolved after the body checks; the mapper reads the caller's tenant
            // ID from it.
            CallerUserInfo callerInfo = _callerInfoHelper.GetCallerUserInfo(this.RequestContext.Principal.Identity);
            // The full-model mapper also copies AmtProfileId, which equals the route ID after the
            // check above.
            AMTProfile profile = GetMappedProfile(putProfile, callerInfo);
            // Null means the mapper caught and logged an exception; the request gets a bare 400.
            if (profile == null)
            {
                return BadRequest();
            }

            // Unlike Post, the Wi-Fi rules below run inside the try, after mapping, so an
            // exception while checking them becomes 500.
            try
            {
                // Same rule as Post: NoSetup with any selected Wi-Fi setup returns 400.
                if (putProfile.WiFiConnectionSettings.WiFiConnectionEnabledConfiguration == WiFiConnectionConfigurationType.NoSetup)
                {
                    if (putProfile.WiFiConnectionSettings.WiFiSetups != null && putProfile.WiFiConnectionSettings.WiFiSetups.Count > 0)
                    {
                        return BadRequest(ExtendedError.Create(ErrorCode.WIFISETUP_NOT_ENABLED_BUT_WIFISETUPID_SELECTED_400).ToString());
                    }
                }
                // Same rule as Post: SetupEnabled with no selected Wi-Fi setup returns 400.
                if (putProfile.WiFiConnectionSettings.WiFiConnectionEnabledConfiguration == WiFiConnectionConfigurationType.SetupEnabled)
                {
                    if (putProfile.WiFiConnectionSettings.WiFiSetups == null || putProfile.WiFiConnectionSettings.WiFiSetups.Count == 0)
                    {
                        return BadRequest(ExtendedError.Create(ErrorCode.WIFISETUP_ENABLED_BUT_NO_WIFISETUPID_SELECTED_400).ToString());
                    }
                }
                // The existence and OU checks run only when Wi-Fi setups were selected, so a
                // wired-only 802.1X reference is not OU-checked here.
                if (profile.WiFiConnectionSettings.WiFiSetupLookupKeys.Count > 0)
                {
                    // IDs are validated against the caller's tenant before the OU check loads them
                    // one by one.
                    if (!_wifiSetupRepository.WifiSetupIdsExistInDB(profile.WiFiConnectionSettings.WiFiSetupLookupKeys, callerInfo.tenantId.Value))
                    {
                        return BadRequest(ExtendedError.Create(ErrorCode.WIFISETUP_IDS_NOT_IN_DATABASE_400).ToString());
                    }

                    // Inconsistent organization units across the referenced 802.1X setups return
                    // the specific 400 code; repository failures throw into the catch.
                    ErrorCode ouErrorCode = OrganizationUnitValidation(profile, callerInfo);
                    if (ouErrorCode != ErrorCode.SUCCESS)
                    {
                        // Only the profile name is logged; the client gets the specific error code
                        // returned by the check.
                        WebApiLogger.GetNLogger(callerInfo.userId).Error("The specified 802.1x setups for the profile " + profile.Name + " do not have a matching OU configuration.");
                        return BadRequest(ExtendedError.Create(ouErrorCode).ToString());
                    }
                }

                // Verify ID matches existing profile
                var getProfileIdResult = _amtProfileRepository.GetAMTProfileById(callerInfo.tenantId.Value, amtProfileId);

                // The profile's existence is checked after the reference checks. A request with
                // bad Wi-Fi IDs for a missing profile therefore gets 400, not 404.
                if (!getProfileIdResult.Success && getProfileIdResult.Message.Contains("Unexpected exception"))
                {
                    WebApiLogger.GetNLogger(callerInfo.userId).Error(string.Format("Error occured while getting the amt profile By Id{0}:{1}", amtProfileId, getProfileIdResult.Message));
                    // The repository message goes to the log and the client gets a bare 500.
                    return InternalServerError();
                }
                else if (!getProfileIdResult.Success)
                {
                    // Any other lookup failure is reported as 404.
                    return NotFound();
                }

                // Check for existing profile with same name
                var getProfileByNameResult = _amtProfileRepository.GetAMTProfile(callerInfo.tenantId.Value, profile.Name);
                // A conflict exists only when the name belongs to a different profile, so saving a
                // profile under its own name passes. For example, profile 7 "Lab" saved again as
                // "Lab" passes, while profile 8 renamed to "Lab" returns 409.
                if (getProfileByNameResult.Success && ((AMTProfile)getProfileByNameResult.Result).ProfileId != amtProfileId)
                {
                    // The 409 carries the same name-conflict code as Post.
                    return ResponseMessage(Request.CreateErrorResponse(HttpStatusCode.Conflict, ExtendedError.Create(ErrorCode.AMTPROFILE_NAME_CONFLICT_409).ToString()));
                }

                // Maintain existing environment detection domain suffix if already set
                if (profile.CIRASettings.AlwaysUseCira)
                {
                    // The stored profile read for the existence check is reused here to see its
                    // previous CIRA state.
                    AMTProfile oldAmtProfile = (AMTProfile)getProfileIdResult.Result;
                    // The old suffix is kept only if the stored profile already had AlwaysUseCira
                    // on. Turning AlwaysUseCira on from off generates a new suffix, and a
                    // client-sent suffix is replaced either way.
                    if (oldAmtProfile.CIRASettings != null && oldAmtProfile.CIRASettings.AlwaysUseCira)
                    {
                        // This takes the suffix from the stored profile, discarding whatever the
                        // mapper copied from the body.
                        profile.CIRASettings.EnvironmentDetectionDomainSuffix = oldAmtProfile.CIRASettings.EnvironmentDetectionDomainSuffix;
                    }
                    else
                    {
                        // A new 16-letter suffix is generated when AlwaysUseCira is switched on.
                        // When AlwaysUseCira is off, the mapper's value stays: the client's suffix
                        // if the tunnel is on, otherwise an empty string.
                        profile.CIRASettings.EnvironmentDetectionDomainSuffix = _stringGenerator.GenerateAlphabeticLowerCaseString(EnvironmentSuffixLength);
                    }
                }

                // Update profile
                var addUpdateResult = _amtProfileRepository.AddUpdateAMTProfile(profile, callerInfo.userId, amtProfileId);
                // A failed update returns 500 without logging and without an audit entry.
                if (!addUpdateResult.Success)
                {
                    return InternalServerError();
                }

                // Log audit event for profile modification
                HttpCallerInfo httpCallerInfo = _emaAuditLogger.GetHttpCallerInfo(Request);
                // The entry records the route ID and the trimmed name; it is written only after a
                // successful update.
                _emaAuditLogger.LogAudit(new EmaAuditLogEntry()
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
                    Event = "Modified AMT Profile '" + putProfile.Name + "'",
                    ExecutionStartTimeUtc = _execStartTime,
                    ExecutionEndTimeUtc = DateTime.UtcNow
                });

                // The response is built from the saved in-memory object, so it shows the suffix
                // chosen above rather than a re-read value.
                var response = GetMappedAmtProfileFromDBObjectToModel(profile, callerInfo);
                return Ok(response);
            }
            catch (Exception ex)
            {
                // Exceptions, including InvalidOperationException from the OU checks, are logged
                // by message and returned as 500.
                WebApiLogger.GetNLogger(callerInfo.userId).Error(ex.Message);
                return InternalServerError();
            }
        }

        // Deletes an AMT profile by ID.
        // Requires GlobalAdministrator or TenantAdministrator role and modify permissions.
        // <param name="amtProfileId">ID of profile to delete</param>
        // <returns>No content on success, or appropriate error status</returns>
        [Route("{amtProfileId?}")]
        [HttpDelete]
        [ResponseType(typeof(void))]
        [BuiltInRoleAuthorizationFilter(RolesRepository.RoleEnum.GlobalAdministrator, RolesRepository.RoleEnum.TenantAdministrator)]
        [ScopeAuthorizationFilter(CC_ScopeEnum.TenantManager)]
        public IHttpActionResult Delete(int amtProfileId)
        {
            // Invalid IDs are rejected before the caller is resolved or the repository is touched.
            if (amtProfileId <= 0)
            {
                return BadRequest(ExtendedError.Create(ErrorCode.AMTPROFILE_ID_INVALID_400).ToString());
            }
            // Caller info is needed for the tenant-scoped read and delete and for the audit entry.
            CallerUserInfo callerInfo = _callerInfoHelper.GetCallerUserInfo(this.RequestContext.Principal.Identity);

            // Check if profile is linked to any endpoint groups.
            var meshResult = _amtProfileRepository.GetMeshesByProfileId(amtProfileId);

            // The endpoint-group lookup takes only the profile ID, and its Result is cast to a
            // dictionary. Deletion is blocked with 409 only when the lookup succeeds and returns
            // at least one entry; a failed lookup does not block it.
            if (meshResult.Success && ((Dictionary<byte[], string>)meshResult.Result).Count > 0)
            {
                // This conflict means endpoint groups still reference the profile.
                return ResponseMessage(Request.CreateErrorResponse(HttpStatusCode.Conflict, ExtendedError.Create(ErrorCode.AMTPROFILE_STILL_LINKED_TO_ENDPOINTGROUP_CONFLICT_409).ToString()));
            }

            // The profile is read before deleting it, so its name is still available for the audit
            // entry after it is gone. The success of this read is not checked here.
            var profileResult = _amtProfileRepository.GetAMTProfileById(callerInfo.tenantId.Value, amtProfileId);
            // The delete is scoped by tenant ID as well as profile ID.
            var deleteProfileResult = _amtProfileRepository.DeleteAMTProfileByIdAndTenantId(amtProfileId, callerInfo.tenantId.Value);

            // As elsewhere, only the "Unexpected exception" message text maps to 500.
            if (!deleteProfileResult.Success && deleteProfileResult.Message.Contains("Unexpected exception"))
            {
                // The log includes the ID and the repository message.
                WebApiLogger.GetNLogger(callerInfo.userId).Error(string.Format("Failed to delete AMT profile Id {0}: {1}", amtProfileId, deleteProfileResult.Message));
                return InternalServerError();
            }
            else if (!deleteProfileResult.Success)
            {
                // A Result equal to DbReturn.Nothing means nothing was deleted for this tenant and
                // ID, and is reported as 404.
                if (deleteProfileResult.Result.Equals(DbReturn.Nothing))
                {
                    return NotFound();
                }
                else if (deleteProfileResult.Message.Contains("The profile cannot be deleted because it is in use"))
                {
                    // The repository's in-use message is mapped to a separate 409 code, distinct
                    // from the endpoint-group conflict above.
                    return ResponseMessage(Request.CreateErrorResponse(HttpStatusCode.Conflict, ExtendedError.Create(ErrorCode.AMTPROFILE_STILL_LINKED_TO_INTELAMTSETUP_CONFLICT_409).ToString()));
                }
                // Any other delete failure is logged and returned as 500.
                WebApiLogger.GetNLogger(callerInfo.userId).Error(string.Format("Error occured while deleting the amt profile By Id{0}:{1}", amtProfileId, deleteProfileResult.Message));
                return InternalServerError();
            }

            // The profile read before the delete supplies the name for the audit entry.
            var profile = (AMTProfile)profileResult.Result;

            // Auditing happens only after a successful delete.
            HttpCallerInfo httpCallerInfo = _emaAuditLogger.GetHttpCallerInfo(Request);

            _emaAuditLogger.LogAudit(new EmaAuditLogEntry()
            {
                Source = LogEventSource.WebApi,
                Action = LogEventAction.DeleteAmtProfile,
                TenantId = callerInfo.tenantId,
                Uri = httpCallerInfo.Uri,
                ResourceId = amtProfileId.ToString(),
                ResourceType = LogResourceType.AMTPROFILE,
                ResourceName = profile.Name,
                CallerId = callerInfo.userId,
                CallerName = callerInfo.userName,
                CallerIpAddress = httpCallerInfo.CallerIPAddress,
                CallerUserAgent = httpCallerInfo.CallerUserAgent,
                Event = "Deleted AMT Profile '" + profile.Name + "'",
                ExecutionStartTimeUtc = _execStartTime,
                ExecutionEndTimeUtc = DateTime.UtcNow
            });
            // A successful delete returns 204 with no body.
            return StatusCode(HttpStatusCode.NoContent);
        }

        // Maps a full AMT profile model to internal profile object
        // <param name="postedProfile">Profile data from client</param>
        // <param name="userInfo">Information about requesting user</param>
        // <returns>Internal profile object</returns>
        private static AMTProfile GetMappedProfile(AmtProfile postedProfile, CallerUserInfo userInfo)
        {
            // Any exception while mapping, such as a missing nested settings object or a caller
            // without a tenant, is caught below and turned into a null return.
            AMTProfile profile = new AMTProfile();
            try
            {
                // Copied from the body, which Put has already checked equals the route ID.
                profile.ProfileId = postedProfile.AmtProfileId;
                profile.Name = postedProfile.Name;
                profile.Description = postedProfile.Description;
                // The tenant comes from the caller, not from the body, so any tenant value in the
                // posted model is ignored.
                profile.TenantId = userInfo.tenantId.Value;
                profile.TlsAuthType = postedProfile.TlsAuthType;

                // Put always sets CIRASettings before calling, so the null branch leaves
                // CIRASettings unset only if called from elsewhere.
                if (postedProfile.CIRASettings != null)
                {
                    // The suffix defaults to an empty string, so a tunnel-off profile stores ""
                    // even if the client sent a suffix.
                    string environmentDetectionDomainSuffix = "";
                    // With the tunnel on, the client's suffix is copied; Put may then replace it
                    // when AlwaysUseCira is on.
                    if (postedProfile.CIRASettings.CIRATunnel)
                    {
                        environmentDetectionDomainSuffix = postedProfile.CIRASettings.EnvironmentDetectionDomainSuffix;
                    }

                    profile.CIRASettings = new MeshServersCommon.Manageability.AMT.Profiles.ConfigurationItems.CIRASettings
                    {
                        CIRATunnel = postedProfile.CIRASettings.CIRATunnel,
                        AlwaysUseCira = postedProfile.CIRASettings.AlwaysUseCira,
                        EnvironmentDetectionDomainSuffix = environmentDetectionDomainSuffix
                    };
                }

                // The list is created even when no proxies were posted, so the repository object
                // always has a non-null list.
                var proxies = new List<MeshServersCommon.code.Manageability.AMT.Profiles.ConfigurationItems.Proxy>();
                if (postedProfile.Proxies != null)
                {
                    // Map Proxy Settings if they are not null
                    proxies.AddRange(postedProfile.Proxies
                        .Select(proxy => new MeshServersCommon.code.Manageability.AMT.Profiles.ConfigurationItems.Proxy
                        {
                            AccessInfo = proxy.AccessInfo,
                            InfoFormat = (ushort)proxy.InfoFormat,
                            Port = proxy.Port,
                            DNSSuffix = proxy.DNSSuffix
                        }));
                }

                // Each proxy's InfoFormat enum is stored as a ushort; the reverse mapper casts it
                // back.
                profile.Proxies = proxies;

                // Map IP Settings
                profile.IpSettings = new MeshServersCommon.Manageability.AMT.Profiles.ConfigurationItems.IPSettings()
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
                // map power configuration
                profile.PowerPackageSettings = new MeshServersCommon.Manageability.AMT.Profiles.ConfigurationItems.Power
                {
                    PowerActiveOn = postedProfile.PowerPackageSettings.PowerActiveOn,
                    PowerStateIdleTimeoutInMinutes = postedProfile.PowerPackageSettings.PowerStateIdleTimeoutInMinutes ?? MaximumPowerStateIdleTimeoutInMinutes
                };

                // Map FQDN settings
                profile.FqdnSettings = new MeshServersCommon.Manageability.AMT.Profiles.ConfigurationItems.FQDNSettings()
                {
                    FqdnSource = postedProfile.FqdnSettings.FqdnSource
                };

                // Map each WiFiConnectionSetting.
                profile.WiFiConnectionSettings = new MeshServersCommon.Manageability.AMT.Profiles.ConfigurationItems.WiFiConnection();
                // The four Wi-Fi connection flags are copied one by one; the setup IDs are handled
                // separately below.
                profile.WiFiConnectionSettings.AMTHostWiFiSyncEnabled = postedProfile.WiFiConnectionSettings.AMTHostWiFiSyncEnabled;
                // The configuration type checked by Put's Wi-Fi rules is stored unchanged.
                profile.WiFiConnectionSettings.WiFiConnectionEnabledConfiguration = postedProfile.WiFiConnectionSettings.WiFiConnectionEnabledConfiguration;
                // Copied as posted.
                profile.WiFiConnectionSettings.WiFiEnabledInPowerState = postedProfile.WiFiConnectionSettings.WiFiEnabledInPowerState;
                // Copied as posted.
                profile.WiFiConnectionSettings.UEFIWiFiProfileShareEnabled = postedProfile.WiFiConnectionSettings.UEFIWiFiProfileShareEnabled;
                // Map wifi setups
                if (postedProfile.WiFiConnectionSettings.WiFiSetups != null && postedProfile.WiFiConnectionSettings.WiFiSetups.Count > 0)
                {
                    // The repository keeps lookup keys as boxed objects, so each int ID is boxed
                    // into this list.
                    List<object> wiFiSetupIds = new List<object>();
                    // Each posted ID is read as an int and added in the posted order.
                    foreach (int wiFiSetuplookupkey in postedProfile.WiFiConnectionSettings.WiFiSetups)
                    {
                        // Duplicate IDs are kept as posted.
                        wiFiSetupIds.Add(wiFiSetuplookupkey);
                    }
                    // This is set only for a non-empty list; otherwise the repository object keeps
                    // whatever WiFiConnection was constructed with.
                    profile.WiFiConnectionSettings.WiFiSetupLookupKeys = wiFiSetupIds;
                }


                // Map Manegement Interface Settings
                profile.ManagementInterfacesSettings = new MeshServersCommon.Manageability.AMT.Profiles.ConfigurationItems.ManagementInterfaces()
                {
                    IDEREnabled = postedProfile.ManagementInterfacesSettings.IDEREnabled,
                    SOLEnabled = postedProfile.ManagementInterfacesSettings.SOLEnabled,
                    KVMInterfaceState = postedProfile.ManagementInterfacesSettings.KVMInterfaceState,
                    UserConsentDisplayTimeout = postedProfile.ManagementInterfacesSettings.UserConsentDisplayTimeout,
                    UserConsentRequired = postedProfile.ManagementInterfacesSettings.UserConsentRequired,
                    WebUIServiceEnabledState = postedProfile.ManagementInterfacesSettings.WebUIServiceEnabledState,
                    AdvancedBootOptions = GetBootOptionsFromSettings(postedProfile.ManagementInterfacesSettings)
                };

                //  Wired 802.1X Lookup key type.
                profile.Wired802_1XSettings = new MeshServersCommon.Manageability.AMT.Profiles.ConfigurationItems.Wired802_1X()
                {
                    _802_1Setup_DBLookupKey = postedProfile.Wired802_1XSettings?._802_1Setup_DBLookupKey
                };
            }
            catch (Exception ex)
            {
                // The exception message is logged under the caller's user ID.
                WebApiLogger.GetNLogger(userInfo.userId).Error(ex.Message);
                // Null tells Put to reject the request with 400.
                return null;
            }

            // The mapped object still has no suffix decision for AlwaysUseCira; Put applies that
            // after loading the stored profile.
            return profile;
        }

        // Maps a new profile request model to internal profile object
        // <param name="postedProfile">Profile data from client</param>
        // <param name="userInfo">Information about requesting user</param>
        // <returns>Internal profile object</returns>
        private static AMTProfile GetMappedProfileNew(AmtProfileNew postedProfile, CallerUserInfo userInfo)
        {
            // Same mapping as GetMappedProfile except that no ProfileId is copied, because a new
            // profile gets its ID from the repository on insert.
            AMTProfile profile = new AMTProfile();
            try
            {
                // Post trims the name before calling, so the duplicate lookup and the stored name
                // agree.
                profile.Name = postedProfile.Name;
                profile.Description = postedProfile.Description;
                // The tenant comes from the caller; the new-profile model supplies none.
                profile.TenantId = userInfo.tenantId.Value;
                profile.TlsAuthType = postedProfile.TlsAuthType;

                // Post always fills CIRASettings before calling, so this branch is always taken
                // from there.
                if (postedProfile.CIRASettings != null)
                {
                    // With the tunnel off, the suffix is stored as "".
                    string environmentDetectionDomainSuffix = "";
                    if (postedProfile.CIRASettings.CIRATunnel)
                    {
                        // With the tunnel on, this copies either the client's suffix or the one
                        // Post just generated for AlwaysUseCira.
                        environmentDetectionDomainSuffix = postedProfile.CIRASettings.EnvironmentDetectionDomainSuffix;
                    }

                    profile.CIRASettings = new MeshServersCommon.Manageability.AMT.Profiles.ConfigurationItems.CIRASettings
                    {
                        CIRATunnel = postedProfile.CIRASettings.CIRATunnel,
                        AlwaysUseCira = postedProfile.CIRASettings.AlwaysUseCira,
                        EnvironmentDetectionDomainSuffix = environmentDetectionDomainSuffix
                    };
                }

                // Always a non-null list, even if no proxies were posted.
                var proxies = new List<MeshServersCommon.code.Manageability.AMT.Profiles.ConfigurationItems.Proxy>();
                if (postedProfile.Proxies != null)
                {
                    // Map Proxy Settings if they are not null
                    proxies.AddRange(postedProfile.Proxies
                        .Select(proxy => new MeshServersCommon.code.Manageability.AMT.Profiles.ConfigurationItems.Proxy
                        {
                            AccessInfo = proxy.AccessInfo,
                            InfoFormat = (ushort)proxy.InfoFormat,
                            Port = proxy.Port,
                            DNSSuffix = proxy.DNSSuffix
                        }));
                }

                // Proxy formats are stored as ushort values.
                profile.Proxies = proxies;

                // Map IP Settings
                profile.IpSettings = new MeshServersCommon.Manageability.AMT.Profiles.ConfigurationItems.IPSettings()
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
                // map power configuration
                profile.PowerPackageSettings = new MeshServersCommon.Manageability.AMT.Profiles.ConfigurationItems.Power
                {
                    PowerActiveOn = postedProfile.PowerPackageSettings.PowerActiveOn,
                    PowerStateIdleTimeoutInMinutes = postedProfile.PowerPackageSettings.PowerStateIdleTimeoutInMinutes ?? MaximumPowerStateIdleTimeoutInMinutes  //65535 is the maximum allowed value
                };

                // Map FQDN settings
                profile.FqdnSettings = new MeshServersCommon.Manageability.AMT.Profiles.ConfigurationItems.FQDNSettings()
                {
                    FqdnSource = postedProfile.FqdnSettings.FqdnSource
                };

                // Map each WiFiConnectionSetting.
                profile.WiFiConnectionSettings = new MeshServersCommon.Manageability.AMT.Profiles.ConfigurationItems.WiFiConnection();
                // The Wi-Fi connection flags are copied as posted.
                profile.WiFiConnectionSettings.AMTHostWiFiSyncEnabled = postedProfile.WiFiConnectionSettings.AMTHostWiFiSyncEnabled;
                // Post has already checked this value against the selected setups.
                profile.WiFiConnectionSettings.WiFiConnectionEnabledConfiguration = postedProfile.WiFiConnectionSettings.WiFiConnectionEnabledConfiguration;
                // Copied as posted.
                profile.WiFiConnectionSettings.WiFiEnabledInPowerState = postedProfile.WiFiConnectionSettings.WiFiEnabledInPowerState;
                // Copied as posted.
                profile.WiFiConnectionSettings.UEFIWiFiProfileShareEnabled = postedProfile.WiFiConnectionSettings.UEFIWiFiProfileShareEnabled;
                // Map wifi setups
                if (postedProfile.WiFiConnectionSettings.WiFiSetups != null && postedProfile.WiFiConnectionSettings.WiFiSetups.Count > 0)
                {
                    // IDs are boxed into objects because the repository keeps lookup keys as
                    // List<object>.
                    List<object> wiFiSetupIds = new List<object>();
                    foreach (int wiFiSetuplookupkey in postedProfile.WiFiConnectionSettings.WiFiSetups)
                    {
                        // Order and duplicates are kept as posted.
                        wiFiSetupIds.Add(wiFiSetuplookupkey);
                    }
                    // Post checks this list's Count, so the list must be non-null when no setups
                    // are posted.
                    profile.WiFiConnectionSettings.WiFiSetupLookupKeys = wiFiSetupIds;
                }


                // Map Manegement Interface Settings
                profile.ManagementInterfacesSettings = new MeshServersCommon.Manageability.AMT.Profiles.ConfigurationItems.ManagementInterfaces()
                {
                    IDEREnabled = postedProfile.ManagementInterfacesSettings.IDEREnabled,
                    SOLEnabled = postedProfile.ManagementInterfacesSettings.SOLEnabled,
                    KVMInterfaceState = postedProfile.ManagementInterfacesSettings.KVMInterfaceState,
                    UserConsentDisplayTimeout = postedProfile.ManagementInterfacesSettings.UserConsentDisplayTimeout,
                    UserConsentRequired = postedProfile.ManagementInterfacesSettings.UserConsentRequired,
                    WebUIServiceEnabledState = postedProfile.ManagementInterfacesSettings.WebUIServiceEnabledState,
                    AdvancedBootOptions = GetBootOptionsFromSettings(postedProfile.ManagementInterfacesSettings)
                };

                //  Wired 802.1X Lookup key type.
                profile.Wired802_1XSettings = new MeshServersCommon.Manageability.AMT.Profiles.ConfigurationItems.Wired802_1X()
                {
                    _802_1Setup_DBLookupKey = postedProfile.Wired802_1XSettings?._802_1Setup_DBLookupKey
                };
            }
            catch (Exception ex)
            {
                // Exceptions are logged and null is returned, so the caller can reject the
                // request.
                WebApiLogger.GetNLogger(userInfo.userId).Error(ex.Message);
                // Post turns the null into a bare 400.
                return null;
            }

            // The returned object has ProfileId unset until Post copies in the ID returned by the
            // insert.
            return profile;
        }
        /// <summary>
        /// Converts a repository AMTProfile into the API model for responses; any exception is
        /// logged and null is returned. Stored boot options are decoded into two flags by integer
        /// comparison: 32771 sets both flags, 32769 sets only OneClickRecoveryEnabled, 32770 sets
        /// only RemotePlatformEraseEnabled, and any other value sets neither. Wi-Fi setup keys are
        /// unboxed with ConvertToInt, so a key that is not a boxed int throws and the whole mapping
        /// returns null.
        /// </summary>
        private static AmtProfile GetMappedAmtProfileFromDBObjectToModel(AMTProfile dbObject, CallerUserInfo userInfo)
        {
            try
            {
                // Nested objects other than CIRA, proxies and wired 802.1X are read without null
                // checks, so a missing one throws into the catch.
                AmtProfile amtProfile = new AmtProfile();
                // Mapping simple properties
                amtProfile.AmtProfileId = dbObject.ProfileId;
                // The name is returned as stored, which Post and Put trim before saving.
                amtProfile.Name = dbObject.Name;
                amtProfile.Description = dbObject.Description;
                // The numeric tenant ID is exposed as a string in the API model.
                amtProfile.TenantId = dbObject.TenantId.ToString();
                // Copied as stored.
                amtProfile.TlsAuthType = dbObject.TlsAuthType;

                // Mapping CIRA settings
                if (dbObject.CIRASettings != null)
                {
                    // Without stored CIRA settings, the response has no CIRASettings object.
                    amtProfile.CIRASettings = new CIRASettings()
                    {
                        CIRATunnel = dbObject.CIRASettings.CIRATunnel,
                        AlwaysUseCira = dbObject.CIRASettings.AlwaysUseCira,
                        EnvironmentDetectionDomainSuffix = dbObject.CIRASettings.EnvironmentDetectionDomainSuffix
                    };
                }

                // Mapping proxy settings
                if (dbObject.Proxies != null)
                {
                    // Each stored ushort InfoFormat is cast back to the AmtProxyFormats enum,
                    // reversing the request mappers.
                    var proxySettings = dbObject.Proxies.Select(proxy => new Proxy()
                    {
                        AccessInfo = proxy.AccessInfo,
                        InfoFormat = (Proxy.AmtProxyFormats)proxy.InfoFormat,
                        Port = proxy.Port,
                        DNSSuffix = proxy.DNSSuffix
                    }).ToList();
                    // Proxies stay unset in the response when the stored list is null.
                    amtProfile.Proxies = proxySettings;
                }

                // Mapping IP settings
                amtProfile.IpSettings = new IPSettings()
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

                // Mapping Power settings
                amtProfile.PowerPackageSettings = new Power()
                {
                    PowerActiveOn = dbObject.PowerPackageSettings.PowerActiveOn,
                    PowerStateIdleTimeoutInMinutes = dbObject.PowerPackageSettings.PowerStateIdleTimeoutInMinutes
                };
                // Mapping FQDN settings
                amtProfile.FqdnSettings = new FQDNSettings()
                {
                    FqdnSource = dbObject.FqdnSettings.FqdnSource
                };

                // Mapping WiFiConnection settings
                amtProfile.WiFiConnectionSettings = new WiFiConnection()
                {
                    AMTHostWiFiSyncEnabled = dbObject.WiFiConnectionSettings.AMTHostWiFiSyncEnabled,
                    WiFiConnectionEnabledConfiguration = dbObject.WiFiConnectionSettings.WiFiConnectionEnabledConfiguration,
                    WiFiEnabledInPowerState = dbObject.WiFiConnectionSettings.WiFiEnabledInPowerState,
                    UEFIWiFiProfileShareEnabled = dbObject.WiFiConnectionSettings.UEFIWiFiProfileShareEnabled,
                    // Ensure WiFiSetups are correctly converted from object to int
                    WiFiSetups = dbObject.WiFiConnectionSettings.WiFiSetupLookupKeys.ConvertAll(new Converter<object, int>(ConvertToInt))
                };

                // Mapping ManagementInterfaces settings
                amtProfile.ManagementInterfacesSettings = new ManagementInterfaces()
                {
                    IDEREnabled = dbObject.ManagementInterfacesSettings.IDEREnabled,
                    KVMInterfaceState = dbObject.ManagementInterfacesSettings.KVMInterfaceState,
                    SOLEnabled = dbObject.ManagementInterfacesSettings.SOLEnabled,
                    UserConsentDisplayTimeout = dbObject.ManagementInterfacesSettings.UserConsentDisplayTimeout,
                    UserConsentRequired = dbObject.ManagementInterfacesSettings.UserConsentRequired,
                    WebUIServiceEnabledState = dbObject.ManagementInterfacesSettings.WebUIServiceEnabledState,
                    OneClickRecoveryEnabled = ((int)dbObject.ManagementInterfacesSettings.AdvancedBootOptions == 32771 ||
                                            (int)dbObject.ManagementInterfacesSettings.AdvancedBootOptions == 32769), // AdvancedBootOptions.OcrOnly | AdvancedBootOptions.OcrAndRpe
                    RemotePlatformEraseEnabled = ((int)dbObject.ManagementInterfacesSettings.AdvancedBootOptions == 32771 ||
                                                    (int)dbObject.ManagementInterfacesSettings.AdvancedBootOptions == 32770) // AdvancedBootOptions.RpeOnly | AdvancedBootOptions.OcrAndRpe
                };
                // A missing wired settings object and a missing lookup key both map to a null key
                // in the response.
                amtProfile.Wired802_1XSettings = new Wired802_1X()
                {
                    _802_1Setup_DBLookupKey = (dbObject.Wired802_1XSettings != null && dbObject.Wired802_1XSettings._802_1Setup_DBLookupKey != null) ? (int?)dbObject.Wired802_1XSettings._802_1Setup_DBLookupKey : null
                };
                // Reached only if every nested mapping succeeded.
                return amtProfile;
            }
            catch (Exception ex)
            {
                // Only the message is logged; callers receive null.
                WebApiLogger.GetNLogger(userInfo.userId).Error(ex.Message);
            }

            // Reached only after an exception; callers pass this null straight to Ok.
            return null;
        }

        /// <summary>
        /// Unboxes one stored lookup key for List.ConvertAll. Only a boxed int succeeds; a boxed
        /// long or a string throws InvalidCastException.
        /// </summary>
        public static int ConvertToInt(object i)
        {
            // This is an unboxing cast, not a numeric conversion.
            return (int)i;
        }

        // This method determines the advanced boot options based on the management interface settings provided.
        // It returns a specific option based on the combination of enabled recovery features.
        // <param name="managementInterfaceSettings">The profile's management interface settings.</param>
        // <returns>Returns a specific AdvancedBootOptions enum value based on the enabled booting options (OneClickRecoveryEnabled, RemotePlatformEraseEnabled).</returns>
        private static AdvancedBootOptions GetBootOptionsFromSettings(ManagementInterfaces managementInterfaceSettings)
        {
            // Checks run in this order, so both flags on always yields OcrAndRpe before the
            // single-flag cases are tested.
            if (managementInterfaceSettings.OneClickRecoveryEnabled && managementInterfaceSettings.RemotePlatformEraseEnabled)
            {
                return AdvancedBootOptions.OcrAndRpe;
            }
            else if (managementInterfaceSettings.OneClickRecoveryEnabled)
            {
                // One-click recovery alone.
                return AdvancedBootOptions.OcrOnly;
            }
            else if (managementInterfaceSettings.RemotePlatformEraseEnabled)
            {
                // Remote platform erase alone.
                return AdvancedBootOptions.RpeOnly;
            }

            // Default option if none of the above are enabled
            return AdvancedBootOptions.OcrAndRpeDisabled;
        }

        /// <summary>
        /// Checks that every 802.1X setup the profile references, the wired one plus those behind
        /// its Wi-Fi setups, has one organization unit. The wired setup is checked first and its
        /// unit is passed on as the value the Wi-Fi setups must match. A missing setup returns
        /// _802_1X_SETUP_ID_DOESNT_EXIST_400, and a failed repository call throws
        /// InvalidOperationException for the caller's catch.
        /// </summary>
        private ErrorCode OrganizationUnitValidation(AMTProfile profile, CallerUserInfo userInfo)
        {
            // An empty string means no organization unit has been fixed yet, and
            // ValidateWifiProfilesOU reads it that way.
            string wiredOrganizationUnit = "";
            // Without a wired 802.1X setup, the first Wi-Fi setup with an 802.1X reference fixes
            // the unit.
            if (profile.Wired802_1XSettings._802_1Setup_DBLookupKey != null)
            {
                // The setup is looked up within the caller's tenant only.
                var _802_1SetupResult = _ieee802_1Repository.Get802_1SetupById((int)profile.Wired802_1XSettings._802_1Setup_DBLookupKey, userInfo.tenantId.Value);
                if (!_802_1SetupResult.Success)
                {
                    // A failed lookup throws rather than returning a code, so Post and Put report
                    // it as 500.
                    throw new InvalidOperationException(_802_1SetupResult.Message);
                }
                // A successful lookup with no result means the referenced setup does not exist,
                // which is a client error.
                if (_802_1SetupResult.Result == null)
                {
                    return ErrorCode._802_1X_SETUP_ID_DOESNT_EXIST_400;
                }
                // The AD integration organization unit of the wired setup becomes the reference
                // value.
                wiredOrganizationUnit = ((_802_1Setup)_802_1SetupResult.Result).Data.ADIntegrationSettings.OrganizationUnit;
            }

            // The Wi-Fi check's result, or SUCCESS, is the method's result.
            ErrorCode wifiErrorCode = ValidateWifiProfilesOU(profile.WiFiConnectionSettings.WiFiSetupLookupKeys, userInfo, wiredOrganizationUnit);

            return wifiErrorCode;
        }
        /// <summary>
        /// Walks the Wi-Fi setups in order and checks each one's 802.1X organization unit against
        /// the running value. It returns at the first missing setup or mismatch, and returns
        /// SUCCESS otherwise, including for an empty list.
        /// </summary>
        private ErrorCode ValidateWifiProfilesOU(List<object> wifiSetupIds, CallerUserInfo userInfo, string organizationUnit)
        {

            // Each boxed key is unboxed to int by the foreach cast.
            foreach (int wifiSetupLookupKey in wifiSetupIds)
            {
                // Each setup is loaded again, within the caller's tenant, to read its 802.1X
                // reference.
                var wifiSetupResult = _wifiSetupRepository.GetById(wifiSetupLookupKey, userInfo.tenantId.Value);
                if (!wifiSetupResult.Success)
                {
                    // A failed load throws, and the caller's catch turns it into 500.
                    throw new InvalidOperationException(wifiSetupResult.Message);
                }

                // Result is cast to the repository Wi-Fi setup type.
                WiFiSetup wifiSetup = (WiFiSetup)wifiSetupResult.Result;
                // Wi-Fi setups with no 802.1X reference are skipped and do not affect the
                // organization unit.
                if (wifiSetup._802_1_SetupLookupKey != null)
                {
                    // The referenced 802.1X setup is loaded within the caller's tenant.
                    var _802_1SetupResult = _ieee802_1Repository.Get802_1SetupById((int)wifiSetup._802_1_SetupLookupKey, userInfo.tenantId.Value);
                    if (!_802_1SetupResult.Success)
                    {
                        // Repository failure throws rather than returning a code.
                        throw new InvalidOperationException(_802_1SetupResult.Message);
                    }
                    if (_802_1SetupResult.Result == null)
                    {
                        // A referenced 802.1X setup that cannot be found returns this code.
                        return ErrorCode._802_1X_SETUP_ID_DOESNT_EXIST_400;
                    }
                    // This setup's AD integration organization unit is compared with the running
                    // value.
                    string setOrganizationUnit = ((_802_1Setup)_802_1SetupResult.Result).Data.ADIntegrationSettings.OrganizationUnit;
                    // The first unit seen is adopted. For example, with no wired setup, Wi-Fi
                    // units "A" then "A" pass, while "A" then "B" returns a conflict at the second
                    // setup.
                    if (organizationUnit == "")
                    {
                        // The organization unit parameter is a local copy, so adopting a value
                        // here does not change the caller's variable.
                        organizationUnit = setOrganizationUnit;
                    }
                    else if (setOrganizationUnit != organizationUnit)
                    {
                        // The first mismatch stops the loop and returns the conflict code.
                        return ErrorCode._802_1X_SETUP_ORGANIZATIONUNIT_CONFLICT_400;
                    }

                }
            }
            // Reached when every 802.1X-backed Wi-Fi setup matched, or when none had an 802.1X
            // reference.
            return ErrorCode.SUCCESS;
        }
    }
}
