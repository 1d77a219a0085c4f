using static MeshServersCommon.MeshDatabase;
using System.Collections.Generic;
using System.Net.Http;
using System.Threading.Tasks;
using System.Timers;

namespace MeshServersCommon.code.Logging
{
    /// <summary>
    /// Represents an audit logger in EMA
    /// </summary>
    public interface IEmaAuditLogger
    {
        /// <summary>
        /// Gets http caller information.
        /// </summary>
        /// <param name="httpRequestMessage">The request.</param>
        /// <returns>HttpCallerInfo.</returns>
        HttpCallerInfo GetHttpCallerInfo(HttpRequestMessage httpRequestMessage);
        /// <summary>
        /// Does the audit log.
        /// </summary>
        /// <param name="logEntry">The log entry.</param>
        void LogAudit(EmaAuditLogEntry logEntry);
        /// <summary>
        /// Does the audit log asynchronously.
        /// </summary>
        /// <param name="logEntry">The log entry.</param>
        /// <returns>Returns a task representing the asynchronous operation.</returns>
        Task LogAuditAsync(EmaAuditLogEntry logEntry);
        /// <summary>
        /// Adds a record to the audit log batch dictionary
        /// </summary>
        /// <param name="batchAuditLogEntry">The batch audit log entry.</param>
        /// <param name="port">Used in the tracking key.</param>
        void BatchLogAudit(EmaAuditLogEntry batchAuditLogEntry, ushort port = 0);
        /// <summary>
        /// Creates the tracking key used in the batch logging dictionary.
        /// </summary>
        /// <param name="batchAuditLogEntry"></param>
        /// <param name="port"></param>
        /// <returns></returns>
        string CreateTrackingKey(EmaAuditLogEntry batchAuditLogEntry, ushort port);
        /// <summary>
        /// Starts the batch logging timer.
        /// </summary>
        void StartBatchLoggingTimer();
        /// <summary>
        /// Stops the batch logging timer.
        /// </summary>
        void StopBatchLoggingTimer();
        /// <summary>
        /// Gets the audit log dictionary.
        /// </summary>
        /// <value>The audit log dictionary.</value>
        Dictionary<string, uint> AuditLogDictionary { get; }
    }
}
