/*
 * Writes audit entries to SQL Server through stored procedures, either at once through LogAudit or
 * in batches. BatchLogAudit counts identical events under a comma-joined key. A one-shot timer
 * started by StartBatchLoggingTimer drains those counts every minute, turns each key back into one
 * summary entry and logs it. The count dictionary is shared between callers and the timer thread
 * and guarded by _auditLogBatchLock. The timer rearms itself after each flush until
 * StopBatchLoggingTimer disposes it. GetHttpCallerInfo pulls the request path, client address and
 * user agent that callers copy into entries.
 */
using static MeshServersCommon.MeshDatabase;
using MeshInterface;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Net.Http;
using System.Threading.Tasks;
using System.Timers;
using static MeshServersCommon.SoftwareManager;
using System.Text.RegularExpressions;

namespace MeshServersCommon.code.Logging
{
    /// <summary>
    /// Class representing the EMA audit logging via a database store proc
    /// </summary>
    public class EmaAuditLogger : IEmaAuditLogger
    {
        /// <summary>
        /// 60,000 ms between the end of one batch flush and the next, since the timer does not
        /// repeat on its own.
        /// </summary>
        private const uint IntervalOneMinuteInMilliseconds = 60 * 1000;
        private System.Timers.Timer _dosBatchLoggingTimer;

        /// <summary>
        /// Guards AuditLogDictionary between BatchLogAudit on request threads and the snapshot
        /// taken in WriteToDb on the timer thread.
        /// </summary>
        private readonly object _auditLogBatchLock = new object();

        /// <summary>
        /// Gets the audit log dictionary.
        /// </summary>
        /// <value>The audit log dictionary.</value>
        public Dictionary<string, uint> AuditLogDictionary { get; } = new Dictionary<string, uint>();

        /// <summary>
        /// Gets http caller information.
        /// </summary>
        /// <param name="httpRequestMessage">The request.</param>
        /// <returns>HttpCallerInfo.</returns>
        public HttpCallerInfo GetHttpCallerInfo(HttpRequestMessage httpRequestMessage)
        {
            // A null request returns an info object whose three fields are all null.
            var httpCallerInfo = new HttpCallerInfo();

            if (httpRequestMessage != null)
            {
                httpCallerInfo.Uri = httpRequestMessage.RequestUri.PathAndQuery;
                var httpHeaders = httpRequestMessage.Headers;

                // MS_HttpContext is the property ASP.NET Web API sets when hosted under IIS;
                // without it the client address stays null.
                if (httpRequestMessage.Properties.ContainsKey("MS_HttpContext"))
                {
                    httpCallerInfo.CallerIPAddress = (((System.Web.HttpContextWrapper)httpRequestMessage.Properties["MS_HttpContext"]).Request).UserHostAddress;
                }

                httpCallerInfo.CallerUserAgent = httpHeaders.UserAgent?.ToString();
            }

            return httpCallerInfo;
        }

