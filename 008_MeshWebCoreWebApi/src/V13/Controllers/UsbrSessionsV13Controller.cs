/*
 * Exposes a versioned Web API for starting, stopping and listing USBR sessions on managed
 * endpoints. The controller never contacts the endpoint itself: it writes start or stop signals
 * through a repository, then polls the session table for the state that the other side records
 * there. Each action resolves the caller from the request principal and checks USBR access rights
 * on the session's endpoint. It then turns the stored session row into a UsbrSessionMetadata
 * response through PrepareAndGetUsbrSessionMetadataAsync, which adds the endpoint name, image file
 * names, user name and computed durations. Starting a session runs a fixed chain of checks before
 * any signal is sent: input, endpoint, permissions, images on record and on disk, routability, AMT
 * profile, firmware, existing session and tenant slot limit. Start and stop write an audit entry
 * on success, and any unexpected exception in an action is logged and returned as a 500 response.
 */
using MeshServersCommon.code.BlastMessage;
using MeshServersCommon.code.DB.Models;
using MeshServersCommon.code.DB.Repositories;
using static MeshServersCommon.code.Globals;
using MeshServersCommon.code.Logging;
using MeshServersCommon.Manageability.AMT.Profiles;
using MeshServersCommon.UserRoleSystem.Repositories;
using MeshWebCore.WebApi.Filters;
using MeshWebCore.WebApi.Helpers;
using MeshWebCore.WebApi.Loggers;
using MeshWebCore.WebApi.Models;
using MeshWebCore.WebApi.V13.Models;
using MeshWebCore.WebApi.V13.Models.Repositories;
using IEndpointRepository = MeshWebCore.WebApi.V13.Models.Repositories.IEndpointRepository;
using SetupType = MeshWebCore.WebApi.V13.Models.SetupType;
using MeshWebCore.WebApi.V13.PermissionsValidators;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Http;
using System.Web.Http.Description;

namespace MeshWebCore.WebApi.V13.Controllers
{
    /// <summary>
    /// USBR sessions V13 Controller
    /// </summary>
    [RouteMultiPrefix("api/v13/usbr/sessions")]
    public class UsbrSessionsV13Controller : ApiController
    {
        /// <summary>
        /// Resolves the caller's user id, user name and tenant from the request identity; every
        /// action calls it first, except for the empty-id checks that come before it.
        /// </summary>
        private readonly MeshWebCore.WebApi.Helpers.ICallerInfoHelper _callerInfoHelper;
        private readonly MeshServersCommon.code.Logging.IEmaAuditLogger _emaAuditLogger;
        /// <summary>
        /// Set when the controller instance is created, not when the action begins; start and stop
        /// use it as the audit entry's execution start time.
        /// </summary>
        private readonly DateTime _execStartTime = DateTime.UtcNow;
        private readonly IEndpointOperationsPermissionsValidator _permissionsValidator;
        private readonly IEndpointRepository _endpointRepository;
        private readonly IAmtSetupRepository _amtSetupRepository;
        private readonly IAMTProfileRepository _amtProfileRepository;
        private readonly MeshServersCommon.code.IEmaUtils _emaUtils;
        /// <summary>
        /// Source of image metadata, used both to validate requested image ids at start and to look
        /// up image file names for responses.
        /// </summary>
        private readonly IUsbrManagementRepository _usbrManagementRepository;
        private readonly IUsbrSessionRepository _usbrSessionRepository;
        private readonly MeshServersCommon.code.DB.Managers.IServerSettingManager _manageabilityServerSettings;
        /// <summary>
        /// Writes the start and stop signals; the controller learns the outcome only by re-reading
        /// the session row through _usbrSessionRepository.
        /// </summary>
        private readonly IUsbrSessionWebApiRepository _usbrSessionWebApiRepository;
        private readonly IUserRepository _userRepository;
        private readonly IFileUploadsRepository _fileUploadsRepository;
        /// <summary>
        /// Section and key names passed to the server settings lookup in IsUsbrSlotAvailable; the
        /// stored value must parse as an int.
        /// </summary>
        private const string ManageabilityServer = "ManageabilityServer";
        private const string MaxUsbrSlotCountPerTenant = "MaxUsbrSlotCountPerTenant";
        /// <summary>
        /// Upper bound of each polling loop; with a 500 ms interval a loop reads the session row
        /// roughly ten times (5000 / 500) before giving up.
        /// </summary>
        private const short MaxPollUsbrSessionStatusSeconds = 5;
        /// <summary>
        /// Image id value meaning no image was requested; comparisons against it decide which of
        /// the ISO and IMG images are validated and looked up.
        /// </summary>
        private const Int16 ZeroBytesImageId = 0;
        private const Int16 PollSessionStatusIntervalInMilliseconds = 500;
        /// <summary>
        /// The rights every action demands on a session's endpoint; a single instance is shared by
        /// all DoesUserHaveRightsOnEndpoint calls in this controller.
        /// </summary>
        private readonly AccessRights _accessRightsWithUsbrAccess = new AccessRights(false) { HasUsbrAccess = true };

