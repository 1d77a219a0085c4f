/*
 * Turns a web API audit log entry into a ServerEvent row and saves it through its own
 * EmaEntityDataModel. A failed save is logged, not thrown.
 */
using MeshWebCore.WebApi.Loggers;
using MeshWebCore.WebApi.Models.EntityData;
using Newtonsoft.Json;
using System;

namespace MeshWebCore.WebApi.Models.Repositories
{
    public class WebApiAuditLogEntriesRepository : IWebApiAuditLogEntriesRepository
    {
        public WebApiAuditLogEntriesRepository()
        {
        }

        /// <summary>
        /// Persists a new web api audit log entry to the database
        /// </summary>
        /// <param name="logEntry"></param>
        public void SaveAuditLogEntry(WebApiAuditLogEntry logEntry)
        {
            // A null entry is ignored without logging.
            if (logEntry == null)
                return;

            // Time and Id are set here on the server, and Source and Action are fixed values for
            // every entry.
            var logEntryToPersist = new EntityData.ServerEvent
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
                Source = 4,
                Action = 63,
                Id = Guid.NewGuid()
            };

            using (var db = new EmaEntityDataModel())
            {
                db.ServerEvents.Add(logEntryToPersist);
                // Save failures are caught and logged, so a failed audit write never throws to the
                // caller; the message includes the entry serialized as JSON.
                try
                {
                    db.SaveChanges();
                }
                catch (Exception ex)
                {
                    var callerId = logEntry.CallerId;
                    var errMsg = $"Unexpected failure saving web api audit event to the database with event data: {JsonConvert.SerializeObject(logEntry)}";

                    // The entry's caller id picks a caller-specific logger; an empty id uses the
                    // default logger.
                    if (callerId != Guid.Empty)
                        WebApiLogger.GetNLogger(callerId).Error(ex, errMsg);
                    else
                        WebApiLogger.GetNLogger().Error(ex, errMsg);

                }
            }
        }
    }
}
