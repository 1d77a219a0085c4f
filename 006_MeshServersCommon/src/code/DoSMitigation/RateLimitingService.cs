/*
 * Limits request rates per client IP with a sliding window. Each IP keeps counts for the current
 * and previous fixed-size windows, measured from its first request. The estimate is the current
 * count plus the previous count, weighted by how much of the previous window still overlaps.
 * Pre-auth and HTTP checks answer yes or no and audit each rejection, while the post-auth check
 * stalls an over-limit caller until the estimate drops. A one-shot timer, rearmed after each run,
 * removes records idle for two hours or more. Disabling rate limiting in settings bypasses the
 * checks and the timer.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Timers;
using MeshServersCommon.code.Logging;

namespace MeshServersCommon.code.DoSMitigation
{
    public class RateLimitingService : IRateLimitingService
    {
        private readonly RateLimitingSettings _settings;
        private readonly ITimeProvider _timeProvider;
        private readonly IEmaAuditLogger _emaAuditLogger;

        /// <summary>
        /// Guarded by _ipTrackingInfosLock inside this class; outside code reading this public
        /// property takes no lock.
        /// </summary>
        public Dictionary<string, RateLimitingTrackingInfo> IpTrackingInfos { get; }

        private System.Timers.Timer _timerCleanUp;
        private readonly object _ipTrackingInfosLock = new object();

        private const int Interval5MinInMilliseconds = 1000 * 60 * 5;
        private const int Interval2HrsInMilliseconds = 1000 * 60 * 60 * 2;

        private const int IntervalPostAuthCheckInMilliseconds = 100;

        public RateLimitingService(ITimeProvider timeProvider, IEmaAuditLogger emaAuditLogger, RateLimitingSettings settings)
        {
            IpTrackingInfos = new Dictionary<string, RateLimitingTrackingInfo>();
            _timeProvider = timeProvider;
            _emaAuditLogger = emaAuditLogger;
            _settings = settings;
            MeshLogger.Trace($"Rate-limiting service created with {_settings.GetSettingString()}.", SoftwareManager.EventSeverity.Console);
        }

        /// <summary>
        /// Callers must already hold a lock on the record. Example with 1000 ms windows: a request
        /// 2500 ms after StartTime gives index ceiling(2.5) = 3; exactly 2000 ms gives 2, and a
        /// request at StartTime gives 0.
        /// </summary>
        private void UpdateTrackingInfoForIp(RateLimitingTrackingInfo trackingInfo)
        {
            DateTime now = _timeProvider.UtcNow();

            // How many time windows from now to start or the last request
            long currentWinIndex = (long)Math.Ceiling(now.Subtract(trackingInfo.StartTime).TotalMilliseconds / _settings.WinSizeInMilliseconds);

            // Exactly one window later, the finished window becomes the previous one. A difference
            // of 0 or less keeps both counts.
            if (currentWinIndex - trackingInfo.LastWindowIndex == 1)
            {
                trackingInfo.PreviousCount = trackingInfo.CurrentCount;
                trackingInfo.CurrentCount = 0;
            }
            else if (currentWinIndex - trackingInfo.LastWindowIndex > 1)
            {
                // A jump of more than one window means the window just before was empty, so both
                // counts start again at zero.
                trackingInfo.PreviousCount = 0;
                trackingInfo.CurrentCount = 0;
            }

            trackingInfo.LastWindowIndex = currentWinIndex;
            trackingInfo.LastRequestTime = now;
        }

        /// <summary>
        /// Example with 1000 ms windows: PreviousCount 10, CurrentCount 4, request 250 ms into its
        /// window gives 4 + 10 × 750 / 1000 = 11.5. At an exact window boundary the modulo is 0, so
        /// the previous count has full weight.
        /// </summary>
        private double CalculateSlidingCount(RateLimitingTrackingInfo trackingInfo)
        {
            // The intervals that current request is in
            double intervalsIntoCurrentWin = (trackingInfo.LastRequestTime.Subtract(trackingInfo.StartTime).TotalMilliseconds) % _settings.WinSizeInMilliseconds;
            // The weight assigned to the previous window, and calculations
            double previousMultiplier = trackingInfo.PreviousCount * ((_settings.WinSizeInMilliseconds - intervalsIntoCurrentWin) / _settings.WinSizeInMilliseconds);
            return trackingInfo.CurrentCount + previousMultiplier;
        }

        /// <summary>
        /// Returns true only when it created the record; a new record already starts at the current
        /// time, so the caller skips the window update.
        /// </summary>
        private bool AddOrGetTrackingInfo(string clientIp, out RateLimitingTrackingInfo trackingInfo)
        {
            lock (_ipTrackingInfosLock)
            {
                if (IpTrackingInfos.TryGetValue(clientIp, out trackingInfo))
                {
                    return false;
                }

                var dateTimeUtcNow = _timeProvider.UtcNow();
                trackingInfo = new RateLimitingTrackingInfo
                {
                    StartTime = dateTimeUtcNow,
                    LastRequestTime = dateTimeUtcNow
                };
                IpTrackingInfos.Add(clientIp, trackingInfo);
            }

            return true;
        }

        public bool IsPreAuthConnectionAcceptedFromIp(string clientIp)
        {
            if (!_settings.IsRateLimitingEnabled)
            {
                // Skip rate limiting if it is disabled
                return true;
            }

            RateLimitingTrackingInfo currentIpTrackingInfo;
            lock (_ipTrackingInfosLock)
            {
                // The lookup, update and count all run under the one dictionary lock, so pre-auth
                // checks for all IPs are serialized.
                if (IpTrackingInfos.ContainsKey(clientIp))
                {
                    currentIpTrackingInfo = IpTrackingInfos[clientIp];
                    UpdateTrackingInfoForIp(currentIpTrackingInfo);
                }
                else
                {
                    DateTime now = _timeProvider.UtcNow();
                    currentIpTrackingInfo = new RateLimitingTrackingInfo
                    {
                        StartTime = now,
                        LastRequestTime = now
                    };
                    IpTrackingInfos.Add(clientIp, currentIpTrackingInfo);
                }

                // Add 1 to the count of curWin
                currentIpTrackingInfo.CurrentCount++;

                double count = CalculateSlidingCount(currentIpTrackingInfo);

                // Equal to MaxCount is still accepted. The request was counted before this test,
                // so a client that keeps retrying while rejected stays over the limit.
                if (count <= _settings.MaxCount)
                {
                    // Not over the limit
                    return true;
                }
            }

            // Log an audit event
            _emaAuditLogger.BatchLogAudit(new EmaAuditLogEntry
            {
                Source = _settings.DosEventSource,
                Action = _settings.DosEventAction,
                ResourceName = _settings.DosResourceName.ToString(),
                ResourceType = MeshDatabase.LogResourceType.PORT,
                CallerIpAddress = clientIp
            }, _settings.TargetPort);

            // Each rejected request gets its own audit entry, and that entry is written after the
            // dictionary lock is released.
            return false;
        }

        public bool IsHttpConnectionAcceptedFromIp(string clientIp)
        {
            // HTTP and pre-auth checks share one tracking record per IP, so both kinds of traffic
            // count against the same limit.
            return IsPreAuthConnectionAcceptedFromIp(clientIp);
        }

        public void CheckPostAuthRequestFromIp(string clientIp)
        {
            if (!_settings.IsRateLimitingEnabled)
            {
                // Skip rate limiting if it is disabled
                return;
            }
            // The dictionary lock covers only the lookup or insert; the per-record RequestLock
            // then serializes requests from the same IP without blocking other IPs.
            var addResult = AddOrGetTrackingInfo(clientIp, out var ipTrackingInfo);

            lock (ipTrackingInfo.RequestLock)
            {
                if (!addResult)
                {
                    UpdateTrackingInfoForIp(ipTrackingInfo);
                }

                // Counted before the limit test, as in the pre-auth path.
                ipTrackingInfo.CurrentCount++;

                double count = CalculateSlidingCount(ipTrackingInfo);
                if (count <= _settings.MaxCount)
                {
                    // Not over the limit
                    return;
                }

                // Log an audit event
                _emaAuditLogger.BatchLogAudit(new EmaAuditLogEntry
                {
                    Source = _settings.DosEventSource,
                    Action = _settings.DosEventAction,
                    ResourceName = _settings.DosResourceName.ToString(),
                    ResourceType = MeshDatabase.LogResourceType.PORT,
                    CallerIpAddress = clientIp
                }, _settings.TargetPort);

                MeshLogger.Trace($"Enter the holding loop for post-auth request from {clientIp} on port {_settings.TargetPort}.", 
                    SoftwareManager.EventSeverity.Console);
                // The request is never rejected, only delayed. Every 100 ms the loop rolls the
                // windows and re-evaluates, exiting once the estimate is at or below MaxCount. It
                // adds no counts, so the estimate falls as the previous window's weight decays.
                // Other requests from this IP wait on RequestLock meanwhile, and the sleep blocks
                // the calling thread.
                do
                {
                    Thread.Sleep(IntervalPostAuthCheckInMilliseconds);
                    UpdateTrackingInfoForIp(ipTrackingInfo);

                    count = CalculateSlidingCount(ipTrackingInfo);
                } while (count > _settings.MaxCount);
                MeshLogger.Trace($"Finish the holding loop for post-auth request from {clientIp} on port {_settings.TargetPort}.",
                    SoftwareManager.EventSeverity.Console);
            }
        }

        /// <summary>
        /// With AutoReset off, the timer fires once after five minutes; CleanupSupportMethod
        /// restarts it after each cleanup, so cleanup runs never overlap.
        /// </summary>
        public void StartCleanupTimer()
        {
            if (!_settings.IsRateLimitingEnabled)
            {
                return;
            }

            _timerCleanUp = new System.Timers.Timer
            {
                Interval = Interval5MinInMilliseconds
            };
            _timerCleanUp.Elapsed += CleanupSupportMethod;
            _timerCleanUp.AutoReset = false;
            _timerCleanUp.Enabled = true;
        }

        public void StopCleanupTimer()
        {
            if (!_settings.IsRateLimitingEnabled)
            {
                return;
            }

            // Stopping when no timer was started, or stopping twice, does nothing.
            if (_timerCleanUp == null)
            {
                return;
            }

            _timerCleanUp.Elapsed -= CleanupSupportMethod;
            _timerCleanUp.Dispose();
            _timerCleanUp = null;
        }

        /// <summary>
        /// Works in two phases: candidates are collected under the lock against one captured time,
        /// then each is removed under a fresh lock. Example: an IP last seen 2 h 1 min before
        /// dateTimeNow is a candidate; one seen 1 h 59 min before is kept.
        /// </summary>
        public void CleanRateLimitingTrackingObject()
        {
            var dateTimeNow = _timeProvider.UtcNow();
            List<string> trackingInfosToBeRemoved;
            lock (_ipTrackingInfosLock)
            {
                trackingInfosToBeRemoved = IpTrackingInfos
                    .Select(trackingInfo => new
                    {
                        trackingInfo,
                        timeElapsedSinceLastRequestOccurred = dateTimeNow.Subtract(trackingInfo.Value.LastRequestTime).TotalMilliseconds
                    })
                    .Where(c => c.timeElapsedSinceLastRequestOccurred >= Interval2HrsInMilliseconds)
                    .Select(c => c.trackingInfo.Key).ToList();
            }

            foreach (var ipAddress in trackingInfosToBeRemoved)
            {
                lock (_ipTrackingInfosLock)
                {
                    // A request may have arrived between the two phases and refreshed
                    // LastRequestTime, so expiry is checked again before removal.
                    if (dateTimeNow.Subtract(IpTrackingInfos[ipAddress].LastRequestTime).TotalMilliseconds < Interval2HrsInMilliseconds)
                    {
                        // Make sure it is still expired
                        continue;
                    }
                    IpTrackingInfos.Remove(ipAddress);
                    MeshLogger.Trace($"IP address {ipAddress} was deleted from the IP tracking list on port {_settings.TargetPort}.", SoftwareManager.EventSeverity.Console);
                }
            }
        }

        /// <summary>
        /// Runs on the timer's thread after the single interval; starting the timer again schedules
        /// the next cleanup five minutes after this one ends.
        /// </summary>
        private void CleanupSupportMethod(object sender, ElapsedEventArgs e)
        {
            CleanRateLimitingTrackingObject();
            _timerCleanUp.Start();
        }
    }
}
