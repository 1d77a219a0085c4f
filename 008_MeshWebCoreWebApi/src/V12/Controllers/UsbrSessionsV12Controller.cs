/*
 * Serves the obsolete v12 REST routes for USBR sessions: start one on an endpoint, stop one, read
 * one by id, and list those the caller may see. Starting runs a fixed chain of checks (request,
 * endpoint, rights, images, routability, AMT profile, firmware, existing session, tenant slots),
 * sends a start signal, then polls the session repository until the new row leaves Initialized or
 * about five seconds pass. Stopping sends a stop signal only for active sessions and polls until a
 * disconnected state appears or time runs out. Every route shapes its output through
 * PrepareAndGetUsbrSessionMetadataAsync, which gathers names and then calls
 * CreateUsbrSessionMetadata; start and stop also write an audit entry stamped with the
 * controller's construction time.
 */
using MeshServersCommon;
using MeshServersCommon.code;
using MeshServersCommon.code.BlastMessage;
using static MeshServersCommon.code.Globals;
using MeshServersCommon.code.DB.Managers;
using MeshServersCommon.code.DB.Models;
using MeshServersCommon.code.DB.Repositories;
using MeshServersCommon.code.Logging;
using MeshServersCommon.Manageability.AMT.Profiles;
using static MeshServersCommon.MeshDatabase;
using MeshServersCommon.UserRoleSystem.Repositories;
using MeshWebCore.WebApi.Filters;
using MeshWebCore.WebApi.Helpers;
using MeshWebCore.WebApi.Loggers;
using MeshWebCore.WebApi.V12.Models;
using MeshWebCore.WebApi.V12.Models.Repositories;
using MeshWebCore.WebApi.V12.PermissionsValidators;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Security;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Http;
using System.Web.Http.Description;
using Http = System.Net.Http;
using UsbrImageMetadata = MeshWebCore.WebApi.Models.UsbrImageMetadata;
using UsbrSessionMetadata = MeshWebCore.WebApi.Models.UsbrSessionMetadata;
using UsbrStartSessionData = MeshWebCore.WebApi.Models.UsbrStartSessionData;
using IEndpointRepository = MeshWebCore.WebApi.V12.Models.Repositories.IEndpointRepository;

namespace MeshWebCore.WebApi.V12.Controllers
{
    /// <summary>
    /// The USBR Session V12 Controller
    /// </summary>
    [RouteMultiPrefix("api/v12/usbr/sessions")]
    public class UsbrSessionsV12Controller : ApiController
    {
        private readonly ICallerInfoHelper _callerInfoHelper;
        private readonly IEmaAuditLogger _emaAuditLogger;
        /// <summary>
        /// Set once in the constructor and used as ExecutionStartTimeUtc in both audit entries, so
        /// the logged duration runs from controller creation to the end of the request.
        /// </summary>
        private readonly DateTime _execStartTime;
        private readonly IEndpointOperationsPermissionsValidator _permissionsValidator;
        private readonly IEndpointRepository _endpointRepository;
        private readonly IAmtSetupRepository _amtSetupRepository;
        private readonly IAMTProfileRepository _amtProfileRepository;
        private readonly IEmaUtils _emaUtils;
        private readonly IUsbrManagementRepository _usbrManagementRepository;
        private readonly IUsbrSessionRepository _usbrSessionRepository;
        private readonly IServerSettingManager _manageabilityServerSettings;
        private readonly IUsbrSessionWebApiRepository _usbrSessionWebApiRepository;
        private readonly IUserRepository _userRepository;
        private readonly IFileUploadsRepository _fileUploadsRepository;
        /// <summary>
        /// One shared rights object passed to every permission check here; it asks only for USBR
        /// access, with policyEnabled set to false.
        /// </summary>
        private readonly AccessRights _accessRightsWithUsbrAccess = new AccessRights(policyEnabled: false) { HasUsbrAccess = true };

        /// <summary>
        /// Section and key names used together by IsUsbrSlotAvailable to read the per-tenant slot
        /// limit from server settings.
        /// </summary>
        private const string ManageabilityServer = "ManageabilityServer";
        private const string MaxUsbrSlotCountPerTenant = "MaxUsbrSlotCountPerTenant";
        /// <summary>
        /// Upper bound in seconds for both polling loops; with the 500 ms interval below this gives
        /// roughly ten reads.
        /// </summary>
        private const short MaxPollUsbrSessionStatusSeconds = 5;
        /// <summary>
        /// An image id equal to this value means the session has no image of that kind, so lookups
        /// for it are skipped.
        /// </summary>
        private const short ZeroBytesImageId = 0;
        private const short PollSessionStatusIntervalInMilliseconds = 500;

