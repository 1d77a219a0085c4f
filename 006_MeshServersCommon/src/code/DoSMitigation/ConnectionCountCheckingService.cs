/*
 * Caps how many connections each client IP may hold open on one port. A caller asks
 * IsConnectionAcceptedFromIp when a connection arrives, and for each accepted one calls
 * DecrementConnectionCountForIp when it ends. Both methods share IpCounters under one lock, so the
 * counts stay right only if every accepted connection is paired with exactly one decrement. A
 * rejection is written to the audit logger and traced.
 */
using MeshServersCommon.code.Logging;
using MeshServersCommon.code.ServerSettings;
using static MeshServersCommon.SoftwareManager;
using System.Collections.Generic;
using System.Net.Sockets;

namespace MeshServersCommon.code.DoSMitigation
{
    public class ConnectionCountCheckingService : IConnectionCountCheckingService
    {
        /// <summary>
        /// Current connection count per client IP. Outside the lock an entry always holds at least
        /// one, because a new entry is incremented right after it is added and an entry is removed
        /// instead of dropping to zero.
        /// </summary>
        public Dictionary<string, uint> IpCounters { get; }

        /// <summary>
        /// Guards every read and write of IpCounters in both methods.
        /// </summary>
        private readonly object _ipCountersLock = new object();
        private readonly ConnectionCountCheckingSettings _settings;
        private readonly IEmaAuditLogger _emaAuditLogger;

        public ConnectionCountCheckingService(IEmaAuditLogger emaAuditLogger, ConnectionCountCheckingSettings settings)
        {
            IpCounters = new Dictionary<string, uint>();

            _emaAuditLogger = emaAuditLogger;
            _settings = settings;

            MeshLogger.Trace(
                "Connection count checking service created with " + _settings.GetSettingString() + ".",
                EventSeverity.Console);
        }

        /// <summary>
        /// Returns true and counts the connection while the IP holds fewer than MaxCount. With
        /// MaxCount 2, the first two calls for an IP succeed with counts 1 and 2, and the third is
        /// rejected because 2 &lt; 2 fails. When checking is disabled, nothing is counted.
        /// </summary>
        public bool IsConnectionAcceptedFromIp(string clientIp)
        {
            if (!_settings.IsCheckingEnabled)
            {
                return true;
            }
            bool accepted;
            lock (_ipCountersLock)
            {
                uint conCount;
                if(IpCounters.TryGetValue(clientIp, out conCount))
                {
                    // The uint count and the int limit are both widened to long, so a negative
                    // MaxCount rejects every IP.
                    accepted = conCount < _settings.MaxCount;
                }
                else
                {
                    // A new IP is added only if at least one connection is allowed, so with
                    // MaxCount 0 every IP is rejected and no entry is created.
                    accepted = 0 < _settings.MaxCount;
                    if(accepted)
                    {
                        IpCounters.Add(clientIp, 0);
                    }
                }

                if(accepted)
                {
                    IpCounters[clientIp]++;
                    MeshLogger.Trace(
                        string.Format("Add - Current connection count for {0} is {1} on port {2}.", clientIp, IpCounters[clientIp], _settings.TargetPort),
                        EventSeverity.Console);
                }                
            }

            if (accepted)
            {
                return true;
            }

            // Auditing happens after the lock is released, so a slow audit write does not hold up
            // other callers.
            _emaAuditLogger.BatchLogAudit(new EmaAuditLogEntry()
            {
                Source = _settings.DosEventSource,
                Action = _settings.DosEventAction,
                ResourceName = _settings.DosResourceName.ToString(),
                ResourceType = MeshDatabase.LogResourceType.PORT,
                CallerIpAddress = clientIp
            }, _settings.TargetPort);

            MeshLogger.Trace(
                string.Format("The connection is rejected for {0} due to max connection count reached on port {1}.", clientIp, _settings.TargetPort),
                EventSeverity.Console);
            return false;
        }

        /// <summary>
        /// Undoes one accepted connection: a count above one is decreased, and a count of one
        /// removes the entry. An IP with no entry is ignored, for example one seen while checking
        /// was disabled.
        /// </summary>
        public void DecrementConnectionCountForIp(string clientIp)
        {
            lock (_ipCountersLock)
            {
                uint conCount;
                if (!IpCounters.TryGetValue(clientIp, out conCount))
                {
                    return;
                }

                if(1 < conCount)
                {
                    IpCounters[clientIp]--;
                    MeshLogger.Trace(
                        string.Format("Remove - Current connection count for {0} is {1} on port {2}.", clientIp, IpCounters[clientIp], _settings.TargetPort),
                        EventSeverity.Console);
                }
                else
                {
                    IpCounters.Remove(clientIp);
                    MeshLogger.Trace(
                        string.Format("Remove - Current connection count for {0} is empty on port {1}.", clientIp, _settings.TargetPort),
                        EventSeverity.Console);
                }
            }
        }
    }
}
