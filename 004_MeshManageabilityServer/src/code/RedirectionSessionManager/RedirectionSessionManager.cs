/*
 * Runs USB redirection sessions for endpoints and limits how many each tenant may hold at once.
 * StartSession checks the endpoint, user and image ids, reserves a tenant slot under a lock,
 * stores the session in memory and in the DB, and then starts a background task. That task opens a
 * mini router, starts the SDK redirection over the router's local port, and polls transfer
 * counters every loop interval until an SDK error, a cancel or an idle timeout ends it. The task's
 * finally block stops the SDK session and the router and frees the slot. StopSession,
 * StopAllSessions and Close only cancel tokens, and the task writes the final state.
 */
namespace MeshManageabilityServer.code.RedirectionSessionManager
{

    using System;
    using System.Collections.Concurrent;
    using System.Collections.Generic;
    using System.Threading;
    using System.Threading.Tasks;

    using MeshServersCommon;
    using MeshServersCommon.code;
    using MeshServersCommon.code.DB.Models;
    using MeshServersCommon.code.DB.Repositories;
    using MeshServersCommon.code.FileManagement;
    using static MeshServersCommon.code.Globals;
    using MeshServersCommon.code.MiniRouter;
    using static MeshServersCommon.SoftwareManager;

    using ManageabilityStack.code.AmtRedirect;

    /// <summary>
    /// Tracks each session in two places: a concurrent map by session id and a per-tenant list of
    /// endpoint hex strings that counts slots.
    /// </summary>
    public class RedirectionSessionManager : IRedirectionSessionManager
    {
        /// <summary>
        /// Bundles the constructor's dependencies, which are copied into readonly fields and not
        /// checked for null.
        /// </summary>
        public struct RedirectionRepositories
        {
            public IEndpointRepository EndpointRepository;
            public IUserRepository UserRepository;
            public IMiniRouterFactory MiniRouterFactory;
            public IUsbrSessionRepository UsbrSessionRepository;
            public IUsbrImageRepository UsbrImageRepository;

            public IEmaUtils EmaUtils;
            public ITimeProvider TimeProvider;
            public IFileSystemUtils FileSystemUtils;
        }

        /// <summary>
        /// The idle limit becomes a TimeSpan, and the loop interval is in seconds and is multiplied
        /// by 1000 for WaitOne.
        /// </summary>
        public struct RedirectionSettings
        {
            public int MaxUsbrSlotCountPerTenant;
            public int MaxUsbrIdleTimeInMinutes;
            public int UsbrRedirectionManagerLoopIntervalInSeconds;
            public int UsbrRedirectionThrottlingRateInMilliseconds;
            public string UsbrImagesRootDirectory;
            public string UsbrEmptyIsoPath;
        }

        /// <summary>
        /// A value type carried between polls, so GetNewSessionStatus returns a changed copy that
        /// the caller must assign back.
        /// </summary>
        private struct SessionStatus
        {
            public bool IsIdle;
            public bool IsIdleTimeout;
            public DateTime LastUpdate;
            public uint DataSent;
            public uint DataReceived;
        }

        /// <summary>
        /// Guards _sessionsInTenant; RemoveSession also takes it while removing from the concurrent
        /// map, so slot and map removal happen together.
        /// </summary>
        private readonly object _sessionCheckLock = new object();
        private readonly int _maxUsbrSlotCountPerTenant;
        private readonly TimeSpan _maxUsbrIdleTimeSpan;
        private readonly int _usbrRedirectionManagerLoopIntervalInSeconds;
        private readonly string _usbrImagesRootDirectory;
        private readonly string _usbrEmptyIsoPath;

        private readonly IRedirectionSession _redirectionSession;
        private readonly IEndpointRepository _endpointRepository;
        private readonly IUserRepository _userRepository;
        private readonly IMiniRouterFactory _miniRouterFactory;
        private readonly IUsbrSessionRepository _usbrSessionRepository;
        private readonly IUsbrImageRepository _usbrImageRepository;
        private readonly IEmaUtils _emaUtils;
        private readonly ITimeProvider _timeProvider;
        private readonly IFileSystemUtils _fileSystemUtils;

