/*
 * Writes each audit entry as one "Action:…, CallerIpAddress:…, Event:…" line through
 * PlatformControllerServer.LogToFile, overriding the EmaAuditLogger hook.
 */
using MeshServersCommon.code.Logging;
using System;

namespace PlatformManagerServer.code.Logging
{
    public class EmaPlatformManagerAuditLogger : EmaAuditLogger
    {
        public override void LogAudit(EmaAuditLogEntry logEntry)
        {
            PlatformControllerServer.LogToFile(string.Format("{0}:{1}, ", "Action", logEntry.Action) +
                                                 "CallerIpAddress:" + logEntry.CallerIpAddress + ", " +
                                                 "Event:" + logEntry.Event);
        }
    }
}