        public UsbrSessionsV12Controller(ICallerInfoHelper callerInfoHelper,
                                         IEmaAuditLogger emaAuditLogger,
                                         IEndpointOperationsPermissionsValidator endpointOperationRequestsPermissionsValidator,
                                         IEndpointRepository endpointRepository,
                                         IAmtSetupRepository amtSetupRepository,
                                         IAMTProfileRepository amtProfileRepository,
                                         IEmaUtils emaUtils,
                                         IUsbrManagementRepository usbrManagementRepository,
                                         IUsbrSessionRepository usbrSessionRepository,
                                         IServerSettingManager manageabilityServerSettings,
                                         IUsbrSessionWebApiRepository usbrSessionWebApiRepository,
                                         IUserRepository userRepository,
                                         IFileUploadsRepository fileUploadsRepository)
        {
            _callerInfoHelper = callerInfoHelper;
            _emaAuditLogger = emaAuditLogger;
            _permissionsValidator = endpointOperationRequestsPermissionsValidator;
            _endpointRepository = endpointRepository;
            _amtSetupRepository = amtSetupRepository;
            _amtProfileRepository = amtProfileRepository;
            _emaUtils = emaUtils;
            // Timestamp taken here, not per action, so it reflects when this controller instance
            // was built.
            _execStartTime = DateTime.UtcNow;
            _usbrManagementRepository = usbrManagementRepository;
            _usbrSessionRepository = usbrSessionRepository;
            _manageabilityServerSettings = manageabilityServerSettings;
            _usbrSessionWebApiRepository = usbrSessionWebApiRepository;
            _userRepository = userRepository;
            _fileUploadsRepository = fileUploadsRepository;
        }