        /// <summary>
        /// Constructs a USBR V13 Controller that has all the dependencies injected.
        /// </summary>                
        public UsbrSessionsV13Controller(
            MeshWebCore.WebApi.Helpers.ICallerInfoHelper callerInfoHelper,
            MeshServersCommon.code.Logging.IEmaAuditLogger emaAuditLogger,
            IEndpointOperationsPermissionsValidator endpointOperationRequestsPermissionsValidator,
            IEndpointRepository endpointRepository,
            IAmtSetupRepository amtSetupRepository,
            IAMTProfileRepository amtProfileRepository,
            MeshServersCommon.code.IEmaUtils emaUtils,
            IUsbrManagementRepository usbrManagementRepository,
            IUsbrSessionRepository usbrSessionRepository,
            MeshServersCommon.code.DB.Managers.IServerSettingManager manageabilityServerSettings,
            IUsbrSessionWebApiRepository usbrSessionWebApiRepository,
            MeshServersCommon.code.DB.Repositories.IUserRepository userRepository,
            IFileUploadsRepository fileUploadsRepository)
        {
            this._callerInfoHelper = callerInfoHelper;
            _emaAuditLogger = emaAuditLogger;
            this._permissionsValidator = endpointOperationRequestsPermissionsValidator;
            this._endpointRepository = endpointRepository;
            _amtSetupRepository = amtSetupRepository;
            _amtProfileRepository = amtProfileRepository;
            _emaUtils = emaUtils;
            _usbrManagementRepository = usbrManagementRepository;
            _usbrSessionRepository = usbrSessionRepository;
            _manageabilityServerSettings = manageabilityServerSettings;
            _usbrSessionWebApiRepository = usbrSessionWebApiRepository;
            _userRepository = userRepository;
            _fileUploadsRepository = fileUploadsRepository;
        }

