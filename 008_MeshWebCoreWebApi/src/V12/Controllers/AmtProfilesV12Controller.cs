/*
 * Serves the v12 REST endpoints under api/v12/amtProfiles that list, read, create, replace and
 * delete AMT profiles for the caller's tenant, each gated by role and scope filters. A create or
 * update request is validated and normalized in its Wi-Fi and CIRA sections, then mapped by
 * GetMappedProfileNew or GetMappedProfile into the storage AMTProfile that the profile repository
 * persists. The stored shape is mapped back by GetMappedAmtProfileFromDBObjectToModel for
 * responses. Before saving, create and update check that the referenced Wi-Fi setups exist and
 * that all referenced 802.1X setups share one organization unit. Successful writes and deletes
 * emit an audit entry whose start time is captured when the controller is constructed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web.Http;
using System.Web.Http.Description;
using System.Net;
using System.Net.Http;
using MeshServersCommon.code;
using static MeshServersCommon.code.Globals;
using MeshServersCommon.code.Logging;
using MeshServersCommon.code.Manageability.AMT.Repositories;
using static MeshServersCommon.MeshDatabase;
using MeshServersCommon.UserRoleSystem.Repositories;
using MeshWebCore.Common;
using MeshWebCore.WebApi.Filters;
using MeshServersCommon.Manageability.AMT.Profiles;
using MeshServersCommon.Manageability.AMT.Profiles.ConfigurationItems;
using MeshWebCore.WebApi.Helpers;
using MeshWebCore.WebApi.Loggers;
using MeshWebCore.WebApi.V12.Models;
using MeshWebCore.WebApi.V12.Models.Repositories;
using MeshInterface;
using ConfigItems = MeshServersCommon.Manageability.AMT.Profiles.ConfigurationItems;
using CIRASettings = MeshWebCore.WebApi.V12.Models.CIRASettings;
using IPSettings = MeshWebCore.WebApi.V12.Models.IPSettings;
using Power = MeshWebCore.WebApi.V12.Models.Power;
using FQDNSettings = MeshWebCore.WebApi.V12.Models.FQDNSettings;
using WiFiConnection = MeshWebCore.WebApi.V12.Models.WiFiConnection;
using ManagementInterfaces = MeshWebCore.WebApi.V12.Models.ManagementInterfaces;
using Wired802_1X = MeshWebCore.WebApi.V12.Models.Wired802_1X;

namespace MeshWebCore.WebApi.V12.Controllers
{
    /// <summary>
    /// Every action route below is relative to this prefix, so an empty route is the collection and
    /// {amtProfileId?} addresses one profile.
    /// </summary>
    [RouteMultiPrefix("api/v12/amtProfiles")]
    public class AmtProfilesV12Controller : ApiController
    {
        /// <summary>
        /// Number of characters in the lowercase alphabetic domain suffix generated when a profile
        /// uses CIRA in always-on mode; both Post and Put pass it to the string generator.
        /// </summary>
        public const uint EnvironmentSuffixLength = 16;

        /// <summary>
        /// Holds the tenant-scoped profile reads, the name lookup used for conflict checks, the
        /// insert or update call and the tenant-scoped delete.
        /// </summary>
        private readonly IAMTProfileRepository _amtProfileRepository;
        /// <summary>
        /// Used both to confirm that the selected Wi-Fi setup ids exist for the tenant and to load
        /// each setup when organization units are compared.
        /// </summary>
        private readonly IWifiSetupRepository _wifiSetupRepository;
        private readonly ICallerInfoHelper _callerInfoHelper;
        private readonly IEmaAuditLogger _emaAuditLogger;
        /// <summary>
        /// Set once in the constructor and reused as ExecutionStartTimeUtc in every audit entry, so
        /// the logged duration runs from controller creation to the moment the entry is built.
        /// </summary>
        private readonly DateTime _execStartTime;
        /// <summary>
        /// Produces the random CIRA environment detection suffix; its length is
        /// EnvironmentSuffixLength.
        /// </summary>
        private readonly IStringGenerator _stringGenerator;
        /// <summary>
        /// Loads 802.1X setups by id and tenant while organization units are validated.
        /// </summary>
        private readonly I802_1Repository _ieee802_1Repository;

        /// <summary>
        /// Each collaborator is stored as given and none is null-checked here, so a missing one
        /// surfaces only when an action first calls it.
        /// </summary>
        public AmtProfilesV12Controller(IAMTProfileRepository amtProfilesRepository, IWifiSetupRepository wifiSetupRepository, ICallerInfoHelper callerInfoHelper, IEmaAuditLogger emaAuditLogger, IStringGenerator stringGenerator, I802_1Repository ieee8021Repository)
        {
            _amtProfileRepository = amtProfilesRepository;
            _wifiSetupRepository = wifiSetupRepository;
            _callerInfoHelper = callerInfoHelper;
            _emaAuditLogger = emaAuditLogger;
            _execStartTime = DateTime.UtcNow;
            _stringGenerator = stringGenerator;
            _ieee802_1Repository = ieee8021Repository;
        }

        /// <summary>
        /// Gets all available AMT Profiles
        /// </summary>
        /// <returns>AMT Profile</returns>
        [Obsolete]
        [Route("")]
        [BuiltInRoleAuthorizationFilter(RolesRepository.RoleEnum.GlobalAdministrator,
                                        RolesRepository.RoleEnum.TenantAdministrator,
                                        RolesRepository.RoleEnum.EndpointGroupsCreator)]
        [ScopeAuthorizationFilter(CC_ScopeEnum.TenantManager,
                                  CC_ScopeEnum.EndpointManager)]
        [HttpGet]
        [ResponseType(typeof(List<AmtProfileSummary>))]
        public IHttpActionResult GetCollection()
        {
            // Assigned only inside the try block; every path that leaves the block without
            // assigning it returns early.
            List<AmtProfileSummary> profileSummaries;
            // The caller's identity comes from the request principal, and its tenantId scopes the
            // repository query below.
            var origUserInfo = _callerInfoHelper.GetCallerUserInfo(RequestContext.Principal.Identity);

            try
            {
                // Retrieve list from database.
                var result = _amtProfileRepository.GetAll(origUserInfo.tenantId.Value);
                // Only a failure whose message mentions an unexpected exception counts as a server
                // error; any other unsuccessful result still reaches the cast below.
                if (!result.Success && result.Message.Contains("Unexpected exception"))
                {
                    WebApiLogger.GetNLogger(origUserInfo.userId).Error("Error occured while getting all Amt profiles:" + result.Message);
                    return InternalServerError();
                }
                // The repository's Result is untyped, so the list type is asserted here; a value
                // of another type raises InvalidCastException, which the catch turns into 500. If
                // the repository returns an empty list, it goes out as 200 with an empty array.
                profileSummaries = (List<AmtProfileSummary>)result.Result;
            }
            catch (Exception ex)
            {
                // The user name is included so the log line identifies who made the failed
                // request, not just the id.
                WebApiLogger.GetNLogger(origUserInfo.userId).Error(ex, "the user " + origUserInfo.userName + " had Unexpected failure getting all the Amt Profiles from repository.");
                return InternalServerError();
            }

            // The summary list is returned exactly as the repository produced it, with no mapping
            // to another model.
            return Ok(profileSummaries);
        }

        [Obsolete("Proxies data moved out of the CIRASettings object in newer API")]
        [Route("{amtProfileId?}")]
        [BuiltInRoleAuthorizationFilter(RolesRepository.RoleEnum.GlobalAdministrator,
                                        RolesRepository.RoleEnum.TenantAdministrator,
                                        RolesRepository.RoleEnum.EndpointGroupsCreator)]
        [ScopeAuthorizationFilter(CC_ScopeEnum.TenantManager,
                                  CC_ScopeEnum.EndpointManager)]
        [HttpGet]
        [ResponseType(typeof(AmtProfile))]
        public IHttpActionResult GetAmtProfile(int amtProfileId)
        {
            // Ids must be positive; zero and negatives are rejected before any identity lookup or
            // repository call.
            if (amtProfileId <= 0)
            {
                return BadRequest(ExtendedError.Create(ErrorCode.AMTPROFILE_ID_INVALID_400).ToString());
            }

            // Every profile lookup is tenant-scoped, so a caller with no tenant gets 403 instead
            // of a query.
            var origUserInfo = _callerInfoHelper.GetCallerUserInfo(RequestContext.Principal.Identity);
            if (!origUserInfo.tenantId.HasValue)
            {
                return StatusCode(HttpStatusCode.Forbidden);
            }

            try
            {
                // Both the caller's tenant and the id are passed in; an unsuccessful result that
                // is not flagged as an unexpected exception is reported as 404 below.
                var result = _amtProfileRepository.GetAMTProfileById(origUserInfo.tenantId.Value, amtProfileId);
                // A repository crash is told apart from a plain miss only by the message text, so
                // changing that wording in the repository would turn crashes into 404 responses.
                if (!result.Success && result.Message.Contains("Unexpected exception"))
                {
                    WebApiLogger.GetNLogger(origUserInfo.userId).Error(string.Format("Error occured while getting the amt profile by Id{0}:{1}", amtProfileId, result.Message));
                    return InternalServerError();
                }

                // Any other failure, such as no matching id in the tenant, is treated as not
                // found.
                if (!result.Success)
                {
                    return NotFound();
                }
                // The mapper logs and returns null if it hits an exception, in which case Ok
                // carries a null body.
                var amtProfile = GetMappedAmtProfileFromDBObjectToModel((AMTProfile)result.Result, origUserInfo);
                return Ok(amtProfile);
            }
            catch (Exception e)
            {
                WebApiLogger.GetNLogger(origUserInfo.userId).Error("Error GetById Wifi Setup: " + e.Message);
                return InternalServerError();
            }
        }

        [Obsolete("Proxies data moved out of the CIRASettings object in newer API")]
        [Route("")]
        [HttpPost]
        [ResponseType(typeof(AmtProfile))]
        [BuiltInRoleAuthorizationFilter(RolesRepository.RoleEnum.GlobalAdministrator,
                                        RolesRepository.RoleEnum.TenantAdministrator)]
        [ScopeAuthorizationFilter(CC_ScopeEnum.TenantManager)]
        public IHttpActionResult Post(AmtProfileNew postedProfile)
        {
            // The null-body check runs before ModelState so that a missing body gets the specific
            // MODEL_CANNOT_BE_NULL error code instead of generic model errors.
            if (postedProfile == null)
            {
                return BadRequest(ExtendedError.Create(ErrorCode.MODEL_CANNOT_BE_NULL_400).ToString());
            }

            // Returns the model binder's validation errors as they are, without an ExtendedError
            // code.
            if (!ModelState.IsValid)
            {
                return BadRequest(ModelState);
            }

            // The name is trimmed before mapping and before the duplicate check, so a posted ' Lab
            // ' is stored as 'Lab' and collides with an existing 'Lab'.
            postedProfile.Name = postedProfile.Name.Trim();

            // NoSetup together with selected Wi-Fi setup ids is contradictory and rejected; under
            // NoSetup a null or empty list is accepted.
            if (postedProfile.WiFiConnectionSettings.WiFiConnectionEnabledConfiguration == ConfigItems.WiFiConnection.WiFiConnectionConfigurationType.NoSetup &&
                postedProfile.WiFiConnectionSettings.WiFiSetups != null && postedProfile.WiFiConnectionSettings.WiFiSetups.Count > 0)
            {
                return BadRequest(ExtendedError.Create(ErrorCode.WIFISETUP_NOT_ENABLED_BUT_WIFISETUPID_SELECTED_400).ToString());
            }

            // SetupEnabled requires at least one Wi-Fi setup id; configuration types other than
            // NoSetup and SetupEnabled are not checked against the list.
            if (postedProfile.WiFiConnectionSettings.WiFiConnectionEnabledConfiguration == ConfigItems.WiFiConnection.WiFiConnectionConfigurationType.SetupEnabled)
            {
                if (postedProfile.WiFiConnectionSettings.WiFiSetups == null || postedProfile.WiFiConnectionSettings.WiFiSetups.Count == 0)
                {
                    return BadRequest(ExtendedError.Create(ErrorCode.WIFISETUP_ENABLED_BUT_NO_WIFISETUPID_SELECTED_400).ToString());
                }
            }

            // Ensure validation of CIRA configuration

            // if the user has sent an invalid CIRA proxy list size
            if (postedProfile.CIRASettings != null &&
                postedProfile.CIRASettings.CIRAProxies != null &&
                postedProfile.CIRASettings.CIRAProxies.Count() > 15)
            {
                // Reached with 16 or more proxies; exactly 15 passes. This runs before the
                // defaulting below, so a null proxy list never fails this check.
                return BadRequest(ExtendedError.Create(ErrorCode.CIRA_LIMIT_EXCEEDED).ToString());
            }

            // if the user hasn't sent any tunnel setup information...
            if (postedProfile.CIRASettings == null)
            {
                // ... give them one that they haven't enabled CIRA in
                postedProfile.CIRASettings = new CIRASettings
                {
                    CIRATunnel = false,
                    AlwaysUseCira = false,
                    CIRAProxies = new List<CIRAProxy>()
                };
            }
            else
            {
                // A missing proxy list becomes empty, so after this block CIRAProxies is never
                // null for mapping or the response.
                if (postedProfile.CIRASettings.CIRAProxies == null)
                {
                    postedProfile.CIRASettings.CIRAProxies = new List<CIRAProxy>();
                }

                // AlwaysUseCira is cleared whenever the tunnel is off, so the stored pair never
                // has always-on set without CIRATunnel.
                if (!postedProfile.CIRASettings.CIRATunnel)
                {
                    postedProfile.CIRASettings.AlwaysUseCira = false;
                }
            }

            // if the user want's to have CIRA in "Always" mode, create a domain suffix for them automatically
            if (postedProfile.CIRASettings.CIRATunnel && postedProfile.CIRASettings.AlwaysUseCira)
            {
                // Any suffix the client sent is overwritten with a fresh 16-letter lowercase
                // string. When always-on is off, the client value is passed to mapping, which
                // keeps it only if the tunnel is on and stores an empty string otherwise.
                postedProfile.CIRASettings.EnvironmentDetectionDomainSuffix = _stringGenerator.GenerateAlphabeticLowerCaseString(EnvironmentSuffixLength);
            }
            // Identity is resolved only after all input checks, so malformed requests never reach
            // the caller lookup.
            var origUserInfo = _callerInfoHelper.GetCallerUserInfo(RequestContext.Principal.Identity);
            // This call sits outside the try block, so an exception rethrown by the mapper is not
            // turned into the 500 response below by this action.
            AMTProfile newProfile = GetMappedProfileNew(postedProfile, origUserInfo);
            // Names are unique per tenant: any successful lookup of the trimmed name means 409,
            // with nothing saved.
            var existRes = _amtProfileRepository.GetAMTProfile(origUserInfo.tenantId.Value, newProfile.Name);
            if (existRes.Success)
            {
                return this.ResponseMessage(Request.CreateErrorResponse(HttpStatusCode.Conflict, ExtendedError.Create(ErrorCode.AMTPROFILE_NAME_CONFLICT_409).ToString()));
            }

            AmtProfile amtProfile;

            try
            {
                // The id existence test and the organization unit check both run only when the
                // mapped profile has Wi-Fi lookup keys; with no keys, any wired 802.1X setup is
                // not validated here either.
                if (newProfile.WiFiConnectionSettings.WiFiSetupLookupKeys.Count > 0)
                {
                    // All ids must exist in the caller's tenant; one missing id rejects the whole
                    // request with 400.
                    if (!_wifiSetupRepository.WifiSetupIdsExistInDB(newProfile.WiFiConnectionSettings.WiFiSetupLookupKeys, origUserInfo.tenantId.Value))
                    {
                        return BadRequest(ExtendedError.Create(ErrorCode.WIFISETUP_IDS_NOT_IN_DATABASE_400).ToString());
                    }

                    // Returns SUCCESS or a 400-class code; a repository failure inside it throws
                    // InvalidOperationException, which the catch below turns into 500.
                    ErrorCode errorCode = OrganizationUnitValidation(newProfile, origUserInfo);
                    if (errorCode != ErrorCode.SUCCESS)
                    {
                        WebApiLogger.GetNLogger(origUserInfo.userId).Error("The specified 802.1x setups for the profile " + newProfile.Name + ": do not have a matching OU configuration.");
                        return BadRequest(ExtendedError.Create(errorCode).ToString());
                    }
                }

                // Called without a profile id, so a new record is created; on success Result holds
                // the new id, which is used in both the audit entry and the response.
                OperationResult res = _amtProfileRepository.AddUpdateAMTProfile(newProfile, origUserInfo.userId);
                if (!res.Success)
                {
                    // The repository message is logged, but the client receives only a bare 500.
                    WebApiLogger.GetNLogger(origUserInfo.userId).Error(res.Message);
                    return InternalServerError();
                }
                // Write audit log entry.
                var httpInfo = _emaAuditLogger.GetHttpCallerInfo(Request);
                // The audit entry is written only after the store succeeds, so failed creates
                // leave no audit trace. The name in it is the trimmed one.
                _emaAuditLogger.LogAudit(new EmaAuditLogEntry()
                {
                    Source = LogEventSource.WebApi,
                    Action = LogEventAction.NewAmtProfile,
                    TenantId = origUserInfo.tenantId,
                    Uri = httpInfo.Uri,
                    ResourceId = res.Result.ToString(),
                    ResourceType = LogResourceType.AMTPROFILE,
                    ResourceName = postedProfile.Name,
                    CallerId = origUserInfo.userId,
                    CallerName = origUserInfo.userName,
                    CallerIpAddress = httpInfo.CallerIPAddress,
                    CallerUserAgent = httpInfo.CallerUserAgent,
                    Event = "Created AMT Profile '" + postedProfile.Name + "'",
                    ExecutionStartTimeUtc = _execStartTime,
                    ExecutionEndTimeUtc = DateTime.UtcNow,
                });

                // The new id is copied onto the in-memory object so that the response shows the
                // stored identity without another read.
                newProfile.ProfileId = (int)res.Result;
                // The response is built from the object that was saved, including any generated
                // CIRA suffix, and is not reread from storage.
                amtProfile = GetMappedAmtProfileFromDBObjectToModel(newProfile, origUserInfo);
            }
            catch (Exception e)
            {
                WebApiLogger.GetNLogger(origUserInfo.userId).Error(e.Message);
                return InternalServerError();
            }

            return Ok(amtProfile);
        }

        [Obsolete("Proxies data moved out of the CIRASettings object in newer API")]
        [Route("{amtProfileId?}")]
        [HttpPut]
        [ResponseType(typeof(AmtProfile))]
        [BuiltInRoleAuthorizationFilter(RolesRepository.RoleEnum.GlobalAdministrator,
                                        RolesRepository.RoleEnum.TenantAdministrator)]
        [ScopeAuthorizationFilter(CC_ScopeEnum.TenantManager)]
        public IHttpActionResult Put(int amtProfileId, [FromBody] AmtProfile putProfile)
        {
            // Same positive-id rule as the other single-profile actions.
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

            // The body id must equal the route id; a mismatch returns a bare 400 with no error
            // code, before any CIRA defaulting or storage access.
            if (putProfile.AmtProfileId != amtProfileId)
            {
                // Not matching contract.
                return BadRequest();
            }

            // if the user has sent an invalid CIRA proxy list size
            if (putProfile.CIRASettings != null &&
                putProfile.CIRASettings.CIRAProxies != null &&
                putProfile.CIRASettings.CIRAProxies.Count() > 15)
            {
                // Same 15-proxy limit as Post, applied before defaulting.
                return BadRequest(ExtendedError.Create(ErrorCode.CIRA_LIMIT_EXCEEDED).ToString());
            }

            // if the user hasn't sent any tunnel setup information...
            if (putProfile.CIRASettings == null)
            {
                // ... give them one that they haven't enabled CIRA in
                putProfile.CIRASettings = new CIRASettings();
                // Unlike Post, AlwaysUseCira is not set explicitly here and keeps whatever the
                // model's constructor gives it.
                putProfile.CIRASettings.CIRATunnel = false;
                // An empty proxy list is supplied so that mapping stores an empty proxy set rather
                // than leaving Proxies unset.
                putProfile.CIRASettings.CIRAProxies = new List<CIRAProxy>();
            }
            else
            {
                // A missing proxy list becomes empty, as in Post.
                if (putProfile.CIRASettings.CIRAProxies == null)
                {
                    putProfile.CIRASettings.CIRAProxies = new List<CIRAProxy>();
                }

                // The tunnel-off rule from Post applies here too, which also decides whether the
                // suffix branch further down can run.
                if (!putProfile.CIRASettings.CIRATunnel)
                {
                    putProfile.CIRASettings.AlwaysUseCira = false;
                }
            }

            // Trimming happens before mapping and before the name conflict check, as in Post.
            putProfile.Name = putProfile.Name.Trim();

            var origUserInfo = _callerInfoHelper.GetCallerUserInfo(RequestContext.Principal.Identity);
            // Mapping runs before the Wi-Fi checks: the checks below read the posted model, while
            // the existence test reads the mapped lookup keys.
            AMTProfile newProfile = GetMappedProfile(putProfile, origUserInfo);

            try
            {

                // Same NoSetup consistency rule as Post, but evaluated inside the try block.
                if (putProfile.WiFiConnectionSettings.WiFiConnectionEnabledConfiguration == ConfigItems.WiFiConnection.WiFiConnectionConfigurationType.NoSetup &&
                    putProfile.WiFiConnectionSettings.WiFiSetups != null && putProfile.WiFiConnectionSettings.WiFiSetups.Count > 0)
                {
                    return BadRequest(ExtendedError.Create(ErrorCode.WIFISETUP_NOT_ENABLED_BUT_WIFISETUPID_SELECTED_400).ToString());
                }

                if (putProfile.WiFiConnectionSettings.WiFiConnectionEnabledConfiguration == ConfigItems.WiFiConnection.WiFiConnectionConfigurationType.SetupEnabled)
                {
                    if (putProfile.WiFiConnectionSettings.WiFiSetups == null || putProfile.WiFiConnectionSettings.WiFiSetups.Count == 0)
                    {
                        return BadRequest(ExtendedError.Create(ErrorCode.WIFISETUP_ENABLED_BUT_NO_WIFISETUPID_SELECTED_400).ToString());
                    }
                }

                // As in Post, the existence test and the organization unit check both depend on
                // the profile having Wi-Fi lookup keys.
                if (newProfile.WiFiConnectionSettings.WiFiSetupLookupKeys.Count > 0)
                {
                    if (!_wifiSetupRepository.WifiSetupIdsExistInDB(newProfile.WiFiConnectionSettings.WiFiSetupLookupKeys, origUserInfo.tenantId.Value))
                    {
                        return BadRequest(ExtendedError.Create(ErrorCode.WIFISETUP_IDS_NOT_IN_DATABASE_400).ToString());
                    }

                    ErrorCode errorCode = OrganizationUnitValidation(newProfile, origUserInfo);
                    if (errorCode != ErrorCode.SUCCESS)
                    {
                        WebApiLogger.GetNLogger(origUserInfo.userId).Error("The specified 802.1x setups for the profile " + newProfile.Name + " do not have a matching OU configuration.");
                        return BadRequest(ExtendedError.Create(errorCode).ToString());
                    }
                }

                // Existence is confirmed only after the input checks, so a request for a missing
                // id that also carries bad Wi-Fi data gets 400 rather than 404.
                var existRes = _amtProfileRepository.GetAMTProfileById(origUserInfo.tenantId.Value, amtProfileId);
                if (!existRes.Success && existRes.Message.Contains("Unexpected exception"))
                {
                    WebApiLogger.GetNLogger(origUserInfo.userId).Error(string.Format("Error occured while getting the amt profile By Id{0}:{1}", amtProfileId, existRes.Message));
                    return InternalServerError();
                }
                // Any unsuccessful lookup not flagged as an unexpected exception means no profile
                // with this id in the caller's tenant.
                if (!existRes.Success)
                {
                    return NotFound();
                }

                // A name hit is a conflict only when it belongs to a different profile. Example:
                // profile 7 named 'Lab' saved again as 'Lab' finds ProfileId 7 and continues,
                // while saving profile 8 as 'Lab' returns 409.
                OperationResult nameCheck = _amtProfileRepository.GetAMTProfile(origUserInfo.tenantId.Value, newProfile.Name);
                if (nameCheck.Success && ((AMTProfile)nameCheck.Result).ProfileId != amtProfileId)
                {
                    return this.ResponseMessage(Request.CreateErrorResponse(HttpStatusCode.Conflict, ExtendedError.Create(ErrorCode.AMTPROFILE_NAME_CONFLICT_409).ToString()));
                }

                // newProfile.CIRASettings is never null here, because the block above always gives
                // the posted model CIRA settings and mapping copies them. The suffix stays stable
                // across edits: it is reused if the stored profile was already always-on and
                // generated only on the switch to always-on.
                if (newProfile.CIRASettings.AlwaysUseCira)
                {
                    AMTProfile oldProfile = (AMTProfile)existRes.Result;
                    if (oldProfile.CIRASettings != null && oldProfile.CIRASettings.AlwaysUseCira)
                    {
                        // The client-sent suffix is discarded in both branches; only the stored or
                        // freshly generated value is saved.
                        newProfile.CIRASettings.EnvironmentDetectionDomainSuffix = oldProfile.CIRASettings.EnvironmentDetectionDomainSuffix;
                    }
                    else
                    {
                        // Also covers a stored profile with no CIRASettings at all.
                        newProfile.CIRASettings.EnvironmentDetectionDomainSuffix = _stringGenerator.GenerateAlphabeticLowerCaseString(EnvironmentSuffixLength);
                    }
                }

                // Passing the route id makes this an update of that record rather than an insert.
                OperationResult res = _amtProfileRepository.AddUpdateAMTProfile(newProfile, origUserInfo.userId, amtProfileId);
                if (!res.Success)
                {
                    // An unsuccessful store returns 500 and writes no audit entry.
                    return InternalServerError();
                }

                // Write audit log entry.
                var httpInfo = _emaAuditLogger.GetHttpCallerInfo(Request);
                // Records the trimmed name and the route id. Like Post, it is written only after
                // the store succeeds.
                _emaAuditLogger.LogAudit(new EmaAuditLogEntry()
                {
                    Source = LogEventSource.WebApi,
                    Action = LogEventAction.EditAmtProfile,
                    TenantId = origUserInfo.tenantId,
                    Uri = httpInfo.Uri,
                    ResourceId = amtProfileId.ToString(),
                    ResourceType = LogResourceType.AMTPROFILE,
                    ResourceName = putProfile.Name,
                    CallerId = origUserInfo.userId,
                    CallerName = origUserInfo.userName,
                    CallerIpAddress = httpInfo.CallerIPAddress,
                    CallerUserAgent = httpInfo.CallerUserAgent,
                    Event = "Modified AMT Profile '" + putProfile.Name + "'",
                    ExecutionStartTimeUtc = _execStartTime,
                    ExecutionEndTimeUtc = DateTime.UtcNow,
                });

                // The response comes from the saved object; its ProfileId came from the body,
                // which the earlier check made equal to the route id.
                var amtProfile = GetMappedAmtProfileFromDBObjectToModel(newProfile, origUserInfo);
                return Ok(amtProfile);
            }
            catch (Exception e)
            {
                // Catches exceptions thrown by the organization unit check, by repository calls
                // and by the audit logger.
                WebApiLogger.GetNLogger(origUserInfo.userId).Error(e.Message);
                return InternalServerError();
            }
        }

        // Example: http:/localhost/MeshCentral2/api/v12/amtProfiles/4
        /// <summary>
        ///     Delete an Amt Profile by Id.
        /// </summary>
        /// <param name="amtProfileId">Amt Profile Id</param>
        [Obsolete]
        [Route("{amtProfileId?}")]
        [BuiltInRoleAuthorizationFilter(RolesRepository.RoleEnum.GlobalAdministrator,
                                        RolesRepository.RoleEnum.TenantAdministrator)]
        [ScopeAuthorizationFilter(CC_ScopeEnum.TenantManager)]
        [HttpDelete]
        [ResponseType(typeof(void))]
        public IHttpActionResult Delete(int amtProfileId)
        {
            // Same positive-id rule; checked before identity so an invalid id never reaches the
            // repository.
            if (amtProfileId <= 0)
            {
                return BadRequest(ExtendedError.Create(ErrorCode.AMTPROFILE_ID_INVALID_400).ToString());
            }

            // Fetches the original user information not the device user information.
            var origUserInfo = _callerInfoHelper.GetCallerUserInfo(RequestContext.Principal.Identity);

            // Deletion is refused while any endpoint group still uses the profile; the result is a
            // dictionary keyed by byte-array ids. If this lookup itself fails, the check is
            // skipped and deletion goes ahead.
            var meshesResult = _amtProfileRepository.GetMeshesByProfileId(amtProfileId);
            // Only the dictionary count is used; its contents are not reported to the client.
            if ( meshesResult.Success && ((Dictionary<byte[], string>)meshesResult.Result).Count > 0)
            {
                return this.ResponseMessage(Request.CreateErrorResponse(HttpStatusCode.Conflict, ExtendedError.Create(ErrorCode.AMTPROFILE_STILL_LINKED_TO_ENDPOINTGROUP_CONFLICT_409).ToString()));
            }

            // The profile is read before deletion so that its name is still available for the
            // audit entry afterwards.
            OperationResult profileResult = _amtProfileRepository.GetAMTProfileById(origUserInfo.tenantId.Value, amtProfileId);
            // Deletion is scoped to the caller's tenant, so an id from another tenant does not
            // match.
            var result = _amtProfileRepository.DeleteAMTProfileByIdAndTenantId(amtProfileId, origUserInfo.tenantId.Value);
            // As in the other actions, the message text decides whether a failure is a server
            // error.
            if (!result.Success && result.Message.Contains("Unexpected exception"))
            {
                WebApiLogger.GetNLogger(origUserInfo.userId).Error(string.Format("Failed to delete AMT profile Id {0}: {1}", amtProfileId, result.Message));
                return InternalServerError();
            }
            if(!result.Success)
            {
                // Nothing means nothing matched this id in the caller's tenant, which is
                // reported as 404.
                if (result.Result.Equals(DbReturn.Nothing))
                {
                    return NotFound(); // 404
                } else if (result.Message.Contains("The profile cannot be deleted because it is in use"))
                {
                    // A specific repository message marks a profile still used by a setup and
                    // produces a different 409 code from the endpoint-group case above.
                    return this.ResponseMessage(Request.CreateErrorResponse(HttpStatusCode.Conflict, ExtendedError.Create(ErrorCode.AMTPROFILE_STILL_LINKED_TO_INTELAMTSETUP_CONFLICT_409).ToString()));
                }

                // Failures that match none of the known cases are logged with the id and returned
                // as 500.
                WebApiLogger.GetNLogger(origUserInfo.userId).Error(string.Format("Error occured while deleting the amt profile By Id{0}:{1}", amtProfileId, result.Message));
                return InternalServerError();
            }

            // Uses the object read before deletion, since the record no longer exists.
            AMTProfile deletedProfile = (AMTProfile)profileResult.Result;

            // Retrieve the host IP address of the HTTP request.
            var callerInfo = _emaAuditLogger.GetHttpCallerInfo(Request);
            // Written only after a successful delete.
            _emaAuditLogger.LogAudit(new EmaAuditLogEntry()
            {
                Source = LogEventSource.WebApi,
                Action = LogEventAction.DeleteAmtProfile,
                TenantId = origUserInfo.tenantId,
                Uri = callerInfo.Uri,
                ResourceId = amtProfileId.ToString(),
                ResourceType = LogResourceType.AMTPROFILE,
                ResourceName = deletedProfile.Name,
                CallerId = origUserInfo.userId,
                CallerName = origUserInfo.userName,
                CallerIpAddress = callerInfo.CallerIPAddress,
                CallerUserAgent = callerInfo.CallerUserAgent,
                Event = "Deleted AMT Profile '" + deletedProfile.Name + "'",
                ExecutionStartTimeUtc = _execStartTime,
                ExecutionEndTimeUtc = DateTime.UtcNow,
            });

            // Success returns no body.
            return StatusCode(HttpStatusCode.NoContent);   // 204 response.
        }

        /// <summary>
        /// Maps the API model for an update to the storage object. An exception is logged and
        /// rethrown.
        /// </summary>
        private static AMTProfile GetMappedProfile(AmtProfile postedProfile, CallerUserInfo userInfo)
        {
            // Created outside the try block, while all copying happens inside it so that any
            // failure is logged before it is rethrown.
            var amtProfile = new AMTProfile();
            try
            {
                // The id comes from the body; Put has already made sure it equals the route id.
                amtProfile.ProfileId = postedProfile.AmtProfileId;
                amtProfile.Name = postedProfile.Name;
                amtProfile.Description = postedProfile.Description;
                // The tenant always comes from the caller, never from the body, so a profile
                // cannot be mapped into another tenant.
                amtProfile.TenantId = userInfo.tenantId.Value;
                amtProfile.TlsAuthType = postedProfile.TlsAuthType;

                // When CIRASettings is null, neither CIRASettings nor Proxies is set on the
                // storage object; both actions above give the model CIRA settings before calling
                // here.
                if (postedProfile.CIRASettings != null)
                {
                    // The suffix is kept only while the tunnel is on; with the tunnel off an empty
                    // string is stored whatever the input holds.
                    string domainSuffix = "";
                    if (postedProfile.CIRASettings.CIRATunnel)
                    {
                        domainSuffix = postedProfile.CIRASettings.EnvironmentDetectionDomainSuffix;
                    }

                    List<MeshServersCommon.code.Manageability.AMT.Profiles.ConfigurationItems.Proxy> ciraServersList = new List<MeshServersCommon.code.Manageability.AMT.Profiles.ConfigurationItems.Proxy>();

                    if (postedProfile.CIRASettings.CIRAProxies != null)
                    {
                        foreach (CIRAProxy p in postedProfile.CIRASettings.CIRAProxies)
                        {
                            // The proxy format enum is stored as its numeric ushort value; the
                            // reverse cast happens when mapping back to the response.
                            ciraServersList.Add(
                                new MeshServersCommon.code.Manageability.AMT.Profiles.ConfigurationItems.Proxy()
                                {
                                    AccessInfo = p.AccessInfo,
                                    InfoFormat = (ushort)p.InfoFormat,
                                    Port = p.Port,
                                    DNSSuffix = p.DNSSuffix
                                }
                            );
                        }
                    }

                    amtProfile.CIRASettings = new MeshServersCommon.Manageability.AMT.Profiles.ConfigurationItems.CIRASettings()
                    {
                        CIRATunnel = postedProfile.CIRASettings.CIRATunnel,
                        AlwaysUseCira = postedProfile.CIRASettings.AlwaysUseCira,
                        EnvironmentDetectionDomainSuffix = domainSuffix,
                    };

                    amtProfile.Proxies = ciraServersList;
                }

                // The IP, power, FQDN, Wi-Fi and management interface sections are read without
                // null checks, so each must be present; a missing section throws, and that
                // exception is logged and rethrown.
                amtProfile.IpSettings = new ConfigItems.IPSettings()
                {
                    DefaultGateway = postedProfile.IpSettings.DefaultGateway,
                    DHCPEnabled = postedProfile.IpSettings.DHCPEnabled,
                    IP = postedProfile.IpSettings.IP,
                    PrimaryDNS = postedProfile.IpSettings.PrimaryDNS,
                    SecondaryDNS = postedProfile.IpSettings.SecondaryDNS,
                    SubnetMask = postedProfile.IpSettings.SubnetMask,
                    SharedStaticIp = postedProfile.IpSettings.SharedStaticIp,
                    Source = postedProfile.IpSettings.Source,
                };

                amtProfile.PowerPackageSettings = new ConfigItems.Power()
                {
                    PowerActiveOn = postedProfile.PowerPackageSettings.PowerActiveOn,
                    PowerStateIdleTimeoutInMinutes = postedProfile.PowerPackageSettings.PowerStateIdleTimeoutInMinutes,
                };

                amtProfile.FqdnSettings = new ConfigItems.FQDNSettings()
                {
                    FqdnSource = postedProfile.FqdnSettings.FqdnSource,
                };

                // Wi-Fi flags are copied one by one onto a fresh storage object, and its lookup
                // keys are filled separately below.
                amtProfile.WiFiConnectionSettings = new ConfigItems.WiFiConnection();
                amtProfile.WiFiConnectionSettings.AMTHostWiFiSyncEnabled = postedProfile.WiFiConnectionSettings.AMTHostWiFiSyncEnabled;
                amtProfile.WiFiConnectionSettings.WiFiConnectionEnabledConfiguration = postedProfile.WiFiConnectionSettings.WiFiConnectionEnabledConfiguration;
                amtProfile.WiFiConnectionSettings.WiFiEnabledInPowerState = postedProfile.WiFiConnectionSettings.WiFiEnabledInPowerState;
                amtProfile.WiFiConnectionSettings.UEFIWiFiProfileShareEnabled = postedProfile.WiFiConnectionSettings.UEFIWiFiProfileShareEnabled;

                // Ids are boxed into List<object> because the storage object keeps lookup keys
                // untyped; ConvertToInt unboxes them when mapping back. With a null or empty list,
                // WiFiSetupLookupKeys is not assigned and keeps the storage type's initial value.
                if (postedProfile.WiFiConnectionSettings.WiFiSetups != null && postedProfile.WiFiConnectionSettings.WiFiSetups.Count > 0)
                {
                    List<object> lookupList = new List<object>();
                    foreach (int item in postedProfile.WiFiConnectionSettings.WiFiSetups)
                    {
                        lookupList.Add(item);
                    }
                    amtProfile.WiFiConnectionSettings.WiFiSetupLookupKeys = lookupList;
                }

                // The two boolean boot flags of the API model are folded into one
                // AdvancedBootOptions value by GetBootOptionsFromSettings.
                amtProfile.ManagementInterfacesSettings = new ConfigItems.ManagementInterfaces()
                {
                    IDEREnabled = postedProfile.ManagementInterfacesSettings.IDEREnabled,
                    SOLEnabled = postedProfile.ManagementInterfacesSettings.SOLEnabled,
                    KVMInterfaceState = postedProfile.ManagementInterfacesSettings.KVMInterfaceState,
                    UserConsentDisplayTimeout = postedProfile.ManagementInterfacesSettings.UserConsentDisplayTimeout,
                    UserConsentRequired = postedProfile.ManagementInterfacesSettings.UserConsentRequired,
                    WebUIServiceEnabledState = postedProfile.ManagementInterfacesSettings.WebUIServiceEnabledState,
                    AdvancedBootOptions = GetBootOptionsFromSettings(postedProfile.ManagementInterfacesSettings),
                };


                // Calculate 802.1x setup ID, if supplied.
                amtProfile.Wired802_1XSettings = new ConfigItems.Wired802_1X
                {
                    _802_1Setup_DBLookupKey = postedProfile.Wired802_1XSettings?._802_1Setup_DBLookupKey
                };
            }
            catch (Exception e)
            {
                // Logged under the caller's id and rethrown unchanged, so the calling action
                // decides the response.
                WebApiLogger.GetNLogger(userInfo.userId).Error(e.Message);
                throw;
            }
            return amtProfile;
        }

        /// <summary>
        /// Performs the same mapping as GetMappedProfile for a create request, except that no
        /// ProfileId is set, because Post takes the id from the repository's insert result. Changes
        /// to one mapper usually need the same change in the other.
        /// </summary>
        private static AMTProfile GetMappedProfileNew(AmtProfileNew postedProfile, CallerUserInfo userInfo)
        {
            var amtProfile = new AMTProfile();
            try
            {
                // Name and description are copied as given; Post has already trimmed the name.
                amtProfile.Name = postedProfile.Name;
                amtProfile.Description = postedProfile.Description;
                amtProfile.TenantId = userInfo.tenantId.Value;
                amtProfile.TlsAuthType = postedProfile.TlsAuthType;

                // Post always provides CIRA settings, so this branch runs for every create.
                if (postedProfile.CIRASettings != null)
                {
                    // As in GetMappedProfile, a suffix is stored only when the tunnel is on,
                    // otherwise an empty string.
                    string domainSuffix = "";
                    if (postedProfile.CIRASettings.CIRATunnel)
                    {
                        domainSuffix = postedProfile.CIRASettings.EnvironmentDetectionDomainSuffix;
                    }

                    List<MeshServersCommon.code.Manageability.AMT.Profiles.ConfigurationItems.Proxy> ciraServersList = new List<MeshServersCommon.code.Manageability.AMT.Profiles.ConfigurationItems.Proxy>();

                    if (postedProfile.CIRASettings.CIRAProxies != null)
                    {
                        foreach (CIRAProxy p in postedProfile.CIRASettings.CIRAProxies)
                        {
                            // Each proxy's format enum becomes its ushort value, matching the
                            // update mapper.
                            ciraServersList.Add(
                                new MeshServersCommon.code.Manageability.AMT.Profiles.ConfigurationItems.Proxy()
                                {
                                    AccessInfo = p.AccessInfo,
                                    InfoFormat = (ushort)p.InfoFormat,
                                    Port = p.Port,
                                    DNSSuffix = p.DNSSuffix
                                }
                            );
                        }
                    }

                    amtProfile.CIRASettings = new MeshServersCommon.Manageability.AMT.Profiles.ConfigurationItems.CIRASettings()
                    {
                        CIRATunnel = postedProfile.CIRASettings.CIRATunnel,
                        AlwaysUseCira = postedProfile.CIRASettings.AlwaysUseCira,
                        EnvironmentDetectionDomainSuffix = domainSuffix,
                    };

                    amtProfile.Proxies = ciraServersList;
                }

                // These sections are dereferenced without null checks, as in the update mapper.
                amtProfile.IpSettings = new ConfigItems.IPSettings()
                {
                    DefaultGateway = postedProfile.IpSettings.DefaultGateway,
                    DHCPEnabled = postedProfile.IpSettings.DHCPEnabled,
                    IP = postedProfile.IpSettings.IP,
                    PrimaryDNS = postedProfile.IpSettings.PrimaryDNS,
                    SecondaryDNS = postedProfile.IpSettings.SecondaryDNS,
                    SubnetMask = postedProfile.IpSettings.SubnetMask,
                    SharedStaticIp = postedProfile.IpSettings.SharedStaticIp,
                    Source = postedProfile.IpSettings.Source,
                };

                amtProfile.PowerPackageSettings = new ConfigItems.Power()
                {
                    PowerActiveOn = postedProfile.PowerPackageSettings.PowerActiveOn,
                    PowerStateIdleTimeoutInMinutes = postedProfile.PowerPackageSettings.PowerStateIdleTimeoutInMinutes,
                };

                amtProfile.FqdnSettings = new ConfigItems.FQDNSettings()
                {
                    FqdnSource = postedProfile.FqdnSettings.FqdnSource,
                };

                amtProfile.WiFiConnectionSettings = new ConfigItems.WiFiConnection();
                amtProfile.WiFiConnectionSettings.AMTHostWiFiSyncEnabled = postedProfile.WiFiConnectionSettings.AMTHostWiFiSyncEnabled;
                amtProfile.WiFiConnectionSettings.WiFiConnectionEnabledConfiguration = postedProfile.WiFiConnectionSettings.WiFiConnectionEnabledConfiguration;
                amtProfile.WiFiConnectionSettings.WiFiEnabledInPowerState = postedProfile.WiFiConnectionSettings.WiFiEnabledInPowerState;
                amtProfile.WiFiConnectionSettings.UEFIWiFiProfileShareEnabled = postedProfile.WiFiConnectionSettings.UEFIWiFiProfileShareEnabled;

                // Ids are boxed into an object list, as in the update mapper, and left unassigned
                // when none are selected.
                if (postedProfile.WiFiConnectionSettings.WiFiSetups != null && postedProfile.WiFiConnectionSettings.WiFiSetups.Count > 0)
                {
                    List<object> lookupList = new List<object>();
                    foreach (int item in postedProfile.WiFiConnectionSettings.WiFiSetups)
                    {
                        lookupList.Add(item);
                    }
                    amtProfile.WiFiConnectionSettings.WiFiSetupLookupKeys = lookupList;
                }

                // The boot flags are combined by the same helper used for updates, so creates and
                // updates store identical encodings.
                amtProfile.ManagementInterfacesSettings = new ConfigItems.ManagementInterfaces()
                {
                    IDEREnabled = postedProfile.ManagementInterfacesSettings.IDEREnabled,
                    SOLEnabled = postedProfile.ManagementInterfacesSettings.SOLEnabled,
                    KVMInterfaceState = postedProfile.ManagementInterfacesSettings.KVMInterfaceState,
                    UserConsentDisplayTimeout = postedProfile.ManagementInterfacesSettings.UserConsentDisplayTimeout,
                    UserConsentRequired = postedProfile.ManagementInterfacesSettings.UserConsentRequired,
                    WebUIServiceEnabledState = postedProfile.ManagementInterfacesSettings.WebUIServiceEnabledState,
                    AdvancedBootOptions = GetBootOptionsFromSettings(postedProfile.ManagementInterfacesSettings),
                };

                // Of all sections, only the wired one tolerates absence: a missing wired section
                // becomes a null lookup key instead of an exception.
                amtProfile.Wired802_1XSettings = new ConfigItems.Wired802_1X
                {
                    _802_1Setup_DBLookupKey = postedProfile.Wired802_1XSettings?._802_1Setup_DBLookupKey
                };
            }
            catch (Exception e)
            {
                // Logged and rethrown; in Post this call is outside the action's try block.
                WebApiLogger.GetNLogger(userInfo.userId).Error(e.Message);
                throw;
            }
            return amtProfile;
        }

        /// <summary>
        /// Maps the storage object back to the v12 response model. Unlike the inbound mappers, an
        /// exception here is logged and swallowed, and null is returned to the caller.
        /// </summary>
        private static AmtProfile GetMappedAmtProfileFromDBObjectToModel(AMTProfile dbObject, CallerUserInfo userInfo)
        {
            try
            {
                AmtProfile responseProfile = new AmtProfile();

                responseProfile.AmtProfileId = dbObject.ProfileId;
                responseProfile.Name = dbObject.Name;
                responseProfile.Description = dbObject.Description;
                // The numeric tenant id is exposed as a string in the response model.
                responseProfile.TenantId = dbObject.TenantId.ToString();
                responseProfile.TlsAuthType = dbObject.TlsAuthType;

                // Without stored CIRASettings the response carries no CIRASettings at all, even if
                // Proxies exist.
                if (dbObject.CIRASettings != null)
                {
                    List<CIRAProxy> ciraServersList = new List<CIRAProxy>();

                    if (dbObject.Proxies != null)
                    {
                        foreach (MeshServersCommon.code.Manageability.AMT.Profiles.ConfigurationItems.Proxy p in dbObject.Proxies)
                        {
                            // The numeric format is cast back to the enum; a stored value with no
                            // named enum member still passes through as that number.
                            ciraServersList.Add(
                                new CIRAProxy()
                                {
                                    AccessInfo = p.AccessInfo,
                                    InfoFormat = (CIRAProxy.AmtCiraProxyFormats)p.InfoFormat,
                                    Port = p.Port,
                                    DNSSuffix = p.DNSSuffix
                                }
                            );
                        }
                    }

                    // Returns the stored suffix, including one generated by Post or Put, so
                    // clients can see the value that was assigned.
                    responseProfile.CIRASettings = new CIRASettings()
                    {
                        CIRATunnel = dbObject.CIRASettings.CIRATunnel,
                        AlwaysUseCira = dbObject.CIRASettings.AlwaysUseCira,
                        EnvironmentDetectionDomainSuffix = dbObject.CIRASettings.EnvironmentDetectionDomainSuffix,
                        CIRAProxies = ciraServersList,
                    };
                }

                // These sections are read without null checks; a missing one throws and makes the
                // whole result null.
                responseProfile.IpSettings = new IPSettings()
                {
                    DefaultGateway = dbObject.IpSettings.DefaultGateway,
                    DHCPEnabled = dbObject.IpSettings.DHCPEnabled,
                    IP = dbObject.IpSettings.IP,
                    PrimaryDNS = dbObject.IpSettings.PrimaryDNS,
                    SecondaryDNS = dbObject.IpSettings.SecondaryDNS,
                    SharedStaticIp = dbObject.IpSettings.SharedStaticIp,
                    Source = dbObject.IpSettings.Source,
                    SubnetMask = dbObject.IpSettings.SubnetMask,
                };

                responseProfile.PowerPackageSettings = new Power()
                {
                    PowerActiveOn = dbObject.PowerPackageSettings.PowerActiveOn,
                    PowerStateIdleTimeoutInMinutes = dbObject.PowerPackageSettings.PowerStateIdleTimeoutInMinutes,
                };

                responseProfile.FqdnSettings = new FQDNSettings()
                {
                    FqdnSource = dbObject.FqdnSettings.FqdnSource,
                };

                // ConvertAll unboxes each key through ConvertToInt, so every stored key must be a
                // boxed int. A null key list throws, and the method then returns null.
                responseProfile.WiFiConnectionSettings = new WiFiConnection()
                {
                    AMTHostWiFiSyncEnabled = dbObject.WiFiConnectionSettings.AMTHostWiFiSyncEnabled,
                    WiFiConnectionEnabledConfiguration = dbObject.WiFiConnectionSettings.WiFiConnectionEnabledConfiguration,
                    WiFiEnabledInPowerState = dbObject.WiFiConnectionSettings.WiFiEnabledInPowerState,
                    UEFIWiFiProfileShareEnabled = dbObject.WiFiConnectionSettings.UEFIWiFiProfileShareEnabled,
                    WiFiSetups = dbObject.WiFiConnectionSettings.WiFiSetupLookupKeys.ConvertAll(ConvertToInt)
                };

                // The two response flags are derived from one enum value. Example: OcrOnly gives
                // OneClickRecoveryEnabled true and RemotePlatformEraseEnabled false, OcrAndRpe
                // gives both true, and OcrAndRpeDisabled gives both false.
                responseProfile.ManagementInterfacesSettings = new ManagementInterfaces()
                {
                    IDEREnabled = dbObject.ManagementInterfacesSettings.IDEREnabled,
                    KVMInterfaceState = dbObject.ManagementInterfacesSettings.KVMInterfaceState,
                    SOLEnabled = dbObject.ManagementInterfacesSettings.SOLEnabled,
                    UserConsentDisplayTimeout = dbObject.ManagementInterfacesSettings.UserConsentDisplayTimeout,
                    UserConsentRequired = dbObject.ManagementInterfacesSettings.UserConsentRequired,
                    WebUIServiceEnabledState = dbObject.ManagementInterfacesSettings.WebUIServiceEnabledState,
                    OneClickRecoveryEnabled =
                        (dbObject.ManagementInterfacesSettings.AdvancedBootOptions == AdvancedBootOptions.OcrAndRpe ||
                        dbObject.ManagementInterfacesSettings.AdvancedBootOptions == AdvancedBootOptions.OcrOnly),
                    RemotePlatformEraseEnabled =
                        (dbObject.ManagementInterfacesSettings.AdvancedBootOptions == AdvancedBootOptions.OcrAndRpe ||
                        dbObject.ManagementInterfacesSettings.AdvancedBootOptions == AdvancedBootOptions.RpeOnly),
                };

                // Missing wired settings or a missing key both map to a null key in the response.
                responseProfile.Wired802_1XSettings = new Wired802_1X
                {
                    _802_1Setup_DBLookupKey = (dbObject.Wired802_1XSettings != null && dbObject.Wired802_1XSettings._802_1Setup_DBLookupKey != null) ? (int?)dbObject.Wired802_1XSettings._802_1Setup_DBLookupKey : null
                };

                // The response is built fresh, so later changes to it do not touch dbObject's own
                // section objects.
                return responseProfile;
            }
            catch (Exception e)
            {
                WebApiLogger.GetNLogger(userInfo.userId).Error(e.Message);
                return null;
            }
        }

        /// <summary>
        /// Public so it can serve as the converter delegate for List.ConvertAll; the unboxing cast
        /// throws InvalidCastException if the boxed value is not an int.
        /// </summary>
        public static int ConvertToInt(object i)
        {
            return (int)i;
        }

        /// <summary>
        /// Fixed pairing: both flags give OcrAndRpe, only recovery gives
        /// OcrOnly, only erase gives RpeOnly, and neither
        /// gives Disabled. GetMappedAmtProfileFromDBObjectToModel reverses exactly this table, so
        /// change both together or the flags will not round-trip.
        /// </summary>
        private static AdvancedBootOptions GetBootOptionsFromSettings(ManagementInterfaces managementInterfaceSettings)
        {
            // The combined case must be tested first; otherwise a request with both flags set
            // would stop at the recovery-only branch and lose the erase flag.
            if (managementInterfaceSettings.OneClickRecoveryEnabled && managementInterfaceSettings.RemotePlatformEraseEnabled)
            {
                return AdvancedBootOptions.OcrAndRpe;
            }
            else if (managementInterfaceSettings.OneClickRecoveryEnabled)
            {
                return AdvancedBootOptions.OcrOnly;
            }
            else if(managementInterfaceSettings.RemotePlatformEraseEnabled)
            {
                return AdvancedBootOptions.RpeOnly;
            }
            return AdvancedBootOptions.OcrAndRpeDisabled;
        }

        /// <summary>
        /// Takes the organization unit of the wired 802.1X setup, if one is referenced, as the
        /// reference value and passes it to ValidateWifiProfilesOU. A repository failure throws
        /// InvalidOperationException, and a successful lookup with a null result gives
        /// _802_1X_SETUP_ID_DOESNT_EXIST_400.
        /// </summary>
        private ErrorCode OrganizationUnitValidation(AMTProfile profile, CallerUserInfo userInfo)
        {
            // An empty string means no reference yet; the Wi-Fi check then adopts the first
            // organization unit it meets.
            String _802XOU = "";

            // Both mappers always set Wired802_1XSettings, so only its key needs a null check
            // here.
            if (profile.Wired802_1XSettings._802_1Setup_DBLookupKey != null)
            {
                OperationResult result = _ieee802_1Repository.Get802_1SetupById((int)profile.Wired802_1XSettings._802_1Setup_DBLookupKey, userInfo.tenantId.Value);

                if (!result.Success)
                {
                    // A failed lookup throws, and the calling action's catch block answers with
                    // 500.
                    throw new InvalidOperationException(result.Message);
                }

                if (result.Result == null)
                {
                    return ErrorCode._802_1X_SETUP_ID_DOESNT_EXIST_400;
                }

                // If this organization unit is itself an empty string, it counts as no reference,
                // and the first Wi-Fi 802.1X setup decides the reference instead.
                _802XOU = ((_802_1Setup)result.Result).Data.ADIntegrationSettings.OrganizationUnit;
            }

            return ValidateWifiProfilesOU(profile.WiFiConnectionSettings.WiFiSetupLookupKeys, userInfo, _802XOU);
        }

        /// <summary>
        /// Walks the Wi-Fi setup ids in list order, loading each setup and, when it references an
        /// 802.1X setup, comparing that setup's organization unit with the running reference value.
        /// The first mismatch or missing 802.1X setup ends the walk with its error code.
        /// </summary>
        private ErrorCode ValidateWifiProfilesOU(List<object> wifiSetupIds, CallerUserInfo userInfo, String organizationUnit)
        {
            // The foreach unboxes each object key to int; a key of any other type throws
            // InvalidCastException.
            foreach (int id in wifiSetupIds)
            {
                OperationResult result = _wifiSetupRepository.GetById(id, userInfo.tenantId.Value);

                // Any unsuccessful load throws, including one for an id missing from the tenant;
                // the existence test in the callers runs first, so that case normally stops
                // earlier.
                if (!result.Success)
                {
                    throw new InvalidOperationException(result.Message);
                }

                WiFiSetup wifiSetup = (WiFiSetup)result.Result;
                // Wi-Fi setups without an 802.1X reference are skipped and do not affect the
                // reference organization unit.
                if (wifiSetup._802_1_SetupLookupKey != null)
                {
                    OperationResult ouResult = _ieee802_1Repository.Get802_1SetupById((int)wifiSetup._802_1_SetupLookupKey, userInfo.tenantId.Value);

                    if (!ouResult.Success)
                    {
                        throw new InvalidOperationException(ouResult.Message);
                    }

                    // A successful lookup with no setup is reported as a nonexistent 802.1X setup
                    // rather than an exception.
                    if (ouResult.Result == null)
                    {
                        return ErrorCode._802_1X_SETUP_ID_DOESNT_EXIST_400;
                    }

                    string OU = ((_802_1Setup)ouResult.Result).Data.ADIntegrationSettings.OrganizationUnit;
                    // The comparison is ordinal and case-sensitive. Example: with no wired setup
                    // and Wi-Fi setups A in 'X' then B in 'Y', A sets the reference to 'X' and B
                    // returns the conflict code; with a wired organization unit of 'X', A passes
                    // and B still conflicts.
                    if (organizationUnit == "")
                    {
                        // Only the local parameter is updated; the caller's string is unchanged.
                        organizationUnit = OU;
                    }
                    else
                    {
                        if (OU != organizationUnit)
                        {
                            return ErrorCode._802_1X_SETUP_ORGANIZATIONUNIT_CONFLICT_400;
                        }
                    }
                }
            }

            // Reached when every referenced 802.1X setup shares one organization unit or none is
            // referenced; an empty id list reaches this line at once.
            return ErrorCode.SUCCESS;
        }
    }
}
