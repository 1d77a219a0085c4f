/*
 * Hands out idle timeout checkers that all share this service's settings, time provider and audit
 * logger, and traces those settings once when the service is created.
 */
using MeshServersCommon.code.Logging;
using MeshServersCommon.code.ServerSettings;
using static MeshServersCommon.SoftwareManager;
using System.Net.Security;
using System.Net.Sockets;

namespace MeshServersCommon.code.DoSMitigation
{
    public class IdleTimeoutCheckingService: IIdleTimeoutCheckingService
    {
        private readonly IdleTimeoutCheckingSettings _settings;
        private readonly ITimeProvider _timeProvider;
        private readonly IEmaAuditLogger _emaAuditLogger;

        public IdleTimeoutCheckingService(ITimeProvider timeProvider, IEmaAuditLogger emaAuditLogger, IdleTimeoutCheckingSettings settings)
        {
            _timeProvider = timeProvider;
            _emaAuditLogger = emaAuditLogger;
            _settings = settings;

            MeshLogger.Trace(
                "Idle timeout service created with " + _settings.GetSettingString() + ".",
                EventSeverity.Console);
        }

        /// <summary>
        /// Returns a new checker on every call, because each checker owns its own cancellation
        /// source and tracks a single connection.
        /// </summary>
        public IIdleTimeoutChecker GetIdleCheckerForTargetConnection()
        {
            return new IdleTimeoutChecker(_timeProvider, _emaAuditLogger, _settings);
        }
    }
}