        /// <summary>
        /// Starts a new USBR session.
        /// </summary>
        /// <remarks>One of the following combinations should apply:
        ///     UsbrImageIdIso=null and UsbrImageIdImg=0
        ///     UsbrImageIdIso=0 and UsbrImageIdImg!=0
        ///     UsbrImageIdIso!=0 and UsbrImageIdImg=0
        ///     UsbrImageIdIso=0 and Img=0 -- is invalid
        /// </remarks>
        /// <param name="usbrStartSessionRequestModel">Start session data</param>
        [Route("")]
        [ResponseType(typeof(UsbrSessionMetadata))]
        [HttpPost]
        [BuiltInRoleAuthorizationFilter(RolesRepository.RoleEnum.TenantAdministrator, RolesRepository.RoleEnum.EndpointGroupsCreator, RolesRepository.RoleEnum.EndpointGroupsUser)]
        [ScopeAuthorizationFilter(CC_ScopeEnum.EndpointManager)]
        public async Task<IHttpActionResult> StartUsbrSession(UsbrStartSessionData usbrStartSessionRequestModel)
        {
            // Resolved outside the try so the catch block can log under the caller's user id.
            var callerInfo = _callerInfoHelper.GetCallerUserInfo(RequestContext.Principal.Identity);
            try
            {
                // A missing body reaches the action as null and is rejected before model
                // validation runs.
                if (usbrStartSessionRequestModel == null)
                {
                    return BadRequest(ExtendedError.Create(ErrorCode.MODEL_CANNOT_BE_NULL_400).ToString());
                }

                if (!ModelState.IsValid)
                {
                    return BadRequest(ModelState);
                }

                // Validate if Endpoint ID is provided and is valid.
                if (!_emaUtils.IsValidEndpointId(usbrStartSessionRequestModel.EndpointId))
                {
                    WebApiLogger.GetNLogger(callerInfo.userId).Debug($"{usbrStartSessionRequestModel.EndpointId} is not a valid Endpoint ID.");
                    return BadRequest(ExtendedError.Create(ErrorCode.ENDPOINTID_PARAMETER_INVALID_400).ToString());
                }

                // Reached only after the id passed IsValidEndpointId; the resulting bytes key
                // every later endpoint, permission and session lookup in this action.
                var endpointIdBytes = _emaUtils.HexToByteArray(usbrStartSessionRequestModel.EndpointId);

                // A well-formed id with no endpoint record is reported with the same 400 code as a
                // malformed one.
                if (!await _endpointRepository.Exists(endpointIdBytes))
                {
                    WebApiLogger.GetNLogger(callerInfo.userId).Debug($"{usbrStartSessionRequestModel.EndpointId} doesnot exist.");
                    return BadRequest(ExtendedError.Create(ErrorCode.ENDPOINTID_PARAMETER_INVALID_400).ToString());
                }

                // Permission is checked only after existence, so a request for a nonexistent
                // endpoint gets 400 whatever the caller's rights.
                if (!_permissionsValidator.DoesUserHaveRightsOnEndpoint(callerInfo, endpointIdBytes, _accessRightsWithUsbrAccess))
                {
                    WebApiLogger.GetNLogger(callerInfo.userId).Debug($"{callerInfo.userId} doesn't have execute permissions on {usbrStartSessionRequestModel.EndpointId}");
                    return ResponseMessage(Request.CreateErrorResponse(HttpStatusCode.Forbidden, ExtendedError.Create(ErrorCode.USBR_START_SESSION_NOT_ALLOWED_403).ToString()));
                }

                // The tenant id is nullable; if it has no value, .Value throws and the catch
                // returns 500.
                var tenantId = callerInfo.tenantId.Value;

                // One of UsbrImageId should be non-zero
                if ((usbrStartSessionRequestModel.UsbrImageImgId == ZeroBytesImageId
                    && usbrStartSessionRequestModel.UsbrImageIsoId == ZeroBytesImageId))
                {
                    // Example: ISO 0 and IMG 0 fails here; ISO 7 and IMG 0 passes, and only the
                    // ISO branch below runs.
                    return BadRequest(ExtendedError.Create(ErrorCode.INVALID_USBRIMAGEIDIMG_AND_USBRIMAGEIDISO_400).ToString());
                }

                // Get ISO image metadata
                if (usbrStartSessionRequestModel.UsbrImageIsoId != ZeroBytesImageId)
                {
                    // The image must be recorded for the caller's tenant; an id with no record for
                    // this tenant returns null metadata and gives 400.
                    var isoMetadata = await _usbrManagementRepository.GetImageMetadataByIdAsync(tenantId, usbrStartSessionRequestModel.UsbrImageIsoId);
                    if (isoMetadata == null)
                    {
                        return BadRequest(ExtendedError.Create(ErrorCode.USBR_ISO_IMAGE_ID_DOESNT_EXIST_400).ToString());
                    }
                    // check whether ISO image exists on disk
                    var isoImageExists = await _fileUploadsRepository.CheckIfUsbrImageExistsOnDiskAsync(callerInfo.tenantId.ToString(), isoMetadata.FileName);
                    // The record and the file are checked separately, so a record whose file is
                    // missing from disk yields 404 rather than 400.
                    if (!isoImageExists)
                    {
                        return ResponseMessage(Request.CreateErrorResponse(HttpStatusCode.NotFound, ExtendedError.Create(ErrorCode.FILE_NOT_ON_DISK_404).ToString()));
                    }
                }

                // Get IMG image metadata
                if (usbrStartSessionRequestModel.UsbrImageImgId != ZeroBytesImageId)
                {
                    // Same two-stage check as for ISO; when both ids are nonzero, both images must
                    // pass.
                    var imgMetadata = await _usbrManagementRepository.GetImageMetadataByIdAsync(tenantId, usbrStartSessionRequestModel.UsbrImageImgId);
                    if (imgMetadata == null)
                    {
                        return BadRequest(ExtendedError.Create(ErrorCode.USBR_IMG_IMAGE_ID_DOESNT_EXIST_400).ToString());
                    }
                    // check whether IMG image exists on disk
                    var imgImageExists = await _fileUploadsRepository.CheckIfUsbrImageExistsOnDiskAsync(callerInfo.tenantId.ToString(), imgMetadata.FileName);
                    if (!imgImageExists)
                    {
                        return ResponseMessage(Request.CreateErrorResponse(HttpStatusCode.NotFound, ExtendedError.Create(ErrorCode.FILE_NOT_ON_DISK_404).ToString()));
                    }
                }

                // Existence was confirmed earlier in this action, so the endpoint is used here
                // without a null check.
                var endpoint = await _endpointRepository.GetEndpointByIdAsync(endpointIdBytes);
                // The endpoint counts as reachable if it has a CIRA connection or at least one
                // neighbor. Example: IsCiraConnected false with NeighborsCount 0 gives 400, while
                // NeighborsCount 2 passes.
                if (!endpoint.IsCiraConnected && endpoint.NeighborsCount <= 0)
                {
                    return BadRequest(ExtendedError.Create(ErrorCode.ENDPOINT_NOT_ROUTABLE_400).ToString());
                }
                // Returns null when the endpoint has no manual AMT setup or no profile id, in
                // which case the IDER check is skipped. A failed profile lookup throws and ends in
                // the catch with 500.
                var amtProfile = GetAmtProfileFromAmtSetup(tenantId, endpointIdBytes);
                // Only a profile whose IDEREnabled setting compares equal to false blocks the
                // session, with 409.
                if (amtProfile != null && amtProfile.ManagementInterfacesSettings.IDEREnabled == false)
                {
                    return ResponseMessage(Request.CreateErrorResponse(HttpStatusCode.Conflict, ExtendedError.Create(ErrorCode.USBR_DISABLED_409).ToString()));
                }

                // If CIRA is enabled, we need to check if the firmware version supports USBR and CIRA
                if (endpoint.MEInfo.CiraEnabled && !_endpointRepository.IsValidFirmwareForUsbrWithCira(endpoint.MEInfo.MEVersion))
                {
                    return ResponseMessage(Request.CreateErrorResponse(HttpStatusCode.Conflict, ExtendedError.Create(ErrorCode.FW_VERSION_NOT_SUPPORTED_WITH_CIRA_AND_USBR_409).ToString()));
                }

                // Check if the endpoint has an active USBR session
                if (await EndpointHasActiveUsbrSession(endpointIdBytes))
                {
                    // Active means Connected or Initialized, so a session still waiting for its
                    // first status report also blocks a new one on the same endpoint.
                    return ResponseMessage(Request.CreateErrorResponse(HttpStatusCode.Conflict, ExtendedError.Create(ErrorCode.ENDPOINT_HAS_ACTIVE_USBR_SESSION_409).ToString()));
                }

                // Check if there are available USBR slots for the tenant; if not, return conflict
                if (!await IsUsbrSlotAvailable(tenantId))
                {
                    // Runs last, just before the signal, and counts only the tenant's Connected
                    // and Initialized sessions, so a request rejected by any earlier check never
                    // takes a slot.
                    return ResponseMessage(Request.CreateErrorResponse(HttpStatusCode.Conflict, ExtendedError.Create(ErrorCode.USBR_SLOT_NOT_AVAILABLE_409).ToString()));
                }

                // The session row polled for below is looked up by this same id, which travels to
                // the other side inside the start signal.
                var usbrSessionId = Guid.NewGuid();
                // create a Signal_Usbr_Start event entry for client USBR component
                var usbrStartData = new UsbrStartData
                {
                    UsbrSessionId = usbrSessionId,
                    EndpointId = endpointIdBytes,
                    StartMode = (short)usbrStartSessionRequestModel.StartMode,
                    UsbrImageImgId = usbrStartSessionRequestModel.UsbrImageImgId,
                    UsbrImageIsoId = usbrStartSessionRequestModel.UsbrImageIsoId,
                    UserId = callerInfo.userId
                };

                // No result is checked here; whether the session started is learned only from the
                // session row read in the loop below.
                _usbrSessionWebApiRepository.SendUsbrStartSessionSignal(usbrStartData);

                // Poll for status update until timeout is reached
                var startTime = DateTime.UtcNow;
                UsbrSession usbrSession = null;
                // The do-while always sleeps and reads at least once. It stops as soon as a row
                // exists whose state has left Initialized, or once 5 seconds have passed. A row
                // still Initialized at timeout is returned as it is, so the response can show
                // status Initialized.
                do
                {
                    // Sleeps 500 ms before every read, including the first, giving the other side
                    // time to write the row.
                    Thread.Sleep(PollSessionStatusIntervalInMilliseconds);

                    usbrSession = await _usbrSessionRepository.GetUsbrSessionById(usbrSessionId);

                    if (usbrSession != null && usbrSession.SessionState != UsbrSessionState.Initialized)
                    {
                        break;
                    }
                }
                while ((DateTime.UtcNow - startTime).TotalSeconds < MaxPollUsbrSessionStatusSeconds);

                // Null here means no session row appeared within the polling window; this is
                // reported as a server error, not a client error.
                if (usbrSession == null)
                {
                    WebApiLogger.GetNLogger(callerInfo.userId).Error($"Cannot get USBR session status entry for session id {usbrSessionId}.");
                    return InternalServerError();
                }

                // The response reflects the state from the last read in the loop.
                var usbrSessionMetadata = await PrepareAndGetUsbrSessionMetadataAsync(usbrSession, tenantId).ConfigureAwait(false);
                var callerHttpInfo = _emaAuditLogger.GetHttpCallerInfo(Request);
                // Written only on the success path; ResourceName joins the action value and the
                // new session id with a colon.
                await _emaAuditLogger.LogAuditAsync(new EmaAuditLogEntry
                {
                    Source = MeshServersCommon.MeshDatabase.LogEventSource.WebApi,
                    Action = MeshServersCommon.MeshDatabase.LogEventAction.UsbrSessionStarted,
                    TenantId = callerInfo.tenantId,
                    Uri = callerHttpInfo.Uri,
                    ResourceId = usbrStartSessionRequestModel.EndpointId,
                    ResourceType = MeshServersCommon.MeshDatabase.LogResourceType.ENDPOINT,
                    ResourceName = MeshServersCommon.MeshDatabase.LogEventAction.UsbrSessionStarted + ":" + usbrSession.UsbrSessionId,
                    CallerId = callerInfo.userId,
                    CallerName = callerInfo.userName,
                    CallerIpAddress = callerHttpInfo.CallerIPAddress,
                    CallerUserAgent = callerHttpInfo.CallerUserAgent,
                    Event = $"User '{callerInfo.userName}' started Usbr session",
                    ExecutionStartTimeUtc = _execStartTime,
                    ExecutionEndTimeUtc = DateTime.UtcNow
                });

                return Ok(usbrSessionMetadata);
            }
            catch (Exception ex)
            {
                // Also catches exceptions thrown by the validation chain, such as a failed AMT
                // profile lookup or an unparsable slot-limit setting.
                WebApiLogger.GetNLogger(callerInfo.userId).Error(ex, "Unexpected error occurred.");
                return InternalServerError();
            }
        }