        // session occupancy per tenant. Updating of this need to use _sessionCheckLock.
        // <TenantId, <SessionKey>> where each list has size of _maxUsbrSlotCountPerTenant at most.
        private readonly Dictionary<Guid, List<string>> _sessionsInTenant;

        /// <summary>
        /// Holds a session from AddSession until RemoveSession; used for the duplicate-id check,
        /// for lookups by the background task, and for cancelling.
        /// </summary>
        private readonly ConcurrentDictionary<Guid, RedirectionSessionInfo> _activeRedirectionSession;

        // No DB op at finish if true.
        private bool _isFinalDbOpsSkipped;

        public RedirectionSessionManager(
            RedirectionSettings redirectionSettings,
            IRedirectionSession redirectionSession,
            RedirectionRepositories redirectionRepositories)
        {
            _maxUsbrSlotCountPerTenant = redirectionSettings.MaxUsbrSlotCountPerTenant;
            // For example 30 gives a 30-minute span; 90 gives 1 hour 30 minutes, since the
            // TimeSpan constructor carries excess minutes into hours.
            _maxUsbrIdleTimeSpan = new TimeSpan(0, redirectionSettings.MaxUsbrIdleTimeInMinutes, 0);
            _usbrRedirectionManagerLoopIntervalInSeconds = redirectionSettings.UsbrRedirectionManagerLoopIntervalInSeconds;
            _usbrImagesRootDirectory = redirectionSettings.UsbrImagesRootDirectory;
            _usbrEmptyIsoPath = redirectionSettings.UsbrEmptyIsoPath;

            _redirectionSession = redirectionSession;
            _endpointRepository = redirectionRepositories.EndpointRepository;
            _userRepository = redirectionRepositories.UserRepository;
            _miniRouterFactory = redirectionRepositories.MiniRouterFactory;
            _usbrSessionRepository = redirectionRepositories.UsbrSessionRepository;
            _usbrImageRepository = redirectionRepositories.UsbrImageRepository;
            _emaUtils = redirectionRepositories.EmaUtils;
            _timeProvider = redirectionRepositories.TimeProvider;
            _fileSystemUtils = redirectionRepositories.FileSystemUtils;

            _sessionsInTenant = new Dictionary<Guid, List<string>>();
            _activeRedirectionSession = new ConcurrentDictionary<Guid, RedirectionSessionInfo>();
        }

        /// <summary>
        /// Passes Guid.Empty to the repository call that sets sessions to DisconnectedDueToError,
        /// and returns DbError on a false result without touching the SDK.
        /// </summary>
        public async Task<RedirSessionStatus> Init()
        {
            _isFinalDbOpsSkipped = false;

            bool r = await _usbrSessionRepository.UpdateUsbrSessionStateToDisconnectedDueToError(Guid.Empty);
            MeshLogger.Trace($"UpdateUsbrSessionStateToDisconnectedDueToError is done with result {r}.");
            if (!r)
            {
                return RedirSessionStatus.DbError;
            }

            // Any SDK result other than ImrResOk maps to ImrSdkError.
            return _redirectionSession.Initialize().Result == AmtImrSdkTypes.ImrResult.ImrResOk ?
                    RedirSessionStatus.Ok : RedirSessionStatus.ImrSdkError;
        }