        /// <summary>
        /// Starts a Usbr Session on an endpoint
        /// </summary>
        /// <returns>UsbrSessionMetadata</returns>
        [Route("")]
        [HttpPost]
        [ResponseType(typeof(UsbrSessionMetadata))]
        [BuiltInRoleAuthorizationFilter(RolesRepository.RoleEnum.TenantAdministrator, RolesRepository.RoleEnum.EndpointGroupsCreator, RolesRepository.RoleEnum.EndpointGroupsUser)]
        [ScopeAuthorizationFilter(CC_ScopeEnum.EndpointManager)]
        [Obsolete]
        public async Task<IHttpActionResult> StartUsbrSession(UsbrStartSessionData usbrStartSessionRequestModel)
        {
            // Read before the try block so the catch handler can still log with the caller's user
            // id.
            CallerUserInfo callerInfo = _callerInfoHelper.GetCallerUserInfo(RequestContext.Principal.Identity);

            try
            {
                if (usbrStartSessionRequestModel == null)
                {
                    // A missing body returns 400 before model-state validation runs.
                    return BadRequest(ExtendedError.Create(ErrorCode.MODEL_CANNOT_BE_NULL_400).ToString());
                }

                if (!ModelState.IsValid)
                {
                    return BadRequest(ModelState);
                }

                // Format is checked first so HexToByteArray below only ever sees a valid endpoint
                // id string.
                if (!_emaUtils.IsValidEndpointId(usbrStartSessionRequestModel.EndpointId))
                {
                    WebApiLogger.GetNLogger(callerInfo.userId).Debug(usbrStartSessionRequestModel.EndpointId + " is not a valid Endpoint ID.");
                    return BadRequest(ExtendedError.Create(ErrorCode.ENDPOINTID_PARAMETER_INVALID_400).ToString());
                }

                byte[] endpointIdBytes = _emaUtils.HexToByteArray(usbrStartSessionRequestModel.EndpointId);
                // A well-formed id that is not stored gives the same 400 error code as a malformed
                // one.
                if (!await _endpointRepository.Exists(endpointIdBytes))
                {
                    WebApiLogger.GetNLogger(callerInfo.userId).Debug(usbrStartSessionRequestModel.EndpointId + " doesnot exist.");
                    return BadRequest(ExtendedError.Create(ErrorCode.ENDPOINTID_PARAMETER_INVALID_400).ToString());
                }

                // Rights are checked only after the endpoint is known to exist, so an unknown
                // endpoint answers 400 rather than 403.
                if (!_permissionsValidator.DoesUserHaveRightsOnEndpoint(callerInfo, endpointIdBytes, _accessRightsWithUsbrAccess))
                {
                    WebApiLogger.GetNLogger(callerInfo.userId).Debug($"{callerInfo.userId} doesn't have execute permissions on {usbrStartSessionRequestModel.EndpointId}");
                    return ResponseMessage(Request.CreateErrorResponse(HttpStatusCode.Forbidden, ExtendedError.Create(ErrorCode.USBR_START_SESSION_NOT_ALLOWED_403).ToString()));
                }

                // Reading Value throws if the caller has no tenant; the catch turns that into a
                // 500.
                Guid tenantId = callerInfo.tenantId.Value;

                // At least one image must be named; both ids at zero is rejected, while either one
                // alone is accepted.
                if (usbrStartSessionRequestModel.UsbrImageImgId == ZeroBytesImageId
                        && usbrStartSessionRequestModel.UsbrImageIsoId == ZeroBytesImageId)
                {
                    return BadRequest(ExtendedError.Create(ErrorCode.INVALID_USBRIMAGEIDIMG_AND_USBRIMAGEIDISO_400).ToString());
                }

                // A named ISO image must exist both as tenant metadata (400 if not) and as a file
                // on disk under the tenant (404 if not).
                if (usbrStartSessionRequestModel.UsbrImageIsoId != ZeroBytesImageId)
                {
                    UsbrImageMetadata isoMetadata = await _usbrManagementRepository.GetImageMetadataByIdAsync(tenantId, usbrStartSessionRequestModel.UsbrImageIsoId);
                    if (isoMetadata == null)
                    {
                        return BadRequest(ExtendedError.Create(ErrorCode.USBR_ISO_IMAGE_ID_DOESNT_EXIST_400).ToString());
                    }

                    if (!await _fileUploadsRepository.CheckIfUsbrImageExistsOnDiskAsync(callerInfo.tenantId.ToString(), isoMetadata.FileName))
                    {
                        return ResponseMessage(Request.CreateErrorResponse(HttpStatusCode.NotFound, ExtendedError.Create(ErrorCode.FILE_NOT_ON_DISK_404).ToString()));
                    }
                }

                // Same two-step metadata and disk check for the IMG image, run after the ISO
                // check, so an ISO failure is reported first.
                if (usbrStartSessionRequestModel.UsbrImageImgId != ZeroBytesImageId)
                {
                    UsbrImageMetadata imgMetadata = await _usbrManagementRepository.GetImageMetadataByIdAsync(tenantId, usbrStartSessionRequestModel.UsbrImageImgId);
                    if (imgMetadata == null)
                    {
                        return BadRequest(ExtendedError.Create(ErrorCode.USBR_IMG_IMAGE_ID_DOESNT_EXIST_400).ToString());
                    }

                    if (!await _fileUploadsRepository.CheckIfUsbrImageExistsOnDiskAsync(callerInfo.tenantId.ToString(), imgMetadata.FileName))
                    {
                        return ResponseMessage(Request.CreateErrorResponse(HttpStatusCode.NotFound, ExtendedError.Create(ErrorCode.FILE_NOT_ON_DISK_404).ToString()));
                    }
                }

                var endpoint = await _endpointRepository.GetEndpointByIdAsync(endpointIdBytes);

                // The endpoint is reachable if it has a CIRA connection or at least one neighbor;
                // only when both are missing is it rejected as not routable.
                if (!endpoint.IsCiraConnected && endpoint.NeighborsCount <= 0)
                {
                    return BadRequest(ExtendedError.Create(ErrorCode.ENDPOINT_NOT_ROUTABLE_400).ToString());
                }

                // A null profile means no manual AMT setup or no profile linked to it; in that
                // case the IDER check is skipped and the start is allowed to continue.
                AMTProfile amtProfile = GetAmtProfileFromAmtSetup(tenantId, endpointIdBytes);
                if (amtProfile != null && !amtProfile.ManagementInterfacesSettings.IDEREnabled)
                {
                    return ResponseMessage(Request.CreateErrorResponse(HttpStatusCode.Conflict, ExtendedError.Create(ErrorCode.USBR_DISABLED_409).ToString()));
                }

                // Only endpoints with CIRA enabled get the firmware version check; others pass
                // whatever their ME version.
                if (endpoint.MEInfo.CiraEnabled && !_endpointRepository.IsValidFirmwareForUsbrWithCira(endpoint.MEInfo.MEVersion))
                {
                    return ResponseMessage(Request.CreateErrorResponse(
                        HttpStatusCode.Conflict,
                        ExtendedError.Create(ErrorCode.FW_VERSION_NOT_SUPPORTED_WITH_CIRA_AND_USBR_409).ToString()));
                }

                // One active session per endpoint: any Connected or Initialized session on it
                // blocks a new start with 409.
                if (await EndpointHasActiveUsbrSession(endpointIdBytes))
                {
                    return ResponseMessage(Request.CreateErrorResponse(HttpStatusCode.Conflict, ExtendedError.Create(ErrorCode.ENDPOINT_HAS_ACTIVE_USBR_SESSION_409).ToString()));
                }

                // Tenant-wide limit checked last, after all per-endpoint checks have passed.
                if (!await IsUsbrSlotAvailable(tenantId))
                {
                    return ResponseMessage(Request.CreateErrorResponse(HttpStatusCode.Conflict, ExtendedError.Create(ErrorCode.USBR_SLOT_NOT_AVAILABLE_409).ToString()));
                }

                // The session id is created here and carried in the signal, so the polling below
                // can look up the exact row the signal produces.
                Guid usbrSessionId = Guid.NewGuid();
                UsbrStartData usbrStartData = new UsbrStartData()
                {
                    UsbrSessionId = usbrSessionId,
                    EndpointId = endpointIdBytes,
                    StartMode = (short)usbrStartSessionRequestModel.StartMode,
                    UsbrImageImgId = usbrStartSessionRequestModel.UsbrImageImgId,
                    UsbrImageIsoId = usbrStartSessionRequestModel.UsbrImageIsoId,
                    UserId = callerInfo.userId
                };

                // The signal is sent without awaiting a result; the outcome is learned only by
                // reading the session row below.
                _usbrSessionWebApiRepository.SendUsbrStartSessionSignal(usbrStartData);

                // polling is required to retrieve updated USBR session status
                DateTime startTime = DateTime.UtcNow;
                // Stays null if no row appears during polling, which the check after the loop
                // turns into a 500.
                UsbrSession usbrSession; 
                // Do-while, so at least one read happens after the first 500 ms wait even if the
                // time bound were already spent.
                do
                {
                    // Blocks the request thread for the interval between reads; the loop condition
                    // is checked after each read.
                    Thread.Sleep(PollSessionStatusIntervalInMilliseconds);
                    usbrSession = await _usbrSessionRepository.GetUsbrSessionById(usbrSessionId);

                    // if session status is not new anymore, break from loop and use session entry
                    if (usbrSession != null && usbrSession.SessionState != UsbrSessionState.Initialized)
                    {
                        // Any state other than Initialized ends the wait early, whether the start
                        // succeeded or failed.
                        break;
                    }
                }
                while ((DateTime.UtcNow - startTime).TotalSeconds < MaxPollUsbrSessionStatusSeconds);

                // if after 5 secs, session status is still null, we communicate to the user that the session was not created
                if (usbrSession == null)
                {
                    WebApiLogger.GetNLogger(callerInfo.userId).Error($"Cannot get USBR session status entry for session id {usbrSessionId}.");
                    return InternalServerError();
                }

                // Metadata is built before the audit entry, so a failure here skips the audit and
                // ends in the catch's 500.
                UsbrSessionMetadata usbrSessionMetadata = await PrepareAndGetUsbrSessionMetadataAsync(usbrSession, tenantId).ConfigureAwait(false);

                HttpCallerInfo httpCallerInfo = _emaAuditLogger.GetHttpCallerInfo(Request);
                // The audit is written only on the success path, naming the endpoint as the
                // resource and the new session id in the resource name.
                await _emaAuditLogger.LogAuditAsync(new EmaAuditLogEntry()
                {
                    Source = LogEventSource.WebApi,
                    Action = LogEventAction.UsbrSessionStarted,
                    TenantId = callerInfo.tenantId,
                    Uri = httpCallerInfo.Uri,
                    ResourceId = usbrStartSessionRequestModel.EndpointId,
                    ResourceType = LogResourceType.ENDPOINT,
                    ResourceName = LogEventAction.UsbrSessionStarted + ":" + usbrSession.UsbrSessionId.ToString(),
                    CallerId = callerInfo.userId,
                    CallerName = callerInfo.userName,
                    CallerIpAddress = httpCallerInfo.CallerIPAddress,
                    CallerUserAgent = httpCallerInfo.CallerUserAgent,
                    Event = $"User '{callerInfo.userName}' started Usbr session",
                    ExecutionStartTimeUtc = _execStartTime,
                    ExecutionEndTimeUtc = DateTime.UtcNow,
                });

                return Ok(usbrSessionMetadata);
            }
            catch (Exception e)
            {
                WebApiLogger.GetNLogger(callerInfo.userId).Error(e, "Unexpected error occurred.");
                // Any exception in the steps above, including failed profile lookups from
                // GetAmtProfileFromAmtSetup, ends here as a bare 500.
                return InternalServerError();
            }
        }