        /// <summary>
        /// Stops a USBR session.
        /// </summary>
        /// <param name="usbrSessionId">Unique session ID of the USBR session.</param>
        [Route("{usbrSessionId?}/stop")]
        [ResponseType(typeof(UsbrSessionMetadata))]
        [HttpPost]
        [BuiltInRoleAuthorizationFilter(RolesRepository.RoleEnum.TenantAdministrator, RolesRepository.RoleEnum.EndpointGroupsCreator, RolesRepository.RoleEnum.EndpointGroupsUser)]
        [ScopeAuthorizationFilter(CC_ScopeEnum.EndpointManager)]
        public async Task<IHttpActionResult> StopUsbrSession(string usbrSessionId = null)
        {
            // The route segment is optional, so a request without an id reaches the action as null
            // and is rejected here, before the caller is resolved.
            if (string.IsNullOrEmpty(usbrSessionId))
            {
                return BadRequest(ExtendedError.Create(ErrorCode.USBR_SESSION_PARAMETER_INVALID_400).ToString());
            }

            var callerInfo = _callerInfoHelper.GetCallerUserInfo(RequestContext.Principal.Identity);
            Guid parsedUsbrSessionId;
            // Parsed outside the try; a string that is not a Guid gives 400.
            if (!Guid.TryParse(usbrSessionId, out parsedUsbrSessionId))
            {
                return BadRequest(ExtendedError.Create(ErrorCode.USBR_SESSION_PARAMETER_INVALID_400).ToString());
            }

            try
            {
                UsbrSession usbrSession = await _usbrSessionRepository.GetUsbrSessionById(parsedUsbrSessionId);
                if (usbrSession == null)
                {
                    // An unknown id gives 404 with no error body, before any permission check.
                    return NotFound();
                }

                // Rights are checked on the session's endpoint, not on who started the session.
                if (!_permissionsValidator.DoesUserHaveRightsOnEndpoint(callerInfo, usbrSession.EndpointId, _accessRightsWithUsbrAccess))
                {
                    WebApiLogger.GetNLogger(callerInfo.userId).Debug($"{callerInfo.userId} doesn't have execute permissions on {usbrSession.EndpointId}");
                    return ResponseMessage(Request.CreateErrorResponse(HttpStatusCode.Forbidden, ExtendedError.Create(ErrorCode.USBR_STOP_SESSION_NOT_ALLOWED_403).ToString()));
                }

                // Only sessions still Initialized or Connected are signalled and polled; for any
                // other state the current row is returned, and the audit entry is still written.
                if (usbrSession.SessionState == UsbrSessionState.Initialized || usbrSession.SessionState == UsbrSessionState.Connected)
                {
                    // create a Signal_Usbr_Stop event entry for client USBR component
                    var usbrStopData = new UsbrStopData
                    {
                        UsbrSessionId = usbrSession.UsbrSessionId,
                        UserId = usbrSession.UserId
                    };
                    // The signal carries the UserId stored on the session row, which the start
                    // action set to the starting user, not the id of the caller stopping it.
                    _usbrSessionWebApiRepository.SendUsbrStopSessionSignal(usbrStopData);

                    // Poll for status update until timeout is reached
                    var startTime = DateTime.UtcNow;
                    bool sessionEnded = false;
                    // The condition is tested before the first sleep, but elapsed time is near
                    // zero then, so at least one read happens. The loop ends when a final state
                    // appears or after about 5 seconds; without a final state, the last state
                    // read, for example still Connected, is returned.
                    while (!sessionEnded && (DateTime.UtcNow - startTime).TotalSeconds <= MaxPollUsbrSessionStatusSeconds)
                    {
                        Thread.Sleep(PollSessionStatusIntervalInMilliseconds);
                        // Reassigning usbrSession makes the response and the audit entry reflect
                        // the latest polled state rather than the state before the signal.
                        usbrSession = await _usbrSessionRepository.GetUsbrSessionById(parsedUsbrSessionId);
                        switch (usbrSession.SessionState)
                        {
                            // Keep polling while the session has not reached a final state.
                            // Otherwise move on
                            case UsbrSessionState.ConnectionDroppedMaxSessions:
                            case UsbrSessionState.DisconnectedByUser:
                            case UsbrSessionState.DisconnectedDueToError:
                            case UsbrSessionState.DisconnectedDueToIdleTimeout:
                                sessionEnded = true;
                                break;
                            // Initialized, Connected and any other state land here, so polling
                            // continues until timeout.
                            default:
                                break;
                        }
                    }
                }

                // The tenant is used only for the image metadata lookups behind the response.
                var tenantId = callerInfo.tenantId.Value;
                var usbrSessionMetadata = await PrepareAndGetUsbrSessionMetadataAsync(usbrSession, tenantId).ConfigureAwait(false);
                var callerHttpInfo = _emaAuditLogger.GetHttpCallerInfo(Request);
                // Besides the hex ResourceId, this entry carries the raw endpoint bytes in
                // ArgumentId, which the start action's entry does not set.
                await _emaAuditLogger.LogAuditAsync(new EmaAuditLogEntry
                {
                    Source = MeshServersCommon.MeshDatabase.LogEventSource.WebApi,
                    Action = MeshServersCommon.MeshDatabase.LogEventAction.UsbrSessionStopped,
                    TenantId = callerInfo.tenantId,
                    Uri = callerHttpInfo.Uri,
                    ResourceId = _emaUtils.ByteArrayToHex(usbrSession.EndpointId),
                    ResourceType = MeshServersCommon.MeshDatabase.LogResourceType.ENDPOINT,
                    ResourceName = MeshServersCommon.MeshDatabase.LogEventAction.UsbrSessionStopped + ":" + usbrSession.UsbrSessionId,
                    CallerId = callerInfo.userId,
                    CallerName = callerInfo.userName,
                    CallerIpAddress = callerHttpInfo.CallerIPAddress,
                    CallerUserAgent = callerHttpInfo.CallerUserAgent,
                    Event = $"User '{callerInfo.userName}' stopped Usbr session",
                    ExecutionStartTimeUtc = _execStartTime,
                    ExecutionEndTimeUtc = DateTime.UtcNow,
                    ArgumentId = usbrSession.EndpointId
                });

                return Ok(usbrSessionMetadata);
            }
            catch (Exception ex)
            {
                WebApiLogger.GetNLogger(callerInfo.userId).Error(ex, "Unexpected error occurred.");
                return InternalServerError();
            }
        }

