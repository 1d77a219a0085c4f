/*
 * Serves tenant-scoped REST endpoints to create, list, read, update and delete 802.1X setups, plus
 * a read-only list of certificate authorities. Create and update follow the same path: check the
 * request DTO, map it with GetMapped802_1Setup into an _802_1Setup domain object, run that
 * object's Validate, check name uniqueness within the caller's tenant, persist through the 802.1X
 * repository and write an audit entry. Delete first confirms the setup exists and that no WiFi
 * setup or AMT profile still references it. Reads map stored setups back to DTOs with
 * GetMapped802_1XSetupDTO. The 802.1X, WiFi and AMT profile repositories return an
 * OperationResult; a Success of false is rethrown as an exception, so one catch per action logs it
 * and answers 500.
 */
using MeshServersCommon.code;
using static MeshServersCommon.code.Globals;
using MeshServersCommon.code.Logging;
using MeshServersCommon.code.Manageability.AMT.Profiles.ConfigurationItems;
using MeshServersCommon.code.Manageability.AMT.Repositories;
using MeshServersCommon.Manageability.AMT.Profiles.ConfigurationItems;
using static MeshServersCommon.MeshDatabase;
using MeshServersCommon.UserRoleSystem.Managers;
using MeshServersCommon.UserRoleSystem.Repositories;
using MeshWebCore.WebApi.Filters;
using MeshWebCore.WebApi.Helpers;
using MeshWebCore.WebApi.Loggers;
using MeshWebCore.WebApi.Models;
using MeshWebCore.WebApi.Models.Repositories;
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Web.Http;
using System.Web.Http.Description;
using static MeshServersCommon.code.Manageability.AMT.Profiles.ConfigurationItems.IEEE8021xSettings;
using ConfigurationItems = MeshServersCommon.code.Manageability.AMT.Profiles.ConfigurationItems;

namespace MeshWebCore.WebApi.Controllers
{
    /// <summary> Controller class for 802.1X setups. </summary>
    [RouteMultiPrefix("api/v14/802_1XSetups")]
    [RouteMultiPrefix("api/latest/802_1XSetups")]
    public class _802_1XSetupController : ApiController
    {
        /// <summary>
        /// Resolves the caller's tenant id, user id and user name from the request principal. Every
        /// action reads it before its try block, so the catch can log under that user id.
        /// </summary>
        private readonly ICallerInfoHelper _callerInfoHelper;
        /// <summary>
        /// Stores, looks up and removes 802.1X setups. Its lookups take the caller's tenant id, but
        /// RemoveById takes only the setup id, so DeleteSetup confirms the setup with a
        /// tenant-scoped lookup first.
        /// </summary>
        private readonly I802_1Repository _802_1Repository;
        /// <summary>
        /// Used only by DeleteSetup, to refuse removal while a WiFi setup still references the
        /// 802.1X setup.
        /// </summary>
        private readonly IWifiSetupRepository _wifiRepositoryRepository;
        /// <summary>
        /// Used only by DeleteSetup, to refuse removal while an AMT profile still references the
        /// 802.1X setup.
        /// </summary>
        private readonly IAMTProfileRepository _amtProfileRepository;
        /// <summary>
        /// Source of the authorities listed by GetCAInDomain. Unlike the other repositories, its
        /// result is enumerated directly rather than wrapped in an OperationResult.
        /// </summary>
        private readonly ICertificateAuthorityRepository _certificateAuthorityRepository;
        /// <summary>
        /// Not called by the controller itself. It is handed to each _802_1Setup that
        /// GetMapped802_1Setup builds, and that object's Validate runs right after mapping.
        /// </summary>
        private readonly ICertificateManager _certificateManager;
        /// <summary>
        /// Supplies the caller's URI, IP address and user agent for a request. It also records the
        /// audit entries written after a successful create, update or delete.
        /// </summary>
        private readonly IEmaAuditLogger _emaAuditLogger;
        /// <summary>
        /// Set once in the constructor and reported as ExecutionStartTimeUtc in every audit entry.
        /// The matching end time is taken just before each entry is logged.
        /// </summary>
        private readonly DateTime execStartTime;

        /// <summary> Constructor. </summary>
        /// <param name="callerInfoHelper">Caller info helper.</param>
        /// <param name="emaAuditLogger">Audit logger.</param>
        /// <param name="_802_1Repository">802.1x repository.</param>
        /// <param name="wifiSetupRepository">WiFi repository.</param>
        /// <param name="amtProfilesRepository">AMT profiles repository.</param>
        /// <param name="certificateAuthorityRepository">Certificate Authorities repository.</param>
        /// <param name="certificateManager">Certificate manager.</param>
        public _802_1XSetupController(ICallerInfoHelper callerInfoHelper,
            I802_1Repository _802_1Repository,
            IWifiSetupRepository wifiSetupRepository,
            IAMTProfileRepository amtProfilesRepository,
            ICertificateAuthorityRepository certificateAuthorityRepository,
            IEmaAuditLogger emaAuditLogger,
            ICertificateManager certificateManager)
        {
            _callerInfoHelper = callerInfoHelper;
            this._802_1Repository = _802_1Repository;
            _wifiRepositoryRepository = wifiSetupRepository;
            _amtProfileRepository = amtProfilesRepository;
            _certificateAuthorityRepository = certificateAuthorityRepository;
            _emaAuditLogger = emaAuditLogger;
            _certificateManager = certificateManager;
            // ASP.NET Web API creates a controller per request by default, so this timestamp marks
            // roughly when handling of the current request began.
            execStartTime = DateTime.UtcNow;
        }