        /// <summary>
        /// Stops a Usbr Session
        /// </summary>
        /// <returns>UsbrSessionMetadata</returns>
        [Route("{usbrSessionId?}/stop")]
        [HttpPost]
        [ResponseType(typeof(UsbrSessionMetadata))]
        [BuiltInRoleAuthorizationFilter(RolesRepository.RoleEnum.TenantAdministrator, RolesRepository.RoleEnum.EndpointGroupsCreator, RolesRepository.RoleEnum.EndpointGroupsUser)]
        [ScopeAuthorizationFilter(CC_ScopeEnum.EndpointManager)]
        [Obsolete]
        public async Task<IHttpActionResult> StopUsbrSession(string usbrSessionId = null)
        {
            // The route makes the id optional, so a missing id reaches this method and is answered
            // with 400 here.
            if (string.IsNullOrEmpty(usbrSessionId))
            {
                return BadRequest(ExtendedError.Create(ErrorCode.USBR_SESSION_PARAMETER_INVALID_400).ToString());
            }

            CallerUserInfo callerInfo = _callerInfoHelper.GetCallerUserInfo(RequestContext.Principal.Identity);

            // The id must parse as a GUID; other strings get the same 400 as an empty id.
            if (!Guid.TryParse(usbrSessionId, out var usbrSessionGuid))
            {
                return BadRequest(ExtendedError.Create(ErrorCode.USBR_SESSION_PARAMETER_INVALID_400).ToString());
            }

            try
            {
                UsbrSession usbrSession = await _usbrSessionRepository.GetUsbrSessionById(usbrSessionGuid);
                if (usbrSession == null)
                {
                    // An unknown session returns 404 before any rights check.
                    return NotFound();
                }

                // Rights are judged on the endpoint stored in the session, not on anything the
                // caller sends.
                if (!_permissionsValidator.DoesUserHaveRightsOnEndpoint(callerInfo, usbrSession.EndpointId, _accessRightsWithUsbrAccess))
                {
                    WebApiLogger.GetNLogger(callerInfo.userId).Debug($"{callerInfo.userId} doesn't have execute permissions on {_emaUtils.ByteArrayToHex(usbrSession.EndpointId)}");
                    return ResponseMessage(Request.CreateErrorResponse(HttpStatusCode.Forbidden, ExtendedError.Create(ErrorCode.USBR_STOP_SESSION_NOT_ALLOWED_403).ToString()));
                }

                // Only active sessions get a stop signal; a session already in another state skips
                // straight to returning its current metadata and is still audited as stopped.
                if (usbrSession.SessionState == UsbrSessionState.Connected ||
                    usbrSession.SessionState == UsbrSessionState.Initialized)
                {
                    // The stop data carries the user who started the session, not the caller who
                    // is stopping it.
                    UsbrStopData usbrStopSessionData = new UsbrStopData()
                    {
                        UsbrSessionId = usbrSession.UsbrSessionId,
                        UserId = usbrSession.UserId
                    };
                    _usbrSessionWebApiRepository.SendUsbrStopSessionSignal(usbrStopSessionData);

                    // polling is required to retrieve updated USBR session status
                    DateTime startTime = DateTime.UtcNow;
                    bool isExpectedUpdateReceived = false;
                    // Checks time before each sleep using <= on the bound, so it may make one more
                    // read than the start loop; if time runs out the last read state is returned
                    // with 200.
                    while (!isExpectedUpdateReceived && (DateTime.UtcNow - startTime).TotalSeconds <= MaxPollUsbrSessionStatusSeconds)
                    {
                        Thread.Sleep(PollSessionStatusIntervalInMilliseconds);
                        usbrSession = await _usbrSessionRepository.GetUsbrSessionById(usbrSessionGuid);
                        // Any of these four states counts as the session having ended; all other
                        // states keep the loop going.
                        switch (usbrSession.SessionState)
                        {
                            case UsbrSessionState.DisconnectedDueToIdleTimeout:
                            case UsbrSessionState.DisconnectedByUser:
                            case UsbrSessionState.DisconnectedDueToError:
                            case UsbrSessionState.ConnectionDroppedMaxSessions:
                                isExpectedUpdateReceived = true;
                                break;
                        }
                    }
                }

                // Tenant id is read after the stop signal, so a caller without a tenant still
                // triggers the stop before the catch's 500.
                Guid tenantId = callerInfo.tenantId.Value;

                UsbrSessionMetadata usbrSessionMetadata = await PrepareAndGetUsbrSessionMetadataAsync(usbrSession, tenantId).ConfigureAwait(false);

                HttpCallerInfo httpCallerInfo = _emaAuditLogger.GetHttpCallerInfo(Request);
                // Unlike the start audit, this entry also carries the raw endpoint bytes as
                // ArgumentId and takes the resource id from the stored session.
                await _emaAuditLogger.LogAuditAsync(new EmaAuditLogEntry()
                {
                    Source = LogEventSource.WebApi,
                    Action = LogEventAction.UsbrSessionStopped,
                    TenantId = callerInfo.tenantId,
                    Uri = httpCallerInfo.Uri,
                    ResourceId = _emaUtils.ByteArrayToHex(usbrSession.EndpointId),
                    ResourceType = LogResourceType.ENDPOINT,
                    ResourceName = LogEventAction.UsbrSessionStopped + ":" + usbrSession.UsbrSessionId.ToString(),
                    CallerId = callerInfo.userId,
                    CallerName = callerInfo.userName,
                    CallerIpAddress = httpCallerInfo.CallerIPAddress,
                    CallerUserAgent = httpCallerInfo.CallerUserAgent,
                    Event = $"User '{callerInfo.userName}' stopped Usbr session",
                    ExecutionStartTimeUtc = _execStartTime,
                    ExecutionEndTimeUtc = DateTime.UtcNow,
                    ArgumentId = usbrSession.EndpointId
                });

                return Ok(usbrSessionMetadata);
            }
            catch (Exception e)
            {
                WebApiLogger.GetNLogger(callerInfo.userId).Error(e, "Unexpected error occurred.");
                return InternalServerError();
            }
        }