        /// <summary>
        /// Checks run in order and the first failure returns: duplicate id, endpoint's tenant, user
        /// name, img image, then iso image. All validation happens before a slot is reserved, so a
        /// validation failure writes nothing to the DB.
        /// </summary>
        public async Task<RedirSessionStatus> StartSession(
            Guid usbrSessionId,
            byte[] endpointId,
            Guid userId,
            AmtImrSdkTypes.SetOption startMode,
            int usbrImageIsoId,
            int usbrImageImgId)
        {
            // Only catches ids still in the map; two concurrent calls with the same id can both
            // pass here, and the TryAdd in AddSession then catches the second.
            if (_activeRedirectionSession.ContainsKey(usbrSessionId))
            {
                return RedirSessionStatus.DuplicatedSessionId;
            }

            var tenantId = await _endpointRepository.GetTenantFromEndpoint(endpointId);
            if (tenantId == Guid.Empty)
            {
                return RedirSessionStatus.InvalidEndpointId;
            }

            var userName = await _userRepository.GetUserNameByUserId(userId);
            if (string.IsNullOrWhiteSpace(userName))
            {
                return RedirSessionStatus.InvalidUserId;
            }

            string imgName;
            // An id of 0 selects the configured empty ISO path, which ValidateImageName then
            // requires to exist on disk.
            if (usbrImageImgId != 0)
            {
                imgName = await _usbrImageRepository.GetUsbrImageNameById(usbrImageImgId);
            }
            else
            {
                imgName = _usbrEmptyIsoPath;
            }

            var validationResult = ValidateImageName(usbrImageImgId, imgName);
            if (validationResult != RedirSessionStatus.Ok)
            {
                return validationResult;
            }

            string isoName;
            if (usbrImageIsoId != 0)
            {
                isoName = await _usbrImageRepository.GetUsbrImageNameById(usbrImageIsoId);
            }
            else
            {
                isoName = _usbrEmptyIsoPath;
            }

            validationResult = ValidateImageName(usbrImageIsoId, isoName);
            if (validationResult != RedirSessionStatus.Ok)
            {
                return validationResult;
            }

            MeshLogger.Trace($"Try request USBR session for endpoint {_emaUtils.ByteArrayToHex(endpointId)} and session {usbrSessionId}.");
            // Reserves the tenant slot before any session row is written; a rejection is recorded
            // below with its own state.
            if (TryRequestSession(endpointId, tenantId))
            {
                // The task is created unstarted, because RedirectionSessionProcess looks the
                // session up by id, so it can only run after AddSession has put it in the map.
                RedirectionSessionInfo session = new RedirectionSessionInfo
                {
                    UsbrSessionId = usbrSessionId,
                    EndpointId = endpointId,
                    TenantId = tenantId,
                    UserId = userId,
                    UserName = userName,
                    StartMode = startMode,
                    UsbrImageIsoId = usbrImageIsoId,
                    UsbrImageImgId = usbrImageImgId,
                    UsbrImageImgFileName = imgName,
                    UsbrImageIsoFileName = isoName,
                    TokenSource = new CancellationTokenSource(),
                    RedirectionTask = new Task(async () => await RedirectionSessionProcess(usbrSessionId)),
                };

                try
                {
                    var addSessionResult = await AddSession(session);
                    if (addSessionResult != RedirSessionStatus.Ok)
                    {
                        return addSessionResult;
                    }

                    return StartSessionEx(usbrSessionId);
                }
                catch (Exception e)
                {
                    MeshLogger.Trace($"Exception happens for endpoint {_emaUtils.ByteArrayToHex(endpointId)} and session {usbrSessionId}. {e}");
                    // Frees the slot and the map entry; a DB row written by AddSession before the
                    // exception stays as it is.
                    RemoveSession(usbrSessionId, session.TenantId, session.EndpointId);

                    return RedirSessionStatus.InternalError;
                }
            }
            else
            {
                MeshLogger.Trace($"Cannot allocate USBR session for endpoint {_emaUtils.ByteArrayToHex(endpointId)} and session {usbrSessionId}.");
                // A rejected request is still stored, as ConnectionDroppedMaxSessions with no start time, so the
                // DB shows every requested session.
                await _usbrSessionRepository.CreateUsbrSession(new UsbrSession
                {
                    UsbrSessionId = usbrSessionId,
                    EndpointId = endpointId,
                    UserId = userId,
                    LastImrResult = string.Empty,
                    StartTime = null,
                    SessionState = UsbrSessionState.ConnectionDroppedMaxSessions,
                    UsbrImageIdImg = usbrImageImgId,
                    UsbrImageIdIso = usbrImageIsoId,
                    IsIdle = false
                });

                return RedirSessionStatus.AllSessionsTaken;
            }
        }

        /// <summary>
        /// For a nonzero id only a non-blank name from the DB is required, and no file is checked;
        /// for id 0 the name is the empty ISO path and must exist. Example: id 7 with a null name
        /// gives InvalidImageId, and id 0 with a missing file gives EmptyIsoNotFound.
        /// </summary>
        private RedirSessionStatus ValidateImageName(int imageId, string imageName)
        {
            if (imageId != 0)
            {
                if (string.IsNullOrWhiteSpace(imageName))
                {
                    return RedirSessionStatus.InvalidImageId;
                }
            }
            else if (!_fileSystemUtils.FileExists(imageName))
            {
                return RedirSessionStatus.EmptyIsoNotFound;
            }

            return RedirSessionStatus.Ok;
        }