        /// <summary>
        /// Returns a (single) USBR session for the given ID.
        /// </summary>
        /// <param name="usbrSessionId">Unique session ID of the USBR session.</param>
        [Route("{usbrSessionId?}")]
        [ResponseType(typeof(UsbrSessionMetadata))]
        [HttpGet]
        [BuiltInRoleAuthorizationFilter(RolesRepository.RoleEnum.TenantAdministrator, RolesRepository.RoleEnum.EndpointGroupsCreator, RolesRepository.RoleEnum.EndpointGroupsUser)]
        [ScopeAuthorizationFilter(CC_ScopeEnum.TenantManager, CC_ScopeEnum.EndpointManager)]
        public async Task<IHttpActionResult> GetUsbrSessionById(string usbrSessionId = null)
        {
            // Same id validation as stop, except that the Guid parse below sits inside the try.
            if (string.IsNullOrEmpty(usbrSessionId))
            {
                return BadRequest(ExtendedError.Create(ErrorCode.USBR_SESSION_PARAMETER_INVALID_400).ToString());
            }

            var callerInfo = _callerInfoHelper.GetCallerUserInfo(RequestContext.Principal.Identity);

            try
            {
                Guid parsedUsbrSessionId;
                if (!Guid.TryParse(usbrSessionId, out parsedUsbrSessionId))
                {
                    return BadRequest(ExtendedError.Create(ErrorCode.USBR_SESSION_PARAMETER_INVALID_400).ToString());
                }
                var usbrSession = await _usbrSessionRepository.GetUsbrSessionById(parsedUsbrSessionId);

                if (usbrSession == null)
                {
                    return NotFound();
                }

                // A caller without rights gets a bare 403 with no error body, unlike stop, which
                // returns an extended error.
                if (!_permissionsValidator.DoesUserHaveRightsOnEndpoint(callerInfo, usbrSession.EndpointId, _accessRightsWithUsbrAccess))
                {
                    return StatusCode(HttpStatusCode.Forbidden);
                }

                var tenantId = callerInfo.tenantId.Value;
                var usbrSessionMetadata = await PrepareAndGetUsbrSessionMetadataAsync(usbrSession, tenantId).ConfigureAwait(false);
                return Ok(usbrSessionMetadata);
            }
            catch (Exception ex)
            {
                WebApiLogger.GetNLogger(callerInfo.userId).Error(ex, "Unexpected error occured.");
                return InternalServerError();
            }
        }