        /// <summary>
        /// Handle the log audit call
        /// </summary>
        /// <param name="logEntry"></param>
        /// <returns></returns>
        public virtual void LogAudit(EmaAuditLogEntry logEntry)
        {
            // Don't log if it's nothing
            if (logEntry == null)
            {
                return;
            }

            // ENDPOINT and ENDPOINT_GROUP entries go to the endpoint history procedure with a
            // reduced parameter set; every other resource type goes to ServerEvents_Insert.
            var procedureName = "[dbo].[ServerEvents_Insert]";
            var endpointHistoryTable = false;

            switch (logEntry.ResourceType)
            {
                case LogResourceType.ENDPOINT:
                case LogResourceType.ENDPOINT_GROUP:
                    procedureName = "[dbo].[USP_EndpointHistory_Add]";
                    endpointHistoryTable = true;
                    break;
            }

            // for AMT setup table, we have different rule
            if (logEntry.ResourceType == LogResourceType.INTEL_AMT_SETUP)
            {
                // These two AMT setup actions are written to ServerEvents_Insert.
                if (
                    logEntry.Action == LogEventAction.AutoProvisioningForEndpointGroup_AMTSetup ||
                    logEntry.Action == LogEventAction.DeleteAutoProvisioning_AMTSetup
                   )
                {
                    procedureName = "[dbo].[ServerEvents_Insert]";
                    endpointHistoryTable = false; // it's not EndpointHistory table anymore
                }
            }

            int? duration = null;
            if (logEntry.ExecutionStartTimeUtc != null && logEntry.ExecutionEndTimeUtc != null)
            {
                // A duration exists only when both times are set; a start of 10:00:00.000 and an
                // end of 10:00:01.2506 give 1250, with the fraction dropped by the int cast.
                duration = (int)(logEntry.ExecutionEndTimeUtc.Value - logEntry.ExecutionStartTimeUtc.Value).TotalMilliseconds;
            }
            
            using (var command = new SqlCommand(procedureName))
            {
                command.CommandType = CommandType.StoredProcedure;

                if (endpointHistoryTable)
                {
                    // A null Event is replaced on the caller's own entry object, because @Message
                    // is always sent.
                    if (logEntry.Event == null)
                    {
                        logEntry.Event = string.Empty;
                    }

                    // @Time is the moment of writing, not ExecutionStartTimeUtc; the endpoint id
                    // is ResourceId passed through MeshUtils.HexToBytes.
                    command.Parameters.AddWithValue("@Time", DateTime.UtcNow);
                    command.Parameters.AddWithValue("@EndpointId", MeshUtils.HexToBytes(logEntry.ResourceId));
                    command.Parameters.AddWithValue("@Message", logEntry.Event);
                }
                else
                {
                    // ResourceId and Event are left out entirely when null, unlike the parameters
                    // below, which are sent as DBNull.
                    if (logEntry.ResourceId != null)
                    {
                        command.Parameters.AddWithValue("@ResourceId", logEntry.ResourceId);
                    }

                    if (logEntry.Event != null)
                    {
                        command.Parameters.AddWithValue("@Event", logEntry.Event);
                    }
                }

                // Parameters from here on are sent to both procedures, with enums passed as their
                // integer values.
                command.Parameters.AddWithValue("@Source", (Int32)logEntry.Source);

                if (logEntry.Entity != null)
                {
                    command.Parameters.AddWithValue("@Entity", logEntry.Entity.Value);
                }
                else
                {
                    command.Parameters.AddWithValue("@Entity", DBNull.Value);
                }
                command.Parameters.AddWithValue("@Action", (Int32)logEntry.Action);
                command.Parameters.AddWithValue("@Argument", logEntry.Argument);
                if (logEntry.ArgumentId != null)
                {
                    command.Parameters.AddWithValue("@Argumentid", logEntry.ArgumentId);
                }
                else
                {
                    // A null ArgumentId becomes a typed Binary parameter with no value set, rather
                    // than DBNull.
                    command.Parameters.Add("@Argumentid", SqlDbType.Binary);
                }

                if (logEntry.ArgExtra != null)
                {
                    command.Parameters.AddWithValue("@ArgExtra", logEntry.ArgExtra);
                }
                else
                {
                    command.Parameters.AddWithValue("@ArgExtra", DBNull.Value);
                }

                if (logEntry.TenantId != null)
                {
                    command.Parameters.AddWithValue("@TenantId", logEntry.TenantId.Value);
                }
                else
                {
                    command.Parameters.AddWithValue("@TenantId", DBNull.Value);
                }

                if (logEntry.Uri != null)
                {
                    command.Parameters.AddWithValue("@Uri", logEntry.Uri);
                }
                else
                {
                    command.Parameters.AddWithValue("@Uri", DBNull.Value);
                }

                // The resource type is sent as its enum member name, such as ENDPOINT, not as a
                // number.
                command.Parameters.AddWithValue("@ResourceType", Enum.GetName(typeof(LogResourceType), logEntry.ResourceType));

                if (logEntry.ResourceName != null)
                {
                    command.Parameters.AddWithValue("@ResourceName", logEntry.ResourceName);
                }
                else
                {
                    command.Parameters.AddWithValue("@ResourceName", DBNull.Value);
                }

                if (logEntry.CallerId != null)
                {
                    command.Parameters.AddWithValue("@CallerId", logEntry.CallerId.Value);
                }
                else
                {
                    command.Parameters.AddWithValue("@CallerId", DBNull.Value);
                }

                if (logEntry.CallerName != null)
                {
                    command.Parameters.AddWithValue("@CallerName", logEntry.CallerName);
                }
                else
                {
                    command.Parameters.AddWithValue("@CallerName", DBNull.Value);
                }

                if (logEntry.CallerIpAddress != null)
                {
                    command.Parameters.AddWithValue("@CallerIpAddress", logEntry.CallerIpAddress);
                }
                else
                {
                    command.Parameters.AddWithValue("@CallerIpAddress", DBNull.Value);
                }

                if (logEntry.CallerUserAgent != null)
                {
                    command.Parameters.AddWithValue("@CallerUserAgent", logEntry.CallerUserAgent);
                }
                else
                {
                    command.Parameters.AddWithValue("@CallerUserAgent", DBNull.Value);
                }

                if (logEntry.ExecutionStartTimeUtc != null)
                {
                    command.Parameters.AddWithValue("@ExecutionTime", logEntry.ExecutionStartTimeUtc.Value);
                }
                else
                {
                    command.Parameters.AddWithValue("@ExecutionTime", DBNull.Value);
                }

                if (duration != null)
                {
                    command.Parameters.AddWithValue("@ExecutionDuration", duration.Value);
                }
                else
                {
                    command.Parameters.AddWithValue("@ExecutionDuration", DBNull.Value);
                }

                // Database failures are logged through MeshLogger and not rethrown, so a failed
                // write does not propagate to the caller.
                try
                {
                    DBCore.ExecuteNonQuerySafe(command, false);
                }
                catch (Exception e)
                {
                    MeshLogger.Log(MeshLogger.Message.Exception, "Unexpected failure trying to add a Log entry to EMA Audit.", "", "", 1, e);
                }
            }
        }