        /// <summary> Add setup. </summary>
        /// <param name="posted802_1XSetup">Setup posted.</param>
        /// <returns>(200) Returns the posted 802.1X setup with the new setup ID assigned.</returns>
        [Route(@"")]
        [HttpPost]
        [ResponseType(typeof(_802_1XSetupDTO))]
        [BuiltInRoleAuthorizationFilter(RolesRepository.RoleEnum.TenantAdministrator)]
        [ScopeAuthorizationFilter(CC_ScopeEnum.TenantManager)]
        public IHttpActionResult AddSetup(_802_1XSetupDTO posted802_1XSetup)
        {
            #region Check Request Model
            // Rejects a missing body first, because every later check and the mapping dereference
            // the DTO.
            if (posted802_1XSetup == null)
            {
                return BadRequest(ExtendedError.Create(ErrorCode.MODEL_CANNOT_BE_NULL_400).ToString());
            }

            // Only EAP-TLS and PEAP with MSCHAPv2 are accepted. When Data is null this check is
            // skipped and the decision is left to model validation.
            if ((posted802_1XSetup?.Data != null) && (posted802_1XSetup.Data.AuthenticationProtocol != IEEE8021x_Settings._8021x_Protocol.EAP_TLS &&
                            posted802_1XSetup.Data.AuthenticationProtocol != IEEE8021x_Settings._8021x_Protocol.EAP_PEAP_MSCHAP_V2))
            {
                return BadRequest(ExtendedError.Create(ErrorCode._802_1X_SETUP_PROTOCOL_INVALID_400).ToString());
            }

            // Model state is checked after the two explicit checks, so a null body or an
            // unsupported protocol reports its own error code instead of the generic model-state
            // message.
            if (!ModelState.IsValid)
            {
                return BadRequest(WebTools.GetInvalidModelStateErrorMessage(ModelState));
            }
            #endregion

            // Clean setup name and initialize variables
            posted802_1XSetup.SetupName = posted802_1XSetup.SetupName.Trim();
            var userInfo = _callerInfoHelper.GetCallerUserInfo(RequestContext.Principal.Identity);

            // Everything from mapping to audit sits in one try. Mapping errors, repository
            // failures rethrown as exceptions and an unparsable new id all end as a logged 500.
            try
            {
                #region Check if posted setup is valid
                // The name was trimmed just above, so " Lab " is checked and stored as "Lab".
                // Leaving updateSetupId false keeps SetupId at 0, so any SetupId the client posted
                // is ignored on create.
                var mappedSetup = GetMapped802_1Setup(posted802_1XSetup, userInfo);
                // Validate runs on the mapped domain object, not on the DTO, so it sees trimmed
                // names, upper-cased thumbprints and the forced designated CN. A non-OK status
                // becomes a 400 with a matching error code.
                _802_1Setup.ValidationStatus validationStatus = mappedSetup.Validate();
                if (validationStatus != _802_1Setup.ValidationStatus.OK)
                {
                    return MapValidationStatusToHttpError(validationStatus);
                }
                #endregion

                #region Check setup name unicity
                // Uniqueness is checked within the caller's tenant against the trimmed name, and
                // any existing match returns 409. A lookup that reports failure is not treated as
                // a conflict, and the add goes ahead.
                OperationResult repoResult = _802_1Repository.Get802_1SetupByTenantIdAndName(userInfo.tenantId.Value, mappedSetup.SetupName);
                if (repoResult.Success && repoResult.Result != null)
                {
                    return ResponseMessage(Request.CreateErrorResponse(HttpStatusCode.Conflict, ExtendedError.Create(ErrorCode._802_1X_SETUP_NAME_CONFLICT_409).ToString()));
                }
                #endregion

                // Add setup to repository
                var result = _802_1Repository.AddOrUpdate(mappedSetup, userInfo.userId);
                // A failed store becomes an exception, so the shared catch logs the message and
                // returns 500 without writing an audit entry.
                if (!result.Success)
                {
                    throw new Exception(result.Message);
                }
                // The repository hands back the new id as an object, which is parsed from its
                // string form. For example, a result of 42 gives SetupId 42, which then appears in
                // the response and as the audit ResourceId. A value that does not parse throws and
                // ends as 500.
                mappedSetup.SetupId = int.Parse(result.Result.ToString());

                // Prepare and return model
                var returnSetup = GetMapped802_1XSetupDTO(mappedSetup);
                // Auditing happens only after the store succeeded, so a rejected or failed create
                // leaves no audit record.
                var httpCallerInfo = _emaAuditLogger.GetHttpCallerInfo(Request);
                _emaAuditLogger.LogAudit(new EmaAuditLogEntry
                {
                    Source = LogEventSource.WebApi,
                    Action = LogEventAction.New802_1xSetup,
                    TenantId = userInfo.tenantId,
                    Uri = httpCallerInfo.Uri,
                    ResourceId = mappedSetup.SetupId.ToString(),
                    ResourceType = LogResourceType._802_1XSETUP,
                    ResourceName = mappedSetup.SetupName,
                    CallerId = userInfo.userId,
                    CallerName = userInfo.userName,
                    CallerIpAddress = httpCallerInfo.CallerIPAddress,
                    CallerUserAgent = httpCallerInfo.CallerUserAgent,
                    Event = "Created 802.1X Setup '" + mappedSetup.SetupName + "'",
                    ExecutionStartTimeUtc = execStartTime,
                    ExecutionEndTimeUtc = DateTime.UtcNow
                });
                // The response is rebuilt from the mapped object, so the client sees the assigned
                // id and normalized values such as upper-cased thumbprints.
                return Ok(returnSetup);
            }
            catch (Exception ex)
            {
                // Unlike the other actions, this logs only the exception message, not the
                // exception object with a fixed description.
                WebApiLogger.GetNLogger(userInfo.userId).Error(ex.Message);
                return InternalServerError();
            }
        }

