/*
 * Serves the HTTP API for USBR sessions: starting one on an endpoint, stopping one, reading one by
 * id, and listing the sessions the caller may see. Starting runs a fixed chain of request,
 * endpoint, permission, image, routability, AMT profile, firmware and capacity checks. Only after
 * all of them pass does it send a start signal and poll the session repository for the new row.
 * Stopping sends a stop signal for a live session and polls until a disconnect state appears or
 * five seconds pass. Every action turns stored sessions into UsbrSessionMetadata through one
 * shared helper, and each catch logs unexpected exceptions and answers 500.
 */
using MeshWebCore.WebApi.Filters;
using MeshWebCore.WebApi.Helpers;
using MeshWebCore.WebApi.Loggers;
using MeshWebCore.WebApi.Models;
using MeshWebCore.WebApi.Models.Repositories;
using MeshWebCore.WebApi.PermissionsValidators;
using MeshServersCommon;
using MeshServersCommon.code;
using MeshServersCommon.code.BlastMessage;
using MeshServersCommon.code.DB.Managers;
using MeshServersCommon.code.DB.Models;
using MeshServersCommon.code.DB.Repositories;
using static MeshServersCommon.code.Globals;
using MeshServersCommon.code.Logging;
using MeshServersCommon.Manageability.AMT.Profiles;
using static MeshServersCommon.MeshDatabase;
using MeshServersCommon.UserRoleSystem.Repositories;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Security;
using System.Threading.Tasks;
using System.Web.Http;
using System.Web.Http.Description;
using MeshServersCommon.code.AccessRight.Model;
using IEndpointRepository = MeshWebCore.WebApi.Models.Repositories.IEndpointRepository;

namespace MeshWebCore.WebApi.Controllers
{

    [RouteMultiPrefix("api/v14/usbr/sessions")]
    [RouteMultiPrefix("api/latest/usbr/sessions")]
    public class UsbrSessionsController : ApiController
    {
        private readonly ICallerInfoHelper _callerInfoHelper;
        private readonly IEmaAuditLogger _emaAuditLogger;
        /// <summary>
        /// Set once in the constructor and written as ExecutionStartTimeUtc in every audit entry,
        /// so the logged start is when this controller instance was built.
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
        /// Section and key read by IsUsbrSlotAvailable; the stored value must parse as an int, or
        /// int.Parse throws and the start request ends in the catch with a 500.
        /// </summary>
        private const string ManageabilityServer = "ManageabilityServer";
        private const string MaxUsbrSlotCountPerTenant = "MaxUsbrSlotCountPerTenant";
        /// <summary>
        /// Upper bound for the polling loops in start and stop; with the 500 ms interval this
        /// allows about ten reads of the session row before the loop gives up.
        /// </summary>
        private const short MaxPollUsbrSessionStatusSeconds = 5;
        /// <summary>
        /// An image id of 0 means no image for that slot: start rejects a request where both ids
        /// are 0, and metadata building skips the lookup for a 0 id.
        /// </summary>
        private const short ZeroBytesImageId = 0;
        private const short PollSessionStatusIntervalInMilliseconds = 500;

        /// <summary>
        /// Right required on the endpoint by every action; it is passed to
        /// DoesUserHaveRightsOnEndpoint for start, stop, get and each session in the list.
        /// </summary>
        private readonly AccessRights _accessRightsWithUsbrAccess = new AccessRights(false) { HasUsbrAccess = true };

