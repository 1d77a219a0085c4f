/*
 * Immutable settings for the per-IP connection count check: the limit, an on/off switch, the port,
 * and the source, action and resource name written into the audit entry when a connection is
 * rejected.
 */
using static MeshServersCommon.MeshDatabase;

namespace MeshServersCommon.code.DoSMitigation
{
    public class ConnectionCountCheckingSettings
    {
        public int MaxCount { get; }
        public bool IsCheckingEnabled { get; }
        public LogEventSource DosEventSource { get; }
        public LogEventAction DosEventAction { get; }
        public LogEventResourceName DosResourceName { get; }
        public ushort TargetPort { get; }

        /// <summary>
        /// The defaults leave checking disabled, with MaxCount 0 and port 0, and tag audit entries
        /// with Unknown source and resource and the DosConnectionCount action.
        /// </summary>
        public ConnectionCountCheckingSettings()
        {
            DosEventSource = LogEventSource.Unknown;
            DosEventAction = LogEventAction.DosConnectionCount;
            DosResourceName = LogEventResourceName.Unknown;
        }

        public ConnectionCountCheckingSettings(int allowedMaxCount, bool isEnabled, LogEventSource source, LogEventAction action, LogEventResourceName resourceName, ushort port)
        {
            MaxCount = allowedMaxCount;
            IsCheckingEnabled = isEnabled;
            DosEventSource = source;
            DosEventAction = action;
            DosResourceName = resourceName;
            TargetPort = port;
        }

        /// <summary>
        /// Builds the one-line summary traced when ConnectionCountCheckingService is created,
        /// ending with the Enabled and MaxCount values.
        /// </summary>
        public string GetSettingString()
        {
            return string.Format("Source={0}, Action={1}, ResourceName={2}, Port={3}, ", DosEventSource, DosEventAction, DosResourceName, TargetPort)
                + string.Format("Enabled={0}, MaxCount={1}", IsCheckingEnabled, MaxCount);
        }
    }
}