        /// <summary> Get all 802.1X setups. </summary>
        /// <returns>(200) List of 802.1X setups.</returns>
        [Route(@"")]
        [HttpGet]
        [ResponseType(typeof(List<_802_1XSetupSummary>))]
        [BuiltInRoleAuthorizationFilter(RolesRepository.RoleEnum.TenantAdministrator,
            RolesRepository.RoleEnum.EndpointGroupsCreator,
            RolesRepository.RoleEnum.EndpointGroupsUser)]
        [ScopeAuthorizationFilter(CC_ScopeEnum.TenantManager, CC_ScopeEnum.EndpointManager)]
        public IHttpActionResult GetSetupsCollection()
        {
            // Initialize results list
            var _802_1XSetupsToReturn = new List<_802_1XSetupSummary>();
            // Each setup is reduced to its id, name and tenant id (as a string). The full
            // configuration is returned only by GetSetupById.
            var userInfo = _callerInfoHelper.GetCallerUserInfo(RequestContext.Principal.Identity);

            try
            {
                // Result is cast to List<_802_1Setup>. A tenant with no setups yields an empty
                // list and 200, while a result of another type throws InvalidCastException and
                // ends as 500.
                var setupsInRepo = _802_1Repository.Get802_1SetupsByTenant(userInfo.tenantId.Value);
                if (!setupsInRepo.Success)
                {
                    throw new Exception(setupsInRepo.Message);
                }
                ((List<_802_1Setup>)setupsInRepo.Result).ForEach(setup =>
                {
                    _802_1XSetupsToReturn.Add(new _802_1XSetupSummary
                    {
                        SetupId = setup.SetupId,
                        SetupName = setup.SetupName,
                        TenantId = setup.TenantId.ToString()
                    });
                });
            }
            catch (Exception ex)
            {
                WebApiLogger.GetNLogger(userInfo.userId).Error(ex, "Unexpected failure getting all the 802.1X setups from repository.");
                return InternalServerError();
            }

            // The success return sits after the try, so it is reached only when the loop completed
            // without an exception.
            return Ok(_802_1XSetupsToReturn);
        }

        /// <summary> Get 802.1X setup by ID. </summary>
        /// <param name="_802_1XSetupId">802.1X setup ID.</param>
        /// <returns>(200) 802.1X setup by ID.</returns>
        [Route(@"{_802_1XSetupId?}")]
        [HttpGet]
        [ResponseType(typeof(_802_1XSetupDTO))]
        [BuiltInRoleAuthorizationFilter(RolesRepository.RoleEnum.TenantAdministrator,
            RolesRepository.RoleEnum.EndpointGroupsCreator,
            RolesRepository.RoleEnum.EndpointGroupsUser)]
        [ScopeAuthorizationFilter(CC_ScopeEnum.TenantManager, CC_ScopeEnum.EndpointManager)]
        public IHttpActionResult GetSetupById(int _802_1XSetupId)
        {
            // Check if we have valid setup ID
            if (_802_1XSetupId <= 0)
            {
                // Ids of zero or below are rejected before any repository call.
                return BadRequest(ExtendedError.Create(ErrorCode._802_1X_SETUP_ID_INVALID_400).ToString());
            }

            // Initialize variables
            var userInfo = _callerInfoHelper.GetCallerUserInfo(RequestContext.Principal.Identity);

            try
            {
                // The caller's tenant id is passed with the setup id. A successful lookup with a
                // null Result is answered with 404, while a failed lookup is rethrown and ends as
                // 500.
                var result = _802_1Repository.Get802_1SetupById(_802_1XSetupId, userInfo.tenantId.Value);
                if (!result.Success)
                {
                    throw new Exception(result.Message);
                }
                if (result.Result == null)
                {
                    return NotFound();
                }
                // Result is cast to _802_1Setup and mapped to the DTO shape. decryptPasswords is
                // passed as false here, while create and update use the default of true.
                var returnSetup = GetMapped802_1XSetupDTO((_802_1Setup)result.Result, decryptPasswords: false);

                return Ok(returnSetup);
            }
            catch (Exception ex)
            {
                WebApiLogger.GetNLogger(userInfo.userId).Error(ex, "Unexpected failure getting an 802.1X setup by ID from repository.");
                return InternalServerError();
            }
        }