        /// <summary>
        /// Returns a Usbr Session Metadata by Id for Tenant
        /// </summary>
        /// <returns>UsbrSessionMetadata</returns>
        [Route("{usbrSessionId?}")]
        [HttpGet]
        [ResponseType(typeof(UsbrSessionMetadata))]
        [BuiltInRoleAuthorizationFilter(RolesRepository.RoleEnum.TenantAdministrator, RolesRepository.RoleEnum.EndpointGroupsCreator, RolesRepository.RoleEnum.EndpointGroupsUser)]
        [ScopeAuthorizationFilter(CC_ScopeEnum.TenantManager, CC_ScopeEnum.EndpointManager)]
        [Obsolete]
        public async Task<IHttpActionResult> GetUsbrSessionById(string usbrSessionId = null)
        {
            if (string.IsNullOrEmpty(usbrSessionId))
            {
                return BadRequest(ExtendedError.Create(ErrorCode.USBR_SESSION_PARAMETER_INVALID_400).ToString());
            }

            CallerUserInfo callerInfo = _callerInfoHelper.GetCallerUserInfo(RequestContext.Principal.Identity);
            try
            {
                // Parsing happens inside the try, unlike the stop route, but the result for a bad
                // id is the same 400.
                if (!Guid.TryParse(usbrSessionId, out var usbrSessionGuid))
                {
                    return BadRequest(ExtendedError.Create(ErrorCode.USBR_SESSION_PARAMETER_INVALID_400).ToString());
                }

                UsbrSession usbrSession = await _usbrSessionRepository.GetUsbrSessionById(usbrSessionGuid);
                if (usbrSession == null)
                {
                    return NotFound();
                }

                if (!_permissionsValidator.DoesUserHaveRightsOnEndpoint(callerInfo, usbrSession.EndpointId, _accessRightsWithUsbrAccess))
                {
                    // Returns a bare 403 with no error body, unlike the stop route which sends a
                    // coded error.
                    return StatusCode(HttpStatusCode.Forbidden);
                }

                Guid tenantId = callerInfo.tenantId.Value;

                UsbrSessionMetadata usbrSessionMetadata = await PrepareAndGetUsbrSessionMetadataAsync(usbrSession, tenantId).ConfigureAwait(false);

                return Ok(usbrSessionMetadata);
            }
            catch (Exception e)
            {
                WebApiLogger.GetNLogger(callerInfo.userId).Error(e, "Unexpected error occured.");
                return InternalServerError();
            }
        }

