/*
 * Serves a tenant-scoped HTTP API for creating, listing, reading, updating and deleting 802.1X
 * setups, and for listing the domain's certificate authorities. Write requests pass through input
 * checks, then GetMapped802_1Setup builds a domain _802_1Setup, which validates itself before
 * name-conflict checks and persistence through the setup repository. Results are mapped back with
 * GetMapped802_1XSetupDTO, and successful writes are recorded through the audit logger. Every
 * action resolves the caller first, and the caller's tenant id scopes the repository lookups.
 * Repository failures are rethrown as exceptions, which each action's catch block logs and turns
 * into a 500 response.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Web.Http;
using System.Web.Http.Description;
using MeshServersCommon;
using MeshServersCommon.code;
using MeshServersCommon.code.AD;
using static MeshServersCommon.code.Globals;
using MeshServersCommon.code.Logging;
using MeshServersCommon.code.Manageability.AMT.Repositories;
using MeshServersCommon.Manageability.AMT.Profiles.ConfigurationItems;
using MeshServersCommon.UserRoleSystem.Managers;
using MeshServersCommon.UserRoleSystem.Repositories;
using MeshWebCore.WebApi.Filters;
using MeshWebCore.WebApi.Helpers;
using MeshWebCore.WebApi.Loggers;
using MeshWebCore.WebApi.V13.Models;
using MeshWebCore.WebApi.V13.Models.Repositories;
using IEEE8021xSettings = MeshServersCommon.code.Manageability.AMT.Profiles.ConfigurationItems.IEEE8021xSettings;
using CommonNamesOption = MeshServersCommon.code.Manageability.AMT.Profiles.ConfigurationItems.IEEE8021xSettings.CommonNamesSource;
using DesignatedSubjectCN = MeshServersCommon.code.Manageability.AMT.Profiles.ConfigurationItems.IEEE8021xSettings.CommonNameTypes;
using ProfileEnabledState = MeshServersCommon.code.Manageability.AMT.Profiles.ConfigurationItems.IEEE8021xSettings.ProfileEnabledState;
using RoleEnum = MeshServersCommon.UserRoleSystem.Repositories.RolesRepository.RoleEnum;
using _802_1XSetupV13Model = MeshWebCore.WebApi.V13.Models._802_1XSetupDTO;


namespace MeshWebCore.WebApi.V13.Controllers
{
    /// <summary>
    /// All routes below hang off this prefix: the collection and create routes use the empty route,
    /// and the per-setup routes add an optional id segment.
    /// </summary>
    [RouteMultiPrefix("api/v13/802_1XSetups")]
    public class _802_1XSetupV13Controller : ApiController
    {
        /// <summary>
        /// Resolves the authenticated identity into user id, user name and tenant id, which every
        /// action uses for scoping, persistence attribution and logging.
        /// </summary>
        private readonly ICallerInfoHelper _callerInfoHelper;
        /// <summary>
        /// Main store for setups, queried by tenant id, by tenant plus name, and by id plus tenant;
        /// removal takes only the id.
        /// </summary>
        private readonly I802_1Repository _802_1Repository;
        /// <summary>
        /// Used only by DeleteSetup to refuse removing a setup that a Wi-Fi setup still references.
        /// </summary>
        private readonly IWifiSetupRepository _wifiRepositoryRepository;
        /// <summary>
        /// Used only by DeleteSetup to refuse removing a setup that an AMT profile still
        /// references.
        /// </summary>
        private readonly IAMTProfileRepository _amtProfileRepository;
        /// <summary>
        /// Used only by GetCAInDomain; its results do not depend on the caller's tenant.
        /// </summary>
        private readonly ICertificateAuthorityRepository _certificateAuthorityRepository;
        /// <summary>
        /// Not used by the controller itself; it is handed to each _802_1Setup built in
        /// GetMapped802_1Setup.
        /// </summary>
        private readonly ICertificateManager _certificateManager;
        /// <summary>
        /// Supplies the caller's URI, IP address and user agent for audit entries and writes those
        /// entries after successful add, update and delete.
        /// </summary>
        private readonly IEmaAuditLogger _emaAuditLogger;

        /// <summary>
        /// Captured once, when the controller is constructed. Every audit entry uses it as the
        /// execution start, so the logged duration runs from construction to the moment the entry
        /// is built.
        /// </summary>
        private readonly DateTime execStartTime;

        public _802_1XSetupV13Controller(ICallerInfoHelper callerInfoHelper,
            I802_1Repository _802_1Repository,
            IWifiSetupRepository wifiSetupRepository,
            IAMTProfileRepository amtProfilesRepository,
            ICertificateAuthorityRepository certificateAuthorityRepository,
            IEmaAuditLogger emaAuditLogger,
            ICertificateManager certificateManager)
        {
            _callerInfoHelper = callerInfoHelper;
            // The parameter has the same name as the field, so the this qualifier is what makes
            // the assignment target the field rather than the parameter itself.
            this._802_1Repository = _802_1Repository;
            _wifiRepositoryRepository = wifiSetupRepository;
            _amtProfileRepository = amtProfilesRepository;
            _certificateAuthorityRepository = certificateAuthorityRepository;
            _certificateManager = certificateManager;
            _emaAuditLogger = emaAuditLogger;
            // ASP.NET Web API normally creates one controller instance per request, so this
            // timestamp approximates when the request began.
            execStartTime = DateTime.UtcNow;
        }

        /// <summary> Add a new 802.1X setup to the database. </summary>
        ///
        /// <param name="posted802_1XSetup">
        ///     The 802.1X setup model send via a POST request.
        /// </param>
        /// 
        /// <returns> The API success or error status in an HttpActionResult format. </returns>
        [HttpPost]
        [Route("")]
        [ResponseType(typeof(_802_1XSetupV13Model))]
        [BuiltInRoleAuthorizationFilter(RoleEnum.TenantAdministrator)]
        [ScopeAuthorizationFilter(CC_ScopeEnum.TenantManager)]
        public IHttpActionResult AddSetup(_802_1XSetupV13Model posted802_1XSetup)
        {
            // Validate model integrity
            if (posted802_1XSetup == null) return BadRequest(ExtendedError.Create(ErrorCode.MODEL_CANNOT_BE_NULL_400).ToString());
            // Only EAP-TLS and EAP-PEAP-MSCHAPv2 are accepted here. A null Data skips this check and
            // is left to model validation. This runs before ModelState, so a bad protocol returns
            // this specific error first.
            if (posted802_1XSetup.Data != null && posted802_1XSetup.Data.AuthenticationProtocol != IEEE8021x_Settings._8021x_Protocol.EAP_TLS &&
                posted802_1XSetup.Data.AuthenticationProtocol != IEEE8021x_Settings._8021x_Protocol.EAP_PEAP_MSCHAP_V2)
                return BadRequest(ExtendedError.Create(ErrorCode._802_1X_SETUP_PROTOCOL_INVALID_400).ToString());
            // Attribute-based validation runs only after the null check and the protocol check, so
            // those two produce their own specific error codes first.
            if (!ModelState.IsValid) return BadRequest(WebTools.GetInvalidModelStateErrorMessage(ModelState));

            // Get caller information
            posted802_1XSetup.SetupName = posted802_1XSetup.SetupName.Trim();
            // The caller is resolved before the try block so that the catch block can still use
            // callerInfo.userId to pick the logger. SetupName has already been trimmed, so the
            // validation and the name lookup below see the trimmed name.
            var callerInfo = _callerInfoHelper.GetCallerUserInfo(RequestContext.Principal.Identity);

            // Any repository failure inside this block is rethrown as a plain Exception carrying
            // the repository's message, so it ends in the catch block as a 500 with no details in
            // the response.
            try
            {
                // Map _802_1XSetupV13Model model to _802_1Setup
                var _802_1XSetup = GetMapped802_1Setup(posted802_1XSetup, callerInfo);

                // Validate the setup
                var status = _802_1XSetup.Validate();
                // Validate is the domain object's own rule check; any status other than OK becomes
                // a 400 whose error code depends on the status.
                if (status != _802_1Setup.ValidationStatus.OK)
                    return MapValidationStatusToHttpError(status);

                // Check if the setup name already exists
                var getSetupRes = _802_1Repository.Get802_1SetupByTenantIdAndName(callerInfo.tenantId.Value, _802_1XSetup.SetupName);
                // A name clash only counts when the lookup both succeeded and returned a row. A
                // failed lookup is not treated as an error here, and the add goes ahead.
                if (getSetupRes.Success && getSetupRes.Result != null)
                {
                    // Names are unique per tenant, so adding a second setup with an existing name
                    // in the same tenant returns 409.
                    return ResponseMessage(Request.CreateErrorResponse(HttpStatusCode.Conflict, ExtendedError.Create(ErrorCode._802_1X_SETUP_NAME_CONFLICT_409).ToString()));
                }

                // Add to database
                var res = _802_1Repository.AddOrUpdate(_802_1XSetup, callerInfo.userId);
                // On success, Result holds the new setup's id. It is turned into an int through
                // its string form and written back, so the response and the audit entry carry the
                // real id instead of 0.
                if (!res.Success)
                {
                    throw new Exception(res.Message);
                }

                // Add 802_1XSetupID to _802_1XSetup
                _802_1XSetup.SetupId = int.Parse(res.Result.ToString());

                // Map _802_1XSetupV13Model model from _802_1Setup
                var sentSetupData = GetMapped802_1XSetupDTO(_802_1XSetup);

                // Caller details for the audit entry come from the HTTP request, not from
                // callerInfo.
                HttpCallerInfo httpCallerInfo = _emaAuditLogger.GetHttpCallerInfo(Request);
                // The audit entry is written only after the row has been stored. If persistence
                // failed, the exception path skips auditing entirely.
                _emaAuditLogger.LogAudit(new EmaAuditLogEntry
                {
                    Source = MeshDatabase.LogEventSource.WebApi,
                    Action = MeshDatabase.LogEventAction.New802_1xSetup,
                    TenantId = callerInfo.tenantId,
                    Uri = httpCallerInfo.Uri,
                    ResourceId = _802_1XSetup.SetupId.ToString(),
                    ResourceType = MeshDatabase.LogResourceType._802_1XSETUP,
                    ResourceName = _802_1XSetup.SetupName,
                    CallerId = callerInfo.userId,
                    CallerName = callerInfo.userName,
                    CallerIpAddress = httpCallerInfo.CallerIPAddress,
                    CallerUserAgent = httpCallerInfo.CallerUserAgent,
                    Event = $"Created 802.1X Setup '{_802_1XSetup.SetupName}'",
                    ExecutionStartTimeUtc = execStartTime,
                    ExecutionEndTimeUtc = DateTime.UtcNow
                });

                // The response body is rebuilt from the domain object, so it reflects the
                // server-side normalisation: trimmed names, upper-cased thumbprints and dropped
                // PEAP client settings.
                return Ok(sentSetupData);
            }
            catch (Exception ex)
            {
                // This handler logs only the exception message, while the other actions pass the
                // whole exception object to the logger.
                WebApiLogger.GetNLogger(callerInfo.userId).Error(ex.Message);
                // Return default error if unable to process request
                return InternalServerError();
            }
        }

        /// <summary> Get 802.1X setups collection. </summary>
        ///
        /// <returns>
        ///     The API success or error status in an HttpActionResult format.
        /// </returns>
        [HttpGet]
        [Route("")]
        [ResponseType(typeof(List<_802_1XSetupSummary>))]
        [BuiltInRoleAuthorizationFilter(RoleEnum.TenantAdministrator, RoleEnum.EndpointGroupsCreator, RoleEnum.EndpointGroupsUser)]
        [ScopeAuthorizationFilter(CC_ScopeEnum.TenantManager, CC_ScopeEnum.EndpointManager)]
        public IHttpActionResult GetSetupsCollection()
        {
            // Created before the try block because the return sits after it. A tenant with no
            // setups therefore gets an empty list with 200.
            var _802_1XSetupsToReturn = new List<_802_1XSetupSummary>();

            // Resolved outside the try block so that the catch block can log under the caller's
            // user id.
            var callerInfo = _callerInfoHelper.GetCallerUserInfo(RequestContext.Principal.Identity);
            try
            {
                // Get all the 802.1X setups from DB
                var dbRes = _802_1Repository.Get802_1SetupsByTenant(callerInfo.tenantId.Value);
                // A failed query becomes an exception so that it shares the catch path and yields
                // a 500.
                if (!dbRes.Success)
                {
                    throw new Exception(dbRes.Message);
                }
                // A direct cast: if Result is not a List<_802_1Setup>, the InvalidCastException is
                // caught below and the caller gets a 500.
                var _802_1XSetups = (List <_802_1Setup>) dbRes.Result;

                // populate _802_1XSetupsToReturn
                _802_1XSetups.ForEach(setup => {
                    // Summaries carry only id, name and tenant id, with the tenant id turned into
                    // a string. Full settings are available only through GetSetupById.
                    _802_1XSetupsToReturn.Add(new _802_1XSetupSummary {
                        SetupId = setup.SetupId,
                        SetupName = setup.SetupName,
                        TenantId = setup.TenantId.ToString()
                    });
                });
            }
            catch (Exception ex)
            {
                // The exception object is logged together with a fixed message; the response
                // itself stays a bare 500.
                WebApiLogger.GetNLogger(callerInfo.userId).Error(ex, $"Unexpected failure getting all the 802.1X setups from repository.");
                // Return default error if unable to process request
                return InternalServerError();
            }

            // Reached only when the repository call and the mapping both succeeded.
            return Ok(_802_1XSetupsToReturn);
        }

        /// <summary> Looks up a 802.1X setup. </summary>
        ///
        /// <param name="_802_1XSetupId">
        ///     The 802.1X setup identifier to return.
        /// </param>
        ///
        /// <returns> The API success or error status in an HttpActionResult format. </returns>
        [HttpGet]
        [Route("{_802_1XSetupId?}")]
        [ResponseType(typeof(_802_1XSetupV13Model))]
        [BuiltInRoleAuthorizationFilter(RoleEnum.TenantAdministrator, RoleEnum.EndpointGroupsCreator, RoleEnum.EndpointGroupsUser)]
        [ScopeAuthorizationFilter(CC_ScopeEnum.TenantManager, CC_ScopeEnum.EndpointManager)]
        public IHttpActionResult GetSetupById(int _802_1XSetupId)
        {
            // Ids of zero or below are rejected before any repository call. For example, a request
            // for id -3 returns 400 with the invalid-id code.
            if (_802_1XSetupId <= 0) return BadRequest(ExtendedError.Create(ErrorCode._802_1X_SETUP_ID_INVALID_400).ToString());

            // Resolved outside the try block so that the catch block can log under the caller's
            // user id.
            var callerInfo = _callerInfoHelper.GetCallerUserInfo(RequestContext.Principal.Identity);
            try
            {
                // Get 802.1X setup from DB
                var dbRes = _802_1Repository.Get802_1SetupById(_802_1XSetupId, callerInfo.tenantId.Value);
                // Lookup failure and lookup miss are told apart: failure throws and ends as a 500,
                // while a null Result becomes a 404.
                if (!dbRes.Success)
                {
                    throw new Exception(dbRes.Message);
                }
                // The lookup is given the caller's tenant id together with the setup id, so a
                // missing or non-matching row comes back here as a 404.
                if (dbRes.Result == null)
                {
                    return NotFound();
                }

                // The cast is unchecked; an unexpected result type throws and is turned into a 500
                // by the catch block.
                var _802_1XSetup = (_802_1Setup)dbRes.Result;
                // Builds a fresh response object from the stored setup rather than returning the
                // domain object itself.
                var sentSetupData = GetMapped802_1XSetupDTO(_802_1XSetup, false);

                // Returns 200 with the mapped setup.
                return Ok(sentSetupData);
            }
            catch (Exception ex)
            {
                // Unexpected failures are logged with the exception and answered with a bare 500.
                WebApiLogger.GetNLogger(callerInfo.userId).Error(ex, "Unexpected failure getting an 802.1X setup by ID from repository.");
                // Return default error if unable to process request
                return InternalServerError();
            }
        }

        /// <summary> Updates a 802.1X setup. </summary>
        ///
        /// <param name="_802_1XSetupId">
        ///     The 802.1X setup identifier to update.
        /// </param>
        /// <param name="put802_1XSetup">
        ///     The 802.1X setup model sent via a PUT request.
        /// </param>
        ///
        /// <returns> The API success or error status in an HttpActionResult format. </returns>
        [HttpPut]
        [Route("{_802_1XSetupId?}")]
        [ResponseType(typeof(_802_1XSetupV13Model))]
        [BuiltInRoleAuthorizationFilter(RoleEnum.TenantAdministrator)]
        [ScopeAuthorizationFilter(CC_ScopeEnum.TenantManager)]
        public IHttpActionResult UpdateSetup(int _802_1XSetupId, [FromBody]_802_1XSetupV13Model put802_1XSetup)
        {
            // Validate model integrity
            if(_802_1XSetupId <= 0) return BadRequest(ExtendedError.Create(ErrorCode._802_1X_SETUP_ID_INVALID_400).ToString());
            // The id is checked first, then the body, so a request with both a bad id and no body
            // reports the invalid id.
            if (put802_1XSetup == null) return BadRequest(ExtendedError.Create(ErrorCode.MODEL_CANNOT_BE_NULL_400).ToString());
            // Same protocol rule as AddSetup: only EAP-TLS and EAP-PEAP-MSCHAPv2, checked before
            // ModelState.
            if (put802_1XSetup.Data != null && put802_1XSetup.Data.AuthenticationProtocol != IEEE8021x_Settings._8021x_Protocol.EAP_TLS &&
                put802_1XSetup.Data.AuthenticationProtocol != IEEE8021x_Settings._8021x_Protocol.EAP_PEAP_MSCHAP_V2)
                return BadRequest(ExtendedError.Create(ErrorCode._802_1X_SETUP_PROTOCOL_INVALID_400).ToString());
            // As in AddSetup, attribute validation runs only after the explicit null and protocol
            // checks.
            if (!ModelState.IsValid) return BadRequest(WebTools.GetInvalidModelStateErrorMessage(ModelState));

            // The route id wins when the body leaves SetupId at 0. For example, route 7 with body
            // id 0 updates setup 7, route 7 with body id 7 proceeds normally, and route 7 with
            // body id 9 returns 409 with the id-conflict code.
            if (put802_1XSetup.SetupId == 0)
                put802_1XSetup.SetupId = _802_1XSetupId;
            else if(put802_1XSetup.SetupId != _802_1XSetupId)
                return ResponseMessage(Request.CreateErrorResponse(HttpStatusCode.Conflict, ExtendedError.Create(ErrorCode._802_1X_SETUP_ID_CONFLICT_409).ToString()));

            // Get caller information
            put802_1XSetup.SetupName = put802_1XSetup.SetupName.Trim();
            // By now the body's SetupId equals the route id, and the name has been trimmed. The
            // caller is resolved outside the try block so the catch can log under the caller's id.
            var callerInfo = _callerInfoHelper.GetCallerUserInfo(RequestContext.Principal.Identity);

            // As in AddSetup, repository failures are rethrown and end as a 500 in the catch
            // block.
            try
            {
                // Map _802_1XSetupV13Model model to _802_1Setup
                var _802_1XSetup = GetMapped802_1Setup(put802_1XSetup, callerInfo, true);

                // Validate the setup
                var status = _802_1XSetup.Validate();
                // The same validation mapping as AddSetup; an invalid configuration stops the
                // update before any repository call.
                if (status != _802_1Setup.ValidationStatus.OK)
                    return MapValidationStatusToHttpError(status);

                // Check if the setup name already exists
                var getSetupRes = _802_1Repository.Get802_1SetupByTenantIdAndName(callerInfo.tenantId.Value, _802_1XSetup.SetupName);
                // A name match counts as a conflict only when it belongs to another setup. For
                // example, keeping setup 7's own name passes, but renaming it to the name of setup
                // 9 returns 409.
                if (getSetupRes.Success && getSetupRes.Result != null && ((_802_1Setup)getSetupRes.Result).SetupId != _802_1XSetup.SetupId)
                {
                    // Returns 409 with the same name-conflict code as AddSetup.
                    return ResponseMessage(Request.CreateErrorResponse(HttpStatusCode.Conflict, ExtendedError.Create(ErrorCode._802_1X_SETUP_NAME_CONFLICT_409).ToString()));
                }

                // Get existing setup and return error if not found
                var getSetupById = _802_1Repository.Get802_1SetupById(_802_1XSetupId, callerInfo.tenantId.Value);
                // The existence check runs after validation and the name check. An unknown id with
                // an invalid body therefore gets 400, and an unknown id whose name clashes gets
                // 409, rather than 404.
                if (!getSetupById.Success)
                {
                    throw new Exception(getSetupById.Message);
                }
                // A null Result for the caller's tenant and this id means there is nothing to
                // update, so the request returns 404.
                if (getSetupById.Result == null)
                {
                    return NotFound();
                }

                // Add to database
                var res = _802_1Repository.AddOrUpdate(_802_1XSetup, callerInfo.userId);
                // The same AddOrUpdate call as AddSetup, here with the existing SetupId set. Its
                // Result is not read on this path.
                if (!res.Success)
                {
                    throw new Exception(res.Message);
                }

                // Map _802_1XSetupV13Model model from _802_1Setup
                var sentSetupData = GetMapped802_1XSetupDTO(_802_1XSetup);

                // As in AddSetup, the audit details come from the request, and the entry is
                // written only after a successful save.
                HttpCallerInfo httpCallerInfo = _emaAuditLogger.GetHttpCallerInfo(Request);
                // Records an edit action against the setup's id and trimmed name.
                _emaAuditLogger.LogAudit(new EmaAuditLogEntry
                {
                    Source = MeshDatabase.LogEventSource.WebApi,
                    Action = MeshDatabase.LogEventAction.Edit802_1xSetup,
                    TenantId = callerInfo.tenantId,
                    Uri = httpCallerInfo.Uri,
                    ResourceId = _802_1XSetup.SetupId.ToString(),
                    ResourceType = MeshDatabase.LogResourceType._802_1XSETUP,
                    ResourceName = _802_1XSetup.SetupName,
                    CallerId = callerInfo.userId,
                    CallerName = callerInfo.userName,
                    CallerIpAddress = httpCallerInfo.CallerIPAddress,
                    CallerUserAgent = httpCallerInfo.CallerUserAgent,
                    Event = $"Updated 802.1X Setup '{_802_1XSetup.SetupName}'",
                    ExecutionStartTimeUtc = execStartTime,
                    ExecutionEndTimeUtc = DateTime.UtcNow
                });

                // Returns the normalised setup as rebuilt from the domain object, not the body as
                // it was sent.
                return Ok(sentSetupData);
            }
            catch (Exception ex)
            {
                // Unexpected failures are logged with the exception and answered with a bare 500.
                WebApiLogger.GetNLogger(callerInfo.userId).Error(ex, "Unexpected failure updating an 802.1X setup in repository.");
                // Return default error if unable to process request
                return InternalServerError();
            }
        }


        /// <summary> Deletes a 802.1X setup. </summary>
        ///
        /// <param name="_802_1XSetupId">
        ///     The 802.1X setup identifier to delete.
        /// </param>
        ///
        /// <returns> The API success or error status in an HttpActionResult format. </returns>
        [HttpDelete]
        [Route("{_802_1XSetupId?}")]
        [ResponseType(typeof(void))]
        [BuiltInRoleAuthorizationFilter(RoleEnum.TenantAdministrator)]
        [ScopeAuthorizationFilter(CC_ScopeEnum.TenantManager)]
        public IHttpActionResult DeleteSetup(int _802_1XSetupId)
        {
            // Validate model integrity
            if (_802_1XSetupId <= 0) return BadRequest(ExtendedError.Create(ErrorCode._802_1X_SETUP_ID_INVALID_400).ToString());

            // Resolved outside the try block so that the catch block can log under the caller's
            // user id.
            var callerInfo = _callerInfoHelper.GetCallerUserInfo(RequestContext.Principal.Identity);

            // The steps run in this order: confirm existence, check Wi-Fi links, check AMT profile
            // links, remove, then audit. Each check can end the request before removal.
            try
            {
                // Get existing setup and return error if not found
                var getSetupById = _802_1Repository.Get802_1SetupById(_802_1XSetupId, callerInfo.tenantId.Value);
                // A failed lookup throws and ends as a 500; it is not reported as a 404.
                if (!getSetupById.Success)
                {
                    throw new Exception(getSetupById.Message);
                }
                // A missing setup for the caller's tenant returns 404 before any link checks run.
                if (getSetupById.Result == null)
                {
                    return NotFound();
                }
                // Loaded before removal so that its id and name are still available for the audit
                // entry once the row is gone.
                var _802_1XSetup = (_802_1Setup)getSetupById.Result;

                // Check if 802.1X setup is linked to any Wifi setup and return error if so
                var wifiSetups = _wifiRepositoryRepository.CheckIf802_1XSetupIsLinkedToWifiSetup(_802_1XSetupId, callerInfo.tenantId.Value);
                // Result is unboxed to bool below, so a successful call has to return a boolean
                // there.
                if (!wifiSetups.Success)
                {
                    throw new Exception(wifiSetups.Message);
                }
                // The Wi-Fi check comes first, so a setup linked to both a Wi-Fi setup and an AMT
                // profile reports the Wi-Fi conflict.
                if ((bool)wifiSetups.Result)
                {
                    // Returns 409 and leaves the setup in place.
                    return ResponseMessage(Request.CreateErrorResponse(HttpStatusCode.Conflict, ExtendedError.Create(ErrorCode._802_1X_SETUP_STILL_LINKED_TO_WIFISETUP_CONFLICT_409).ToString()));
                }

                // Check if 802.1X setup is linked to any AMT profile and return error if so
                var amtProfiles = _amtProfileRepository.CheckIf802_1XSetupIsLinkedToAMTProfile(_802_1XSetupId, callerInfo.tenantId.Value);
                // Same pattern as the Wi-Fi check: a failed query throws, and a true Result blocks
                // deletion.
                if (!amtProfiles.Success)
                {
                    throw new Exception(amtProfiles.Message);
                }
                // A setup still used by an AMT profile cannot be deleted and returns 409.
                if ((bool)amtProfiles.Result)
                {
                    return ResponseMessage(Request.CreateErrorResponse(HttpStatusCode.Conflict, ExtendedError.Create(ErrorCode._802_1X_SETUP_STILL_LINKED_TO_AMTPROFILE_CONFLICT_409).ToString()));
                }

                // Remove from database
                var res = _802_1Repository.RemoveById(_802_1XSetupId);
                // RemoveById receives only the id. It is the earlier lookup, which includes the
                // tenant id, that ties this id to the caller's tenant.
                if (!res.Success)
                {
                    throw new Exception(res.Message);
                }

                // Audit details come from the request; the setup's name comes from the copy loaded
                // before removal.
                HttpCallerInfo httpCallerInfo = _emaAuditLogger.GetHttpCallerInfo(Request);
                // Records a delete action; it is written only after the removal succeeded.
                _emaAuditLogger.LogAudit(new EmaAuditLogEntry
                {
                    Source = MeshDatabase.LogEventSource.WebApi,
                    Action = MeshDatabase.LogEventAction.Delete802_1xSetup,
                    TenantId = callerInfo.tenantId,
                    Uri = httpCallerInfo.Uri,
                    ResourceId = _802_1XSetup.SetupId.ToString(),
                    ResourceType = MeshDatabase.LogResourceType._802_1XSETUP,
                    ResourceName = _802_1XSetup.SetupName,
                    CallerId = callerInfo.userId,
                    CallerName = callerInfo.userName,
                    CallerIpAddress = httpCallerInfo.CallerIPAddress,
                    CallerUserAgent = httpCallerInfo.CallerUserAgent,
                    Event = $"Deleted 802.1X Setup '{_802_1XSetup.SetupName}'",
                    ExecutionStartTimeUtc = execStartTime,
                    ExecutionEndTimeUtc = DateTime.UtcNow
                });

                // A successful delete returns 204 with no body.
                return StatusCode(HttpStatusCode.NoContent);
            }
            catch (Exception ex)
            {
                // Unexpected failures are logged with the exception and answered with a bare 500.
                WebApiLogger.GetNLogger(callerInfo.userId).Error(ex, "Unexpected failure deleting an 802.1X setup in repository.");
                // Return default error if unable to process request
                return InternalServerError();
            }
        }

        /// <summary> Get the Certificate Authorities in the domain. </summary>
        ///
        /// <returns> The API success or error status in an HttpActionResult format. </returns>
        [HttpGet]
        [Route("CertificateAuthorities")]
        [ResponseType(typeof(List<CertificateAuthoritySummary>))]
        [BuiltInRoleAuthorizationFilter(RoleEnum.TenantAdministrator)]
        [ScopeAuthorizationFilter(CC_ScopeEnum.TenantManager)]
        public IHttpActionResult GetCAInDomain()
        {
            // Created before the try block and returned after it, so an empty domain result gives
            // an empty list with 200.
            var certificateAuthorities = new List<CertificateAuthoritySummary>();

            // Only used for logging; the authority lookup below takes no tenant or caller
            // argument.
            var callerInfo = _callerInfoHelper.GetCallerUserInfo(RequestContext.Principal.Identity);
            try
            {
                // Get all certificate authorities in the domain
                var caList = _certificateAuthorityRepository.GetCertificateAuthoritiesInDomain();

                // Each authority becomes one summary; no filtering or sorting is applied.
                foreach (CertificateAuthority ca in caList)
                {
                    // The full name joins the DNS name and the CA name with a backslash. For
                    // example, DNSName "host" and CAName "IssuingCA" give "host\IssuingCA".
                    certificateAuthorities.Add(new CertificateAuthoritySummary
                    {
                        CAFullName = $"{ca.DNSName}\\{ca.CAName}",
                        CertificateTemplates = ca.Templates,
                        IsRoot = ca.IsRoot
                    });
                }
            }
            catch (Exception ex)
            {
                // Any failure, including one thrown while enumerating caList, ends here as a 500.
                WebApiLogger.GetNLogger(callerInfo.userId).Error(ex, $"Unexpected failure getting the Certificate Authorities in the domain.");
                // Return default error if unable to process request
                return InternalServerError();
            }

            // Returns 200 with one summary per authority.
            return Ok(certificateAuthorities);
        }

        /// <summary>
        ///     Map validation status to HTTP error.
        /// </summary>
        ///
        /// <param name="validationStatus">   The validation status.</param>
        ///
        /// <returns> The IHttpActionResult. </returns>
        private IHttpActionResult MapValidationStatusToHttpError(_802_1Setup.ValidationStatus validationStatus)
        {
            // Each known failure status becomes a 400 carrying its own extended error code.
            // Callers only pass statuses other than OK.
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
                // Any status not listed, including any status added to the enum later, becomes a
                // plain 400 with no error body.
                default:
                    return BadRequest();
            }
        }

        /// <summary>
        ///     Map _802_1XSetupV13Model model to _802_1Setup
        /// </summary>
        ///
        /// <param name="sent802_1XSetup"> The sent 802.1X setup.</param>
        /// <param name="userInfo">        Information describing the user. </param>
        /// <param name="updateSetupId">   (Optional) Identifier for the update setup. </param>
        ///
        /// <returns> The mapped 802 1X setup. </returns>
        private _802_1Setup GetMapped802_1Setup(_802_1XSetupV13Model sent802_1XSetup, CallerUserInfo userInfo, bool updateSetupId = false)
        {
            // Stays 0 unless the caller asks to keep the body's id, so AddSetup ignores any
            // SetupId a client posts.
            int id = 0;
            if (updateSetupId) id = sent802_1XSetup.SetupId;

            // TenantId comes from the caller, never from the posted body. The server certificate
            // name is trimmed, and the protocol is converted between the two enum types by its
            // numeric value. The nested option objects start out empty, so a section missing from
            // the request is stored empty rather than null.
            _802_1Setup _802_1XSetup = new _802_1Setup(_certificateManager)
            {
                TenantId = userInfo.tenantId.Value,
                SetupId = id,
                SetupName = sent802_1XSetup.SetupName,
                Data = new IEEE8021xSettings
                {
                    ServerCertificateNameComparisonOption = sent802_1XSetup.Data.ServerCertificateNameComparisonOption,
                    ServerCertificateName = sent802_1XSetup.Data.ServerCertificateName?.Trim(),
                    AuthenticationProtocol = (IEEE8021xSettings._8021_Protocol)sent802_1XSetup.Data.AuthenticationProtocol,
                    PXETimeoutInSeconds = sent802_1XSetup.Data.PXETimeoutInSeconds,
                    AvailableInS0 = sent802_1XSetup.Data.AvailableInS0,
                    ADIntegrationSettings = new IEEE8021xSettings.ADIntegrationOptions(),
                    ClientAuthenticationSettings = new IEEE8021xSettings.ClientAuthenticationOptions(),
                    RootCertificateSettings = new IEEE8021xSettings.RootCertificateOptions()
                }
            };

            // Organization unit and security groups are taken only when the request includes AD
            // settings.
            if (sent802_1XSetup.Data.ADIntegrationSettings != null)
            {
                _802_1XSetup.Data.ADIntegrationSettings.OrganizationUnit = sent802_1XSetup.Data.ADIntegrationSettings.OrganizationUnit;
                _802_1XSetup.Data.ADIntegrationSettings.SecurityGroups = sent802_1XSetup.Data.ADIntegrationSettings.SecurityGroups;
            }

            // Client authentication fields are filled only when the request includes that section;
            // certificate details additionally need the inner certificate section.
            if (sent802_1XSetup.Data.ClientAuthenticationSettings != null)
            {
                if (sent802_1XSetup.Data.ClientAuthenticationSettings.ClientCertificateSettings != null)
                {
                    _802_1XSetup.Data.ClientAuthenticationSettings.ClientCertificateSettings.Source =
                        sent802_1XSetup.Data.ClientAuthenticationSettings.ClientCertificateSettings.Source;
                    // Thumbprints are upper-cased; a null thumbprint stays null because of the
                    // null-conditional operator.
                    _802_1XSetup.Data.ClientAuthenticationSettings.ClientCertificateSettings.Thumbprint =
                        sent802_1XSetup.Data.ClientAuthenticationSettings.ClientCertificateSettings.Thumbprint?.ToUpper();
                    _802_1XSetup.Data.ClientAuthenticationSettings.ClientCertificateSettings.CAName =
                        sent802_1XSetup.Data.ClientAuthenticationSettings.ClientCertificateSettings.CAName;
                    _802_1XSetup.Data.ClientAuthenticationSettings.ClientCertificateSettings.Template =
                        sent802_1XSetup.Data.ClientAuthenticationSettings.ClientCertificateSettings.Template;
                }

                _802_1XSetup.Data.ClientAuthenticationSettings.CommonNamesOption = sent802_1XSetup.Data.ClientAuthenticationSettings.CommonNamesOption;
                _802_1XSetup.Data.ClientAuthenticationSettings.CommonNames = sent802_1XSetup.Data.ClientAuthenticationSettings.CommonNames;
                // When the common-names option is Default, the designated subject is forced to DNS
                // FQDN and the posted value is ignored. For example, a posted Default together
                // with any other designated subject is stored as DNS FQDN; any other option keeps
                // the posted subject.
                _802_1XSetup.Data.ClientAuthenticationSettings.DesignatedSubjectCN = _802_1XSetup.Data.ClientAuthenticationSettings.CommonNamesOption.Equals(CommonNamesOption.Default) ?
                    DesignatedSubjectCN.DNSFQDN : sent802_1XSetup.Data.ClientAuthenticationSettings.DesignatedSubjectCN;
            }

            // This runs after the client section was filled, so for PEAP-MSCHAPv2 any posted
            // client certificate or common-name settings are thrown away and the stored section is
            // null.
            if (sent802_1XSetup.Data.AuthenticationProtocol == IEEE8021x_Settings._8021x_Protocol.EAP_PEAP_MSCHAP_V2)
            {
                _802_1XSetup.Data.ClientAuthenticationSettings = null;
            }

            // Root certificate settings are copied when present, with the thumbprint upper-cased
            // in the same way as the client thumbprint.
            if (sent802_1XSetup.Data.RootCertificateSettings != null)
            {
                _802_1XSetup.Data.RootCertificateSettings.Source = sent802_1XSetup.Data.RootCertificateSettings.Source;
                _802_1XSetup.Data.RootCertificateSettings.Thumbprint = sent802_1XSetup.Data.RootCertificateSettings.Thumbprint?.ToUpper();
                _802_1XSetup.Data.RootCertificateSettings.CAName = sent802_1XSetup.Data.RootCertificateSettings.CAName;
            }

            // The posted value is used only when it is not Disabled. For example, posting an
            // enabled state stores its int value, while posting Disabled keeps whatever Enabled
            // held after the settings object was constructed.
            _802_1XSetup.Data.Enabled = (ProfileEnabledState)sent802_1XSetup.Data.Enabled != ProfileEnabledState.Disabled
                ? (int)sent802_1XSetup.Data.Enabled
                : _802_1XSetup.Data.Enabled;

            // The returned object has not been validated yet; callers run Validate on it before
            // persisting.
            return _802_1XSetup;
        }

        /// <summary>
        ///     Map _802_1XSetupsV13Model model from _802_1Setup
        /// </summary>
        ///
        /// <param name="return802_1XSetup"> The 802 1x setup to return.</param>
        /// <param name="decryptPasswords">     Indication to decrypt/mask passwords. </param>
        ///
        /// <returns> The mapped 802 1X setup. </returns>
        private _802_1XSetupV13Model GetMapped802_1XSetupDTO(_802_1Setup return802_1XSetup, bool decryptPasswords = true)
        {
            // Reverse mapping: Enabled is cast from int back to the enum and the protocol back to
            // the DTO's enum type. The nested sections again start empty, so a null stored section
            // shows up as an empty object in the response.
            _802_1XSetupV13Model _802_1XSetup = new _802_1XSetupV13Model
            {
                TenantId = return802_1XSetup.TenantId,
                SetupId = return802_1XSetup.SetupId,
                SetupName = return802_1XSetup.SetupName,
                Data = new IEEE8021x_Settings
                {
                    Enabled = (ProfileEnabledState)return802_1XSetup.Data.Enabled,
                    ServerCertificateNameComparisonOption = return802_1XSetup.Data.ServerCertificateNameComparisonOption,
                    ServerCertificateName = return802_1XSetup.Data.ServerCertificateName,
                    AuthenticationProtocol = (IEEE8021x_Settings._8021x_Protocol)return802_1XSetup.Data.AuthenticationProtocol,
                    PXETimeoutInSeconds = return802_1XSetup.Data.PXETimeoutInSeconds,
                    AvailableInS0 = return802_1XSetup.Data.AvailableInS0,
                    ADIntegrationSettings = new ADIntegrationOptions(),
                    ClientAuthenticationSettings = new ClientAuthenticationOptions(),
                    RootCertificateSettings = new RootCertificateOptions()
                }
            };

            // AD settings are copied only when the stored setup has them.
            if (return802_1XSetup.Data.ADIntegrationSettings != null)
            {
                _802_1XSetup.Data.ADIntegrationSettings.OrganizationUnit = return802_1XSetup.Data.ADIntegrationSettings.OrganizationUnit;
                _802_1XSetup.Data.ADIntegrationSettings.SecurityGroups = return802_1XSetup.Data.ADIntegrationSettings.SecurityGroups;
            }

            // A stored PEAP setup has a null client section, so the response keeps the empty
            // client section created above.
            if (return802_1XSetup.Data.ClientAuthenticationSettings != null)
            {
                // Certificate details are copied only when the stored client section has them.
                if (return802_1XSetup.Data.ClientAuthenticationSettings.ClientCertificateSettings != null)
                {
                    _802_1XSetup.Data.ClientAuthenticationSettings.ClientCertificateSettings.Source =
                        return802_1XSetup.Data.ClientAuthenticationSettings.ClientCertificateSettings.Source;
                    // Thumbprints are upper-cased again, so the response is upper case even for
                    // rows stored before this normalisation.
                    _802_1XSetup.Data.ClientAuthenticationSettings.ClientCertificateSettings.Thumbprint =
                        return802_1XSetup.Data.ClientAuthenticationSettings.ClientCertificateSettings.Thumbprint?.ToUpper();
                    _802_1XSetup.Data.ClientAuthenticationSettings.ClientCertificateSettings.CAName =
                        return802_1XSetup.Data.ClientAuthenticationSettings.ClientCertificateSettings.CAName;
                    _802_1XSetup.Data.ClientAuthenticationSettings.ClientCertificateSettings.Template =
                        return802_1XSetup.Data.ClientAuthenticationSettings.ClientCertificateSettings.Template;
                }

                _802_1XSetup.Data.ClientAuthenticationSettings.CommonNamesOption = return802_1XSetup.Data.ClientAuthenticationSettings.CommonNamesOption;
                _802_1XSetup.Data.ClientAuthenticationSettings.CommonNames = return802_1XSetup.Data.ClientAuthenticationSettings.CommonNames;
                // The designated subject is returned as stored; the Default-option override exists
                // only in the inbound mapping.
                _802_1XSetup.Data.ClientAuthenticationSettings.DesignatedSubjectCN = return802_1XSetup.Data.ClientAuthenticationSettings.DesignatedSubjectCN;
            }

            // Root certificate details are copied only when the stored setup has them.
            if (return802_1XSetup.Data.RootCertificateSettings != null)
            {
                _802_1XSetup.Data.RootCertificateSettings.Source = return802_1XSetup.Data.RootCertificateSettings.Source;
                _802_1XSetup.Data.RootCertificateSettings.Thumbprint = return802_1XSetup.Data.RootCertificateSettings.Thumbprint?.ToUpper();
                _802_1XSetup.Data.RootCertificateSettings.CAName = return802_1XSetup.Data.RootCertificateSettings.CAName;
            }

            // The result is a new object; the domain setup passed in is not changed.
            return _802_1XSetup;
        }
    }
}