        /// <summary> Update setup. </summary>
        /// <param name="_802_1XSetupId">802.1X setup ID.</param>
        /// <param name="put802_1XSetup">802.1X setup to edit for the provided ID.</param>
        /// <returns>(200) Old 802.1X setup with the data replaced with the data from the new one.</returns>
        [Route(@"{_802_1XSetupId?}")]
        [HttpPut]
        [ResponseType(typeof(_802_1XSetupDTO))]
        [BuiltInRoleAuthorizationFilter(RolesRepository.RoleEnum.TenantAdministrator)]
        [ScopeAuthorizationFilter(CC_ScopeEnum.TenantManager)]
        public IHttpActionResult UpdateSetup(int _802_1XSetupId, [FromBody] _802_1XSetupDTO put802_1XSetup)
        {
            #region Check Request Model
            // Checks run in a fixed order: route id, body presence, protocol, model state, then
            // reconciliation of the body id with the route id. Each failure returns before the
            // caller is even resolved.
            if (_802_1XSetupId <= 0)
            {
                return BadRequest(ExtendedError.Create(ErrorCode._802_1X_SETUP_ID_INVALID_400).ToString());
            }

            if (put802_1XSetup == null)
            {
                return BadRequest(ExtendedError.Create(ErrorCode.MODEL_CANNOT_BE_NULL_400).ToString());
            }

            if (put802_1XSetup?.Data != null && put802_1XSetup.Data.AuthenticationProtocol != IEEE8021x_Settings._8021x_Protocol.EAP_TLS &&
                put802_1XSetup.Data.AuthenticationProtocol != IEEE8021x_Settings._8021x_Protocol.EAP_PEAP_MSCHAP_V2)
            {
                return BadRequest(ExtendedError.Create(ErrorCode._802_1X_SETUP_PROTOCOL_INVALID_400).ToString());
            }

            if (!ModelState.IsValid)
            {
                return BadRequest(WebTools.GetInvalidModelStateErrorMessage(ModelState));
            }

            // A body SetupId of 0 takes the route id, and any other value must equal it. For PUT
            // .../7, a body SetupId of 0 or 7 proceeds as setup 7, while a body SetupId of 9
            // returns 409.
            if (put802_1XSetup.SetupId == 0)
            {
                put802_1XSetup.SetupId = _802_1XSetupId;
            }
            else if (put802_1XSetup.SetupId != _802_1XSetupId)
            {
                return ResponseMessage(Request.CreateErrorResponse(HttpStatusCode.Conflict, ExtendedError.Create(ErrorCode._802_1X_SETUP_ID_CONFLICT_409).ToString()));
            }
            #endregion

            // Clean setup name and initialize variables
            put802_1XSetup.SetupName = put802_1XSetup.SetupName.Trim();
            var userInfo = _callerInfoHelper.GetCallerUserInfo(RequestContext.Principal.Identity);

            try
            {
                #region Check if posted setup is valid
                // updateSetupId true carries the reconciled id into the domain object. AddOrUpdate
                // and the name check below both depend on that id.
                var mappedSetup = GetMapped802_1Setup(put802_1XSetup, userInfo, updateSetupId: true);
                _802_1Setup.ValidationStatus validationStatus = mappedSetup.Validate();
                if (validationStatus != _802_1Setup.ValidationStatus.OK)
                {
                    return MapValidationStatusToHttpError(validationStatus);
                }
                #endregion

                #region Check setup name unicity
                var repoResult = _802_1Repository.Get802_1SetupByTenantIdAndName(userInfo.tenantId.Value, mappedSetup.SetupName);
                // A same-name match is a conflict only when it belongs to a different setup.
                // Saving setup 7 under its own current name passes, but renaming it to a name held
                // by setup 8 returns 409.
                if (repoResult.Success && repoResult.Result != null && ((_802_1Setup)repoResult.Result).SetupId != mappedSetup.SetupId)
                {
                    return ResponseMessage(Request.CreateErrorResponse(HttpStatusCode.Conflict, ExtendedError.Create(ErrorCode._802_1X_SETUP_NAME_CONFLICT_409).ToString()));
                }
                #endregion

                #region Check if setup exists
                // Existence is checked only after validation and the name check. An unknown id
                // with an invalid or clashing body therefore gets 400 or 409 rather than 404.
                var retrievedSetup = _802_1Repository.Get802_1SetupById(_802_1XSetupId, userInfo.tenantId.Value);
                if (!retrievedSetup.Success)
                {
                    throw new Exception(retrievedSetup.Message);
                }
                if (retrievedSetup.Result == null)
                {
                    return NotFound();
                }
                #endregion

                // Update setup in repository
                var result = _802_1Repository.AddOrUpdate(mappedSetup, userInfo.userId);
                // The returned DTO and the audit entry both come from the mapped request object,
                // not from a fresh read of the stored setup.
                if (!result.Success)
                {
                    throw new Exception(result.Message);
                }

                // Prepare and return model
                var returnSetup = GetMapped802_1XSetupDTO(mappedSetup);
                var httpCallerInfo = _emaAuditLogger.GetHttpCallerInfo(Request);
                _emaAuditLogger.LogAudit(new EmaAuditLogEntry
                {
                    Source = LogEventSource.WebApi,
                    Action = LogEventAction.Edit802_1xSetup,
                    TenantId = userInfo.tenantId,
                    Uri = httpCallerInfo.Uri,
                    ResourceId = mappedSetup.SetupId.ToString(),
                    ResourceType = LogResourceType._802_1XSETUP,
                    ResourceName = mappedSetup.SetupName,
                    CallerId = userInfo.userId,
                    CallerName = userInfo.userName,
                    CallerIpAddress = httpCallerInfo.CallerIPAddress,
                    CallerUserAgent = httpCallerInfo.CallerUserAgent,
                    Event = "Updated 802.1X Setup '" + mappedSetup.SetupName + "'",
                    ExecutionStartTimeUtc = execStartTime,
                    ExecutionEndTimeUtc = DateTime.UtcNow
                });
                return Ok(returnSetup);
            }
            catch (Exception ex)
            {
                WebApiLogger.GetNLogger(userInfo.userId).Error(ex, "Unexpected failure updating an 802.1X setup in repository.");
                return InternalServerError();
            }
        }