        /// <summary>
        /// Returns available Usbr Session for Tenant
        /// </summary>
        /// <returns>List<UsbrSessionMetadata></returns>
        [Route("")]
        [HttpGet]
        [ResponseType(typeof(List<UsbrSessionMetadata>))]
        [BuiltInRoleAuthorizationFilter(RolesRepository.RoleEnum.TenantAdministrator, RolesRepository.RoleEnum.EndpointGroupsCreator, RolesRepository.RoleEnum.EndpointGroupsUser)]
        [ScopeAuthorizationFilter(CC_ScopeEnum.TenantManager, CC_ScopeEnum.EndpointManager)]
        [Obsolete]
        public async Task<IHttpActionResult> GetUsbrSessionData(UsbrSessionState? status = null)
        {
            CallerUserInfo callerInfo = _callerInfoHelper.GetCallerUserInfo(RequestContext.Principal.Identity);
            try
            {
                List<UsbrSession> usbrSessions;

                // No status filter reads sessions through GetUsbrSession; a given status reads
                // only sessions in that state.
                if (!status.HasValue)
                {
                    usbrSessions = await _usbrSessionRepository.GetUsbrSession();
                }
                else
                {
                    usbrSessions = await _usbrSessionRepository.GetUsbrSessionByState(status.Value);
                }

                // Each session is kept only if the caller has USBR rights on its endpoint;
                // sessions on endpoints the caller cannot reach are silently dropped rather than
                // failing the request.
                var usbrSessionsList = usbrSessions.Select(session => new { session, callerHasAccess = _permissionsValidator.DoesUserHaveRightsOnEndpoint(callerInfo, session.EndpointId, _accessRightsWithUsbrAccess) })
                                                   .Where(c => c.callerHasAccess)
                                                   .Select(c => c.session).ToList();
                // Read after filtering, so an empty list still throws for a caller with no tenant
                // and returns 500.
                Guid tenantId = callerInfo.tenantId.Value;

                List<UsbrSessionMetadata> usbrSessionMetadataList = new List<UsbrSessionMetadata>();

                // Metadata is built one session at a time, each awaiting its own name and image
                // lookups; an empty filtered list returns an empty array.
                foreach (UsbrSession usbrSession in usbrSessionsList)
                {
                    UsbrSessionMetadata usbrSessionMetadata = await PrepareAndGetUsbrSessionMetadataAsync(usbrSession, tenantId).ConfigureAwait(false);
                    usbrSessionMetadataList.Add(usbrSessionMetadata);
                }

                return Ok(usbrSessionMetadataList);
            }
            catch (Exception e)
            {
                WebApiLogger.GetNLogger(callerInfo.userId).Error(e, "Unexpected error occured.");
                return InternalServerError();
            }
        }

