/*
 * Declares audit logging with immediate sync and async writes and a batched entry point whose port
 * defaults to 0. It also has start and stop for the batch timer and caller info taken from an
 * HttpRequestMessage.
 */
using System.Net.Http;
using System.Threading.Tasks;

namespace MeshServersCommon.code.Logging
{
    public interface IEmaAuditLogger
    {
        void LogAudit(EmaAuditLogEntry logEntry);
        HttpCallerInfo GetHttpCallerInfo(HttpRequestMessage httpRequestMessage);
        Task LogAuditAsync(EmaAuditLogEntry logEntry);
        void BatchLogAudit(EmaAuditLogEntry batchAuditLogEntry, ushort port = 0);
        void StopBatchLoggingTimer();
        void StartBatchLoggingTimer();
    }
}