        /// <summary> Deletes a setup. </summary>
        /// <param name="_802_1XSetupId">802.1X setup ID.</param>
        /// <returns>(204) 802.1X setup deleted. </returns>
        /// <returns>(404) Delete setup not found. </returns>
        [Route(@"{_802_1XSetupId?}")]
        [HttpDelete]
        [ResponseType(typeof(void))]
        [BuiltInRoleAuthorizationFilter(RolesRepository.RoleEnum.TenantAdministrator)]
        [ScopeAuthorizationFilter(CC_ScopeEnum.TenantManager)]
        public IHttpActionResult DeleteSetup(int _802_1XSetupId)
        {
            // Check if we have valid setup ID
            if (_802_1XSetupId <= 0)
            {
                return BadRequest(ExtendedError.Create(ErrorCode._802_1X_SETUP_ID_INVALID_400).ToString());
            }

            var userInfo = _callerInfoHelper.GetCallerUserInfo(RequestContext.Principal.Identity);

            try
            {
                #region Check if repo setup is valid
                // The setup is fetched before removal for two reasons. It confirms the setup
                // exists under the caller's tenant, and it keeps the id and name for the audit
                // entry, since RemoveById is given only the id.
                var repoResult = _802_1Repository.Get802_1SetupById(_802_1XSetupId, userInfo.tenantId.Value);
                if (!repoResult.Success)
                {
                    throw new Exception(repoResult.Message);
                }
                if (repoResult.Result == null)
                {
                    return NotFound();
                }
                var retrieved802_1XSetup = (_802_1Setup)repoResult.Result;
                #endregion

                #region Check if setup is unlinked from profiles and wifi setups
                // A setup still referenced by a WiFi setup or an AMT profile is not deleted. The
                // WiFi check runs first, so when both links exist the WiFi conflict code is the
                // one returned.
                var wifiSetupResult = _wifiRepositoryRepository.CheckIf802_1XSetupIsLinkedToWifiSetup(_802_1XSetupId, userInfo.tenantId.Value);
                if (!wifiSetupResult.Success)
                {
                    throw new Exception(wifiSetupResult.Message);
                }
                // The link check's Result is cast to bool. A non-boolean result throws and ends as
                // 500.
                if ((bool)wifiSetupResult.Result)
                {
                    return ResponseMessage(Request.CreateErrorResponse(HttpStatusCode.Conflict, ExtendedError.Create(ErrorCode._802_1X_SETUP_STILL_LINKED_TO_WIFISETUP_CONFLICT_409).ToString()));
                }

                var amtProfileResult = _amtProfileRepository.CheckIf802_1XSetupIsLinkedToAMTProfile(_802_1XSetupId, userInfo.tenantId.Value);
                if (!amtProfileResult.Success)
                {
                    throw new Exception(amtProfileResult.Message);
                }
                if ((bool)amtProfileResult.Result)
                {
                    return ResponseMessage(Request.CreateErrorResponse(HttpStatusCode.Conflict, ExtendedError.Create(ErrorCode._802_1X_SETUP_STILL_LINKED_TO_AMTPROFILE_CONFLICT_409).ToString()));
                }
                #endregion

                // Delete setup in repository
                var result = _802_1Repository.RemoveById(_802_1XSetupId);
                // Tenant scoping for the removal rests entirely on the lookup above, because only
                // the id is passed here.
                if (!result.Success)
                {
                    throw new Exception(result.Message);
                }

                var httpCallerInfo = _emaAuditLogger.GetHttpCallerInfo(Request);
                _emaAuditLogger.LogAudit(new EmaAuditLogEntry
                {
                    Source = LogEventSource.WebApi,
                    Action = LogEventAction.Delete802_1xSetup,
                    TenantId = userInfo.tenantId,
                    Uri = httpCallerInfo.Uri,
                    ResourceId = retrieved802_1XSetup.SetupId.ToString(),
                    ResourceType = LogResourceType._802_1XSETUP,
                    ResourceName = retrieved802_1XSetup.SetupName,
                    CallerId = userInfo.userId,
                    CallerName = userInfo.userName,
                    CallerIpAddress = httpCallerInfo.CallerIPAddress,
                    CallerUserAgent = httpCallerInfo.CallerUserAgent,
                    Event = "Deleted 802.1X Setup '" + retrieved802_1XSetup.SetupName + "'",
                    ExecutionStartTimeUtc = execStartTime,
                    ExecutionEndTimeUtc = DateTime.UtcNow
                });
                // A successful delete answers 204 with no body.
                return StatusCode(HttpStatusCode.NoContent);
            }
            catch (Exception ex)
            {
                WebApiLogger.GetNLogger(userInfo.userId).Error(ex, "Unexpected failure deleting an 802.1X setup in repository.");
                return InternalServerError();
            }
        }