        /// <summary>
        /// Gathers the display data a session row lacks (endpoint name, image file names, user
        /// name) and hands it to CreateUsbrSessionMetadata.
        /// </summary>
        private async Task<UsbrSessionMetadata> PrepareAndGetUsbrSessionMetadataAsync(UsbrSession usbrSession, Guid tenantId)
        {
            var listEndpoints = new List<byte[]>() { usbrSession.EndpointId };
            // Looks up the name for a one-element list; SingleOrDefault gives null when nothing
            // comes back and throws if more than one name is returned.
            string endpointName = _endpointRepository.GetNodeNameWrapper(listEndpoints).SingleOrDefault();

            UsbrImageMetadata isoImageMetadata = null;
            // Image metadata is fetched only for non-zero ids, leaving null for absent images,
            // which later becomes an empty file name.
            if (usbrSession.UsbrImageIdIso != ZeroBytesImageId)
            {
                // Lookups use the caller's tenant, so an image id not found for that tenant also
                // leaves the metadata null.
                isoImageMetadata = await _usbrManagementRepository.GetImageMetadataByIdAsync(tenantId, usbrSession.UsbrImageIdIso);
            }

            UsbrImageMetadata imgImageMetadata = null;
            if (usbrSession.UsbrImageIdImg != ZeroBytesImageId)
            {
                imgImageMetadata = await _usbrManagementRepository.GetImageMetadataByIdAsync(tenantId, usbrSession.UsbrImageIdImg);
            }

            string userName = await _userRepository.GetUserNameByUserId(usbrSession.UserId);

            // A missing endpoint name is turned into an empty string; the user name is passed on
            // as returned.
            return CreateUsbrSessionMetadata(usbrSession, isoImageMetadata, imgImageMetadata, endpointName ?? string.Empty, userName);
        }