        public UsbrSessionsController(ICallerInfoHelper callerInfoHelper, IEmaAuditLogger emaAuditLogger, IEndpointOperationsPermissionsValidator endpointOperationRequestsPermissionsValidator,
            IEndpointRepository endpointRepository, IAmtSetupRepository amtSetupRepository, IAMTProfileRepository amtProfileRepository, IEmaUtils emaUtils,
            IUsbrManagementRepository usbrManagementRepository, IUsbrSessionRepository usbrSessionRepository, IServerSettingManager manageabilityServerSettings, IUsbrSessionWebApiRepository usbrSessionWebApiRepository, IUserRepository userRepository, IFileUploadsRepository fileUploadsRepository)
        {
            _callerInfoHelper = callerInfoHelper;
            _emaAuditLogger = emaAuditLogger;
            _permissionsValidator = endpointOperationRequestsPermissionsValidator;
            _endpointRepository = endpointRepository;
            _amtSetupRepository = amtSetupRepository;
            _amtProfileRepository = amtProfileRepository;
            _emaUtils = emaUtils;
            _execStartTime = DateTime.UtcNow;
            _usbrManagementRepository = usbrManagementRepository;
            _usbrSessionRepository = usbrSessionRepository;
            _manageabilityServerSettings = manageabilityServerSettings;
            _usbrSessionWebApiRepository = usbrSessionWebApiRepository;
            _userRepository = userRepository;
            _fileUploadsRepository = fileUploadsRepository;
        }