        /// <summary> Gets Certificate Authorities in the domain. </summary>
        /// <returns>(200) List of Certificate Authorities.</returns>
        [Route(@"CertificateAuthorities")]
        [HttpGet]
        [ResponseType(typeof(List<CertificateAuthoritySummary>))]
        [BuiltInRoleAuthorizationFilter(RolesRepository.RoleEnum.TenantAdministrator)]
        [ScopeAuthorizationFilter(CC_ScopeEnum.TenantManager)]
        public IHttpActionResult GetCAInDomain()
        {
            // Unlike the setup actions, the repository call here takes no tenant id. The caller
            // info is used only for logging a failure.
            var userInfo = _callerInfoHelper.GetCallerUserInfo(RequestContext.Principal.Identity);
            var returnCAs = new List<CertificateAuthoritySummary>();
            try
            {
                var certificateAuthorities = _certificateAuthorityRepository.GetCertificateAuthoritiesInDomain();
                // An empty set of authorities gives an empty list and 200.
                foreach (var ca in certificateAuthorities)
                {
                    // CAFullName joins the DNS name and the CA name with a single backslash. For
                    // example, DNSName "A" and CAName "B" give "A\B". Templates and the root flag
                    // are passed through as returned.
                    returnCAs.Add(new CertificateAuthoritySummary
                    {
                        CAFullName = ca.DNSName + "\\" + ca.CAName,
                        CertificateTemplates = ca.Templates,
                        IsRoot = ca.IsRoot
                    });
                }
            }
            catch (Exception ex)
            {
                WebApiLogger.GetNLogger(userInfo.userId).Error(ex, "Unexpected failure getting the Certificate Authorities in the domain.");
                return InternalServerError();
            }
            return Ok(returnCAs);
        }

        /// <summary>
        /// Turns each listed non-OK validation status into a 400 carrying its own error code. Any
        /// other status, OK included, falls through to a bare 400 with no error body. Both callers
        /// invoke it only after seeing a status other than OK.
        /// </summary>
        private IHttpActionResult MapValidationStatusToHttpError(_802_1Setup.ValidationStatus validationStatus)
        {
            switch (validationStatus)
            {
                case _802_1Setup.ValidationStatus.InvalidConfigSettings:
                    return BadRequest(ExtendedError.Create(ErrorCode._802_1X_SETUP_INVALID_CONFIGURATION_SETTINGS_400).ToString());
                case _802_1Setup.ValidationStatus.RootCertRequired:
                    return BadRequest(ExtendedError.Create(ErrorCode._802_1X_SETUP_ROOT_CERTIFICATE_REQUIRED_400).ToString());
                case _802_1Setup.ValidationStatus.ClientCertRequired:
                    return BadRequest(ExtendedError.Create(ErrorCode._802_1X_SETUP_CLIENT_CERTIFICATE_REQUIRED_400).ToString());
                case _802_1Setup.ValidationStatus.InvalidRootCert:
                    return BadRequest(ExtendedError.Create(ErrorCode._802_1X_SETUP_INVALID_ROOT_CERTIFICATE_400).ToString());
                case _802_1Setup.ValidationStatus.InvalidClientCert:
                    return BadRequest(ExtendedError.Create(ErrorCode._802_1X_SETUP_INVALID_CLIENT_CERTIFICATE_400).ToString());
                case _802_1Setup.ValidationStatus.InvalidServerCertNameComparisonOption:
                    return BadRequest(ExtendedError.Create(ErrorCode._802_1X_SETUP_SERVER_CERTIFICATE_NAME_COMPARISON_OPTION_INVALID_400).ToString());
                case _802_1Setup.ValidationStatus.InvalidServerCertNameComparisionString:
                    return BadRequest(ExtendedError.Create(ErrorCode._802_1X_SETUP_SERVER_CERTIFICATE_NAME_COMPARISON_STRING_INVALID_400).ToString());
                case _802_1Setup.ValidationStatus.MismatchBetweenDesignatedCNAndCommonNames:
                    return BadRequest(ExtendedError.Create(ErrorCode._802_1X_SETUP_SERVER_CERTIFICATE_DESIGNATEDCN_COMMONNAME_MISMATCH_400).ToString());
                case _802_1Setup.ValidationStatus.EmptyCommonNames:
                    return BadRequest(ExtendedError.Create(ErrorCode._802_1X_SETUP_INVALID_COMMON_NAMES_400).ToString());
                case _802_1Setup.ValidationStatus.InvalidSecurityGroupLength:
                    return BadRequest(ExtendedError.Create(ErrorCode._802_1X_INVALID_SECURITY_GROUP_LENGTH_400).ToString());
                case _802_1Setup.ValidationStatus.SecurityGroupsNumberExceeded:
                    return BadRequest(ExtendedError.Create(ErrorCode._802_1X_MAX_SECURITY_GROUPS_NUMBER_EXCEEDED_400).ToString());
                case _802_1Setup.ValidationStatus.DesignatedSubjectNotSupported:
                    return BadRequest(ExtendedError.Create(ErrorCode._802_1X_DESIGNATED_SUBJECT_NOT_SUPPORTED_400).ToString());
                case _802_1Setup.ValidationStatus.OUCannotBeEmpty:
                    return BadRequest(ExtendedError.Create(ErrorCode._802_1X_SETUP_EMPTY_OU_400).ToString());
                case _802_1Setup.ValidationStatus.OnlyDefaultCommonNameOptionUnderEmptyOu:
                    return BadRequest(ExtendedError.Create(ErrorCode._802_1X_SETUP_ONLY_DEFAULT_CN_OPTION_UNDER_EMPTY_OU_400).ToString());
                default:
                    return BadRequest();
            }
        }