        /// <summary>
        /// Returns all USBR sessions.
        /// <param name="status">Status of the USBR sessions to filter.</param>
        /// </summary>
        [Route("")]
        [ResponseType(typeof(List<UsbrSessionMetadata>))]
        [HttpGet]
        [BuiltInRoleAuthorizationFilter(RolesRepository.RoleEnum.TenantAdministrator, RolesRepository.RoleEnum.EndpointGroupsCreator, RolesRepository.RoleEnum.EndpointGroupsUser)]
        [ScopeAuthorizationFilter(CC_ScopeEnum.TenantManager, CC_ScopeEnum.EndpointManager)]
        public async Task<IHttpActionResult> GetUsbrSessionData(UsbrSessionState? status = null)
        {
            var callerInfo = _callerInfoHelper.GetCallerUserInfo(RequestContext.Principal.Identity);
            try
            {
                IEnumerable<UsbrSession> usbrSessions;
                // A null status fetches every session the repository returns; otherwise only
                // sessions in the given state are fetched.
                if (status == null)
                {
                    usbrSessions = await _usbrSessionRepository.GetUsbrSession();
                }
                else
                {
                    usbrSessions = await _usbrSessionRepository.GetUsbrSessionByState(status.Value);
                }

                // Filter the sessions based on user's permissions
                var userAccessibleUsbrSessions = usbrSessions.Select(session =>
                        new { session, callerHasAccess = _permissionsValidator.DoesUserHaveRightsOnEndpoint(callerInfo, session.EndpointId, _accessRightsWithUsbrAccess) })
                    .Where(c => c.callerHasAccess)
                    .Select(c => c.session)
                    .ToList();

                // Visible sessions are those on whose endpoint the caller has USBR rights; ToList
                // materializes that filter so each permission check runs once. The caller's tenant
                // is then used for the image lookups of every listed session.
                var tenantId = callerInfo.tenantId.Value;
                var usbrSessionMetadataList = new List<UsbrSessionMetadata>();

                // Metadata is built one session at a time, each needing endpoint-name, image and
                // user-name lookups; an empty filtered list gives 200 with an empty list.
                foreach (var usbrSession in userAccessibleUsbrSessions)
                {
                    var usbrSessionMetadata = await PrepareAndGetUsbrSessionMetadataAsync(usbrSession, tenantId).ConfigureAwait(false);
                    usbrSessionMetadataList.Add(usbrSessionMetadata);
                }

                return Ok(usbrSessionMetadataList);
            }
            catch (Exception ex)
            {
                WebApiLogger.GetNLogger(callerInfo.userId).Error(ex, "Unexpected error occured.");
                return InternalServerError();
            }
        }