        /// <summary>
        /// Endpoints are compared as hex strings within one tenant. Example with a limit of 2: a
        /// tenant holding [A, B] rejects C; a tenant holding [A] rejects A again and accepts C,
        /// giving [A, C].
        /// </summary>
        private bool TryRequestSession(byte[] endpointId, Guid tenantId)
        {
            var endpoit = _emaUtils.ByteArrayToHex(endpointId);
            lock (_sessionCheckLock)
            {
                // can this tenant afford another session?
                if (_sessionsInTenant.ContainsKey(tenantId))
                {
                    // The count check comes before the duplicate check, so a full tenant rejects
                    // every request whether or not it is a duplicate.
                    if (_sessionsInTenant[tenantId].Count >= _maxUsbrSlotCountPerTenant)
                    {
                        return false;
                    }

                    if (_sessionsInTenant[tenantId].Contains(endpoit))
                    {
                        // duplicated endpoint is not allowed
                        return false;
                    }
                }
                else
                {
                    // The first request for a tenant creates its list; tenant keys are only
                    // emptied here, never removed, except by StopAllSessions.
                    _sessionsInTenant.Add(tenantId, new List<string>());
                }

                _sessionsInTenant[tenantId].Add(endpoit);
            }

            return true;
        }

        /// <summary>
        /// Adds to the map first, so a lost TryAdd race returns InternalError before any DB row is
        /// created. The row starts as Connected with no start time, and ConnectRedirectionSession
        /// stamps the time once the SDK start succeeds.
        /// </summary>
        private async Task<RedirSessionStatus> AddSession(RedirectionSessionInfo session)
        {
            if (!_activeRedirectionSession.TryAdd(session.UsbrSessionId, session))
            {
                return RedirSessionStatus.InternalError;
            }

            await _usbrSessionRepository.CreateUsbrSession(new UsbrSession
            {
                UsbrSessionId = session.UsbrSessionId,
                EndpointId = session.EndpointId,
                UserId = session.UserId,
                LastImrResult = string.Empty,
                StartTime = null,
                SessionState = UsbrSessionState.Connected,
                UsbrImageIdImg = session.UsbrImageImgId,
                UsbrImageIdIso = session.UsbrImageIsoId,
                IsIdle = false
            });

            return RedirSessionStatus.Ok;
        }

        /// <summary>
        /// Starts the task built in StartSession; Task.Start throws if the task was already
        /// started, and that exception lands in StartSession's catch.
        /// </summary>
        private RedirSessionStatus StartSessionEx(Guid usbrSessionId)
        {
            if (!_activeRedirectionSession.ContainsKey(usbrSessionId))
            {
                return RedirSessionStatus.InternalError;
            }

            _activeRedirectionSession[usbrSessionId].RedirectionTask.Start();

            return RedirSessionStatus.Ok;
        }

        /// <summary>
        /// Returns null for unknown or finished sessions; otherwise it returns the live instance,
        /// so changes made by StopSession show through it.
        /// </summary>
        public RedirectionSessionInfo GetSessionInfo(Guid usbrSessionId)
        {
            if (!_activeRedirectionSession.ContainsKey(usbrSessionId))
            {
                return null;
            }

            return _activeRedirectionSession[usbrSessionId];
        }