        /// <summary>
        /// Builds the _802_1Setup domain object from a request DTO and normalizes input on the way.
        /// Names are trimmed, thumbprints upper-cased, the designated CN is forced under the
        /// default common-name option, client authentication is dropped for PEAP-MSCHAPv2, and
        /// Enabled is left alone when the DTO sends 0. The tenant always comes from the caller,
        /// never from the DTO.
        /// </summary>
        private _802_1Setup GetMapped802_1Setup(_802_1XSetupDTO sent802_1XSetup, CallerUserInfo userInfo, bool updateSetupId = false)
        {
            // Define ID depending on method
            int id = 0;
            // Only updates copy the DTO's id into the domain object; creates keep 0.
            if (updateSetupId)
            {
                id = sent802_1XSetup.SetupId;
            }

            // Each options object is created empty up front, so a section the client omitted
            // arrives as empty options rather than null. The protocol is cast from the DTO enum to
            // the domain enum by underlying value.
            var mappedRetval = new _802_1Setup(_certificateManager)
            {
                TenantId = userInfo.tenantId.Value,
                SetupId = id,
                SetupName = sent802_1XSetup.SetupName,
                Data = new ConfigurationItems.IEEE8021xSettings
                {
                    ServerCertificateNameComparisonOption = sent802_1XSetup.Data.ServerCertificateNameComparisonOption,
                    ServerCertificateName = sent802_1XSetup.Data.ServerCertificateName?.Trim(),
                    AuthenticationProtocol = (ConfigurationItems.IEEE8021xSettings._8021_Protocol)sent802_1XSetup.Data.AuthenticationProtocol,
                    PXETimeoutInSeconds = sent802_1XSetup.Data.PXETimeoutInSeconds,
                    AvailableInS0 = sent802_1XSetup.Data.AvailableInS0,
                    ADIntegrationSettings = new ConfigurationItems.IEEE8021xSettings.ADIntegrationOptions(),
                    ClientAuthenticationSettings = new ConfigurationItems.IEEE8021xSettings.ClientAuthenticationOptions(),
                    RootCertificateSettings = new ConfigurationItems.IEEE8021xSettings.RootCertificateOptions()
                }
            };

            if (sent802_1XSetup.Data.ADIntegrationSettings != null)
            {
                // The organization unit is trimmed, and security groups are taken as sent. Their
                // count and lengths are left to Validate.
                mappedRetval.Data.ADIntegrationSettings.OrganizationUnit = sent802_1XSetup.Data.ADIntegrationSettings.OrganizationUnit?.Trim();
                mappedRetval.Data.ADIntegrationSettings.SecurityGroups = sent802_1XSetup.Data.ADIntegrationSettings.SecurityGroups;
            }

            if (sent802_1XSetup.Data.ClientAuthenticationSettings != null)
            {
                if (sent802_1XSetup.Data.ClientAuthenticationSettings.ClientCertificateSettings != null)
                {
                    mappedRetval.Data.ClientAuthenticationSettings.ClientCertificateSettings.Source = sent802_1XSetup.Data.ClientAuthenticationSettings.ClientCertificateSettings.Source;
                    // Thumbprints are upper-cased, so "ab12" is stored as "AB12" and the stored
                    // case does not depend on how the client typed it. The null-conditional keeps
                    // an absent thumbprint null.
                    mappedRetval.Data.ClientAuthenticationSettings.ClientCertificateSettings.Thumbprint = sent802_1XSetup.Data.ClientAuthenticationSettings.ClientCertificateSettings.Thumbprint?.ToUpper();
                    mappedRetval.Data.ClientAuthenticationSettings.ClientCertificateSettings.CAName = sent802_1XSetup.Data.ClientAuthenticationSettings.ClientCertificateSettings.CAName;
                    mappedRetval.Data.ClientAuthenticationSettings.ClientCertificateSettings.Template = sent802_1XSetup.Data.ClientAuthenticationSettings.ClientCertificateSettings.Template;
                }
                mappedRetval.Data.ClientAuthenticationSettings.CommonNamesOption = sent802_1XSetup.Data.ClientAuthenticationSettings.CommonNamesOption;
                mappedRetval.Data.ClientAuthenticationSettings.CommonNames = sent802_1XSetup.Data.ClientAuthenticationSettings.CommonNames;
                // With CommonNamesOption set to Default, DesignatedSubjectCN is forced to DNSFQDN
                // whatever the client sent. With any other option, the client's value is kept.
                mappedRetval.Data.ClientAuthenticationSettings.DesignatedSubjectCN = mappedRetval.Data.ClientAuthenticationSettings.CommonNamesOption.Equals(CommonNamesSource.Default) ? CommonNameTypes.DNSFQDN : sent802_1XSetup.Data.ClientAuthenticationSettings.DesignatedSubjectCN;
            }
            // For PEAP-MSCHAPv2, the whole client authentication section is discarded even when
            // the client supplied one. The actions admit only two protocols, so EAP-TLS is the
            // case that keeps it.
            if (sent802_1XSetup.Data.AuthenticationProtocol == IEEE8021x_Settings._8021x_Protocol.EAP_PEAP_MSCHAP_V2)
            {
                mappedRetval.Data.ClientAuthenticationSettings = null;
            }

            if (sent802_1XSetup.Data.RootCertificateSettings != null)
            {
                mappedRetval.Data.RootCertificateSettings.Source = sent802_1XSetup.Data.RootCertificateSettings.Source;
                mappedRetval.Data.RootCertificateSettings.Thumbprint = sent802_1XSetup.Data.RootCertificateSettings.Thumbprint?.ToUpper();
                mappedRetval.Data.RootCertificateSettings.CAName = sent802_1XSetup.Data.RootCertificateSettings.CAName;
            }

            // Do not update enabled status if NoUpdate is received
            if (sent802_1XSetup.Data.Enabled != 0)
            {
                // A DTO value of 0 is the "NoUpdate" case named above, and it leaves Data.Enabled
                // at the IEEE8021xSettings initial value. Any other value is stored as its
                // integer.
                mappedRetval.Data.Enabled = (int)sent802_1XSetup.Data.Enabled;
            }
            return mappedRetval;
        }