        /// <summary>
        /// Compose a UsbrSessionMetadata object out of UsbrSession object, by combining additional metadata from other sources.
        /// </summary>
        private async Task<UsbrSessionMetadata> PrepareAndGetUsbrSessionMetadataAsync(UsbrSession usbrSession, Guid tenantId)
        {
            // Fetch other related metadata
            var endpointName = _endpointRepository.GetNodeNameWrapper(new List<byte[]> { usbrSession.EndpointId }).SingleOrDefault();
            // The name lookup takes a one-element list; SingleOrDefault yields null if nothing
            // comes back, which is later replaced by an empty string, and throws if more than one
            // name comes back.
            UsbrImageMetadata isoImageMetadata = null;
            // Image metadata is fetched only for nonzero ids; a missing record leaves the variable
            // null, which becomes an empty file name in the response.
            if (usbrSession.UsbrImageIdIso != ZeroBytesImageId)
            {
                isoImageMetadata = await _usbrManagementRepository.GetImageMetadataByIdAsync(tenantId, usbrSession.UsbrImageIdIso);
            }
            UsbrImageMetadata imgImageMetadata = null;
            if (usbrSession.UsbrImageIdImg != ZeroBytesImageId)
            {
                imgImageMetadata = await _usbrManagementRepository.GetImageMetadataByIdAsync(tenantId, usbrSession.UsbrImageIdImg);
            }

            // The returned user name is passed through unchanged, with no fallback if the lookup
            // finds nothing.
            var username = await _userRepository.GetUserNameByUserId(usbrSession.UserId);

            return CreateUsbrSessionMetadata(usbrSession, isoImageMetadata, imgImageMetadata, endpointName ?? string.Empty, username);
        }