        /// <summary>
        /// Checks run in a set order, cheap input checks first and repository lookups after, and
        /// the start signal is sent only once every one has passed; each failure returns its own
        /// ErrorCode with 400, 403, 404 or 409.
        /// </summary>
        [Route("")]
        [ResponseType(typeof(UsbrSessionMetadata))]
        [HttpPost]
        [BuiltInRoleAuthorizationFilter(RolesRepository.RoleEnum.TenantAdministrator, RolesRepository.RoleEnum.EndpointGroupsCreator, RolesRepository.RoleEnum.EndpointGroupsUser)]
        [ScopeAuthorizationFilter(CC_ScopeEnum.EndpointManager)]
        public async Task<IHttpActionResult> StartUsbrSession(UsbrStartSessionData usbrStartSessionRequestModel)
        {
            // Resolved before the try so the catch can log with callerInfo.userId; an exception
            // thrown by this call is not caught by this method.
            var callerInfo = _callerInfoHelper.GetCallerUserInfo(this.RequestContext.Principal.Identity);
            try
            {
                // A null body is checked separately from ModelState so it gets its own error code
                // instead of the generic model-state response.
                if (usbrStartSessionRequestModel == null)
                {
                    return BadRequest(ExtendedError.Create(ErrorCode.MODEL_CANNOT_BE_NULL_400).ToString());
                }

                if (!this.ModelState.IsValid)
                {
                    return BadRequest(this.ModelState);
                }

                // Validate Endpoint Id
                if (!_emaUtils.IsValidEndpointId(usbrStartSessionRequestModel.EndpointId))
                {
                    WebApiLogger.GetNLogger(callerInfo.userId).Debug(usbrStartSessionRequestModel.EndpointId + " is not a valid Endpoint ID.");
                    return BadRequest(ExtendedError.Create(ErrorCode.ENDPOINTID_PARAMETER_INVALID_400).ToString());
                }
                // From here on the byte form of the id is used for repository and permission
                // calls, while the original hex string goes into logs and the audit ResourceId.
                var endpointIdBytes = _emaUtils.HexToByteArray(usbrStartSessionRequestModel.EndpointId);

                // Validate that the device exist in the database, device id invalid if it doesn't exist in the database
                if (!await _endpointRepository.Exists(endpointIdBytes))
                {
                    WebApiLogger.GetNLogger(callerInfo.userId).Debug(usbrStartSessionRequestModel.EndpointId + " doesnot exist.");
                    return BadRequest(ExtendedError.Create(ErrorCode.ENDPOINTID_PARAMETER_INVALID_400).ToString());
                }

                // Validate the caller has permissions to use USBR on the endpoint
                if (!_permissionsValidator.DoesUserHaveRightsOnEndpoint(callerInfo, endpointIdBytes, _accessRightsWithUsbrAccess))
                {
                    WebApiLogger.GetNLogger(callerInfo.userId).Debug(string.Format("{0} doesn't have execute permissions on {1}", callerInfo.userId, usbrStartSessionRequestModel.EndpointId));
                    // Existence is checked before permissions, so an unknown id gets 400 and a
                    // known id without USBR rights gets 403.
                    return ResponseMessage(Request.CreateErrorResponse(HttpStatusCode.Forbidden, ExtendedError.Create(ErrorCode.USBR_START_SESSION_NOT_ALLOWED_403).ToString()));
                }

                // Define the TenantId for the session
                var tenantId = callerInfo.tenantId.Value;

                // Validate the inputs: at least one of the ISO and IMG image ids must be set
                if (usbrStartSessionRequestModel.UsbrImageImgId == ZeroBytesImageId
                    && usbrStartSessionRequestModel.UsbrImageIsoId == ZeroBytesImageId)
                {
                    return BadRequest(ExtendedError.Create(ErrorCode.INVALID_USBRIMAGEIDIMG_AND_USBRIMAGEIDISO_400).ToString());
                }

                // Validate the ISO image if one was requested
                if (usbrStartSessionRequestModel.UsbrImageIsoId != ZeroBytesImageId)
                {
                    // Validate that the ISO image id is attached to an existing image metadata
                    var usbrImageMetadata = await _usbrManagementRepository.GetImageMetadataByIdAsync(tenantId, usbrStartSessionRequestModel.UsbrImageIsoId);

                    // The lookup takes the caller's tenant id along with the image id; no metadata
                    // means 400 with the ISO-specific code.
                    if (usbrImageMetadata == null)
                    {
                        return BadRequest(ExtendedError.Create(ErrorCode.USBR_ISO_IMAGE_ID_DOESNT_EXIST_400).ToString());
                    }

                    // Validate that the file exists on disk
                    var fileExistsOnDisk = await _fileUploadsRepository.CheckIfUsbrImageExistsOnDiskAsync(callerInfo.tenantId.ToString(), usbrImageMetadata.FileName);
                    // Metadata alone is not enough: the file named in it must also be found on
                    // disk for the tenant, and a missing file gives 404 rather than 400.
                    if (!fileExistsOnDisk)
                    {
                        return ResponseMessage(Request.CreateErrorResponse(HttpStatusCode.NotFound, ExtendedError.Create(ErrorCode.FILE_NOT_ON_DISK_404).ToString()));
                    }
                }

                // Validate the IMG image if one was requested
                if (usbrStartSessionRequestModel.UsbrImageImgId != ZeroBytesImageId)
                {
                    // Same two-step check as the ISO branch, metadata and then file on disk, but
                    // with the IMG-specific error code.
                    var usbrImageMetadata = await _usbrManagementRepository.GetImageMetadataByIdAsync(tenantId, usbrStartSessionRequestModel.UsbrImageImgId);
                    if (usbrImageMetadata == null)
                    {
                        return BadRequest(ExtendedError.Create(ErrorCode.USBR_IMG_IMAGE_ID_DOESNT_EXIST_400).ToString());
                    }

                    // Validate that the img file exists on disk
                    var fileExistsOnDisk = await _fileUploadsRepository.CheckIfUsbrImageExistsOnDiskAsync(callerInfo.tenantId.ToString(), usbrImageMetadata.FileName);
                    if (!fileExistsOnDisk)
                    {
                        return ResponseMessage(Request.CreateErrorResponse(HttpStatusCode.NotFound, ExtendedError.Create(ErrorCode.FILE_NOT_ON_DISK_404).ToString()));
                    }
                }

                // Validate the endpoint is routable
                var endpoint = await _endpointRepository.GetEndpointByIdAsync(endpointIdBytes);
                // Routable means CIRA-connected or having at least one neighbor. Example: not
                // CIRA-connected with 0 neighbors gives 400, not CIRA-connected with 2 neighbors
                // passes. The endpoint was confirmed to exist above, so its fields are read
                // directly.
                if (!endpoint.IsCiraConnected && endpoint.NeighborsCount <= 0)
                {
                    return BadRequest(ExtendedError.Create(ErrorCode.ENDPOINT_NOT_ROUTABLE_400).ToString());
                }

                // Validate that USBR is enabled
                var amtProfile = GetAmtProfileFromAmtSetup(tenantId, endpointIdBytes);
                // A null profile, meaning no manual setup or no profile id, does not block the
                // start; only a profile whose IDEREnabled is false returns 409.
                if (amtProfile != null && !amtProfile.ManagementInterfacesSettings.IDEREnabled)
                {
                    return ResponseMessage(Request.CreateErrorResponse(HttpStatusCode.Conflict, ExtendedError.Create(ErrorCode.USBR_DISABLED_409).ToString()));
                }

                // Validate the Firmware Version supports USBR when CIRA is enabled on the endpoint
                if (endpoint.MEInfo.CiraEnabled && !_endpointRepository.IsValidFirmwareForUsbrWithCira(endpoint.MEInfo.MEVersion))
                {
                    // Only endpoints with CIRA enabled in their ME info go through the firmware
                    // check; the version rule itself is in IsValidFirmwareForUsbrWithCira.
                    return ResponseMessage(Request.CreateErrorResponse(HttpStatusCode.Conflict, ExtendedError.Create(ErrorCode.FW_VERSION_NOT_SUPPORTED_WITH_CIRA_AND_USBR_409).ToString()));
                }

                // Validate if there's other USBR session in progress on the same endpoint
                var endpointHasActiveUsbrSession = await EndpointHasActiveUsbrSession(endpointIdBytes);
                if (endpointHasActiveUsbrSession)
                {
                    return ResponseMessage(Request.CreateErrorResponse(HttpStatusCode.Conflict, ExtendedError.Create(ErrorCode.ENDPOINT_HAS_ACTIVE_USBR_SESSION_409).ToString()));
                }

                // check if another USBR session can be started
                var isUsbrSlotAvailable = await IsUsbrSlotAvailable(tenantId);
                // Tenant-wide limit taken from server settings; see IsUsbrSlotAvailable for how
                // free slots are counted.
                if (!isUsbrSlotAvailable)
                {
                    return ResponseMessage(Request.CreateErrorResponse(HttpStatusCode.Conflict, ExtendedError.Create(ErrorCode.USBR_SLOT_NOT_AVAILABLE_409).ToString()));
                }

                // create an usbr session id
                var usbrSessionId = Guid.NewGuid();

                // send the service request to start the Usbr Session
                var usbrStartData = new UsbrStartData
                {
                    UsbrSessionId = usbrSessionId,
                    EndpointId = endpointIdBytes,
                    StartMode = (short)usbrStartSessionRequestModel.StartMode,
                    UsbrImageImgId = usbrStartSessionRequestModel.UsbrImageImgId,
                    UsbrImageIsoId = usbrStartSessionRequestModel.UsbrImageIsoId,
                    UserId = callerInfo.userId
                };

                // The session id is generated here and sent in the signal; the call is not awaited
                // and its result is not used, so the polling below finds the session only by this
                // id.
                _usbrSessionWebApiRepository.SendUsbrStartSessionSignal(usbrStartData);

                // Each pass sleeps 500 ms and then reads the row, leaving early once the row
                // exists and has moved past Initialized, and otherwise stopping after 5 s.
                // Example: the row appears Initialized at 1 s and turns Connected at 2.3 s, so the
                // loop exits on the read at about 2.5 s. A row still Initialized at 5 s is
                // returned with 200.
                var startTime = DateTime.UtcNow;
                UsbrSession usbrSession;
                do
                {
                    System.Threading.Thread.Sleep(PollSessionStatusIntervalInMilliseconds);
                    usbrSession = await _usbrSessionRepository.GetUsbrSessionById(usbrSessionId);
                    if (usbrSession != null && usbrSession.SessionState != UsbrSessionState.Initialized)
                    {
                        break;
                    }
                } while ((DateTime.UtcNow - startTime).TotalSeconds < MaxPollUsbrSessionStatusSeconds);

                // Null only when no read in the window found the row; a row left in Initialized is
                // not treated as an error.
                if (usbrSession == null)
                {
                    WebApiLogger.GetNLogger(callerInfo.userId).Error($"Cannot get USBR session status entry for session id {usbrSessionId}.");
                    return InternalServerError();
                }

                // Built from the last polled session, so the response shows whatever state the
                // loop ended on.
                var usbrSessionMetadata = await PrepareAndGetUsbrSessionMetadataAsync(usbrSession, tenantId).ConfigureAwait(false);

                // record audit log
                var httpCallerInfo = _emaAuditLogger.GetHttpCallerInfo(Request);
                // ResourceName joins the action and the new session id, and ResourceId is the
                // endpoint id string exactly as the client sent it.
                await _emaAuditLogger.LogAuditAsync(new EmaAuditLogEntry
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
                    Event = "User '" + callerInfo.userName + "' started Usbr session",
                    ExecutionStartTimeUtc = _execStartTime, ExecutionEndTimeUtc = DateTime.UtcNow
                });

                return Ok(usbrSessionMetadata);
            }
            catch (Exception e)
            {
                // Ends here as a 500: any exception in the try, including the one
                // GetAmtProfileFromAmtSetup throws on a failed profile read and an int.Parse
                // failure on the slot setting.
                WebApiLogger.GetNLogger(callerInfo.userId).Error(e, "Unexpected error occurred.");
                return InternalServerError();
            }
        }