        /// <summary>
        /// The background body of one session. Its finally block runs on every exit, including a
        /// failed connect, so the SDK stop and the slot release always follow a start attempt that
        /// reached the try.
        /// </summary>
        private async Task RedirectionSessionProcess(Guid usbrSessionId)
        {
            if (!_activeRedirectionSession.ContainsKey(usbrSessionId))
            {
                MeshLogger.Trace($"_activeRedirectionSession does not have key for session {usbrSessionId}.");

                // The session left the map before the task ran, so only the DB state can be
                // updated.
                await _usbrSessionRepository.UpdateUsbrSession(
                    usbrSessionId,
                    false,
                    null,
                    UsbrSessionState.DisconnectedDueToError);
                return;
            }

            var session = _activeRedirectionSession[usbrSessionId];
            IMiniRouter router = null;

            try
            {
                router = await ConnectRedirectionSession(session);
                if (router == null)
                {
                    return;
                }

                await SessionStatusProcess(session);
            }
            catch (Exception e)
            {
                MeshLogger.Trace(
                    $"RedirectionSessionProcess fails for endpoint {_emaUtils.ByteArrayToHex(session.EndpointId)} and session {usbrSessionId}. {e}");
            }
            finally
            {
                MeshLogger.Trace(
                    $"USBR session finishes for endpoint {_emaUtils.ByteArrayToHex(session.EndpointId)} and session {usbrSessionId}.");

                _redirectionSession.StopSession(session.EndpointId);
                // The router is null when ConnectRedirectionSession failed; on those paths it
                // already stopped and disposed the router itself.
                router?.Stop();
                router?.Dispose();

                RemoveSession(usbrSessionId, session.TenantId, session.EndpointId);
            }
        }

        /// <summary>
        /// Polls until a cancel, an SDK error or an idle timeout, then maps how the loop ended to a
        /// final DB state unless Close asked to skip it.
        /// </summary>
        private async Task SessionStatusProcess(RedirectionSessionInfo session)
        {
            SessionStatus statusSnap = new SessionStatus
            {
                IsIdle = false,
                IsIdleTimeout = false,
                LastUpdate = _timeProvider.UtcNow(),
                DataSent = 0,
                DataReceived = 0,
            };

            var result = new AmtImrSdkTypes.Status();
            while (!session.TokenSource.Token.IsCancellationRequested)
            {
                result = _redirectionSession.GetSessionStatistics(session.EndpointId, out var stat);
                // A non-OK statistics result ends the loop and is later recorded as
                // DisconnectedDueToError.
                if (result.Result != AmtImrSdkTypes.ImrResult.ImrResOk)
                {
                    // The loop can be finished here because the session is not valid anymore.
                    break;
                }

                MeshLogger.Trace(
                    $"USBR session statistics: DataSent = {stat.DataSent} for " +
                    $"endpoint {_emaUtils.ByteArrayToHex(session.EndpointId)} and session {session.UsbrSessionId}.");

                // Examine if usbr goes idle.
                statusSnap = await GetNewSessionStatus(session.UsbrSessionId, stat, statusSnap);

                // The loop can be finished here because we want to stop the session due to idle too long.
                if (statusSnap.IsIdleTimeout)
                {
                    break;
                }

                // Waits on the token's handle, so a cancel wakes the loop at once instead of after
                // the full interval; for example, an interval of 10 waits up to 10000 ms.
                session.TokenSource.Token.WaitHandle.WaitOne(_usbrRedirectionManagerLoopIntervalInSeconds * 1000);
            }

            MeshLogger.Trace(
                $"USBR session is about to finish with result {result.Result} for " +
                $"endpoint {_emaUtils.ByteArrayToHex(session.EndpointId)} and session {session.UsbrSessionId}.");

            if (!_isFinalDbOpsSkipped)
            {
                // Initlally set it to DisconnectedDueToError and we don't know which case it is.
                var newState = UsbrSessionState.DisconnectedDueToError;

                // Determine the case.
                if (result.Result == AmtImrSdkTypes.ImrResult.ImrResOk)
                {
                    // Idle timeout is recorded as DisconnectedDueToIdleTimeout, a cancel as DisconnectedByUser.
                    newState = statusSnap.IsIdleTimeout ? UsbrSessionState.DisconnectedDueToIdleTimeout : UsbrSessionState.DisconnectedByUser;
                }

                await _usbrSessionRepository.UpdateUsbrSession(
                        session.UsbrSessionId,
                        false,
                        result.ResultString,
                        newState,
                        session.UserId);
            }
        }

