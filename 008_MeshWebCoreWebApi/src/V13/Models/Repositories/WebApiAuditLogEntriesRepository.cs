/*
 * Turns a web api audit log entry into a ServerEvent row and saves it to the database. A null
 * entry is ignored. A save failure is logged together with the entry serialized to JSON, and is
 * not rethrown to the caller.
 */
using MeshWebCore.WebApi.Loggers;
using MeshWebCore.WebApi.Models;
using MeshWebCore.WebApi.V13.Models.EntityData;
using ServerEvent = MeshWebCore.WebApi.V13.Models.EntityData.ServerEvent;
using Newtonsoft.Json;
using System;

namespace MeshWebCore.WebApi.V13.Models.Repositories
{
    /// <summary>
    /// Represents a repository to store web api audit log entries.
    /// </summary>
    public class WebApiAuditLogEntriesRepository : IWebApiAuditLogEntriesRepository
    {
        /// <summary>
        /// Every saved row is stamped with these fixed Source and Action values, which mark it as a
        /// web api audit event.
        /// </summary>
        private const int WebApiEventSource = 4;
        private const int WebApiAuditEventAction = 63;

        public WebApiAuditLogEntriesRepository() { }

        /// <summary>
        /// Save an audit event type to the database.
        /// </summary>
        public void SaveAuditLogEntry(WebApiAuditLogEntry logEntry)
        {
            // A null entry returns at once, with nothing saved and nothing logged.
            if (logEntry == null)
            {
                return;
            }

            // The time is taken in UTC when the row is built, not from the entry, and each row
            // gets a fresh Guid id.
            var serverEvent = new ServerEvent()
            {
                CallerIpAddress = logEntry.CallerIPAddress,
                CallerName = logEntry.CallerName,
                CallerUserAgent = logEntry.CallerUserAgent,
                ResourceId = logEntry.ResourceId,
                Event = logEntry.Event,
                ResourceName = logEntry.ResourceName,
                ResourceType = logEntry.ResourceType,
                CallerId = logEntry.CallerId,
                TenantId = logEntry.TenantId,
                Time = DateTime.UtcNow,
                Uri = logEntry.Uri,
                Source = WebApiEventSource,
                Action = WebApiAuditEventAction,
                Id = Guid.NewGuid()
            };

            using (var model = new EmaEntityDataModel())
            {
                model.ServerEvents.Add(serverEvent);

                // Only SaveChanges is guarded, so an audit write failure does not reach the
                // caller.
                try
                {
                    model.SaveChanges();
                }
                catch (Exception ex)
                {
                    var userId = logEntry.CallerId;
                    var message = "Unexpected failure saving web api audit event to the database with event data: " + JsonConvert.SerializeObject(logEntry);

                    // An empty CallerId falls back to the logger obtained with no user id.
                    if (userId != Guid.Empty)
                    {
                        WebApiLogger.GetNLogger(userId).Error(ex, message);
                    }
                    else
                    {
                        WebApiLogger.GetNLogger().Error(ex, message);
                    }
                }
            }
        }
    }
}
