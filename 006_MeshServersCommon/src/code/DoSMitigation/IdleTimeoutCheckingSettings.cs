/*
 * Immutable settings for the idle timeout check: the timeout in milliseconds, an on/off switch,
 * the port, and the source, action and resource name put into the audit entry when a connection is
 * closed.
 */
using static MeshServersCommon.MeshDatabase;

namespace MeshServersCommon.code.DoSMitigation
{
    public class IdleTimeoutCheckingSettings
    {
        public int TimeoutDurationInMilliSeconds { get; }
        public bool IsCheckingEnabled { get; }
        public LogEventSource DosEventSource { get; }
        public LogEventAction DosEventAction { get; }
        public LogEventResourceName DosResourceName { get; }
        public ushort TargetPort { get; }

        /// <summary>
        /// The defaults give a disabled check with a 0 ms timeout and port 0, tagged with Unknown
        /// source and resource and the DosTcpIdle action.
        /// </summary>
        public IdleTimeoutCheckingSettings()
        {
            DosEventSource = LogEventSource.Unknown;
            DosEventAction = LogEventAction.DosTcpIdle;
            DosResourceName = LogEventResourceName.Unknown;
        }

        public IdleTimeoutCheckingSettings(int timeoutInMilliSeconds, bool isEnabled, LogEventSource source, LogEventAction action, LogEventResourceName resourceName, ushort port)
        {
            TimeoutDurationInMilliSeconds = timeoutInMilliSeconds;
            IsCheckingEnabled = isEnabled;
            DosEventSource = source;
            DosEventAction = action;
            DosResourceName = resourceName;
            TargetPort = port;
        }

        /// <summary>
        /// Produces the summary traced when IdleTimeoutCheckingService is created, ending with the
        /// Enabled and TimeoutDurationInMSec values.
        /// </summary>
        public string GetSettingString()
        {
            return string.Format("Source={0}, Action={1}, ResourceName={2}, Port={3}, ", DosEventSource, DosEventAction, DosResourceName, TargetPort)
                + string.Format("Enabled={0}, TimeoutDurationInMSec={1}", IsCheckingEnabled, TimeoutDurationInMilliSeconds);
        }
    }
}