        [Route("{usbrSessionId?}/stop")]
        [ResponseType(typeof(UsbrSessionMetadata))]
        [HttpPost]
        [BuiltInRoleAuthorizationFilter(RolesRepository.RoleEnum.TenantAdministrator, RolesRepository.RoleEnum.EndpointGroupsCreator, RolesRepository.RoleEnum.EndpointGroupsUser)]
        [ScopeAuthorizationFilter(CC_ScopeEnum.EndpointManager)]
        public async Task<IHttpActionResult> StopUsbrSession(string usbrSessionId = null)
        {
            // The route segment is optional, so a request with no session id reaches this check
            // and gets the session-specific 400.
            if (string.IsNullOrEmpty(usbrSessionId))
            {
                return BadRequest(ExtendedError.Create(ErrorCode.USBR_SESSION_PARAMETER_INVALID_400).ToString());
            }

            var callerInfo = _callerInfoHelper.GetCallerUserInfo(this.RequestContext.Principal.Identity);
            // Both the empty check and the Guid parse sit outside the try, so they answer 400
            // without touching the repository.
            if (!Guid.TryParse(usbrSessionId, out var usbrSessionGuid))
            {
                return BadRequest(ExtendedError.Create(ErrorCode.USBR_SESSION_PARAMETER_INVALID_400).ToString());
            }

            try
            {
                // The session is read before the permission check because the endpoint to check
                // comes from the stored session; the request carries only the session id.
                var usbrSession = await _usbrSessionRepository.GetUsbrSessionById(usbrSessionGuid);
                if (usbrSession == null)
                {
                    return NotFound();
                }

                // Validate the caller has permissions to use USBR on the endpoint
                if (!_permissionsValidator.DoesUserHaveRightsOnEndpoint(callerInfo, usbrSession.EndpointId, _accessRightsWithUsbrAccess))
                {
                    WebApiLogger.GetNLogger(callerInfo.userId).Debug(string.Format("{0} doesn't have execute permissions on {1}", callerInfo.userId, usbrSession.EndpointId));
                    return ResponseMessage(Request.CreateErrorResponse(HttpStatusCode.Forbidden, ExtendedError.Create(ErrorCode.USBR_STOP_SESSION_NOT_ALLOWED_403).ToString()));
                }

                // Only an Initialized or Connected session gets a stop signal. In any other state
                // the stored session is returned unchanged, still with an audit entry and 200.
                if (usbrSession.SessionState == UsbrSessionState.Initialized || usbrSession.SessionState == UsbrSessionState.Connected)
                {
                    // send the service request to stop the Usbr Session
                    var usbrStopData = new UsbrStopData
                    {
                        UsbrSessionId = usbrSession.UsbrSessionId,
                        UserId = usbrSession.UserId
                    };

                    // The stop data carries the session owner's UserId, not the caller's; the
                    // caller's identity goes only into the audit entry below.
                    _usbrSessionWebApiRepository.SendUsbrStopSessionSignal(usbrStopData);

                    var startTime = DateTime.UtcNow;
                    var sessionIsToBeTerminated = false;
                    // The flag and the elapsed time are tested before each sleep, and <= lets this
                    // loop make one more read than the start loop. After 5 s without a disconnect
                    // state, the last read session is still used for the response.
                    while (!sessionIsToBeTerminated && (DateTime.UtcNow - startTime).TotalSeconds <= MaxPollUsbrSessionStatusSeconds)
                    {
                        System.Threading.Thread.Sleep(PollSessionStatusIntervalInMilliseconds);
                        usbrSession = await _usbrSessionRepository.GetUsbrSessionById(usbrSessionGuid);

                        // States not listed here, such as Initialized and Connected, leave the flag
                        // false, so polling continues.
                        switch (usbrSession.SessionState)
                        {
                            case UsbrSessionState.ConnectionDroppedMaxSessions:
                            case UsbrSessionState.DisconnectedByUser:
                            case UsbrSessionState.DisconnectedDueToError:
                            case UsbrSessionState.DisconnectedDueToIdleTimeout:
                            case UsbrSessionState.DisconnectedDueToUserConsent:
                                // Any of these disconnect states ends polling, including ones not
                                // caused by this request, such as an idle timeout or a dropped
                                // connection.
                                sessionIsToBeTerminated = true;
                                break;
                        }
                    }
                }

                // The tenant id is used only for the image name lookups while building the
                // metadata.
                var tenantId = callerInfo.tenantId.Value;
                var usbrSessionMetadata = await PrepareAndGetUsbrSessionMetadataAsync(usbrSession, tenantId).ConfigureAwait(false);

                // record audit log
                var httpCallerInfo = _emaAuditLogger.GetHttpCallerInfo(Request);
                // The request has only a session id, so the endpoint bytes from the session are
                // turned back into hex for ResourceId and also stored raw in ArgumentId.
                await _emaAuditLogger.LogAuditAsync(new EmaAuditLogEntry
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
                    Event = "User '" + callerInfo.userName + "' stopped Usbr session",
                    ExecutionStartTimeUtc = _execStartTime, ExecutionEndTimeUtc = DateTime.UtcNow,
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
        /// Same empty and Guid checks as stop, but here the parse is inside the try, and reading a
        /// session writes no audit entry.
        /// </summary>
        [Route("{usbrSessionId?}")]
        [ResponseType(typeof(UsbrSessionMetadata))]
        [HttpGet]
        [BuiltInRoleAuthorizationFilter(RolesRepository.RoleEnum.TenantAdministrator, RolesRepository.RoleEnum.EndpointGroupsCreator, RolesRepository.RoleEnum.EndpointGroupsUser)]
        [ScopeAuthorizationFilter(CC_ScopeEnum.TenantManager, CC_ScopeEnum.EndpointManager)]
        public async Task<IHttpActionResult> GetUsbrSessionById(string usbrSessionId = null)
        {
            if (string.IsNullOrEmpty(usbrSessionId))
            {
                return BadRequest(ExtendedError.Create(ErrorCode.USBR_SESSION_PARAMETER_INVALID_400).ToString());
            }

            var callerInfo = _callerInfoHelper.GetCallerUserInfo(this.RequestContext.Principal.Identity);
            try
            {
                if (!Guid.TryParse(usbrSessionId, out var usbrSessionGuid))
                {
                    return BadRequest(ExtendedError.Create(ErrorCode.USBR_SESSION_PARAMETER_INVALID_400).ToString());
                }

                var usbrSession = await _usbrSessionRepository.GetUsbrSessionById(usbrSessionGuid);

                if (usbrSession == null)
                {
                    return NotFound();
                }

                // Validate the caller has permissions to use USBR on the endpoint
                if (!_permissionsValidator.DoesUserHaveRightsOnEndpoint(callerInfo, usbrSession.EndpointId, _accessRightsWithUsbrAccess))
                {
                    // Unlike stop, this 403 carries no ExtendedError body.
                    return StatusCode(HttpStatusCode.Forbidden);
                }
                var tenantId = callerInfo.tenantId.Value;
                var usbrSessionMetadata = await PrepareAndGetUsbrSessionMetadataAsync(usbrSession, tenantId).ConfigureAwait(false);

                return Ok(usbrSessionMetadata);
            }
            catch (Exception e)
            {
                WebApiLogger.GetNLogger(callerInfo.userId).Error(e, "Unexpected error occured.");
                return InternalServerError();
            }
        }

        /// <summary>
        /// Without the status query parameter every session from GetUsbrSession is listed; with it
        /// the repository filters by that state.
        /// </summary>
        [Route("")]
        [ResponseType(typeof(List<UsbrSessionMetadata>))]
        [HttpGet]
        [BuiltInRoleAuthorizationFilter(RolesRepository.RoleEnum.TenantAdministrator, RolesRepository.RoleEnum.EndpointGroupsCreator, RolesRepository.RoleEnum.EndpointGroupsUser)]
        [ScopeAuthorizationFilter(CC_ScopeEnum.TenantManager, CC_ScopeEnum.EndpointManager)]
        public async Task<IHttpActionResult> GetUsbrSessionData(UsbrSessionState? status = null)
        {
            var callerInfo = _callerInfoHelper.GetCallerUserInfo(this.RequestContext.Principal.Identity);
            try
            {
                List<UsbrSession> usbrSessions;
                if (status == null)
                {
                    usbrSessions = await _usbrSessionRepository.GetUsbrSession();
                }
                else
                {
                    usbrSessions = await _usbrSessionRepository.GetUsbrSessionByState((UsbrSessionState)status);
                }

                // Sessions are filtered in memory with one permission check per session, and the
                // ones the caller cannot use are dropped without error. When none remain, the
                // response is 200 with an empty list.
                var usbrSessionsIfUserHasAccess = usbrSessions.Select(session => new
                {
                    session,
                    callerHasAccess = _permissionsValidator.DoesUserHaveRightsOnEndpoint(callerInfo, session.EndpointId, _accessRightsWithUsbrAccess)
                })
                    .Where(c => c.callerHasAccess)
                    .Select(c => c.session).ToList();

                var tenantId = callerInfo.tenantId.Value;
                var usbrSessionMetadataList = new List<UsbrSessionMetadata>();

                // Metadata is built one session at a time with sequential awaits, so the output
                // keeps the order of the filtered list.
                foreach (var usbrSession in usbrSessionsIfUserHasAccess)
                {
                    var usbrSessionMetadata = await PrepareAndGetUsbrSessionMetadataAsync(usbrSession, tenantId).ConfigureAwait(false);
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
        /// Shared by all four actions: it looks up the endpoint name, the ISO and IMG file names
        /// and the owner's user name, then hands them to CreateUsbrSessionMetadata.
        /// </summary>
        private async Task<UsbrSessionMetadata> PrepareAndGetUsbrSessionMetadataAsync(UsbrSession usbrSession, Guid tenantId)
        {
            // One id is wrapped in a list; SingleOrDefault gives null when no name comes back, and
            // that null becomes an empty string in the call below.
            var endpointName = _endpointRepository.GetNodeNameWrapper(new List<byte[]> { usbrSession.EndpointId }).SingleOrDefault();

            UsbrImageMetadata isoImageMetadata = null;
            // A 0 id skips the lookup and leaves the metadata null, which
            // CreateUsbrSessionMetadata turns into an empty image name.
            if (usbrSession.UsbrImageIdIso != ZeroBytesImageId)
            {
                isoImageMetadata = await _usbrManagementRepository.GetImageMetadataByIdAsync(tenantId, usbrSession.UsbrImageIdIso);
            }

            UsbrImageMetadata imgImageMetadata = null;
            if (usbrSession.UsbrImageIdImg != ZeroBytesImageId)
            {
                imgImageMetadata = await _usbrManagementRepository.GetImageMetadataByIdAsync(tenantId, usbrSession.UsbrImageIdImg);
            }

            // Passed on as returned, with no fallback applied.
            var userName = await _userRepository.GetUserNameByUserId(usbrSession.UserId);
            var usbrSessionMetadata = CreateUsbrSessionMetadata(usbrSession, isoImageMetadata, imgImageMetadata, endpointName ?? string.Empty, userName);
            return usbrSessionMetadata;
        }

        private UsbrSessionMetadata CreateUsbrSessionMetadata(UsbrSession usbrSession, UsbrImageMetadata isoImageMetadata, UsbrImageMetadata imgImageMetadata, string endpointName, string userName)
        {
            // No start time gives 0. A Connected session is measured up to now; any other state is
            // measured up to LastUpdate. Example: start at t=0 and LastUpdate at t=200 s on a
            // disconnected session gives 200. A negative span is clamped to 0.
            var sessionDurationSeconds = 0;

            if (usbrSession.StartTime != null)
            {
                var sessionDuration = usbrSession.SessionState == UsbrSessionState.Connected
                    ? DateTime.UtcNow - usbrSession.StartTime.Value
                    : usbrSession.LastUpdate - usbrSession.StartTime.Value;
                sessionDurationSeconds = (int)sessionDuration.TotalSeconds < 0 ? 0 : (int)sessionDuration.TotalSeconds;
            }

            var idleTimeSeconds = 0;
            // Only IsIdle true counts; false or null leaves 0. Idle time runs from LastUpdate to
            // now, so a LastUpdate 90 s ago gives 90, and a negative span is clamped to 0.
            if (usbrSession.IsIdle == true)
            {
                var idleTime = DateTime.UtcNow - usbrSession.LastUpdate;
                idleTimeSeconds = (int)idleTime.TotalSeconds < 0 ? 0 : (int)idleTime.TotalSeconds;
            }

            var usbrSessionMetadata = new UsbrSessionMetadata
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
                SessionDurationSeconds = sessionDurationSeconds,
            };

            return usbrSessionMetadata;
        }

        /// <summary>
        /// Only the Manual setup record is consulted. A missing record or a null profile id returns
        /// null, which the start action lets through.
        /// </summary>
        private AMTProfile GetAmtProfileFromAmtSetup(Guid tenantId, byte[] endpointId)
        {
            var amtSetup = _amtSetupRepository.ReadDbValues(endpointId, SetupType.Manual);
            if (amtSetup == null || amtSetup.AmtProfileId == null)
            {
                return null;
            }
            int amtProfileId = (int)amtSetup.AmtProfileId;
            var readAmtProfileResult = _amtProfileRepository.GetAMTProfileById(tenantId, amtProfileId);
            if (!readAmtProfileResult.Success)
            {
                // The repository message becomes the exception text, and StartUsbrSession's catch
                // turns it into a 500.
                throw new Exception(readAmtProfileResult.Message);
            }
            return (AMTProfile)readAmtProfileResult.Result;
        }

        private async Task<bool> EndpointHasActiveUsbrSession(byte[] endpointId)
        {
            var endpointSessions = await _usbrSessionRepository.GetUsbrSessionByEndpointId(endpointId);
            // Active means Initialized or Connected, the same pair stop treats as live and
            // IsUsbrSlotAvailable counts as occupying a slot.
            return endpointSessions.Any(usbrSession => usbrSession.SessionState == UsbrSessionState.Connected || usbrSession.SessionState == UsbrSessionState.Initialized);
        }

        private async Task<bool> IsUsbrSlotAvailable(Guid tenantId)
        {
            // The setting is read on every call, so a change to it applies to the next start
            // request.
            var maxUsbrSlotCountPerTenant = int.Parse(await _manageabilityServerSettings.GetSettingKeyValueAsync(ManageabilityServer, MaxUsbrSlotCountPerTenant));

            var tenantSessions = await _usbrSessionRepository.GetUsbrSessionsByTenantId(tenantId);
            int tenantActiveSlotCount = 0;

            foreach (var usbrSession in tenantSessions)
            {
                if (usbrSession.SessionState == UsbrSessionState.Connected || usbrSession.SessionState == UsbrSessionState.Initialized)
                {
                    tenantActiveSlotCount++;
                }
            }

            // Example: a limit of 3 with 2 active sessions gives 1 > 0, so true; with 3 active it
            // is false. A limit of 0 or less is always false.
            return (maxUsbrSlotCountPerTenant - tenantActiveSlotCount) > 0;
        }
    }
}