        /// <summary>
        /// Creates the UsbrSessionMetadata from the db record.
        /// </summary>
        private UsbrSessionMetadata CreateUsbrSessionMetadata(UsbrSession usbrSession, UsbrImageMetadata isoImageMetadata, UsbrImageMetadata imgImageMetadata, string endpointName, string userName)
        {
            // calculate session duration
            var duration = 0;
            // Without a StartTime the duration stays 0.
            if (usbrSession.StartTime.HasValue)
            {
                // A Connected session is measured up to now; any other state is measured up to
                // LastUpdate. Example: StartTime 10:00:00, LastUpdate 10:02:30.8 and state
                // DisconnectedByUser give 150.8 seconds, truncated to 150. A negative span, with
                // LastUpdate before StartTime, is clamped to 0 on the next line.
                var sessionDuration = usbrSession.SessionState == UsbrSessionState.Connected
                    ? DateTime.UtcNow - usbrSession.StartTime.Value
                    : usbrSession.LastUpdate - usbrSession.StartTime.Value;

                // to prevent overflow in any case --> cast to int is greater than int.maxvalue
                duration = (int)sessionDuration.TotalSeconds < 0 ? 0 : (int)sessionDuration.TotalSeconds;
            }

            // calculate idle time duration
            var idleTime = 0;
            // Idle time is computed only when the row is flagged idle, measured from LastUpdate to
            // now and clamped at 0 like the duration; otherwise it stays 0.
            if (usbrSession.IsIdle)
            {
                var sessionIdleTime = DateTime.UtcNow - usbrSession.LastUpdate;
                // to prevent overflow in any case --> cast to int is greater than int.maxvalue
                idleTime = (int)sessionIdleTime.TotalSeconds < 0 ? 0 : (int)sessionIdleTime.TotalSeconds;
            }

            // The endpoint id is returned in hex, the same form the start request accepts, while
            // the image ids are copied as stored.
            return new UsbrSessionMetadata
            {
                UsbrSessionId = usbrSession.UsbrSessionId,
                EndpointId = _emaUtils.ByteArrayToHex(usbrSession.EndpointId),
                EndpointName = endpointName,
                UsbrImageIsoId = usbrSession.UsbrImageIdIso,
                UsbrImageImgId = usbrSession.UsbrImageIdImg,
                UsbrImageIsoName = isoImageMetadata != null ? isoImageMetadata.FileName : string.Empty,
                UsbrImageImgName = imgImageMetadata != null ? imgImageMetadata.FileName : string.Empty,
                Status = usbrSession.SessionState.ToString(), // convert the enum to the string in the API
                LastUpdated = usbrSession.LastUpdate,
                UserId = usbrSession.UserId,
                Username = userName,
                IdleTimeSeconds = idleTime,
                SessionDurationSeconds = duration
            };
        }

        /// <summary>
        /// Returns AMT Profile object associated with the endpoint ID
        /// </summary>
        private AMTProfile GetAmtProfileFromAmtSetup(Guid tenantId, byte[] endpointId)
        {
            // Read the manual setup values
            var setupPerformed = _amtSetupRepository.ReadDbValues(endpointId, SetupType.Manual);

            // Only the manual setup record is read; with no record or no profile id the method
            // returns null, which the start action treats as no IDER restriction.
            if (setupPerformed == null || !setupPerformed.AmtProfileId.HasValue)
            {
                return null;
            }

            // Fetch the AMT Profile object based on the ID from AMTSetup object
            var amtProfileId = setupPerformed.AmtProfileId.Value;
            // The profile is looked up within the caller's tenant.
            var operationResult = _amtProfileRepository.GetAMTProfileById(tenantId, amtProfileId);
            if (!operationResult.Success)
            {
                // A failed lookup throws a plain Exception carrying the repository message; in the
                // start action it reaches the catch and yields 500.
                throw new Exception(operationResult.Message);
            }

            // Result is cast directly to AMTProfile; a result of any other type would throw
            // InvalidCastException.
            return (AMTProfile)operationResult.Result;
        }

        /// <summary>
        /// Checks for conflict by checking active USBR session for the given endpoint ID
        /// </summary>
        private async Task<bool> EndpointHasActiveUsbrSession(byte[] endpointId)
        {
            // All of the endpoint's sessions are fetched and filtered here rather than in the
            // repository.
            var usbrSessions = await _usbrSessionRepository.GetUsbrSessionByEndpointId(endpointId);
            // Connected and Initialized count as active, the same pair IsUsbrSlotAvailable counts;
            // an endpoint with no sessions gives false.
            return usbrSessions.Any(usbrSession => usbrSession.SessionState == UsbrSessionState.Connected || usbrSession.SessionState == UsbrSessionState.Initialized);
        }

        /// <summary>
        /// Checks if a USBR Slot is available for the given tenant
        /// </summary>
        private async Task<bool> IsUsbrSlotAvailable(Guid tenantId)
        {
            // Get the USBR slot limit from the server settings
            var maxUsbrSlotCountPerTenant = int.Parse(
                await _manageabilityServerSettings.GetSettingKeyValueAsync(ManageabilityServer, MaxUsbrSlotCountPerTenant));

            // Now try to get all the USBR sessions with the given tenant ID
            var activeUsbrSessions = await _usbrSessionRepository.GetUsbrSessionsByTenantId(tenantId);

            // The int.Parse above throws on a missing or non-numeric setting; in the start action
            // that becomes a 500 response.
            var count = 0;
            // count the active sessions; a slot is available while the count stays below the limit
            foreach (var activeSession in activeUsbrSessions)
            {
                // Sessions in any other state, including every disconnected state, do not count
                // against the limit.
                if (activeSession.SessionState == UsbrSessionState.Connected ||
                    activeSession.SessionState == UsbrSessionState.Initialized)
                {
                    count++;
                }
            }

            // Example: limit 3 with sessions Connected, Initialized and DisconnectedByUser counts
            // 2, so 3 - 2 = 1 > 0 and a slot is free; with three active sessions, 0 > 0 is false.
            // A limit of 0 or less never allows a session.
            return (maxUsbrSlotCountPerTenant - count) > 0;
        }
    }
}
