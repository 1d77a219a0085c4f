/*
 * Immutable settings for a rate limiter: the window length in milliseconds, the maximum count, an
 * on/off switch, the port, and the source, action and resource name for its audit entries.
 */
using static MeshServersCommon.MeshDatabase;

namespace MeshServersCommon.code.DoSMitigation
{
    public class RateLimitingSettings
    {
        public int WinSizeInMilliseconds { get; }
        public int MaxCount { get; }
        public bool IsRateLimitingEnabled { get; }
        public LogEventSource DosEventSource { get; }
        public LogEventAction DosEventAction { get; }
        public LogEventResourceName DosResourceName { get; }
        public ushort TargetPort { get; }

        /// <summary>
        /// The defaults give a disabled limiter with a 0 ms window, a limit of 0 and port 0, tagged
        /// with Unknown source and resource and the NoAction action.
        /// </summary>
        public RateLimitingSettings()
        {
            DosEventSource = LogEventSource.Unknown;
            DosEventAction = LogEventAction.NoAction;
            DosResourceName = LogEventResourceName.Unknown;
        }

        public RateLimitingSettings(int winSizeInMSeconds, int allowedMaxCount, bool isEnabled, LogEventSource source, LogEventAction action, LogEventResourceName resourceName, ushort port)
        {
            WinSizeInMilliseconds = winSizeInMSeconds;
            MaxCount = allowedMaxCount;
            IsRateLimitingEnabled = isEnabled;
            DosEventSource = source;
            DosEventAction = action;
            DosResourceName = resourceName;
            TargetPort = port;
        }

        /// <summary>
        /// Summary string in the same format as the other DoS settings classes, ending with the
        /// Enabled, WinSizeInMSec and MaxCount values.
        /// </summary>
        public string GetSettingString()
        {
            return string.Format("Source={0}, Action={1}, ResourceName={2}, Port={3}, ", DosEventSource, DosEventAction, DosResourceName, TargetPort)
                + string.Format("Enabled={0}, WinSizeInMSec={1}, MaxCount={2}", IsRateLimitingEnabled, WinSizeInMilliseconds, MaxCount);
        }
    }
}
