/*
 * Stores API audit log entries as ServerEvent rows. Each entry's caller and resource fields are
 * copied, fixed Source and Action codes are added, and the row is stamped with the current UTC
 * time and a new Guid. It is then saved in a context of its own. A failed save is logged with the
 * entry serialized as JSON and is not rethrown, so an audit failure never reaches the caller. A
 * null entry is ignored.
 */
using MeshWebCore.WebApi.Loggers;
using MeshWebCore.WebApi.V12.Models.EntityData;
using System;
using Newtonsoft.Json;
using WebApiAuditLogEntry = MeshWebCore.WebApi.Models.WebApiAuditLogEntry;

namespace MeshWebCore.WebApi.V12.Models.Repositories
{
    public class WebApiAuditLogEntriesRepository : IWebApiAuditLogEntriesRepository
    {
        public WebApiAuditLogEntriesRepository()
        {

        }

        public void SaveAuditLogEntry(WebApiAuditLogEntry logEntry)
        {
            if (logEntry == null)
            {
                return;
            }

            var serverEvent = new ServerEvent
            {
                CallerIpAddress = logEntry.CallerIPAddress,
                CallerName = logEntry.CallerName,
                CallerUserAgent = logEntry.CallerUserAgent,
                ResourceId = logEntry.ResourceId,
                Event = logEntry.Event,
                ResourceName = logEntry.ResourceName,
                ResourceType = logEntry.ResourceType,
                Source = 4,
                Action = 63,
                CallerId = logEntry.CallerId,
                TenantId = logEntry.TenantId,
                Time = DateTime.UtcNow,
                Uri = logEntry.Uri,
                Id = Guid.NewGuid()
            };

            using (var db = new EmaEntityDataModel())
            {
                // Only SaveChanges is guarded; an exception from Add itself still propagates.
                db.ServerEvents.Add(serverEvent);
                try
                {
                    db.SaveChanges();
                }
                catch (Exception ex)
                {
                    var logMessage = $"Unexpected failure saving web api audit event to the database with event data: " + JsonConvert.SerializeObject(logEntry);
                    // Uses the caller-specific logger when CallerId is a non-empty Guid and the
                    // default logger otherwise.
                    if (logEntry.CallerId != Guid.Empty)
                    {
                        WebApiLogger.GetNLogger(logEntry.CallerId).
                            Error(ex, logMessage);
                    }
                    else
                    {
                        WebApiLogger.GetNLogger().
                            Error(ex, logMessage);
                    }
                }
            }
            return;
        }
    }
}