        /// <summary>
        /// Marks idle when both counters match the previous poll and times the idle from the first
        /// such poll. Example with a 10 s interval and a 1 min limit: at t=0 the counters 100/50
        /// differ from the stored 0/0, so they are stored. At t=10 they are unchanged, so the
        /// session becomes idle with LastUpdate=10. At t=70, 60 s ≥ 1 min gives a timeout.
        /// </summary>
        private async Task<SessionStatus> GetNewSessionStatus(
            Guid usbrSessionId, AmtImrSdkTypes.IderStatistics statistics, SessionStatus statusSnap)
        {
            if (statusSnap.DataReceived == statistics.DataReceived &&
                statusSnap.DataSent == statistics.DataSent)
            {
                // no new data over the check interval
                if (statusSnap.IsIdle == false)
                {
                    // not idle now
                    await _usbrSessionRepository.UpdateUsbrSession(usbrSessionId, true, null, null);

                    statusSnap.LastUpdate = _timeProvider.UtcNow();
                    statusSnap.IsIdle = true;
                }

                // Examine if total idle time reaches the limit.
                statusSnap.IsIdleTimeout = _timeProvider.UtcNow() - statusSnap.LastUpdate >= _maxUsbrIdleTimeSpan;
            }
            else
            {
                // New data clears the idle flag in the DB; IsIdleTimeout is already false here,
                // because a true value would have ended the loop.
                if (statusSnap.IsIdle)
                {
                    await _usbrSessionRepository.UpdateUsbrSession(usbrSessionId, false, null, null);
                    statusSnap.IsIdle = false;
                }

                statusSnap.DataReceived = statistics.DataReceived;
                statusSnap.DataSent = statistics.DataSent;
            }

            return statusSnap;
        }

        /// <summary>
        /// Returns a started router on success. On any failure it writes the DB state and returns
        /// null, and the caller treats null as the end of the session.
        /// </summary>
        private async Task<IMiniRouter> ConnectRedirectionSession(RedirectionSessionInfo session)
        {
            // check ci connection
            var cira = await _endpointRepository.IsCiraConnectedAsync(session.EndpointId);

            string imageImgFullName;
            // An id of 0 means the stored name is already the full empty ISO path; other images
            // live under the images root, in a folder named after the tenant id.
            if (session.UsbrImageImgId == 0)
            {
                imageImgFullName = session.UsbrImageImgFileName;
            }
            else
            {
                imageImgFullName = System.IO.Path.Combine(_usbrImagesRootDirectory, session.TenantId.ToString(), session.UsbrImageImgFileName);
            }

            string imageIsoFullName;
            if (session.UsbrImageIsoId == 0)
            {
                imageIsoFullName = session.UsbrImageIsoFileName;
            }
            else
            {
                imageIsoFullName = System.IO.Path.Combine(_usbrImagesRootDirectory, session.TenantId.ToString(), session.UsbrImageIsoFileName);
            }

            // Port 16994 is used when the endpoint has a CIRA connection and 16995 otherwise; the
            // value is handed to the router factory.
            var uiPort = cira ? 16994 : 16995;

            var router = _miniRouterFactory.GetMiniRouter(session.EndpointId, uiPort, session.UserName, session.UserId, true);

            // A port of 0 from the router means it could not start; the SDK is then never called.
            uint redirPort = (uint)router.Start();
            if (redirPort == 0)
            {
                MeshLogger.Trace($"ConnectRedirectionSession gets port 0 for MiniRouter for session {session.UsbrSessionId}.");
                await _usbrSessionRepository.UpdateUsbrSession(
                    session.UsbrSessionId, false, null, UsbrSessionState.DisconnectedDueToError);
                return null;
            }

            var startResult = _redirectionSession.StartSession(
                session.EndpointId, redirPort, cira, imageImgFullName, imageIsoFullName, session.StartMode);

            // A pending user consent (open password) is stored as its own state so it can be told apart from a
            // general error.
            if (startResult.Result == AmtImrSdkTypes.ImrResult.ImrResUserConsentRequired)
            {
                // Start failed due to open password required, clear out the redirection session data
                MeshLogger.Trace(
                    $"_redirectionSession.StartSession fails with result {startResult.Result} for session {session.UsbrSessionId}.");
                await _usbrSessionRepository.UpdateUsbrSession(
                    session.UsbrSessionId, false, startResult.ResultString, UsbrSessionState.DisconnectedDueToUserConsent);

                // stop routing
                router.Stop();
                router.Dispose();

                return null;
            }
            else if (startResult.Result != AmtImrSdkTypes.ImrResult.ImrResOk)
            {
                // Start failed for some other reason, clear out the redirection session data
                MeshLogger.Trace(
                    $"_redirectionSession.StartSession fails with result {startResult.Result} for session {session.UsbrSessionId}.");
                await _usbrSessionRepository.UpdateUsbrSession(
                    session.UsbrSessionId, false, startResult.ResultString, UsbrSessionState.DisconnectedDueToError);

                // stop routing
                router.Stop();
                router.Dispose();

                return null;
            }

            // Only a successful SDK start reaches here, and it stamps the session's start time.
            await _usbrSessionRepository.UpdateUsbrSession(
                session.UsbrSessionId, false, startResult.ResultString, UsbrSessionState.Connected, null, DateTime.UtcNow);

            return router;
        }