        /// <summary>
        /// Builds the response DTO from a domain setup, the reverse of GetMapped802_1Setup. Enabled
        /// is cast back to ProfileEnabledState, and the protocol is cast to the DTO enum by
        /// underlying value. Each options section is created empty and filled only when the source
        /// has it. A PEAP setup whose client authentication is null therefore still returns an
        /// empty client authentication object.
        /// </summary>
        private _802_1XSetupDTO GetMapped802_1XSetupDTO(_802_1Setup return802_1XSetup, bool decryptPasswords = true)
        {
            var mappedRetval = new _802_1XSetupDTO
            {
                TenantId = return802_1XSetup.TenantId,
                SetupId = return802_1XSetup.SetupId,
                SetupName = return802_1XSetup.SetupName,
                Data = new IEEE8021x_Settings
                {
                    Enabled = (ConfigurationItems.IEEE8021xSettings.ProfileEnabledState)return802_1XSetup.Data.Enabled,
                    ServerCertificateNameComparisonOption = return802_1XSetup.Data.ServerCertificateNameComparisonOption,
                    ServerCertificateName = return802_1XSetup.Data.ServerCertificateName,
                    AuthenticationProtocol = (IEEE8021x_Settings._8021x_Protocol)return802_1XSetup.Data.AuthenticationProtocol,
                    PXETimeoutInSeconds = return802_1XSetup.Data.PXETimeoutInSeconds,
                    AvailableInS0 = return802_1XSetup.Data.AvailableInS0,
                    ADIntegrationSettings = new Models.ADIntegrationOptions(),
                    ClientAuthenticationSettings = new Models.ClientAuthenticationOptions(),
                    RootCertificateSettings = new Models.RootCertificateOptions()
                }
            };

            // Fill adIntegration settings
            if (return802_1XSetup.Data.ADIntegrationSettings != null)
            {
                // The organization unit and security groups are returned as stored, with no
                // further trimming.
                mappedRetval.Data.ADIntegrationSettings.OrganizationUnit = return802_1XSetup.Data.ADIntegrationSettings.OrganizationUnit;
                mappedRetval.Data.ADIntegrationSettings.SecurityGroups = return802_1XSetup.Data.ADIntegrationSettings.SecurityGroups;
            }

            // Fill clientAuthentication settings
            if (return802_1XSetup.Data.ClientAuthenticationSettings != null)
            {
                if (return802_1XSetup.Data.ClientAuthenticationSettings.ClientCertificateSettings != null)
                {
                    mappedRetval.Data.ClientAuthenticationSettings.ClientCertificateSettings.Source = return802_1XSetup.Data.ClientAuthenticationSettings.ClientCertificateSettings.Source;
                    // Thumbprints are upper-cased again on the way out, so a record stored in
                    // lower case is still returned in upper case.
                    mappedRetval.Data.ClientAuthenticationSettings.ClientCertificateSettings.Thumbprint = return802_1XSetup.Data.ClientAuthenticationSettings.ClientCertificateSettings.Thumbprint?.ToUpper();
                    mappedRetval.Data.ClientAuthenticationSettings.ClientCertificateSettings.CAName = return802_1XSetup.Data.ClientAuthenticationSettings.ClientCertificateSettings.CAName;
                    mappedRetval.Data.ClientAuthenticationSettings.ClientCertificateSettings.Template = return802_1XSetup.Data.ClientAuthenticationSettings.ClientCertificateSettings.Template;
                }
                mappedRetval.Data.ClientAuthenticationSettings.CommonNamesOption = return802_1XSetup.Data.ClientAuthenticationSettings.CommonNamesOption;
                mappedRetval.Data.ClientAuthenticationSettings.CommonNames = return802_1XSetup.Data.ClientAuthenticationSettings.CommonNames;
                // The designated CN is copied as stored. The Default-to-DNSFQDN override is
                // applied only when mapping a request.
                mappedRetval.Data.ClientAuthenticationSettings.DesignatedSubjectCN = return802_1XSetup.Data.ClientAuthenticationSettings.DesignatedSubjectCN;
            }

            // Fill rootCertificate settings
            if (return802_1XSetup.Data.RootCertificateSettings != null)
            {
                mappedRetval.Data.RootCertificateSettings.Source = return802_1XSetup.Data.RootCertificateSettings.Source;
                mappedRetval.Data.RootCertificateSettings.Thumbprint = return802_1XSetup.Data.RootCertificateSettings.Thumbprint?.ToUpper();
                mappedRetval.Data.RootCertificateSettings.CAName = return802_1XSetup.Data.RootCertificateSettings.CAName;
            }
            return mappedRetval;
        }
    }
}