        /// <summary>
        /// Does the audit log asynchronously.
        /// </summary>
        /// <param name="logEntry"></param>
        /// <returns></returns>
        public async Task LogAuditAsync(EmaAuditLogEntry logEntry)
        {
            if (logEntry == null)
            {
                await Task.FromResult((object)null);
                // Don't log if it's nothing
                return;
            }

            // LogAudit runs synchronously here, and the returned task is already complete when
            // this method returns.
            LogAudit(logEntry);            
        }

        /// <summary>
        /// Adds a record to the audit log batch dictionary
        /// </summary>
        /// <param name="batchAuditLogEntry">The batch audit log entry.</param>
        /// <param name="port">Used in the tracking key.</param>
        public void BatchLogAudit(EmaAuditLogEntry batchAuditLogEntry, ushort port = 0)
        {
            // Counts per key: three calls with the same caller address, source, action, resource
            // name and port leave one key with value 3. A null entry is counted under an empty
            // key, which WriteToDb later fails to parse and only traces.
            lock (_auditLogBatchLock)
            {
                var batchEntryKey = CreateTrackingKey(batchAuditLogEntry, port);
                if (AuditLogDictionary.ContainsKey(batchEntryKey))
                {
                    AuditLogDictionary[batchEntryKey]++;
                }
                else
                {
                    AuditLogDictionary.Add(batchEntryKey, 1);
                }
            }
        }

        /// <summary>
        /// Creates a unique key from an EmaAuditLogEntry.
        /// </summary>
        /// <param name="batchAuditLogEntry">The batch audit log entry.</param>
        /// <param name="port"></param>
        /// <returns></returns>
        public string CreateTrackingKey(EmaAuditLogEntry batchAuditLogEntry, ushort port)
        {
            return batchAuditLogEntry != null ? $"{batchAuditLogEntry.CallerIpAddress},{batchAuditLogEntry.Source},{batchAuditLogEntry.Action},{batchAuditLogEntry.ResourceName},{port}" : string.Empty;
        }