        /// <summary>
        /// Releases the tenant slot and the map entry together under the lock. Calling it again for
        /// a removed session only writes logs.
        /// </summary>
        private void RemoveSession(Guid usbrSessionId, Guid tenantId, byte[] endpointId)
        {
            var endpoint = _emaUtils.ByteArrayToHex(endpointId);
            lock (_sessionCheckLock)
            {
                if (_sessionsInTenant.ContainsKey(tenantId) && _sessionsInTenant[tenantId].Contains(endpoint))
                {
                    _sessionsInTenant[tenantId].Remove(endpoint);
                }

                _activeRedirectionSession.TryRemove(usbrSessionId, out _);

                var tenantSessionCount = _sessionsInTenant.ContainsKey(tenantId) ? _sessionsInTenant[tenantId].Count : 0;

                MeshLogger.Trace(
                    $"Remove USBR session for endpoint {_emaUtils.ByteArrayToHex(endpointId)} and session {usbrSessionId}.");
                MeshLogger.Trace(
                    $"Current _sessionsInTenant count = {tenantSessionCount} for tenant {tenantId}.");
                MeshLogger.Trace($"Current _activeRedirectionSession count = {_activeRedirectionSession.Count}.");
            }
        }

        /// <summary>
        /// Only signals the cancel and returns Ok before the session actually ends; the background
        /// task writes DisconnectedByUser and cleans up. The user id is overwritten first, so the
        /// final DB update names the caller.
        /// </summary>
        public async Task<RedirSessionStatus> StopSession(Guid usbrSessionId, Guid userId)
        {
            if (!_activeRedirectionSession.ContainsKey(usbrSessionId))
            {
                return RedirSessionStatus.InvalidSessionId;
            }

            var userName = await _userRepository.GetUserNameByUserId(userId);
            if (string.IsNullOrWhiteSpace(userName))
            {
                return RedirSessionStatus.InvalidUserId;
            }

            _activeRedirectionSession[usbrSessionId].UserId = userId;
            _activeRedirectionSession[usbrSessionId].TokenSource.Cancel();

            return RedirSessionStatus.Ok;
        }

        /// <summary>
        /// Clears every tenant list at once, so new requests can be admitted while the cancelled
        /// sessions are still ending. Their later RemoveSession calls then find nothing to remove
        /// from the tenant lists.
        /// </summary>
        public void StopAllSessions()
        {
            foreach (var session in _activeRedirectionSession.Values)
            {
                session.UserId = Guid.Empty;  // No user name to track
                session.TokenSource.Cancel();
            }

            lock (_sessionCheckLock)
            {
                _sessionsInTenant.Clear();
            }
        }

        /// <summary>
        /// Sets the skip flag before cancelling, so loops ending after this call skip their final
        /// DB update. It does not wait for the tasks before closing the SDK.
        /// </summary>
        public RedirSessionStatus Close(bool isDbOpSkipped)
        {
            _isFinalDbOpsSkipped = isDbOpSkipped;

            StopAllSessions();

            return _redirectionSession.Close().Result == AmtImrSdkTypes.ImrResult.ImrResOk ?
                RedirSessionStatus.Ok : RedirSessionStatus.ImrSdkError;
        }
    }
}