        /// <summary>
        /// Pure shaping step with no repository calls: derives duration and idle seconds from the
        /// session's timestamps and copies the rest into the response model.
        /// </summary>
        private UsbrSessionMetadata CreateUsbrSessionMetadata(UsbrSession usbrSession,
                                                              UsbrImageMetadata isoImageMetadata,
                                                              UsbrImageMetadata imgImageMetadata,
                                                              string endpointName,
                                                              string userName)
        {
            // Stays 0 when the session has no StartTime yet, for example while it is still being
            // set up.
            int sessionDurationSeconds = 0;
            if (usbrSession.StartTime.HasValue)
            {
                // A Connected session is measured up to now; any other state is measured up to
                // LastUpdate. Example: StartTime plus 150 s as LastUpdate in DisconnectedByUser
                // gives 150.
                TimeSpan sessionDuration = usbrSession.SessionState == UsbrSessionState.Connected ?
                                           DateTime.UtcNow - usbrSession.StartTime.Value :
                                           usbrSession.LastUpdate - usbrSession.StartTime.Value;

                // Negative spans, such as a LastUpdate earlier than StartTime, are clamped to 0.
                sessionDurationSeconds = (int)sessionDuration.TotalSeconds < 0 ? 0 : (int)sessionDuration.TotalSeconds;
            }

            int idleTimeSeconds = 0;
            // Idle time is computed only when the session is flagged idle, as the seconds since
            // LastUpdate; otherwise it stays 0.
            if (usbrSession.IsIdle)
            {
                TimeSpan idleTime = DateTime.UtcNow - usbrSession.LastUpdate;
                // Same clamp as above, so a LastUpdate ahead of the server clock reports 0 rather
                // than a negative value.
                idleTimeSeconds = (int)idleTime.TotalSeconds < 0 ? 0 : (int)idleTime.TotalSeconds;
            }

            UsbrSessionMetadata usbrSessionMetadata = new UsbrSessionMetadata()
            {
                UsbrSessionId = usbrSession.UsbrSessionId,
                EndpointId = _emaUtils.ByteArrayToHex(usbrSession.EndpointId),
                EndpointName = endpointName,
                UsbrImageIsoId = usbrSession.UsbrImageIdIso,
                UsbrImageImgId = usbrSession.UsbrImageIdImg,
                UsbrImageIsoName = isoImageMetadata != null ? isoImageMetadata.FileName : string.Empty,
                UsbrImageImgName = imgImageMetadata != null ? imgImageMetadata.FileName : string.Empty,
                Status = usbrSession.SessionState.ToString(),
                LastUpdated = usbrSession.LastUpdate,
                UserId = usbrSession.UserId,
                Username = userName,
                IdleTimeSeconds = idleTimeSeconds,
                SessionDurationSeconds = sessionDurationSeconds
            };

            return usbrSessionMetadata;
        }

        /// <summary>
        /// Returns the AMT profile linked to the endpoint's manual setup, or null when there is no
        /// such setup or link; a failed profile read throws instead.
        /// </summary>
        private AMTProfile GetAmtProfileFromAmtSetup(Guid tenantId, byte[] endpointId)
        {
            // Only the manual setup type is read; the returned setup is used only for its profile
            // id.
            AmtSetup<SecureString> amtSetup = _amtSetupRepository.ReadDbValues(endpointId, SetupType.Manual);
            if (amtSetup == null || !amtSetup.AmtProfileId.HasValue)
            {
                return null;
            }

            int amtProfileId = amtSetup.AmtProfileId.Value;
            OperationResult amtProfileResult = _amtProfileRepository.GetAMTProfileById(tenantId, amtProfileId);
            if (!amtProfileResult.Success)
            {
                // The repository's failure message becomes the exception text, which the calling
                // action's catch logs before returning 500.
                throw new Exception(amtProfileResult.Message);
            }

            // The result is cast directly, so a successful result of another type would throw
            // here.
            AMTProfile amtProfile = (AMTProfile)amtProfileResult.Result;

            return amtProfile;
        }

        /// <summary>
        /// True if any session on the endpoint is Connected or Initialized; ended sessions of any
        /// kind do not count.
        /// </summary>
        private async Task<bool> EndpointHasActiveUsbrSession(byte[] endpointId)
        {
            List<UsbrSession> usbrSessions = await _usbrSessionRepository.GetUsbrSessionByEndpointId(endpointId);
            return usbrSessions.Any(usbrSession => usbrSession.SessionState == UsbrSessionState.Connected || usbrSession.SessionState == UsbrSessionState.Initialized);
        }

        /// <summary>
        /// Compares the tenant's active session count with the configured limit. Example: limit 4
        /// with 3 active gives 1 free slot and true; 4 active gives 0 and false.
        /// </summary>
        private async Task<bool> IsUsbrSlotAvailable(Guid tenantId)
        {
            // The setting is parsed as an integer; a missing or non-numeric value throws and the
            // start request ends in 500.
            int maxUsbrSlotCountPerTenant = int.Parse(await _manageabilityServerSettings.GetSettingKeyValueAsync(ManageabilityServer, MaxUsbrSlotCountPerTenant));
            List<UsbrSession> allTenantUsbrSessions = await _usbrSessionRepository.GetUsbrSessionsByTenantId(tenantId);
            int ongoingUsbrSessions = 0;
            foreach (UsbrSession usbrSession in allTenantUsbrSessions)
            {
                // Same two active states as EndpointHasActiveUsbrSession, counted across all of
                // the tenant's endpoints.
                if (usbrSession.SessionState == UsbrSessionState.Initialized || usbrSession.SessionState == UsbrSessionState.Connected)
                {
                    ongoingUsbrSessions++;
                }
            }

            int freeTenantUsbrSessionSlots = maxUsbrSlotCountPerTenant - ongoingUsbrSessions;

            // Strictly greater than zero, so a limit of 0 or less always blocks new sessions.
            return freeTenantUsbrSessionSlots > 0;
        }
    }
}