        /// <summary>
        /// Create an EmaAuditLogEntry from the key and value
        /// </summary>
        /// <param name="trackingKey">Tracking key must be in the form of IP address,Source,Action,ResourceName,Port</param>
        /// <param name="trackingValue">The number of occurances to be shown in the Audit</param>
        /// <returns></returns>
        public EmaAuditLogEntry CreateEmaAuditLogEntry(string trackingKey, uint trackingValue)
        {
            if (trackingKey == null)
            {
                return null;
            }

            // Regex.Split on a comma is a plain comma split; fewer than five fields, or a source
            // or action name that does not parse (case ignored), returns null.
            var split = Regex.Split(trackingKey, ",");
            if (split.Length < 5 || !Enum.TryParse(split[1], true, out LogEventSource source) || !Enum.TryParse(split[2], true, out LogEventAction action))
            {
                return null;
            }

            // The count and port survive only in the Event text: action name X with count 3 and
            // port 443 gives "X triggered 3 time(s) on port 443.", and ResourceType is set to
            // PORT.
            var batchAuditLogEntry = new EmaAuditLogEntry()
            {
                CallerIpAddress = split[0],
                Source = source,
                Action = action,
                ResourceName = split[3],
                ResourceType = LogResourceType.PORT,
                Event = $"{action} triggered {trackingValue} time(s) on port {split[4]}.",
                Uri = null,
                ResourceId = null,
                CallerName = null
            };

            return batchAuditLogEntry;
        }

        /// <summary>
        /// Starts the batch logging timer.
        /// </summary>
        public void StartBatchLoggingTimer()
        {
            // Starting again while a timer exists does nothing, so only one timer and one Elapsed
            // handler are attached at a time.
            if (_dosBatchLoggingTimer != null)
            {
                return;
            }

            _dosBatchLoggingTimer = new System.Timers.Timer
            {
                Interval = IntervalOneMinuteInMilliseconds
            };

            _dosBatchLoggingTimer.Elapsed += WriteToDb;
            // With AutoReset false, each interval fires once, and WriteToDb starts the next one
            // only after its writes finish, so flushes never overlap.
            _dosBatchLoggingTimer.AutoReset = false;
            _dosBatchLoggingTimer.Enabled = true;
        }

        /// <summary>
        /// Stops the batch logging timer.
        /// </summary>
        public void StopBatchLoggingTimer()
        {
            if (_dosBatchLoggingTimer == null)
            {
                return;
            }

            // The handler is detached and the field cleared so that WriteToDb, which checks the
            // field before restarting, ends the cycle.
            _dosBatchLoggingTimer.Stop();
            _dosBatchLoggingTimer.Elapsed -= WriteToDb;
            _dosBatchLoggingTimer.Dispose();
            _dosBatchLoggingTimer = null;
        }

        private void WriteToDb(Object sender, ElapsedEventArgs e)
        {
            // Copying and then clearing under the lock keeps database calls outside it, so
            // BatchLogAudit is not blocked during writes; counts that arrive meanwhile go into the
            // next minute's batch.
            var iteratorDictionary = new Dictionary<string, uint>();

            // Create a safe temp copy and empty the parent dictionary
            lock (_auditLogBatchLock)
            {
                foreach (var log in AuditLogDictionary)
                {
                    iteratorDictionary.Add(log.Key, log.Value);
                }

                AuditLogDictionary.Clear();
            }

            foreach (var entry in iteratorDictionary)
            {
                // Each key becomes one summary row; a key that fails to parse is traced and
                // dropped, since the dictionary was already cleared.
                var emaEntry = CreateEmaAuditLogEntry(entry.Key, entry.Value);
                if (emaEntry == null)
                {
                    MeshLogger.Trace($"Failed to parse the tracking key {entry.Key}"); 
                    continue;
                }
                LogAudit(emaEntry);
            }

            try
            {
                // StopBatchLoggingTimer may have disposed the timer after the null check; starting
                // a disposed timer throws, and that is traced instead of escaping the timer
                // thread.
                _dosBatchLoggingTimer?.Start();
            }
            catch (Exception ex)
            {
                MeshLogger.Trace($"Failed to run the next DoS batch logging timer tick with {ex}");
            }
        }
    }
}
